namespace Badlands.WebClient;

/// <summary>
/// Pairing queue answer.
/// </summary>
/// <param name="State">Queue state.</param>
/// <param name="PollAfter">Client poll cadence after this answer, when known.</param>
/// <param name="Code">Private-match challenge code.</param>
/// <param name="Opponent">Paired human username.</param>
/// <param name="Server">Per-seat presence socket endpoint.</param>
/// <param name="MatchId">Server-created duel identity.</param>
/// <param name="Seat">Player seat.</param>
/// <param name="Ticket">Duel ticket.</param>
/// <param name="TicketExpiresAt">UTC ticket expiry.</param>
/// <param name="PlayersInQueue">Number of players waiting in the caller's public bucket.</param>
/// <param name="EstimatedWait">Observed wait since joining the queue.</param>
/// <param name="AcceptWithin">Time left for this player to accept a formed match, when present.</param>
/// <param name="Accepted">Whether this player has accepted the formed match.</param>
/// <param name="LockedFor">Remaining lock time after declining a match.</param>
/// <param name="OpponentDeclined">Whether the opponent declined the formed match.</param>
public sealed record MatchmakingAnswer
{
    public required MatchmakingState State { get; init; }

    /// <summary>
    /// Required even when the server gives no cadence, so a zero value must be treated as unknown.
    /// </summary>
    public required TimeSpan PollAfter { get; init; }

    public required string Code { get; init; }

    public required string Opponent { get; init; }

    public required string Server { get; init; }

    /// <summary>
    /// Required but nullable: the key must be present, and null means no duel has been created yet.
    /// </summary>
    public required long? MatchId { get; init; }

    /// <summary>
    /// Null until a match is paired and a seat is assigned.
    /// </summary>
    public required DuelSeat? Seat { get; init; }

    public required string Ticket { get; init; }

    /// <summary>
    /// Null whenever there is no ticket; otherwise the ticket expires at this UTC time.
    /// </summary>
    public required DateTimeOffset? TicketExpiresAt { get; init; }

    /// <summary>
    /// Null when the server does not report a queue size, which is different from zero players
    /// waiting.
    /// </summary>
    public int? PlayersInQueue { get; init; }

    public TimeSpan? EstimatedWait { get; init; }

    public TimeSpan? AcceptWithin { get; init; }

    /// <summary>
    /// Null when no match has formed, so only true or false carries an accept decision.
    /// </summary>
    public bool? Accepted { get; init; }

    /// <summary>
    /// Present only after a decline; the client should not rejoin until it elapses.
    /// </summary>
    public TimeSpan? LockedFor { get; init; }

    /// <summary>
    /// Defaults to false when omitted, so only an explicit true reports a decline.
    /// </summary>
    public bool OpponentDeclined { get; init; }
}
