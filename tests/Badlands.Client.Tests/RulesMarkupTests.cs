/*
 * Checks that rules markup splits into requirement lines before the first trigger tag and effect
 * blocks keyed by trigger. It also checks that looking up a trigger gives null when the trigger is
 * absent or appears in two blocks.
 */
using Badlands.Client.Wire;
using Xunit;

namespace Badlands.Client.Tests;

public class RulesMarkupTests
{
    [Fact]
    public void Splits_requirements_from_trigger_blocks()
    {
        PrintedText text = RulesMarkup.Parse("Only in the Army.\r\n<ENTRANCE> Deal 2 damage.\nDraw a card.\n\n<CURSE>\nLose 1 HP.");

        Assert.Equal(["Only in the Army."], text.Requirements);
        Assert.Equal([Trigger.Entrance, Trigger.Curse], text.Effects.Select(effect => effect.Trigger));
        Assert.Equal(["Deal 2 damage.", "Draw a card."], text.EffectOf(Trigger.Entrance).Lines);
        // Four lines come out: one requirement, two under the entrance tag and one under the curse
        // tag. The CRLF ending, the blank line and the bare curse tag add none.
        Assert.Equal(4, text.Lines.Count);
        Assert.Null(text.EffectOf(Trigger.Battle));
    }

    [Fact]
    public void Two_blocks_on_one_trigger_name_no_single_effect()
    {
        PrintedText text = RulesMarkup.Parse("<BATTLE> Gain 1 ATK.\n<BATTLE> Gain 1 HP.");

        Assert.Empty(text.Requirements);
        Assert.Equal(2, text.Effects.Count);
        Assert.Null(text.EffectOf(Trigger.Battle));
    }
}
