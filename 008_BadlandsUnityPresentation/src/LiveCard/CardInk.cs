namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>The printed weight of a run of card text.</summary>
public enum CardInk
{
    /// <summary>
    /// Bold and Italic combine into BoldItalic rather than being flags.
    /// </summary>
    Regular,
    Bold,
    Italic,
    BoldItalic,
}
