using System.Text.RegularExpressions;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Stubs;
using Badlands.Unity.Duel;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using Xunit;

namespace Badlands.Duel.Jobs.Tests;

[Collection("game")]
public sealed class OnlineTests(ServersFixture fixture)
{
    [Fact]
    public void A_private_duel_is_seated_from_the_web_ticket_tossed_played_through_the_game_server_retaken_and_decided()
    {
        using var game = new Game(fixture.Servers);
        game.SignIn(fixture.Account("pia"));
        Game.Click("nav-play");
        Game.Click("format-private");
        Game.Click("find");
        string code = null;
        Game.Until(() => (code = Regex.Match(Game.Text("search-status") ?? "", "YOUR CODE: (\\w+)").Groups[1].Value) != "");

        // A friend redeems the code with the web API, and takes the other seat with the ticket it is given.
        var fingerprint = StagedBaseSet.Describe(BaseSetOpening.Document()).Fingerprint;
        using var web = new WebLink(fixture.Servers.WebUrl, null);
        var friend = web.SignedIn(web.SignInAsync(fixture.Account("fay"), Game.Password).GetAwaiter().GetResult());
        var deck = Badlands.Client.InProcess.InProcessBot.Decks()[1];
        friend.StoreDeckAsync(new Deck { Id = "friend", Name = "Friend", MainDeck = [.. deck.Main], NexusDeck = [.. deck.Nexus] }).GetAwaiter().GetResult();
        friend.RedeemPrivateCodeAsync(code, fingerprint, default, "friend").GetAwaiter().GetResult();
        SeatAnswer ticket = null;
        Game.Until(() => (ticket = Try(() => friend.SeatAsync().GetAwaiter().GetResult())) != null);
        using var other = SeatedPlay.Redeem(ServerAddress.Parse(ticket.Server), ticket.Ticket,
            new DecklistDocument { MainDeck = [.. deck.Main], NexusDeck = [.. deck.Nexus] }, fingerprint, null, TimeSpan.FromMilliseconds(20),
            () => friend.SeatAsync().GetAwaiter().GetResult() is var again ? new SeatTicket(again.Server, again.Ticket) : null);
        other.Play(new SeededDuelChoices(3, 4));

        var board = Game.InTheDuel();
        var seat = UnityEngine.Object.FindFirstObjectByType<BadlandsDuelBehaviour>();
        var frames = 0;
        bool called = false, ordered = false;
        Game.Until(() =>
        {
            if (++frames % 10 != 0) return false;
            if (Game.Visible("toss-tails"))
            {
                UnityHost.Click("toss-tails");
                called = true;
            }
            else if (Game.Visible("toss-first"))
            {
                UnityHost.Click("toss-first");
                ordered = true;
            }
            else Game.EndThePhase();
            return board.HasView && board.TurnNumber >= 3;
        }, 60, () => "turn " + (board.HasView ? board.TurnNumber : -1) + " health " + seat.Health + " stopped " + seat.Stopped);
        // The seat came from the web ticket; its player called the coin on the overlay and that call landed, and the
        // chooser chose the turn order before anything was dealt: the player, when chooser, chose to draw first.
        Assert.Equal(ticket.Seat == DuelSeat.One ? PlayerId.Two : PlayerId.One, seat.Seat);
        Assert.True(called);
        Assert.Equal(CoinFace.Tails, board.Toss?.Call);
        Assert.True(CoinToss.Opening(board.History, out var first));
        Assert.Equal(board.Toss.Chooser == seat.Seat, ordered);
        Assert.NotNull(first);
        if (ordered) Assert.Equal(seat.Seat, first);

        // The links are dropped, as a resume after a long pause drops them, and the seats are retaken with fresh
        // tickets from the web side.
        ResumeRule.Resumed(TimeSpan.FromMinutes(1));
        Game.Until(() => seat.Health != LinkHealth.Healthy, 10);
        Game.Until(() => seat.Health == LinkHealth.Healthy, 30);
        var turn = board.TurnNumber;
        Game.Until(() =>
        {
            if (++frames % 10 == 0) Game.EndThePhase();
            return board.TurnNumber > turn + 1;
        }, 30);

        Game.Concede(board);
        Assert.Equal(other.Seat, Assert.IsType<GameResult.Won>(board.Result).Player);
        Game.Click("outcome-return");
        Game.Until(() => Game.Scene == "Menus");
        Game.Shows("find");
    }

    private static T Try<T>(Func<T> read) where T : class
    {
        try { return read(); }
        catch (Exception) { return null; }
    }
}
