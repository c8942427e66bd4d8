using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.WebClient;

/// <summary>
/// The client's answer to "who am I in a live duel?" for one server:
/// the match and seat held, with the ticket that proves it and when it
/// expires.
/// </summary>
public sealed record SeatAnswer
{
    public required string Server { get; init; }
    /// <summary>
    /// Nullable together with Seat, so an answer can name a server and ticket while holding no
    /// match or seat.
    /// </summary>
    public required long? MatchId { get; init; }
    public required DuelSeat? Seat { get; init; }
    public required string Ticket { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>One seat of a running match: it carries the current rating
/// and HP, so a subscriber can render the scoreboard from this alone.</summary>
public sealed record LiveSeatView
{
    public required DuelSeat Seat { get; init; }
    public required string Account { get; init; }
    /// <summary>
    /// Nullable, so a seat with no rating is sent as null rather than as zero.
    /// </summary>
    public required int? Rating { get; init; }
    public required int Hp { get; init; }
    public string? DisplayName { get; init; }
    /// <summary>
    /// Not required, so a missing rank is left null.
    /// </summary>
    public Rank Rank { get; init; }
    public string? Avatar { get; init; }
}

/// <summary>One running match in the live dashboard, with the time it
/// started.</summary>
public sealed record LiveMatchView
{
    public required string Server { get; init; }
    public required long MatchId { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required IReadOnlyList<LiveSeatView> Seats { get; init; }
}

/// <summary>The live dashboard payload: every running match in one
/// response, with the time it was taken and when to poll again.</summary>
public sealed record LiveMatchesView
{
    /// <summary>
    /// A TimeSpan, so the wait comes from the server with each payload rather than being fixed in
    /// the client.
    /// </summary>
    public required TimeSpan PollAfter { get; init; }
    public required DateTimeOffset AsOf { get; init; }
    public required IReadOnlyList<LiveMatchView> Matches { get; init; }
}

/// <summary>The population payload: head counts online and in queue,
/// with when to poll again.</summary>
public sealed record PopulationView
{
    public required int Online { get; init; }
    public required int InQueue { get; init; }
    public required TimeSpan PollAfter { get; init; }
}

/// <summary>
/// One seat's details in a duel, with connection state and the rating on each side of the match.
/// </summary>
public sealed record DuelSeatView
{
    public required DuelSeat Seat { get; init; }
    public required string Account { get; init; }
    public required bool Connected { get; init; }
    public string? DisplayName { get; init; }
    public string? Avatar { get; init; }
    /// <summary>The seat's rating as the listing was made, where the server gives one.</summary>
    public int? Rating { get; init; }
    /// <summary>
    /// Both ratings are optional; a null RatingAfter means no post-match rating is included.
    /// </summary>
    public int? RatingBefore { get; init; }
    public int? RatingAfter { get; init; }
    public Rank Rank { get; init; }
}
