using System.Diagnostics;
using Badlands.Client.Remote;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.WebClient;
using Xunit;

namespace Badlands.Servers.Tests;

public sealed class GameTests(Servers servers) : IClassFixture<Servers>
{
    private static readonly TimeSpan Patience = TimeSpan.FromSeconds(20);

    [Fact]
    public async Task SeatPlaysAgainstTheBotAndTheDuelIsKept()
    {
        var (username, account) = await servers.SignedInAsync();
        var link = ServerLink.Connect(servers.Game);
        Assert.NotEmpty(link.Catalogue().Printings);
        // The final null asks for a fresh seat; DroppedSeatIsTakenBackByItsAccount passes a match
        // id there to return to an existing seat.
        using var channel = SeatedDuelChannel.Take(link, username, Servers.Decklist(), Servers.Fingerprint, "ember", "mat", "arena", null);
        using var session = RemoteDuelSession.Open(channel, channel.SeatDocument);
        var me = channel.Seat;

        // The other seat is empty until the bot takes it, so this waits for both names before
        // checking which one is ours.
        var seating = Until(() => link.Seats(), read => read.One != null && read.Two != null);
        Assert.Equal(username, me == PlayerId.One ? seating.One : seating.Two);
        var toss = link.Toss();
        // Only the seat the toss names as caller may call; the other seat is refused with
        // NotYourTurn.
        if (toss.Caller == me) Assert.Equal(CoinFace.Tails, link.CallCoin(CoinFace.Tails).Call);
        else Assert.Equal(ServerRule.NotYourTurn, Assert.Throws<ServerRefusedException>(() => link.CallCoin(CoinFace.Tails)).Rule);

        // Moves of this seat's own until the bot has answered in between, then a concession.
        bool botActed = false;
        // The loop makes at least three moves of our own and keeps going past three until the bot
        // has been seen to act. For example, if the bot still has not acted after move 3, a fourth
        // move is made.
        for (int moves = 0; moves < 3 || !botActed;)
        {
            var acting = Until(session.ToAct, read =>
            {
                // The moves > 0 guard ignores the bot acting before our first move, such as when
                // it won the toss, because that is not an answer to one of our moves.
                botActed |= moves > 0 && read.ToAct != me;
                return read.ToAct == me || read.Result is not GameResult.Ongoing;
            });
            // A game that ends during play leaves nothing to submit, so the loop stops early.
            if (acting.Result is not GameResult.Ongoing) break;
            var offer = session.Actions(me);
            // Any legal move will do, but not a concession, which would end the game before the
            // bot has answered.
            var submitted = session.Submit(offer.Actions.First(action => action.Action is not DuelAction.Concede).Choose());
            while (submitted is Submitted.Asks asks) submitted = session.Submit(asks.Question.Answer(asks.Question.Options[0]));
            Assert.IsType<Submitted.Accepted>(submitted);
            moves++;
        }
        var concede = Until(() => session.Actions(me), offer => offer.Actions.Any(action => action.Action is DuelAction.Concede));
        session.Submit(concede.Actions.First(action => action.Action is DuelAction.Concede).Choose());
        // Conceding hands the win to the other seat.
        Assert.Equal(me == PlayerId.One ? PlayerId.Two : PlayerId.One, Assert.IsType<GameResult.Won>(session.ToAct().Result).Player);

        // The duel record reaches the account some time after the game ends, so this waits until
        // exactly one record is listed.
        var duel = (await UntilAsync(account.DuelsAsync, duels => duels.Count == 1))[0];
        // The outcome names the winner, the seat that did not concede: if we sat as One, the
        // result is WonByTwo.
        Assert.Equal((channel.Match, DuelEnding.Decided, me == PlayerId.One ? DuelOutcome.WonByTwo : DuelOutcome.WonByOne),
            (duel.MatchId!.Value, duel.Ending, duel.Outcome));
        Assert.Equal((ReplayRecord.Kept, true), (duel.Record, duel.Replayable));
        var recorded = System.Text.Json.Nodes.JsonNode.Parse(duel.Replay)!["submissions"]!.AsArray();
        // Submissions from both players appear in the kept replay, which shows the bot's moves
        // were recorded too.
        Assert.Equal(["One", "Two"], recorded.Select(move => move!["player"]!.GetValue<string>()).Distinct().Order());
    }

