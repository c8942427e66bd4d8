namespace Badlands.Unity.Presentation;

/// <summary>The packaged effects a sticker's rule may ask for.</summary>
public enum StickerEffect
{
    /// <summary>
    /// Only these effects can be asked for; a rule naming anything else has no match here.
    /// </summary>
    Flames,
    Sparkles,
    Bubbles,
    Snowflakes,
    Cracks,
}
