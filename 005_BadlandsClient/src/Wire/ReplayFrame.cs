using System.Collections.Generic;

namespace Badlands.Client.Wire;

/// <summary>
/// <para>
/// One timeline position as the replay receives it: the complete game state
/// after some event, and the events that produced it.
/// </para>
/// <para>
/// They travel together because they are one fact: sent together, every
/// frame is a state the game was really in.
/// </para>
/// </summary>
public sealed record ReplayFrame
{
    /// <summary>
    /// Full state, not a delta, so each frame can be shown alone.
    /// </summary>
    public required OmniscientView View { get; init; }

    /// <summary>
    /// The events that produced View, kept next to it so a frame never pairs a state with another
    /// step's events.
    /// </summary>
    public required IReadOnlyList<EventView> Events { get; init; }
}
