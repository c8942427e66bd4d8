/*
 * Asking is an abstract record, and each sealed nested record names one kind of question;
 * System.Text.Json reads and writes them polymorphically through the attributes above. The
 * discriminator property, named by ProtocolJson.Discriminator, carries each subtype's own name
 * through nameof, so renaming a nested record changes its value on the wire. Some kinds carry the
 * data their options are read by, such as an offered slot, an owed amount or a cost.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// What a question asks for, which says how its options are read.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(PayloadChoice), nameof(PayloadChoice))]
[JsonDerivedType(typeof(ResourcePayment), nameof(ResourcePayment))]
[JsonDerivedType(typeof(RefundedCard), nameof(RefundedCard))]
[JsonDerivedType(typeof(CostArm), nameof(CostArm))]
[JsonDerivedType(typeof(CostCard), nameof(CostCard))]
[JsonDerivedType(typeof(VariableValue), nameof(VariableValue))]
[JsonDerivedType(typeof(PickedCard), nameof(PickedCard))]
[JsonDerivedType(typeof(ArmySlot), nameof(ArmySlot))]
[JsonDerivedType(typeof(TrapZone), nameof(TrapZone))]
[JsonDerivedType(typeof(EquipmentWearer), nameof(EquipmentWearer))]
[JsonDerivedType(typeof(FoundCard), nameof(FoundCard))]
[JsonDerivedType(typeof(RevealedCard), nameof(RevealedCard))]
[JsonDerivedType(typeof(InterruptedAction), nameof(InterruptedAction))]
[JsonDerivedType(typeof(RedirectedTarget), nameof(RedirectedTarget))]
[JsonDerivedType(typeof(Substitute), nameof(Substitute))]
[JsonDerivedType(typeof(PaymentSubstitution), nameof(PaymentSubstitution))]
[JsonDerivedType(typeof(CompensationDraws), nameof(CompensationDraws))]
public abstract record Asking
{
    public sealed record PayloadChoice : Asking
    {
        public required OfferedChoice Slot { get; init; }
    }

    public sealed record ResourcePayment : Asking
    {
        /// <summary>
        /// Owed is paired with Resource, so a payment question names both the amount and the kind
        /// of resource to be paid.
        /// </summary>
        public required int Owed { get; init; }
        public required ResourceType Resource { get; init; }
    }

    public sealed record RefundedCard : Asking
    {
        public required int Count { get; init; }
    }

    public sealed record CostArm : Asking
    {
        public required Requirement.AlternativeCosts Requirement { get; init; }
    }

    public sealed record CostCard : Asking
    {
        public required Cost Cost { get; init; }
    }

    public sealed record VariableValue : Asking
    {
        public required VariableName Variable { get; init; }
    }

    public sealed record PickedCard : Asking
    {
        /// <summary>
        /// Position is given together with Of, its count; nothing here sets a base or a range for
        /// either.
        /// </summary>
        public required int Position { get; init; }
        public required int Of { get; init; }
    }

    /// <summary>
    /// Kinds from here down hold no fields, so on the wire each one is only its discriminator
    /// value.
    /// </summary>
    public sealed record ArmySlot : Asking;

    public sealed record TrapZone : Asking;

    public sealed record EquipmentWearer : Asking;

    public sealed record FoundCard : Asking;

    public sealed record RevealedCard : Asking;

    public sealed record InterruptedAction : Asking;

    public sealed record RedirectedTarget : Asking;

    public sealed record Substitute : Asking;

    public sealed record PaymentSubstitution : Asking;

    /// <summary>
    /// A new kind needs both a nested record and its JsonDerivedType line on Asking, or it is not
    /// recognised through the base type.
    /// </summary>
    public sealed record CompensationDraws : Asking;
}
