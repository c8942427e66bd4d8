namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>One of a card's renderers, between which its material is shared.</summary>
public enum LiveCardPart
{
    /// <summary>The picture, its sticker mask, and the text stroked over what they cut.</summary>
    Art,
    /// <summary>The band half-shade and plates: normal deposit.</summary>
    Panel,
    /// <summary>The type glyph: plain tint, no cut.</summary>
    TypeIcon,
    /// <summary>The frame and its finish, plus anything else only a shared cut would reach.</summary>
    Frame,
    /// <summary>The recolored resource glyph.</summary>
    ResourceIcon,
    /// <summary>The cut ribbon sharing the panels' plate.</summary>
    StatsRibbon,
    /// <summary>The separate Atk and Hp plates behind the bare type words.</summary>
    StatPlate,
    /// <summary>
    /// The last three are each drawn by a renderer of their own, matching the layer kinds of the
    /// same names.
    /// </summary>
    Cost,
    Trigger,
    RegulationBox,
}
