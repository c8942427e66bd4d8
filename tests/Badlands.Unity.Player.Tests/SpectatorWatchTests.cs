/*
 * Seats two players at a new match and opens a SpectatorWatch on it from seat One. It then checks
 * the first board arrives ongoing, the seats are named, and the boards follow the seeded play to a
 * win.
 */
using Badlands.Client.Wire;
using Badlands.Unity.Duel;
using Xunit;

namespace Badlands.Unity.Player.Tests;

[Collection("game server")]
public class SpectatorWatchTests(GameServerFixture server)
{
    [Fact]
    public void A_watch_follows_a_live_match_from_its_first_board_to_its_result_with_the_seats_named()
    {
        var (one, two) = SeatedDuelTests.Seated(server.Address, "cy", "di");
        using (one)
        using (two)
        {
            Duels.Until(() => one.Standing == SeatStanding.BothSeated && two.Standing == SeatStanding.BothSeated, TimeSpan.FromSeconds(20));
            using var watch = SpectatorWatch.On(server.Address, one.Match!.Value, PlayerId.One, TimeSpan.FromMilliseconds(10));

            SpectatorView? seen = null;
            // Between looks, the watch must not have stopped, so a watch that dies fails at once
            // rather than timing out.
            Duels.Until(() => (seen = watch.Arrived()) != null, TimeSpan.FromSeconds(20), () => Assert.Null(watch.Stopped()));
            Assert.IsType<GameResult.Ongoing>(seen!.Result);
            Duels.Until(() => watch.Seating != null, TimeSpan.FromSeconds(20));
            Assert.Equal(("cy", "di"), (watch.Seating.One, watch.Seating.Two));

            one.Play(new SeededDuelChoices(1, 2));
            two.Play(new SeededDuelChoices(3, 4));
            // When nothing new has arrived, the last board seen is kept and checked again.
            Duels.Until(() => (seen = watch.Arrived() ?? seen).Result is GameResult.Won, TimeSpan.FromSeconds(120),
                () => Assert.Null(watch.Stopped()));
        }
    }
}
