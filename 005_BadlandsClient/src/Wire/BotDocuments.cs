/*
 * Two immutable records whose required init-only properties must all be set at creation: a bot
 * deck with two card lists, and an opening's tier, seat and seed.
 */
using System.Collections.Generic;

namespace Badlands.Client.Wire;

internal sealed record BotDeckDocument
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Archetype { get; init; }
    public required string Plan { get; init; }
    /// <summary>
    /// Record equality compares these list references, not their contents, so equal cards in
    /// separate lists make decks unequal.
    /// </summary>
    public required IReadOnlyList<string> Main { get; init; }
    public required IReadOnlyList<string> Nexus { get; init; }
}

internal sealed record BotOpeningDocument
{
    public required string Tier { get; init; }
    public required PlayerId Seat { get; init; }
    public required long Seed { get; init; }
}
