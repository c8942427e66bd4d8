namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>How a copy deposits itself over what is already there, element by element.</summary>
public enum CardBlend
{
    /// <summary>
    /// Normal lays a copy straight over; Darken and Multiply only ever darken what lies beneath.
    /// </summary>
    Normal,
    Darken,
    Multiply,
}
