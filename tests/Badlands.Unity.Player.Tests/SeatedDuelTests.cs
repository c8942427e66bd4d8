using Badlands.Client.Wire;
using Badlands.Servers;
using Badlands.ServerClient;
using Badlands.Unity.Duel;
using Xunit;

namespace Badlands.Unity.Player.Tests;

/// <summary>The game-server stand-in on free loopback ports, one for every test in the collection.</summary>
public sealed class GameServerFixture : IAsyncLifetime
{
    private StandIn? servers;

    public ServerAddress Address => ServerAddress.Parse(servers!.GameAddress)!;

    public async Task InitializeAsync() =>
        servers = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, BotAfter = TimeSpan.FromMinutes(5) }, _ => { });

    public async Task DisposeAsync() => await servers!.DisposeAsync();
}

[CollectionDefinition("game server")]
public sealed class GameServerCollection : ICollectionFixture<GameServerFixture>;

/// <summary>Seats taken at the game server, each played on its own thread; kept links are process-wide, so these run one at a time.</summary>
[Collection("game server")]
public class SeatedDuelTests(GameServerFixture server)
{
    private static readonly TimeSpan Poll = TimeSpan.FromMilliseconds(10);

    /// <summary>Two accounts sat at one new match: the first creates it, the second joins it.</summary>
    internal static (SeatedPlay One, SeatedPlay Two) Seated(ServerAddress address, string one, string two)
    {
        var fingerprint = Duels.Described().Fingerprint;
        var first = SeatedPlay.Sit(address, one, Duels.Deck(0), fingerprint, null, null, null, null, Poll);
        Duels.Until(() => first.Match != null || first.Failure != null, TimeSpan.FromSeconds(20));
        Assert.Null(first.Failure);
        var second = SeatedPlay.Sit(address, two, Duels.Deck(1), fingerprint, null, null, null, first.Match, Poll);
        return (first, second);
    }

    [Fact]
    public void Two_seats_play_a_duel_through_the_game_server_to_its_result_with_the_coin_toss_read()
    {
        var (one, two) = Seated(server.Address, "ada", "bo");
        using (one)
        using (two)
        {
            Duels.Until(() => one.Standing == SeatStanding.BothSeated && two.Standing == SeatStanding.BothSeated, TimeSpan.FromSeconds(20));
            Assert.Equal(("ada", "bo"), (one.Seating.One, one.Seating.Two));
            one.Play(new SeededDuelChoices(32, 33));
            two.Play(new SeededDuelChoices(34, 35));

            SeatedBoard? last = null;
            Duels.Until(() => one.Standing == SeatStanding.Stopped && two.Standing == SeatStanding.Stopped, TimeSpan.FromSeconds(120),
                () => last = one.Arrived() ?? last);
            last = one.Arrived() ?? last;

            Assert.Null(one.Failure);
            Assert.Null(two.Failure);
            Assert.IsType<GameResult.Won>(last!.View.Result);
            // The seat that was the caller called heads on its own, and the toss was read to its call.
            var toss = one.Tossed(out _);
            Assert.NotNull(toss);
            Assert.Equal(CoinFace.Heads, toss.Call);
        }
    }
}
