using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// One status held by a card or a player. <see cref="Order"/> tells two of the same name apart.
/// </summary>
public sealed record StatusInstance
{
    public required StatusName Name { get; init; }
    public required int Value { get; init; }
    public required CardInstanceId Source { get; init; }
    public required bool Permanent { get; init; }
    public required int Order { get; init; }
}

/// <summary>
/// A card as it stands now, after every modifier: what a reader sees instead of the printing.
/// </summary>
public sealed record EffectiveView
{
    public required string Name { get; init; }
    public required IReadOnlyList<Subtype> Subtypes { get; init; }
    public required CardStatsView? Stats { get; init; }
    public required IReadOnlyList<StatusInstance> HeldStatuses { get; init; }
}

/// <summary>
/// A creature's stats now, with every contribution that made them.
/// </summary>
public sealed record CardStatsView
{
    public required int Atk { get; init; }
    public required int CurrentHp { get; init; }
    public required int MaxHp { get; init; }
    public required IReadOnlyList<StatContribution> Contributions { get; init; }
    public required IReadOnlyList<AbilityFlag> Abilities { get; init; }
}

public sealed record StatContribution
{
    public required ContributionSource Source { get; init; }
    public required int AtkDelta { get; init; }
    public required int MaxHpDelta { get; init; }
    public required IReadOnlyList<AbilityFlag>? Abilities { get; init; }
}

/// <summary>
/// Where a stat contribution comes from: the card's own printing, or a grant from a source.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(PrintedOn), nameof(PrintedOn))]
[JsonDerivedType(typeof(GrantedBy), nameof(GrantedBy))]
public abstract record ContributionSource
{
    public sealed record PrintedOn : ContributionSource
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record GrantedBy : ContributionSource
    {
        public required CardInstanceId? Source { get; init; }
        public required string Name { get; init; }

        /// <summary>The last turn the grant holds; <see cref="int.MaxValue"/> for one that never expires.</summary>
        public required int ExpiresAfterTurn { get; init; }

        public required bool EndsWithBattle { get; init; }
    }
}

/// <summary>
/// An entry on the stack, waiting to resolve.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(PendingEffect), nameof(PendingEffect))]
public abstract record Resolvable
{
    public sealed record PendingEffect : Resolvable
    {
        public required CardInstanceId Card { get; init; }
        public required int EffectId { get; init; }
        public required IReadOnlyList<UnitRef>? Targets { get; init; }
    }
}
