namespace Badlands.Unity.Presentation;

/// <summary>What one move of a replayed duel was.</summary>
public enum ReplayMove
{
    /// <summary>
    /// The step is not one of the moves below.
    /// </summary>
    None,
    /// <summary>A creature played cast over defenders.</summary>
    CreaturePlay,
    /// <summary>A legend played cast over the opponent's defenders.</summary>
    LegendPlay,
    /// <summary>A creature killed outright.</summary>
    CreatureKill,
    /// <summary>A legend killed outright.</summary>
    LegendKill,
}
