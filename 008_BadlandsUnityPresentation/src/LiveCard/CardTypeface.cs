namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>The faces a card's text is laid in.</summary>
public enum CardTypeface
{
    /// <summary>
    /// Text faces follow CardInk's four weights; Title, Footer, Stats and Regulation use fixed
    /// faces of their own.
    /// </summary>
    Title,
    Text,
    TextItalic,
    TextBold,
    TextBoldItalic,
    Footer,
    Stats,
    Regulation,
}
