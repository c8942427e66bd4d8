namespace Badlands.Unity.Presentation;

/// <summary>The side of the table a round is played from, given how many are playing.</summary>
public enum TableSide
{
    /// <summary>
    /// Near and Far hold in any duel; only a sideless table uses Neither.
    /// </summary>
    Near,
    Far,
    /// <summary>A table with no sides at all, such as the main menu's.</summary>
    Neither,
}
