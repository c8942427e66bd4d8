using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Xunit;

namespace Badlands.Unity.Presentation.Tests;

/// <summary>
/// The game's words through <see cref="Narration"/>: sentences with their slots filled, counts, terms and
/// refusals, in the language the player chose.
/// </summary>
public class NarrationTests : IDisposable
{
    public NarrationTests() => Narration.Language = GameLanguage.English;

    public void Dispose() => Narration.Language = GameLanguage.English;

    [Fact]
    public void A_sentence_is_said_with_its_slots_filled()
    {
        Assert.Equal("Goblin blocked Ogre.",
            Narration.Say(Phrase.LogBlocked, "blocker", "Goblin", "attacker", "Ogre"));
        // A slot the sentence does not name is refused rather than left out.
        Assert.Throws<InvalidOperationException>(() => Narration.Say(Phrase.LogBlocked, "card", "Goblin", "attacker", "Ogre"));
    }

    [Fact]
    public void A_count_is_said_in_the_form_its_language_takes()
    {
        Assert.Equal("3 triggers waiting", Narration.Counted(Phrase.LineTriggersWaiting, 3, "3"));

        // Russian says 21 in the one form and 22 in the few form, each from its own count table.
        Narration.Language = GameLanguage.Russian;
        Assert.Equal("21 triggers waiting", Narration.Counted(Phrase.LineTriggersWaiting, 21, "21"));
        Assert.Equal("22 triggers waiting", Narration.Counted(Phrase.LineTriggersWaiting, 22, "22"));
        Assert.Equal("Your dual boot: 1", Narration.Counted(Phrase.YourDualBoot, 1, "1"));
    }

    [Fact]
    public void A_term_is_named_through_its_table_or_else_by_its_spelling()
    {
        Assert.True(Narration.Names(CardKind.LegendaryCreature));
        Assert.Equal(Narration.Say(Phrase.KindLegendaryCreature), Narration.Word(CardKind.LegendaryCreature));
        Assert.Equal("Legendary Creature", Narration.Word(CardKind.LegendaryCreature));

        // A member its table does not hold is named as the protocol spells it, spaced out.
        Assert.False(Narration.Names(Trigger.ActivatedSpell));
        Assert.Equal("Activated Spell", Narration.Word(Trigger.ActivatedSpell));
    }

    [Fact]
    public void A_refused_play_is_said_as_its_rule_sentence()
    {
        Assert.Equal("You don't have enough resources to pay for that.", Narration.Refusal("insufficient_resources"));
        // A rule with no sentence of its own gets the general refusal.
        Assert.Equal(Narration.Say(Phrase.RefusalEngineUp), Narration.Refusal("no_such_rule"));
    }
}
