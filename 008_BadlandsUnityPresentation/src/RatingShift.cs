using System;

namespace Badlands.Unity.Presentation;

/// <summary>
/// The Elo shift the discipline's constants work out to, for one rated game, as the arena's
/// stakes card quotes it.
/// </summary>
/// <remarks>
/// <list type="bullet">
/// <item><description>expected score: <c>E = 1 / (1 + 10^((Rb - Ra) / 400))</c></description></item>
/// <item>
/// <description>
/// K: 40 below 20 rated duels, 10 once a rating is above 2400, 20 otherwise
/// </description>
/// </item>
/// <item><description>new rating: <c>Ra + floor(K * (S - E) + 0.5)</c></description></item>
/// </list>
/// </remarks>
public static class RatingShift
{
    /// <summary>Elo scale: a 400-point deficit is a 10:1 expected score against you.</summary>
    public const double Scale = 400;

    /// <summary>A new player's K.</summary>
    public const int KNew = 40;

    /// <summary>An established player's K.</summary>
    public const int KSettled = 20;

    /// <summary>A top-rated player's K.</summary>
    public const int KTop = 10;

    /// <summary>Rated duels played before leaving the new-player K.</summary>
    public const int SettledAfter = 20;

    /// <summary>The rating above which the top K applies.</summary>
    public const int TopRating = 2400;

    /// <summary>The K a rating, and the account's rated-duel count, play under.</summary>
    public static int K(int rating, int ratedDuels)
    {
        // The duel count is checked first, so a new account keeps K 40 even above 2400.
        if (ratedDuels < SettledAfter)
        {
            return KNew;
        }

        // 2400 itself is still settled; 2401 drops to K 10.
        return rating <= TopRating ? KSettled : KTop;
    }

    /// <summary>
    /// The rounded signed delta one result moves <paramref name="rating"/> by.
    /// </summary>
    /// <param name="score">The result's score, from <c>0</c> for a loss to <c>1</c> for a win.</param>
    public static int Moved(int rating, int ratedDuels, int opponentRating, double score)
    {
        // Dividing by a double keeps the difference from truncating. At 1500 against 1700, 10^0.5
        // is about 3.16, so expected is about 0.24.
        double expected = 1d / (1d + Math.Pow(10d, (opponentRating - rating) / Scale));
        // Adding 0.5 before the floor rounds halves upward, including for negatives: -7.5 gives
        // -7. With K 20, a win gives 20 * 0.76 = 15.2, which rounds to +15.
        return (int)Math.Floor(rating + (K(rating, ratedDuels) * (score - expected)) + 0.5) - rating;
    }
}
