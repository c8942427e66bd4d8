/*
 * Drives the matchmaking screen from Matchmaking.uxml over a MenuSession aimed at the StandIn
 * servers, pressing its buttons by element name through UnityHost.Click. Each test checks what the
 * action left in the static DuelHandoff and which scene the RecordedCrossing was asked to enter.
 * ServersFixture starts the servers once for the "menus" collection and reads verification codes
 * from their log lines, which lets SignedIn register and verify real accounts. Every test instance
 * gets a fresh temp data folder and restarts the Menus scene. Waits pump the player loop through
 * UnityHost.RunUntil instead of blocking.
 */
using System.Text.RegularExpressions;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Badlands.Servers;
using Badlands.ServerClient;
using Badlands.Stubs;
using Badlands.Unity.Duel;
using Badlands.Unity.Menus;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Unity.Menus.Tests;

/// <summary>The servers' stand-in on free loopback ports, and the verification codes it logs.</summary>
public sealed class ServersFixture : IAsyncLifetime
{
    /// <summary>
    /// Maps each username to the last code logged for it. Every read and write takes a lock on the
    /// dictionary, because Heard and CodeFor may run on different threads.
    /// </summary>
    private readonly Dictionary<string, string> codes = new();

    public StandIn Servers { get; private set; }

    /// <summary>
    /// Port 0 on both servers lets the OS pick free ports. The real addresses are then read back
    /// through GameAddress and WebUrl.
    /// </summary>
    public async Task InitializeAsync() =>
        Servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, BotAfter = TimeSpan.FromSeconds(1) }, Heard);

    public async Task DisposeAsync() => await Servers.DisposeAsync();

    public string CodeFor(string username)
    {
        // Throws KeyNotFoundException if no code has been heard for the username. SignedIn calls
        // it straight after RegisterAsync completes, so the log line must already have arrived by
        // then.
        lock (codes) return codes[username];
    }

    private void Heard(string line)
    {
        var code = Regex.Match(line, @"verification code for (\S+) <[^>]*>: (\S+)");
        // Lines that do not match are ignored, and a later code for the same username replaces the
        // earlier one.
        if (code.Success)
            lock (codes) codes[code.Groups[1].Value] = code.Groups[2].Value;
    }
}

/// <summary>
/// Every class in the "menus" collection shares one ServersFixture, and xUnit runs them one after
/// another. This matters because UnityHost and DuelHandoff are static.
/// </summary>
[CollectionDefinition("menus")]
public sealed class MenusCollection : ICollectionFixture<ServersFixture>;

/// <summary>Where the screen's duel scene would be entered: the crossings asked for, with no scene loaded.</summary>
internal sealed class RecordedCrossing : ISceneCrossing
{
    /// <summary>
    /// Scene names in the order Enter was called. Preload, Abandon and Return are not recorded.
    /// </summary>
    public List<string> Entered { get; } = new();

    public void Preload(string scene) { }

    public void Abandon() { }

    public void Enter(string scene, CrossingSide left, CrossingSide right) => Entered.Add(scene);

    public void Return(string scene) { }
}

/// <summary>
/// The matchmaking screen as the menus build it, from its own views, over a session at the servers' stand-in; each
/// job it offers ends in the hand-over its duel scene takes.
/// </summary>
[Collection("menus")]
public sealed class MatchmakingScreenTests : IDisposable
{
    /// <summary>
    /// How often SeatedPlay.Sit polls the game server in the live and replay tests.
    /// </summary>
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(10);

    private readonly ServersFixture fixture;
    /// <summary>
    /// Unique per instance through a GUID. xUnit builds a new instance for each test, so no test
    /// sees another's decks or settings.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "badlands-menus-" + Guid.NewGuid().ToString("N"));
    private readonly RecordedCrossing crossing = new();
    private readonly CataloguedCardSet set;

    public MatchmakingScreenTests(ServersFixture fixture)
    {
        this.fixture = fixture;
        Directory.CreateDirectory(folder);
        // Static, so it is set again for each test to point at this instance's folder.
        UnityHost.DataFolder = folder;
        var resources = Path.Combine(AppContext.BaseDirectory, "Resources");
        // ResourceFolders is a shared list that outlives the instance. The Contains check stops it
        // gaining one duplicate entry per test.
        if (!UnityHost.ResourceFolders.Contains(resources)) UnityHost.ResourceFolders.Add(resources);
        UnityHost.RegisterScene("Menus", () => new GameObject("menus").AddComponent<UIDocument>());
        // Starting Menus creates the GameObject with the UIDocument that Screen later finds and
        // adds the view to.
        UnityHost.Start("Menus");
        set = StagedBaseSet.Describe(BaseSetOpening.Document());
        // Clears anything a previous test left held, so the Take calls below see only this test's
        // handoff.
        DuelHandoff.Drop();
    }

