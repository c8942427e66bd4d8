using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.Client.Wire;
using Badlands.Engine;
using Badlands.Servers;
using Badlands.ServerClient;
using Badlands.Start;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badlands.Menus.Background.Tests;

/// <summary>The servers' stand-in on free loopback ports, with the codes it would have mailed.</summary>
public sealed class ServersFixture : IAsyncLifetime
{
    private readonly List<string> logged = new();

    public StandIn Servers { get; private set; }

    public async Task InitializeAsync() =>
        Servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, BotAfter = TimeSpan.FromSeconds(1) }, Heard);

    public async Task DisposeAsync() => await Servers.DisposeAsync();

    public string CodeFor(string username)
    {
        lock (logged)
            return logged.AsEnumerable().Reverse().Select(line => Regex.Match(line, "verification code for " + username + " <[^>]*>: (\\S+)"))
                .First(found => found.Success).Groups[1].Value;
    }

    private void Heard(string line)
    {
        lock (logged) logged.Add(line);
    }
}

[CollectionDefinition("game")]
public sealed class GameCollection : ICollectionFixture<ServersFixture>;

/// <summary>A notification surface that keeps what it was asked to do, as the device's would show it.</summary>
internal sealed class RecordedToasts : IMatchToast
{
    public int Asked, Posted, Removed;

    public Task AskAsync()
    {
        Asked++;
        return Task.CompletedTask;
    }

    public void Post(string title, string body) => Posted++;

    public void Remove() => Removed++;
}

/// <summary>
/// What runs by itself once the game starts: the game as its start example runs it, with its settings naming the
/// servers' stand-in, and each job through its own classes.
/// </summary>
[Collection("game")]
public sealed class BackgroundJobsTests : IDisposable
{
    private const string Password = "a long enough password";
    private readonly ServersFixture fixture;
    private readonly string data = Directory.CreateTempSubdirectory("badlands-background-").FullName;

    public BackgroundJobsTests(ServersFixture fixture) => this.fixture = fixture;

    public void Dispose()
    {
        UnityHost.Focus(true);
        UnityHost.Reset();
        try { Directory.Delete(data, true); } catch (IOException) { }
    }

    [Fact]
    public void Card_art_comes_from_the_CDN_with_its_progress_shown_and_a_chosen_quality_brings_its_own_pass()
    {
        Start();
        var shell = Shell;
        // From the game's start: the player's downloader at its built-in origin, which no network here answers.
        var player = shell.ArtDownloader;
        Assert.Same(CardArtDownloader.ForThePlayer(), player);
        Until(() => player.Latest.IsCompleted && player.State == CardArtPassState.Failed);
        Assert.Equal(player.Folder, CardArt.ArtFolder);

        // The same pass against the servers' stand-in, through the downloader's own origin.
        var art = new CardArtDownloader(Path.Combine(Application.persistentDataPath, CardArtDownloader.FolderName),
            new HttpClientHandler(), CardArtDownloader.Shipped(), fixture.Servers.WebUrl);
        shell.StartCardArt(art);
        var shown = new List<string>();
        art.Changed += () => { if (shell.CardArtLoading.Open) shown.Add(shell.CardArtLoading.Count.text); };
        Until(() => art.Latest.IsCompleted, 60);

        Assert.Equal(CardArtPassState.Ready, art.State);
        int faces = art.FacesToFetch;
        Assert.True(faces > 0);
        Assert.Equal(MenuWords.Number(faces) + " / " + MenuWords.Number(faces), shown.Last());
        Assert.False(shell.CardArtLoading.Open);
        Assert.Equal(faces, Held(art, "low"));
        Assert.Equal(art.ManifestVersion, Versions(art)["low"]!.GetValue<int>());

        shell.SettingsScreen.SetChoice("cardArtQuality", "medium");
        Until(() => art.Latest.IsCompleted && art.Tier == "medium", 60);

        Assert.Equal(CardArtTierStatus.Ready, art.StatusOf("medium"));
        Assert.Equal(faces, Held(art, "medium"));
        Assert.Equal(art.ManifestVersion, Versions(art)["medium"]!.GetValue<int>());
        Assert.Equal(art.ManifestVersion, Versions(art)["low"]!.GetValue<int>());
    }

