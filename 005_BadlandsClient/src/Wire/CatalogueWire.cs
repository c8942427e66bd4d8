/*
 * Nests immutable records into a card catalogue: a CardCatalogue holds its printings and a list of
 * keywords, and each CatalogueEntry carries creature stats, card metadata and equipment stats.
 * Every property is required and init-only, so each object initializer must set all of them and no
 * value changes after construction.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// Mirrors <c>Badlands.Shared.Domain.CreatureStats</c>.
/// </summary>
public sealed record CreatureStats
{
    public required int BaseAtk { get; init; }
    public required int BaseMaxHp { get; init; }
    public required IReadOnlyList<Subtype> Subtypes { get; init; }
}

/// <summary>
/// Mirrors <c>Badlands.Shared.Domain.EquipmentStats</c>.
/// </summary>
public sealed record EquipmentStats
{
    public required int Atk { get; init; }
    public required int Shield { get; init; }
}

/// <summary>
/// Mirrors <c>Badlands.Shared.Domain.CardMetadata</c>.
/// </summary>
public sealed record CardMetadata
{
    /// <summary>
    /// These metadata values are plain strings, unlike the typed Kind and ResourceType on an entry.
    /// </summary>
    public required string Rarity { get; init; }
    public required string SetCode { get; init; }
    public required string Serial { get; init; }
    public required string Artist { get; init; }
    public required string Edition { get; init; }
    public required string Regulation { get; init; }
}

/// <summary>
/// Mirrors <c>Badlands.Server.Catalogue.CardCatalogueEntry</c>.
/// </summary>
public sealed record CatalogueEntry
{
    public required CardDefinitionId Id { get; init; }
    public required string Name { get; init; }
    public required CardKind Kind { get; init; }
    public required int ResourceValue { get; init; }
    public required ResourceType ResourceType { get; init; }
    /// <summary>
    /// Stats and EquipmentStats are required whatever the Kind, so every entry carries both
    /// objects.
    /// </summary>
    public required CreatureStats Stats { get; init; }
    public required string RulesText { get; init; }
    public required CardMetadata Metadata { get; init; }
    public required EquipmentStats EquipmentStats { get; init; }
}

/// <summary>
/// Mirrors <c>Badlands.Server.Catalogue.CardCatalogue</c>.
/// </summary>
public sealed record CardCatalogue
{
    /// <summary>
    /// Callers can read these lists but can't add or remove items through these properties.
    /// </summary>
    public required IReadOnlyList<CatalogueEntry> Printings { get; init; }
    public required IReadOnlyList<string> Keywords { get; init; }
}
