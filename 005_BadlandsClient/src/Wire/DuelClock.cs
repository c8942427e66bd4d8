using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// The clock's external state at one instant — the shape both clock implementations read and
/// write, projected over each wire event:
/// the clock status on the quorum-decided spectator snapshot, and the player
/// snapshot's redaction prefix surfacing the receiving player's own remaining budget
/// (Engine.Multiplayer.Adapter). The wire carries remaining budget rather than a resume
/// timestamp — local clocks share no origin and aligning them would converge the two
/// implementations' timing models (transport-edge design decision): the receiver reconstructs the
/// running clock's origin as its wire-receipt instant minus the carried drain, so each peer's
/// drain is measured against its receipt instants and the reconstruction drifts from the
/// engine's origin only by that peer's flight times — error bounded by per-message flight time
/// and invisible at the seconds-scale budgets the clock exists to enforce.
/// </summary>
public sealed record DuelClock
{
    /// <summary>
    /// Player one's remaining budget in milliseconds — carried signed because a live snapshot
    /// taken between breach observation and the next decision machine pump carries a negative
    /// value (Engine.Multiplayer.Adapter's DuelClockState; same divergence and clamps:
    /// test-pinned over the proven adapter's state sequences, and tolerable as a one-route
    /// nearsightedness — the engine's terminal verdict settles it under any client route).
    /// </summary>
    [JsonPropertyName("playerOneMillis")]
    public required long PlayerOneMillis { get; init; }

    /// <summary>
    /// Player two's remaining budget in milliseconds, carried signed like PlayerOneMillis.
    /// </summary>
    [JsonPropertyName("playerTwoMillis")]
    public required long PlayerTwoMillis { get; init; }

    /// <summary>
    /// The running player, null between clocked decisions — paused, not idle: both budgets were
    /// frozen at the transition into the pause (the engine clock's IsPaused).
    /// </summary>
    [JsonPropertyName("running")]
    public required PlayerId? Running { get; init; }
}
