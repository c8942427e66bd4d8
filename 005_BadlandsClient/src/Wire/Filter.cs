using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// Constrains a zone search to cards that match all properties
/// on the filter.
/// </summary>
public sealed record TargetFilter
{
    /// <summary>
    /// If set, card must be of this kind.
    /// </summary>
    /// 
    /// <see langword="null"/> imposes no constraint.
    public required CardKind? Kind { get; init; }
    /// <summary>
    /// Union axis: card should be any of these kinds.
    /// </summary>
    public required IReadOnlyList<CardKind> Kinds { get; init; }
    /// <summary>
    /// If set, card must have this subtype.
    /// </summary>
    /// 
    /// <see langword="null"/> imposes no constraint.
    public required Subtype? Subtype { get; init; }
    /// <summary>
    /// Card must have all of these subtypes.
    /// Intersection.
    /// </summary>
    public required IReadOnlyList<Subtype> Subtypes { get; init; }

    /// <summary>
    /// Subtypes that this card must NOT have.
    /// </summary>
    public IReadOnlyList<Subtype> WithoutSubtypes { get; init; }

    /// <summary>
    /// If not null, card must be controlled by this player.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required PlayerRef? Controller { get; init; }
    /// <summary>
    /// If not empty, card must have a literal matching display name.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required string NameEquals { get; init; }
    /// <summary>
    /// If not empty, card's name must contain this.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required string NameContains { get; init; }
    /// <summary>
    /// If set, the card's name must not equal this. Use to exclude a card by name.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required string NameNotEquals { get; init; }
    /// <summary>
    /// Printed resource value comparison.
    /// </summary>
    public required ValueComparison PrintedResourceValue { get; init; }
    /// <summary>
    /// Target must have this type of resource, which could have been printed or acquired.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required ResourceType? ResourceType { get; init; }
    /// <summary>
    /// Printed resource type filter.
    /// Target must have this resource type by design. Doesn't count acquired resources, 
    /// i.e. HYDRA + acquired DRAGON doesn't fit DRAGON, since the card is printed as HYDRA.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required ResourceType? PrintedResourceType { get; init; }
    /// <summary>
    /// Printed resource type excludes this type. A HYDRA + acquired DRAGON unit fits if this is Dragon, since it's printed as HYDRA.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public ResourceType? WithoutResourceType { get; init; }
    /// <summary>
    /// If not empty, filter by occurence of a Keyword in rules text.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required string RulesTextContains { get; init; }

    /// <summary>
    /// If set, card must have this status.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required StatusName? HasStatus { get; init; }

    /// <summary>
    /// If set, card's face-up state must equal this.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required bool? FaceUp { get; init; }

    /// <summary>
    /// Filter if card is currently sacrificeable according to its player.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required bool? Sacrificeable { get; init; }

    /// <summary>
    /// Card must be damaged.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required bool? Damaged { get; init; }
    /// <summary>
    /// Card must be a unit.
    /// </summary>
    public required bool AnyUnit { get; init; }

    /// <summary>
    /// Card must be an original, not a copy.
    /// </summary>
    public required bool Original { get; init; }

    /// <summary>
    /// For every listed designation, target AND this card's matching property must be identical.
    /// </summary>
    /// <see langword="null"/> imposes no constraint.
    public required Likeness Like { get; init; }
    /// <summary>
    /// If true, resolve player-restricted zones, like a player's hand.
    /// </summary>
    public bool IncludePlayers { get; init; }
    /// <summary>
    /// If set, the printed value of the target must be in this list.
    /// </summary>
    public IReadOnlyList<int> PrintedResourceValues { get; init; }
    /// <summary>
    /// If set, card must have arrived by exactly this route (this turn).
    /// </summary>
    public ArrivalRoute? ArrivedBy { get; init; }
}

/// <summary>Designations for what <see cref="TargetFilter.Like"/> compares.</summary>
public sealed record Likeness
{
    /// <summary>
    /// Picks the comparand card that the Name and PrintedResourceValue flags compare the target
    /// against. It is required, so every Likeness names its comparand even when both flags are
    /// false. The flags only choose which properties must match, and each one is checked against
    /// the same comparand. Being a record, two Likeness values with the same Of and flags compare
    /// equal.
    /// </summary>
    public required LikenessOf Of { get; init; }

    /// <summary>
    /// The target's name must match the name of the comparand card.
    /// </summary>
    public required bool Name { get; init; }

    /// <summary>
    /// The target printed value must match the value of the comparand card.
    /// </summary>
    public required bool PrintedResourceValue { get; init; }
}
