/*
 * Builds tutorial JSON over the two bot decks with seed 7 and runs TutorialCheck against the base
 * set, for three cases. A lesson the engine plays through is finished. A step it does not offer
 * diverges. An unknown card set is refused.
 */
using System.Text.Json;
using Xunit;

namespace Badlands.Unity.Player.Tests;

public class TutorialCheckTests
{
    /// <summary>A lesson over the two bot decks, seed 7, whose steps are the given moves of the given seats.</summary>
    private static Tutorial Lesson(params (string Seat, string Action)[] steps)
    {
        // Serialises a bot deck with the camel-case keys the lesson format reads.
        var deck = (int which) => JsonSerializer.Serialize(new { mainDeck = Duels.Deck(which).MainDeck, nexusDeck = Duels.Deck(which).NexusDeck });
        // The triple-dollar raw strings take interpolations in triple braces, so single braces
        // stay literal JSON. Labels use the zero-based index, so the second step is "step 1".
        var lines = steps.Select((step, at) => $$$"""{"seat":"{{{step.Seat}}}","action":{{{step.Action}}},"label":"step {{{at}}}"}""");
        return Tutorial.Read($$$"""
            {"format":1,"seed":7,"person":"One","opponent":{"name":{"en":"Tutor"}},
             "playerOne":{{{deck(0)}}},"playerTwo":{{{deck(1)}}},
             "steps":[{{{string.Join(",", lines)}}}]}
            """);
    }

    [Fact]
    public void A_lesson_the_engine_keeps_to_the_end_is_finished()
    {
        var verdict = TutorialCheck.Run(Lesson(("One", """{"type":"EndPhase"}"""), ("Two", """{"type":"EndPhase"}""")), Duels.CardSet);

        Assert.Equal(TutorialOutcome.Finished, verdict.Outcome);
    }

    [Fact]
    public void A_step_the_engine_does_not_offer_is_a_divergence_named_by_its_label_with_what_was_offered()
    {
        // The engine does not offer the second step's card 9999.
        var verdict = TutorialCheck.Run(Lesson(("One", """{"type":"EndPhase"}"""), ("Two", """{"type":"PlayCard","card":9999}""")), Duels.CardSet);

        Assert.Equal(TutorialOutcome.Diverged, verdict.Outcome);
        // Step is zero-based, like the label.
        Assert.Equal(1, verdict.Step);
        Assert.Equal("step 1", verdict.Label);
        // Offered lists what the engine did allow, which includes ending the phase.
        Assert.Contains("""{"type":"EndPhase"}""", verdict.Offered);
    }

    [Fact]
    public void A_lesson_over_a_card_set_the_engine_does_not_hold_is_refused()
    {
        // The lesson itself is sound; only the card set name is unknown.
        var verdict = TutorialCheck.Run(Lesson(("One", """{"type":"EndPhase"}""")), "no-such-set");

        Assert.Equal(TutorialOutcome.Refused, verdict.Outcome);
    }
}
