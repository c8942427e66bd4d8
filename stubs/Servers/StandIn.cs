// Stands in for the game's servers: the one object that starts the web side and the game server together, on the
// loopback ports it is given, sharing one account world between them.
using System.Globalization;
using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace Badlands.Servers;

/// <summary>What the command line names: the two ports, the content folder, and how long a seat waits for a player.</summary>
public sealed record StandInOptions
{
    /// <summary>The web port (0 takes a free one).</summary>
    public required int WebPort { get; init; }

    /// <summary>The game server's port (0 takes a free one).</summary>
    public required int GamePort { get; init; }

    /// <summary>Legal documents, rulebook, news, starter inventory and card art.</summary>
    public string ContentFolder { get; init; } = Path.Combine(AppContext.BaseDirectory, "content");

    /// <summary>How long a match's empty seat waits for a player before the engine's bot takes it.</summary>
    public TimeSpan BotAfter { get; init; } = TimeSpan.FromSeconds(20);

    public static StandInOptions Parse(string[] args)
    {
        int? web = null, game = null;
        string? content = null;
        double? botAfter = null;
        for (int at = 0; at < args.Length; at++)
        {
            string value = at + 1 < args.Length ? args[at + 1] : throw new ArgumentException(args[at] + " needs a value");
            switch (args[at])
            {
                case "--web": web = Port(value); break;
                case "--game": game = Port(value); break;
                case "--content": content = value; break;
                case "--bot-after": botAfter = double.Parse(value, CultureInfo.InvariantCulture); break;
                default: throw new ArgumentException("unknown argument " + args[at]);
            }
            at++;
        }
        if (web is null || game is null) throw new ArgumentException("both --web and --game ports are needed");
        var options = new StandInOptions { WebPort = web.Value, GamePort = game.Value };
        if (content != null) options = options with { ContentFolder = Path.GetFullPath(content) };
        if (botAfter != null) options = options with { BotAfter = TimeSpan.FromSeconds(botAfter.Value) };
        return options;
    }

    private static int Port(string text) =>
        int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int port) && port <= 65535
            ? port
            : throw new ArgumentException(text + " is not a port");
}

/// <summary>The running stand-in: web side and game server, on 127.0.0.1.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private readonly WebApplication web;
    private readonly GameServer game;

    private StandIn(WebApplication web, GameServer game, int webPort)
    {
        this.web = web;
        this.game = game;
        WebPort = webPort;
    }

    public int WebPort { get; }

    public int GamePort => game.Port;

    /// <summary>The base URL of the web API, which also serves news, card art and the release feeds.</summary>
    public string WebUrl => "http://127.0.0.1:" + WebPort.ToString(CultureInfo.InvariantCulture);

    /// <summary>The game server as `host:port`.</summary>
    public string GameAddress => game.Address;

    /// <summary>Starts both servers; <paramref name="log"/> receives every line the stand-in logs, codes included.</summary>
    public static async Task<StandIn> StartAsync(StandInOptions options, Action<string> log)
    {
        var content = new Content(options.ContentFolder);
        var engine = new EngineHost();
        var world = new World(content, engine, log);
        var game = GameServer.Start(new IPEndPoint(IPAddress.Loopback, options.GamePort), world, engine, options.BotAfter, log);
        world.GameServer = game;

        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, options.WebPort));
        var app = builder.Build();
        var releases = new Releases(content, log);
        WebApi.Map(app, world);
        Site.Map(app, content, releases, engine);
        await app.StartAsync();
        string bound = app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>()
            .Features.Get<IServerAddressesFeature>()!.Addresses.First();
        int port = new Uri(bound).Port;
        world.WebUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture);
        log("[web] listening on " + world.WebUrl);
        return new StandIn(app, game, port);
    }

    public async ValueTask DisposeAsync()
    {
        game.Dispose();
        await web.StopAsync();
        await web.DisposeAsync();
    }
}
