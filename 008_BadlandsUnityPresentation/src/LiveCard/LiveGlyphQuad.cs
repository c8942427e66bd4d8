using UnityEngine;

namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>One glyph to stroke: the card's rectangle sampling its corner of the atlas.</summary>
public struct LiveGlyphQuad
{
    /// <summary>The card's rectangle over the drawn face.</summary>
    public Rect Card;

    /// <summary>The same corners as fractions of the atlas.</summary>
    public Rect Atlas;

    /// <summary>
    /// Horizontal shifts of the top and bottom edges, which let a glyph lean as in italic.
    /// </summary>
    public float SkewTop;
    public float SkewBottom;
    /// <summary>
    /// Written per vertex so the shader can tell this glyph apart; it is not a display colour.
    /// </summary>
    public Color32 Code;
}
