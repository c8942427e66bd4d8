using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// One selectable answer for the active question. Goes on the wire as a
/// JSON object with a "type" discriminator.
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(NamedCard), "OfferedCard")]
[JsonDerivedType(typeof(NamedPlayer), "OfferedPlayer")]
[JsonDerivedType(typeof(NamedPosition), "OfferedPosition")]
[JsonDerivedType(typeof(NamedAction), "OfferedPendingAction")]
[JsonDerivedType(typeof(Counted), "OfferedCount")]
[JsonDerivedType(typeof(Flip), "OfferedFlip")]
public abstract record OfferedOption
{
    /// <summary>
    /// Left unsealed so Flip can derive from it, which means a type test for NamedCard also matches
    /// flips. Test for Flip first wherever the two need different handling.
    /// </summary>
    public record NamedCard : OfferedOption
    {
        public required CardInstanceId Card { get; init; }
    }

    /// A flip option: the named card together with its worth.
    public sealed record Flip : NamedCard
    {
        /// <summary>
        /// Being required, a flip payload with no worth fails to deserialize rather than defaulting
        /// to zero.
        /// </summary>
        public required int Worth { get; init; }
    }

    public sealed record NamedPlayer : OfferedOption
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record NamedPosition : OfferedOption
    {
        public required int Position { get; init; }
    }

    public sealed record NamedAction : OfferedOption
    {
        public required PendingAction Action { get; init; }
    }

    public sealed record Counted : OfferedOption
    {
        public required int Value { get; init; }
    }
}

/// What the server is asking right now, plus the discrete answers it will
/// accept.
public sealed record OfferedQuestion
{
    public required Stage Stage { get; init; }
    public required Asking Asks { get; init; }
    /// <summary>
    /// The question accepts only these answers, and one list can mix any of the option kinds.
    /// </summary>
    public required IReadOnlyList<OfferedOption> Options { get; init; }
}

/// A comparison against a threshold value.
public sealed record ValueComparison
{
    /// <summary>
    /// The operator is applied with the threshold in Value.
    /// </summary>
    public required ComparisonOp Comparison { get; init; }
    public required int Value { get; init; }
}