    [Fact]
    public void The_update_check_refuses_the_stand_ins_feed_and_a_failed_update_is_told_where_the_code_tells_it()
    {
        Start();
        var shell = Shell;
        // This platform: the code has no update route for it, so the game's own check shows nothing, even after a
        // start with the failed-update flag.
        Until(() => shell.Updates != null && shell.Updates.Checked.IsCompleted);
        Assert.False(shell.UpdatePlate.Showing);
        var here = Update(Application.platform, ClientUpdate.UpdateFailedFlag);
        shell.StartClientUpdate(here);
        Until(() => here.Checked.IsCompleted);
        Assert.False(shell.UpdatePlate.Showing);

        // The signed feed, read where the code reads one (macOS), from the stand-in's origin: refused, since the key
        // it embeds did not sign it — and the same release signed by a key it is given is read.
        var declined = Path.Combine(data, ClientUpdate.DeclinedFile);
        File.WriteAllText(declined, "declined\n");
        var mac = Update(RuntimePlatform.OSXPlayer, null, declined,
            new MacInstaller("com.badlands.duel", Path.Combine(data, "Badlands.app"), Path.Combine(data, "Update", "Mac")));
        shell.StartClientUpdate(mac);
        Until(() => mac.Checked.IsCompleted);
        Assert.Null(mac.MacRelease);
        Assert.False(shell.UpdatePlate.Showing);
        using var web = new HttpClient();
        var feed = web.GetByteArrayAsync(fixture.Servers.WebUrl + "/" + ClientUpdate.MacReleaseObject).GetAwaiter().GetResult();
        Assert.Null(ClientUpdate.ParseMac(feed, ReleaseKey.Embedded));
        using var own = RSA.Create(3072);
        var payload = Convert.FromBase64String(JsonNode.Parse(feed)!["payload"]!.GetValue<string>());
        var resigned = new JsonObject
        {
            ["payload"] = Convert.ToBase64String(payload),
            ["signature"] = Convert.ToBase64String(own.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)),
        };
        var key = own.ExportParameters(false);
        Assert.NotNull(ClientUpdate.ParseMac(System.Text.Encoding.UTF8.GetBytes(resigned.ToJsonString()), new ReleaseKey(key.Modulus, key.Exponent)));

