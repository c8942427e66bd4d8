/*
 * Collects, for one part of the sealed partial DuelScreen class, the string keys that link the
 * screen's code to its UI Toolkit layout and art. Element names are the ...Name constants. USS
 * classes are the ...Class constants, written in a block__element--modifier shape. Resource paths
 * start with Menus/, and two UXML component paths start with Assets/. A few numeric constants set
 * widths, grace values, delays and a notice cap, and three static helpers turn a platform or an
 * enum value into a flag or an icon name. The private fields hold the per-duel state: what is
 * viewed, held, chosen, inspected or shown. Two properties summarize the viewing part of that
 * state.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Client.Wire;
using Badlands.Client.Session;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The duel screen: the names and style classes of its elements, and the
    /// state it keeps while a duel is shown.
    /// </summary>
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// Each far- entry here has a near- twin with the same suffix, as far-hp has near-hp, so
        /// both sides of the board use matching element names.
        /// </summary>
        public const string FarHitPointsName = "far-hp";
        public const string FarFaceName = "far-face";
        public const string FarNameName = "far-name";
        public const string NearNameName = "near-name";
        public const string NearFaceName = "near-face";
        public const string NearHitPointsName = "near-hp";
        public const string PhaseName = "phase";
        public const string TurnName = "turn";
        public const string ResultName = "result";
        /// <summary>
        /// end-phase-label is end-phase plus a -label suffix, the same pattern PileConfirmLabelName
        /// uses for pile-confirm.
        /// </summary>
        public const string EndPhaseName = "end-phase";
        public const string EndPhaseLabelName = "end-phase-label";
        public const string ZoneMarkerName = "zone-marker";
        public const string CountName = "count";
        /// <summary>
        /// count-circle and word-pill extend count and word with a suffix, so each pair stays
        /// together when sorted or searched by prefix.
        /// </summary>
        public const string CountCircleName = "count-circle";
        public const string WordName = "word";
        public const string WordPillName = "word-pill";
        public const string TurnStripName = "turn-strip";
        public const string NearCornerName = "near-corner";
        public const string FarCornerName = "far-corner";
        public const string FarBlockName = "far-block";
        public const string NearBlockName = "near-block";
        public const string FarAvatarName = "far-avatar";
        public const string NearAvatarName = "near-avatar";
        public const string FarPipsName = "far-pips";
        public const string NearPipsName = "near-pips";
        public const string FarRopeName = "far-rope";
        public const string NearRopeName = "near-rope";
        /// <summary>
        /// Unlike its rope neighbours, this value has no far-, near- or rope- prefix; it is just
        /// "seconds".
        /// </summary>
        public const string RopeSecondsName = "seconds";
        /// <summary>
        /// Two separate modifier classes of the duel-rope block, so an element can carry hovered,
        /// counted, both or neither.
        /// </summary>
        public const string RopeHoveredClass = "duel-rope--hovered";
        public const string RopeCountedClass = "duel-rope--counted";
        public const string FarTargetName = "far-target";
        public const string NearTargetName = "near-target";
        public const string FarStatusesName = "far-statuses";
        public const string NearStatusesName = "near-statuses";
        /// <summary>
        /// StatusMarkClass and StatusCountClass are double-underscore elements of this duel-status
        /// block. StatusKindPrefix ends in "--", so appending a kind name to it yields a modifier
        /// of the same block.
        /// </summary>
        public const string StatusClass = "duel-status";
        public const string StatusKindPrefix = "duel-status--";
        public const string StatusMarkClass = "duel-status__mark";
        public const string StatusCountClass = "duel-status__count";
        /// <summary>
        /// Ends in a slash so a file name can be appended directly; it equals the folder part of
        /// the Menus/icons/ paths further down.
        /// </summary>
        public const string StatusIconFolder = "Menus/icons/";
        public const string TipName = "tip";
        public const string TipTitleName = "tip-title";
        public const string TipLinesName = "tip-lines";
        /// <summary>
        /// The value belongs to the duel-round block, not to a concede-named block; only the string
        /// is matched.
        /// </summary>
        public const string ConcedeRaisedClass = "duel-round--raised";
        /// <summary>
        /// Holds "surface", the prefix that the Surface... names below share; DialogsName sits
        /// among them with its own value.
        /// </summary>
        public const string ProposedName = "surface";
        public const string DialogsName = "dialogs";
        public const string SurfaceDockName = "surface-dock";
        public const string SurfacePanelName = "surface-panel";
        /// <summary>
        /// A modifier of the duel-surface__panel element, in the same family as SurfacePanelName.
        /// </summary>
        public const string CollapsedClass = "duel-surface__panel--collapsed";
        /// <summary>
        /// Modifiers on the top-level duel block, like InspectingClass and ViewingClass below.
        /// </summary>
        public const string PhoneClass = "duel--phone";
        public const string DeclareIconClass = "duel-declare";
        public const string DeclareBadgeClass = "duel-declare__badge";
        public const string DeclareLayerName = "declare-icons";
        public const string AimClass = "duel-aim";
        public const string InspectingClass = "duel--inspecting";
        public const string ViewingClass = "duel--viewing";
        public const string TouchTurnName = "touch-turn-block";
        public const string TouchEndPhaseName = "touch-end-phase";
        public const string SurfaceLineName = "surface-line";
        public const string SurfaceVerdictName = "surface-verdict";
        public const string SurfaceItemsName = "surface-items";
        public const string SurfaceScrollName = "surface-scroll";
        public const string SurfaceChevronName = "surface-chevron";
        public const string SurfaceActionsName = "surface-actions";
        public const string SurfaceOkName = "surface-ok";
        public const string SurfacePassName = "surface-pass";
        public const string SurfaceCancelName = "surface-cancel";
        public const string SurfaceConcedeName = "surface-concede";
        public const string SurfaceLeaveName = "surface-leave";
        /// <summary>
        /// There are three speeds, one, two and four, each with its own element. Only two and four
        /// have a duel-pace modifier class. PaceOnClass is a modifier of the duel-pace__speed
        /// element.
        /// </summary>
        public const string SurfacePaceName = "surface-pace";
        public const string PaceThumbName = "pace-thumb";
        public const string PaceOneName = "pace-one";
        public const string PaceTwoName = "pace-two";
        public const string PaceFourName = "pace-four";
        public const string PaceAtTwoClass = "duel-pace--two";
        public const string PaceAtFourClass = "duel-pace--four";
        public const string PaceOnClass = "duel-pace__speed--on";
        public const string TransportName = "transport";
        public const string TransportPlayName = "transport-play";
        public const string TransportBarName = "transport-bar";
        public const string TransportLaneName = "transport-lane";
        public const string TransportUnreadName = "transport-unread";
        public const string TransportMarksName = "transport-marks";
        public const string TransportHeadName = "transport-head";
        /// <summary>
        /// The one class among the transport keys, for the marks; the rest are element names.
        /// </summary>
        public const string TransportMarkClass = "duel-transport__mark";
        /// <summary>The pause glyph's icon resource.</summary>
        public const string PauseIconResource = "Menus/icons/pause";

        /// <summary>The play glyph's icon resource.</summary>
        public const string PlayIconResource = "Menus/icons/play";

        /// <summary>
        /// A float, as is the type of the other width and spacing constants in this class.
        /// </summary>
        public const float MarkWidth = 2f;

        /// <summary>
        /// Separate values for mouse and touch. The touch value, 3.0, is six times the mouse value,
        /// 0.5. Both are doubles, the same type as the transportNow, connectedAt and countedAt
        /// fields.
        /// </summary>
        public const double TransportMouseGrace = 0.5;

        public const double TransportTouchGrace = 3.0;

        /// <summary>
        /// Public, unlike TransportGap and TransportInset below, which are private so only
        /// DuelScreen's own code can read them.
        /// </summary>
        public const float TransportBand = 1.5f;

        private const float TransportGap = 12f;

        private const float TransportInset = 16f;

        /// <summary>
        /// The leave dialog: a title and two buttons, stay and go.
        /// </summary>
        public const string LeaveName = "leave";
        public const string LeaveTitleName = "leave-title";
        public const string LeaveStayName = "leave-stay";
        public const string LeaveGoName = "leave-go";
        /// <summary>
        /// Three banners share one shape, a container plus a mark. Connection and slow add a line.
        /// Link adds a title, a body and two buttons, leave and retry.
        /// </summary>
        public const string ConnectionName = "connection";
        public const string ConnectionMarkName = "connection-mark";
        public const string ConnectionLineName = "connection-line";
        public const string SlowName = "slow";
        public const string SlowMarkName = "slow-mark";
        public const string SlowLineName = "slow-line";
        public const string LinkName = "link";
        public const string LinkMarkName = "link-mark";
        public const string LinkTitleName = "link-title";
        public const string LinkBodyName = "link-body";
        public const string LinkLeaveName = "link-leave";
        public const string LinkRetryName = "link-retry";
        /// <summary>
        /// The values, not the constant names, decide what is loaded: SlowIconResource points at
        /// weak_connection and ReconnectingIconResource at wifi.
        /// </summary>
        public const string AwayIconResource = "Menus/icons/away";
        public const string DisconnectIconResource = "Menus/icons/disconnect";
        public const string SlowIconResource = "Menus/icons/weak_connection";
        public const string ReconnectingIconResource = "Menus/icons/wifi";
        public const string RoundMarkName = "mark";
        /// <summary>
        /// MenuItemName and MenuItemClass are both "duel-menu-item", and TrayEntryName and
        /// TrayEntryClass are both "duel-tray-entry", so each string serves as both an element name
        /// and a class.
        /// </summary>
        public const string MenuItemName = "duel-menu-item";
        /// <summary>
        /// Short, unprefixed names. "face" also appears as OutcomeFaceName, so name alone cannot
        /// tell the two apart; only where in the tree they are searched from can.
        /// </summary>
        public const string MenuTriggerName = "trigger";
        public const string MenuFaceName = "face";
        public const string MenuPlaceName = "place";
        public const string MenuWorthName = "worth";
        public const string MenuBadgeName = "badge";
        public const string TrayEntryName = "duel-tray-entry";
        public const string MenuItemClass = "duel-menu-item";
        public const string TrayEntryClass = "duel-tray-entry";
        public const string TileClass = "duel-tile";
        public const string PickedClass = "duel-tile--picked";
        /// <summary>
        /// Project asset paths with a .uxml extension, unlike the extension-less Menus/ paths.
        /// VisualTreeAsset, the type of menuTemplate and trayTemplate, is what a UXML file imports
        /// as.
        /// </summary>
        public const string MenuItemComponent = "Assets/UI/components/DuelMenuItem.uxml";
        public const string TrayEntryComponent = "Assets/UI/components/DuelTrayEntry.uxml";
        public const string PileName = "pile";
        public const string PilePanelName = "pile-panel";
        public const string PileTitleName = "pile-title";
        public const string PileCardsName = "pile-cards";
        public const string PileRowsName = "pile-rows";
        public const string PileCloseName = "pile-close";
        public const string PileConfirmName = "pile-confirm";
        public const string PileConfirmLabelName = "pile-confirm-label";
        public const string PileCardName = "pile-card";
        /// <summary>
        /// Offered and ordered are modifiers of the duel-pile__card element class.
        /// </summary>
        public const string PileCardClass = "duel-pile__card";
        public const string PileOfferedClass = "duel-pile__card--offered";
        public const string PileOrderedClass = "duel-pile__card--ordered";
        public const string ChronicleName = "chronicle";
        public const string NoticesName = "notices";
        public const string LogName = "log";
        public const string LogPanelName = "log-panel";
        public const string LogTitleName = "log-title";
        public const string LogCloseName = "log-close";
        public const string LogEntriesName = "log-entries";
        public const string LogRowsName = "log-rows";

        /// <summary>
        /// Log and settings each pair a button name with an icon under Menus/icons/.
        /// </summary>
        public const string LogButtonName = "log-button";
        public const string LogIconResource = "Menus/icons/log";

        public const string SettingsButtonName = "settings-button";
        public const string SettingsIconResource = "Menus/icons/settings";

        /// <summary>
        /// A modifier of duel-chronicle, like ChronicleDecidedClass at the end of the outcome keys.
        /// </summary>
        public const string ChronicleSettingsClass = "duel-chronicle--settings";
        public const string NoticeClass = "duel-notice";
        /// <summary>
        /// Entering and leaving are separate modifiers of the duel-notice block.
        /// </summary>
        public const string NoticeEnteringClass = "duel-notice--entering";
        public const string NoticeLeavingClass = "duel-notice--leaving";
        /// <summary>
        /// These values use the duel-said block, although the constant names say Done.
        /// </summary>
        public const string NearDoneClass = "duel-said--near";
        public const string FarDoneClass = "duel-said--far";
        public const string LogLineClass = "duel-log__line";
        public const string LogTurnClass = "duel-log__turn";
        public const string SpeltClass = "duel-spelt";
        public const string LogPartClass = "duel-log__part";
        public const string LogChainedClass = "duel-log__chained";
        /// <summary>
        /// First and last are modifiers of the duel-log__chained element, not of the log line.
        /// </summary>
        public const string LogChainFirstClass = "duel-log__chained--first";
        public const string LogChainLastClass = "duel-log__chained--last";
        public const string LogRailClass = "duel-log__rail";
        public const string LogLinkClass = "duel-log__link";

        public const string ResultPartClass = "duel-result__part";

        /// <summary>
        /// A limit of five notices.
        /// </summary>
        public const int MostNotices = 5;
        public const double LeavingSeconds = 1.0;

        /// <summary>
        /// A single character, U+203A single right-pointing angle quotation mark, not the ASCII
        /// "&gt;".
        /// </summary>
        public const string ChevronGlyph = "›";

        /// <summary>
        /// The entering value, 0.26, is longer than the leaving value, 0.18.
        /// </summary>
        public const double DialogEnteringSeconds = 0.26;
        public const double DialogLeavingSeconds = 0.18;
        public const string ConcedeIconResource = "Menus/icons/flag";
        public const string LeaveIconResource = "Menus/icons/cross";
        public const string ZoneMarkFolder = "Menus/zones/";
        /// <summary>
        /// Army and trap are called prefixes, while the five marks after them are whole names; all
        /// of them sit under ZoneMarkFolder.
        /// </summary>
        public const string ArmyMarkPrefix = "army";
        public const string TrapMarkPrefix = "trap";
        public const string LegendMark = "legend";
        public const string ArenaMark = "arena";
        public const string ReserveMark = "reserve";
        public const string ArchiveMark = "archive";
        public const string ExileMark = "exile";
        public const string HandMark = "hand";
        /// <summary>
        /// The bare modifier, the count block with its unheld modifier, and the word element all
        /// sit alongside duel-marker.
        /// </summary>
        public const string MarkerClass = "duel-marker";
        public const string BareClass = "duel-marker--bare";
        public const string CountClass = "duel-count";
        public const string UnheldClass = "duel-count--unheld";
        public const string WordClass = "duel-marker__word";
        public const string AvatarFolder = "Menus/avatars/";

        /// <summary>
        /// Built at compile time from AvatarFolder, so the first resolves to
        /// "Menus/avatars/p1-avatar" and the second to "Menus/avatars/p2-avatar".
        /// </summary>
        public const string FirstAvatarResource = AvatarFolder + "p1-avatar";
        public const string SecondAvatarResource = AvatarFolder + "p2-avatar";
        /// <summary>
        /// Short names, unique only inside one tray entry or menu item.
        /// </summary>
        public const string EntryLabelName = "label";
        public const string EntryDetailName = "detail";
        public const string InspectRootName = "inspect-card";
        public const string InspectStageName = "inspect-stage";
        public const string InspectDetailName = "inspect-detail";
        public const string InspectNameName = "inspect-name";
        public const string InspectPrintedNameName = "inspect-printed-name";
        public const string InspectCostName = "inspect-cost";
        /// <summary>
        /// Cost, attack and hit points each have a container, an icon and a value. Hit points add a
        /// separate max element.
        /// </summary>
        public const string InspectCostIconName = "inspect-cost-icon";
        public const string InspectCostValueName = "inspect-cost-value";
        public const string InspectTypesName = "inspect-types";
        public const string InspectTypeClass = "inspect__type";
        public const string InspectStatsName = "inspect-stats";
        public const string InspectAtkName = "inspect-atk";
        public const string InspectAtkIconName = "inspect-atk-icon";
        public const string InspectAtkValueName = "inspect-atk-value";
        public const string InspectHpName = "inspect-hp";
        public const string InspectHpIconName = "inspect-hp-icon";
        public const string InspectHpValueName = "inspect-hp-value";
        public const string InspectHpMaxName = "inspect-hp-max";
        public const string AtkIconResource = "Menus/icons/sword";
        public const string HpIconResource = "Menus/icons/hp";
        /// <summary>
        /// No folder part, unlike the other icon resources here, which all start with Menus/icons/.
        /// </summary>
        public const string BountyIconResource = "bounty";
        public const string CrownIconResource = "Menus/icons/crown";
        /// <summary>
        /// Short names, unique only inside one inspect section.
        /// </summary>
        public const string InspectSectionIconName = "icon";
        public const string InspectSectionBarName = "bar";

        public const string InspectRequirementClass = "inspect-requirement";
        public const string InspectRequirementNumberClass = "inspect-requirement__number";
        public const string InspectRequirementTextClass = "inspect-requirement__text";
        /// <summary>
        /// Private, so only DuelScreen's own code uses it.
        /// </summary>
        private const string RequirementStop = ".";
        public const string InspectTypeLabelClass = "inspect__type-label";
        public const string InspectTagLabelClass = "inspect-effect__tag-label";
        public const string InspectSectionsName = "inspect-sections";
        public const string InspectCloseName = "inspect-close";
        public const string InspectFooterName = "inspect-footer";
        /// <summary>
        /// Both section names are built from this prefix at compile time:
        /// "inspect-section-requirements" and "inspect-section-on-this-card".
        /// </summary>
        public const string InspectSectionPrefix = "inspect-section-";
        public const string InspectRequirementsName = InspectSectionPrefix + "requirements";
        public const string InspectOnThisCardName = InspectSectionPrefix + "on-this-card";
        public const string InspectLinesName = "lines";
        public const string InspectSectionTitleName = "title";
        /// <summary>
        /// Belongs to the shared btn block rather than to a duel or inspect block.
        /// </summary>
        public const string ButtonLabelClass = "btn__label";
        /// <summary>
        /// inspect-line and inspect__line differ only by a hyphen versus a double underscore, so
        /// they are two distinct classes.
        /// </summary>
        public const string InspectLineClass = "inspect-line";
        public const string InspectPanelLineClass = "inspect__line";
        public const string InspectGlossClass = "inspect-gloss";
        public const string InspectGlossLineClass = "inspect-gloss__line";
        public const string InspectEffectClass = "inspect-effect";
        /// <summary>
        /// A modifier of the inspect-effect block; the line and tag label are elements of it.
        /// </summary>
        public const string InspectLiveClass = "inspect-effect--live";
        public const string InspectEffectLineClass = "inspect-effect__line";
        public const string OutcomeName = "outcome";
        public const string OutcomeNearName = "outcome-near";
        public const string OutcomeFarName = "outcome-far";
        public const string OutcomeTitleName = "outcome-title";
        public const string OutcomeReasonName = "outcome-reason";
        public const string OutcomeReturnName = "outcome-return";
        public const string OutcomeMenuName = "outcome-menu";
        public const string OutcomeBoardName = "outcome-board";
        public const string OutcomeExitName = "outcome-exit";
        public const string OutcomeReopenName = "outcome-reopen";
        public const string OutcomeSparksName = "outcome-sparks";
        public const string OutcomeButtonsName = "outcome-buttons";
        public const string OutcomeEnteringClass = "duel-outcome--entering";
        /// <summary>
        /// Short names, unique only inside each side's outcome panel (OutcomeNearName and
        /// OutcomeFarName).
        /// </summary>
        public const string OutcomeFaceName = "face";
        public const string OutcomeDuelistName = "name";
        public const string OutcomeEloName = "elo";
        public const string OutcomeShiftName = "shift";
        public const string OutcomeVerdictName = "verdict";
        /// <summary>
        /// Title takes victory or defeat, and verdict takes winner or loser.
        /// </summary>
        public const string VictoryClass = "duel-outcome__title--victory";
        public const string DefeatClass = "duel-outcome__title--defeat";
        public const string WinnerClass = "duel-outcome__verdict--winner";
        public const string LoserClass = "duel-outcome__verdict--loser";
        /// <summary>
        /// Three modifiers cover a rating shift that is up, down or zero.
        /// </summary>
        public const string ShiftUpClass = "duel-outcome__shift--up";
        public const string ShiftDownClass = "duel-outcome__shift--down";
        public const string ShiftZeroClass = "duel-outcome__shift--zero";
        public const string ChronicleDecidedClass = "duel-chronicle--decided";

        /// <summary>Whether the platform is a phone (Android or iOS).</summary>
        public static bool OnAPhone(RuntimePlatform platform) =>
            platform == RuntimePlatform.Android || platform == RuntimePlatform.IPhonePlayer;

        /// <summary>A resource's icon resource name: its name in lower case.</summary>
        public static string ResourceIconResource(ResourceType resource) => resource.ToString().ToLowerInvariant();

        /// <summary>A trigger's icon resource name: its name in lower case.</summary>
        public static string TriggerIconResource(Trigger trigger) => trigger.ToString().ToLowerInvariant();

        /// <summary>
        /// Readonly, so these four are set only in a constructor or initializer and never replaced
        /// afterwards.
        /// </summary>
        private readonly DuelPresenter presenter;
        private readonly ChairNames chairs;
        private readonly VisualTreeAsset menuTemplate;
        private readonly VisualTreeAsset trayTemplate;
        /// <summary>
        /// Together with lookedAt, these two decide Looking: a null zone and a null reserve player
        /// count as not viewing.
        /// </summary>
        private CardZone viewing;
        private PlayerId? viewingReserve;
        private CardEntity gripping;
        private string halted;
        private DuelLink link;
        private double connectedAt;
        private string bannerMark;
        private bool flagged;
        private bool lookingAtTheBoard;
        private bool askingToLeave;
        private bool outcomeUp;
        private CardEntity finding;
        private ActionOffer findingFrom;
        /// <summary>
        /// Nullable, so no value means no card id rather than a default id.
        /// </summary>
        private CardInstanceId? walking;
        private bool carrying;
        private Affordance picked;
        private QuestionOffer payingFor;
        private bool ordered;
        private ActionOffer orderedFrom;
        private QuestionOffer orderAnswered;
        private bool collapsed;
        private bool listening;
        private CardEntity inspecting;
        private int rows;
        private bool inspectOpen;
        private int drawn;
        private bool opening;
        private bool showing;
        private bool driven;
        /// <summary>
        /// A chronicle object, an int counter and a read flag kept side by side.
        /// </summary>
        private DuelChronicle chronicle;
        private int chronicled;
        private bool chronicleRead;
        private int sought;
        private IReadOnlyList<BoardView> statusesWere;
        private PlayVerdict refusalHeard;
        private bool demo;
        private bool tutorial;
        /// <summary>
        /// A public constant of 10 seconds placed beside the ropeHeard counter.
        /// </summary>
        public const int RopeTickSeconds = 10;
        private int ropeHeard;

        /// <summary>
        /// 1200 milliseconds, which is 1.2 seconds, held as a long.
        /// </summary>
        private const long RatingSoundDelayMs = 1200;

        private int logged;
        /// <summary>
        /// Typed as object, so it can hold any reference or boxed value.
        /// </summary>
        private object autoChosen;
        private CardZone placing;
        private ActionOffer placingFrom;
        private bool choosing;
        private bool emptying;

        private double countedAt;

        /// <summary>
        /// Two modifier classes, one for a falling and one for a rising hit-point value.
        /// </summary>
        public const string HpFallingClass = "duel-hp--falling";
        public const string HpRisingClass = "duel-hp--rising";

        /// <summary>
        /// This transition is readonly and fixed for the object's life, while touchTransition below
        /// can be replaced.
        /// </summary>
        private readonly PhaseTransition phaseTransition;

        private PhaseTransition touchTransition;

        private int scrubFrame;
        private int marked;
        private VisualElement[] markLayers;
        private VisualElement transportLane;
        private VisualElement playMark;
        private StyleBackground pausePicture;
        private StyleBackground playPicture;
        private bool transportShown;

        private bool inBand;
        private double transportNow;

        private bool slideAtOnce;

        private bool stowed;

        private bool nearPointed;
        private VisualElement screenRoot;
        private VisualElement declareLayer;
        /// <summary>
        /// An array of scrims, plus separate fields for the far and near ones.
        /// </summary>
        private VisualElement[] overlayScrims;
        private VisualElement farScrim;
        private VisualElement nearScrim;

        /// <summary>
        /// Near and far reserve views share ReserveViewClass, and the open modifier marks an opened
        /// one. ReserveViewGap is private.
        /// </summary>
        public const string ReserveViewName = "reserve-view";
        public const string FarReserveViewName = "far-reserve-view";
        public const string ReserveViewClass = "duel-reserve-view";
        public const string ReserveViewOpenClass = "duel-reserve-view--open";
        public const string ReserveIconResource = "Menus/icons/reserve";
        private const float ReserveViewGap = 8f;

        public const string DeclareCountClass = "duel-declare__count";
        public const string DeclareChooserClass = "duel-declare-chooser";
        public const string DeclareChoiceClass = "duel-declare-chooser__row";
        /// <summary>
        /// Ends in a hyphen, the form of a prefix rather than a complete name.
        /// </summary>
        public const string DeclareChoiceName = "declare-choice-";
        private DeclareSite declaringAt;
        /// <summary>
        /// A list of named tuples (Card, Offer, Trigger). Like any reference field without an
        /// initializer, it starts as null.
        /// </summary>
        private List<(CardEntity Card, PlayAffordance Offer, Trigger Trigger)> chosenFrom;
        private CardEntity pressedChoice;
        private Button pressedTile;

        private Button heldTile;
        private Button swallowing;

        /// <summary>
        /// A private float of 0.02f, stored with the besideCard flag.
        /// </summary>
        private const float InspectHeadroom = 0.02f;
        private bool besideCard;

        private CardEntity pointedTile;

        private CardEntity heldPeek;
        public const string TossRingName = "ring";

        /// <summary>
        /// Exposes lookedAt to callers typed as a read-only list; it is the third condition Looking
        /// checks.
        /// </summary>
        public IReadOnlyList<CardInstanceId> LookedAt
        {
            get { return lookedAt; }
        }

        private bool Looking
        {
            // With short-circuit evaluation, lookedAt.Count is read only when no zone and no
            // reserve are being viewed. A null lookedAt would throw there.
            get { return viewing != null || viewingReserve.HasValue || lookedAt.Count > 0; }
        }

    }
}
