using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire
{
    /// <summary>View of a card slot in the trap line, either known or hidden.</summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
    [JsonDerivedType(typeof(TrapSlotView.Known), "KnownTrap")]
    [JsonDerivedType(typeof(TrapSlotView.Hidden), "HiddenTrap")]
    public abstract record TrapSlotView
    {
        /// <summary>
        /// The "type" discriminator "KnownTrap" selects this case; the card is visible to this
        /// client.
        /// </summary>
        public sealed record Known : TrapSlotView
        {
            /// <summary>
            /// Required, so a KnownTrap payload without a card fails to deserialize instead of
            /// yielding a null card.
            /// </summary>
            public required CardView Card { get; init; }
        }

        /// <summary>
        /// Carries no data, so nothing about a hidden trap reaches the client beyond the slot
        /// existing.
        /// </summary>
        public sealed record Hidden : TrapSlotView;
    }

    /// <summary>
    /// A card in a player's off-stage reserve.
    /// </summary>
    public sealed record ReserveCardView
    {
        /// <summary>
        /// A full card view, the same shape used for cards in play.
        /// </summary>
        public required CardView Card { get; init; }

        /// <summary>Whether this reserve card has already been used.</summary>
        public required bool Spent { get; init; }
    }

    /// <summary>
    /// One entry per effect activation this turn, identified by card name and effect id.
    /// </summary>
    public sealed record EffectUsageView
    {
        public required string CardName { get; init; }
        public required int EffectId { get; init; }
    }

    /// <summary>
    /// Lets a player pay HP instead of energy; for example, 2 increments at 3 HP per increment cost
    /// 6 HP.
    /// </summary>
    public sealed record PaymentSubstitution
    {
        public required int HpPerIncrement { get; init; }
        public required int MaxIncrements { get; init; }
        public required int Order { get; init; }
        public required bool Spent { get; init; }
        /// <summary>
        /// Not required, so it reads as false when absent from the payload.
        /// </summary>
        public bool Henceforth { get; init; }
    }

    /// <summary>Game counters (deck-out, wishes, attacks, effect usages).</summary>
    public sealed record CountersView
    {
        /// <summary>Damage from drawing from an empty deck.</summary>
        public required int DeckOutDamage { get; init; }
        /// <summary>Wish actions taken this turn.</summary>
        public required int WishesUsedThisTurn { get; init; }
        /// <summary>
        /// Keyed by card instance; a card missing from the map has declared no attacks this turn.
        /// </summary>
        public required IReadOnlyDictionary<CardInstanceId, int> AttacksDeclaredThisTurn { get; init; }
        /// <summary>
        /// A list rather than a set, so repeated uses of one effect appear as repeated entries.
        /// </summary>
        public required IReadOnlyList<EffectUsageView> EffectUsagesThisTurn { get; init; }
        /// <summary>HP-for-energy payment substitutions.</summary>
        public required IReadOnlyList<PaymentSubstitution> PaymentSubstitutions { get; init; }
        /// <summary>Active restriction facts.</summary>
        public required IReadOnlyList<string> RestrictionFacts { get; init; }
    }
}
