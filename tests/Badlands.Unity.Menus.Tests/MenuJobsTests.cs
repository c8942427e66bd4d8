/*
 * Covers the menus' own jobs in the "menus" collection, sharing ServersFixture for its web server
 * and verification codes. The MenuShell test fills the shell's private view fields by reflection
 * while the GameObject is inactive, then activates it and pumps until the menus are up. The
 * deck-store test writes a deck in one folder and reads it from a second folder through a
 * signed-in AccountLink. The settings and vault tests build fresh stores over the same data to
 * show that values survive. Every test has its own temp folder as UnityHost.DataFolder.
 */
using System.Reflection;
using Badlands.Client.Wire;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.Unity.Player;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Unity.Menus.Tests;

/// <summary>
/// The menus' own jobs over the Unity stand-in: the shell's build from its views, deck codes, the deck store on
/// disk and at the web stand-in, the settings file and the sealed sign-in.
/// </summary>
[Collection("menus")]
public sealed class MenuJobsTests : IDisposable
{
    private readonly ServersFixture fixture;
    /// <summary>
    /// A GUID-named folder per instance, and so per test, removed in Dispose.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "badlands-menu-jobs-" + Guid.NewGuid().ToString("N"));
    private readonly CataloguedCardSet set;

    public MenuJobsTests(ServersFixture fixture)
    {
        this.fixture = fixture;
        Directory.CreateDirectory(folder);
        UnityHost.DataFolder = folder;
        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        // The list is shared across tests, so the folder is only added once.
        if (!UnityHost.ResourceFolders.Contains(resources)) UnityHost.ResourceFolders.Add(resources);
        UnityHost.RegisterScene("Menus", () => new GameObject("menus").AddComponent<UIDocument>());
        UnityHost.Start("Menus");
        set = StagedBaseSet.Describe(BaseSetOpening.Document());
    }

    public void Dispose()
    {
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public void The_shell_builds_every_screen_from_its_views_and_shows_the_login()
    {
        var host = new GameObject("shell");
        // Held inactive while the scene's fields are set, as a loaded scene has them before anything starts.
        host.SetActive(false);
        // PanelSettings is created in code because no asset is loaded here.
        host.AddComponent<UIDocument>().panelSettings = ScriptableObject.CreateInstance<PanelSettings>();
        var shell = host.AddComponent<MenuShell>();
        var ui = Path.Combine(AppContext.BaseDirectory, "UI");
        // Each name must match a private instance field of MenuShell. If one does not, GetField
        // returns null and the SetValue call throws.
        foreach (var (field, view) in new[]
        {
            ("login", "screens/Login"), ("register", "screens/Register"), ("dashboard", "screens/Dashboard"),
            ("matchmaking", "screens/Matchmaking"), ("deckManager", "screens/DeckManager"),
            ("deckBuilder", "screens/DeckBuilder"), ("store", "screens/Store"), ("settings", "screens/Settings"),
            ("rulebook", "screens/Rulebook"), ("tutorials", "screens/Tutorials"), ("collection", "screens/Collection"),
            ("dialog", "components/Dialog"), ("matchHistoryRow", "components/MatchHistoryRow"),
            ("liveMatchRow", "components/LiveMatchRow"), ("cardArtLoading", "components/CardArtLoading"),
            ("warmupLoading", "components/WarmupLoading"),
        })
            typeof(MenuShell).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic)!
                .SetValue(shell, UnityHost.LoadUxml(Path.Combine(ui, view + ".uxml")));

        // Activating now starts the shell with every view already in place.
        host.SetActive(true);

        // On timeout, every error UnityHost collected is joined into the message.
        Assert.True(UnityHost.RunUntil(() => shell.MenusUp, 30), "the menus did not come up: " + string.Join("\n", UnityHost.Errors));
        // Sorted keys must equal all MenuScreen values, so a missing or extra screen fails.
        Assert.Equal(Enum.GetValues<MenuScreen>(), shell.Screens.Keys.OrderBy(screen => screen));
        Assert.Equal(MenuScreen.Login, shell.Showing);
        // Only the login screen is displayed, and every other screen is hidden.
        Assert.All(shell.Screens, pair => Assert.Equal(
            pair.Key == MenuScreen.Login ? DisplayStyle.Flex : DisplayStyle.None, pair.Value.style.display.value));
        Assert.NotNull(shell.Screens[MenuScreen.Login].Q<TextField>("username"));
    }

