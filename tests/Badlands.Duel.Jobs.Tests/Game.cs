using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.Servers;
using Badlands.Start;
using Badlands.Stubs;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

// The stand-in engine is one process-wide player loop, so the tests take it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badlands.Duel.Jobs.Tests;

/// <summary>The servers' stand-in on free loopback ports, and the verification codes it logs.</summary>
public sealed class ServersFixture : IAsyncLifetime
{
    private readonly Dictionary<string, string> codes = new();

    public StandIn Servers { get; private set; }

    public async Task InitializeAsync() =>
        Servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, BotAfter = TimeSpan.FromSeconds(1) }, Heard);

    public async Task DisposeAsync() => await Servers.DisposeAsync();

    /// <summary>A verified account at the web stand-in, under a fresh name starting with <paramref name="first"/>.</summary>
    public string Account(string first)
    {
        var username = first + Guid.NewGuid().ToString("N").Substring(0, 8);
        using var web = new WebLink(Servers.WebUrl, null);
        var terms = web.LegalAsync(LegalDocumentName.Terms).GetAwaiter().GetResult();
        var privacy = web.LegalAsync(LegalDocumentName.Privacy).GetAwaiter().GetResult();
        web.RegisterAsync(username, Game.Password, username + "@example.com", terms.Version, privacy.Version).GetAwaiter().GetResult();
        string code;
        lock (codes) code = codes[username];
        web.VerifyAsync(username, code).GetAwaiter().GetResult();
        return username;
    }

    private void Heard(string line)
    {
        var code = Regex.Match(line, @"verification code for (\S+) <[^>]*>: (\S+)");
        if (code.Success)
            lock (codes) codes[code.Groups[1].Value] = code.Groups[2].Value;
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<ServersFixture>;

/// <summary>
/// The game as its start example runs it: the example's scenes over the Unity stand-in, the game's settings file
/// pointed at the servers' stand-in, booted to the Login screen; input goes to the visible elements by name.
/// </summary>
public sealed class Game : IDisposable
{
    public const string Password = "a long enough password";

    private readonly string data = Directory.CreateTempSubdirectory("badlands-duel-jobs-").FullName;

    public Game(StandIn servers)
    {
        UnityHost.Reset();
        File.WriteAllText(Path.Combine(data, "settings.json"),
            new JsonObject { ["webServer"] = servers.WebUrl, ["gameServer"] = servers.GameAddress }.ToJsonString());
        UnityHost.DataFolder = data;
        UnityHost.ResourceFolders.Clear();
        GameScenes.Register(AppContext.BaseDirectory);
        UnityHost.SetScreen(1344, 840);
        UnityHost.Start(GameScenes.First, GameScenes.Assemblies);
        Shows("vs-ai", 60);
    }

    public void Dispose()
    {
        UnityHost.Reset();
        try { Directory.Delete(data, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    public static string Scene => SceneManager.GetActiveScene().name;

    /// <summary>Signs in on the Login screen and answers the first-run setup, landing on the dashboard.</summary>
    public void SignIn(string username)
    {
        UnityHost.Type("username", username);
        UnityHost.Type("password", Password);
        UnityHost.Click("submit");
        Setup();
    }

    /// <summary>Finishes the first-run setup where it shows.</summary>
    public void Setup()
    {
        Until(() => Visible("next") || Visible("play"), 30);
        if (Visible("next")) UnityHost.Click("next");
    }

    /// <summary>Waits for the element named <paramref name="name"/> to show, then clicks it.</summary>
    public static void Click(string name, float seconds = 30)
    {
        Shows(name, seconds);
        UnityHost.Click(name);
    }

    public static void Shows(string name, float seconds = 30) => Until(() => Visible(name), seconds, () => "for " + name);

    public static bool Visible(string name)
    {
        var found = UnityHost.Find(name);
        return found != null && found.enabledInHierarchy;
    }

    /// <summary>The text of the visible element named <paramref name="name"/>.</summary>
    public static string Text(string name) => (UnityHost.Find(name) as TextElement)?.text;

    /// <summary>Runs the player loop until <paramref name="done"/>.</summary>
    public static void Until(Func<bool> done, float seconds = 30, Func<string> saying = null) =>
        Assert.True(UnityHost.RunUntil(done, seconds),
            "waited " + seconds + " seconds in vain " + saying?.Invoke() + "\n" + UnityHost.Look() + "\nerrors:\n" + string.Join("\n", UnityHost.Errors));

    /// <summary>Concedes from the duel screen's flag, once it carries the concession on offer.</summary>
    public static void Concede(DuelPresenter board)
    {
        Until(() => board.Conceding != null && Visible("surface-concede"));
        UnityHost.Click("surface-concede");
        Shows("outcome");
    }

    /// <summary>Ends the phase where the duel screen offers it: the turn strip's button, or the tray's entry and OK.</summary>
    public static bool EndThePhase()
    {
        if (Visible("end-phase"))
        {
            UnityHost.Click("end-phase");
            return true;
        }
        if (!Visible("duel-tray-entry-0") || Text("duel-tray-entry-0/label") != "END THE PHASE") return false;
        UnityHost.Click("duel-tray-entry-0");
        if (Visible("surface-ok")) UnityHost.Click("surface-ok");
        return true;
    }

    /// <summary>Waits for the duel scene's screen, out from under the crossing's cover.</summary>
    public static DuelPresenter InTheDuel()
    {
        Until(() => Scene == "Staged" && Duel?.Screen != null && !Visible("crossing-cover"));
        return UnityEngine.Object.FindFirstObjectByType<DuelPresenter>();
    }

    /// <summary>Drags a card onto a zone group of the table with the duel screen's own press, drag and release.</summary>
    public static void Drag(CardEntity card, CardZoneGroup onto)
    {
        var ui = Duel;
        var from = ScreenPoint(card.transform.position);
        var to = ScreenPoint(onto.transform.position);
        var held = DuelUi.Press(ui.Screen, ui.Root, ui.Eye, from);
        DuelUi.Drag(held, ui.Eye, Vector2.Lerp(from, to, 0.5f));
        DuelUi.Release(ui.Screen, held, ui.Eye, to);
    }

    /// <summary>Where the main camera shows a point of the table.</summary>
    public static Vector2 ScreenPoint(Vector3 world)
    {
        var at = Camera.main.WorldToScreenPoint(world);
        return new Vector2(at.x, at.y);
    }

    /// <summary>The duel scene's screen, once the scene holds one.</summary>
    public static DuelUi Duel => UnityEngine.Object.FindFirstObjectByType<DuelUi>();
}
