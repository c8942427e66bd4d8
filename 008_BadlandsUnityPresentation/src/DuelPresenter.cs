using System;
using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The piece of this layer that owns a duel: it reads whatever a
    /// session or a reviewer hands it, makes one entity per card, parents
    /// each entity by the zone the view says it is in, and owns the six
    /// row layouts of the board section.
    ///
    ///   · player duel      — this viewer's view of the one duel
    ///   · spectator duel   — one duel, viewed from a seat (Watching)
    ///   · review duel      — Replay, both seats at once
    ///
    /// A presenter belongs to one viewer and one kind of view: a view for
    /// another seat or of another kind is refused.
    /// </summary>
    public sealed class DuelPresenter : MonoBehaviour
    {
        // The colours a board uses until a skin assigns its own.
        private const string DefaultSideColour = "#E8791A";
        private const string DefaultUnknownFrontColour = "#2B2B33";
        internal const string DefaultOfferedColour = "#FFD166";
        private const string DefaultTargetColour = "#FF1A14";
        private const string DefaultMarkColour = "#FFF6E4";
        private const string DefaultPlayerColour = "#4DA0FF";

        // A playing card sized in metres, and the rows' default heights.
        internal const float DefaultCardWidth = 2.5f;
        internal const float DefaultCardHeight = 3.5f;
        private const float DefaultCardThickness = 0.02f;
        internal const float DefaultCornerRadius = 0.1f;
        private const float DefaultArmyHeight = -3f;
        private const float DefaultTrapHeight = -7f;
        private const float DefaultLegendHeight = -5f;
        private const float DefaultArenaHeight = 0f;

        /// <summary>Raised whenever what the board offers, asks or shows around it changes.</summary>
        public event Action Changed;

        /// <summary>
        /// What the local player sees at this table: Near is the viewer,
        /// Far is the opponent.
        /// </summary>
        /// <remarks>
        /// An exception when this presenter has been shown no view.
        /// </remarks>
        public PlayerId Viewer
        {
            get
            {
                if (!bound)
                {
                    throw new InvalidOperationException("this presenter has been shown no view, "
                        + "so there is no viewer whose board it is yet");
                }
                return viewer;
            }
        }

        /// <summary>The opponent, as the viewer's table names them.</summary>
        public PlayerId Opponent { get { return ViewZones.Opponent(Viewer); } }

        /// <summary>True once at least one view has been drawn.</summary>
        public bool HasView { get { return shown != null; } }

        /// <summary>
        /// The keywords the rules text links name.
        /// </summary>
        /// <remarks>
        /// Total: empty while no catalogue has been read.
        /// </remarks>
        public IReadOnlyList<string> Keywords
        {
            get { return catalogue == null || catalogue.Keywords == null ? NoKeywords : catalogue.Keywords; }
        }

        /// <summary>
        /// The printing with one instance's definition, or nothing when no
        /// view has been read or the duel uses no printing of it. Total.
        /// </summary>
        public CatalogueEntry Printing(CardDefinitionId definition)
        {
            CatalogueEntry printed;
            return printings.TryGetValue(definition, out printed) ? printed : null;
        }

        /// <summary>Whose eyes the drawn board uses: Seat before any view is shown.</summary>
        public BoardSight Sight { get { return shown == null ? BoardSight.Seat : shown.Sight; } }

        /// <summary>True for every view except the viewer's own duel.</summary>
        public bool Watching { get { return Sight != BoardSight.Seat; } }

        /// <summary>True for a replay: both sides open.</summary>
        public bool Replaying { get { return Sight == BoardSight.Replay; } }

        /// <summary>How many views have been drawn.</summary>
        public int Drawings { get { return drawings; } }

        /// <summary>How many times a reviewed duel has been redrawn at a stop (Seek).</summary>
        public int Seeks { get { return seeks; } }

        /// <summary>The card the viewer is holding, or nothing.</summary>
        /// <remarks>
        /// A handler that lifts a card sets it and must put it back down.
        /// </remarks>
        public CardEntity Held { get { return held; } }

        /// <summary>Every card put down since the board was built.</summary>
        public int Releases { get { return releases; } }

        /// <summary>How many times the board has been laid out again (Restand).</summary>
        public int Restandings { get { return restandings; } }

        /// <summary>The card the viewer is pointing at and that is turned up out of its zone, or nothing.</summary>
        public CardEntity Hovered { get { return hovered; } }

        /// <summary>
        /// The cards the viewer has kept turned up until the walk is let go,
        /// the duel moves on, or the card is unkept.
        /// </summary>
        public IReadOnlyCollection<CardEntity> Kept { get { return kept; } }

        /// <summary>
        /// Point at a card, or at none: a card that may be turned up is turned
        /// up out of its zone, and a reserve card is raised over its neighbours.
        /// </summary>
        /// <param name="card">The card beneath the cursor, or nothing.</param>
        internal void Hover(CardEntity card)
        {
            // The raised card and the turned-up card are separate: on a spectated view a reserve
            // card can be raised without being turned up.
            CardEntity read = Raisable(card) ? card : null;
            CardEntity turned = Turnable(card, Spectated) ? card : null;
            // Nothing is laid out again when the same card is pointed at, which keeps repeated
            // hover calls over one card cheap.
            if (turned == hovered && read == uppermost) { return; }
            hovered = turned;
            uppermost = read;
            ReadTurnedUp(Spectated);
            // Restand runs even when only the raised card changed, since the row layout draws the
            // uppermost card over its neighbours.
            Restand();
        }

        /// <summary>
        /// The card a group must keep on top of its own, so a card raised out
        /// of its zone draws over its own neighbours.
        /// </summary>
        /// <returns>The raised card, or nothing.</returns>
        public CardEntity Uppermost { get { return uppermost; } }

        /// <summary>Whether a card stands in a reserve, where the pointed-at card is raised.</summary>
        private bool Raisable(CardEntity card)
        {
            if (card == null || card.IsBlank || !bound) { return false; }
            CardZone zone = ZoneHolding(card);
            return zone != null && zone.Address.Kind == ZoneKind.Reserve;
        }

        /// <summary>Keep a card turned up from now on; a second card keeps the ones already kept.</summary>
        internal void Keep(CardEntity card)
        { if (sight != BoardSight.Replay && Turnable(card, Spectated) && kept.Add(card)) { TurnUp(); } }

        /// <summary>Put a kept card back down.</summary>
        internal void Unkeep(CardEntity card)
        { if (card != null && kept.Remove(card)) { TurnUp(); } }

        private bool Spectated { get { return shown != null && shown.Spectated; } }

        // A card is turned up out of its zone when it is an unspent card in the
        // viewer's own reserve on a view that is not spectated. On a replay the
        // cards a view conceals are the ones turned up.
        private bool Turnable(CardEntity card, bool spectated)
        {
            if (sight == BoardSight.Replay)
            {
                return Conceals(card);
            }
            CardZone zone;
            ZoneAddress at;
            // Spent is a nullable flag, and only a card known to be unspent is turned up; null
            // counts as spent.
            if (card == null || card.IsBlank || card.Spent != false || !bound || spectated ||
                ((zone = ZoneHolding(card)) == null))
            {
                return false;
            }
            at = zone.Address;
            // A reserve owned by nobody, or by the opponent, never turns up on a seat view.
            return at.Kind == ZoneKind.Reserve && at.Owner.HasValue && at.Owner.Value == viewer;
        }

        /// <summary>Whether a card turns up when it is lifted (<see cref="Turnable"/>).</summary>
        internal bool TurnsUpWhenLifted(CardEntity card)
        { return Turnable(card, Spectated); }

        /// <summary>Whether a card on a replay is concealed: a face-down trap or an unspent reserve card.</summary>
        public bool Conceals(CardEntity card)
        {
            // Conceals is false on any non-replay view, so callers may use it without checking the
            // sight.
            if (sight != BoardSight.Replay || card == null || card.IsBlank || !bound) { return false; }
            CardZone zone = ZoneHolding(card);
            if (zone == null) { return false; }
            ZoneKind zoneKind = zone.Address.Kind;
            // FaceDown is nullable; a trap whose face state is unknown is not concealed.
            if (zoneKind == ZoneKind.TrapZone) { return card.FaceDown == true; }
            return zoneKind == ZoneKind.Reserve && card.Spent == false;
        }

        /// <summary>Settle what is turned up out of its zone: the pointed-at card and every kept card, each only while it may be turned up; answers whether anything changed.</summary>
        /// <param name="spectated">True for a spectated view, on which nothing is turned up.</param>
        private bool ReadTurnedUp(bool spectated)
        {
            int turned = turnedUp.Count;
            // A pointed-at card that may no longer turn up, for example one that was spent, is
            // dropped here rather than left hovered.
            if (!Turnable(hovered, spectated)) { hovered = null; }
            kept.RemoveWhere(delegate (CardEntity card) { return !Turnable(card, spectated); });
            // The set counts as unchanged only if every card that will be turned up was already
            // turned up; the count check below catches cards that dropped out.
            bool unchanged = hovered == null || turnedUp.Contains(hovered);
            foreach (CardEntity card in kept)
            { unchanged &= turnedUp.Contains(card); }
            turnedUp.Clear();
            turnedUp.UnionWith(kept);
            if (hovered != null)
            { turnedUp.Add(hovered); }
            // Worked example: turned up {A,B}, now kept {A} and no hover: every card is contained,
            // but the count goes from 2 to 1, so a change is reported.
            return !unchanged || turned != turnedUp.Count;
        }

        /// <summary>Turn up the cards the viewer holds and lay the board out again when anything changed.</summary>
        private void TurnUp()
        { if (ReadTurnedUp(Spectated)) { Restand(); } }

        /// <summary>Lay the reserve rows, and on a replay the trap rows, out again with the turned-up cards.</summary>
        private void Restand()
        {
            if (shown == null) { return; }
            // Only reserve rows, and trap rows on a replay, read the turned-up set, so only those
            // groups are laid out again.
            foreach (CardZoneGroup group in groups)
            {
                if (group.Kind == ZoneKind.Reserve)
                { reserveRow.LayOut(group.Zones, cardWidth, cardThickness, Across(group.Owner), turnedUp, uppermost); }
                else if (group.Kind == ZoneKind.TrapZone && sight == BoardSight.Replay)
                { trapRow.LayOut(group.Zones, cardWidth, Across(group.Owner), turnedUp); }
                else { continue; }
                // Each zone of a laid-out row is stood again, because the row moves the zones and
                // the stance places cards relative to them.
                foreach (CardZone zone in group.Zones) { StandIn(zone, shown.Battle); }
            }
            restandings++;
        }

        /// <summary>Drop the kept cards once an offer stands with no question open.</summary>
        private void LetTheWalkGo()
        {
            // The kept cards survive while a question is open, so a walk part-way through keeps
            // its cards turned up.
            if (offer == null || question != null || kept.Count == 0) { return; }
            kept.Clear();
            TurnUp();
        }

        /// <summary>Pick up a card.</summary>
        /// <param name="card">The card to pick up.</param>
        /// <returns>False when the board holds no zone for it: nothing to take out.</returns>
        internal bool Hold(CardEntity card)
        {
            // A card in no zone cannot be put back, so it is not lifted.
            if (card == null || ZoneHolding(card) == null) { return false; }
            held = card;
            Restand(card);
            Aim(card);
            Sounds.Play(SoundCue.CardPickup);
            return true;
        }

        // Redraw the highlight of every card an attack the carried card may
        // make is aimed at.
        private void Aim(CardEntity carried)
        {
            foreach (PlayAffordance play in carried.Plays)
            {
                DuelAction.Attack declared = play.Action as DuelAction.Attack;
                // Only attacks with a target are redrawn; an attack target that has no entity on
                // this board is skipped.
                CardEntity struck = declared != null && declared.Target.HasValue
                    ? EntityFor(declared.Target.Value)
                    : null;
                if (struck != null && struck.Highlight != null)
                { struck.Highlight.Refresh(); }
            }
        }

        /// <summary>Put the held card back down where it rests, restanding that zone.</summary>
        internal void LetGo()
        {
            CardEntity carried = held;
            held = null;
            // Releasing with nothing held changes nothing and does not count as a release.
            if (carried == null) { return; }
            Transform carriedOut = carried.transform;
            // The release pose is read before Restand moves the card back, so a consumer can
            // animate from where it was dropped.
            letGo = carried;
            letGoAt = carriedOut.position;
            letGoTurned = carriedOut.rotation;
            // The lossy scale, not the local one: the card is carried as a
            // child of a board scaled with it.
            letGoSize = carriedOut.lossyScale;
            Restand(carried);
            Aim(carried);
            releases++;
        }

        /// <summary>The card last put down, with where it was put down; false when none has been.</summary>
        internal bool LetGoFrom(out CardEntity card, out Vector3 position, out Quaternion rotation, out Vector3 size)
        {
            card = letGo;
            position = letGoAt;
            rotation = letGoTurned;
            size = letGoSize;
            return card != null;
        }

        private void Restand(CardEntity card)
        {
            CardZone zone = ZoneHolding(card);
            if (zone != null && shown != null) { StandIn(zone, shown.Battle); }
        }

        // The zone an instance is standing in, or nothing.
        private CardZone ZoneHolding(CardEntity card)
        {
            // This is a linear scan over every zone and card, in creation order.
            foreach (CardZone zone in ordered)
            {
                IReadOnlyList<CardEntity> cards = zone.Cards;
                for (int at = 0; at < cards.Count; at++)
                { if (cards[at] == card) { return zone; } }
            }
            return null;
        }

        /// <summary>What the engine handed alongside the last drawn view, or nothing.</summary>
        public IReadOnlyList<EventView> Since { get { return sinceDrawn; } }

        /// <summary>
        /// Hand the cards leaving the board to a consumer that animates them,
        /// or nothing to have them destroyed.
        /// </summary>
        /// <param name="taker">The consumer, or nothing to give cards back.</param>
        public void HandDeparturesTo(ICardsLeaving taker) { departures = taker; }

        /// <summary>True while this consumer takes the leaving cards (<see cref="HandDeparturesTo"/>).</summary>
        public bool HandsDeparturesTo(ICardsLeaving taker) { return departures == taker; }

        /// <summary>Every zone in the scene, in creation order.</summary>
        public IReadOnlyList<CardZone> Zones { get { return ordered; } }

        /// <summary>The sections in creation order.</summary>
        public IReadOnlyList<CardZoneGroup> Groups { get { return groups; } }

        /// <summary>The cards the last reveal named, in reveal order.</summary>
        public IReadOnlyList<CardEntity> Revealed { get { return revealed; } }

        private readonly List<CardZoneGroup> groups = new List<CardZoneGroup>();
        private readonly List<CardZone> ordered = new List<CardZone>();
        private readonly Dictionary<ZoneAddress, CardZone> byAddress = new Dictionary<ZoneAddress, CardZone>();
        private readonly Dictionary<CardInstanceId, CardEntity> entities = new Dictionary<CardInstanceId, CardEntity>();
        private readonly Dictionary<CardDefinitionId, CatalogueEntry> printings = new Dictionary<CardDefinitionId, CatalogueEntry>();
        private readonly List<CardEntity> revealed = new List<CardEntity>();
        private readonly List<DuelSide> sides = new List<DuelSide>();
        private readonly List<PlayAffordance> plays = new List<PlayAffordance>();
        private readonly List<AnswerAffordance> answers = new List<AnswerAffordance>();

        // Kinds a group is ever made for.
        private static readonly ZoneKind[] GroupedKinds = new[]
        {
            ZoneKind.Hand, ZoneKind.Army, ZoneKind.TrapZone, ZoneKind.Reserve, ZoneKind.Legend,
            ZoneKind.Arena, ZoneKind.MainDeck, ZoneKind.NexusDeck, ZoneKind.Discard, ZoneKind.Exile,
        };

        private static readonly string[] NoKeywords = new string[0];

        // The entity a card was given in the view being drawn, and where.
        private struct Claim
        {
            internal readonly CardEntity Entity;
            internal readonly ZoneAddress At;

            internal Claim(CardEntity entity, ZoneAddress at)
            {
                Entity = entity;
                At = at;
            }
        }

        private readonly Dictionary<CardInstanceId, Claim> claims =
            new Dictionary<CardInstanceId, Claim>();
        // The address every zone in one view stood in.
        private readonly HashSet<ZoneAddress> standing = new HashSet<ZoneAddress>();
        // The scratch lists a redraw fills and empties, kept on the
        // presenter so a redraw does not allocate them.
        private readonly List<CardEntity> retiring = new List<CardEntity>();
        private readonly List<CardZone> emptied = new List<CardZone>();

        /// <summary>The colour of the side markers.</summary>
        [SerializeField] private Color sideColour = Hex(DefaultSideColour);

        /// <summary>The front of a card the viewer may not see.</summary>
        [SerializeField] private Color unknownFrontColour = Hex(DefaultUnknownFrontColour);

        /// <summary>The mark on a card that is offered.</summary>
        [SerializeField] private Color offeredColour = Hex(DefaultOfferedColour);

        /// <summary>The mark on a card something on the stack targets.</summary>
        [SerializeField] private Color targetColour = Hex(DefaultTargetColour);

        /// <summary>The colour of the marks painted on a card.</summary>
        [SerializeField] private Color markColour = Hex(DefaultMarkColour);

        /// <summary>The colour of the client's player.</summary>
        [SerializeField] private Color playerColour = Hex(DefaultPlayerColour);

        // A playing card sized in metres.
        [SerializeField] private float cardWidth = DefaultCardWidth;
        [SerializeField] private float cardHeight = DefaultCardHeight;

        /// <summary>The thickness of one card at rest.</summary>
        [SerializeField] private float cardThickness = DefaultCardThickness;

        /// <summary>The radius of a card's rounded corners.</summary>
        [SerializeField] private float cornerRadius = DefaultCornerRadius;

        // The layouts are authored with the prefab rather than rebuilt per view.
        [SerializeField] private HandFan fan = new HandFan();
        [SerializeField] private ReserveRow reserveRow = new ReserveRow();
        [SerializeField] private SlotRow armyRow = SlotRow.At(DefaultArmyHeight);
        [SerializeField] private SlotRow trapRow = SlotRow.At(DefaultTrapHeight);
        [SerializeField] private SlotRow legendRow = SlotRow.At(DefaultLegendHeight);
        [SerializeField] private SlotRow arenaRow = SlotRow.At(DefaultArenaHeight);
        [SerializeField] private CardStance stance = new CardStance();
        [SerializeField] private EquipmentStack equipmentStack = new EquipmentStack();

        /// <summary>The last recount of this viewer's duel, newest last.</summary>
        private IReadOnlyList<EventView> recent = new EventView[0];

        // Everything heard from the engine, in order, since the table
        // turned to the duel.
        private readonly List<EventView> history = new List<EventView>();

        // The cards the viewer has kept turned up.
        private readonly HashSet<CardEntity> kept = new HashSet<CardEntity>();

        // What is turned up out of its zone this time: the kept cards and the
        // pointed-at card.
        private readonly HashSet<CardEntity> turnedUp = new HashSet<CardEntity>();

        #region Unity
        private void OnDestroy()
        {
            if (highlights != null) { highlights.Dispose(); highlights = null; }
            if (readouts != null) { readouts.Dispose(); readouts = null; }
        }
        #endregion

        #region players
        // Who presented the view and who that makes the viewer.
        private PlayerId viewer;
        private BoardSight sight;
        private bool bound;

        // Where cards leaving the board go, or nothing to destroy them.
        private ICardsLeaving departures;

        // The card set the printings were read from, and the view last drawn.
        private CardCatalogue catalogue;
        private ShownDuel shown;

        // The card back, read once.
        private CardFace back;
        private bool backRead;

        // The directory of each seat's sleeve, and the back read from it,
        // cached until SetSleeves names another.
        private string viewerSleeve;
        private string opponentSleeve;
        private CardFace viewerBack;
        private bool viewerBackRead;
        private CardFace opponentBack;
        private bool opponentBackRead;

        private SeatBadge oneBadge;
        private SeatBadge twoBadge;

        // One highlight kit and one read-out kit for every card on this
        // table, disposed with the board.
        private CardHighlight.Kit highlights;

        private CardReadout.Kit readouts;

        // The session this board reads its own offers from, and which seat
        // reads it.
        private IDuelSession playing;
        private PlayerId seat;

        // Set once an offer has been handed in: such a board holds no duel
        // and submits nothing.
        private bool handed;

        // Where the duel stood when this board last read it.
        private Acting stood;

        // The revision whose events this board has heard up to.
        private int heard;

        // The offer standing on the table, and the question part-way through
        // answering it.
        private ActionOffer offer;

        private QuestionOffer question;

        // The options a walk has been narrowed to, and the board position
        // they arrive at, or nothing while nothing is narrowed.
        private List<object> narrowedTo;

        private int? narrowedPlace;

        private Resolvable.PendingEffect redirecting;

        // Why the last submission came back refused or illegal, or nothing.
        private PlayVerdict verdict;

        private int drawings;
        private int seeks;

        // The held card, and the card last put down with where it was.
        private CardEntity held;
        private CardEntity letGo;
        private Vector3 letGoAt;
        private Quaternion letGoTurned;
        private Vector3 letGoSize;
        private int releases;

        private CardEntity hovered;
        private CardEntity uppermost;
        private int restandings;

        private IReadOnlyList<EventView> sinceDrawn;

        // The last clock reading and the instant it was heard at.
        private DuelClock clock;
        private double clockedAt;

        private CoinToss toss;
        private double tossedAt;
        #endregion

        #region the two presentation layers
        /// <summary>The card back, as it would be drawn.</summary>
        public CardFace Back { get { if (!backRead) { back = CardArt.Load("CardBack"); backRead = true; } return back; } }

        /// <summary>
        /// The directory of each seat's imported sleeve. Changing either
        /// repaints every card on the board.
        /// </summary>
        public void SetSleeves(string viewer, string opponent)
        {
            // The cached backs are dropped so the next BackFor reads the new sleeves.
            viewerSleeve = viewer;
            opponentSleeve = opponent;
            viewerBackRead = false;
            opponentBackRead = false;
            viewerBack = default(CardFace);
            opponentBack = default(CardFace);
            // A sleeve replaces the back the cards drew with, so every card in
            // the scene is told of it.
            for (int at = 0; at < ordered.Count; at++)
            { foreach (CardModel model in ordered[at].GetComponentsInChildren<CardModel>(true)) { model.Repaint(); } }
        }

        /// <summary>The badges each seat has earned; nothing by default.</summary>
        /// <param name="one">Player One's badges, or nothing for none.</param>
        /// <param name="two">Player Two's badges, or nothing for none.</param>
        public void SetBadges(SeatBadge one, SeatBadge two)
        {
            oneBadge = one;
            twoBadge = two;
            Action changed = Changed;
            if (changed != null) { changed(); }
        }

        /// <summary>One seat's badges.</summary>
        /// <param name="chair">Whose panel is being dressed.</param>
        public SeatBadge BadgeOf(PlayerId chair) { return chair == PlayerId.One ? oneBadge : twoBadge; }

        /// <summary>Take the state of a coin toss about to happen, when the table shows one.</summary>
        /// <param name="toss">The state to show, or nothing to take a finished one away.</param>
        /// <param name="at">The instant on RealtimeSinceStartup's clock the spin begins at.</param>
        public void SetToss(CoinToss toss, double at)
        {
            this.toss = toss;
            tossedAt = at;
            Action changed = Changed;
            if (changed != null) { changed(); }
            if (toss != null) { SceneCrossing.Tossed(); }
        }

        /// <summary>The toss on the table, or nothing.</summary>
        public CoinToss Toss { get { return toss; } }

        /// <summary>When the toss began, on RealtimeSinceStartup's clock.</summary>
        public double TossedAt { get { return tossedAt; } }

        /// <summary>Raised when the caller of a toss answers it in the scene.</summary>
        public event Action<CoinFace> CoinCalled;
        /// <summary>Call the coin.</summary>
        /// <param name="face">The face called.</param>
        public void CallCoin(CoinFace face) { Action<CoinFace> called = CoinCalled; if (called != null) { called(face); } }

        /// <summary>
        /// Where card art is fetched from at run time, or nothing.
        /// </summary>
        public Func<CatalogueEntry, Texture2D> LiveArt { get; set; }

        /// <summary>The face-down back one player's cards are drawn with: the viewer's sleeve or the opponent's.</summary>
        /// <param name="player">The cards' owner.</param>
        public CardFace BackFor(PlayerId player)
        {
            // Any seat that is not the viewer draws with the opponent's sleeve; each back is read
            // once until SetSleeves changes it.
            if (player == Viewer)
            {
                if (!viewerBackRead) { viewerBack = CardArt.LoadSleeve(viewerSleeve); viewerBackRead = true; }
                return viewerBack;
            }
            if (!opponentBackRead) { opponentBack = CardArt.LoadSleeve(opponentSleeve); opponentBackRead = true; }
            return opponentBack;
        }

        internal CardFace BlankFront(ZoneKind? standingIn, PlayerId? side)
        {
            // A blank in a hand shows its owner's back, or the shared back with no owner; a blank
            // anywhere else shows the plain unknown-front colour.
            return standingIn == ZoneKind.Hand ? (side.HasValue ? BackFor(side.Value) : Back) : CardFace.OfColour(unknownFrontColour);
        }

        /// <summary>The colour of the side markers.</summary>
        public Color SideColour { get { return sideColour; } }

        /// <summary>The front a card the viewer may not see is drawn with.</summary>
        public Color UnknownFrontColour { get { return unknownFrontColour; } }

        /// <summary>The colour an offered card is marked with.</summary>
        public Color OfferedColour { get { return offeredColour; } }

        /// <summary>The colour a card something on the stack has as its target is marked with.</summary>
        public Color TargetColour { get { return targetColour; } }

        /// <summary>The colour the marks this layer paints on a card are drawn with.</summary>
        public Color MarkColour { get { return markColour; } }

        // The highlight kit every card on this table is drawn with, built on
        // first use and rebuilt if it no longer fits this board.
        internal CardHighlight.Kit Highlights
        {
            get
            {
                // A kit that no longer fits, for example after the colours changed, is disposed
                // before a new one is built, so its resources are not leaked.
                if (highlights != null && !highlights.Fits(this)) { highlights.Dispose(); highlights = null; }
                return highlights ?? (highlights = new CardHighlight.Kit(this));
            }
        }

        // The read-out kit every card on this table is drawn with, built on
        // first use.
        internal CardReadout.Kit Readouts { get { return readouts ?? (readouts = new CardReadout.Kit()); } }

        /// <summary>The colour of the client's player.</summary>
        public Color PlayerColour { get { return playerColour; } }

        /// <summary>The short side of a card.</summary>
        public float CardWidth { get { return cardWidth; } }

        /// <summary>The long side of a card.</summary>
        public float CardHeight { get { return cardHeight; } }

        /// <summary>The thickness of a card at rest.</summary>
        public float CardThickness { get { return cardThickness; } }

        /// <summary>The radius of a card's rounded corners.</summary>
        public float CornerRadius { get { return cornerRadius; } }

        /// <summary>The hand's fan layout.</summary>
        public HandFan Fan { get { return fan; } }

        /// <summary>The reserve row's layout.</summary>
        public ReserveRow ReserveRow { get { return reserveRow; } }

        /// <summary>The army slot row.</summary>
        public SlotRow ArmyRow { get { return armyRow; } }

        /// <summary>The trap zone slot row.</summary>
        public SlotRow TrapRow { get { return trapRow; } }

        /// <summary>The legend slot row.</summary>
        public SlotRow LegendRow { get { return legendRow; } }

        /// <summary>The arena slot row.</summary>
        public SlotRow ArenaRow { get { return arenaRow; } }

        /// <summary>The stance a card stands in within its zone.</summary>
        public CardStance Stance { get { return stance; } }

        /// <summary>The equipment stack each card carries.</summary>
        public EquipmentStack EquipmentStack { get { return equipmentStack; } }

        /// <summary>The turn being played.</summary>
        public int TurnNumber { get { return Shown.TurnNumber; } }

        /// <summary>The phase of the turn being played.</summary>
        public TurnPhase Phase { get { return Shown.Phase; } }

        /// <summary>The revision the shown events stand at, or nothing until one has been recorded.</summary>
        public int? ShownRevision { get; private set; }

        /// <summary>Record the revision the shown events stand at.</summary>
        /// <param name="revision">A recount's or an offer's revision.</param>
        public void ShownAt(int revision) { ShownRevision = revision; }

        /// <summary>Whose turn it is.</summary>
        public PlayerId ActivePlayer { get { return Shown.ActivePlayer; } }

        /// <summary>Whose answer is required now, if anyone's.</summary>
        public PlayerId? ToAct { get { return Shown.ToAct; } }

        /// <summary>True while the player on this side is the one the engine is waiting on in an ongoing game.</summary>
        /// <param name="side">Which end of the table is being asked about.</param>
        public bool Choosing(TableSide side)
        {
            // Choosing is false with no view, rather than throwing like the Shown-backed
            // properties.
            return HasView && Result is GameResult.Ongoing && side != TableSide.Neither
                && ToAct.HasValue && ToAct.Value == (side == TableSide.Far ? Opponent : Viewer);
        }

        /// <summary>The prompt the engine attached to the current window.</summary>
        public PromptSort? Prompt { get { return Shown.Prompt; } }

        /// <summary>The response window, if one is open.</summary>
        public ResponseWindowView Window { get { return Shown.Window; } }

        /// <summary>The fight on the battlefield, or none.</summary>
        public BattleView Battle { get { return Shown.Battle; } }

        /// <summary>What is pending on the stack, most recent last.</summary>
        public IReadOnlyList<Resolvable> Stack { get { return Shown.Stack; } }

        /// <summary>Who, if anyone, has won.</summary>
        public GameResult Result { get { return Shown.Result; } }

        /// <summary>How many health points this viewer has.</summary>
        public int OwnHp { get { return Shown.Near.Hp; } }

        /// <summary>How many health points the other player has.</summary>
        public int OpponentHp { get { return Shown.Far.Hp; } }

        /// <summary>The last clock reading heard, or none.</summary>
        public DuelClock Clock { get { return clock; } }

        /// <summary>RealtimeSinceStartup, the clock readings are timed against.</summary>
        public static double Now { get { return Time.realtimeSinceStartupAsDouble; } }

        /// <summary>Hear a reading off the duel's clock, at <see cref="Now"/>.</summary>
        /// <param name="reading">What the session's clock handed over.</param>
        public void Clocked(DuelClock reading) { Clocked(reading, Now); }

        /// <summary>Hear a reading off the duel's clock at a given instant.</summary>
        /// <param name="reading">What the session's clock handed over.</param>
        /// <param name="at">The RealtimeSinceStartup instant the reading is current at.</param>
        public void Clocked(DuelClock reading, double at) { clock = reading; clockedAt = at; }

        /// <summary>The seconds a seat has left on the heard clock, extrapolated to <paramref name="now"/> for the running seat and floored at zero — or nothing with no clock.</summary>
        /// <param name="player">The seat to read.</param>
        /// <param name="now">The same clock <see cref="Now"/> reads.</param>
        public double? SecondsLeft(PlayerId player, double now)
        {
            if (clock == null) { return null; }
            // The clock counts milliseconds; 90500 becomes 90.5 seconds.
            double left = (player == PlayerId.One ? clock.PlayerOneMillis : clock.PlayerTwoMillis) / 1000.0;
            // Only the running seat loses time since the reading; a reading stamped in the future
            // takes nothing off. Example: 30 seconds heard, 12.5 seconds ago, leaves 17.5.
            if (clock.Running == player) { left -= Math.Max(0.0, now - clockedAt); }
            return Math.Max(0.0, left);
        }

        /// <summary>Whether the running seat has run out of time.</summary>
        public bool OutOfTime(PlayerId player, double now)
        {
            double? left = SecondsLeft(player, now);
            // A stopped seat showing zero is not out of time; only the running seat can be.
            return left.HasValue && left.Value <= 0.0 && clock.Running == player;
        }

        /// <summary>Every count the duel has counted for this viewer.</summary>
        public CountersView OwnCounters { get { return Shown.Near.Counters; } }

        /// <summary>Every count the duel has counted for the other player.</summary>
        public CountersView OpponentCounters { get { return Shown.Far.Counters; } }

        /// <summary>The statuses applying to this viewer.</summary>
        public IReadOnlyList<StatusInstance> OwnStatuses { get { return Shown.Near.Statuses; } }

        /// <summary>This viewer's statuses that are recorded but not applying.</summary>
        public IReadOnlyList<StatusInstance> OwnHeldStatuses { get { return Shown.Near.HeldStatuses; } }

        /// <summary>The statuses applying to the other player.</summary>
        public IReadOnlyList<StatusInstance> OpponentStatuses { get { return Shown.Far.Statuses; } }

        /// <summary>The other player's statuses that are recorded but not applying.</summary>
        public IReadOnlyList<StatusInstance> OpponentHeldStatuses { get { return Shown.Far.HeldStatuses; } }

        /// <summary>Both boards, the viewer's then the opponent's.</summary>
        public IReadOnlyList<BoardView> Boards { get { return new BoardView[] { Shown.Near, Shown.Far }; } }

        /// <summary>The two sides of the table, once a view has been shown.</summary>
        public IReadOnlyList<DuelSide> Sides { get { return sides; } }

        /// <summary>The offer standing on the table, or nothing.</summary>
        public ActionOffer Offer { get { return offer; } }

        /// <summary>The question part-way through being answered, or nothing.</summary>
        public QuestionOffer Question { get { return question; } }

        /// <summary>The words for the open question, or nothing.</summary>
        public string Asked { get { return question != null ? PlayWords.Asked(question.Question) : null; } }

        /// <summary>The words for what the standing offer expects, or nothing.</summary>
        public string Expected { get { return offer != null ? PlayWords.Expected(offer, this) : null; } }

        /// <summary>The effect a redirecting answer has named, or nothing.</summary>
        public Resolvable.PendingEffect Redirecting { get { return redirecting; } }

        // An answer that names a pending effect is redirecting that effect.
        internal void Answering(OfferedAnswer answer)
        {
            OfferedOption.NamedAction named = answer == null ? null : answer.Option as OfferedOption.NamedAction;
            PendingAction.Effect effect = named == null ? null : named.Action as PendingAction.Effect;
            if (effect != null) { redirecting = effect.Entry; }
        }

        /// <summary>Why the last submission was refused or was illegal; null until one has been.</summary>
        public PlayVerdict Verdict { get { return verdict; } }

        /// <summary>The last non-empty recount of this viewer's duel, newest last.</summary>
        public IReadOnlyList<EventView> Recent { get { return recent; } }

        /// <summary>Every event heard since the table turned to the duel, in order.</summary>
        public IReadOnlyList<EventView> History { get { return history; } }

        /// <summary>Carry events the engine handed alongside a refreshed view into this viewer's history.</summary>
        /// <param name="earlier">The events; may be nothing.</param>
        public void Remember(IReadOnlyList<EventView> earlier)
        {
            if (earlier != null) { history.AddRange(earlier); }
        }

        /// <summary>The offered concede, when the narrowing admits it, or nothing.</summary>
        public OfferedAction Conceding
        {
            get
            {
                if (offer == null) { return null; }
                foreach (OfferedAction action in offer.Actions)
                {
                    if (action.Action is DuelAction.Concede)
                    { return Admits(action) ? action : null; }
                }
                return null;
            }
        }

        /// <summary>Where a card may be played right now.</summary>
        public IReadOnlyList<PlayAffordance> Plays { get { return plays; } }

        /// <summary>The places the open question may be answered at.</summary>
        public IReadOnlyList<AnswerAffordance> Answers { get { return answers; } }
        #endregion

        #region placement
        /// <summary>True while a seat reads its own offers from a session.</summary>
        public bool Playing { get { return playing != null; } }

        /// <summary>Hand over an offer the caller already has, and place its affordances.</summary>
        /// <param name="offered">The offer.</param>
        public void Offered(ActionOffer offered)
        {
            if (offered == null) { throw new ArgumentNullException("offered"); }
            // Handed offers and a seated session exclude each other: this throws for a seated
            // board and marks the board as handed.
            HandsTheOffersOver();
            offer = offered;
            question = null;
            redirecting = null;
            PlayPlacement.Distribute(this, offered);
            Announce();
        }

        /// <summary>Hand over a question the caller already has, and place its affordances.</summary>
        /// <param name="offered">The question.</param>
        public void Questioned(QuestionOffer offered)
        {
            if (offered == null) { throw new ArgumentNullException("offered"); }
            HandsTheOffersOver();
            question = offered;
            PlayPlacement.Distribute(this, offered);
            Announce();
        }

        /// <summary>Take the handed affordances down.</summary>
        public void Settled()
        {
            HandsTheOffersOver();
            offer = null;
            question = null;
            redirecting = null;
            PlayPlacement.Clear(this);
            Announce();
        }

        /// <summary>Whether the options are narrowed.</summary>
        public bool Narrowed { get { return narrowedTo != null; } }

        /// <summary>Narrow the options to those still reachable, and place what is there again.</summary>
        /// <param name="actions">The actions still reachable.</param>
        /// <param name="answers">The answers still reachable.</param>
        /// <param name="placing">The board slot those arrive at, or nothing.</param>
        public void Narrow(IEnumerable<OfferedAction> actions, IEnumerable<OfferedAnswer> answers, int? placing = null)
        {
            // The place is stored before the early return, so a narrowing to the same options at a
            // new slot still takes effect for Lands.
            narrowedPlace = placing;
            List<object> reachable = new List<object>();
            if (actions != null) { foreach (OfferedAction action in actions) { reachable.Add(action); } }
            if (answers != null) { foreach (OfferedAnswer answer in answers) { reachable.Add(answer); } }
            // Options are compared by reference and in order, so an equal narrowing places nothing
            // again.
            if (narrowedTo != null && Same(narrowedTo, reachable)) { return; }
            narrowedTo = reachable;
            Redistributed();
        }

        /// <summary>Open every option again.</summary>
        public void Widen()
        {
            if (narrowedTo == null) { return; }
            narrowedTo = null;
            narrowedPlace = null;
            Redistributed();
        }

        /// <summary>Whether a card would land on a zone under the narrowing: army and trap zones only where the question answers there, or at the narrowed slot.</summary>
        /// <param name="zone">The zone asked about.</param>
        public bool Lands(CardZone zone)
        {
            if (narrowedTo == null || zone == null) { return true; }
            ZoneKind kind = zone.Address.Kind;
            if (kind != ZoneKind.Army && kind != ZoneKind.TrapZone) { return true; }
            // While the question asks for an army or trap slot, only zones that carry an answer
            // can be landed on; the narrowed slot then plays no part.
            if (question != null && (question.Question.Asks is Asking.ArmySlot || question.Question.Asks is Asking.TrapZone))
            { return zone.Answers.Count > 0; }
            // With no narrowed slot, every army and trap zone is allowed.
            return !narrowedPlace.HasValue || zone.Address.Slot == narrowedPlace.Value;
        }

        /// <summary>True while nothing is narrowed or any of the question's options is admitted.</summary>
        /// <param name="asking">The question.</param>
        internal bool AdmitsAny(QuestionOffer asking)
        {
            if (narrowedTo == null) { return true; }
            foreach (OfferedAnswer option in asking.Options) { if (Admits(option)) { return true; } }
            return false;
        }

        /// <summary>
        /// Entries are compared by reference: an equal option from another offer is not admitted.
        /// </summary>
        internal bool Admits(object entry) { if (narrowedTo == null) { return true; } foreach (object kept in narrowedTo) { if (kept == entry) { return true; } } return false; }

        /// <summary>The card an action names, or nothing.</summary>
        /// <param name="action">The action, or nothing.</param>
        public CardEntity CardNamedBy(DuelAction action)
        {
            CardInstanceId? named = action == null ? (CardInstanceId?)null : PlayPlacement.Names(action);
            return named.HasValue ? EntityFor(named.Value) : null;
        }

        /// <summary>The card an option names, or nothing.</summary>
        /// <param name="option">The option.</param>
        public CardEntity CardNamedBy(OfferedOption option)
        {
            OfferedOption.NamedCard name = option as OfferedOption.NamedCard;
            return name == null ? null : EntityFor(name.Card);
        }

        private void Redistributed()
        {
            if (question != null) { PlayPlacement.Distribute(this, question); Announce(); }
            else if (offer != null) { PlayPlacement.Distribute(this, offer); Announce(); }
        }

        private static bool Same(List<object> standing, List<object> asked)
        {
            if (standing.Count != asked.Count) { return false; }
            for (int at = 0; at < standing.Count; at++) { if (standing[at] != asked[at]) { return false; } }
            return true;
        }

        /// <summary>Take on a seat's read of its duel, and carry on from where the read stood when nothing has changed.</summary>
        /// <param name="session">The session the seat is at.</param>
        /// <param name="reader">The seat the read is for.</param>
        /// <param name="printed">The printings the card set uses.</param>
        public void Refresh(IDuelSession session, PlayerId reader, CardCatalogue printed)
        {
            if (session == null) { throw new ArgumentNullException("session"); }
            if (printed == null) { throw new ArgumentNullException("printed"); }
            if (handed) { throw new InvalidOperationException(
                "this presenter has been handed an offer, so somebody else is holding the duel and reading it. "
                + "One board reads its own offers or is handed them, and not both: two readers of one duel would each publish an offer the other had not seen"); }
            // The board carries on from the last read only when the session, the catalogue
            // instance, the bound viewer and the seat all match; otherwise it reads regardless.
            bool carryOn = playing == session && ReferenceEquals(catalogue, printed) && bound && viewer == reader;
            playing = session;
            seat = reader;
            Read(printed, !carryOn);
        }

        /// <summary>Read the duel again when it has moved on; a no-op otherwise.</summary>
        public void Refresh()
        {
            RequireADuel();
            // Redrawing nothing when the duel has not moved keeps a per-frame Refresh cheap.
            Read(catalogue, false);
        }

        /// <summary>Take one of the offered actions and apply what the session returns.</summary>
        /// <param name="action">One of the actions of the standing offer.</param>
        public void Take(OfferedAction action)
        {
            if (action == null) { throw new ArgumentNullException("action"); }
            RequireADuel();
            if (offer == null)
            { throw new InvalidOperationException("this presenter has read no offer, so there is no action of one to take"); }
            if (question != null)
            { throw new InvalidOperationException(
                "this presenter is part-way through an action and the duel is waiting on the decision it asked for. "
                + "Answer that question or drop the walk with Cancel"); }
            // Actions are matched by reference, so only an action from this very offer may be
            // taken.
            if (!Holds(action))
            { throw new ArgumentException(
                "an action is taken on the offer that minted it. This one came from another offer, so the ordinal it carries "
                + "indexes a list the engine is not about to recompute", "action"); }
            redirecting = null;
            // The redirecting effect of an earlier walk is dropped, since a fresh action starts a
            // new walk.
            Put(action.Choose());
        }

        /// <summary>Answer the open question with one of its options.</summary>
        /// <param name="answer">One of the question's options.</param>
        public void Answer(OfferedAnswer answer)
        {
            if (answer == null) { throw new ArgumentNullException("answer"); }
            RequireADuel();
            if (question == null)
            { throw new InvalidOperationException("no question is open on this presenter, so there is nothing for an answer to answer"); }
            // A redirecting answer records its effect before submitting, so the effect is still
            // named if the reply opens another question.
            Answering(answer);
            Put(question.Answer(answer));
        }

        /// <summary>Answer the open question with several picks at once.</summary>
        /// <param name="picks">The picks.</param>
        public void AnswerAll(IReadOnlyList<OfferedAnswer> picks)
        {
            if (picks == null) { throw new ArgumentNullException("picks"); }
            RequireADuel();
            if (question == null)
            { throw new InvalidOperationException("no question is open on this presenter, so there is nothing to answer"); }
            Put(question.AnswerAll(picks));
        }

        /// <summary>Drop the walk part-way through and read the duel again.</summary>
        public void Cancel()
        {
            RequireADuel();
            if (question == null)
            { throw new InvalidOperationException("this presenter is part-way through nothing, so there is no walk to drop"); }
            question = null;
            redirecting = null;
            verdict = null;
            // A dropped walk re-reads the duel regardless, so the standing offer is placed again
            // even when nothing moved.
            Read(catalogue, true);
        }

        /// <summary>One player's side of the table.</summary>
        public DuelSide Side(PlayerId player)
        {
            foreach (DuelSide side in sides) { if (side.Player == player) { return side; } }
            throw new InvalidOperationException(
                "this presenter has been shown no view, so neither duelist has a side on it yet");
        }
        #endregion

        #region reading
        /// <summary>
        /// Draw the duel as one seat of a session is handed it.
        /// </summary>
        /// <param name="session">The session.</param>
        /// <param name="reader">The seat the view is for.</param>
        /// <param name="printed">The printings the card set uses.</param>
        public void ShowFrom(IDuelSession session, PlayerId reader, CardCatalogue printed)
        {
            if (session == null) { throw new ArgumentNullException("session"); }
            Show(session.View(reader), session.Revealed(reader), printed);
        }

        /// <summary>Draw a player's view.</summary>
        public void Show(PlayerView view, ControllerReveal reveal, CardCatalogue printed)
        { Show(view, reveal, printed, null); }

        /// <summary>Draw a player's view, with what the engine handed alongside it.</summary>
        /// <param name="view">The view to show this presenter's player.</param>
        /// <param name="reveal">The cards revealed to the viewer, or none.</param>
        /// <param name="printed">The printings the card set uses.</param>
        /// <param name="since">What the engine handed alongside this view; nothing for a view without events behind it.</param>
        public void Show(PlayerView view, ControllerReveal reveal, CardCatalogue printed, IReadOnlyList<EventView> since)
        {
            // Since and history are kept before the view is checked, so a null view still leaves
            // its events remembered before the exception.
            sinceDrawn = since;
            Remember(since);
            if (view == null) { throw new ArgumentNullException("view"); }
            if (printed == null) { throw new ArgumentNullException("printed"); }

            ShownDuel showing = ShownDuel.Of(view);
            Bind(showing);
            EnsureGroups();
            EnsureSides();
            // The reveal is checked after Bind, so the viewer it is compared with is the one this
            // presenter is bound to, also on the first view.
            if (reveal != null && reveal.Controller != viewer)
            {
                throw new InvalidOperationException(
                    "this presenter owns " + viewer + "'s board and was handed a reveal made for "
                    + reveal.Controller + ", which is cards that viewer alone may see");
            }

            Draw(showing, ViewZones.Fill(view, reveal), reveal, printed);
        }

        /// <summary>Draw a spectator's view.</summary>
        /// <param name="view">What one seat may see of the duel it is watching.</param>
        /// <param name="printed">The printings the card set uses.</param>
        public void Show(SpectatorView view, CardCatalogue printed)
        {
            sinceDrawn = null;
            if (view == null) { throw new ArgumentNullException("view"); }
            if (printed == null) { throw new ArgumentNullException("printed"); }

            ShownDuel showing = ShownDuel.Of(view);
            Bind(showing);
            EnsureGroups();
            EnsureSides();
            Draw(showing, ViewZones.Fill(view), null, printed);
        }

        /// <summary>
        /// Draw one reviewed duel's omniscient view and remember what the
        /// engine handed alongside it.
        /// </summary>
        /// <param name="view">The omniscient view.</param>
        /// <param name="printed">The printings the card set uses.</param>
        /// <param name="since">What the engine handed alongside this view, or nothing.</param>
        public void Show(OmniscientView view, CardCatalogue printed, IReadOnlyList<EventView> since)
        {
            if (view == null) { throw new ArgumentNullException("view"); }
            if (printed == null) { throw new ArgumentNullException("printed"); }

            ShownDuel showing = ShownDuel.Of(view);
            Bind(showing);
            sinceDrawn = since;
            Remember(since);
            EnsureGroups();
            EnsureSides();
            Draw(showing, ViewZones.Fill(view), null, printed);
        }

        /// <summary>Redraw a reviewed duel at one stop, from a view and the history up to it.</summary>
        /// <param name="view">The omniscient view at the stop.</param>
        /// <param name="printed">The printings the card set uses.</param>
        /// <param name="history">The events up to that stop, which replace the history.</param>
        /// <remarks>
        /// Cards leaving the board are destroyed rather than handed to the
        /// departures consumer while a seek draws.
        /// </remarks>
        public void Seek(OmniscientView view, CardCatalogue printed, IReadOnlyList<EventView> history)
        {
            if (view == null) { throw new ArgumentNullException("view"); }
            if (printed == null) { throw new ArgumentNullException("printed"); }
            if (history == null) { throw new ArgumentNullException("history"); }

            ShownDuel showing = ShownDuel.Of(view);
            Bind(showing);
            sinceDrawn = null;
            // A seek replaces the history, rather than adding to it, so stepping back in a replay
            // shows only the events up to the stop.
            this.history.Clear();
            this.history.AddRange(history);
            seeks++;
            EnsureGroups();
            EnsureSides();
            // The consumer is taken off for the draw and put back in finally, so a seek destroys
            // its leaving cards even if Draw throws, and later draws hand them on again.
            ICardsLeaving taker = departures;
            departures = null;
            try
            {
                Draw(showing, ViewZones.Fill(view), null, printed);
            }
            finally
            {
                departures = taker;
            }
        }

        private bool Opened(ZoneAddress at)
        {
            // On a replay the opponent's zones are opened, except traps and reserve, whose
            // concealed cards are turned up one by one instead.
            return sight == BoardSight.Replay && Across(at.Owner)
                && at.Kind != ZoneKind.TrapZone && at.Kind != ZoneKind.Reserve;
        }

        private bool TurnedBack(CardZoneGroup group)
        {
            // An opponent's hand on a replay is turned back only when its group faces away from
            // the board.
            return group != null && group.Kind == ZoneKind.Hand && sight == BoardSight.Replay
                && Across(group.Owner) && Vector3.Dot(group.transform.forward, transform.forward) < 0f;
        }

        /// <summary>
        /// Order matters here: every zone is filled and closed before any entity or zone is
        /// retired, so a card that moved keeps its entity; the turned-up set and the raised card
        /// are settled before layout; and the offer is cleared only after the new view is stored,
        /// so placement never reads the old view.
        /// </summary>
        private void Draw(ShownDuel showing, List<ZoneContents> zones,
            ControllerReveal reveal, CardCatalogue printed)
        {
            Index(printed);
            // The claims, standing addresses and retiring list are scratch for this one draw, and
            // they must start empty or a card from the last view would count as drawn twice.
            claims.Clear();
            standing.Clear();
            retiring.Clear();
            foreach (ZoneContents zone in zones)
            {
                CardZone shown = ZoneAt(zone.Address);
                standing.Add(zone.Address);
                shown.Begin();
                foreach (PlacedCard card in zone.Cards)
                {
                    shown.Place(card.Card == null
                        ? Blank(shown)
                        : Known(card.Card, card.Spent, zone.Address));
                }
                // End hands back the entities the zone no longer holds in the retiring list, and
                // the count lets it keep blanks for cards the view only counts.
                shown.End(zone.Count, retiring);
            }
            // Entities go before zones, so a card whose zone vanished is still handed to the
            // departures consumer rather than destroyed with its parent.
            RetireEntities();
            RetireZones();
            // Settle which cards are turned up before the first layout.
            ReadTurnedUp(showing.Spectated);
            // A raised card that is no longer in a reserve, or was retired, must not stay on top
            // of its row.
            if (!Raisable(uppermost)) { uppermost = null; }
            LayOutGroups();
            StandCards(showing.Battle);
            // The new view is stored only once the layout has read the old one, so a Draw that
            // throws part-way leaves the previous view current.
            shown = showing;
            ReadReveal(reveal);
            // A new view ends the standing offer and question.
            offer = null;
            question = null;
            PlayPlacement.Clear(this);
            drawings++;
        }
        #endregion

        #region lookup
        /// <summary>The entity standing for a card instance, or nothing.</summary>
        public CardEntity EntityFor(CardInstanceId id)
        {
            CardEntity found;
            return entities.TryGetValue(id, out found) ? found : null;
        }

        /// <summary>The zone at an address, if this presenter holds one.</summary>
        public CardZone Zone(ZoneAddress address)
        {
            CardZone found;
            return byAddress.TryGetValue(address, out found) ? found : null;
        }

        /// <summary>The section a zone collects into, or nothing.</summary>
        public CardZoneGroup Group(PlayerId? owner, ZoneKind kind)
        {
            foreach (CardZoneGroup group in groups)
            { if (group.Owner == owner && group.Kind == kind) { return group; } }
            return null;
        }

        /// <summary>The view last drawn; an exception when none has been.</summary>
        private ShownDuel Shown
        {
            get
            {
                if (shown == null)
                { throw new InvalidOperationException("this presenter has been shown no view, so there is nothing to read off it"); }
                return shown;
            }
        }
        #endregion

        #region structure
        /// <summary>
        /// The first view fixes the viewer and the kind of sight for the life of the presenter;
        /// every later view must match both.
        /// </summary>
        private void Bind(ShownDuel showing)
        {
            if (!bound)
            {
                viewer = showing.Seat;
                sight = showing.Sight;
                bound = true;
                return;
            }
            if (viewer != showing.Seat)
            {
                throw new InvalidOperationException(
                    "this presenter owns " + viewer + "'s board and was shown " + showing.Seat
                    + "'s view. Own and opponent are answered against the viewer, so a presenter "
                    + "that changed viewers would re-parent every card on the board to the other "
                    + "side; a second viewer is a second presenter");
            }
            if (sight != showing.Sight)
            {
                throw new InvalidOperationException(
                    "this presenter owns " + viewer + "'s " + Board(sight) + " board and was shown "
                    + "their " + Board(showing.Sight) + " view. They are different boards for the "
                    + "same seat: each names or counts that seat's hand, Nexus deck, traps and "
                    + "Reserve its own way, so a presenter that took both would show or hide a "
                    + "seat's own cards according to which view arrived last. A second kind of "
                    + "view is a second presenter");
            }
        }

        private static string Board(BoardSight kind)
        {
            switch (kind)
            {
                case BoardSight.Spectator: return "spectator";
                case BoardSight.Replay: return "replay";
                default: return "player";
            }
        }

        private void EnsureGroups()
        {
            // Groups are built once, from the first bound viewer, since Bind refuses any later
            // viewer change that would invalidate them.
            if (groups.Count > 0) { return; }
            AdoptTheScenesGroups();
            foreach (ZoneKind kind in GroupedKinds)
            {
                // A shared kind gets one group with no owner; every other kind gets one per
                // player.
                if (Shared(kind)) { GroupFor(null, kind); continue; }
                GroupFor(viewer, kind);
                GroupFor(ViewZones.Opponent(viewer), kind);
            }
        }

        /// <summary>Take the zone groups the scene authored, when there are any; the groups still missing are built afterwards.</summary>
        /// <remarks>
        /// Two authored groups of one kind on one side are refused, as is a
        /// group that could never be given a place.
        /// </remarks>
        private void AdoptTheScenesGroups()
        {
            List<CardZoneGroup> adopted = new List<CardZoneGroup>();
            foreach (CardZoneGroup authored in GetComponentsInChildren<CardZoneGroup>(true))
            {
                RefuseAnUnplaceableGroup(authored);
                foreach (CardZoneGroup earlier in adopted)
                {
                    if (earlier.Kind == authored.Kind && earlier.Side == authored.Side)
                    { throw new InvalidOperationException(
                        "two zone groups under this board both collect the " + authored.Side + " side's "
                        + authored.Kind + " zones: " + Named(earlier) + " and " + Named(authored) + ". "
                        + "Which of them the presenter filled would decide where half of that kind's cards "
                        + "stood, so a board with two of one group is a scene to fix rather than a choice this layer makes"); }
                }
                adopted.Add(authored);
            }
            // Adopted only once every one of them passes.
            foreach (CardZoneGroup group in adopted) { group.Collect(OwnerOf(group.Side), group.Kind, group.Side); groups.Add(group); }
        }

        /// <summary>Refuse an authored group of a kind this board never groups, or on a side its kind cannot stand on.</summary>
        private static void RefuseAnUnplaceableGroup(CardZoneGroup authored)
        {
            if (!Grouped(authored.Kind))
            { throw new InvalidOperationException(
                "the zone group " + Named(authored) + " collects " + authored.Kind + " zones, which this board "
                + "gathers into no group and gives no place on the table. The kinds it does gather are "
                + TheGroupedKinds() + ", which is every kind of a duel except " + ZoneKind.Revealed + ": "
                + "that one holds cards the engine has shown this viewer out of somewhere the view names no "
                + "place for (ruling R127), so there is nowhere for a group of them to stand and nothing for "
                + "a scene to place"); }
            if (Shared(authored.Kind))
            {
                if (authored.Side != TableSide.Neither)
                { throw new InvalidOperationException(
                    "the zone group " + Named(authored) + " collects " + authored.Kind + " zones and is "
                    + "authored on the " + authored.Side + " side of the table. The " + authored.Kind
                    + " belongs to no player — both seats see the one card the same way up, and a side would "
                    + "mirror it for one of them — so its side is " + TableSide.Neither); }
                return;
            }
            if (authored.Side == TableSide.Neither)
            { throw new InvalidOperationException(
                "the zone group " + Named(authored) + " collects " + authored.Kind + " zones and is authored "
                + "on neither side of the table. Each player has a " + authored.Kind + " and a group holds "
                + "one player's, so a group of that kind on no side names no zones at all"); }
        }

        /// <summary>Whose zones a group on a side of the table collects.</summary>
        private PlayerId? OwnerOf(TableSide side)
        {
            switch (side)
            {
                case TableSide.Near: return viewer;
                case TableSide.Far: return ViewZones.Opponent(viewer);
                default: return null;
            }
        }

        private static string Named(Component component)
        {
            string path = component.name;
            for (Transform at = component.transform.parent; at != null; at = at.parent)
            { path = at.name + "/" + path; }
            return path;
        }

        private static string TheGroupedKinds()
        {
            System.Text.StringBuilder kinds = new System.Text.StringBuilder();
            foreach (ZoneKind kind in GroupedKinds)
            {
                if (kinds.Length > 0) { kinds.Append(", "); }
                kinds.Append(kind);
            }
            return kinds.ToString();
        }

        private void EnsureSides()
        {
            // Sides are made once, viewer first, which Boards and Side rely on.
            if (sides.Count > 0) { return; }
            MakeSide(viewer);
            MakeSide(ViewZones.Opponent(viewer));
        }

        private void MakeSide(PlayerId whose)
        {
            GameObject sideObject = new GameObject(whose + " side");
            sideObject.transform.SetParent(transform, false);
            DuelSide side = sideObject.AddComponent<DuelSide>();
            side.Stand(whose);
            sides.Add(side);
        }
        #endregion

        #region engine
        // Read the duel from the session unless it stands where it stood at
        // the last read, then place the offer.
        private void Read(CardCatalogue printed, bool regardless)
        {
            // The cheap ToAct call decides whether the expensive view, reveal and offer reads are
            // needed at all; a standing offer with an equal Acting means nothing has moved.
            Acting now = playing.ToAct();
            // With no offer yet, the board reads even when the duel has not moved, so a first read
            // or a cleared offer always gets an offer.
            if (!regardless && offer != null && now.Equals(stood)) { return; }
            stood = now;
            // The events are recounted before Show, so the view drawn carries the events that led
            // to it in Since, and Show adds them to the history.
            Recounted(now.Revision);
            Show(playing.View(seat), playing.Revealed(seat), printed, sinceDrawn);
            offer = playing.Actions(seat);
            question = null;
            redirecting = null;
            PlayPlacement.Distribute(this, offer);
            Announce();
        }

        /// <summary>Hear what the session recorded past the revision already heard.</summary>
        private void Recounted(int revision)
        {
            if (revision == heard) { sinceDrawn = null; return; }
            // The recount is asked from the revision already heard, so events are never added to
            // the history twice; heard moves on even when the recount has an unexpected type.
            Recount.Since recount = playing.EventsSince(heard, seat) as Recount.Since;
            heard = revision;
            sinceDrawn = recount == null ? null : recount.Events;
            // An empty recount leaves Recent as it was, so the read-out keeps the last events that
            // actually happened.
            if (recount != null && recount.Events.Count > 0)
            {
                recent = recount.Events;
            }
        }

        // One submission, read off what came back: a question to open, an
        // acceptance to read the duel again after, a refusal to show, or an
        // illegal submission.
        private void Put(Submission submission)
        {
            // The verdict of the previous submission is cleared first, so an accepted submission
            // shows no stale refusal.
            verdict = null;
            Submitted reply = playing.Submit(submission);

            Submitted.Asks asking = reply as Submitted.Asks;
            if (asking != null)
            {
                question = asking.Question;
                PlayPlacement.Distribute(this, question);
                Announce();
                return;
            }

            if (reply is Submitted.Accepted)
            {
                question = null;
                Read(catalogue, true);
                return;
            }

            Submitted.Refused refused = reply as Submitted.Refused;
            // A refused attack keeps the question open: drop the kept cards
            // and place the question again.
            if (refused != null && refused.Rule == ProtocolRule.AttackCardInvalid)
            {
                verdict = PlayVerdict.OfRefusal(refused.Rule, refused.Detail);
                // The kept cards are dropped so the cards turned up for the refused attack go back
                // into their zones.
                kept.Clear();
                TurnUp();
                PlayPlacement.Distribute(this, question);
                Announce();
                return;
            }
            if (refused != null)
            {
                verdict = PlayVerdict.OfRefusal(refused.Rule, refused.Detail);
                question = null;
                Read(catalogue, true);
                return;
            }

            // What is left is the malformed submission.
            Submitted.Illegal malformed = reply as Submitted.Illegal;
            // Anything other than the four replies is thrown, not ignored, so a new reply kind
            // cannot silently leave the board in a half-walked state.
            if (malformed == null)
            {
                throw new InvalidOperationException(
                    "the session answered " + reply + ", which is none of the four things submitting can come to");
            }
            verdict = PlayVerdict.OfIllegal(malformed.Rule, malformed.Detail);
            question = null;
            // An illegal submission keeps the old offer and places it again without reading the
            // duel, since nothing was applied.
            PlayPlacement.Distribute(this, offer);
            Announce();
        }

        private bool Holds(OfferedAction action)
        {
            foreach (OfferedAction offered in offer.Actions)
            { if (ReferenceEquals(offered, action)) { return true; } }
            return false;
        }

        private void HandsTheOffersOver()
        {
            if (playing != null)
            { throw new InvalidOperationException(
                "this presenter is seated at a session and reads its own offers, so it is not one an offer is handed to. "
                + "Refresh is how a seated board moves"); }
            handed = true;
        }

        private void RefuseAHandedSubmission()
        {
            if (!handed) { return; }
            throw new InvalidOperationException(
                "this presenter was handed its offer and holds no duel, so it can submit nothing. A click on one of "
                + "its entries is reported through DuelScreen.Chosen, DuelScreen.Answered and DuelScreen.Cancelled, "
                + "and whoever handed the offer in plays it");
        }

        private void RequireADuel()
        {
            RefuseAHandedSubmission();
            if (playing == null)
            { throw new InvalidOperationException(
                "this presenter is at no duel: the first refresh is the one that names the session, the seat and the card set, "
                + "and the play surface is answered against those"); }
        }

        private void Announce()
        {
            LetTheWalkGo();
            Action changed = Changed;
            if (changed != null) { changed(); }
        }
        #endregion

        #region descriptions
        // Index the printings of a card set, once per card set.
        private void Index(CardCatalogue printed)
        {
            if (ReferenceEquals(catalogue, printed)) { return; }
            printings.Clear();
            foreach (CatalogueEntry entry in printed.Printings) { printings[entry.Id] = entry; }
            catalogue = printed;
        }

        // A card the view shows by id, with what the view knows of it, and the
        // equipment attached to it as its children.
        private CardEntity Known(CardView card, bool? spent, ZoneAddress at)
        {
            Claim earlier;
            // A card named twice in one view throws, because one entity cannot be parented to two
            // zones; equipment claims go through the same check.
            if (claims.TryGetValue(card.Id, out earlier))
            { throw new InvalidOperationException(
                "the card " + card.Id + " stands in " + earlier.At + " and in " + at + " in one view, "
                + "so it cannot sit on one entity. A card is in exactly one zone, and a view that names it "
                + "twice is one this layer cannot show"); }

            CardEntity entity;
            // An instance keeps its entity across views, so animations and selection follow the
            // card; it gets a fresh one only when it moves into Revealed from elsewhere.
            if (!entities.TryGetValue(card.Id, out entity) || PutAway(entity, at))
            { entity = NewEntity("card " + card.Id, 6); }
            entity.Show(card, PrintingOf(card, at), spent);
            entity.StandsOn(at.Owner);
            entity.StandsIn(at.Kind);
            entity.Opens(Opened(at));
            entity.Model.Repaint();
            claims.Add(card.Id, new Claim(entity, at));
            List<CardEntity> attached = entity.Attached;
            // The attached list is rebuilt from the view each time, so equipment that came off is
            // not kept on its carrier.
            attached.Clear();
            for (int place = 0; place < card.AttachedEquipment.Count; place++)
            {
                // Equipment stands in its carrier's zone address, and its spent state is unknown
                // to the view, so it gets nothing.
                CardEntity worn = Known(card.AttachedEquipment[place], null, at);
                attached.Add(worn);
                worn.transform.SetParent(entity.transform, false);
                // The sibling index follows the view's order, which the equipment stack layout
                // then reads.
                worn.transform.SetSiblingIndex(place);
            }
            return entity;
        }

        // A card the view shows only as a count: a zone's reserved blank if it
        // has one, a fresh entity if not.
        private CardEntity Blank(CardZone zone)
        {
            // A zone's reserved blank is reused before a new one is made, so a counted hand does
            // not rebuild its blanks every draw.
            CardEntity reserved = zone.TakeBlank();
            CardEntity entity = reserved != null ? reserved : NewEntity("blank", 6);
            entity.StandsBlankIn(zone.Address.Kind);
            entity.StandsOn(zone.Address.Owner);
            entity.Opens(false);
            entity.Model.Repaint();
            return entity;
        }

        // The printing of a card the view names; a card without effective
        // values or with a printing the catalogue lacks is refused.
        private CatalogueEntry PrintingOf(CardView card, ZoneAddress at)
        {
            if (card.Effective == null)
            {
                throw new InvalidOperationException(
                    "the card " + card.Id + " in " + at + " carries no effective values. This engine fills "
                    + "them for every card whose instance exists, so a view without them came from a producer "
                    + "that is not it, and showing a blank here would hide that behind the representation of a "
                    + "card the viewer may not identify");
            }
            CatalogueEntry printed;
            if (!printings.TryGetValue(card.DefinitionId, out printed))
            {
                throw new InvalidOperationException(
                    "the card " + card.Id + " in " + at + " is printed as " + card.DefinitionId
                    + ", which this catalogue does not carry. A printing the catalogue lacks is a card set "
                    + "that does not match the duel, and not a card to draw blank");
            }
            return printed;
        }

        // A card moving into Revealed from elsewhere is given a new entity.
        private static bool PutAway(CardEntity entity, ZoneAddress at)
        {
            // StandingIn is nullable, and an entity that stood nowhere is reused.
            ZoneKind? was = entity.StandingIn;
            return at.Kind == ZoneKind.Revealed && was.HasValue && was.Value != ZoneKind.Revealed;
        }

        // Every entity the view has not drawn again leaves the board: handed to
        // the departures consumer when it takes it, destroyed otherwise.
        private void RetireEntities()
        {
            foreach (KeyValuePair<CardInstanceId, CardEntity> recorded in entities)
            {
                Claim drawn;
                // An entity is retired when its id was not drawn again, or when the id was drawn
                // on a new entity, as PutAway causes for a card entering Revealed.
                if (!claims.TryGetValue(recorded.Key, out drawn) || drawn.Entity != recorded.Value)
                { retiring.Add(recorded.Value); }
            }
            // The map is rebuilt from the claims, so after a draw it holds exactly the entities of
            // this view.
            entities.Clear();
            foreach (KeyValuePair<CardInstanceId, Claim> standing in claims)
            { entities.Add(standing.Key, standing.Value.Entity); }
            foreach (CardEntity left in retiring)
            {
                // A Unity object destroyed elsewhere compares equal to null, and is skipped rather
                // than destroyed again.
                if (left == null) { continue; }
                // The departures consumer may refuse a card; a refused card is destroyed like one
                // with no consumer.
                if (departures == null || !departures.Take(left)) { Retire(left.gameObject); }
            }
            retiring.Clear();
        }

        // A zone nothing of the view is standing in is destroyed and forgotten.
        private void RetireZones()
        {
            emptied.Clear();
            foreach (CardZone drawn in ordered)
            { if (!standing.Contains(drawn.Address)) { emptied.Add(drawn); } }
            // The empty zones are collected first and removed afterwards, since the ordered list
            // cannot change while it is walked.
            foreach (CardZone gone in emptied)
            {
                byAddress.Remove(gone.Address);
                ordered.Remove(gone);
                CardZoneGroup group = Group(gone.Address.Owner, gone.Address.Kind);
                // The zone also leaves its group, or the group's layout would keep a place for a
                // destroyed zone.
                if (group != null) { group.Members.Remove(gone); }
                Retire(gone.gameObject);
            }
            emptied.Clear();
        }

        // Lay every group out by its kind, mirrored for the opponent.
        private void LayOutGroups()
        {
            foreach (CardZoneGroup group in groups)
            {
                bool mirrored = Across(group.Owner);
                switch (group.Kind)
                {
                    case ZoneKind.Hand:
                        fan.LayOut(group.Zones, mirrored, TurnedBack(group));
                        break;
                    case ZoneKind.Reserve:
                        reserveRow.LayOut(group.Zones, cardWidth, cardThickness, mirrored, turnedUp, uppermost);
                        break;
                    case ZoneKind.Army:
                        armyRow.LayOut(group.Zones, CreatureSlotWidth, mirrored, null);
                        break;
                    case ZoneKind.Legend:
                        legendRow.LayOut(group.Zones, CreatureSlotWidth, mirrored, null);
                        break;
                    case ZoneKind.TrapZone:
                        trapRow.LayOut(group.Zones, cardWidth, mirrored, turnedUp);
                        break;
                    case ZoneKind.Arena:
                        arenaRow.LayOut(group.Zones, cardWidth, mirrored, null);
                        break;
                }
            }
        }

        /// <summary>Where a place of a grouped kind stands within its group.</summary>
        /// <remarks>
        /// Decks, discards and exiles stand on their group's origin.
        /// </remarks>
        internal Pose PlaceOf(ZoneKind kind, int place, int places,
            bool showsItsFace, bool mirrored)
        {
            switch (kind)
            {
                case ZoneKind.Hand: return fan.PlaceOf(place, places, mirrored, false);
                case ZoneKind.Reserve:
                    return reserveRow.PlaceOf(place, places, cardWidth, cardThickness, showsItsFace, mirrored);
                case ZoneKind.Army: return armyRow.PlaceOf(place, places, CreatureSlotWidth, showsItsFace, mirrored);
                case ZoneKind.Legend: return legendRow.PlaceOf(place, places, CreatureSlotWidth, showsItsFace, mirrored);
                case ZoneKind.TrapZone: return trapRow.PlaceOf(place, places, cardWidth, showsItsFace, mirrored);
                case ZoneKind.Arena: return arenaRow.PlaceOf(place, places, cardWidth, showsItsFace, mirrored);
                case ZoneKind.Discard:
                case ZoneKind.Exile:
                case ZoneKind.MainDeck:
                case ZoneKind.NexusDeck:
                    return OnTheGroupsOrigin;
                default:
                    throw new InvalidOperationException(
                        "this board was asked where a group of " + kind + " puts its places, and it gathers no group "
                        + "of that kind. Every grouped kind is either laid out by one of this presenter's six layouts or "
                        + "is a group of one place on its own origin");
            }
        }

        /// <summary>Where a place in an owner's hand stands.</summary>
        internal Pose HandPlaceOf(PlayerId? owner, int place, int places)
        {
            return fan.PlaceOf(place, places, Across(owner), TurnedBack(Group(owner, ZoneKind.Hand)));
        }

        /// <summary>The world frame a reserve or trap zone rests in within its row; any other zone's own frame.</summary>
        internal Matrix4x4 RestingFrame(CardZone zone)
        {
            Transform resting = zone.transform;
            ZoneKind kind = zone.Address.Kind;
            CardZoneGroup group = kind == ZoneKind.Reserve || kind == ZoneKind.TrapZone ? Group(zone.Address.Owner, kind) : null;
            int place = -1;
            if (group != null)
            {
                IReadOnlyList<CardZone> members = group.Zones;
                for (int at = 0; at < members.Count && place < 0; at++)
                { if (members[at] == zone) { place = at; } }
            }
            // A zone outside a reserve or trap group, or one without a parent, answers its own
            // world frame.
            if (place < 0 || resting.parent == null) { return resting.localToWorldMatrix; }
            bool mirrored = Across(zone.Address.Owner);
            int places = group.Zones.Count;
            // The frame is the row's pose for this place, not the zone's current transform, so a
            // card lifted out of a moving row knows where it will rest.
            Pose pose = kind == ZoneKind.Reserve
                ? reserveRow.PlaceOf(place, places, cardWidth, cardThickness, ReserveRow.ShowsItsFace(zone, kept), mirrored)
                : trapRow.PlaceOf(place, places, cardWidth, SlotRow.ShowsItsFace(zone, null), mirrored);
            // Its parent's world matrix times the place's pose, keeping the zone's own local
            // scale.
            return resting.parent.localToWorldMatrix * Matrix4x4.TRS(pose.position, pose.rotation, resting.localScale);
        }

        private static Pose OnTheGroupsOrigin { get { return Pose.identity; } }

        private bool Across(PlayerId? owner)
        {
            return owner.HasValue && owner.Value != viewer;
        }

        // Stand every card in its zone, and lay its equipment out on it.
        private void StandCards(BattleView battle)
        {
            foreach (CardZone zone in ordered)
            {
                StandIn(zone, battle);
                foreach (CardEntity card in zone.Cards)
                {
                    // Equipment is laid out on its carrier and then given full scale and opacity,
                    // as it sits inside the carrier's transform.
                    equipmentStack.LayOut(card.AttachedEquipment, cardWidth, cardHeight);
                    foreach (CardEntity worn in card.AttachedEquipment)
                    { worn.transform.localScale = Vector3.one; worn.Model.Fade(1f); }
                }
            }
        }

        private void StandIn(CardZone zone, BattleView battle)
        {
            ZoneAddress address = zone.Address;
            // A deck is stacked; every other zone stands each card by its stance.
            if (Stacked(address.Kind)) { DeckStack.LayOut(zone.Cards, cardThickness); }
            else
            {
                foreach (CardEntity card in zone.Cards)
                {
                    stance.LayOut(card, cardHeight, Fighting(battle, card));
                    if (card.Highlight != null) { card.Highlight.Lifted(card.transform.localPosition); }
                }
            }
            // Discards, exiles and Revealed are not drawn: scaled to nothing
            // and faded out.
            address = zone.Address;
            bool undrawn = Undrawn(address.Kind);
            Vector3 scale = undrawn ? Vector3.zero : Vector3.one;
            float opacity = undrawn ? 0f : 1f;
            foreach (CardEntity card in zone.Cards)
            {
                card.transform.localScale = scale;
                card.Model.Fade(opacity);
            }
        }

        internal static bool Stacked(ZoneKind kind)
        { return kind == ZoneKind.MainDeck || kind == ZoneKind.NexusDeck; }

        internal static bool Undrawn(ZoneKind kind)
        { return kind == ZoneKind.Discard || kind == ZoneKind.Exile || kind == ZoneKind.Revealed; }

        // Army and legend slots are sized for a card on its widest side.
        private float CreatureSlotWidth { get { return Mathf.Max(cardWidth, cardHeight); } }

        // True while this card is the attacker or the blocker of the battle.
        private static bool Fighting(BattleView battle, CardEntity standing)
        {
            // Blanks carry no id, so they never fight; Id.Value is read only for known cards.
            if (battle == null || standing.IsBlank) { return false; }

            CardInstanceId id = standing.Id.Value;
            return battle.Attacker == id || battle.Blocker == id;
        }

        private void ReadReveal(ControllerReveal reveal)
        {
            revealed.Clear();
            if (reveal == null) { return; }
            foreach (CardView card in reveal.Cards)
            {
                CardEntity entity = EntityFor(card.Id);
                // Each revealed card must already have an entity from this draw, which is why the
                // reveal is read after the entities are kept.
                if (entity == null)
                {
                    throw new InvalidOperationException(
                        "the reveal names the card " + card.Id + ", which this board has no entity for. "
                        + "Every revealed card stands either somewhere the view names or in the viewer's own "
                        + "revealed zone, so an entity is always there to point at");
                }
                revealed.Add(entity);
            }
        }

        // The zone at an address, made under its group when it has none yet.
        private CardZone ZoneAt(ZoneAddress address)
        {
            CardZone known;
            if (byAddress.TryGetValue(address, out known)) { return known; }

            Transform keeper = transform;
            CardZoneGroup group = null;
            // Revealed zones are the one kind in no group, and are kept under the presenter
            // itself.
            if (Grouped(address.Kind))
            {
                group = GroupFor(address.Owner, address.Kind);
                keeper = group.transform;
            }

            GameObject zoneObject = new GameObject(address.ToString());
            zoneObject.transform.SetParent(keeper, false);
            CardZone zone = zoneObject.AddComponent<CardZone>();
            zone.StandAt(address);
            byAddress.Add(address, zone);
            ordered.Add(zone);
            // A zone is inserted by slot, so its group's layout reads places in slot order
            // whatever order zones were made in.
            if (group != null) { Insert(group.Members, zone); }
            return zone;
        }

        private CardZoneGroup GroupFor(PlayerId? owner, ZoneKind kind)
        {
            CardZoneGroup existing = Group(owner, kind);
            if (existing != null) { return existing; }

            GameObject groupObject = new GameObject(Called(owner, kind));
            groupObject.transform.SetParent(transform, false);
            // A group is placed at its layout's height, mirrored for the opponent.
            groupObject.transform.localPosition = new Vector3(0f, HeightOf(owner, kind), 0f);
            existing = groupObject.AddComponent<CardZoneGroup>();
            existing.Collect(owner, kind, SideOf(owner, kind));
            groups.Add(existing);
            return existing;
        }

        private static string Called(PlayerId? owner, ZoneKind kind)
        {
            return owner.HasValue ? owner.Value + " " + kind : kind.ToString();
        }

        /// <summary>The side of the table a group stands on: neither for a shared kind, far for the opponent's.</summary>
        private TableSide SideOf(PlayerId? owner, ZoneKind kind)
        {
            if (Shared(kind)) { return TableSide.Neither; }
            return Across(owner) ? TableSide.Far : TableSide.Near;
        }

        // The height a group stands at on the board, mirrored for the
        // opponent so their row sits across the table.
        private float HeightOf(PlayerId? owner, ZoneKind kind)
        {
            float height;
            switch (kind)
            {
                case ZoneKind.Hand: height = fan.HeightOffset; break;
                case ZoneKind.Reserve: height = reserveRow.HeightOffset; break;
                case ZoneKind.Army: height = armyRow.HeightOffset; break;
                case ZoneKind.Legend: height = legendRow.HeightOffset; break;
                case ZoneKind.TrapZone: height = trapRow.HeightOffset; break;
                case ZoneKind.Arena: height = arenaRow.HeightOffset; break;
                case ZoneKind.Discard:
                case ZoneKind.Exile:
                case ZoneKind.MainDeck:
                case ZoneKind.NexusDeck: height = 0f; break;
                default:
                    throw new InvalidOperationException(
                        "a group of " + kind + " was made and there is no height for that kind. "
                        + "Every grouped kind either takes the height its layout states or is one of the four "
                        + "this board stands on its own origin");
            }
            // Worked example: an army row at -3 stands at -3 for the viewer and +3 for the
            // opponent; shared groups stand at their own height, since their owner is null.
            return Across(owner) ? -height : height;
        }

        private static void Insert(List<CardZone> members, CardZone zone)
        {
            // Members stay in slot order.
            int at = 0;
            // A zone with an equal slot goes after those already there, and the transform order
            // follows the list.
            while (at < members.Count && members[at].Address.Slot < zone.Address.Slot) { at++; }
            members.Insert(at, zone);
            zone.transform.SetSiblingIndex(at);
        }

        private static bool Grouped(ZoneKind kind)
        {
            foreach (ZoneKind grouped in GroupedKinds) { if (grouped == kind) { return true; } }
            return false;
        }

        private static bool Shared(ZoneKind kind)
        {
            return kind == ZoneKind.Arena;
        }
        #endregion

        #region site wiring
        /// <summary>
        /// A card model showing one printing on its own, outside any duel.
        /// </summary>
        public CardModel Showcase(CatalogueEntry printing)
        {
            if (printing == null) { throw new ArgumentNullException("printing"); }
            // A showcase card is put on layer 0, apart from layer 6 for cards in a duel.
            CardEntity name = NewEntity(printing.Metadata.Serial, 0);
            name.Showcase(printing);
            return name.Model;
        }

        /// <summary>
        /// One card's parts, built onto one empty: the entity, a box collider,
        /// the highlight, the read-out and the model.
        /// </summary>
        private CardEntity NewEntity(string called, int layer = 6)
        {
            GameObject container = new GameObject(called) { layer = layer };
            CardEntity entity = container.AddComponent<CardEntity>();
            // The faces are read from this presenter before the parts are built, which all draw
            // from it.
            entity.ReadFacesFrom(this);
            container.AddComponent<BoxCollider>();
            CardHighlight highlight = container.AddComponent<CardHighlight>();
            highlight.Draws(entity, this);
            entity.LitBy(highlight);
            CardReadout readout = container.AddComponent<CardReadout>();
            readout.Draws(entity, this);
            entity.ReadOutBy(readout);
            CardModel model = container.AddComponent<CardModel>();
            model.Draws(entity, this);
            entity.DrawnAs(model);
            return entity;
        }
        #endregion

        #region utility
        /// <summary>A colour from a hex string; an exception when ColorUtility cannot read it.</summary>
        internal static Color Hex(string hex)
        {
            Color colour;
            if (!ColorUtility.TryParseHtmlString(hex, out colour))
            {
                throw new ArgumentException(hex + " is not a colour ColorUtility can read, "
                    + "so this layer has no default to give a card", "hex");
            }
            return colour;
        }

        /// <summary>Destroy at play time, DestroyImmediate in the editor.</summary>
        internal static void Retire(UnityEngine.Object what)
        {
            // Destroy takes effect at frame end in play; the editor has no frame loop, so
            // DestroyImmediate is used there.
            if (Application.isPlaying) { Destroy(what); }
            else { DestroyImmediate(what); }
        }
        #endregion

        // The affordance lists PlayPlacement fills.
        internal List<PlayAffordance> PlayEntries { get { return plays; } }

        internal List<AnswerAffordance> AnswerEntries { get { return answers; } }
    }
}
