using System;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    [RequireComponent(typeof(UIDocument))]
    [AddComponentMenu("Badlands/Duel UI")]
    public sealed class DuelUi : MonoBehaviour
    {
        [SerializeField] private DuelPresenter presenter;
        [SerializeField] private ChairNames chairs;
        [SerializeField] private VisualTreeAsset menuItem;
        [SerializeField] private VisualTreeAsset trayEntry;
        readonly TypeScale typeScale = new TypeScale();
        readonly TouchFraming.Kept framing = new TouchFraming.Kept();
        /// <summary>
        /// Holds the frame number of the last press a control took. -1 never equals
        /// Time.frameCount, so before any press nothing counts as taken. Point compares it to the
        /// current frame, so the mark only lasts for the frame it was set in.
        /// </summary>
        int pressTakenOn = -1;
        readonly BoardPointer pointing = new BoardPointer();

        public int ReplaySpeed { get; set; } = 1;

        public static string HotkeyWord => DuelPreferences.Word(DuelPreferences.Counts);

        public Action<string> LoadScene { get; set; } = scene => SceneCrossing.Route.Return(scene);

        [SerializeField] private Camera eye;

        private DuelScreen screen;
        private VisualElement strip;
        private InspectStage stage;
        private DuelEffects effects;

        public DuelScreen Screen
        {
            get
            {
                // `this != null` uses Unity's destroyed-object check. Once the component is
                // destroyed, the getter returns null instead of rebuilding a screen on a dead
                // object.
                if (screen == null && this != null)
                {
                    Open();
                }

                return screen;
            }
        }

        public DuelEffects Effects => effects;

        public static bool Held => DuelPreferences.Held(DuelPreferences.Counts);

        // Counters show while the preference holds them, or while the
        // pointer holds the arena.
        public static bool Counted(BoardPointer pointing) =>
            Held || (pointing != null && pointing.HoldingTheArena);

        public static bool Holding => DuelPreferences.Held(DuelPreferences.Options);

        /// <summary>
        /// Adopts a table without waiting for Awake: the stage carries the
        /// scene's live objects, so this component is given the presenter
        /// and the chair names directly.
        /// </summary>
        public void Read(DuelPresenter board, ChairNames names)
        {
            presenter = board;
            chairs = names;
        }

        public Camera Eye =>
            eye != null
                ? eye
                : Camera.main;

        // On a touch layout the table is framed to the screen and its safe
        // area; the desktop keeps the authored picture.
        void Framed()
        {
            if (presenter == null || !TouchLayout.On(Application.platform))
            {
                return;
            }

            // Framing takes the raw screen size and safe area every frame, so rotations and
            // resizes are followed without a separate event.
            framing.Keep(Eye, presenter, new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height),
                UnityEngine.Screen.safeArea, Demo);
        }

        // Applies the player's text scale on a touch layout.
        public static void TextSized(VisualElement root, TypeScale scale)
        {
            if (root == null || scale == null || !TouchLayout.On(root))
            {
                return;
            }

            scale.Apply(root, DuelPreferences.TextScale);
        }

        // Toggles the reduce-motion class from the player's preference.
        public static void MotionReduced(VisualElement root) =>
            root?.EnableInClassList("reduce-motion", DuelPreferences.ReduceMotion);

        /// <summary>
        /// Points the preview at the same camera the board draws with.
        /// </summary>
        public void Sees(Camera board)
        {
            eye = board;
        }

        /// <summary>
        /// The magnified preview: one card scaled toward the camera so its
        /// drawing can be read. Created on the first card opened, then kept.
        /// </summary>
        public InspectStage Stage
        {
            get
            {
                var camera = Eye;

                // The stage needs both a camera and a presenter. Until both exist, the property
                // returns null and callers skip the preview.
                if (stage == null && camera != null && presenter != null)
                {
                    stage = new InspectStage(camera, presenter)
                    {
                        Timed = true,
                    };
                }

                return stage;
            }
        }

        /// <summary>
        /// Supplies the per-entry templates the screen clones — the
        /// assets `DuelMenuItem.uxml` and `DuelTrayEntry.uxml`.
        /// </summary>
        public void Proposes(VisualTreeAsset menuItemTemplate, VisualTreeAsset trayEntryTemplate)
        {
            menuItem = menuItemTemplate;
            trayEntry = trayEntryTemplate;
        }

        private void Start()
        {
            if (screen == null)
            {
                Open();
            }
        }

        void Dispatched(PointerDownEvent press)
        {
            if (!GivenToAControl(press))
            {
                return;
            }

            // Stamped with the frame rather than a flag, so the mark goes stale by itself on the
            // next frame and nothing has to reset it.
            pressTakenOn = Time.frameCount;
        }

        /// <summary>
        /// True when the press was aimed at a control below the element
        /// that observed it — a button that takes the press itself.
        /// </summary>
        public static bool GivenToAControl(EventBase press) =>
            press != null && press.target != null && press.target != press.currentTarget;

        void Open()
        {
            // A missing template is only warned about. The screen is still built, but without the
            // trigger menu or the choice tray.
            if (menuItem == null || trayEntry == null)
            {
                Debug.LogWarning(
                    "this duel UI is missing a per-entry template, so its play "
                    + "surface draws no trigger menu or no choice tray. "
                    + "Badlands ▸ Add the duel UI to the open scene fills both "
                    + "fields, with Assets/UI/components/DuelMenuItem.uxml and "
                    + "Assets/UI/components/DuelTrayEntry.uxml",
                    this);
            }

            strip = Strip();
            // Touch layout preparation runs before the screen is built, so the screen reads the
            // prepared document.
            TouchLayout.Prepare(GetComponent<UIDocument>(), false);
            // The card readouts grow on a touch layout; the desktop keeps
            // its own measure.
            CardReadout.StatScale = TouchLayout.On(Application.platform) ? 1.5f : 1f;
            // A narrow surface gets the compact composition (`phone.css`).
            GetComponent<UIDocument>().rootVisualElement
                .EnableInClassList("duel--phone", DuelScreen.OnAPhone(Application.platform));

            MotionReduced(GetComponent<UIDocument>().rootVisualElement);

            screen = new DuelScreen(
                GetComponent<UIDocument>().rootVisualElement,
                presenter,
                chairs,
                strip,
                Labels(),
                menuItem,
                trayEntry)
            {
                Rolling = Application.isPlaying,
                Eye = Eye,
            };
            screen.Chosen += Take;
            screen.Answered += Answer;
            screen.AnsweredAll += AnswerAll;
            screen.Cancelled += Cancel;
            screen.Inspected += Stand;
            screen.ReturningToMatchmaking += ReturnToMatchmaking;
            screen.ReturningToMainMenu += ReturnToMainMenu;
            screen.Leaving += Leave;
            screen.Exiting += Quit;
            screen.SettingsRequested += Settings;

            // Trickle-down on the root: a press a control takes is recorded
            // for this frame, so the board does not also answer it.
            var root = Root;
            if (root != null)
            {
                // Trickle-down runs before the target's own handlers, so the press is stamped even
                // if a control stops it from propagating.
                root.RegisterCallback<PointerDownEvent>(Dispatched, TrickleDown.TrickleDown);
            }

            // The turn strip records the presses its controls take the
            // same way.
            if (strip != null)
            {
                strip.RegisterCallback<PointerDownEvent>(Dispatched, TrickleDown.TrickleDown);
            }
        }

        public DuelDestination MatchmakingTab { get; set; }

        public event Action Leaving;

        /// <summary>
        /// Settings asked for from the duel, left for a host that can open
        /// them. No subscriber leaves the request a quiet no-op.
        /// </summary>
        public event Action SettingsRequested;

        /// <summary>
        /// The cover a host lifted over the surface — the one Escape asks
        /// first. Null wherever no host stands.
        /// </summary>
        public IDuelCover Cover { get; set; }

        /// <summary>
        /// The way home: the menus scene, back where matchmaking was.
        /// </summary>
        public void ReturnToMatchmaking()
        {
            DuelReturn.To(MatchmakingTab);
            LoadScene("Menus");
        }

        /// <summary>
        /// Straight back to the Dashboard; a tutorial leaves the way its
        /// own close does.
        /// </summary>
        public void ReturnToMainMenu()
        {
            // A tutorial takes the same route as its own close, so a host's Leaving subscriber
            // gets to handle it.
            if (Tutorial)
            {
                Leave();
                return;
            }

            DuelReturn.To(DuelDestination.Dashboard);
            LoadScene("Menus");
        }

        /// <summary>
        /// A lesson plays through this component: the close is handed to a
        /// host's subscriber, and a shell with no host at all falls back to
        /// the Dashboard.
        /// </summary>
        public bool Tutorial { get; private set; }

        /// <summary>
        /// Marks this surface as a lesson's.
        /// </summary>
        public void ShowsATutorial()
        {
            Tutorial = true;
            Screen.Tutorial = true;
        }

        public bool Demo { get; private set; }

        public void ShowsADemo()
        {
            Demo = true;
            Screen.Demo = true;
        }

        private void Leave()
        {
            // A demo always returns to the deck manager, even when something subscribes to
            // Leaving.
            if (Demo)
            {
                DuelReturn.To(DuelDestination.DeckManager);
                LoadScene("Menus");
                return;
            }

            // The delegate is copied to a local, so a subscriber removed between the null check
            // and the call cannot leave it null.
            var leaving = Leaving;

            if (leaving != null)
            {
                leaving();
                return;
            }

            // This tutorial fallback only runs when no host subscribed to Leaving.
            if (Tutorial)
            {
                DuelReturn.To(DuelDestination.Dashboard);
                LoadScene("Menus");
                return;
            }

            ReturnToMatchmaking();
        }

        private void Quit()
        {
            Application.Quit();
        }

        private void Settings()
        {
            var settings = SettingsRequested;

            if (settings != null)
            {
                settings();
            }
        }

        private void Stand(CardEntity card)
        {
            // Closing needs no stage that was never mounted; opening
            // mounts it lazily.
            var host = card == null ? stage : Stage;

            if (host != null)
            {
                host.Show(card);
            }
        }

        // --- board input -----------------------------------------------------

        /// <summary>
        /// A press on the board: a press a control took only lifts a kept
        /// grip; otherwise it answers a pick, arms a drag, opens a pile as a
        /// viewer, or inspects the card under it.
        /// </summary>
        public static CardDrag Press(
            DuelScreen shown,
            VisualElement root,
            Camera camera,
            Vector2 screenPosition,
            bool takenByAControl = false)
        {
            // The short overload uses mouse-style defaults: not a finger, and a 10-pixel drag
            // threshold.
            return Press(shown, root, camera, screenPosition, takenByAControl,
                false, 10f, out _, out _);
        }

        /// <summary>
        /// The press both pointer models share. On touch
        /// (<paramref name="finger"/>) a press on a card with a declared
        /// answer reports the card through <paramref name="waiting"/>
        /// instead of lifting it. A finger press on empty board with no
        /// pile under it sets <paramref name="arena"/>.
        /// </summary>
        public static CardDrag Press(
            DuelScreen shown,
            VisualElement root,
            Camera camera,
            Vector2 screenPosition,
            bool takenByAControl,
            bool finger,
            float threshold,
            out CardEntity waiting,
            out bool arena)
        {
            waiting = null;
            arena = false;
            if (shown == null)
            {
                return null;
            }

            // A press the panel or a control took only lifts what the
            // screen kept gripped (`TakeGrip`).
            if (takenByAControl || TakenByThePanel(root, screenPosition))
            {
                // A press a control or panel took never reaches the board. At most it picks up a
                // card the screen had already set aside as a grip.
                return Lifting(shown, screenPosition, threshold);
            }

            // An open transport picker answers a finger press first.
            if (finger && root != null && root.panel != null)
            {
                if (shown.RaiseTransport(PanelPoint(root.panel, screenPosition)))
                {
                    return null;
                }
            }

            // What was open when the press arrived is closed on that contact.
            shown.CloseView();

            // A duelist answer under the press takes it first.
            if (shown.AnswerWith(Duelist(shown, root, screenPosition)))
            {
                return null;
            }

            var pressed = Under(camera, screenPosition);

            if (pressed == null)
            {
                // The empty board: a pile under the press opens as a
                // viewer; with none, a finger press reports the arena.
                var pile = PileAt(shown.Board, camera, screenPosition);
                shown.View(pile);
                arena = finger && pile == null;
                return null;
            }

            // A card that stands for a pile opens the pile's viewer rather than the card itself.
            var press = shown.PileOf(pressed);

            if (press != null)
            {
                shown.View(press);
                return null;
            }

            // A blank token or a concealed card answers nothing.
            if (pressed.IsBlank
                || shown.Board != null && shown.Board.Conceals(pressed))
            {
                return null;
            }

            // A finger that can answer here waits out the window: its card
            // reports upward instead of lifting.
            if (finger && shown.Choice(pressed))
            {
                waiting = pressed;
                return null;
            }

            // A pick still open takes the press as its answer ahead of the
            // placement gesture, and the press is not also a drag.
            if (shown.AnswerWith(pressed))
            {
                return null;
            }

            // A card with a gestured play or a placement follows the
            // pointer from the first contact.
            if (shown.Board != null && (Gestured(pressed) || shown.Placeable(pressed)))
            {
                return new CardDrag(shown.Board, pressed, screenPosition, threshold);
            }

            // Every other live card opens in the viewer.
            shown.Inspect(pressed);
            return null;
        }

        /// <summary>
        /// Grips the card the screen kept for a press a panel took, if any.
        /// </summary>
        static CardDrag Lifting(DuelScreen shown, Vector2 screenPosition, float threshold)
        {
            var grip = shown.TakeGrip();

            if (grip == null || shown.Board == null)
            {
                return null;
            }

            return new CardDrag(shown.Board, grip, screenPosition, threshold);
        }

        /// <summary>
        /// The pile under the pointer, for the viewer to open from the
        /// press.
        /// </summary>
        public static CardZone PileAt(
            DuelPresenter board,
            Camera camera,
            Vector2 screenPosition)
        {
            if (board == null || camera == null || !board.HasView)
            {
                return null;
            }

            var ray = camera.ScreenPointToRay(screenPosition);
            CardZone pile = null;
            var nearest = 0f;

            foreach (var zone in board.Zones)
            {
                if (!DuelScreen.Piled(zone.Address.Kind))
                {
                    continue;
                }

                var transform = zone.transform;
                var plane = new Plane(transform.forward, transform.position);

                if (!plane.Raycast(ray, out var distance)
                    || pile != null && distance >= nearest)
                {
                    continue;
                }

                var local = transform.InverseTransformPoint(ray.GetPoint(distance));

                if (Mathf.Abs(local.x) <= board.CardWidth / 2f
                    && Mathf.Abs(local.y) <= board.CardHeight / 2f)
                {
                    pile = zone;
                    nearest = distance;
                }
            }

            return pile;
        }

        /// <summary>
        /// The duelist the screen shows under the press, in panel space;
        /// null without a panel.
        /// </summary>
        static DuelSide Duelist(DuelScreen shown, VisualElement root, Vector2 screenPosition)
        {
            var panel = root == null ? null : root.panel;

            if (panel != null)
            {
                return shown.DuelistAt(PanelPoint(panel, screenPosition));
            }

            return null;
        }

        // --- pointer input ---------------------------------------------------

        /// <summary>
        /// Hovers the resting card under the pointer, or nothing while a
        /// panel holds the pointer.
        /// </summary>
        public static void Hover(
            DuelScreen shown,
            VisualElement root,
            Camera camera,
            Vector2 screenPosition)
        {
            var board = shown == null ? null : shown.Board;

            if (board == null)
            {
                return;
            }

            board.Hover(TakenByThePanel(root, screenPosition)
                ? null
                : Resting(board, camera, screenPosition));
        }

        /// <summary>
        /// The statement a settled pointer makes: the sticker under it,
        /// else the card under it — whichever the pointer rests on, the
        /// sticker's first.
        /// </summary>
        public static void Told(
            DuelScreen shown,
            VisualElement root,
            Camera camera,
            Vector2 screenPosition)
        {
            var panel = root?.panel;

            if (shown == null || panel == null)
            {
                return;
            }

            CardEntity card = null;
            var sticker = -1;
            var board = shown.Board;

            if (camera != null && board != null && !TakenByThePanel(root, screenPosition))
            {
                var ray = camera.ScreenPointToRay(screenPosition);
                var nearest = float.MaxValue;

                // The nearest sticker any card's readout shows on the ray
                // beats the card directly under it.
                foreach (var zone in board.Zones)
                {
                    foreach (var each in zone.Cards)
                    {
                        if (each.Readout != null && each.Readout.Stickers.Count != 0)
                        {
                            var hit = each.Readout.StickerAt(ray, out var distance);

                            if (hit >= 0 && distance < nearest)
                            {
                                nearest = distance;
                                card = each;
                                sticker = hit;
                            }
                        }
                    }
                }

                // On no sticker — the card the ray strikes first.
                card ??= Under(camera, screenPosition);
            }

            shown.Tell(PanelPoint(panel, screenPosition), card, sticker);
        }

        /// <summary>
        /// The top card of a reserve zone — or of a trap zone during a
        /// replay — under the pointer; the uppermost card is tested where
        /// it is lifted.
        /// </summary>
        static CardEntity Resting(DuelPresenter board, Camera camera, Vector2 screenPosition)
        {
            if (camera == null || !board.HasView)
            {
                return null;
            }

            var ray = camera.ScreenPointToRay(screenPosition);
            CardEntity card = null;
            var nearest = 0f;

            foreach (var zone in board.Zones)
            {
                var kind = zone.Address.Kind;
                // Only reserve zones are hoverable, and trap zones only while a replay runs. Empty
                // zones are skipped because there is no top card to hover.
                if ((kind != ZoneKind.Reserve
                        && (kind != ZoneKind.TrapZone || !board.Replaying))
                    || zone.Cards.Count == 0)
                {
                    continue;
                }

                var transform = zone.transform;
                // The uppermost card is drawn raised toward the camera by 0.6 of a card width
                // along the parent's back axis. The plane is shifted by that lift and the hit
                // point is shifted back by it, so the bounds test still runs in the zone's own
                // frame. For example, a CardWidth of 1 gives a 0.6-unit lift.
                var lift = zone.Cards[0] == board.Uppermost && transform.parent != null
                    ? transform.parent.TransformVector(Vector3.back * (board.CardWidth * 0.6f))
                    : Vector3.zero;
                var plane = new Plane(transform.forward, transform.position - lift);

                if (!plane.Raycast(ray, out var distance)
                    || card != null && distance >= nearest)
                {
                    continue;
                }

                var local = transform.InverseTransformPoint(
                    ray.GetPoint(distance) + lift);

                if (Mathf.Abs(local.x) <= board.CardWidth / 2f
                    && Mathf.Abs(local.y) <= board.CardHeight / 2f)
                {
                    card = zone.Cards[0];
                    nearest = distance;
                }
            }

            return card;
        }

        /// <summary>
        /// A press-drag's movement (`BoardPointer` decides when one is live).
        /// </summary>
        public static void Drag(CardDrag held, Camera camera, Vector2 screenPosition)
        {
            if (held != null)
            {
                held.Follow(camera, screenPosition);
            }
        }

        /// <summary>
        /// A press-drag's release: over a legal landing it takes the play,
        /// or places the card on a landing without a plan; a gesture that
        /// never lifted opens the card instead.
        /// </summary>
        public static void Release(
            DuelScreen shown,
            CardDrag held,
            Camera camera,
            Vector2 screenPosition)
        {
            if (held == null)
            {
                return;
            }

            // The card follows the release point before Lifted is read, so a final movement in the
            // release frame still counts toward the lift.
            held.Follow(camera, screenPosition);

            if (!held.Lifted)
            {
                // An unlifted drag plays nothing. The card opens as a click would.
                if (shown != null && held.Card != null)
                {
                    // A press that never travelled reads as the click it was.
                    shown.Opened(held.Card);
                }

                return;
            }

            CardZone landing = null;
            var action = held.Card == null
                ? null
                : Meant(held.Board, held.Card, camera, screenPosition, out landing);

            if (shown != null && action != null)
            {
                shown.Take(action, landing);
            }
            else if (shown != null && landing != null)
            {
                // No plan, but a landing the board itself commits.
                shown.Placed(held.Card, landing);
            }

            // The drag is let go on every lifted path, whether the drop took a play, placed the
            // card or meant nothing.
            held.LetGo();
        }

        /// <summary>
        /// What a drag meant where it was let go, out of the plans the card
        /// offered; null where the drop means nothing.
        /// </summary>
        public static PlayAffordance Meant(
            DuelPresenter board,
            CardEntity dragged,
            Camera camera,
            Vector2 screenPosition)
        {
            return Meant(board, dragged, camera, screenPosition, out _);
        }

        /// <summary>
        /// What a drag meant, with <paramref name="landing"/> the zone the
        /// play lands in, null elsewhere.
        /// </summary>
        internal static PlayAffordance Meant(
            DuelPresenter board,
            CardEntity dragged,
            Camera camera,
            Vector2 screenPosition,
            out CardZone landing)
        {
            landing = null;

            if (board == null || dragged == null || camera == null)
            {
                return null;
            }

            // An art or player card is played when dropped inside the mat's
            // play area.
            if (dragged.Printing?.Kind is CardKind.Art
                or CardKind.Player)
            {
                var play = Entry<DuelAction.PlayCard>(dragged);

                if (play == null || !InPlayArea(board, camera, screenPosition))
                {
                    return null;
                }

                return play;
            }

            if (dragged.Printing?.Kind == CardKind.Equipment)
            {
                // An equip card must be dropped on a creature.
                var creature = Under(camera, screenPosition, dragged);

                if (!Creature(board, creature))
                {
                    return null;
                }

                var equip = Entry<DuelAction.Equip>(dragged);

                if (equip != null)
                {
                    return equip;
                }

                // Without an equip plan, a play lands in the creature's zone.
                landing = ZoneOfCard(board, creature);
                return Entry<DuelAction.PlayCard>(dragged);
            }

            var zone = Over(board, camera, screenPosition);
            var group = zone == null ? null : zone.GetComponentInParent<CardZoneGroup>();

            if (group == null)
            {
                return null;
            }

            if (group.Side == TableSide.Far)
            {
                // On the far side: an attack on the card under the drop,
                // else an attack on the player, else a block.
                return AttackAt(dragged, Under(camera, screenPosition, dragged))
                       ?? AttackAt(dragged, null)
                       ?? Entry<DuelAction.Block>(dragged);
            }

            // A card dropped on a creature means an equip, or nothing.
            if (Creature(board, Under(camera, screenPosition, dragged)))
            {
                return Entry<DuelAction.Equip>(dragged);
            }

            if (!On(board, zone, camera, screenPosition))
            {
                return null;
            }

            // An army or trap play needs an empty slot.
            if (group.Kind == ZoneKind.Army || group.Kind == ZoneKind.TrapZone)
            {
                if (zone.Cards.Count > 0)
                {
                    return null;
                }
            }

            // A zone the presenter would refuse is read as a miss.
            if (!board.Lands(zone))
            {
                return null;
            }

            // The landing is set only after every test has passed, so callers never see a zone for
            // a drop that means nothing.
            landing = zone;

            return group.Kind switch
            {
                ZoneKind.TrapZone => Entry<DuelAction.SetTrap>(dragged),
                ZoneKind.Army or ZoneKind.Legend or ZoneKind.Arena =>
                    Entry<DuelAction.PlayCard>(dragged),
                _ => null,
            };
        }

        /// <summary>
        /// The mat's live drop bounds — between the two hand rows and within
        /// the reserve columns, inset half a card height — as a rect in the
        /// board's own space. False when the board has no live layout to
        /// measure.
        /// </summary>
        internal static bool PlayArea(DuelPresenter board, out Rect area)
        {
            area = default;
            var viewerHand = board.Group(board.Viewer, ZoneKind.Hand);
            var opponentHand = board.Group(board.Opponent, ZoneKind.Hand);
            var viewerReserve = board.Group(board.Viewer, ZoneKind.Reserve);
            var opponentReserve = board.Group(board.Opponent, ZoneKind.Reserve);

            if (viewerHand == null || opponentHand == null
                || viewerReserve == null || opponentReserve == null)
            {
                return false;
            }

            var root = board.transform;
            var bottomRow = root.InverseTransformPoint(viewerHand.transform.position);
            var topRow = root.InverseTransformPoint(opponentHand.transform.position);
            var bottomReserve = root.InverseTransformPoint(viewerReserve.transform.position);
            var topReserve = root.InverseTransformPoint(opponentReserve.transform.position);
            // The area is inset by half a card height on both axes, so a card centred in it stays
            // fully inside the rows and columns. For example, hands at y = -4 and 4, a CardHeight
            // of 1.4 and reserves at x = ±5 give y from -3.3 to 3.3 and x from -4.3 to 4.3.
            var insetY = board.CardHeight / 2f;
            var low = Mathf.Min(bottomRow.y, topRow.y) + insetY;
            var high = Mathf.Max(bottomRow.y, topRow.y) - insetY;
            var half = Mathf.Min(
                          Mathf.Abs(bottomReserve.x), Mathf.Abs(topReserve.x))
                       - insetY;

            // When the rows or columns sit too close for the inset, the rect would be empty or
            // inverted, so this reports no play area.
            if (high <= low || half <= 0f)
            {
                return false;
            }

            area = Rect.MinMaxRect(-half, low, half, high);
            return true;
        }

        // Where the pointer lands on the mat plane, in the board's own
        // space, tested against the play area.
        internal static bool InPlayArea(DuelPresenter board, Camera camera, Vector2 screenPosition)
        {
            if (!PlayArea(board, out var area))
            {
                return false;
            }

            var root = board.transform;
            var plane = new Plane(root.forward, root.position);
            var ray = camera.ScreenPointToRay(screenPosition);

            if (!plane.Raycast(ray, out var distance))
            {
                return false;
            }

            var point = root.InverseTransformPoint(ray.GetPoint(distance));
            return area.Contains(new Vector2(point.x, point.y));
        }

        static CardZone ZoneOfCard(DuelPresenter board, CardEntity card)
        {
            foreach (var zone in board.Zones)
            {
                if (Holds(zone, card))
                {
                    return zone;
                }
            }

            return null;
        }

        static bool On(DuelPresenter board, CardZone zone, Camera camera, Vector2 screenPosition)
        {
            var transform = zone.transform;
            var plane = new Plane(transform.forward, transform.position);
            var ray = camera.ScreenPointToRay(screenPosition);

            if (!plane.Raycast(ray, out var distance))
            {
                return false;
            }

            var local = transform.InverseTransformPoint(ray.GetPoint(distance));
            return Mathf.Abs(local.x) <= board.CardWidth / 2f
                   && Mathf.Abs(local.y) <= board.CardHeight / 2f;
        }

        /// <summary>
        /// A card the press-drag promotes into a gesture: one offering a
        /// play, attack, block, equip, or trap set. A card with none is
        /// resting, and a press only ever opens it.
        /// </summary>
        public static bool Gestured(CardEntity card)
        {
            foreach (var affordance in card.Plays)
            {
                switch (affordance.Action)
                {
                    case DuelAction.PlayCard
                        or DuelAction.Attack
                        or DuelAction.Block
                        or DuelAction.Equip
                        or DuelAction.SetTrap:
                        return true;
                }
            }

            return false;
        }

        static PlayAffordance Entry<TArm>(CardEntity card) where TArm : DuelAction
        {
            // The first affordance of the requested action type in Plays order wins. A card
            // offering several of the same type is only ever asked for its first.
            foreach (var affordance in card.Plays)
            {
                if (affordance.Action is TArm)
                {
                    return affordance;
                }
            }

            return null;
        }

        /// <summary>
        /// The card's attack aimed at <paramref name="target"/> — null means
        /// a player attack; a blank token never answers at all.
        /// </summary>
        static PlayAffordance AttackAt(CardEntity card, CardEntity target)
        {
            if (target != null && target.IsBlank)
            {
                return null;
            }

            foreach (var affordance in card.Plays)
            {
                if (affordance.Action is DuelAction.Attack attack
                    && (target == null
                        ? attack.Target == null
                        : attack.Target == target.Id))
                {
                    return affordance;
                }
            }

            return null;
        }

        /// <summary>
        /// The zone nearest the press in screen space.
        /// </summary>
        static CardZone Over(DuelPresenter board, Camera camera, Vector2 screenPosition)
        {
            CardZone nearest = null;
            var nearestDistance = 0f;

            foreach (var group in board.Groups)
            {
                foreach (var zone in group.Zones)
                {
                    var screen = camera.WorldToScreenPoint(zone.transform.position);

                    // A zone behind the camera projects to a mirrored screen point, so it must not
                    // compete for nearest.
                    if (screen.z <= 0f)
                    {
                        continue;
                    }

                    // Squared distance orders the zones the same way as true distance, without a
                    // square root.
                    var distance = ((Vector2)screen - screenPosition).sqrMagnitude;

                    if (nearest == null || distance < nearestDistance)
                    {
                        nearest = zone;
                        nearestDistance = distance;
                    }
                }
            }

            return nearest;
        }

        /// <summary>
        /// A creature a card can attach to: army and legend zones only
        /// (blank tokens are placeholders, never real cards).
        /// </summary>
        static bool Creature(DuelPresenter board, CardEntity card)
        {
            if (card == null || card.IsBlank)
            {
                return false;
            }

            foreach (var zone in board.Zones)
            {
                var kind = zone.Address.Kind;
                if ((kind == ZoneKind.Army || kind == ZoneKind.Legend) && Holds(zone, card))
                {
                    return true;
                }
            }

            return false;
        }

        static bool Holds(CardZone zone, CardEntity card)
        {
            foreach (var each in zone.Cards)
            {
                if (each == card)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True while some panel element holds the pointer; false lets the
        /// press or hover resolve on the board.
        /// </summary>
        public static bool TakenByThePanel(VisualElement root, Vector2 screenPosition)
        {
            var panel = root?.panel;

            // Any element picked at the point, including a transparent container that accepts
            // picking, counts as holding the pointer.
            return panel != null && panel.Pick(PanelPoint(panel, screenPosition)) != null;
        }

        /// <summary>
        /// The panel's point for a screen-space position — y flipped to the
        /// top-left origin and mapped by `RuntimePanelUtils.ScreenToPanel`.
        /// </summary>
        public static Vector2 PanelPoint(IPanel panel, Vector2 screenPosition)
        {
            return RuntimePanelUtils.ScreenToPanel(
                panel, new Vector2(screenPosition.x, UnityEngine.Screen.height - screenPosition.y));
        }

        /// <summary>
        /// The card under a screen-space position, passing over
        /// <paramref name="passing"/> when the drag holds one.
        /// </summary>
        public static CardEntity Under(
            Camera camera,
            Vector2 screenPosition,
            CardEntity passing = null)
        {
            if (camera == null)
            {
                return null;
            }

            // Colliders follow the transforms moved this frame before the
            // hit-test reads them.
            Physics.SyncTransforms();

            // Several cards can answer the same ray: nearest card wins, as
            // the depth buffer would have.
            var hits = Physics.RaycastAll(camera.ScreenPointToRay(screenPosition));
            CardEntity nearest = null;
            var nearestDistance = 0f;

            foreach (var hit in hits)
            {
                if (hit.collider == null)
                {
                    continue;
                }

                var card = hit.collider.GetComponent<CardEntity>();

                if (card == null || card == passing)
                {
                    continue;
                }

                if (nearest == null || hit.distance < nearestDistance)
                {
                    nearest = card;
                    nearestDistance = hit.distance;
                }
            }

            return nearest;
        }

        /// <summary>
        /// The `rootVisualElement` of the component's own document.
        /// </summary>
        public VisualElement Root
        {
            get
            {
                var document = GetComponent<UIDocument>();
                return document == null ? null : document.rootVisualElement;
            }
        }

        void Take(OfferedAction action)
        {
            if (presenter != null && presenter.Playing)
            {
                presenter.Take(action);
            }
        }

        void Answer(OfferedAnswer answer)
        {
            if (presenter != null && presenter.Playing)
            {
                presenter.Answer(answer);
            }
        }

        void AnswerAll(IReadOnlyList<OfferedAnswer> picks)
        {
            if (presenter != null && presenter.Playing)
            {
                presenter.AnswerAll(picks);
            }
        }

        void Cancel()
        {
            if (presenter != null && presenter.Playing)
            {
                presenter.Cancel();
            }
        }

        IReadOnlyList<DuelZoneLabel> Labels()
        {
            return Under().GetComponentsInChildren<DuelZoneLabel>(true);
        }

        VisualElement Strip()
        {
            var label = Under().GetComponentInChildren<DuelTurnLabel>(true);
            return label == null ? null : label.Root;
        }

        /// <summary>
        /// The table this component serves — the presenter's object — or
        /// this component's own scene root when no presenter is set.
        /// </summary>
        Transform Under()
        {
            return presenter != null
                ? presenter.transform
                : transform.root;
        }

        // --- input bridge ------------------------------------------------

        void Update()
        {
            if (screen == null)
            {
                return;
            }

            var keyboard = Keyboard.current;

            if (keyboard != null && keyboard.escapeKey.wasPressedThisFrame)
            {
                // SceneCrossing.Over decides which cover Escape asks first, given this component's
                // own Cover.
                Escape(screen, SceneCrossing.Over(Cover));
            }
        }

        /// <summary>
        /// Escape: a lifted cover goes back first; else a leave confirmation
        /// closes, a concluded duel's outcome re-opens, or the open reading
        /// mode — log, viewer, preview — closes.
        /// </summary>
        public static void Escape(DuelScreen shown, IDuelCover cover)
        {
            // A lifted cover consumes Escape entirely, and the duel surface beneath stays as it
            // is.
            if (cover != null && cover.Covering)
            {
                cover.Back();
                return;
            }

            if (shown == null)
            {
                return;
            }

            // A leave confirmation closes to the duel behind it.
            if (shown.AskingToLeave)
            {
                shown.StayWatching();
                return;
            }

            // A settled duel's outcome window re-opens when nothing else is
            // open.
            if (shown.Concluding
                && !shown.OutcomeShown
                && shown.Inspecting == null
                && !shown.ViewerOpen
                && !shown.LogOpen)
            {
                shown.ShowOutcome();
                return;
            }

            // The three closes together shut only the topmost layer per press. The log closes only
            // with nothing over it, the viewer only with no preview over it, and the preview
            // always.
            if (shown.Inspecting == null && !shown.ViewerOpen)
            {
                shown.CloseLog();
            }

            if (shown.Inspecting == null)
            {
                shown.CloseView();
            }

            shown.CloseInspect();
        }

        void LateUpdate()
        {
            if (screen != null)
            {
                // Pointer input runs first, so hover, tooltips and drags this frame are settled
                // before the screen follows and times its state.
                Point(Pointer.current);

                SafeArea.Keep(Root);
                TextSized(Root, typeScale);
                MotionReduced(Root);
                Framed();

                // The same camera the board draws with.
                screen.Eye = Eye;
                // Counters follow either the preference or a finger that is holding the arena.
                screen.Follow(Counted(pointing), Holding);
                screen.Timed(DuelPresenter.Now);
            }

            if (stage != null)
            {
                stage.Frame(TouchLayout.On(Application.platform),
                    presenter != null && presenter.Question != null);
                // The preview runs on unscaled time, so it keeps moving while Time.timeScale is
                // zero.
                stage.Advance(Time.unscaledDeltaTime);
                stage.Follow();
            }

            if (presenter != null)
            {
                // Effects are created on the first frame a presenter exists, and then kept.
                effects = effects ?? new DuelEffects(presenter);
                // The same camera the cards stand under.
                effects.Sees(Eye);
                // Replays scale effect time by ReplaySpeed. For example, a speed of 3 with a 0.016
                // s frame advances effects by 0.048 s.
                effects.Advance(presenter.Replaying ? Time.deltaTime * ReplaySpeed : Time.deltaTime);
            }
        }

        /// <summary>
        /// One frame's pointer bridge, fed from this component's live state.
        /// </summary>
        void Point(Pointer pointer)
        {
            Point(screen, Root, Eye, pointing, SceneCrossing.Over(Cover), pointer,
                  pressTakenOn == Time.frameCount, Time.unscaledTimeAsDouble,
                  Application.isFocused, Time.unscaledDeltaTime,
                  UnityEngine.Screen.dpi, new Vector2(UnityEngine.Screen.width, UnityEngine.Screen.height));
        }

        /// <summary>
        /// One frame's pointer bridge: everything it reads arrives as a
        /// parameter, so it runs without a live component.
        /// </summary>
        public static void Point(
            DuelScreen shown,
            VisualElement root,
            Camera camera,
            BoardPointer pointing,
            IDuelCover cover,
            Pointer pointer,
            bool takenByAControl,
            double now,
            bool focused,
            float seconds,
            float dpi,
            Vector2 screen)
        {
            if (shown == null || pointing == null)
            {
                return;
            }

            // A cover takes all input this frame. The board sees no hover and no tooltip, and any
            // held drag is released without a drop.
            if (cover != null && cover.Covering)
            {
                // A lifted cover takes the input — hover clears, a held
                // drag lets go (`BoardPointer.Covered`).
                pointing.Covered(pointer);
                PointedNowhere(shown);
                return;
            }

            if (pointer == null)
            {
                PointedNowhere(shown);
                return;
            }

            var reading = pointer.position.ReadValue();

            // An unfocused player points nowhere.
            var point = focused ? Pointed(pointer, reading, screen) : Nowhere;

            Hover(shown, root, camera, point);

            var panel = root == null ? null : root.panel;

            if (panel != null)
            {
                shown.Pointing(PanelPoint(panel, point));
            }

            // Tooltips are suppressed while a card is gripped, so they do not flicker under the
            // card being dragged.
            if (pointing.Gripped == null)
            {
                Told(shown, root, camera, point);
            }
            else
            {
                shown.Untip();
            }

            pointing.Frame(shown, root, camera, pointer, takenByAControl, now,
                           focused, seconds, dpi);
        }

        static void PointedNowhere(DuelScreen shown)
        {
            if (shown.Board != null)
            {
                shown.Board.Hover(null);
            }

            shown.Pointing(Nowhere);

            shown.Untip();
        }

        /// <summary>
        /// The pointer's effective screen position, read per device class:
        /// a finger answers only while pressing, a pen only while pressing
        /// or in range, and anything off the screen is a ray that missed.
        /// </summary>
        public static Vector2 Pointed(Pointer pointer, Vector2 at, Vector2 screen)
        {
            if (pointer is Touchscreen)
            {
                // A touchscreen has no hover. A lifted finger is treated as pointing nowhere,
                // whatever its last position was.
                return pointer.press.isPressed ? at : Nowhere;
            }

            // A pen hovering within range still points, the way a mouse does.
            if (pointer is Pen pen && !pointer.press.isPressed && !pen.inRange.isPressed)
            {
                return Nowhere;
            }

            // The bounds are inclusive, and anything outside the screen becomes the sentinel.
            return at.x >= 0f && at.y >= 0f && at.x <= screen.x && at.y <= screen.y
                ? at
                : Nowhere;
        }

        /// <summary>
        /// One frame of a drag in flight: a held press keeps the card
        /// following; a release drops it, and losing focus lets it go.
        /// </summary>
        public static CardDrag Carry(
            DuelScreen shown,
            CardDrag held,
            Camera camera,
            Vector2 screenPosition,
            bool down,
            bool focused,
            float seconds)
        {
            if (held == null)
            {
                return null;
            }

            // Losing focus lets the card go without Release, so no play is taken and no click-open
            // happens.
            if (!focused)
            {
                held.LetGo();
                return null;
            }

            // While the press is held, the card follows the pointer and its own timing advances. A
            // release falls through to Release.
            if (down)
            {
                Drag(held, camera, screenPosition);
                held.Advance(seconds);
                return held;
            }

            Release(shown, held, camera, screenPosition);
            return null;
        }

        void LetGo()
        {
            pointing.LetGo();
        }

        void OnDestroy()
        {
            // Any held drag is released before the screen and stage it draws through are disposed.
            LetGo();

            var touch = Root;
            if (touch != null)
            {
                // The same handler and trickle phase used at registration are needed, or the
                // callback would stay attached.
                touch.UnregisterCallback<PointerDownEvent>(
                    Dispatched, TrickleDown.TrickleDown);
            }

            if (strip != null)
            {
                strip.UnregisterCallback<PointerDownEvent>(
                    Dispatched, TrickleDown.TrickleDown);
                strip = null;
            }

            if (screen != null)
            {
                screen.Chosen -= Take;
                screen.Answered -= Answer;
                screen.Cancelled -= Cancel;
                screen.Inspected -= Stand;
                screen.ReturningToMatchmaking -= ReturnToMatchmaking;
                screen.ReturningToMainMenu -= ReturnToMainMenu;
                screen.Leaving -= Leave;
                screen.Exiting -= Quit;
                screen.SettingsRequested -= Settings;
                screen.Dispose();
                screen = null;
            }

            if (stage != null)
            {
                stage.Dispose();
                stage = null;
            }

            if (effects != null)
            {
                effects.Dispose();
                effects = null;
            }
        }

        /// <summary>
        /// A far off-screen sentinel for "no pointer". It lies outside any real screen, so a ray
        /// through it hits no card and a panel pick at it finds no element. Hover and tooltips
        /// therefore clear rather than keep a stale target.
        /// </summary>
        static readonly Vector2 Nowhere = new Vector2(-100000f, -100000f);
    }
}
