/*
 * Boots the start example's scenes over the Unity host against freshly started servers, and checks
 * that every Login screen control shows within 60 seconds.
 */
using System.Text.Json.Nodes;
using Badlands.Servers;
using Badlands.Start;
using Badlands.Stubs;
using Xunit;

namespace Badlands.Start.Tests;

public sealed class StartTests
{
    [Fact]
    public async Task TheScenesBootToTheLoginScreen()
    {
        await using var servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0 }, _ => { });
        var data = Directory.CreateTempSubdirectory("badlands-start-").FullName;
        File.WriteAllText(Path.Combine(data, "settings.json"),
            new JsonObject { ["webServer"] = servers.WebUrl, ["gameServer"] = servers.GameAddress }.ToJsonString());
        UnityHost.DataFolder = data;
        GameScenes.Register(AppContext.BaseDirectory);
        UnityHost.SetScreen(1344, 840);

        // The player loop takes this thread's SynchronizationContext while it runs; the test's own awaits get it back.
        var before = SynchronizationContext.Current;
        bool shown;
        try
        {
            UnityHost.Start(GameScenes.First, GameScenes.Assemblies);
            var login = new[] { "username", "password", "remember", "submit", "vs-ai", "create" };
            // The Login screen counts as shown only when all six named elements exist at the same
            // time.
            shown = UnityHost.RunUntil(() => login.All(name => UnityHost.Find(name) != null), 60f);
        }
        finally
        {
            // Restored even if Start or the wait throws, so the test's later code resumes on its
            // own context.
            SynchronizationContext.SetSynchronizationContext(before);
        }

        // On failure, the message shows what the host currently displays and the errors it
        // collected.
        Assert.True(shown, "the Login screen did not show:\n" + UnityHost.Look() + "\nerrors:\n" + string.Join("\n", UnityHost.Errors));
    }
}