    public void Dispose()
    {
        DuelHandoff.Drop();
        // A failed cleanup is swallowed so it cannot fail a test that passed.
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    [Fact]
    public void Finding_a_duel_against_the_AI_hands_a_vs_AI_duel_over_with_the_chosen_deck()
    {
        // No account is signed in and nothing is clicked before find. The assertions show that
        // this path hands over a vs AI duel.
        var screen = Screen(Session("signed-out"));
        screen.Refresh();

        UnityHost.Click("find");

        // The handoff carries the screen's current deck name for the person and one of
        // InProcessBot's decks for the bot.
        var held = DuelHandoff.TakeVsAi();
        Assert.NotNull(held);
        Assert.Equal(screen.Deck.Name, held.PersonDeck);
        Assert.Contains(InProcessBot.Decks(), bot => bot.Id == held.Bot.Id);
        Assert.Equal([DuelSceneStep.SceneName], crossing.Entered);
    }

    [Fact]
    public void A_ranked_search_accepted_against_another_player_hands_the_seat_it_is_given_over()
    {
        // Named adds a random suffix, so reruns against the same servers never collide on
        // registration.
        var (session, decks) = SignedIn(Named("ada"));
        var (other, otherDecks) = SignedIn(Named("bob"));
        var screen = Screen(session, decks);
        screen.Refresh();

        UnityHost.Click("format-ranked");
        UnityHost.Click("find");
        // The second player joins the ranked queue directly through his account, with the same
        // fingerprint and his uploaded active deck, so the two can be paired.
        Wait(other.Account.EnterRankedQueueAsync(set.Fingerprint, default, otherDecks.ActiveDeck));
        // Waits up to 20 seconds for the offer panel to show. On timeout, the screen's status text
        // is appended to the failure message.
        Until(() => screen.Offer.style.display == DisplayStyle.Flex, 20, () => screen.Status.text);
        UnityHost.Click("accept");
        // Both players have to accept before the screen crosses into the duel scene.
        Wait(other.Account.AcceptMatchOfferAsync());
        Until(() => crossing.Entered.Count > 0);

        var held = DuelHandoff.TakeSeat();
        Assert.NotNull(held);
        // The handed seat belongs to the test, which disposes it after checking that it reports no
        // failure.
        using (held.Seat)
            Assert.Null(held.Seat.Failure);
        // Handing the seat over also ends the screen's search.
        Assert.False(screen.Searching);
        Assert.Equal([DuelSceneStep.SceneName], crossing.Entered);
    }

    [Fact]
    public void A_live_match_row_hands_a_watch_of_its_match_over()
    {
        var (session, decks) = SignedIn(Named("cyd"));
        // A null match argument makes Sit start a new match, which then shows up in the Live tab
        // while the seat is held.
        using var played = SeatedPlay.Sit(Address(), "dot", Deck(), set.Fingerprint, null, null, null, null, Poll);
        var screen = Screen(session, decks);
        screen.Refresh();

        screen.ShowTab(RecentTab.Live);
        // Up to 30 seconds for a row with a watch button. The list status is reported on timeout.
        Until(() => screen.LiveList.Q<Button>("watch") != null, 30, () => screen.ListStatus.text);
        UnityHost.Click("watch");

        var held = DuelHandoff.TakeWatch();
        Assert.NotNull(held);
        // The watch is handed over with the game server's address as a string and the match id the
        // seated player got.
        Assert.Equal(fixture.Servers.GameAddress, held.Server);
        Assert.Equal(played.Match, held.Match);
        Assert.Equal([DuelSceneStep.SceneName], crossing.Entered);
    }

    [Fact]
    public void A_recent_replayable_duel_hands_its_replay_over_from_the_players_seat()
    {
        // The same suffixed name is used for the account and the seat, so the replay's player one
        // can be matched to it.
        var eve = Named("eve");
        var (session, decks) = SignedIn(eve);
        // The seat is disposed before the screen opens, so the duel is finished and stopped when
        // the Recent list is read.
        using (var played = SeatedPlay.Sit(Address(), eve, Deck(), set.Fingerprint, null, null, null, null, Poll))
        {
            Until(() => played.Standing == SeatStanding.BothSeated, 30);
            played.Play(new SeededDuelChoices(32, 33));
            played.Concede();
            Until(() => played.Standing == SeatStanding.Stopped, 30);
        }
        // The game server reports the finished duel to the web side on its own time.
        Until(() => Wait(session.Account.DuelsAsync()).Count > 0, 30);
        var screen = Screen(session, decks);
        screen.Refresh();

        Until(() => screen.RecentList.Q<Button>("replay") != null, 30, () => screen.ListStatus.text);
        UnityHost.Click("replay");
        // The replay is fetched after the click. TakeReplay is only called once LoadingReplay is
        // false again.
        Until(() => !screen.LoadingReplay, 30);

        var held = DuelHandoff.TakeReplay();
        Assert.NotNull(held);
        using (held.Replay)
        {
            Assert.Equal(eve, held.PlayerOne.Name);
            // Eve sat first at the new match, so she holds seat One.
            Assert.Equal(PlayerId.One, held.Seat);
            Assert.True(held.Replay.FrameCount > 0);
        }
        Assert.Equal([DuelSceneStep.SceneName], crossing.Entered);
    }

    /// <summary>
    /// Loads and instantiates the view, then attaches it under the menus scene's UIDocument root.
    /// This lets UnityHost.Click find its buttons by name. The screen's Crossing is swapped for the
    /// recorder, so no scene is loaded.
    /// </summary>
    private MatchmakingScreen Screen(MenuSession session, DeckStore decks = null)
    {
        // Without a store, the screen uses one kept in the "signed-out" folder.
        decks ??= Decks("signed-out");
        var ui = Path.Combine(AppContext.BaseDirectory, "UI");
        var root = UnityHost.LoadUxml(Path.Combine(ui, "screens", "Matchmaking.uxml")).Instantiate();
        // Takes the first UIDocument found, which is the one UnityHost.Start created for the Menus
        // scene.
        UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None)[0].rootVisualElement.Add(root);
        var screen = new MatchmakingScreen(root, new PlaceholderRegistry(), session, decks, Settings("settings"),
            () => set.Fingerprint, () => set.Catalogue,
            UnityHost.LoadUxml(Path.Combine(ui, "components", "MatchHistoryRow.uxml")),
            UnityHost.LoadUxml(Path.Combine(ui, "components", "LiveMatchRow.uxml")),
            () => { }, _ => true, () => true);
        screen.Crossing = crossing;
        return screen;
    }