    [Fact]
    public void A_deck_code_carries_a_deck_there_and_back_and_a_damaged_one_is_refused()
    {
        var guidance = new DeckGuidance(set.Catalogue);
        // The Mercenaries starter code must read cleanly before it is used for the round trip.
        var starter = DeckCode.Decode(StarterDecks.MercenariesCode, guidance);
        Assert.Equal(DeckCodeOutcome.Read, starter.Outcome);

        // Encodes the decoded deck and decodes it again against the same guidance.
        var again = DeckCode.Decode(DeckCode.Encode(starter.Deck, guidance), guidance);

        Assert.Equal(DeckCodeOutcome.Read, again.Outcome);
        Assert.Equal(starter.Deck.Name, again.Deck.Name);
        // Compared sorted, so only which cards there are and how many must survive, not their
        // order.
        Assert.Equal(starter.Deck.MainDeck.OrderBy(card => card), again.Deck.MainDeck.OrderBy(card => card));
        Assert.Equal(starter.Deck.NexusDeck.OrderBy(card => card), again.Deck.NexusDeck.OrderBy(card => card));
        var code = StarterDecks.MercenariesCode;
        // Overwrites the last 40 characters with 'z'. The starter code must be longer than 40
        // characters, or Substring throws.
        var damaged = code.Substring(0, code.Length - 40) + new string('z', 40);
        Assert.Equal(DeckCodeOutcome.Damaged, DeckCode.Decode(damaged, guidance).Outcome);
    }

    [Fact]
    public void A_deck_saved_on_one_device_is_kept_on_disk_and_reaches_another_through_the_web_server()
    {
        // A fresh account per run, signed in through a WebLink whose AccountLink both stores use.
        var account = SignedIn("decks" + Guid.NewGuid().ToString("N").Substring(0, 8));
        var deck = DeckCode.Decode(StarterDecks.PhoenixCode, new DeckGuidance(set.Catalogue)).Deck;
        var here = new DeckStore(Path.Combine(folder, "here"));
        // The first device's store begins empty in its own folder.
        Wait(here.BeginAsync(account.Username, account.Link));

        here.Save(deck);
        Wait(here.UploadAsync());

        // Saved as the deck's Id plus ".json" in the store's directory. Pending of 0 means nothing
        // is waiting to upload.
        Assert.True(File.Exists(Path.Combine(here.Directory, deck.Id + ".json")));
        Assert.Equal(0, here.Pending);
        var there = new DeckStore(Path.Combine(folder, "there"));
        // A second store in a different folder gets the deck only from the server, during
        // BeginAsync.
        Wait(there.BeginAsync(account.Username, account.Link));
        var arrived = there.Get(deck.Id);
        Assert.NotNull(arrived);
        Assert.Equal(deck.Name, arrived.Name);
        Assert.Equal(deck.MainDeck.OrderBy(card => card), arrived.MainDeck.OrderBy(card => card));
    }

    [Fact]
    public void A_changed_setting_is_saved_and_read_back()
    {
        var settings = Settings();
        // Setting alone is not enough: Save writes it, and a new store over the same folder reads
        // it back.
        settings.Profile.Set("music", 0.25);

        settings.Save();

        Assert.Equal(0.25, Settings().Profile.Number("music"));
    }

    [Fact]
    public void A_sealed_sign_in_opens_on_its_own_device_and_not_on_another()
    {
        // A session valid for 30 days from now, with a known token to look for after opening.
        var session = new WebSession("the token", DateTimeOffset.UtcNow.AddDays(30));

        var sealedSession = new SessionVault("this device").Seal(session);

        // Opening with the same device string gives back the token.
        Assert.Equal("the token", new SessionVault("this device").Open(sealedSession)?.Token);
        // Opening with another device string gives null rather than throwing.
        Assert.Null(new SessionVault("another device").Open(sealedSession));
    }

    private SettingsStore Settings() =>
        new(Path.Combine(folder, "settings"), new SettingsTargets { Display = new ScreenDisplay() });

    private (string Username, AccountLink Link) SignedIn(string username)
    {
        const string password = "a long enough password";
        var web = new WebLink(fixture.Servers.WebUrl, null);
        var terms = Wait(web.LegalAsync(LegalDocumentName.Terms));
        var privacy = Wait(web.LegalAsync(LegalDocumentName.Privacy));
        Wait(web.RegisterAsync(username, password, username + "@example.com", terms.Version, privacy.Version));
        Wait(web.VerifyAsync(username, fixture.CodeFor(username)));
        // SignedIn wraps the sign-in result into the AccountLink the deck stores use.
        return (username, web.SignedIn(Wait(web.SignInAsync(username, password))));
    }

    /// <summary>Runs the player loop, where awaits come back, until the task is done.</summary>
    private static T Wait<T>(Task<T> task)
    {
        // Pumps through the non-generic overload, then reads the result, which is already
        // complete.
        Wait((Task)task);
        return task.GetAwaiter().GetResult();
    }

    private static void Wait(Task task)
    {
        // Up to 30 seconds, and GetResult rethrows a failure from the task itself.
        Assert.True(UnityHost.RunUntil(() => task.IsCompleted, 30), "waited 30 seconds in vain");
        task.GetAwaiter().GetResult();
    }
}
