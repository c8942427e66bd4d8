using System;
using System.Collections.Generic;

namespace Badlands.WebClient;

/// <summary>One recorded duel — both seats, how it ended, its outcome, and the replay.</summary>
public sealed record DuelView
{
    /// <summary>
    /// The duel's identifier as the server wrote it.
    /// </summary>
    public required string Duel { get; init; }

    /// <summary>The server this duel was played on.</summary>
    public required string ServerId { get; init; }

    /// <summary>The matchmaking flow that paired the duel, when there was one.</summary>
    public required long? MatchId { get; init; }

    /// <summary>The two seats.</summary>
    public required IReadOnlyList<DuelSeatView> Seats { get; init; }

    public required DuelEnding Ending { get; init; }

    public required DuelOutcome Outcome { get; init; }

    /// <summary>Whether it advanced the two Players' standings.</summary>
    public required bool Rated { get; init; }

    /// <summary>
    /// Nullable while EndedAt is not: an ended duel always has an end instant, but may not carry
    /// its start.
    /// </summary>
    public required System.DateTimeOffset? StartedAt { get; init; }

    public required System.DateTimeOffset EndedAt { get; init; }

    /// <summary>Whether the listing was requested by one of this Duel's participants.</summary>
    public required bool Yours { get; init; }

    public required ReplayRecord Record { get; init; }

    /// <summary>Whether <see cref="Replay"/> can actually be played back.</summary>
    public required bool Replayable { get; init; }

    /// <summary>The replay body, carried whole.</summary>
    public required string Replay { get; init; }
}