        // A start after a failed update, where the code reads the flag (Windows): the plate says so.
        var windows = Update(RuntimePlatform.WindowsPlayer, ClientUpdate.UpdateFailedFlag);
        shell.StartClientUpdate(windows);
        Until(() => windows.Checked.IsCompleted);
        Assert.True(shell.UpdatePlate.Showing);
        Assert.Equal(MenuWords.Say(ClientUpdate.FailedTitle), shell.UpdatePlate.Title);
    }

    [Fact]
    public void Match_notifications_ask_once_and_an_offer_is_posted_and_taken_down_as_matchmaking_reports_it()
    {
        var toasts = new RecordedToasts();
        var window = WindowState.Focused;
        var desktop = new DesktopMatchNotifications(toasts, () => window);
        MatchNotifications.Host = desktop;
        PlayerPrefs.DeleteKey(MatchNotifications.AskedKey);
        var name = Registered();
        Start();
        // This platform's pick, installed before the scenes load: the code has none for it.
        Assert.Null(MatchNotifications.Host);
        MatchNotifications.Host = desktop;

        Type("username", name);
        Type("password", Password);
        Click("submit");
        Until(() => Shell.Showing == MenuScreen.Dashboard);
        Click("nav-play");
        Until(() => Shell.Showing == MenuScreen.Matchmaking);
        var screen = Shell.Matchmaking;
        Click("format-ranked");
        Click("find");
        Until(() => toasts.Asked == 1 && screen.Searching);
        Assert.True(MatchNotifications.Asked());
        Assert.Contains(MatchNotifications.AskedKey, File.ReadAllText(Path.Combine(data, "playerprefs.txt")));

        window = WindowState.Unfocused;
        var other = SignedIn(Registered());
        var deck = JsonNode.Parse(BadlandsEngine.BotDecks())!["decks"]![0]!;
        other.StoreDeckAsync(new Deck
        {
            Id = "other", Name = "other",
            MainDeck = deck["main"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
            NexusDeck = deck["nexus"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
        }).GetAwaiter().GetResult();
        other.EnterRankedQueueAsync(Fingerprint, default, "other").GetAwaiter().GetResult();
        Until(() => screen.Offer.style.display == DisplayStyle.Flex, 20);
        Assert.Equal(1, toasts.Posted);
        Assert.Equal(0, toasts.Removed);

        Click("cancel");
        Until(() => !screen.Searching);
        Assert.Equal(1, toasts.Removed);
        Click("find");
        UnityHost.Run(0.5f);
        Assert.Equal(1, toasts.Asked);
        Assert.Equal(1, toasts.Posted);
    }

    [Fact]
    public void The_lifecycle_paces_a_window_in_the_background_and_a_long_pause_retakes_the_link()
    {
        Start();
        var lifecycle = UnityEngine.Object.FindObjectsByType<ClientLifecycle>(FindObjectsSortMode.None).Single();
        var foreground = BackgroundPacing.Applied;
        Assert.NotNull(foreground);

        UnityHost.Focus(false);
        Assert.Equal(WindowState.Unfocused, BackgroundPacing.Window);
        Assert.Equal(new Pace(BackgroundPacing.BackgroundFrameRate, 0, 1), BackgroundPacing.Applied);
        Assert.Equal(BackgroundPacing.BackgroundFrameRate, Application.targetFrameRate);
        Assert.Equal(0, QualitySettings.vSyncCount);
        UnityHost.Focus(true);
        Assert.Equal(foreground, BackgroundPacing.Applied);
        Assert.Equal(foreground.Value.TargetFrameRate, Application.targetFrameRate);

        var deck = JsonNode.Parse(BadlandsEngine.BotDecks())!["decks"]![0]!;
        using var seat = SeatedPlay.Sit(ServerAddress.Parse(fixture.Servers.GameAddress), "resumer", new DecklistDocument
        {
            MainDeck = deck["main"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
            NexusDeck = deck["nexus"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
        }, Fingerprint, null, null, null, null, TimeSpan.FromMilliseconds(10));
        Until(() => seat.Standing == SeatStanding.BothSeated, 30);
        var match = seat.Match;

        // A short pause only probes the link.
        UnityHost.Focus(false);
        UnityHost.Focus(true);
        Assert.Equal(LinkHealth.Healthy, seat.Health);

        // A pause as long as the server's silence limit drops the link at once, and the seat is taken again.
        UnityHost.Focus(false);
        UnityHost.SetField(lifecycle, "pausedAt", (DateTime?)DateTime.UtcNow.Subtract(LinkPulse.ServerSilence));
        UnityHost.Focus(true);
        Assert.Equal(LinkHealth.Reconnecting, seat.Health);
        Until(() => seat.Health == LinkHealth.Healthy, 30);
        Assert.Equal(match, seat.Match);
        Assert.Null(seat.Failure);
    }

    private static string Fingerprint =>
        JsonNode.Parse(BadlandsEngine.Catalogue("{\"cardSet\":\"baseset\"}"))!["fingerprint"]!.GetValue<string>();

    /// <summary>Starts the game over this test's data folder, its settings naming the servers' stand-in, and waits
    /// for the Login screen.</summary>
    private void Start()
    {
        UnityHost.Reset();
        File.WriteAllText(Path.Combine(data, "settings.json"), new JsonObject
        {
            ["webServer"] = fixture.Servers.WebUrl,
            ["gameServer"] = fixture.Servers.GameAddress,
            ["setupDone"] = true,
            ["placeholderArtNoticed"] = true,
            ["guidesSeen"] = string.Join(",", Enum.GetNames<MenuScreen>()),
        }.ToJsonString());
        UnityHost.DataFolder = data;
        UnityHost.ResourceFolders.Remove(Path.Combine(AppContext.BaseDirectory, "Resources"));
        GameScenes.Register(AppContext.BaseDirectory);
        UnityHost.SetScreen(1344, 840);
        UnityHost.Start(GameScenes.First, GameScenes.Assemblies);
        Until(() => Shell?.MenusUp == true && UnityHost.Find("submit") != null, 60);
    }

    private static MenuShell Shell => UnityEngine.Object.FindObjectsByType<MenuShell>(FindObjectsSortMode.None).FirstOrDefault();

    private ClientUpdate Update(RuntimePlatform platform, string argument, string declined = null, IMacInstaller mac = null) =>
        new(platform, Application.version, argument == null ? [] : [argument], new HttpClientHandler(),
            Path.Combine(Application.temporaryCachePath, ClientUpdate.UpdateFolder), null, Path.Combine(data, ClientUpdate.LauncherExecutable),
            _ => { }, () => { }, fixture.Servers.WebUrl, fixture.Servers.WebUrl, mac, null, declined);

    /// <summary>How many faces of the tier the folder holds with their prepared form beside them.</summary>
    private static int Held(CardArtDownloader art, string tier) =>
        Directory.GetFiles(art.Folder, "*-" + tier + ".png")
            .Count(png => File.Exists(CardArt.PreparedFile(art.Folder, Path.GetFileNameWithoutExtension(png))));

    private static JsonObject Versions(CardArtDownloader art) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(art.Folder, CardArtDownloader.VersionsFile)))!.AsObject();

    /// <summary>A verified account made at the web stand-in, as another device would have made it.</summary>
    private string Registered()
    {
        var name = "bg" + Guid.NewGuid().ToString("N")[..10];
        using var web = new WebLink(fixture.Servers.WebUrl, null);
        var terms = web.LegalAsync(LegalDocumentName.Terms).GetAwaiter().GetResult();
        var privacy = web.LegalAsync(LegalDocumentName.Privacy).GetAwaiter().GetResult();
        web.RegisterAsync(name, Password, name + "@mail.test", terms.Version, privacy.Version).GetAwaiter().GetResult();
        web.VerifyAsync(name, fixture.CodeFor(name)).GetAwaiter().GetResult();
        return name;
    }

    private AccountLink SignedIn(string name)
    {
        var web = new WebLink(fixture.Servers.WebUrl, null);
        return web.SignedIn(web.SignInAsync(name, Password).GetAwaiter().GetResult());
    }

    private static void Type(string name, string text)
    {
        Until(() => UnityHost.Find(name) != null);
        UnityHost.Type(name, text);
    }

    private static void Click(string name)
    {
        Until(() => UnityHost.Find(name) != null);
        UnityHost.Click(name);
        UnityHost.Run(0.1f);
    }

    /// <summary>Lets the game run until the condition holds; fails with the screen as the player sees it.</summary>
    private static void Until(Func<bool> done, float seconds = 20)
    {
        if (!UnityHost.RunUntil(done, seconds))
            Assert.Fail("waited " + seconds + " s in vain; the screen:\n" + UnityHost.Look() + "\nerrors:\n" + string.Join("\n", UnityHost.Errors));
    }
}
