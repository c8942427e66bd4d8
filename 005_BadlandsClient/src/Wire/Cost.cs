/*
 * Models the extra costs a card can demand as a closed set of records. Through ProtocolJson's
 * options, each branch reads and writes as a JSON object whose "type" member holds the branch name
 * given above, with camelCase members such as "count". Every member is required, so a message
 * missing one fails to decode.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// An additional cost a card can demand, discriminated on the wire by its branch name.
/// </summary>
[JsonPolymorphic( TypeDiscriminatorPropertyName = ProtocolJson.Discriminator )]
[JsonDerivedType( typeof( Cost.SacrificeCreatures ), "SacrificeCreatures" )]
[JsonDerivedType( typeof( Cost.DiscardCards ), "DiscardCards" )]
[JsonDerivedType( typeof( Cost.ExileFromDiscard ), "ExileFromDiscard" )]
[JsonDerivedType( typeof( Cost.PayHp ), "PayHp" )]
[JsonDerivedType( typeof( Cost.PayResources ), "PayResources" )]
[JsonDerivedType( typeof( Cost.ExileFromEach ), "ExileFromEach" )]
public abstract record Cost
{
    public sealed record SacrificeCreatures : Cost
    {
        public required int Count { get; init; }

        public required TargetFilter Filter { get; init; }

        /// <summary>
        /// The wire carries this flag alongside Count, so both always arrive together.
        /// </summary>
        public required bool All { get; init; }
    }

    public sealed record DiscardCards : Cost
    {
        public required int Count { get; init; }
    }

    public sealed record ExileFromDiscard : Cost
    {
        public required int Count { get; init; }

        public required TargetFilter Filter { get; init; }
    }

    public sealed record PayHp : Cost
    {
        public required int Amount { get; init; }
    }

    public sealed record PayResources : Cost
    {
        public required ResourceType Resource { get; init; }

        /// <summary>
        /// Unlike PayHp's plain int, this uses the wire Amount type.
        /// </summary>
        public required Amount Amount { get; init; }
    }

    public sealed record ExileFromEach : Cost
    {
        public required TargetFilter Filter { get; init; }

        /// <summary>
        /// Zones reads and writes as a JSON array.
        /// </summary>
        public required IReadOnlyList<Zone> Zones { get; init; }
    }
}
