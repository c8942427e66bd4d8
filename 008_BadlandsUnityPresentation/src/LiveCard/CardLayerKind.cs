namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>The shapes of element a card's template is made of.</summary>
public enum CardLayerKind
{
    /// <summary>
    /// The picture itself; every other kind is drawn over it in template order.
    /// </summary>
    Art,
    /// <summary>A frame sized with its text, behind everything a frame is behind.</summary>
    Band,
    /// <summary>A symbol or the outline of the frame, drawn with a tint.</summary>
    Image,
    /// <summary>A symbol sent to the card's glyph atlas and drawn with the stroke.</summary>
    Icon,
    /// <summary>The activation lettering over its rotated plate.</summary>
    Trigger,
    /// <summary>The playtest box over its plate, with its stamped words.</summary>
    RegulationBox,
    /// <summary>A run of baked type ahead of the rest.</summary>
    Text,
}
