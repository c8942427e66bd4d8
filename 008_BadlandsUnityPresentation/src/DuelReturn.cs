namespace Badlands.Unity.Presentation;

/// <summary>
/// Where leaving a duel lands, held across a scene load.
/// </summary>
public static class DuelReturn
{
    /// <summary>The name of the dashboard scene a player lands on after a duel.</summary>
    public const string MenusScene = "Menus";

    /// <summary>
    /// Null means no destination was asked, so the caller falls back to the dashboard.
    /// </summary>
    private static DuelDestination? asked;

    /// <summary>Ask for matchmaking on the way out.</summary>
    public static void ToMatchmaking() => To(DuelDestination.Matchmaking);

    /// <summary>Ask for a specific door on the way out.</summary>
    public static void To(DuelDestination destination) => asked = destination;

    /// <summary>Takes the ask, clearing it, so a later bare load still lands on the dashboard.</summary>
    public static DuelDestination? Take()
    {
        // Read and clear together so one ask is honoured on one load only.
        DuelDestination? destination = asked;
        asked = null;
        return destination;
    }
}
