namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>What a copy is drawn with, and therefore how its mesh is shaped.</summary>
public enum LiveCardDrawing
{
    /// <summary>The stroke masked by a layer's own art.</summary>
    Card,
    /// <summary>The mask's coverage written as tints, channel by channel.</summary>
    Probe,
    /// <summary>The mask divided back into regions, each painted at its measured cover.</summary>
    Regions,
}
