/*
 * Covers spectating and replay through the menus, with both tests seating the in-process bot's
 * first deck on the game server directly. One test watches a seated match from the live tab while
 * its seats play on, then leaves back to the live list. The other plays and concedes a duel, then
 * waits until the web side lists it before opening its replay. There it works the transport strip:
 * pause holds the position, the speed buttons set four and two, a press on the bar seeks, and play
 * resumes.
 */
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Stubs;
using Badlands.Unity.Duel;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Duel.Jobs.Tests;

[Collection("game")]
public sealed class WatchAndReplayTests(ServersFixture fixture)
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(20);

    [Fact]
    public void A_live_match_is_watched_from_the_live_tab_and_left_back_to_it()
    {
        using var game = new Game(fixture.Servers);
        var fingerprint = StagedBaseSet.Describe(BaseSetOpening.Document()).Fingerprint;
        // This seat is taken before the watcher signs in, and its name is what the watched board
        // then shows as the near player.
        using var played = SeatedPlay.Sit(ServerAddress.Parse(fixture.Servers.GameAddress), "dot", Deck(), fingerprint, null, null, null, null, Poll);
        game.SignIn(fixture.Account("wes"));
        Game.Click("nav-play");
        Game.Click("tab-live");
        Game.Click("watch");
        var board = Game.InTheDuel();
        Game.Until(() => board.HasView);
        Assert.Equal("dot", Game.Text("near-name"));

        // The watched board follows the match as its seats play on.
        played.Play(new SeededDuelChoices(5, 6));
        Game.Until(() => board.TurnNumber >= 3);

        Game.Click("surface-leave");
        // The leave confirmation is clicked only when it shows, since leaving does not always ask
        // for it.
        if (Game.Visible("leave-go")) UnityHost.Click("leave-go");
        Game.Until(() => Game.Scene == "Menus");
        Game.Shows("live-list");
        Assert.Contains("mm-tab--selected", UnityHost.Find("tab-live").GetClasses());
    }

    [Fact]
    public void A_finished_duel_is_replayed_from_the_recent_tab_played_paused_paced_sought_and_left()
    {
        using var game = new Game(fixture.Servers);
        var eve = fixture.Account("eve");
        var fingerprint = StagedBaseSet.Describe(BaseSetOpening.Document()).Fingerprint;
        using (var played = SeatedPlay.Sit(ServerAddress.Parse(fixture.Servers.GameAddress), eve, Deck(), fingerprint, null, null, null, null, Poll))
        {
            // Play starts only once both seats are filled. The sleep gives the seeded choices two
            // seconds of play before the concession ends the duel.
            Game.Until(() => played.Standing == SeatStanding.BothSeated);
            played.Play(new SeededDuelChoices(32, 33));
            Thread.Sleep(2000);
            played.Concede();
            Game.Until(() => played.Standing == SeatStanding.Stopped);
        }
        // The game server hands the finished duel to the web side on its own time.
        using (var web = new Badlands.WebClient.WebLink(fixture.Servers.WebUrl, null))
        {
            var account = web.SignedIn(web.SignInAsync(eve, Game.Password).GetAwaiter().GetResult());
            // Polls the web API until the account lists at least one duel, and only then signs the
            // game in to look for its replay.
            Game.Until(() => account.DuelsAsync().GetAwaiter().GetResult().Count > 0);
        }
        game.SignIn(eve);
        Game.Click("nav-play");
        Game.Click("replay", 60);
        var board = Game.InTheDuel();
        var replay = UnityEngine.Object.FindFirstObjectByType<BadlandsReplayBehaviour>();
        Game.Until(() => replay.Position >= 1);
        // The transport strip rises for a point in its band (the stand-in's plain layout puts the band off the
        // screen, so the point is handed to the screen as a finger press would hand it): pause, the speeds, a seek.
        var rest = Game.Duel.Screen.TransportRest()!.Value;
        // The press point is the centre of the strip's resting band across and one unit above the
        // bottom edge of the root's bounds down.
        Assert.True(Game.Duel.Screen.RaiseTransport(new Vector2(rest.center.x, Game.Duel.Root.worldBound.yMax - 1)));
        Game.Click("transport-play", 5);
        Game.Until(() => replay.Paused, 5);
        var paused = replay.Position;
        // With the replay paused, running the loop further must leave the position exactly where
        // it was.
        UnityHost.Run(3);
        Assert.Equal(paused, replay.Position);
        Game.Click("pace-four");
        Game.Until(() => replay.Speed == 4, 5);
        Game.Click("pace-two");
        Game.Until(() => replay.Speed == 2, 5);
        // A press and release on the bar seeks, and the seek is seen as the position moving off
        // the paused one.
        UnityHost.Pointer("transport-bar", "down");
        UnityHost.Pointer("transport-bar", "up");
        Game.Until(() => replay.Position != paused, 5);
        var sought = replay.Position;
        Game.Click("transport-play");
        // Resuming must both clear the pause and carry the position past the sought point.
        Game.Until(() => !replay.Paused && replay.Position > sought, 10);

        Game.Click("surface-leave");
        if (Game.Visible("leave-go")) UnityHost.Click("leave-go");
        Game.Until(() => Game.Scene == "Menus");
        Game.Shows("recent-list");
        Assert.Contains("mm-tab--selected", UnityHost.Find("tab-recent").GetClasses());
    }

    private static DecklistDocument Deck()
    {
        var deck = Badlands.Client.InProcess.InProcessBot.Decks()[0];
        return new DecklistDocument { MainDeck = [.. deck.Main], NexusDeck = [.. deck.Nexus] };
    }
}
