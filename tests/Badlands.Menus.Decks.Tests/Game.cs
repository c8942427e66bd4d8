using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.Servers;
using Badlands.Start;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.WebClient;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badlands.Menus.Decks.Tests;

/// <summary>The servers' stand-in on free loopback ports, and the verification codes it logs.</summary>
public sealed class ServersFixture : IAsyncLifetime
{
    private readonly Dictionary<string, string> codes = new();

    public StandIn Servers { get; private set; }

    private readonly string content = Directory.CreateTempSubdirectory("badlands-decks-content-").FullName;

    /// <summary>The stand-in's own content, but every account starts holding two sleeves, so the reel has one to turn to.</summary>
    public async Task InitializeAsync()
    {
        var shipped = Path.Combine(AppContext.BaseDirectory, "content");
        foreach (var file in Directory.GetFiles(shipped, "*", SearchOption.AllDirectories))
        {
            var copy = Path.Combine(content, Path.GetRelativePath(shipped, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        var starter = JsonNode.Parse(File.ReadAllText(Path.Combine(content, "starter.json")));
        starter["sleeves"] = new JsonArray("ember", "gilded");
        File.WriteAllText(Path.Combine(content, "starter.json"), starter.ToJsonString());
        Servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, ContentFolder = content }, Heard);
    }

    public async Task DisposeAsync()
    {
        await Servers.DisposeAsync();
        Directory.Delete(content, true);
    }

    /// <summary>The account's own link to the web stand-in, to read what it holds.</summary>
    public AccountLink Link((string Username, string Password) account) => Task.Run(async () =>
    {
        var web = new WebLink(Servers.WebUrl, null);
        return web.SignedIn(await web.SignInAsync(account.Username, account.Password));
    }).GetAwaiter().GetResult();

    /// <summary>A registered, verified account at the stand-in, as the Register screen leaves one.</summary>
    public (string Username, string Password) Account()
    {
        var username = "deck" + Guid.NewGuid().ToString("N").Substring(0, 10);
        const string password = "a long enough password";
        Task.Run(async () =>
        {
            var web = new WebLink(Servers.WebUrl, null);
            var terms = await web.LegalAsync(LegalDocumentName.Terms);
            var privacy = await web.LegalAsync(LegalDocumentName.Privacy);
            await web.RegisterAsync(username, password, username + "@example.com", terms.Version, privacy.Version);
            string code;
            lock (codes) codes.TryGetValue(username, out code);
            await web.VerifyAsync(username, code);
        }).GetAwaiter().GetResult();
        return (username, password);
    }

    private void Heard(string line)
    {
        var code = Regex.Match(line, @"verification code for (\S+) <[^>]*>: (\S+)");
        if (code.Success)
            lock (codes) codes[code.Groups[1].Value] = code.Groups[2].Value;
    }
}

[CollectionDefinition("decks", DisableParallelization = true)]
public sealed class DecksCollection : ICollectionFixture<ServersFixture>;

/// <summary>
/// The game as its start example runs it: the example's scenes over the Unity stand-in, its settings file naming the
/// servers' stand-in, booted to the Login screen.
/// </summary>
public sealed class Game : IDisposable
{
    public Game(ServersFixture servers, Action<string> before = null)
    {
        UnityHost.Reset();
        was = Console.Error;
        Console.SetError(log);
        Data = Directory.CreateTempSubdirectory("badlands-decks-").FullName;
        File.WriteAllText(Path.Combine(Data, "settings.json"), new JsonObject
        {
            ["webServer"] = servers.Servers.WebUrl,
            ["gameServer"] = servers.Servers.GameAddress,
        }.ToJsonString());
        before?.Invoke(Data);
        UnityHost.DataFolder = Data;
        GameScenes.Register(AppContext.BaseDirectory);
        UnityHost.SetScreen(1344, 840);
        UnityHost.Start(GameScenes.First, GameScenes.Assemblies);
        Until(() => UnityHost.Find("submit") != null && UnityHost.Find("username") != null, "the Login screen");
    }

    /// <summary>The menu shell of the Menus scene.</summary>
    public static MenuShell Shell => UnityEngine.Object.FindObjectsByType<MenuShell>(FindObjectsSortMode.None).FirstOrDefault();

    // What the player logs (Debug.Log*), shown when a wait fails, and where the log went before.
    private readonly StringWriter log = new();
    private readonly TextWriter was;

    /// <summary>Application.persistentDataPath.</summary>
    public string Data { get; }

    /// <summary>Signs in through the Login screen and waits for the Dashboard.</summary>
    public void SignIn((string Username, string Password) account)
    {
        UnityHost.Type("username", account.Username);
        UnityHost.Type("password", account.Password);
        UnityHost.Click("submit");
        Until(() => UnityHost.Find("nav-decks") != null, "the Dashboard");
        // The first sign-in on a device asks a few settings first; the player finishes them.
        while (UnityHost.Find("setup") != null)
        {
            UnityHost.Click("next");
            UnityHost.Run(0.3f);
        }
    }

    public void Until(Func<bool> done, string what, float seconds = 30)
    {
        if (!UnityHost.RunUntil(done, seconds))
            Assert.Fail("waited in vain for " + what + ":\n" + UnityHost.Look() + "\nlog:\n" + log);
    }

    public void Dispose()
    {
        UnityHost.Reset();
        Console.SetError(was);
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
