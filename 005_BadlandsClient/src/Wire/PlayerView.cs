namespace Badlands.Client.Wire;

using System.Collections.Generic;

/// <summary>
/// What the viewer sees at one decision point.
/// </summary>
/// <param name="Viewer">Whose eyes this is.</param>
/// <param name="TurnNumber">The turn number.</param>
/// <param name="Phase">The current turn phase.</param>
/// <param name="ActivePlayer">Whose turn it is.</param>
/// <param name="Result">The game result.</param>
/// <param name="ToAct">The player who may act, if any.</param>
/// <param name="Prompt">The kind of input being sought.</param>
/// <param name="Window">The answer options when a response is being sought.</param>
/// <param name="Arena">The arena card view.</param>
/// <param name="Stack">The resolvables on the stack.</param>
/// <param name="Battle">The battle presentation, absent outside battle.</param>
/// <param name="PendingDuelResults">The pending duel results.</param>
/// <param name="Own">The viewer's own side.</param>
/// <param name="Opponent">The opposing side.</param>
public sealed record PlayerView
{
    public required PlayerId Viewer { get; init; }
    public required int TurnNumber { get; init; }
    public required TurnPhase Phase { get; init; }
    public required PlayerId ActivePlayer { get; init; }
    public required GameResult Result { get; init; }
    /// <summary>
    /// Null when no player may act at this decision point.
    /// </summary>
    public required PlayerId? ToAct { get; init; }
    /// <summary>
    /// Null when no input is being sought from anyone.
    /// </summary>
    public required PromptSort? Prompt { get; init; }
    /// <summary>
    /// Carries answer options only while a response is being sought; null otherwise.
    /// </summary>
    public required ResponseWindowView? Window { get; init; }
    public required CardView Arena { get; init; }
    public required IReadOnlyList<Resolvable> Stack { get; init; }
    /// <summary>
    /// Null outside battle; the client should read battle state only when this is present.
    /// </summary>
    public required BattleView? Battle { get; init; }

    public required IReadOnlyList<PendingDuelResult> PendingDuelResults { get; init; }

    /// <summary>
    /// The viewer's side and the opponent's use different view types, so each side exposes only
    /// what this viewer may see.
    /// </summary>
    public required OwnSideView Own { get; init; }
    public required OpponentSideView Opponent { get; init; }
}
