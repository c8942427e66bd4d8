using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus;

/// <summary>
/// The Setup loading screen's indeterminate bar, as arithmetic: where the lit spot of a track sits, given how long
/// the screen has been open.
/// </summary>
public static class LoadingIndicator
{
    /// <summary>How wide the lit spot is, as a share of the track.</summary>
    public const float Width = 0.2f;

    /// <summary>How long one pass of the track takes, there and back, in seconds.</summary>
    public const float Period = 1.6f;

    /// <summary>
    /// How far the spot has travelled, as a share of the track, at the given moment.
    ///
    /// The repeat is a triangle, so the spot runs back along the track rather than jumping from one end to the
    /// other, and it never passes the point where its own width would run off the end.
    /// </summary>
    public static float Offset(float seconds)
    {
        // Two crossings of the track per Period, there and back, so the input is scaled by 2 /
        // Period. Example: at 0.4s, 0.4 * 2 / 1.6 = 0.5, giving 0.5 * 0.8 = 0.4 of the track; at
        // 0.8s the spot reaches its far limit of 0.8, where its 0.2 width meets the end.
        return Mathf.PingPong(seconds * 2f / Period, 1f) * (1f - Width);
    }

    /// <summary>
    /// Put a spot where the moment says, when it has a spot to move. No spot is not a refusal: the movement is the
    /// screen's sugar and works the same without it.
    /// </summary>
    public static void Move(VisualElement spot, float seconds)
    {
        // A missing spot is skipped rather than thrown on, so the arithmetic still runs for a
        // screen whose markup lacks it.
        if (spot == null)
        {
            return;
        }

        // Percent of the track's width, so a track that resizes moves its spot with it.
        spot.style.left = Length.Percent(Offset(seconds) * 100f);
    }
}
