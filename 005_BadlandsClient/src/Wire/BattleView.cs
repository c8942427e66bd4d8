namespace Badlands.Client.Wire;

using System.Collections.Generic;

/// <summary>
/// The presentation of the current battle, as the viewer sees it.
/// </summary>
/// <param name="AttackingPlayer">Whose attack this is.</param>
/// <param name="Attacker">The attacking creature.</param>
/// <param name="Blocker">The blocking creature, once declared.</param>
/// <param name="Step">The current battle step.</param>
/// <param name="FinishedEquipping">The players who have finished equipping.</param>
/// <param name="Eligible">The eligible creatures.</param>
/// <param name="Delayed">The delayed battle moments.</param>
/// <param name="Target">The chosen target, if any.</param>
public sealed record BattleView
{
    /// <summary>
    /// Every member is required, so a deserializer or initializer must supply each one, even the
    /// nullable ones, which are set to null rather than left out.
    /// </summary>
    public required PlayerId AttackingPlayer { get; init; }
    public required CardInstanceId Attacker { get; init; }
    /// <summary>
    /// Null until a blocker is declared; a non-null value names the card instance doing the
    /// blocking.
    /// </summary>
    public required CardInstanceId? Blocker { get; init; }
    public required BattleStep Step { get; init; }

    /// <summary>
    /// A player listed here has finished equipping for this battle.
    /// </summary>
    public required IReadOnlyList<PlayerId> FinishedEquipping { get; init; }

    public required IReadOnlyList<CardInstanceId> Eligible { get; init; }

    public required IReadOnlyList<BattleMoment> Delayed { get; init; }

    /// <summary>
    /// Null when no target has been chosen.
    /// </summary>
    public required CardInstanceId? Target { get; init; }
}
