/*
 * Names each moment at which the table makes a sound, grouped under section headings. No member is
 * given a value, so each takes the integer after the one before it, and inserting or reordering a
 * member renumbers every member below it.
 */
namespace Badlands.Unity.Presentation;

/// <summary>The moments the table make a sound at. Each names what happens, not the sound it plays.</summary>
public enum SoundCue
{
    // ===== Interface =====
    UiHover,
    UiClick,
    UiClickBack,
    UiToggle,
    UiSliderTick,

    // ===== Screens and dialogs =====
    ScreenTransition,
    DialogOpen,
    DialogClose,
    Error,

    // ===== Your own deeds =====
    LoginSuccess,
    DeckCardAdd,
    DeckCardRemove,
    DeckSaved,
    QueueStart,
    MatchFound,
    CountdownTick,
    DuelLoad,
    TargetLock,
    /// <summary>
    /// Its counterpart, PriorityOther, sits at the very end of the list rather than beside it.
    /// </summary>
    PriorityMine,
    OptionPick,
    ConfirmOk,
    PanelFold,
    InspectOpen,
    InspectClose,
    RopeTick,
    ConnectionLost,
    Concede,

    // ===== Outcome =====
    Victory,
    Defeat,
    Draw,
    RatingUp,
    RatingDown,

    // ===== Table =====
    CoinFlip,
    DeckShuffle,
    CardDeal,
    CardDraw,
    CardFlip,
    CardSlide,
    CardToReserve,
    CardToDiscard,
    CardRevealed,

    // ===== Actions =====
    PlayCreature,
    PlayLegend,
    PlaySpell,
    PlayWish,
    PlayArena,
    TrapSet,
    TrapSpring,
    EquipAttach,
    ReserveFlip,
    ReserveTurnDown,
    Sacrifice,
    EffectTrigger,
    TurnStartMine,
    TurnStartTheirs,
    CardPickup,
    /// <summary>
    /// Several further members under Statuses extend this name with the name of a particular mat.
    /// </summary>
    MatTap,

    // ===== Statuses =====
    StatusIgnite,
    StatusGolden,
    MatTapTempleOfThePhoenix,
    MatTapTheColosseum,
    StatusFrozen,
    StatusFrostbite,
    StatusPoison,
    MatchOffered,
    MatTapSkyPalace,
    MatTapTheDarkWoods,
    MatTapSuperfactory,
    MatTapGraveyard,
    PriorityOther,
}
