namespace Badlands.Unity.Presentation;

/// <summary>The two sets of sounds one palette gets to draw its clicks and card hits from.</summary>
public enum SoundScheme
{
    /// <summary>
    /// Each palette picks one of the two schemes.
    /// </summary>
    Light,
    Dark,
}
