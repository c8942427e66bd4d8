/*
 * Plays a bot duel opened with seed 7 and bot seed 1 through DuelRunner, and checks that the
 * outcome agrees with the session's final state.
 */
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Badlands.Unity.Duel;
using Xunit;

namespace Badlands.Unity.Player.Tests;

public class DuelRunnerTests
{
    [Fact]
    public void Seeded_choices_play_an_opened_duel_to_its_result()
    {
        using var session = InProcessDuelSession.Open(Duels.AgainstTheBot(seed: 7, botSeed: 1).Opening(Duels.CardSet));

        var outcome = DuelRunner.Play(session, new SeededDuelChoices(32, 33), null);

        var won = Assert.IsType<GameResult.Won>(outcome.Result);
        Assert.Equal(won, session.ToAct().Result);
        Assert.Equal(session.ToAct().Revision, outcome.Revision);
        Assert.True(outcome.Commands > 0);
        // Seat Two's last event must be the disclosed game end, carrying the same win.
        var ended = Assert.IsType<EventView.Disclosed>(outcome.EventsFor(PlayerId.Two)[^1]);
        Assert.Equal(won, Assert.IsType<DisclosedEvent.GameEnded>(ended.Event).Result);
    }
}
