using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// A unit that can be attacked — a card in play or a player.
/// </summary>
/// <remarks>
/// This is a wire type: a closed union of exactly two cases, each with a
/// discriminator pinned by <c>[JsonDerivedType]</c>.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(OfCard), "CardUnit")]
[JsonDerivedType(typeof(OfPlayer), "PlayerUnit")]
public abstract record UnitRef
{
    /// <summary>A card instance.</summary>
    public sealed record OfCard : UnitRef
    {
        /// <summary>
        /// Sent with the "CardUnit" discriminator, which is pinned apart from the C# name OfCard.
        /// </summary>
        public required CardInstanceId Card { get; init; }
    }

    /// <summary>A player.</summary>
    public sealed record OfPlayer : UnitRef
    {
        /// <summary>
        /// Sent as "PlayerUnit"; a new case needs its own JsonDerivedType, or serializing it fails.
        /// </summary>
        public required PlayerId Player { get; init; }
    }
}
