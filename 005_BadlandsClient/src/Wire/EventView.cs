/*
 * Models the event log that a viewer reads back in a Recounted response, using two nested
 * hierarchies. EventView is what a viewer receives. DisclosedEvent tells an event in full and is
 * carried inside EventView.Disclosed. The other EventView arms stand in for an event the viewer
 * may not fully see and keep only part of it, such as the zones of HiddenCardMoved or the count of
 * HiddenCardsLookedAt. ZoneRef names the places cards move between. All three hierarchies tag each
 * arm with the discriminator property and the nested record's name, so a rename changes the wire
 * format.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// One entry of a duel's event log as one viewer may see it: either the event itself, or what of it is
/// shown to someone who may not see it all.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(Disclosed), nameof(Disclosed))]
[JsonDerivedType(typeof(HiddenCardMoved), nameof(HiddenCardMoved))]
[JsonDerivedType(typeof(HiddenTrapSet), nameof(HiddenTrapSet))]
[JsonDerivedType(typeof(ShownModifierGranted), nameof(ShownModifierGranted))]
[JsonDerivedType(typeof(ShownModifierExpired), nameof(ShownModifierExpired))]
[JsonDerivedType(typeof(HiddenModifierGranted), nameof(HiddenModifierGranted))]
[JsonDerivedType(typeof(HiddenModifierExpired), nameof(HiddenModifierExpired))]
[JsonDerivedType(typeof(HiddenCardTargeted), nameof(HiddenCardTargeted))]
[JsonDerivedType(typeof(ShownCardFound), nameof(ShownCardFound))]
[JsonDerivedType(typeof(HiddenCardFound), nameof(HiddenCardFound))]
[JsonDerivedType(typeof(ShownCardsLookedAt), nameof(ShownCardsLookedAt))]
[JsonDerivedType(typeof(HiddenCardsLookedAt), nameof(HiddenCardsLookedAt))]
[JsonDerivedType(typeof(HiddenCurseFired), nameof(HiddenCurseFired))]
public abstract record EventView
{
    /// <summary>
    /// The inner event is a second polymorphic object with its own discriminator, so a disclosed
    /// entry nests two tags: the outer Disclosed and an inner one such as CardMoved. By default
    /// System.Text.Json expects each discriminator to be the first property of its object when
    /// reading, unless the options allow out-of-order metadata.
    /// </summary>
    public sealed record Disclosed : EventView
    {
        public required DisclosedEvent Event { get; init; }
    }

    /// <summary>
    /// Carries both zones but no card id. That is the difference from DisclosedEvent.CardMoved,
    /// which also has Card, Position and Cast.
    /// </summary>
    public sealed record HiddenCardMoved : EventView
    {
        public required ZoneRef From { get; init; }
        public required ZoneRef To { get; init; }
    }

    /// <summary>
    /// Has no payload, so every HiddenTrapSet equals every other one; the viewer learns only that
    /// the event sits at this place in the log.
    /// </summary>
    public sealed record HiddenTrapSet : EventView;

    /// <summary>
    /// The Shown and Hidden modifier arms pair up: the shown ones carry a GrantView, and the hidden
    /// ones carry nothing.
    /// </summary>
    public sealed record ShownModifierGranted : EventView
    {
        public required GrantView Grant { get; init; }
    }

    public sealed record ShownModifierExpired : EventView
    {
        public required GrantView Grant { get; init; }
    }

    public sealed record HiddenModifierGranted : EventView;

    public sealed record HiddenModifierExpired : EventView;

    /// <summary>
    /// Keeps the targeting card By but drops the targeted Card that DisclosedEvent.CardTargeted
    /// holds.
    /// </summary>
    public sealed record HiddenCardTargeted : EventView
    {
        public required CardInstanceId By { get; init; }
    }

    /// <summary>
    /// Card is nullable and required, so a null must be written out explicitly. HiddenCardFound is
    /// the same record without Card.
    /// </summary>
    public sealed record ShownCardFound : EventView
    {
        public required PlayerId Player { get; init; }
        public required PileKeyword Keyword { get; init; }
        public required CardInstanceId? Card { get; init; }
    }

    public sealed record HiddenCardFound : EventView
    {
        public required PlayerId Player { get; init; }
        public required PileKeyword Keyword { get; init; }
    }

    /// <summary>
    /// HiddenCardsLookedAt replaces this list of ids with an int Count. Record equality compares
    /// the Cards list by reference.
    /// </summary>
    public sealed record ShownCardsLookedAt : EventView
    {
        public required PlayerId Player { get; init; }
        public required IReadOnlyList<CardInstanceId> Cards { get; init; }
    }

    public sealed record HiddenCardsLookedAt : EventView
    {
        public required PlayerId Player { get; init; }
        public required int Count { get; init; }
    }

    /// <summary>
    /// Carries no card id, unlike DisclosedEvent.CurseFired.
    /// </summary>
    public sealed record HiddenCurseFired : EventView;
}

/// <summary>
/// An event of the duel told in full.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(CardMoved), nameof(CardMoved))]
[JsonDerivedType(typeof(Shuffled), nameof(Shuffled))]
[JsonDerivedType(typeof(CardRevealed), nameof(CardRevealed))]
[JsonDerivedType(typeof(ReserveCardFlipped), nameof(ReserveCardFlipped))]
[JsonDerivedType(typeof(TrapSet), nameof(TrapSet))]
[JsonDerivedType(typeof(EquipmentAttached), nameof(EquipmentAttached))]
[JsonDerivedType(typeof(CreatureSacrificed), nameof(CreatureSacrificed))]
[JsonDerivedType(typeof(CreatureStolen), nameof(CreatureStolen))]
[JsonDerivedType(typeof(DamageMarked), nameof(DamageMarked))]
[JsonDerivedType(typeof(DamageHealed), nameof(DamageHealed))]
[JsonDerivedType(typeof(StatusApplied), nameof(StatusApplied))]
[JsonDerivedType(typeof(StatusAdjusted), nameof(StatusAdjusted))]
[JsonDerivedType(typeof(StatusRemoved), nameof(StatusRemoved))]
[JsonDerivedType(typeof(PlayerHpChanged), nameof(PlayerHpChanged))]
[JsonDerivedType(typeof(PlayerHpSet), nameof(PlayerHpSet))]
[JsonDerivedType(typeof(PlayerMaxHpSet), nameof(PlayerMaxHpSet))]
[JsonDerivedType(typeof(DeckOutDamageDealt), nameof(DeckOutDamageDealt))]
[JsonDerivedType(typeof(AttacksDeclaredChanged), nameof(AttacksDeclaredChanged))]
[JsonDerivedType(typeof(CreatureBlocked), nameof(CreatureBlocked))]
[JsonDerivedType(typeof(DuelResultDeclared), nameof(DuelResultDeclared))]
[JsonDerivedType(typeof(TurnEndDeclared), nameof(TurnEndDeclared))]
[JsonDerivedType(typeof(PhaseChanged), nameof(PhaseChanged))]
[JsonDerivedType(typeof(TurnAdvanced), nameof(TurnAdvanced))]
[JsonDerivedType(typeof(CoinFlipped), nameof(CoinFlipped))]
[JsonDerivedType(typeof(StackPushed), nameof(StackPushed))]
[JsonDerivedType(typeof(StackPopped), nameof(StackPopped))]
[JsonDerivedType(typeof(StackTargetSubstituted), nameof(StackTargetSubstituted))]
[JsonDerivedType(typeof(StackEntryRemoved), nameof(StackEntryRemoved))]
[JsonDerivedType(typeof(ActionCountered), nameof(ActionCountered))]
[JsonDerivedType(typeof(CardTargeted), nameof(CardTargeted))]
[JsonDerivedType(typeof(Conceded), nameof(Conceded))]
[JsonDerivedType(typeof(TimedOut), nameof(TimedOut))]
[JsonDerivedType(typeof(Abandoned), nameof(Abandoned))]
[JsonDerivedType(typeof(GameEnded), nameof(GameEnded))]
[JsonDerivedType(typeof(WindowOpened), nameof(WindowOpened))]
[JsonDerivedType(typeof(BranchChosen), nameof(BranchChosen))]
[JsonDerivedType(typeof(MulliganDecided), nameof(MulliganDecided))]
[JsonDerivedType(typeof(AttackLetThrough), nameof(AttackLetThrough))]
[JsonDerivedType(typeof(TrapSettingFinished), nameof(TrapSettingFinished))]
[JsonDerivedType(typeof(EquippingFinished), nameof(EquippingFinished))]
[JsonDerivedType(typeof(RevealedCardsReordered), nameof(RevealedCardsReordered))]
[JsonDerivedType(typeof(CurseFired), nameof(CurseFired))]
[JsonDerivedType(typeof(QuestStarted), nameof(QuestStarted))]
[JsonDerivedType(typeof(QuestProgressed), nameof(QuestProgressed))]
[JsonDerivedType(typeof(QuestCompleted), nameof(QuestCompleted))]
public abstract record DisclosedEvent
{
    // From and To are ZoneRef objects, each with its own discriminator, so one CardMoved nests
    // tagged objects for the event and for both zones. Position may be null, but the property must
    // still appear in the JSON.
    public sealed record CardMoved : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
        public required ZoneRef From { get; init; }
        public required ZoneRef To { get; init; }
        public required int? Position { get; init; }
        public required bool Cast { get; init; }
    }

    public sealed record Shuffled : DisclosedEvent
    {
        public required ZoneRef Zone { get; init; }
    }

    public sealed record CardRevealed : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record ReserveCardFlipped : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
        public required FlipDirection Direction { get; init; }
        public required CardInstanceId? PaidFor { get; init; }
    }

    public sealed record TrapSet : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record EquipmentAttached : DisclosedEvent
    {
        public required CardInstanceId Equipment { get; init; }
        public required CardInstanceId Creature { get; init; }
    }

    public sealed record CreatureSacrificed : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record CreatureStolen : DisclosedEvent
    {
        public required PlayerId Thief { get; init; }
        public required CardInstanceId Card { get; init; }
        public required bool UntilEndOfTurn { get; init; }
    }

    // StatusType is nullable while DamageType is not, so every damage event names a DamageType
    // even when it has no status type. PlayerHpChanged repeats this pair.
    public sealed record DamageMarked : DisclosedEvent
    {
        public required CardInstanceId Creature { get; init; }
        public required int Amount { get; init; }
        public required CardInstanceId Source { get; init; }
        public required StatusDamageType? StatusType { get; init; }
        public required DamageType DamageType { get; init; }
    }

    public sealed record DamageHealed : DisclosedEvent
    {
        public required CardInstanceId Creature { get; init; }
        public required int Amount { get; init; }
    }

    // StatusApplied names the status but carries no Order, while StatusAdjusted and StatusRemoved
    // find a status by Unit and Order alone. The Order of a newly applied status is therefore not
    // in this event, and matching later adjust or remove events to it needs the Order from a
    // StatusInstance.
    public sealed record StatusApplied : DisclosedEvent
    {
        public required UnitRef Unit { get; init; }
        public required StatusName Name { get; init; }
        public required int Value { get; init; }
        public required CardInstanceId Source { get; init; }
    }

    public sealed record StatusAdjusted : DisclosedEvent
    {
        public required UnitRef Unit { get; init; }
        public required int Order { get; init; }
        public required int Value { get; init; }
    }

    public sealed record StatusRemoved : DisclosedEvent
    {
        public required UnitRef Unit { get; init; }
        public required int Order { get; init; }
    }

    // Delta is a signed int and Source is nullable, unlike DamageMarked, where Source is non-null.
    // PlayerHpSet and PlayerMaxHpSet carry a plain value instead of a delta.
    public sealed record PlayerHpChanged : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required int Delta { get; init; }
        public required HpChangeCause Cause { get; init; }
        public required CardInstanceId? Source { get; init; }
        public required StatusDamageType? StatusType { get; init; }
        public required DamageType DamageType { get; init; }
    }

    public sealed record PlayerHpSet : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required int Hp { get; init; }
    }

    public sealed record PlayerMaxHpSet : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required int MaxHp { get; init; }
    }

    public sealed record DeckOutDamageDealt : DisclosedEvent
    {
        /// <summary>
        /// Names only the player and carries no amount, unlike PlayerHpChanged.
        /// </summary>
        public required PlayerId Player { get; init; }
    }

    public sealed record AttacksDeclaredChanged : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required CardInstanceId Creature { get; init; }
        public required int Value { get; init; }
    }

    public sealed record CreatureBlocked : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required CardInstanceId Blocker { get; init; }
        public required CardInstanceId Attacker { get; init; }
    }

    // Carries a result for one named player, while GameEnded carries a single GameResult with no
    // player.
    public sealed record DuelResultDeclared : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required DuelResult Result { get; init; }
    }

    public sealed record TurnEndDeclared : DisclosedEvent;

    public sealed record PhaseChanged : DisclosedEvent
    {
        public required TurnPhase Phase { get; init; }
    }

    public sealed record TurnAdvanced : DisclosedEvent
    {
        public required PlayerId ActivePlayer { get; init; }
    }

    public sealed record CoinFlipped : DisclosedEvent
    {
        public required CoinFace Result { get; init; }
    }

    // Entry is a Resolvable, whose only registered arm is PendingEffect, so it nests one more
    // tagged object. Trigger may be null.
    public sealed record StackPushed : DisclosedEvent
    {
        public required Resolvable Entry { get; init; }
        public required Trigger? Trigger { get; init; }
    }

    public sealed record StackPopped : DisclosedEvent;

    public sealed record StackTargetSubstituted : DisclosedEvent
    {
        public required UnitRef To { get; init; }
    }

    // Entry here is an int, not a Resolvable, so the removed entry is named by a number rather
    // than repeated. StackPopped and StackTargetSubstituted name no entry at all.
    public sealed record StackEntryRemoved : DisclosedEvent
    {
        public required int Entry { get; init; }
    }

    public sealed record ActionCountered : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record CardTargeted : DisclosedEvent
    {
        public required CardInstanceId By { get; init; }
        public required CardInstanceId Card { get; init; }
    }

    // Conceded, TimedOut and Abandoned have the same shape, a single Player, and differ only in
    // their tag.
    public sealed record Conceded : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record TimedOut : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Abandoned : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record GameEnded : DisclosedEvent
    {
        public required GameResult Result { get; init; }
    }

    public sealed record WindowOpened : DisclosedEvent
    {
        public required PlayerId Priority { get; init; }
    }

    // Branch and Words match the fields of DuelAction.ChooseBranch, and Words may be null.
    public sealed record BranchChosen : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required CardInstanceId Card { get; init; }
        public required int Branch { get; init; }
        public required string? Words { get; init; }
    }

    // One bool covers both outcomes, whereas the action side uses the separate MulliganHand and
    // KeepHand records.
    public sealed record MulliganDecided : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required bool Mulligan { get; init; }
    }

    // AttackLetThrough, TrapSettingFinished and EquippingFinished each carry only the Player. They
    // share their words with the LetAttackThrough, FinishSettingTraps and FinishEquipping actions.
    public sealed record AttackLetThrough : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record TrapSettingFinished : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record EquippingFinished : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }

    // Cards is a count, not a list, so the event does not carry the new order.
    public sealed record RevealedCardsReordered : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required int Cards { get; init; }
    }

    public sealed record CurseFired : DisclosedEvent
    {
        public required CardInstanceId Card { get; init; }
    }

    public sealed record QuestStarted : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required CardInstanceId Card { get; init; }
    }

    // Progress is a list compared by reference under record equality, so two QuestProgressed
    // events with the same numbers are equal only if they share one list instance.
    public sealed record QuestProgressed : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
        public required IReadOnlyList<int> Progress { get; init; }
    }

    public sealed record QuestCompleted : DisclosedEvent
    {
        public required PlayerId Player { get; init; }
    }
}

/// <summary>
/// Where a card is: one player's zone, the shared arena, or attached to another card.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(Hand), nameof(Hand))]
[JsonDerivedType(typeof(Army), nameof(Army))]
[JsonDerivedType(typeof(TrapZone), nameof(TrapZone))]
[JsonDerivedType(typeof(Legend), nameof(Legend))]
[JsonDerivedType(typeof(Discard), nameof(Discard))]
[JsonDerivedType(typeof(Exile), nameof(Exile))]
[JsonDerivedType(typeof(Reserve), nameof(Reserve))]
[JsonDerivedType(typeof(MainDeck), nameof(MainDeck))]
[JsonDerivedType(typeof(NexusDeck), nameof(NexusDeck))]
[JsonDerivedType(typeof(Arena), nameof(Arena))]
[JsonDerivedType(typeof(AttachedTo), nameof(AttachedTo))]
public abstract record ZoneRef
{
    /// <summary>
    /// Each per-player zone is its own record with a Player, so two refs are equal only when both
    /// the arm and the player match. Hand of one player never equals Army of that player, nor Hand
    /// of the other player.
    /// </summary>
    public sealed record Hand : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Army : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record TrapZone : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Legend : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Discard : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Exile : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Reserve : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record MainDeck : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record NexusDeck : ZoneRef
    {
        public required PlayerId Player { get; init; }
    }

    /// <summary>
    /// Arena and AttachedTo have no Player. AttachedTo does not name the card it is attached to, so
    /// all AttachedTo values are equal and the host card is not part of the zone reference.
    /// </summary>
    public sealed record Arena : ZoneRef;

    public sealed record AttachedTo : ZoneRef;
}
