/*
 * Defines the moves an engine can offer a seat as one polymorphic record hierarchy. Each nested
 * record is registered under the discriminator property with its own type name as the tag, so a
 * SessionResponse.Offered list reads back into the right arms. A ProtocolRequest then answers by
 * the ordinal of one entry in that list, not by sending the record itself. Payloads only name
 * cards or choices. Whether a pick stands comes back as Asked, Accepted, Refused or Illegal.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// One thing a seat may do, as the engine offers it; the client picks it by its ordinal in the offer.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(Pass), nameof(Pass))]
[JsonDerivedType(typeof(EndPhase), nameof(EndPhase))]
[JsonDerivedType(typeof(Concede), nameof(Concede))]
[JsonDerivedType(typeof(PlayCard), nameof(PlayCard))]
[JsonDerivedType(typeof(Attack), nameof(Attack))]
[JsonDerivedType(typeof(Block), nameof(Block))]
[JsonDerivedType(typeof(Equip), nameof(Equip))]
[JsonDerivedType(typeof(SetTrap), nameof(SetTrap))]
[JsonDerivedType(typeof(FireTrigger), nameof(FireTrigger))]
[JsonDerivedType(typeof(DeclineTrigger), nameof(DeclineTrigger))]
[JsonDerivedType(typeof(UseQuickEffect), nameof(UseQuickEffect))]
[JsonDerivedType(typeof(Interrupt), nameof(Interrupt))]
[JsonDerivedType(typeof(TakeOptionalStep), nameof(TakeOptionalStep))]
[JsonDerivedType(typeof(DeclineOptionalStep), nameof(DeclineOptionalStep))]
[JsonDerivedType(typeof(TakeFoundCard), nameof(TakeFoundCard))]
[JsonDerivedType(typeof(DeclineFoundCard), nameof(DeclineFoundCard))]
[JsonDerivedType(typeof(TakeScriedCard), nameof(TakeScriedCard))]
[JsonDerivedType(typeof(ReorderRevealedCards), nameof(ReorderRevealedCards))]
[JsonDerivedType(typeof(ChooseBranch), nameof(ChooseBranch))]
[JsonDerivedType(typeof(ChooseDiscard), nameof(ChooseDiscard))]
[JsonDerivedType(typeof(ChoosePassOn), nameof(ChoosePassOn))]
[JsonDerivedType(typeof(ChooseRefund), nameof(ChooseRefund))]
[JsonDerivedType(typeof(ChooseHandPlays), nameof(ChooseHandPlays))]
[JsonDerivedType(typeof(ChooseTurnOrder), nameof(ChooseTurnOrder))]
[JsonDerivedType(typeof(ReturnStolenCreature), nameof(ReturnStolenCreature))]
[JsonDerivedType(typeof(MulliganHand), nameof(MulliganHand))]
[JsonDerivedType(typeof(KeepHand), nameof(KeepHand))]
[JsonDerivedType(typeof(DrawCompensation), nameof(DrawCompensation))]
[JsonDerivedType(typeof(PickCardsInOrder), nameof(PickCardsInOrder))]
[JsonDerivedType(typeof(FinishSettingTraps), nameof(FinishSettingTraps))]
[JsonDerivedType(typeof(LetAttackThrough), nameof(LetAttackThrough))]
[JsonDerivedType(typeof(FinishEquipping), nameof(FinishEquipping))]
public abstract record DuelAction
{
    // Each tag on the wire is the nameof of the nested record, so renaming one of these records
    // changes the string the engine must send. A derived record added without its JsonDerivedType
    // line throws NotSupportedException when serialized, and an unknown tag makes deserialization
    // throw a JsonException.
    public sealed record Pass : DuelAction;

    // Payload-less arms like this one compare equal under record value equality, so two EndPhase
    // entries in one offer can be told apart only by their ordinal in the list.
    public sealed record EndPhase : DuelAction;

    public sealed record Concede : DuelAction;

    public sealed record PlayCard : DuelAction
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record Attack : DuelAction
    {
        public required CardInstanceId Attacker { get; init; }
        /// <summary>
        /// Target is nullable but still required, so System.Text.Json rejects an Attack object
        /// whose JSON leaves the property out; an explicit null is accepted. The same holds for
        /// every nullable required member below, such as Words.
        /// </summary>
        public required CardInstanceId? Target { get; init; }
    }

    public sealed record Block : DuelAction
    {
        public required CardInstanceId Blocker { get; init; }
    }

    public sealed record Equip : DuelAction
    {
        public required CardInstanceId Equipment { get; init; }
    }

    public sealed record SetTrap : DuelAction
    {
        public required CardInstanceId Card { get; init; }
    }

    // FireTrigger and DeclineTrigger carry the same payload type and differ only in their tag; the
    // client still answers with the ordinal, not the record.
    public sealed record FireTrigger : DuelAction
    {
        public required PendingTrigger Trigger { get; init; }
    }

    public sealed record DeclineTrigger : DuelAction
    {
        public required PendingTrigger Trigger { get; init; }
    }

    public sealed record UseQuickEffect : DuelAction
    {
        public required PendingTrigger Effect { get; init; }
    }

    public sealed record Interrupt : DuelAction;

    public sealed record TakeOptionalStep : DuelAction
    {
        public required OptionalWords? Words { get; init; }
    }

    public sealed record DeclineOptionalStep : DuelAction
    {
        public required OptionalWords? Words { get; init; }
    }

    public sealed record TakeFoundCard : DuelAction;

    public sealed record DeclineFoundCard : DuelAction
    {
        public required bool UpTo { get; init; }
    }

    public sealed record TakeScriedCard : DuelAction;

    public sealed record ReorderRevealedCards : DuelAction;

    // Branch and Words reappear, together with Player and Card, in the DisclosedEvent.BranchChosen
    // event.
    public sealed record ChooseBranch : DuelAction
    {
        public required int Branch { get; init; }
        public required string? Words { get; init; }
    }

    public sealed record ChooseDiscard : DuelAction;

    public sealed record ChoosePassOn : DuelAction;

    public sealed record ChooseRefund : DuelAction;

    // Record equality compares Cards by list reference, not by its elements, so two
    // ChooseHandPlays built with separate but equal card lists are not equal.
    public sealed record ChooseHandPlays : DuelAction
    {
        public required IReadOnlyList<CardInstanceId> Cards { get; init; }
    }

    public sealed record ChooseTurnOrder : DuelAction
    {
        public required bool GoFirst { get; init; }
    }

    public sealed record ReturnStolenCreature : DuelAction;

    public sealed record MulliganHand : DuelAction;

    public sealed record KeepHand : DuelAction;

    public sealed record DrawCompensation : DuelAction;

    public sealed record PickCardsInOrder : DuelAction
    {
        public required int Picks { get; init; }
    }

    public sealed record FinishSettingTraps : DuelAction;

    public sealed record LetAttackThrough : DuelAction;

    public sealed record FinishEquipping : DuelAction;
}
