namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>Where one of the card's lines of printed text is laid.</summary>
public enum CardElement
{
    /// <summary>
    /// Each element lays one line of printed text, and the regulation box keeps its own.
    /// </summary>
    Name,
    Cost,
    TypeLine,
    Requirement,
    Effect,
    Atk,
    Hp,
    Footer,
    Regulation,
}
