using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.Servers;
using Badlands.Start;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.WebClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badlands.Menus.Account.Tests;

/// <summary>The servers' stand-in on free loopback ports, with the codes it would have mailed.</summary>
public sealed class ServersFixture : IAsyncLifetime
{
    private readonly List<string> logged = new();

    public StandIn Servers { get; private set; }

    /// <summary>The stand-in's content, with the rulebook also published in French.</summary>
    private readonly string content = Directory.CreateTempSubdirectory("badlands-content-").FullName;

    public const string FrenchRulebook = "# Livre de règles\n\nChaque joueur commence le duel avec 20 points de vie et pioche sa main de départ.\n";

    public async Task InitializeAsync()
    {
        var published = new StandInOptions { WebPort = 0, GamePort = 0 }.ContentFolder;
        foreach (var file in Directory.GetFiles(published, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(content, Path.GetRelativePath(published, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        File.WriteAllText(Path.Combine(content, "rulebook.fr.md"), FrenchRulebook);
        Servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, ContentFolder = content }, Heard);
    }

    public async Task DisposeAsync()
    {
        await Servers.DisposeAsync();
        Directory.Delete(content, true);
    }

    /// <summary>The last code of this kind ("verification", "password reset") logged for the account.</summary>
    public string CodeFor(string username, string kind)
    {
        lock (logged)
            return logged.AsEnumerable().Reverse().Select(line => Regex.Match(line, kind + " code for " + username + " <[^>]*>: (\\S+)"))
                .FirstOrDefault(found => found.Success)?.Groups[1].Value;
    }

    private void Heard(string line)
    {
        lock (logged) logged.Add(line);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<ServersFixture>;

/// <summary>
/// The game as its start command runs it: the example's scenes over the Unity stand-in, a data folder whose
/// settings file names the servers' stand-in, and a player's clicks and keys on the visible screen.
/// </summary>
[Collection("game")]
public abstract class Game : IDisposable
{
    private static int made;

    protected Game(ServersFixture fixture)
    {
        Fixture = fixture;
        Data = Directory.CreateTempSubdirectory("badlands-account-").FullName;
    }

    protected ServersFixture Fixture { get; }

    /// <summary>Application.persistentDataPath: settings.json lives here.</summary>
    protected string Data { get; }

    protected string SettingsFile => Path.Combine(Data, "settings.json");

    /// <summary>A name no account holds yet.</summary>
    protected static string NewName() => "p" + Environment.ProcessId % 1000 + "x" + Interlocked.Increment(ref made) + Guid.NewGuid().ToString("N")[..4];

    /// <summary>Starts the game (a first start, or the next one over the same data folder) and waits for the Login
    /// screen, or for <paramref name="ready"/> when given.</summary>
    protected void Start(bool setupDone = true, Func<bool> ready = null)
    {
        UnityHost.Reset();
        var settings = File.Exists(SettingsFile) ? JsonNode.Parse(File.ReadAllText(SettingsFile))!.AsObject() : new JsonObject();
        settings["webServer"] = Fixture.Servers.WebUrl;
        settings["gameServer"] = Fixture.Servers.GameAddress;
        if (!setupDone && !File.Exists(SettingsFile))
        {
            // A fresh install whose server keys are set: the setup has not been done.
            settings["setupDone"] = false;
        }
        else if (setupDone && !settings.ContainsKey("setupDone"))
        {
            settings["setupDone"] = true;
            settings["placeholderArtNoticed"] = true;
            settings["guidesSeen"] = string.Join(",", Enum.GetNames<Badlands.Unity.Menus.MenuScreen>());
        }
        File.WriteAllText(SettingsFile, settings.ToJsonString());
        UnityHost.DataFolder = Data;
        // Reset drops the scenes; the Resources folder stays listed, so it is listed once again here.
        UnityHost.ResourceFolders.Remove(Path.Combine(AppContext.BaseDirectory, "Resources"));
        GameScenes.Register(AppContext.BaseDirectory);
        UnityHost.SetScreen(1344, 840);
        UnityHost.Start(GameScenes.First, GameScenes.Assemblies);
        Until(ready ?? (() => Shown("submit")), 60);
    }

    public virtual void Dispose()
    {
        UnityHost.Reset();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }

    protected static bool Shown(string name) => UnityHost.Find(name) != null;

    /// <summary>The text of the visible element with this name.</summary>
    protected static string Text(string name) => (UnityHost.Find(name) as UnityEngine.UIElements.TextElement)?.text;

    /// <summary>Whether the visible screen says this, anywhere.</summary>
    protected static bool Says(string words) => UnityHost.Look().Contains(words, StringComparison.OrdinalIgnoreCase);

    /// <summary>Lets the game run until the condition holds; fails with the screen as the player sees it.</summary>
    protected static void Until(Func<bool> done, float seconds = 20)
    {
        if (!UnityHost.RunUntil(done, seconds))
            Assert.Fail("waited " + seconds + " s in vain; the screen:\n" + UnityHost.Look() + "\nerrors:\n" + string.Join("\n", UnityHost.Errors));
    }

    protected static void Click(string name)
    {
        Until(() => Shown(name));
        UnityHost.Click(name);
        UnityHost.Run(0.1f);
    }

    protected static void Type(string name, string text)
    {
        Until(() => Shown(name));
        UnityHost.Type(name, text);
    }

    /// <summary>The game's menu shell, as the Menus scene holds it.</summary>
    protected static MenuShell Shell => UnityEngine.Object.FindObjectsByType<MenuShell>(UnityEngine.FindObjectsSortMode.None).FirstOrDefault();

    protected JsonObject SavedSettings() => JsonNode.Parse(File.ReadAllText(SettingsFile))!.AsObject();

    protected const string AccountPassword = "a long enough password";

    /// <summary>Signs in on the Login screen, as the player types it, and waits for the dashboard.</summary>
    protected static void SignIn(string name)
    {
        Type("username", name);
        Type("password", AccountPassword);
        Click("submit");
        Until(() => Shell.Showing == MenuScreen.Dashboard && Shown("player"));
    }

    /// <summary>A verified account made at the web stand-in, as another device would have made it.</summary>
    protected string Registered()
    {
        var name = NewName();
        var web = new WebLink(Fixture.Servers.WebUrl, null);
        var terms = web.LegalAsync(LegalDocumentName.Terms).GetAwaiter().GetResult();
        var privacy = web.LegalAsync(LegalDocumentName.Privacy).GetAwaiter().GetResult();
        web.RegisterAsync(name, AccountPassword, name + "@mail.test", terms.Version, privacy.Version).GetAwaiter().GetResult();
        web.VerifyAsync(name, Fixture.CodeFor(name, "verification")).GetAwaiter().GetResult();
        return name;
    }
}