    /// <summary>
    /// Registers with the server's current terms and privacy versions, then verifies with the
    /// logged code. It then signs a MenuSession in and uploads its local decks, so the account has
    /// decks server-side.
    /// </summary>
    private (MenuSession, DeckStore) SignedIn(string username)
    {
        const string password = "a long enough password";
        using (var web = new WebLink(fixture.Servers.WebUrl, null))
        {
            var terms = Wait(web.LegalAsync(LegalDocumentName.Terms));
            var privacy = Wait(web.LegalAsync(LegalDocumentName.Privacy));
            Wait(web.RegisterAsync(username, password, username + "@example.com", terms.Version, privacy.Version));
            Wait(web.VerifyAsync(username, fixture.CodeFor(username)));
        }
        var decks = Decks(username);
        var session = Session(username, decks);
        Assert.Equal(SignInOutcome.SignedIn, Wait(session.SignInAsync(username, password, false)));
        Wait(decks.UploadAsync());
        return (session, decks);
    }

    private MenuSession Session(string named, DeckStore decks = null) =>
        new(Settings(named), new SessionVault("this device"), null, decks ?? Decks(named));

    private DeckStore Decks(string named) =>
        new(Path.Combine(folder, named, "decks")) { Starters = new StarterDecks(() => set.Catalogue) };

    private SettingsStore Settings(string named)
    {
        var settings = new SettingsStore(Path.Combine(folder, named), new SettingsTargets { Display = new ScreenDisplay() });
        // Points the session at the fixture's web server rather than any default.
        settings.Profile.Set("webServer", fixture.Servers.WebUrl);
        return settings;
    }

    /// <summary>
    /// For example, "ada" becomes "ada" followed by the first 8 hex digits of a new GUID, such as
    /// "ada3f9c1a2b".
    /// </summary>
    private static string Named(string first) => first + Guid.NewGuid().ToString("N").Substring(0, 8);

    private ServerAddress Address() => ServerAddress.Parse(fixture.Servers.GameAddress);

    private static DecklistDocument Deck()
    {
        // The first bot deck, copied into a fresh decklist for the seated players.
        var deck = InProcessBot.Decks()[0];
        return new DecklistDocument { MainDeck = [.. deck.Main], NexusDeck = [.. deck.Nexus] };
    }

    /// <summary>Runs the player loop until the task is done, and gives its result.</summary>
    private static T Wait<T>(Task<T> task)
    {
        // Pumps for up to 30 seconds. GetResult then rethrows a faulted task's own exception
        // rather than an AggregateException.
        Until(() => task.IsCompleted, 30);
        return task.GetAwaiter().GetResult();
    }

    private static void Wait(Task task)
    {
        Until(() => task.IsCompleted, 30);
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// The message is built before Assert.True runs, so saying is invoked even when the wait
    /// succeeds. A null saying adds nothing.
    /// </summary>
    private static void Until(Func<bool> done, float seconds = 20, Func<string> saying = null) =>
        Assert.True(UnityHost.RunUntil(done, seconds), "waited " + seconds + " seconds in vain " + saying?.Invoke());
}
