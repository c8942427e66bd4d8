/*
 * Immutable records describe a player's profile and rank, a list of servers, an inventory and
 * decks, with no logic of their own. Object initializers must set every required member, while
 * optional members may be left out and stay null.
 */
using System.Collections.Generic;

namespace Badlands.WebClient;

public sealed record PlayerView
{
    public required string Username { get; init; }
    public required string DisplayName { get; init; }
    public required int Rating { get; init; }
    public required Rank Rank { get; init; }
    public RankProgress? Progress { get; init; }
    public required int RatedDuels { get; init; }
    public required int Wins { get; init; }
    public required int Losses { get; init; }
    public required int Draws { get; init; }
    public required string Avatar { get; init; }
}

public sealed record Rank
{
    public required string Tier { get; init; }
    public required int Division { get; init; }
}

public sealed record RankProgress
{
    public required Rank Next { get; init; }
    public required int From { get; init; }
    /// <summary>
    /// Required yet nullable, so an initializer must assign it explicitly, even if only to null.
    /// </summary>
    public required int? To { get; init; }
}

public sealed record GameServersView
{
    /// <summary>
    /// Record equality compares these lists by reference rather than by their items, so two views
    /// built from separate but equal lists are not equal.
    /// </summary>
    public required IReadOnlyList<string> Servers { get; init; }
}

public sealed record InventoryView
{
    public required int Runestones { get; init; }
    public required IReadOnlyList<string> Sleeves { get; init; }
    public required IReadOnlyList<string> Playmats { get; init; }
    public required IReadOnlyList<string> Arenas { get; init; }
    public required IReadOnlyList<string> Avatars { get; init; }
    public required IReadOnlyDictionary<string, int> Collection { get; init; }
}

/// <summary>
/// Unlike the other records, this one is not sealed, so records may derive from it, and its
/// equality also checks the runtime type.
/// </summary>
public record Deck
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required IReadOnlyList<string> MainDeck { get; init; }
    public required IReadOnlyList<string> NexusDeck { get; init; }
    /// <summary>
    /// Optional, unlike the required deck lists, so it may stay null.
    /// </summary>
    public IReadOnlyList<string>? MainFinishes { get; init; }
    public IReadOnlyList<string>? NexusFinishes { get; init; }
    public DeckPresentationView? Presentation { get; init; }
}
