/*
 * Hosts the person's seat over an in-process duel against the bot, passing every choice, until the
 * seat stops. Checks that seat Two wins and that disposing the seat closes the duel.
 */
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Xunit;

namespace Badlands.Unity.Player.Tests;

public class VsAiTests
{
    [Fact]
    public void A_hosted_seat_has_the_bot_play_its_turns_and_leaves_the_duel_to_the_choices_to_close()
    {
        var held = Duels.AgainstTheBot(seed: 5, botSeed: 9);
        var duel = InProcessDuelSession.Open(held.Opening(Duels.CardSet));
        var handed = new HandedChoices();
        var seat = SeatedPlay.Host(duel, Duels.Described().Catalogue, HeldVsAi.PersonSeat, TimeSpan.FromMilliseconds(5));
        seat.Play(new VsAiChoices(duel, handed, HeldVsAi.PersonSeat, held.Tier, held.BotSeed, TimeSpan.Zero));

        // Pass answers the person's pending offer or question between looks, so the duel can
        // advance.
        Duels.Until(() => seat.Standing == SeatStanding.Stopped, TimeSpan.FromSeconds(60), () => Duels.Pass(handed));

        Assert.Null(seat.Failure);
        // The person only passes, so the bot has played its turns through to a win.
        Assert.Equal(PlayerId.Two, Assert.IsType<GameResult.Won>(duel.ToAct().Result).Player);
        seat.Dispose();
        // Once the seat is disposed, the hosted duel is disposed too, and ToAct throws.
        Assert.Throws<ObjectDisposedException>(() => duel.ToAct());
    }
}
