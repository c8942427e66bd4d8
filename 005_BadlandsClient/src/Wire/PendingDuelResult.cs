namespace Badlands.Client.Wire;

/// <summary>
/// A duel result that is still pending for the viewer.
/// </summary>
/// <param name="Player">The player the result belongs to.</param>
/// <param name="Result">How that duel ended.</param>
public sealed record PendingDuelResult
{
    /// <summary>
    /// Required, so a result is never recorded without the player it belongs to.
    /// </summary>
    public required PlayerId Player { get; init; }
    public required DuelResult Result { get; init; }
}