    [Fact]
    public async Task WatcherSeesTheSeatedDuel()
    {
        var (_, account) = await servers.SignedInAsync();
        var seat = ServerLink.Connect(servers.Game);
        // The seat is taken under another name, so the signed-in account is only a viewer of the
        // live match list.
        using var seated = SeatedDuelChannel.Take(seat, "someone", Servers.Decklist(), Servers.Fingerprint, "ember", "mat", "arena", null);
        Until(() => seat.Seats(), read => read.Two != null);

        using var watch = WatchingDuelChannel.Take(ServerLink.Connect(servers.Game), seated.Match);
        using var watching = RemoteDuelSession.Open(watch, watch.WatchDocument);
        var view = watching.Spectate(PlayerId.One);
        Assert.Equal(PlayerId.One, view.Seat);
        Assert.Contains("Spectated", watch.Answered);
        Assert.IsType<GameResult.Ongoing>(watching.ToAct().Result);
        // A watcher may look at a seat's view but may not act for it.
        Assert.Equal(ServerRule.NotYourTurn,
            Assert.Throws<ServerRefusedException>(() => watching.Actions(PlayerId.One)).Rule);

        var live = (await account.MatchesAsync()).Matches.Single(match => match.MatchId == seated.Match);
        // Seat Two's account name is read back from the seat link because it belongs to the bot;
        // both seats start at 20 hit points.
        Assert.Equal([("someone", 20), (seat.Seats().Two!, 20)], live.Seats.Select(each => (each.Account, each.Hp)));
    }

    [Fact]
    public async Task RankedQueueOffersAMatchBothAccept()
    {
        var (_, one) = await servers.SignedInAsync();
        var (_, two) = await servers.SignedInAsync();
        foreach (var account in new[] { one, two })
        {
            var list = Servers.Decklist();
            await account.StoreDeckAsync(new Deck { Id = "ranked", Name = "Ranked", MainDeck = list.MainDeck, NexusDeck = list.NexusDeck });
            await account.EnterRankedQueueAsync(Servers.Fingerprint, deck: "ranked");
        }
        // Once both accounts are queued, the first one is offered the match.
        Assert.Equal(MatchmakingState.Offered, (await one.MatchmakingStateAsync()).State);
        await one.AcceptMatchOfferAsync();
        // After one side accepts, its state is Waiting until the other side also accepts.
        Assert.Equal((MatchmakingState.Waiting, true), await one.MatchmakingStateAsync() is var waiting ? (waiting.State, waiting.Accepted) : default);
        await two.AcceptMatchOfferAsync();

        var ready = await two.MatchmakingStateAsync();
        Assert.Equal(MatchmakingState.Ready, ready.State);
        Assert.Equal((ready.MatchId, ready.Seat), await two.SeatAsync() is var seat ? (seat.MatchId, seat.Seat) : default);
    }

