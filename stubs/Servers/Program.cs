// Stands in for the game's servers: starts the web API, the website's news, the card-art CDN, the release feeds
// and the game server on the loopback ports its command line names, and runs until it is stopped.
using System.Runtime.InteropServices;
using Badlands.Servers;

StandInOptions options;
try
{
    options = StandInOptions.Parse(args);
}
catch (ArgumentException wrong)
{
    Console.Error.WriteLine(wrong.Message);
    Console.Error.WriteLine("usage: Badlands.Servers --web PORT --game PORT [--content FOLDER] [--bot-after SECONDS]");
    return 2;
}

await using var standIn = await StandIn.StartAsync(options, line => Console.Out.WriteLine(line));
Console.Out.WriteLine("web server  " + standIn.WebUrl + "   (news, card art and release feeds on the same origin)");
Console.Out.WriteLine("game server " + standIn.GameAddress);

var stopped = new TaskCompletionSource();
void Stop(PosixSignalContext signal)
{
    signal.Cancel = true;
    stopped.TrySetResult();
}
using var interrupted = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var terminated = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
await stopped.Task;
return 0;
