using Badlands.Client.Wire;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation;

/// <summary>
/// A seat as the arena dresses it: who the stakes card is for and a way to put it on, so the
/// card stays laid out in one place no matter where the duel brought it from.
/// </summary>
public sealed class Duelist
{
    public Duelist(int? rating, int ratedDuels, System.Action<VisualElement> dress)
        : this(rating, ratedDuels, dress, null)
    {
    }

    /// <summary>
    /// Moved is the quoted rating change; the shorter constructor leaves it null.
    /// </summary>
    public Duelist(int? rating, int ratedDuels, System.Action<VisualElement> dress, int? moved)
    {
        Rating = rating;
        RatedDuels = ratedDuels;
        Dress = dress;
        Moved = moved;
    }

    public int? Rating { get; }

    public int RatedDuels { get; }

    public System.Action<VisualElement> Dress { get; }

    public int? Moved { get; }
}

/// <summary>
/// What the frontend hands the arena: the two seats' numbers and whether the duel is rated.
/// </summary>
public static class DuelStakes
{
    /// <summary>
    /// Held across a scene load until the next Hold or Clear; both stay null until something is
    /// held.
    /// </summary>
    private static Duelist? one;
    private static Duelist? two;

    /// <summary>Whether the arena draws the stakes card at all.</summary>
    public static bool Rated { get; private set; }

    /// <summary>
    /// Replaces both seats and the rated flag together, so a partial update never mixes two duels.
    /// </summary>
    public static void Hold(Duelist playerOne, Duelist playerTwo, bool rated)
    {
        one = playerOne;
        two = playerTwo;
        Rated = rated;
    }

    public static void Clear() => Hold(null, null, false);

    /// <summary>The seat's duelist, or <c>null</c> when nothing was held for it.</summary>
    public static Duelist? In(PlayerId chair) => chair is PlayerId.One ? one : two;
}