    [Fact]
    public async Task PrivateCodeSeatsBothAccountsByTicket()
    {
        var (hostName, host) = await servers.SignedInAsync();
        var (guestName, guest) = await servers.SignedInAsync();
        foreach (var account in new[] { host, guest })
        {
            var list = Servers.Decklist();
            await account.StoreDeckAsync(new Deck { Id = "main", Name = "Main", MainDeck = list.MainDeck, NexusDeck = list.NexusDeck });
            await account.ChooseActiveDeckAsync("main");
        }
        var code = await host.OpenPrivateCodeAsync(Servers.Fingerprint);
        await guest.RedeemPrivateCodeAsync(code.Code, Servers.Fingerprint);
        Assert.Equal(MatchmakingState.Ready, (await host.MatchmakingStateAsync()).State);

        var hostSeat = await host.SeatAsync();
        var guestSeat = await guest.SeatAsync();
        // Each side redeems its own ticket on whatever server its seat names, not on the fixture's
        // game address.
        var hostLink = ServerLink.Connect(ServerAddress.Parse(hostSeat.Server)!);
        using var hostChannel = SeatedDuelChannel.Redeem(hostLink, hostSeat.Ticket, Servers.Decklist(), Servers.Fingerprint, "ember");
        using var guestChannel = SeatedDuelChannel.Redeem(ServerLink.Connect(ServerAddress.Parse(guestSeat.Server)!), guestSeat.Ticket, Servers.Decklist(), Servers.Fingerprint, "ember");

        Assert.Equal((hostSeat.MatchId, guestSeat.MatchId), (hostChannel.Match, guestChannel.Match));
        var seating = hostLink.Seats();
        // The host may land in either seat, so the seating is reordered by the host's seat before
        // comparing names.
        Assert.Equal((hostName, guestName), hostChannel.Seat == PlayerId.One ? (seating.One, seating.Two) : (seating.Two, seating.One));
        Assert.Equal(MatchmakingState.Seated, (await guest.MatchmakingStateAsync()).State);
    }

    [Fact]
    public void DroppedSeatIsTakenBackByItsAccount()
    {
        // Not put in a using, because the channel is disposed by hand below to drop the seat.
        var first = SeatedDuelChannel.Take(ServerLink.Connect(servers.Game), "returner", Servers.Decklist(), Servers.Fingerprint, "ember", "mat", "arena", null);
        using var watcher = ServerLink.Connect(servers.Game);
        // Watch is refused until the match exists on the server, so the refusal is taken as "not
        // yet" and retried.
        Until(() => { try { watcher.Watch(first.Match); return true; } catch (ServerRefusedException) { return false; } }, started => started);
        first.Dispose();
        var away = Until(() => watcher.Seats(), read => read.OneReconnectMillis != null);
        // Dropping the seat starts seat One's reconnect countdown, which must be between 1 ms and
        // 60 s.
        Assert.InRange(away.OneReconnectMillis!.Value, 1, 60_000);

        using var back = SeatedDuelChannel.Take(ServerLink.Connect(servers.Game), "returner", Servers.Decklist(), Servers.Fingerprint, "ember", "mat", "arena", first.Match);
        Assert.Equal((first.Match, first.Seat), (back.Match, back.Seat));
        // Taking the seat back with the same match id clears the countdown.
        Assert.Null(watcher.Seats().OneReconnectMillis);
    }

    [Fact]
    public void SeatForAnotherCardSetIsRefused()
    {
        using var link = ServerLink.Connect(servers.Game);
        var refused = Assert.Throws<ServerRefusedException>(() =>
            SeatedDuelChannel.Take(link, "someone", Servers.Decklist(), "not-this-card-set", "ember", "mat", "arena", null));
        Assert.Equal(ServerRule.CardSetMismatch, refused.Rule);
    }

    /// <summary>
    /// Reads at least once and checks the time only after a failed check, so the last read can fall
    /// just past Patience. The timeout message carries that last value.
    /// </summary>
    private static T Until<T>(Func<T> read, Func<T, bool> done)
    {
        var waited = Stopwatch.StartNew();
        for (;;)
        {
            var value = read();
            if (done(value)) return value;
            if (waited.Elapsed > Patience) throw new TimeoutException("waited " + Patience + " and the last read was " + value);
            Thread.Sleep(50);
        }
    }

    /// <summary>
    /// The same polling loop for reads that are awaited. It passes the default cancellation token
    /// and leaves the last value out of the timeout message.
    /// </summary>
    private static async Task<T> UntilAsync<T>(Func<CancellationToken, Task<T>> read, Func<T, bool> done)
    {
        var waited = Stopwatch.StartNew();
        for (;;)
        {
            var value = await read(default);
            if (done(value)) return value;
            if (waited.Elapsed > Patience) throw new TimeoutException("waited " + Patience);
            await Task.Delay(50);
        }
    }
}
