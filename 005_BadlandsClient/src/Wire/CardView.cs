using System.Collections.Generic;

namespace Badlands.Client.Wire
{
    /// <summary>A card in play as published by the engine.</summary>
    public sealed record CardView
    {
        /// <summary>Instance id assigned by the engine when the card was put into play.</summary>
        public required CardInstanceId Id { get; init; }

        /// <summary>The card's catalog id (client looks up name, effect, costs locally).</summary>
        public required CardDefinitionId DefinitionId { get; init; }

        /// <summary>
        /// Finish is required on the wire, so a payload without it fails to deserialize rather than
        /// falling back to a default value.
        /// </summary>
        public required Finish Finish { get; init; }

        /// <summary>Which engine player owns this card.</summary>
        public required PlayerId Owner { get; init; }

        /// <summary>Accumulated damage from combat.</summary>
        public required int Damage { get; init; }

        /// <summary>Equipment cards attached to this card.</summary>
        public required IReadOnlyList<CardView> AttachedEquipment { get; init; }

        /// <summary>True while the card is face-down.</summary>
        public required bool FaceDown { get; init; }

        /// <summary>The turn on which this card was put into play, if known.</summary>
        public required int? TurnSet { get; init; }

        /// <summary>Statuses currently on this card, in one flat list.</summary>
        public required IReadOnlyList<StatusInstance> Statuses { get; init; }

        /// <summary>Attributes with all enabled modifiers applied.</summary>
        public required EffectiveView Effective { get; init; }
    }
}
