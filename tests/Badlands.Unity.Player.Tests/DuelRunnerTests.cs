using Badlands.Client.InProcess;
using Badlands.Client.Session;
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
        var ended = Assert.IsType<EventView.Disclosed>(outcome.EventsFor(PlayerId.Two)[^1]);
        Assert.Equal(won, Assert.IsType<DisclosedEvent.GameEnded>(ended.Event).Result);
    }

    [Fact]
    public void A_question_whose_answers_are_all_refused_as_stale_ends_in_a_reread_and_does_not_hang()
    {
        using var duel = InProcessDuelSession.Open(Duels.AgainstTheBot(seed: 7, botSeed: 1).Opening(Duels.CardSet));
        var session = new StaleQuestions(duel);
        var revision = duel.ToAct().Revision;

        // Each menu plays a creature, which asks for its slot; every slot named is refused as no option. The
        // seat rereads its menu until the bound on rereads, instead of answering the stale question forever.
        Assert.Throws<InvalidOperationException>(() => DuelRunner.Advance(session, new CreatureFirst(duel), null));
        Assert.Equal(revision, duel.ToAct().Revision);
    }

    /// <summary>Plays the first creature of the acting seat's hand and answers each question with its first option, up to a bound.</summary>
    private sealed class CreatureFirst(IDuelSession duel) : IDuelChoices
    {
        private int answers;

        public int ChooseAction(PlayerId player, IReadOnlyList<OfferedAction> offered)
        {
            var creatures = duel.View(player).Own.Hand.Where(card => card.Effective.Stats is not null).Select(card => card.Id).ToList();
            return offered.ToList().FindIndex(each => each.Action is DuelAction.PlayCard played && creatures.Contains(played.Card));
        }

        public int Choose(PlayerId player, IReadOnlyList<OfferedAnswer> options) =>
            ++answers > 1000 ? throw new TimeoutException("the same question was answered " + answers + " times") : 0;
    }

    /// <summary>A duel whose questions go stale as they are asked: every answer to one is refused as naming no option.</summary>
    private sealed class StaleQuestions(IDuelSession duel) : IDuelSession
    {
        private bool asked;

        public Acting ToAct() => duel.ToAct();
        public DuelClock Clock() => duel.Clock();
        public PlayerView View(PlayerId viewer) => duel.View(viewer);
        public ControllerReveal Revealed(PlayerId viewer) => duel.Revealed(viewer);
        public SpectatorView Spectate(PlayerId seat) => duel.Spectate(seat);
        public Recount EventsSince(int revision, PlayerId viewer) => duel.EventsSince(revision, viewer);
        public Recount SpectatorEventsSince(int revision) => duel.SpectatorEventsSince(revision);
        public void Dispose() { }

        public ActionOffer Actions(PlayerId player)
        {
            asked = false;
            return duel.Actions(player);
        }

        public Submitted Submit(Submission submission)
        {
            if (asked) return new Submitted.Refused { Revision = duel.ToAct().Revision, Rule = ProtocolRule.NoSuchOption, Detail = "the question went stale" };
            var outcome = duel.Submit(submission);
            asked = outcome is Submitted.Asks;
            return outcome;
        }
    }
}
