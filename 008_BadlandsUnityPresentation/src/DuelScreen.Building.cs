/*
 * Builds and runs the duel screen's interface: the constructor looks up each named element under
 * the given root (or under the turn strip), wires button clicks either to playing the
 * PlayAffordance stored in a button's userData or to raising screen events, builds the helper
 * overlays and slide-in entrances, then subscribes to the presenter and refreshes once. The fields
 * hold pooled buttons, picks, pending payments and the animated counters that the screen's other
 * parts share. The leave flow runs through AskToLeave, StayWatching and Leave, with askingToLeave
 * tracking whether the question is showing. Pace checks the requested speed, updates the pace
 * switch's classes and reports only real changes through Paced.
 */
using System;
using System.Collections.Generic;
using Badlands.Client;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>The duel as the screen.</summary>
    public sealed partial class DuelScreen : IDisposable
    {
        /// <summary>
        /// The list instances are readonly and never replaced, so any code holding one sees later
        /// changes to its contents.
        /// </summary>
        readonly List<Button> cardItems = new List<Button>();
        readonly List<Button> wordItems = new List<Button>();
        readonly List<Button> pileItems = new List<Button>();
        readonly List<CardInstanceId> lookedAt = new List<CardInstanceId>();
        /// <summary>
        /// These three arrays run in parallel with exactly two slots each; awayLeft and awaySince
        /// start as null in both slots and awayRead starts at 0.
        /// </summary>
        readonly long?[] awayLeft = new long?[2];
        readonly double[] awayRead = new double[2];
        readonly double?[] awaySince = new double?[2];
        readonly List<CardInstanceId> handPicks = new List<CardInstanceId>();
        readonly List<AnswerAffordance> paying = new List<AnswerAffordance>();
        /// <summary>
        /// Keyed by affordance, so each AnswerAffordance maps to at most one CardEntity at a time.
        /// </summary>
        readonly Dictionary<AnswerAffordance, CardEntity> payingWith = new Dictionary<AnswerAffordance, CardEntity>();
        readonly List<CardEntity> ordering = new List<CardEntity>();
        readonly List<ZoneMarker> markers = new List<ZoneMarker>();
        /// <summary>
        /// Keyed by string, so one key can map to only one element.
        /// </summary>
        readonly Dictionary<string, VisualElement> sections = new Dictionary<string, VisualElement>();
        readonly RollingNumber farCount = new RollingNumber();
        readonly RollingNumber nearCount = new RollingNumber();
        /// <summary>
        /// Starting at negative infinity makes any finite time compare as later than bandAt.
        /// </summary>
        double bandAt = double.NegativeInfinity;
        /// <summary>
        /// NaN compares false with every float, even itself, so these three unset values can only
        /// be detected with float.IsNaN, not with ==.
        /// </summary>
        float slideTo = float.NaN;
        float placedLeft = float.NaN;
        float placedRight = float.NaN;
        readonly List<Button> declarePool = new List<Button>();
        readonly List<Button> declareShown = new List<Button>();
        /// <summary>
        /// Maps each button to one Vector2, so a button can have only one entry.
        /// </summary>
        readonly Dictionary<Button, Vector2> leftBehind = new Dictionary<Button, Vector2>();
        readonly List<VisualElement> aimPool = new List<VisualElement>();
        readonly List<CardEntity> aimed = new List<CardEntity>();
        readonly List<Button> declareChoices = new List<Button>();

        /// <summary>
        /// Order matters here: elements are looked up before the handlers that read them,
        /// Declarations runs before the QuestTracker is built from declareLayer, the entrances are
        /// built after their panels are found, and Refresh runs last, once the whole screen is
        /// wired.
        /// </summary>
        public DuelScreen(VisualElement root, DuelPresenter board, ChairNames names, VisualElement turnStrip,
            IReadOnlyList<DuelZoneLabel> zones, VisualTreeAsset menuItem = null, VisualTreeAsset trayEntry = null)
        {
            // Only root is checked; board may be null (tested before subscribing below), and
            // turnStrip may be null (its elements are skipped).
            if(root == null) throw new ArgumentNullException(nameof(root));
            Typefaces.Install();
            InterfaceSounds.Attach(root, false);
            // Hover lift applies only to Buttons that carry TileClass and for which InPile returns
            // true.
            HoverLift.Attach(root, each => each is Button && each.ClassListContains(TileClass) && InPile(each));
            presenter = board;
            chairs = names;
            menuTemplate = menuItem;
            trayTemplate = trayEntry;
            FarHitPoints = Found<Label>(root, FarHitPointsName);
            FarFace = Found<VisualElement>(root, FarFaceName);
            FarName = Found<Label>(root, FarNameName);
            NearName = Found<Label>(root, NearNameName);
            NearFace = Found<VisualElement>(root, NearFaceName);
            NearHitPoints = Found<Label>(root, NearHitPointsName);
            TurnStrip = turnStrip;
            // Without a turn strip, Phase, Turn, Result, EndPhase, EndPhaseLabel and
            // phaseTransition stay unset, and Turning reports false.
            if(turnStrip != null)
            {
                Phase = Found<Label>(turnStrip, PhaseName);
                Turn = Found<Label>(turnStrip, TurnName);
                Result = Found<VisualElement>(turnStrip, ResultName);
                EndPhase = Found<Button>(turnStrip, EndPhaseName);
                // Takes Phase.parent, so the phase label must be found before the transition is
                // built.
                phaseTransition = new PhaseTransition(Phase.parent, Phase, Turn);
                EndPhaseLabel = Found<Label>(EndPhase, EndPhaseLabelName);
                // The click plays the confirm sound, then plays whatever PlayAffordance sits in
                // EndPhase.userData; the "as" cast gives null when userData holds anything else or
                // nothing.
                EndPhase.clicked += () =>
                {
                    Sounds.Play(SoundCue.ConfirmOk);
                    Play(EndPhase.userData as PlayAffordance);
                };
            }
            Label(zones);
            screenRoot = root;
            // Must run before the QuestTracker below, which reads declareLayer and its parent.
            Declarations(root);
            NearCorner = Found<VisualElement>(root, NearCornerName);
            FarCorner = Found<VisualElement>(root, FarCornerName);
            FarBlock = Found<VisualElement>(root, FarBlockName);
            NearBlock = Found<VisualElement>(root, NearBlockName);
            FarAvatar = Found<VisualElement>(root, FarAvatarName);
            NearAvatar = Found<VisualElement>(root, NearAvatarName);
            FarPips = Found<VisualElement>(root, FarPipsName);
            NearPips = Found<VisualElement>(root, NearPipsName);
            FarRope = Roped(root, FarRopeName);
            NearRope = Roped(root, NearRopeName);
            FarStatuses = Found<VisualElement>(root, FarStatusesName);
            FarTarget = Found<VisualElement>(root, FarTargetName);
            NearTarget = Found<VisualElement>(root, NearTargetName);
            NearStatuses = Found<VisualElement>(root, NearStatusesName);
            // The tracker is given declareLayer's parent and the index just after declareLayer;
            // with declareLayer at index 3, it gets index 4.
            Quests = new QuestTracker(declareLayer.parent, declareLayer.parent.IndexOf(declareLayer) + 1,
                FarCorner, NearCorner, FarAvatar, NearAvatar);
            Tip = Found<VisualElement>(root, TipName);
            TipTitle = Found<Label>(root, TipTitleName);
            TipLines = Found<VisualElement>(root, TipLinesName);
            Proposed = Found<VisualElement>(root, ProposedName);
            SurfaceDock = Found<VisualElement>(root, SurfaceDockName);
            SurfacePanel = Found<VisualElement>(root, SurfacePanelName);
            SurfaceLine = Found<Label>(root, SurfaceLineName);
            SurfaceVerdict = Found<Label>(root, SurfaceVerdictName);
            SurfaceItems = Found<VisualElement>(root, SurfaceItemsName);
            SurfaceScroll = Found<ScrollView>(root, SurfaceScrollName);
            SurfaceChevron = Found<Button>(root, SurfaceChevronName);
            SurfaceActions = Found<VisualElement>(root, SurfaceActionsName);
            SurfaceOk = Found<Button>(root, SurfaceOkName);
            SurfacePass = Found<Button>(root, SurfacePassName);
            SurfaceCancel = Found<Button>(root, SurfaceCancelName);
            SurfaceConcede = Found<Button>(root, SurfaceConcedeName);
            SurfaceLeave = Found<Button>(root, SurfaceLeaveName);
            SurfacePace = Found<VisualElement>(root, SurfacePaceName);
            // The thumb and the three pace buttons are searched for under SurfacePace rather than
            // the whole root.
            PaceThumb = Found<VisualElement>(SurfacePace, PaceThumbName);
            PaceOne = Found<Button>(SurfacePace, PaceOneName);
            PaceTwo = Found<Button>(SurfacePace, PaceTwoName);
            PaceFour = Found<Button>(SurfacePace, PaceFourName);
            // Syncs the switch's classes with Speed's starting value of 1 before any pace button
            // can be clicked.
            Paces();
            SurfaceChevron.clicked += Fold;
            SurfaceLeave.clicked += AskToLeave;
            // Each button passes one of the three values Pace accepts, so these handlers never
            // reach its exception.
            PaceOne.clicked += () => Pace(1);
            PaceTwo.clicked += () => Pace(2);
            PaceFour.clicked += () => Pace(4);
            Transported(root);
            Labelled(SurfaceCancel, Narration.Say(Phrase.ButtonCancel));
            Labelled(SurfacePass, Narration.Say(Phrase.ButtonPass));
            Labelled(SurfaceOk, Narration.Say(Phrase.ButtonOk));
            SurfaceOk.clicked += Confirm;
            // Like EndPhase, Pass plays the affordance held in its own userData.
            SurfacePass.clicked += () => Play(SurfacePass.userData as PlayAffordance);
            SurfaceCancel.clicked += Drop;
            SurfaceConcede.clicked += Concede;
            Marked(Found<VisualElement>(SurfaceConcede, RoundMarkName), ConcedeIconResource, InkStrong);
            Marked(Found<VisualElement>(SurfaceLeave, RoundMarkName), LeaveIconResource, InkStrong);
            Outcome = Found<VisualElement>(root, OutcomeName);
            OutcomeNear = Found<VisualElement>(root, OutcomeNearName);
            OutcomeFar = Found<VisualElement>(root, OutcomeFarName);
            OutcomeTitle = Found<Label>(root, OutcomeTitleName);
            OutcomeReason = Found<Label>(root, OutcomeReasonName);
            OutcomeReturn = Found<Button>(root, OutcomeReturnName);
            OutcomeMenu = Found<Button>(root, OutcomeMenuName);
            OutcomeBoard = Found<Button>(root, OutcomeBoardName);
            OutcomeExit = Found<Button>(root, OutcomeExitName);
            OutcomeReopen = Found<Button>(root, OutcomeReopenName);
            Sparks = new OutcomeSparks(Found<VisualElement>(root, OutcomeSparksName), OutcomeTitle,
                Found<VisualElement>(root, OutcomeButtonsName));
            Labelled(OutcomeReturn, Narration.Say(Phrase.ButtonReturnToMatchmaking));
            Labelled(OutcomeMenu, Narration.Say(Phrase.ButtonReturnToMainMenu));
            Labelled(OutcomeBoard, Narration.Say(Phrase.ButtonViewBoard));
            Labelled(OutcomeExit, Narration.Say(Phrase.ButtonExit));
            // The outcome buttons raise screen events, except Board and Reopen, which call methods
            // of the screen.
            OutcomeReturn.clicked += () => Raise(ReturningToMatchmaking);
            OutcomeMenu.clicked += () => Raise(ReturningToMainMenu);
            OutcomeExit.clicked += () => Raise(Exiting);
            OutcomeBoard.clicked += ViewBoard;
            OutcomeReopen.clicked += ShowOutcome;
            TossOverlay = new CoinTossOverlay(root, Named, TossSide);
            // Forwards the overlay's offered action through Chosen; the null-conditional call
            // means having no subscriber is not an error.
            TossOverlay.Ordered += offered => Chosen?.Invoke(offered);
            LeaveQuestion = Found<VisualElement>(root, LeaveName);
            LeaveTitle = Found<Label>(root, LeaveTitleName);
            LeaveStay = Found<Button>(root, LeaveStayName);
            LeaveGo = Found<Button>(root, LeaveGoName);
            // Default question text; the Tutorial setter swaps it for the tutorial's question and
            // back.
            LeaveTitle.text = Narration.Say(Phrase.LeaveQuestion);
            Labelled(LeaveStay, Narration.Say(Phrase.ButtonCancel));
            Labelled(LeaveGo, Narration.Say(Phrase.ButtonLeave));
            LeaveStay.clicked += StayWatching;
            LeaveGo.clicked += Leave;
            // Starts with the leave question hidden and askingToLeave false.
            StayWatching();
            Connection = Found<VisualElement>(root, ConnectionName);
            ConnectionMark = Found<VisualElement>(root, ConnectionMarkName);
            ConnectionLine = Found<Label>(root, ConnectionLineName);
            Slow = Found<VisualElement>(root, SlowName);
            SlowLine = Found<Label>(root, SlowLineName);
            SlowLine.text = Narration.Say(Phrase.LineSlowConnection);
            Marked(Found<VisualElement>(root, SlowMarkName), SlowIconResource, InkStrong);
            LinkPanel = Found<VisualElement>(root, LinkName);
            LinkTitle = Found<Label>(root, LinkTitleName);
            LinkBody = Found<Label>(root, LinkBodyName);
            LinkLeave = Found<Button>(root, LinkLeaveName);
            LinkRetry = Found<Button>(root, LinkRetryName);
            Marked(Found<VisualElement>(root, LinkMarkName), DisconnectIconResource, InkStrong);
            Labelled(LinkLeave, Narration.Say(Phrase.ButtonLeave));
            Labelled(LinkRetry, Narration.Say(Phrase.ButtonReconnect));
            // The link panel's Leave goes through the same Leave as the leave question, so it also
            // hides the question and raises Leaving.
            LinkLeave.clicked += Leave;
            LinkRetry.clicked += () => Raise(Reconnecting);
            Connected();
            Pile = Found<VisualElement>(root, PileName);
            PilePanel = Found<VisualElement>(root, PilePanelName);
            PileTitle = Found<Label>(root, PileTitleName);
            PileCards = Found<ScrollView>(root, PileCardsName);
            PileRows = Found<VisualElement>(root, PileRowsName);
            PileClose = Found<Button>(root, PileCloseName);
            // Both Close and Confirm call CloseView; Confirm is hidden at first.
            PileClose.clicked += CloseView;
            PileConfirm = Found<Button>(root, PileConfirmName);
            PileConfirm.clicked += CloseView;
            PileConfirm.style.display = DisplayStyle.None;
            ChronicleRoot = Found<VisualElement>(root, ChronicleName);
            Notices = Found<VisualElement>(root, NoticesName);
            Log = Found<VisualElement>(root, LogName);
            LogPanel = Found<VisualElement>(root, LogPanelName);
            LogTitle = Found<Label>(root, LogTitleName);
            LogClose = Found<Button>(root, LogCloseName);
            LogEntries = Found<ScrollView>(root, LogEntriesName);
            LogRows = Found<VisualElement>(root, LogRowsName);
            LogButton = Found<Button>(root, LogButtonName);
            LogTitle.text = Narration.Say(Phrase.LogTitle);
            // One button toggles the log, choosing CloseLog or OpenLog from LogOpen at click time.
            LogButton.clicked += () =>
            {
                if(LogOpen) CloseLog();
                else OpenLog();
            };
            LogClose.clicked += CloseLog;
            Marked(Found<VisualElement>(LogButton, RoundMarkName), LogIconResource, InkStrong);
            Logged();
            SettingsButton = Found<Button>(root, SettingsButtonName);
            SettingsButton.clicked += () => Raise(SettingsRequested);
            Marked(Found<VisualElement>(SettingsButton, RoundMarkName), SettingsIconResource, InkStrong);
            InspectOverlay = Found<VisualElement>(root, InspectRootName);
            InspectStageRoom = Found<VisualElement>(root, InspectStageName);
            InspectDetail = Found<VisualElement>(root, InspectDetailName);
            InspectedName = Found<Label>(root, InspectNameName);
            InspectedPrintedName = Found<Label>(root, InspectPrintedNameName);
            InspectedCost = Found<VisualElement>(root, InspectCostName);
            InspectedCostValue = Found<Label>(root, InspectCostValueName);
            InspectedTypes = Found<VisualElement>(root, InspectTypesName);
            InspectedStats = Found<VisualElement>(root, InspectStatsName);
            InspectedAtkBlock = Found<VisualElement>(root, InspectAtkName);
            InspectedAtk = Found<Label>(root, InspectAtkValueName);
            InspectedHpBlock = Found<VisualElement>(root, InspectHpName);
            InspectedHp = Found<Label>(root, InspectHpValueName);
            InspectedHpMax = Found<Label>(root, InspectHpMaxName);
            Marked(Found<VisualElement>(root, InspectAtkIconName), AtkIconResource, InkStrong);
            Marked(Found<VisualElement>(root, InspectHpIconName), HpIconResource, InkStrong);
            InspectSections = Found<ScrollView>(root, InspectSectionsName);
            InspectClose = Found<Button>(root, InspectCloseName);
            InspectedFooter = Found<Label>(root, InspectFooterName);
            // Sections are added in this order: requirements, then one per trigger in the order
            // Triggers yields them, then the on-this-card section.
            Section(InspectRequirementsName, Narration.Say(Phrase.InspectRequirements));
            foreach(Trigger trigger in Triggers)
                Section(SectionFor(trigger), Upper(Narration.Word(trigger)));
            Section(InspectOnThisCardName, Narration.Say(Phrase.InspectOnThisCard));
            InspectClose.clicked += CloseInspect;
            // NoTrickleDown registers Outside for the target and bubble phases, not for the
            // trickle-down phase.
            InspectOverlay.RegisterCallback<PointerDownEvent>(Outside, TrickleDown.NoTrickleDown);
            // Surface, pile and log use the shared dialog durations; only the inspect entrance
            // uses its own 0.34 s in and 0.24 s out.
            SurfaceEntrance = new Entrance(SurfaceDock, SurfacePanel, FromAbove, DialogEnteringSeconds, DialogLeavingSeconds);
            // Unproposed runs when the surface entrance reports Gone; Unrowed does the same for
            // the pile.
            SurfaceEntrance.Gone += Unproposed;
            PileEntrance = new Entrance(Pile, PilePanel, FromAbove, DialogEnteringSeconds, DialogLeavingSeconds);
            PileEntrance.Gone += Unrowed;
            InspectEntrance = new Entrance(InspectOverlay, InspectDetail, FromTheRight, 0.34f, 0.24f);
            LogEntrance = new Entrance(Log, LogPanel, FromTheRight, DialogEnteringSeconds, DialogLeavingSeconds);
            // The callout receives the screen itself, after every element above has been looked
            // up.
            Callout = new DuelCallout(this, root);
            // The handler is added only when a presenter exists, and listening records that it was
            // added.
            if(presenter != null)
            {
                presenter.Changed += Refresh;
                listening = true;
            }
            // Refresh runs once here even with no presenter, so the screen reflects its state as
            // built.
            Refresh();
        }

        public event System.Action<OfferedAction> Chosen;
        public event System.Action<OfferedAnswer> Answered;
        public event System.Action<IReadOnlyList<OfferedAnswer>> AnsweredAll;
        public event System.Action Cancelled;
        public event System.Action<CardEntity> Inspected;

        public UnityEngine.UIElements.Label FarHitPoints {get;}
        public UnityEngine.UIElements.VisualElement FarFace {get;}
        public UnityEngine.UIElements.Label FarName {get;}
        public UnityEngine.UIElements.Label NearName {get;}
        public UnityEngine.UIElements.VisualElement NearFace {get;}
        public UnityEngine.UIElements.Label NearHitPoints {get;}
        public bool Rolling {get; set;}

        public UnityEngine.UIElements.Label Phase {get;}
        public UnityEngine.UIElements.Label Turn {get;}
        public UnityEngine.UIElements.VisualElement Result {get;}
        public UnityEngine.UIElements.Button EndPhase {get;}
        public UnityEngine.UIElements.Label EndPhaseLabel {get;}
        /// <summary>
        /// True only when a turn strip was given and its phase label was found.
        /// </summary>
        public bool Turning => Phase != null;

        public bool Counting {get;
            private set;}

        public IReadOnlyList<ZoneMarker> Markers => markers;
        public UnityEngine.UIElements.VisualElement NearCorner {get;}
        public UnityEngine.UIElements.VisualElement FarCorner {get;}
        public UnityEngine.UIElements.VisualElement TurnStrip {get;}
        public UnityEngine.UIElements.VisualElement TouchTurnBlock {get;
            private set;}
        /// <summary>
        /// Each assignment calls Refresh, even when the value does not change.
        /// </summary>
        public bool Demo {
            get => demo;
            set{demo = value; Refresh();}
        }
        /// <summary>Tutorial mode: leaving asks the tutorial's own question.</summary>
        public bool Tutorial {
            get => tutorial;
            // Sets the leave question's text for the new mode, then refreshes.
            set{tutorial = value; LeaveTitle.text = Narration.Say(value ? Phrase.LeaveTutorialQuestion : Phrase.LeaveQuestion); Refresh();}
        }
        /// <summary>
        /// The tutorial always turns auto-choosing off, whatever the preference says.
        /// </summary>
        private bool AutoChoosing => DuelPreferences.AutoChooseTheOnlyOption && !tutorial;
        /// <summary>
        /// In a demo the corners, touch turn block, quests and turn strip are hidden; otherwise
        /// StyleKeyword.Null removes the inline display so the stylesheet decides. Cogged runs last
        /// in both cases.
        /// </summary>
        void Demonstrated()
        {
            var none = demo ? new StyleEnum<DisplayStyle>(DisplayStyle.None) : new StyleEnum<DisplayStyle>(StyleKeyword.Null);
            NearCorner.style.display = none;
            FarCorner.style.display = none;
            TouchTurnBlock.style.display = none;
            Quests?.Show(!demo);
            if(TurnStrip != null) TurnStrip.style.display = none;
            Cogged();
        }

        /// <summary>The quest tracker beside each corner's avatar.</summary>
        public QuestTracker Quests {get;
        }
        public UnityEngine.UIElements.VisualElement FarBlock {get;}
        public UnityEngine.UIElements.VisualElement NearBlock {get;}
        public UnityEngine.UIElements.VisualElement FarAvatar {get;}
        public UnityEngine.UIElements.VisualElement NearAvatar {get;}
        public UnityEngine.UIElements.VisualElement FarPips {get;}
        public UnityEngine.UIElements.VisualElement NearPips {get;}
        public RopeRing FarRope {get;}
        public RopeRing NearRope {get;}

        public UnityEngine.UIElements.VisualElement FarStatuses {get;}
        public UnityEngine.UIElements.VisualElement FarTarget {get;}
        public UnityEngine.UIElements.VisualElement NearTarget {get;}
        public UnityEngine.UIElements.VisualElement NearStatuses {get;}

        public UnityEngine.UIElements.VisualElement Tip {get;}
        public UnityEngine.UIElements.Label TipTitle {get;}
        public UnityEngine.UIElements.VisualElement TipLines {get;}

        public UnityEngine.UIElements.VisualElement Proposed {get;}
        public UnityEngine.UIElements.VisualElement SurfaceDock {get;}
        public UnityEngine.UIElements.VisualElement SurfacePanel {get;}
        public UnityEngine.UIElements.Label SurfaceLine {get;}
        public UnityEngine.UIElements.Label SurfaceVerdict {get;}
        public UnityEngine.UIElements.VisualElement SurfaceItems {get;}
        public UnityEngine.UIElements.ScrollView SurfaceScroll {get;}
        public UnityEngine.UIElements.Button SurfaceChevron {get;}
        public UnityEngine.UIElements.VisualElement SurfaceActions {get;}
        public UnityEngine.UIElements.Button SurfaceOk {get;}
        public UnityEngine.UIElements.Button SurfacePass {get;}
        public UnityEngine.UIElements.Button SurfaceCancel {get;}
        public UnityEngine.UIElements.Button SurfaceConcede {get;}
        public UnityEngine.UIElements.Button SurfaceLeave {get;}
        /// <summary>The 1x/2x/4x pace switch.</summary>
        public UnityEngine.UIElements.VisualElement SurfacePace {get;}
        public UnityEngine.UIElements.VisualElement PaceThumb {get;}
        public UnityEngine.UIElements.Button PaceOne {get;}
        public UnityEngine.UIElements.Button PaceTwo {get;}
        public UnityEngine.UIElements.Button PaceFour {get;}
        public DuelCallout Callout {get;}

        /// <summary>Leaving asks first.</summary>
        public UnityEngine.UIElements.VisualElement LeaveQuestion {get;}
        public UnityEngine.UIElements.Label LeaveTitle {get;}
        public UnityEngine.UIElements.Button LeaveStay {get;}
        public UnityEngine.UIElements.Button LeaveGo {get;}

        public UnityEngine.UIElements.VisualElement Connection {get;}
        public UnityEngine.UIElements.VisualElement ConnectionMark {get;}
        public UnityEngine.UIElements.Label ConnectionLine {get;}

        public UnityEngine.UIElements.VisualElement Slow {get;}
        public UnityEngine.UIElements.Label SlowLine {get;}

        readonly List<Badlands.Client.Wire.EventView> chronicledEvents = new List<Badlands.Client.Wire.EventView>();
        /// <summary>
        /// Wraps Sounds.Play, so cues played through soundSpacing still end in Sounds.Play.
        /// </summary>
        readonly SoundSpacing soundSpacing = new SoundSpacing(Sounds.Play);
        /// <summary>
        /// Maps each chain to one int.
        /// </summary>
        readonly Dictionary<ChronicleChain, int> chainsBegun = new Dictionary<ChronicleChain, int>();

        public RollingNumber FarCount => farCount;
        public RollingNumber NearCount => nearCount;

        readonly List<Notice> notices = new List<Notice>();

        public UnityEngine.UIElements.VisualElement LinkPanel {get;}
        public UnityEngine.UIElements.Label LinkTitle {get;}
        public UnityEngine.UIElements.Label LinkBody {get;}
        public UnityEngine.UIElements.Button LinkLeave {get;}
        public UnityEngine.UIElements.Button LinkRetry {get;}

        public event System.Action Reconnecting;
        public event System.Action Leaving;
        public event System.Action<int> Paced;
        public bool AskingToLeave => askingToLeave;

        /// <summary>
        /// Starts at PointerId.invalidPointerId, a value that matches no real pointer.
        /// </summary>
        int scrubPointer = PointerId.invalidPointerId;

        /// <summary>The pace: x1, x2 or x4.</summary>
        public int Speed {get;
        // Starts at 1, matching the Paces call made in the constructor.
        private set;} = 1;
        /// <summary>
        /// Starts at -1.
        /// </summary>
        int transportPosition = -1;

        /// <summary>Asks before leaving while watching or in the tutorial; a
        /// demo leaves at once.</summary>
        public void AskToLeave()
        {
            // && binds tighter than ||, so this returns when there is no presenter, or when the
            // presenter is not watching and the tutorial is off; watching with no tutorial goes
            // on.
            if(presenter == null || !presenter.Watching && !tutorial) return;
            // A demo skips the question and raises Leaving at once.
            if(demo)
            {
                Leave();
                return;
            }
            // The flag is set alongside the display change, so AskingToLeave matches what is
            // shown.
            askingToLeave = true;
            LeaveQuestion.style.display = DisplayStyle.Flex;
        }

        void Paces()
        {
            // At speed 1 neither speed class is on the pace switch; at 2 or 4 exactly one of them
            // is.
            SurfacePace.EnableInClassList(PaceAtTwoClass, Speed == 2);
            SurfacePace.EnableInClassList(PaceAtFourClass, Speed == 4);
            // Exactly one pace button carries PaceOnClass for a valid Speed.
            PaceOne.EnableInClassList(PaceOnClass, Speed == 1);
            PaceTwo.EnableInClassList(PaceOnClass, Speed == 2);
            PaceFour.EnableInClassList(PaceOnClass, Speed == 4);
        }

        /// <summary>Stays in the duel and hides the question.</summary>
        public void StayWatching()
        {
            // The flag is reset together with hiding the question so the two cannot drift apart.
            askingToLeave = false;
            LeaveQuestion.style.display = DisplayStyle.None;
        }
        public void Leave()
        {
            // Hides the question before raising Leaving, so handlers of Leaving see askingToLeave
            // false.
            StayWatching();
            Raise(Leaving);
        }
        /// <summary>x1/x2/x4; anything else is a caller's bug.</summary>
        public void Pace(int speed)
        {
            // Rejects any value other than 1, 2 or 4 before Speed changes, so a bad call leaves
            // the pace as it was.
            if(speed != 1 && speed != 2 && speed != 4)
                throw new ArgumentOutOfRangeException(nameof(speed),
                    speed, "the pace switch reads 1x, 2x and 4x and was asked for " + speed + "x");
            // Compared before assigning; Paces always runs, but Paced fires only on a real change,
            // so going from 2 to 2 raises nothing while going from 2 to 4 raises Paced with 4.
            var changed = Speed != speed;
            Speed = speed;
            Paces();
            if(changed) Paced?.Invoke(speed);
        }

        // The transport: a play button and a scrubbing strip with its bar.
        public UnityEngine.UIElements.Button TransportPlay {get;
            private set;}
        public UnityEngine.UIElements.VisualElement TransportStrip {get;
            private set;}
        public UnityEngine.UIElements.VisualElement TransportBar {get;
            private set;}
    }
}
