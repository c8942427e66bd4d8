/*
 * Closed vocabularies of game and protocol terms, written as plain enums whose members are
 * numbered from zero in declaration order. Inserting a member mid-list shifts every later value,
 * and default is always the first member. Three of them feed types shown elsewhere: PlayerId names
 * a replay's watcher, ReplayStaleness an out-of-date record's reason, and VariableName a target
 * count's slot.
 */
namespace Badlands.Client.Wire;

public enum AbilityFlag
{
    CantBlock,
    MustBlock,
    ExtraAttackPerTurn,
    CantDamagePlayers,
    Immortal,
    Overrun,
    Cleave,
    Overheal,
    Lifesteal,
    Fragile,
    Gilding,
    HalfDamageToPlayers,
    ChoosesItsBlocker,
    MustAttack,
    KilledAtEndOfTurn,
    CantAttack,
    Negated,
    Flying,
    Reach,
    Hexproof,
    GhostWalk,
    Intangible,
}

public enum ArrivalRoute
{
    Played,
    Recruited,
    Resurrected,
    Other,
}

public enum BattleMoment
{
    AfterDamage,
}

public enum BattleStep
{
    Blocking,
    Equipping,
    Resolving,
}

public enum CardKind
{
    Creature,
    Spell,
    Trap,
    Equipment,
    Arena,
    LegendaryCreature,
    Wish,
    Art,
    Player,
    Artefact,
    Team,
}

public enum CoinFace
{
    Heads,
    Tails,
    Raider,
    Glyph,
    Kinesis,
    Aura,
    Shield,
    Bounty,
    Perception,
}

public enum ComparisonOp
{
    LessThan,
    AtMost,
    EqualTo,
    AtLeast,
    GreaterThan,
}

public enum DamageType
{
    Battle,
    Spell,
    Wish,
    Creature,
    Status,
    Trap,
    Arena,
}

public enum DeathCauseKind
{
    CombatDamage,
    CardDamage,
    KillEffect,
    PassiveEffect,
    StatusTick,
    SuppressedKill,
    Sacrifice,
    MaxHpReduction,
    ReturnedWithNoSlot,
}

/// <summary>
/// default(DuelResult) is Win, since Win is 0.
/// </summary>
public enum DuelResult
{
    Win,
    Lose,
}

public enum Finish
{
    NonFoil,
    Foil,
    Signature,
}

public enum FlipDirection
{
    FaceUp,
    FaceDown,
}

public enum HpChangeCause
{
    Damage,
    Paid,
    Healing,
}

public enum LikenessOf
{
    TriggerSubject,
    PreviouslyMoved,
}

public enum PileKeyword
{
    Search,
    Recruit,
    Resurrect,
    Recycle,
    Bounce,
    Spin,
    Steal,
    FreeEquip,
    Refund,
    Dump,
    PlayLegend,
    Swap,
}

/// <summary>
/// InProcessReplay.Open passes watcher.ToString() to the engine, which yields the member name, so
/// One travels as the text One and Two as Two; renaming a member changes that text.
/// </summary>
public enum PlayerId
{
    One,
    Two,
}

public enum PlayerRef
{
    Controller,
    Opponent,
    Owner,
}

public enum PromptSort
{
    Settled,
    Window,
    OptionalStep,
    ZoneMove,
    DeckLook,
    BranchChoice,
    Interruption,
    Turn,
    Combat,
    Refund,
    StealReturn,
    DiscardChoice,
    PassOn,
    HandPlay,
    HandSetPlay,
}

public enum ProtocolRule
{
    VersionMismatch,
    StaleRequest,
    NoSuchAction,
    NoSuchOption,
    AnswersNothing,
    NotOneAnswer,
    NoSuchSet,
    AttackCardInvalid,
}

/// <summary>
/// Carried as ReplayOpening.OutOfDate.Reason when opening a replay finds the record stale, and its
/// default is CardsChanged.
/// </summary>
public enum ReplayStaleness
{
    CardsChanged,
    DoesNotReplay,
}

public enum ResourceType
{
    Mana,
    Fury,
    Gold,
    Sparks,
    Universal,
}

public enum Stage
{
    Selection,
    Payment,
    RequirementCost,
    EffectChoice,
    Placement,
}

public enum Stat
{
    Atk,
    Hp,
    MaxHp,
}

/// <summary>
/// Shares three names with StatusName but not their numbers: Poison is 1 here and 4 there, and
/// Frostbite is 2 here and 3 there, so a numeric cast between the two mismatches; only Ignite lines
/// up, at 0.
/// </summary>
public enum StatusDamageType
{
    Ignite,
    Poison,
    Frostbite,
}

public enum StatusName
{
    Ignite,
    Golden,
    Frozen,
    Frostbite,
    Poison,
    DeathTouch,
    CannotAttackOrBlock,
    CannotAttackOrBlockRecover,
    SummoningSickness,
    KillReactionEnabled,
    RaidAttackSick,
    StunnedSick,
}

public enum Subtype
{
    Beast,
    Warrior,
    Elemental,
    Machine,
    Angel,
    Demon,
    Draconic,
    Mage,
}

public enum Trigger
{
    Entrance,
    Passive,
    Battle,
    Active,
    Curse,
    Haunt,
    Reveal,
    Hand,
    Wish,
    Trap,
    Quick,
    Played,
    Chain,
    ActivatedSpell,
}

public enum TurnPhase
{
    Setup,
    Action,
    Cleanup,
    Draw,
    Two,
    Three,
    Four,
    Five,
}

/// <summary>
/// Supplies the slot names X, Y and Z that TargetSpec.ChosenWithFilter.CountOf may hold, or CountOf
/// is null.
/// </summary>
public enum VariableName
{
    X,
    Y,
    Z,
}

public enum WindowStep
{
    TurnPlayerTriggers,
    OpposingPlayerTriggers,
    QuickEffects,
}

public enum Zone
{
    Hand,
    Field,
    Discard,
    Deck,
    Reserve,
}
