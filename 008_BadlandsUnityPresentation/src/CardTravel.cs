/*
 * Animates cards on a duel board by comparing the board's layout with the one seen the previous
 * frame. In each LateUpdate, Advance checks the presenter's counters. A new grouping runs Begin,
 * which walks every zone into arrived and finds each card's previous pose in was, which Remember
 * filled at the end of the last Advance. A card new this frame instead gets a vacated place chosen
 * from the parsed event log. Begin gives each card a Travel made of Legs, then retimes those
 * travels through a chain of passes (clash, departures, draw order, hand spacing, recycling,
 * burials, equipment, shuffles). Step then moves each Travel a frame along and plays its cues,
 * while cards handed over through Take travel in leaving until they are retired; Remember has to
 * snapshot last, after the frame's placing, so the next comparison starts from what was on screen.
 */
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Carries cards along the lines they travel between the places they rest.
    /// 
    /// <c>DuelPresenter</c> groups the cards. When a group's contents change, every card that
    /// changed place is carried from where it stood to where it now rests along a route of
    /// legs, with the <c>CardDraw</c>, <c>CardSlide</c>, <c>CardFlip</c>, <c>PlayCreature</c>,
    /// <c>CardToReserve</c> and <c>CardToDiscard</c> cues <c>DuelSounds</c> keeps. Where a card
    /// came from is read off the previous frame, and off the duel's log where the frame cannot say.
    /// </summary>
    [AddComponentMenu("Badlands/Card Travel")]
    [DefaultExecutionOrder(AfterTheDuelUi)]
    public sealed class CardTravel : MonoBehaviour, ICardsLeaving
    {
        /// <summary>Later than <c>DuelSounds</c> and every board, so the pass puts nothing back.</summary>
        internal const int AfterTheDuelUi = 100;

        /// <summary>
        /// The board whose zones are walked and whose counters drive Advance; while it is null,
        /// Advance drops all state every frame.
        /// </summary>
        [SerializeField]
        private DuelPresenter presenter;
        /// <summary>
        /// Base seconds for a leg that takes the route's time; TravelSeconds scales it by both
        /// preference factors before any travel uses it.
        /// </summary>
        [SerializeField]
        private float travelSeconds = DefaultTravelSeconds;
        /// <summary>
        /// Time budget for dealing one player's opening hand; DealInto splits it into beats, capped
        /// at TravelSeconds per beat.
        /// </summary>
        [SerializeField]
        private float openingDealSeconds = DefaultOpeningDealSeconds;
        /// <summary>
        /// Share of a card's height used both by Lift for the height of a route and by Riffle for
        /// how far a split card rises.
        /// </summary>
        [SerializeField]
        private float riseFraction = DefaultRiseFraction;

        /// <summary>
        /// Effective seconds per leg: with the 0.2 base, a travel scale of 0.5 and a replay scale
        /// of 1, a leg takes 0.1 seconds. It is read fresh on each call, so travels built at
        /// different moments can carry different Seconds.
        /// </summary>
        public float TravelSeconds
        {
            get { return travelSeconds * DuelPreferences.CardTravelScale * DuelPreferences.ReplayTravelScale; }
        }

        /// <summary>
        /// Scaled like TravelSeconds, so a faster preference also shortens the opening deal.
        /// </summary>
        public float OpeningDealSeconds
        {
            get { return openingDealSeconds * DuelPreferences.CardTravelScale * DuelPreferences.ReplayTravelScale; }
        }

        /// <summary>
        /// Left unscaled because it is a proportion of card height, not a time.
        /// </summary>
        public float RiseFraction
        {
            get { return riseFraction; }
        }

        private const float DefaultTravelSeconds = 0.2f;
        private const float DefaultOpeningDealSeconds = 1f;
        /// <summary>
        /// TurnNumber on which Sequence deals the drawn cards as an opening hand instead of drawing
        /// them one at a time.
        /// </summary>
        private const int OpeningRound = 0;
        private const float DefaultRiseFraction = 0.25f;
        /// <summary>
        /// Tolerance for distances, angles and step times, so rounding does not add a leg, drop a
        /// leg or split one landing into two steps.
        /// </summary>
        private const float Instant = 0.0001f;
        /// <summary>
        /// Carried treats a leg as finished once its progress is within this of 1, so the card is
        /// not kept a frame short of the leg's end.
        /// </summary>
        private const float LegsEnd = 1e-05f;
        private const float HalfTurn = 180f;
        /// <summary>
        /// Still legs a card shown on its way holds face up before it turns on, giving the viewer
        /// time to read it.
        /// </summary>
        private const int ShowingLegs = 2;
        /// <summary>
        /// Sideways split of a riffled card, in card widths, scaled by the size of the card it
        /// splits from.
        /// </summary>
        private const float ShuffleSpread = 0.55f;
        /// <summary>
        /// Out-and-back passes per riffle; Sequence also waits Riffles * 2 legs for cards drawn
        /// after a shuffle.
        /// </summary>
        private const int Riffles = 2;
        /// <summary>
        /// How far beside a pile, in card widths, a card goes before it tucks under the pile or is
        /// put back on its top.
        /// </summary>
        private const float BuryAside = 1.15f;
        /// <summary>
        /// Share of Lift added above the room made when a pile is lifted for cards going under it.
        /// </summary>
        private const float BuryLiftShare = 0.35f;
        /// <summary>
        /// Wind-up plus lunge is also the delay Clash adds to other cards that began moving, so
        /// they wait for the blow.
        /// </summary>
        private const float WindUpSeconds = 0.12f;
        private const float LungeSeconds = 0.1f;
        private const float ImpactSeconds = 0.08f;
        /// <summary>
        /// Reaches are shares of the striking card's height: the pull-back before a lunge, the
        /// lunge of a card with no standing foe, and the knock-back of a card that did not strike.
        /// </summary>
        private const float WindUpReach = 0.08f;
        private const float UnblockedReach = 0.5f;
        private const float KnockBackReach = 0.12f;
        /// <summary>
        /// Scale of a card at the end of its lunge; the impact leg after it returns to normal size.
        /// </summary>
        private const float ImpactSwell = 1.08f;

        /// <summary>
        /// Number of legs of the last Route that a glimpse is worn for, counted up to and including
        /// the leg that turns the card face down again; 0 when that route has no such leg. Callers
        /// read it straight after calling Route.
        /// </summary>
        private int wornFor;
        /// <summary>
        /// Attacker and blocker of the battle seen at the previous Begin; Clash compares them with
        /// the current battle to tell that a fight has just ended.
        /// </summary>
        private CardInstanceId? fightingAttacker;
        private CardInstanceId? fightingBlocker;
        /// <summary>
        /// Seconds until the travels other than draws and banks have landed, set by Sequence when a
        /// draw follows a shuffle; Shuffle starts the riffle at this time.
        /// </summary>
        private float shuffleFrom;
        /// <summary>
        /// The log list parsed last; HearTheLog compares by reference and parses again only when
        /// the presenter hands out a different list.
        /// </summary>
        private IReadOnlyList<EventView> readFrom;
        /// <summary>
        /// Last seen values of the presenter's counters: drawn gates Begin, released gates
        /// CarryBack, restood gates Turn and sought gates Forget.
        /// </summary>
        private int drawn;
        private int released;
        private int restood;
        private int sought;

        /// <summary>
        /// The previous frame's walk in zone order, holding each card's on-screen pose after that
        /// frame's step, including poses in mid-flight.
        /// </summary>
        private readonly List<Standing> remembered = new List<Standing>();
        /// <summary>
        /// The remembered walk keyed by entity: where each card stood last frame.
        /// </summary>
        private readonly Dictionary<EntityId, Standing> was = new Dictionary<EntityId, Standing>();
        /// <summary>
        /// This Begin's walk: where each card rests after the presenter regrouped.
        /// </summary>
        private readonly List<Standing> arrived = new List<Standing>();
        /// <summary>
        /// Ids in arrived; Prune drops travels for ids outside it, and WhereItStood skips
        /// remembered cards that still stand.
        /// </summary>
        private readonly HashSet<EntityId> standing = new HashSet<EntityId>();
        /// <summary>
        /// Running travels of cards in zones, stepped each frame; removing an entry stops this
        /// component from moving the card.
        /// </summary>
        private readonly Dictionary<EntityId, Travel> travels = new Dictionary<EntityId, Travel>();
        /// <summary>
        /// Travels of equipment pieces, kept apart from travels so Prune can drop them by the hung
        /// set instead of the standing set.
        /// </summary>
        private readonly Dictionary<EntityId, Travel> equipping = new Dictionary<EntityId, Travel>();
        /// <summary>
        /// Last frame's pose of each equipment piece, filled by Remember; hungUnder records which
        /// bearer wore it.
        /// </summary>
        private readonly Dictionary<EntityId, Standing> hungAt = new Dictionary<EntityId, Standing>();
        /// <summary>
        /// Pieces seen on a bearer during this Begin; entries in equipping outside this set are
        /// pruned.
        /// </summary>
        private readonly HashSet<EntityId> hung = new HashSet<EntityId>();
        private readonly Dictionary<EntityId, EntityId> hungUnder = new Dictionary<EntityId, EntityId>();
        /// <summary>
        /// Faces of named cards handed to Take, so a blank that now stands for one of them can show
        /// its face while it travels; cleared at the end of Begin.
        /// </summary>
        private readonly Dictionary<EntityId, CardFace> lostFaces = new Dictionary<EntityId, CardFace>();
        /// <summary>
        /// Hand blanks raised to show a card used from the hand while the swap is awaited; Hold
        /// keeps them raised and showing the face each frame.
        /// </summary>
        private readonly Dictionary<EntityId, Holding> holding = new Dictionary<EntityId, Holding>();
        /// <summary>
        /// Cards routed by HoldUntilTheSwap or Swap before Begin's main loop; the loop,
        /// TheLastBlankOf and MakeRoom skip them so that route is not replaced.
        /// </summary>
        private readonly HashSet<EntityId> routedFirst = new HashSet<EntityId>();
        /// <summary>
        /// Cards the log pushed as pending effects triggered from the hand, with revealed ones
        /// first; filled by HearTheLog.
        /// </summary>
        private readonly List<CardInstanceId> shownForTheHand = new List<CardInstanceId>();

        /// <summary>
        /// Places given up since last frame, as snapshots taken from remembered or hungAt.
        /// inherited, taken and gaveUp hold indexes into this list, so entries are only appended
        /// until Inherit clears the whole list.
        /// </summary>
        private readonly List<Standing> vacated = new List<Standing>();
        private readonly List<Standing> newcomers = new List<Standing>();
        /// <summary>
        /// Maps a newcomer's id to the index in vacated it is taken to have come from.
        /// </summary>
        private readonly Dictionary<EntityId, int> inherited = new Dictionary<EntityId, int>();
        private readonly List<Standing> unmatched = new List<Standing>();
        private readonly List<PlayerId?> sides = new List<PlayerId?>();
        private readonly List<Standing> theirsAlone = new List<Standing>();
        /// <summary>
        /// Cards routed into a hand from another group during this Begin, in walk order; Sequence
        /// spaces out when they start.
        /// </summary>
        private readonly List<EntityId> beingDrawn = new List<EntityId>();
        /// <summary>
        /// Cards routed into a reserve from another group; Sequence starts them after the draws.
        /// </summary>
        private readonly List<EntityId> banked = new List<EntityId>();
        /// <summary>
        /// Cards given a new travel in Begin's loop; Clash delays these so they wait for the blow.
        /// </summary>
        private readonly List<EntityId> startedNow = new List<EntityId>();
        private readonly List<Standing> hand = new List<Standing>();
        private readonly List<EntityId> dealing = new List<EntityId>();
        /// <summary>
        /// For each drawn card, in draw order, when its last leg starts and how long that leg
        /// takes; StepTheHand fills it for one hand.
        /// </summary>
        private readonly List<HandStep> steps = new List<HandStep>();
        /// <summary>
        /// Hand blanks that carry a card onto a pile and come back as the drawn card, keyed by
        /// blank.
        /// </summary>
        private readonly Dictionary<EntityId, Recycled> recycling = new Dictionary<EntityId, Recycled>();
        private readonly List<PlayerId?> handsDealt = new List<PlayerId?>();
        /// <summary>
        /// Card moves parsed from the log, in order; spent holds the indexes already matched, so
        /// one move accounts for one card.
        /// </summary>
        private readonly List<Move> told = new List<Move>();
        private readonly HashSet<int> spent = new HashSet<int>();
        /// <summary>
        /// Cards the log revealed that were not also pushed from the hand.
        /// </summary>
        private readonly List<CardInstanceId> shownToBoth = new List<CardInstanceId>();
        /// <summary>
        /// Piles the log shuffled; shuffledFirst holds those a later move in the same log left
        /// after the shuffle.
        /// </summary>
        private readonly List<Spot> shuffled = new List<Spot>();
        private readonly List<Spot> shuffledFirst = new List<Spot>();
        /// <summary>
        /// Drawn cards whose pile was shuffled before they left it, with that pile's zone.
        /// </summary>
        private readonly Dictionary<EntityId, ZoneAddress> drawnAfterTheShuffle = new Dictionary<EntityId, ZoneAddress>();
        private readonly HashSet<EntityId> notWaitedFor = new HashSet<EntityId>();
        /// <summary>
        /// Drawn cards that left a stacked zone, with the zone, so Bury can lift them together with
        /// the pile.
        /// </summary>
        private readonly Dictionary<EntityId, ZoneAddress> drawnOff = new Dictionary<EntityId, ZoneAddress>();
        /// <summary>
        /// For each pile, how many cards go under it and when the last one is tucked in; stackings
        /// does the same for cards laid on top.
        /// </summary>
        private readonly List<Burial> burials = new List<Burial>();
        private readonly List<Burial> stackings = new List<Burial>();
        private readonly List<Standing> pileOf = new List<Standing>();
        /// <summary>
        /// For each main deck, how many revealed cards the log reordered after that deck was
        /// shuffled.
        /// </summary>
        private readonly List<Burial> pickedOut = new List<Burial>();
        /// <summary>
        /// Maps a newcomer's id to the index in told of the move that placed it; Glimpses reads it.
        /// </summary>
        private readonly Dictionary<EntityId, int> tookMove = new Dictionary<EntityId, int>();
        /// <summary>
        /// Hand blanks that show a revealed face while travelling, and the revealed cards whose
        /// face went to them.
        /// </summary>
        private readonly Dictionary<EntityId, CardFace> glimpses = new Dictionary<EntityId, CardFace>();
        private readonly HashSet<EntityId> glimpsed = new HashSet<EntityId>();
        private readonly List<Standing> pile = new List<Standing>();
        /// <summary>
        /// Cards currently prioritised or glimpsing; Undress takes these off the cards that did not
        /// turn or glimpse this frame.
        /// </summary>
        private readonly Dictionary<EntityId, CardEntity> dressed = new Dictionary<EntityId, CardEntity>();
        private readonly HashSet<EntityId> turningNow = new HashSet<EntityId>();
        private readonly HashSet<EntityId> glimpsingNow = new HashSet<EntityId>();
        /// <summary>
        /// Newcomers placed by a log move; Settle does not count their claims.
        /// </summary>
        private readonly HashSet<EntityId> fromTheLog = new HashSet<EntityId>();
        /// <summary>
        /// Indexes of vacated places already given to a card.
        /// </summary>
        private readonly HashSet<int> taken = new HashSet<int>();
        /// <summary>
        /// Cards handed over by Take and waiting for Depart; leaving holds those already on their
        /// way to a pile, which are retired when they land.
        /// </summary>
        private readonly List<Leaving> claimed = new List<Leaving>();
        private readonly List<Travel> leaving = new List<Travel>();
        private readonly List<int> gaveUp = new List<int>();
        /// <summary>
        /// Per-zone counts of blanks now (kept) and last frame (counted), used by Vacancies.
        /// </summary>
        private readonly Dictionary<ZoneAddress, int> kept = new Dictionary<ZoneAddress, int>();
        private readonly Dictionary<ZoneAddress, int> counted = new Dictionary<ZoneAddress, int>();
        /// <summary>
        /// Zones the newcomers arrived in.
        /// </summary>
        private readonly HashSet<ZoneAddress> theirs = new HashSet<ZoneAddress>();
        /// <summary>
        /// For each vacated index, how many guesses not taken from the log chose it.
        /// </summary>
        private readonly Dictionary<int, int> claims = new Dictionary<int, int>();
        /// <summary>
        /// Scratch list of ids shared by Recycle, Settle, Prune, Step and Undress; each of them
        /// clears it before and after use.
        /// </summary>
        private readonly List<EntityId> dropped = new List<EntityId>();
        /// <summary>
        /// Scratch legs shared by Route, Strike, LaidOn, GatherAndTurn, Riffle,
        /// OutOfThePileOntoItsTop, PutBackFirst, MakeRoom, LandAndMakeRoom and Keep. Route clears
        /// it, so a route under construction has to be copied out before Route is called.
        /// </summary>
        private readonly List<Leg> route = new List<Leg>();
        /// <summary>
        /// Cues waiting to play, each with its seconds left; Due counts them down.
        /// </summary>
        private readonly List<KeyValuePair<SoundCue, float>> soon = new List<KeyValuePair<SoundCue, float>>();
        private readonly List<Standing> restanding = new List<Standing>();
        /// <summary>
        /// Reserve cards turning over toward the viewer; they wait until the ones going away are
        /// done.
        /// </summary>
        private readonly HashSet<EntityId> rising = new HashSet<EntityId>();

        /// <summary>
        /// Switches to another board. The old board is unhooked only if its departures still go to
        /// this component. The new one is hooked only while this component is enabled; otherwise
        /// OnEnable hooks it. Forget then drops everything tied to the old board and syncs the
        /// counters.
        /// </summary>
        public void Read(DuelPresenter board)
        {
            if (presenter != null && presenter.HandsDeparturesTo(this))
            {
                presenter.HandDeparturesTo(null);
            }

            presenter = board;
            if (presenter != null && isActiveAndEnabled)
            {
                presenter.HandDeparturesTo(this);
            }
            Forget();
        }

        /// <summary>
        /// Moves the animations on by one frame. Counter changes on the presenter decide the work:
        /// a new grouping rebuilds travels in Begin, a change of resting shape alone runs Turn, a
        /// release runs CarryBack, and a seek drops everything. After that, travels step, leaving
        /// cards step, held blanks are placed, and Remember snapshots the frame.
        /// </summary>
        public void Advance(float seconds)
        {
            if (presenter == null)
            {
                Forget();
                return;
            }

            // Read before Forget can run, so the values synced below are this frame's.
            int drawings = presenter.Drawings;
            int restandings = presenter.Restandings;
            // After a seek, the previous frame is no basis for comparison: everything is forgotten
            // and the counters are synced, so neither Begin nor Turn starts a travel this frame.
            if (presenter.Seeks != sought)
            {
                Forget();
                drawn = drawings;
                restood = restandings;
            }

            // A frame that changed both has them both: the regrouping covers the turning.
            if (drawings != drawn)
            {
                Begin();
                drawn = drawings;
                restood = restandings;
            }
            else if (restandings != restood)
            {
                Turn();
                restood = restandings;
            }

            // A card let go is carried from where the hand put it rather than snapping.
            int releases = presenter.Releases;
            if (releases != released)
            {
                CarryBack();

                released = releases;
            }

            // The card under the mouse loses its travel each frame, so Step does not place it
            // while it is held.
            CardEntity held = presenter.Held;
            if (held != null)
            {
                travels.Remove(held.GetEntityId());
            }

            // Step runs before Hold, so a held blank is placed by its own travel until that travel
            // ends, and by Hold after that.
            Step(seconds);

            Leave(seconds);

            Hold();

            // After everything that could have pointed a card at its turning and its glimpse.
            Undress();
            Remember();
        }

        /// <summary>
        /// Runs late in the frame because of DefaultExecutionOrder, after the boards have laid
        /// cards out, so the poses Begin reads are the new resting ones.
        /// </summary>
        private void LateUpdate()
        {
            Advance(Time.deltaTime);
        }

        private void OnEnable()
        {
            if (presenter != null)
            {
                presenter.HandDeparturesTo(this);
            }
        }

        /// <summary>
        /// Cards still on their way to a pile are retired at once instead of finishing, and
        /// glimpses and priorities are taken off.
        /// </summary>
        private void OnDisable()
        {
            if (presenter != null && presenter.HandsDeparturesTo(this))
            {
                presenter.HandDeparturesTo(null);
            }
            Abandon();
            Undress();
        }

        /// <summary>
        /// Rebuilds travels after the board regrouped. HoldUntilTheSwap runs first and marks the
        /// blanks it routes, so the loop skips them. Inherit and Recycle set the starting places
        /// the loop reads, and Glimpses needs tookMove from Inherit. The passes after the loop
        /// retime what the loop started: StepTheHands, PutBackFirst and Bury read the delays
        /// Sequence set, and Equip and Shuffle read the time still left on earlier travels.
        /// </summary>
        private void Begin()
        {
            Walk(arrived);
            standing.Clear();
            foreach (Standing card in arrived)
            {
                standing.Add(card.Id);
            }

            // Per-regroup sets are cleared here, while travels and equipping persist, so running
            // routes can be kept or extended.
            routedFirst.Clear();
            startedNow.Clear();
            burials.Clear();
            stackings.Clear();

            HoldUntilTheSwap();
            Inherit();
            Recycle();
            Glimpses();

            beingDrawn.Clear();
            banked.Clear();
            drawnAfterTheShuffle.Clear();
            drawnOff.Clear();

            // The card still under the mouse keeps whatever it was given.
            CardEntity held = presenter.Held;

            foreach (Standing arrival in arrived)
            {
                Standing card = arrival;
                // Skipped: the held card, blanks already routed by a swap, and blanks held up
                // showing a used card.
                if (card.Entity == held || routedFirst.Contains(card.Id) || holding.ContainsKey(card.Id))
                {
                    continue;
                }

                // A revealed card whose face is now shown on a drawn blank does not travel itself;
                // its travel is dropped.
                if (glimpsed.Contains(card.Id))
                {
                    travels.Remove(card.Id);

                    continue;
                }

                Standing was;
                Recycled recycled;
                bool resuming = recycling.TryGetValue(card.Id, out recycled);
                Travel running;
                bool alreadyRunning = travels.TryGetValue(card.Id, out running);

                // Where the card starts: for a recycled blank, the top of the pile it passes
                // through; otherwise last frame's pose, either in a zone or as equipment;
                // otherwise the vacated place Inherit gave it. A card with none of these gets no
                // travel.
                if (resuming)
                {
                    was = recycled.Top;
                }
                else if (!this.was.TryGetValue(card.Id, out was) &&
                    !hungAt.TryGetValue(card.Id, out was))
                {
                    int incoming;
                    if (!inherited.TryGetValue(card.Id, out incoming))
                    {
                        travels.Remove(card.Id);

                        continue;
                    }

                    was = vacated[incoming];
                }
                else if (was.Zone.Kind == ZoneKind.Revealed && card.Zone.Kind != ZoneKind.Revealed && was.Shown <= 0f)
                {
                    // Out of a hidden reveal: the log says where the card was found.
                    was = WhereItWasFound(was, card);
                    // If the log names no pile, the last card of the owner's hand that shrank is
                    // tried; with neither, the card gets no travel.
                    if (was.Zone.Kind == ZoneKind.Revealed && !OutOfTheirHand(was, out was))
                    {
                        travels.Remove(card.Id);

                        continue;
                    }
                }

                // A card leaving a pile for another zone leaves from the pile's top.
                was = OffTheTopOfThePile(was, card);

                // Nothing is done if the running travel already ends at the new pose, or, with no
                // travel running, if the card already rests there. A recycled blank is routed in
                // any case, since it goes out to the pile and back.
                if (!resuming && (alreadyRunning ? running.Rests(card) : was.Rests(card)))
                {
                    continue;
                }

                // A card the log showed on its way, or whose face was lost as it left, shows
                // that face while it travels.
                CardFace remembered;
                bool inTheOpen = glimpses.TryGetValue(card.Id, out remembered);
                // readNow: the card is a blank now, but the card it stood for last frame had its
                // face handed to Take.
                bool readNow = !inTheOpen && card.Blank && !was.Blank && lostFaces.TryGetValue(was.Id, out remembered);
                // shown makes Route turn the card face up and hold it; wearing makes Route turn it
                // down again and set wornFor; a card already in the air skips the rise.
                Leg[] legs = Route(was, card, inTheOpen || ShownOnTheWay(was, card),
                    inTheOpen || readNow, alreadyRunning && Aloft(running), false);

                Travel travelling = Travel.Along(card.Entity, was, legs, TravelSeconds);
                if (inTheOpen || readNow)
                {
                    travelling.Glimpse = remembered;
                    // The face stays on for the legs up to and including the turn-down leg Route
                    // added.
                    travelling.GlimpseLegs = wornFor;
                }

                Heard(ref travelling, was, card);

                travels[card.Id] = travelling;
                startedNow.Add(card.Id);

                // Cards moving within one group arrived, they were not drawn.
                if (!OneGroup(card.Zone, was.Zone))
                {
                    if (card.Zone.Kind == ZoneKind.Hand)
                    {
                        beingDrawn.Add(card.Id);

                        // Bury needs the pile a drawn card left, so it can lift that card together
                        // with the pile.
                        if (DuelPresenter.Stacked(was.Zone.Kind))
                        {
                            drawnOff[card.Id] = was.Zone;
                        }

                        // A card drawn off a pile the log shuffled first is drawn off the reordered pile.
                        if (!resuming && ShuffledFirst(was.Zone))
                        {
                            drawnAfterTheShuffle[card.Id] = was.Zone;
                        }
                    }
                    else if (card.Zone.Kind == ZoneKind.Reserve)
                    {
                        banked.Add(card.Id);
                    }
                }
            }

            HoldWhatIsUsedFromTheHand();
            Clash();
            Depart();
            Sequence();
            StepTheHands();
            PutBackFirst();
            Bury();
            Equip();
            Shuffle();
            OutOfThePileOntoItsTop();
            Prune();

            // Faces handed over this frame are used only by this regroup.
            lostFaces.Clear();
        }

        /// <summary>
        /// Once a fight is over, throws the attacker and the blocker at each other: the one that
        /// struck lunges, the one that did not is knocked back.
        /// </summary>
        private void Clash()
        {
            BattleView battle = presenter.HasView ? presenter.Battle : null;
            CardInstanceId? attacker = fightingAttacker;
            CardInstanceId? blocker = fightingBlocker;
            // The current battle is stored before any early return, so the next Begin compares
            // against it whatever happens below.
            fightingAttacker = battle == null ? (CardInstanceId?)null : battle.Attacker;
            fightingBlocker = battle == null ? null : battle.Blocker;
            // Shown only when a fight was under way and has now ended or changed attacker.
            if (attacker == null || (battle != null && battle.Attacker == attacker.Value))
            {
                return;
            }

            bool attackerStruck, blockerStruck;
            Blows(attacker.Value, blocker, out attackerStruck, out blockerStruck);

            // A fight in which no blow was struck is not shown.
            if (!attackerStruck && !blockerStruck)
            {
                return;
            }

            // pace scales the strike legs the same way TravelSeconds scales other legs.
            float pace = DuelPreferences.CardTravelScale * DuelPreferences.ReplayTravelScale;

            Standing card;
            Standing foe = default(Standing);
            bool facing = WasStanding(attacker.Value, out card);
            // A blocker counts only if it stood in a zone last frame; without one the attacker is
            // treated as unblocked.
            bool charges = blocker.HasValue && WasStanding(blocker.Value, out foe);

            // An unblocked attacker always strikes.
            attackerStruck |= !charges;

            if (facing)
            {
                Strike(card, foe, charges, attackerStruck, blockerStruck, pace);
            }

            if (charges)
            {
                // Called twice with the roles swapped: facing is whether the other card stood, and
                // met is whether the other card struck.
                Strike(foe, card, facing, blockerStruck, attackerStruck, pace);
            }

            // Everything else that began moving this frame waits for the blow.
            float back = (WindUpSeconds + LungeSeconds) * pace;
            // With pace 1 the delay is 0.12 + 0.1 = 0.22 seconds; the fighters are skipped because
            // their strike legs already come first.
            foreach (EntityId running in startedNow)
            {
                if (facing && running == card.Id)
                {
                    continue;
                }

                if (charges && running == foe.Id)
                {
                    continue;
                }

                Travel travelling;
                if (travels.TryGetValue(running, out travelling))
                {
                    travelling.Elapsed -= back;
                    travels[running] = travelling;
                }
            }
        }

        /// <summary>
        /// Whether the combat damage the log reports was struck by the attacker and by the blocker.
        /// </summary>
        private void Blows(CardInstanceId attacker, CardInstanceId? blocker, out bool attackerStruck, out bool blockerStruck)
        {
            attackerStruck = false;
            blockerStruck = false;

            IReadOnlyList<EventView> since = presenter.Since;
            if (since == null)
            {
                return;
            }

            // A battle damage event, whether marked on a card or on a player's hit points, whose
            // source is the attacker or the blocker marks that card as having struck.
            foreach (EventView fact in since)
            {
                EventView.Disclosed one = fact as EventView.Disclosed;
                CardInstanceId? struck = null;

                DisclosedEvent.DamageMarked marked = one == null
                    ? null : one.Event as DisclosedEvent.DamageMarked;
                if (marked != null && marked.DamageType == DamageType.Battle)
                {
                    struck = marked.Source;
                }

                DisclosedEvent.PlayerHpChanged hp = one == null
                    ? null : one.Event as DisclosedEvent.PlayerHpChanged;
                if (hp != null && hp.DamageType == DamageType.Battle)
                {
                    struck = hp.Source;
                }

                if (struck.HasValue)
                {
                    attackerStruck |= struck.Value == attacker;
                    blockerStruck |= blocker.HasValue && struck.Value == blocker.Value;
                }
            }
        }

        /// <summary>Where a card was standing last frame, which is where a strike comes from.</summary>
        private bool WasStanding(CardInstanceId card, out Standing stood)
        {
            CardEntity entity = presenter.EntityFor(card);
            stood = default(Standing);
            return entity != null && was.TryGetValue(entity.GetEntityId(), out stood);
        }

        /// <summary>
        /// One card's strike on another: a wind-up, a lunge and an impact when it struck, a
        /// knock-back when it did not, ahead of whatever route the card was already travelling.
        /// </summary>
        private void Strike(Standing card, Standing foe, bool facing, bool struck, bool met, float pace)
        {
            // Toward the foe, up to the gap between them, halved when both strike.
            float height = presenter.CardHeight * card.Size.y;
            Vector3 direction;
            float thrust;
            // Example of thrust: the foe is 1 unit straight ahead along the card's height and the
            // card is 0.3 tall, so reach is 0.15 and thrust is 1 - 0.3 = 0.7, or 0.35 when the foe
            // struck too, so the two meet halfway. The card's own half extent is doubled to stand
            // for the foe's as well.
            if (facing)
            {
                Vector3 offset = foe.Position - card.Position;
                direction = offset.normalized;
                Vector3 toFoe = Quaternion.Inverse(card.Rotation) * direction;
                float reach = Mathf.Abs(toFoe.x) * presenter.CardWidth * card.Size.x / 2f
                    + Mathf.Abs(toFoe.y) * height / 2f;
                thrust = Mathf.Max(0f, offset.magnitude - 2f * reach) / (met ? 2f : 1f);
            }
            else
            {
                // With no standing foe, the card lunges along its own up axis by half its height.
                direction = card.Rotation * Vector3.up;
                thrust = height * UnblockedReach;
            }

            // The route it was travelling is still owed to it, so the strike goes in front of it.
            Travel running;
            // A default Travel has null Legs, which is how the lines below tell that no travel was
            // running.
            Leg[] route = travels.TryGetValue(card.Id, out running)
                ? running.Legs
                : new[] { new Leg(card.Position, card.Rotation, card.Size, card.Shown) };

            this.route.Clear();
            // If it struck: pull back by 8% of its height, lunge swollen by ImpactSwell, then
            // settle to normal size at the charged spot. If not: wait out the wind-up and the
            // lunge, then get knocked back by 12% of its height.
            if (struck)
            {
                Vector3 draw = card.Position - direction * height * WindUpReach;
                Vector3 charged = card.Position + direction * thrust;

                this.route.Add(new Leg(draw, card.Rotation, card.Size, card.Shown, WindUpSeconds * pace));
                this.route.Add(new Leg(charged, card.Rotation, card.Size * ImpactSwell, card.Shown,
                    LungeSeconds * pace));
                this.route.Add(new Leg(charged, card.Rotation, card.Size, card.Shown, ImpactSeconds * pace));
            }
            else
            {
                Vector3 knocked = card.Position - direction * height * KnockBackReach;

                this.route.Add(new Leg(card.Position, card.Rotation, card.Size, card.Shown,
                    (WindUpSeconds + LungeSeconds) * pace));
                this.route.Add(new Leg(knocked, card.Rotation, card.Size, card.Shown, ImpactSeconds * pace));
            }
            this.route.AddRange(route);

            // The travel sets out from last frame's pose, so the strike starts where the card was
            // last seen, and it keeps the running travel's cues.
            Travel travel = Travel.Along(card.Entity, card, this.route.ToArray(), TravelSeconds);
            travel.Opening = running.Legs != null ? running.Opening : null;
            travel.Flips = running.Legs != null && running.Flips;
            travel.Landing = running.Legs != null ? running.Landing : null;
            travels[card.Id] = travel;
        }

        /// <summary>
        /// Routes every piece of equipment the cards wear to where it is now held.
        /// </summary>
        private void Equip()
        {
            hung.Clear();
            foreach (Standing arrival in arrived)
            {
                // A piece's Standing takes its bearer's zone, and its index on the bearer as its
                // place.
                IReadOnlyList<CardEntity> hanging = arrival.Entity.AttachedEquipment;
                for (int piece = 0; piece < hanging.Count; piece++)
                {
                    Standing hangs = new Standing(hanging[piece], arrival.Zone, piece);
                    hung.Add(hangs.Id);
                    Hang(arrival, hangs);
                }
            }
        }

        /// <summary>
        /// Routes one piece of equipment to where it is held, or lets the one already running be.
        /// </summary>
        private void Hang(Standing bearer, Standing piece)
        {
            Standing from;
            Travel running;
            bool hanging = equipping.TryGetValue(piece.Id, out running);
            EntityId carriedUnder;
            Leg[] legs;

            // Moved in from a zone: routed from there, or from the pile top the log names when it
            // left a hidden reveal.
            if (was.TryGetValue(piece.Id, out from) && !from.Rests(piece))
            {
                if (from.Zone.Kind == ZoneKind.Revealed && from.Shown <= 0f)
                {
                    from = WhereItWasFound(from, piece);
                }

                from = OffTheTopOfThePile(from, piece);
                legs = Route(from, piece, false);
            }
            else if (!was.ContainsKey(piece.Id) && hungAt.TryGetValue(piece.Id, out from) &&
                hungUnder.TryGetValue(piece.Id, out carriedUnder) &&
                carriedUnder != bearer.Id)
            {
                // Moved from one bearer to another.
                legs = new[] { new Leg(piece.Position, piece.Rotation, piece.Size, piece.Shown) };
            }
            else if (!was.ContainsKey(piece.Id) && !hungAt.ContainsKey(piece.Id) &&
                WhereTheLogSaysItCameFrom(piece, out from))
            {
                // Newly attached: only the log says where it came from.
                legs = Route(from, piece, false);
            }
            else if (hanging && !running.Rests(piece) && hungAt.TryGetValue(piece.Id, out from))
            {
                // Still on its way from an earlier change: one leg from last frame's hung pose to
                // the new one.
                legs = new[] { new Leg(piece.Position, piece.Rotation, piece.Size, piece.Shown) };
            }
            else
            {
                // Otherwise nothing starts, and a running travel that no longer ends at the
                // piece's place is dropped.
                if (hanging && !running.Rests(piece))
                {
                    equipping.Remove(piece.Id);
                }

                return;
            }

            Travel travel = Travel.Along(piece.Entity, from, legs, TravelSeconds);
            travel.Landing = SoundCue.EquipAttach;

            // It follows its bearer, so it sets out once the bearer has arrived.
            Travel carrying;
            // Waits out the bearer's remaining travel: a bearer with 0.4 s left makes the piece
            // wait 0.4 s before it moves.
            if (travels.TryGetValue(bearer.Id, out carrying))
            {
                travel.Elapsed = -Remaining(carrying);
            }
            equipping[piece.Id] = travel;
        }

        /// <summary>
        /// Finds a vacated place for a newly attached piece. It uses the source of an unspent named
        /// move that did not come off a bearer, or else its owner's hand when the log reports the
        /// attachment. The move is spent and the place taken, so no other card gets them; blank
        /// pieces are not looked up.
        /// </summary>
        private bool WhereTheLogSaysItCameFrom(Standing piece, out Standing from)
        {
            from = default(Standing);
            if (piece.Blank)
            {
                return false;
            }

            HearTheLog();
            Spot source;
            int move = NamedMoveFor(piece);
            if (move >= 0 && !told[move].Hung)
            {
                source = told[move].From;
            }
            else if (EquippedFromAHand(piece, out source))
            {
                move = -1;
            }
            else
            {
                return false;
            }

            int place = PlaceIn(source);
            if (place < 0)
            {
                return false;
            }

            if (move >= 0)
            {
                spent.Add(move);
            }
            taken.Add(place);
            from = vacated[place];

            return true;
        }

        /// <summary>Equipment the log says was attached comes out of its owner's hand.</summary>
        private bool EquippedFromAHand(Standing piece, out Spot hand)
        {
            hand = default(Spot);
            IReadOnlyList<EventView> since = presenter.Since;
            if (since == null || piece.Entity == null || piece.Entity.Card == null)
            {
                return false;
            }

            foreach (EventView fact in since)
            {
                EventView.Disclosed one = fact as EventView.Disclosed;
                DisclosedEvent.EquipmentAttached attached = one == null
                    ? null : one.Event as DisclosedEvent.EquipmentAttached;
                if (attached != null && attached.Equipment == piece.Card.Value)
                {
                    hand = Spot.Of(piece.Entity.Card.Owner, ZoneKind.Hand);

                    return true;
                }
            }

            return false;
        }

        /// <summary>The top of the pile the log says the card was revealed from, else where it was.</summary>
        private Standing WhereItWasFound(Standing from, Standing card)
        {
            HearTheLog();
            int move = NamedMoveFor(card);
            if (move < 0)
            {
                return from;
            }

            // Only a known, non-revealed source with a remembered top is used, and the move is
            // spent only in that case.
            Spot source = told[move].From;
            Standing top;
            if (!source.Known || source.Kind == ZoneKind.Revealed || !TopOf(source, out top))
            {
                return from;
            }

            spent.Add(move);

            return top;
        }

        /// <summary>
        /// A revealed card whose owner's hand shrank came out of that hand: the last card that
        /// stood there.
        /// </summary>
        private bool OutOfTheirHand(Standing shown, out Standing from)
        {
            from = shown;
            if (!shown.Zone.Owner.HasValue)
            {
                return false;
            }

            PlayerId owner = shown.Zone.Owner.Value;
            int now = 0;
            foreach (Standing card in arrived)
            {
                if (card.Zone.Kind == ZoneKind.Hand && card.Zone.Owner == owner)
                {
                    now++;
                }
            }

            // Example: a hand of 5 last frame and 4 now yields the remembered hand card with the
            // highest slot; equal or larger counts give false and leave from unchanged.
            int before = 0;
            bool found = false;
            foreach (Standing card in remembered)
            {
                if (card.Zone.Kind == ZoneKind.Hand && card.Zone.Owner == owner)
                {
                    before++;
                    if (!found || card.Zone.Slot > from.Zone.Slot)
                    {
                        from = card;
                        found = true;
                    }
                }
            }

            if (found && before > now)
            {
                return true;
            }

            from = shown;

            return false;
        }

        /// <summary>
        /// A named card drawn off a pile, which the log also revealed, turns face up on its way to
        /// the hand.
        /// </summary>
        private bool ShownOnTheWay(Standing from, Standing card)
        {
            return !card.Blank && card.Zone.Kind == ZoneKind.Hand && DuelPresenter.Stacked(from.Zone.Kind) &&
                shownToBoth.Contains(card.Card.Value);
        }

        /// <summary>
        /// A card the log revealed without naming its move is shown on the blank drawn off the pile
        /// it came from.
        /// </summary>
        private void Glimpses()
        {
            glimpses.Clear();
            glimpsed.Clear();
            HearTheLog();
            if (shownToBoth.Count == 0)
            {
                return;
            }

            foreach (CardInstanceId shown in shownToBoth)
            {
                Standing seen;
                if (Named(shown) || !InARevealedZone(shown, out seen))
                {
                    continue;
                }

                // The first newcomer blank in the revealer's hand whose placing move was unnamed
                // and came off a pile takes the face; the ContainsKey check keeps it to one face
                // per blank.
                foreach (Standing card in newcomers)
                {
                    if (!card.Blank || card.Zone.Kind != ZoneKind.Hand)
                    {
                        continue;
                    }

                    int move;
                    if (card.Zone.Owner == seen.Zone.Owner && !glimpses.ContainsKey(card.Id) &&
                        tookMove.TryGetValue(card.Id, out move))
                    {
                        Move drawing = told[move];
                        if (!drawing.Named && Stacked(drawing.From))
                        {
                            glimpses[card.Id] = seen.Entity.Front;
                            glimpsed.Add(seen.Id);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// True when any parsed move, spent or not, names the card.
        /// </summary>
        private bool Named(CardInstanceId card)
        {
            foreach (Move move in told)
            {
                if (move.Named && move.Card == card)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Finds the card standing face up in a Revealed zone now.
        /// </summary>
        private bool InARevealedZone(CardInstanceId card, out Standing seen)
        {
            foreach (Standing standingCard in arrived)
            {
                if (standingCard.Zone.Kind == ZoneKind.Revealed && !standingCard.Blank && standingCard.Card.Value == card)
                {
                    seen = standingCard;

                    return true;
                }
            }

            seen = default(Standing);

            return false;
        }

        /// <summary>
        /// A card used out of a hand and still pending is held up, showing its face, on the
        /// hand's last blank until the swap that answers it arrives.
        /// </summary>
        private void HoldWhatIsUsedFromTheHand()
        {
            foreach (CardInstanceId used in shownForTheHand)
            {
                Standing seen;
                if (IsHeld(used) || !InARevealedZone(used, out seen))
                {
                    continue;
                }

                // Only while the card's effect is still on the stack, and only when a hand blank
                // that was already in a hand last frame is free.
                if (!seen.Zone.Owner.HasValue || !Pending(used))
                {
                    continue;
                }

                Standing blank;
                if (!TheLastBlankOf(seen.Zone.Owner.Value, ZoneKind.Hand, out blank))
                {
                    continue;
                }

                Standing from;
                if (!was.TryGetValue(blank.Id, out from))
                {
                    from = blank;
                }

                // The blank rises, turning up if it lies face down, from where it was seen, and
                // shows the used card's face for every raise leg; At is its raised pose, reused
                // later by Hold and Swap.
                Leg[] raise = Raise(blank);
                Travel lifting = Travel.Along(blank.Entity, from, raise, TravelSeconds);
                lifting.Glimpse = seen.Entity.Front;
                lifting.GlimpseLegs = raise.Length;
                lifting.Flips = true;
                travels[blank.Id] = lifting;
                holding[blank.Id] = new Holding
                {
                    Entity = blank.Entity,
                    Card = used,
                    Owner = seen.Zone.Owner.Value,
                    Face = seen.Entity.Front,
                    At = raise[raise.Length - 1],
                };
            }
        }

        /// <summary>
        /// Lets the held cards go once their swap arrives or their use is over, and swaps the
        /// cards used from a hand straight away when nothing held them.
        /// </summary>
        private void HoldUntilTheSwap()
        {
            HearTheLog();
            if (holding.Count > 0)
            {
                // Iterates over a copy because entries are removed along the way.
                foreach (EntityId id in new List<EntityId>(holding.Keys))
                {
                    Holding held = holding[id];
                    Standing blank;
                    // A holding is dropped when its blank is gone or has left the owner's hand.
                    if (held.Entity == null || !Arrived(id, out blank) || blank.Zone.Kind != ZoneKind.Hand ||
                        blank.Zone.Owner != held.Owner)
                    {
                        holding.Remove(id);

                        continue;
                    }

                    Standing shown;
                    if (Swap(held.Owner, held.Card, held.Face, blank, held.At, null))
                    {
                        holding.Remove(id);
                    }
                    else if (!InARevealedZone(held.Card, out shown) || (!Pending(held.Card) && !Resolving(held.Owner)))
                    {
                        // With no swap yet, and the used card either gone from the reveal or
                        // neither pending nor being resolved by its owner, the raised blank comes
                        // back down into the hand, turning face down after wearing the face.
                        Standing raised = new Standing(blank, held.At.To, held.At.ToTurn, held.At.ToSize);
                        Leg[] legs = Route(raised, blank, false, true, true, false);
                        Travel back = Travel.Along(held.Entity, raised, legs, TravelSeconds);
                        back.Glimpse = held.Face;
                        back.GlimpseLegs = wornFor;
                        back.Flips = true;
                        travels[id] = back;
                        routedFirst.Add(id);
                        holding.Remove(id);
                    }
                }
            }

            // A used card that is not held up but already stands by name somewhere is swapped at
            // once, after raising the blank.
            foreach (CardInstanceId used in shownForTheHand)
            {
                Standing named;
                if (IsHeld(used) || !StandsNamed(used, out named) || !named.Zone.Owner.HasValue)
                {
                    continue;
                }

                Standing blank;
                if (TheLastBlankOf(named.Zone.Owner.Value, ZoneKind.Hand, out blank))
                {
                    Leg[] raise = Raise(blank);
                    Swap(named.Zone.Owner.Value, used, named.Entity.Front, blank, raise[raise.Length - 1], raise);
                }
            }
        }

        /// <summary>
        /// A card out of the hand into the reserve and one out of the reserve into the hand: the
        /// held blank goes down into the reserve as the used card, and the reserve's card comes
        /// into the hand.
        /// </summary>
        private bool Swap(PlayerId owner, CardInstanceId used, CardFace face, Standing blank, Leg held, Leg[] raise)
        {
            int toReserve = -1;
            int toHand = -1;
            // Picks the owner's first unspent unnamed move from hand to reserve and first unspent
            // move from reserve to hand; both must exist, or nothing is swapped or spent.
            for (int move = 0; move < told.Count; move++)
            {
                Move one = told[move];
                if (spent.Contains(move))
                {
                    continue;
                }

                if (toReserve < 0 && !one.Named && Is(one.From, owner, ZoneKind.Hand) && Is(one.To, owner, ZoneKind.Reserve))
                {
                    toReserve = move;
                }
                else if (toHand < 0 && Is(one.From, owner, ZoneKind.Reserve) && Is(one.To, owner, ZoneKind.Hand))
                {
                    toHand = move;
                }
            }

            if (toReserve < 0 || toHand < 0)
            {
                return false;
            }

            bool named = told[toHand].Named;
            Standing goes;
            Standing comes;
            CardFace lost = default(CardFace);
            bool readable = false;
            // Named return: the used card must now stand in the reserve and the returning card
            // must be remembered by name, and the hand blank travels from where that card stood,
            // showing its lost face if Take kept one. Unnamed: the reserve's last blank stands for
            // both cards.
            if (named)
            {
                Standing stands;
                if (!StandsNamed(used, out stands) || stands.Zone.Kind != ZoneKind.Reserve ||
                    !RememberedNamed(told[toHand].Card, out comes))
                {
                    return false;
                }

                goes = stands;
                readable = lostFaces.TryGetValue(comes.Id, out lost);
            }
            else
            {
                if (!TheLastBlankOf(owner, ZoneKind.Reserve, out goes))
                {
                    return false;
                }

                comes = goes;
            }

            spent.Add(toReserve);
            spent.Add(toHand);

            // Example of wait: two raise legs at 0.2 s make the hand blank wait 0.4 s while the
            // other is raised.
            float wait = raise == null ? 0f : raise.Length * TravelSeconds;
            Leg[] intoHand = Route(comes, blank, false, readable, false, false);
            Travel drawing = Travel.Along(blank.Entity, comes, intoHand, TravelSeconds);
            if (readable)
            {
                drawing.Glimpse = lost;
                drawing.GlimpseLegs = wornFor;
            }
            drawing.Elapsed = -wait;
            drawing.Flips = true;
            drawing.Landing = Landing(ZoneKind.Hand);
            travels[blank.Id] = drawing;
            routedFirst.Add(blank.Id);

            Standing raised = new Standing(blank, held.To, held.ToTurn, held.ToSize);
            Leg[] intoReserve = Route(raised, goes, false, !named, true, !named);
            List<Leg> legs = new List<Leg>();
            if (raise != null)
            {
                legs.AddRange(raise);
            }
            // The card going down holds at the raised pose while the other comes into the hand, so
            // the two pass in turn.
            legs.Add(held.Over(intoHand.Length * TravelSeconds));
            // The face is worn through the raise, the hold, and the reserve route up to its
            // turn-down.
            int shownFor = legs.Count;
            legs.AddRange(intoReserve);

            Travel banking = Travel.Along(goes.Entity, raise == null ? raised : blank, legs.ToArray(), TravelSeconds);
            if (!named)
            {
                banking.Glimpse = face;
                banking.GlimpseLegs = shownFor + wornFor;
            }
            banking.Flips = true;
            banking.Landing = Landing(ZoneKind.Reserve);
            travels[goes.Id] = banking;
            routedFirst.Add(goes.Id);

            return true;
        }

        /// <summary>
        /// Legs that lift a card straight up by Lift and, if it lies face down, turn it over in the
        /// air.
        /// </summary>
        private Leg[] Raise(Standing rest)
        {
            Vector3 lifted = rest.Position + Up * Lift(rest.Size, rest.Size);
            Leg up = new Leg(lifted, rest.Rotation, rest.Size, rest.Shown);
            if (!FacesUp(rest.Rotation))
            {
                return new[] { up, new Leg(lifted, TurnedOver(rest.Rotation), rest.Size, rest.Shown) };
            }

            return new[] { up };
        }

        private bool IsHeld(CardInstanceId card)
        {
            foreach (Holding held in holding.Values)
            {
                if (held.Card == card)
                {
                    return true;
                }
            }

            return false;
        }

        private bool Pending(CardInstanceId card)
        {
            if (!presenter.HasView)
            {
                return false;
            }

            foreach (Resolvable entry in presenter.Stack)
            {
                Resolvable.PendingEffect effect = entry as Resolvable.PendingEffect;
                if (effect != null && effect.Card == card)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// True when the owner is to act on a prompt whose PromptSort falls between OptionalStep
        /// and BranchChoice in enum order.
        /// </summary>
        private bool Resolving(PlayerId owner)
        {
            if (!presenter.HasView || presenter.ToAct != owner)
            {
                return false;
            }

            PromptSort? prompt = presenter.Prompt;
            return prompt.HasValue && prompt.Value >= PromptSort.OptionalStep && prompt.Value <= PromptSort.BranchChoice;
        }

        /// <summary>
        /// The first card standing now with this identity, in any zone; RememberedNamed does the
        /// same for last frame.
        /// </summary>
        private bool StandsNamed(CardInstanceId card, out Standing named)
        {
            foreach (Standing other in arrived)
            {
                if (!other.Blank && other.Card.Value == card)
                {
                    named = other;

                    return true;
                }
            }

            named = default(Standing);

            return false;
        }

        private bool RememberedNamed(CardInstanceId card, out Standing named)
        {
            foreach (Standing other in remembered)
            {
                if (!other.Blank && other.Card.Value == card)
                {
                    named = other;

                    return true;
                }
            }

            named = default(Standing);

            return false;
        }

        /// <summary>
        /// The owner's blank in the zone that is latest by slot, then place, skipping held and
        /// already-routed blanks. In a hand, only blanks that stood in a hand last frame count, so
        /// a blank drawn this frame is not used.
        /// </summary>
        private bool TheLastBlankOf(PlayerId owner, ZoneKind kind, out Standing last)
        {
            last = default(Standing);
            bool found = false;
            foreach (Standing card in arrived)
            {
                if (!card.Blank || card.Zone.Kind != kind || card.Zone.Owner != owner ||
                    holding.ContainsKey(card.Id) || routedFirst.Contains(card.Id))
                {
                    continue;
                }

                Standing before;
                if (kind != ZoneKind.Hand || (was.TryGetValue(card.Id, out before) && before.Zone.Kind == ZoneKind.Hand))
                {
                    if (!found || Later(card, last))
                    {
                        last = card;
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// A known, owned Spot of this kind and owner; shared zones never match.
        /// </summary>
        private static bool Is(Spot spot, PlayerId owner, ZoneKind kind)
        {
            return spot.Known && !spot.Nobodys && spot.Kind == kind && spot.Owner == owner;
        }

        /// <summary>
        /// Keeps held blanks raised: once their own travel has ended, they are put at the raised
        /// pose each frame, and their face is renewed and marked so Undress keeps it on.
        /// </summary>
        private void Hold()
        {
            foreach (KeyValuePair<EntityId, Holding> held in holding)
            {
                CardEntity card = held.Value.Entity;
                if (card == null)
                {
                    continue;
                }

                if (!travels.ContainsKey(held.Key))
                {
                    Leg at = held.Value.At;
                    Put(card, at.To, at.ToTurn, at.ToSize, at.ToShown);
                }
                card.Glimpsed(held.Value.Face);
                glimpsingNow.Add(held.Key);
                dressed[held.Key] = card;
            }
        }

        /// <summary>Riffles every pile the log shuffled, once everything else has landed.</summary>
        private void Shuffle()
        {
            if (shuffled.Count == 0)
            {
                return;
            }

            float latest = Latest();
            CardEntity held = presenter.Held;
            foreach (Spot deck in shuffled)
            {
                pile.Clear();
                // The pile is made of cards that stood somewhere last frame, leaving out the held
                // card.
                foreach (Standing card in arrived)
                {
                    if (deck.Is(card.Zone) && card.Entity != held && was.ContainsKey(card.Id))
                    {
                        pile.Add(card);
                    }
                }

                // Cards drawn off the shuffled pile are riffled with it before they are drawn.
                bool drawnAfter = drawnAfterTheShuffle.Count > 0 && ShuffledFirst(deck);
                // Drawn cards join the riffle at the pose their travel sets out from.
                if (drawnAfter)
                {
                    for (int index = beingDrawn.Count - 1; index >= 0; index--)
                    {
                        EntityId id = beingDrawn[index];
                        ZoneAddress off;
                        Standing card;
                        Travel running;
                        if (drawnAfterTheShuffle.TryGetValue(id, out off) && deck.Is(off) &&
                            Arrived(id, out card) && travels.TryGetValue(id, out running))
                        {
                            pile.Add(new Standing(card, running.From, running.FromTurn, running.FromSize, running.FromShown));
                        }
                    }
                }

                // A single card is not riffled. The riffle starts once everything else has landed
                // or, when cards are drawn off the reordered pile, at shuffleFrom, so the draw
                // waits for it.
                if (pile.Count >= 2)
                {
                    float after = drawnAfter ? shuffleFrom : latest;
                    for (int place = 0; place < pile.Count; place++)
                    {
                        Riffle(place, after);
                    }
                    Soon(SoundCue.DeckShuffle, after);
                }
            }
        }

        /// <summary>
        /// Cards the log picked out of a shuffled pile are taken out of it, one at a time, and put
        /// back on its top.
        /// </summary>
        private void OutOfThePileOntoItsTop()
        {
            foreach (Burial picked in pickedOut)
            {
                pileOf.Clear();
                foreach (Standing card in arrived)
                {
                    if (picked.Deck.Is(card.Zone) && was.ContainsKey(card.Id))
                    {
                        pileOf.Add(card);
                    }
                }

                int count = pileOf.Count;
                // At most count - 1 cards are picked, so one stays under them: 3 reordered cards
                // from a pile of 10 lift 3, and a pile of 1 lifts none.
                int lifted = Mathf.Min(picked.Count, count - 1);
                if (lifted <= 0)
                {
                    continue;
                }

                // Sorted bottom to top; step is the mean spacing from bottom to top.
                pileOf.Sort((one, other) => Later(one, other) ? 1 : Later(other, one) ? -1 : 0);
                Standing top = pileOf[count - 1];
                Vector3 step = (top.Position - pileOf[0].Position) / (count - 1);
                Vector3 above = Up * Lift(top.Size, top.Size);

                // settled is how long until every pile card's own travel ends, so the picking
                // starts once the pile is still.
                float settled = 0f;
                foreach (Standing card in pileOf)
                {
                    Travel running;
                    if (travels.TryGetValue(card.Id, out running))
                    {
                        settled = Mathf.Max(settled, Remaining(running));
                    }
                }

                for (int taking = 0; taking < lifted; taking++)
                {
                    // Picks are spread over the pile: with count 10 and 3 picks, the indexes are
                    // floor(1.5), floor(4.5) and floor(7.5), that is 1, 4 and 7.
                    Standing card = pileOf[Mathf.FloorToInt((taking + 0.5f) * (count - 1) / lifted)];
                    Travel running;
                    bool moving = travels.TryGetValue(card.Id, out running);
                    route.Clear();
                    if (moving)
                    {
                        route.AddRange(running.Legs);
                    }

                    float left = moving ? Remaining(running) : 0f;
                    Vector3 aside = card.Rotation * Vector3.right *
                        (presenter.CardWidth * BuryAside * Mathf.Abs(card.Size.x));
                    Leg home = new Leg(card.Position, card.Rotation, card.Size, card.Shown, 0f);
                    // The card waits until the pile settles plus one TravelSeconds per earlier
                    // pick, goes aside, goes up beside the top, moves over the top, drops to its
                    // step above the top, waits for the later picks, then snaps back to its
                    // resting pose.
                    route.Add(home.Over(settled - left + taking * TravelSeconds));
                    route.Add(new Leg(card.Position + aside, top.Rotation, top.Size, top.Shown, TravelSeconds));
                    route.Add(new Leg(top.Position + aside + above, top.Rotation, top.Size, top.Shown, TravelSeconds));
                    route.Add(new Leg(top.Position + above, top.Rotation, top.Size, top.Shown, TravelSeconds));
                    Leg onTop = new Leg(top.Position + step * (taking + 1), top.Rotation, top.Size, top.Shown, TravelSeconds);
                    route.Add(onTop);
                    route.Add(onTop.Over((lifted - 1 - taking) * TravelSeconds));
                    route.Add(home);

                    if (moving)
                    {
                        running.Legs = route.ToArray();
                        travels[card.Id] = running;
                    }
                    else
                    {
                        travels[card.Id] = Travel.Along(card.Entity, card, route.ToArray(), TravelSeconds);
                    }
                }
            }
        }

        private bool ShuffledAlready(Spot deck)
        {
            foreach (Spot shuffling in shuffled)
            {
                if (shuffling.Same(deck))
                {
                    return true;
                }
            }

            return false;
        }

        private bool ShuffledFirst(Spot deck)
        {
            foreach (Spot shuffling in shuffledFirst)
            {
                if (shuffling.Same(deck))
                {
                    return true;
                }
            }

            return false;
        }

        private bool ShuffledFirst(ZoneAddress zone)
        {
            foreach (Spot shuffling in shuffledFirst)
            {
                if (shuffling.Is(zone))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>Splits one card of the pile to its side and back, twice.</summary>
        private void Riffle(int place, float after)
        {
            Standing card = pile[place];
            // Pairs each card with the one at half its index, even places to the left and odd
            // places to the right: place 5 splits to the right of pile[2].
            Standing under = pile[place / 2];
            float side = place % 2 == 0 ? -1f : 1f;
            Vector3 apart = under.Rotation * Vector3.right * (side * presenter.CardWidth * ShuffleSpread * under.Size.x);
            // The split card is raised along the under card's forward axis by RiseFraction of its
            // height.
            Vector3 rise = under.Rotation * Vector3.forward * (presenter.CardHeight * riseFraction * under.Size.y);
            Leg split = new Leg(under.Position + apart + rise, card.Rotation, card.Size, card.Shown, TravelSeconds);
            Leg together = new Leg(card.Position, card.Rotation, card.Size, card.Shown, TravelSeconds);

            route.Clear();
            Travel running;
            bool moving = travels.TryGetValue(card.Id, out running);
            if (moving && drawnAfterTheShuffle.ContainsKey(card.Id))
            {
                RiffledBeforeItIsDrawn(card, running, split, together, after);

                return;
            }

            // A card still travelling finishes first and then waits at rest until after.
            if (moving)
            {
                route.AddRange(running.Legs);
                route.Add(together.Over(Mathf.Max(0f, after - Remaining(running))));
            }

            for (int riffle = 0; riffle < Riffles; riffle++)
            {
                route.Add(split);
                route.Add(together);
            }

            if (moving)
            {
                running.Legs = route.ToArray();
                travels[card.Id] = running;

                return;
            }

            Travel riffling = Travel.Along(card.Entity, card, route.ToArray(), TravelSeconds);
            // A still card waits after seconds before its first split.
            riffling.Elapsed = -after;
            travels[card.Id] = riffling;
        }

        private void RiffledBeforeItIsDrawn(Standing card, Travel running, Leg apart, Leg together, float after)
        {
            List<Leg> ahead = new List<Leg>();
            if (after > 0f)
            {
                ahead.Add(together.Over(after));
            }

            for (int riffle = 0; riffle < Riffles; riffle++)
            {
                ahead.Add(apart);
                ahead.Add(together);
            }

            PutInFront(card.Id, running, ahead);
        }

        private float Latest()
        {
            return Latest(null);
        }

        /// <summary>How long until everything travelling, bar the cards given, has landed.</summary>
        private float Latest(HashSet<EntityId> besides)
        {
            float latest = 0f;
            foreach (KeyValuePair<EntityId, Travel> travel in travels)
            {
                if (besides == null || !besides.Contains(travel.Key))
                {
                    latest = Mathf.Max(latest, Remaining(travel.Value));
                }
            }

            foreach (Travel travel in leaving)
            {
                latest = Mathf.Max(latest, Remaining(travel));
            }

            foreach (Travel travel in equipping.Values)
            {
                latest = Mathf.Max(latest, Remaining(travel));
            }

            return latest;
        }

        /// <summary>
        /// Seconds left: the delay still owed, minus any time already spent in the current leg,
        /// plus the full current and later legs. For example, 0.05 s into the first of three 0.2 s
        /// legs leaves 0.55 s.
        /// </summary>
        private static float Remaining(Travel travel)
        {
            float remaining = -travel.Elapsed;
            for (int leg = travel.OnLeg; leg < travel.Legs.Length; leg++)
            {
                remaining += travel.Legs[leg].Taking(travel.Seconds);
            }

            return remaining;
        }

        /// <summary>
        /// Takes over a card the board is letting go of when the log says it is going onto a pile,
        /// so it can be carried there before it is retired.
        /// </summary>
        public bool Take(CardEntity card)
        {
            if (presenter == null || card == null)
            {
                return false;
            }

            EntityId id = card.GetEntityId();
            Standing stood;
            // Only cards that stood in a zone, or as equipment, last frame can be taken over.
            if (!was.TryGetValue(id, out stood) && !hungAt.TryGetValue(id, out stood))
            {
                return false;
            }

            // Named faces are kept so a blank that stands in for the card can show them.
            if (!card.IsBlank)
            {
                lostFaces[id] = card.Front;
            }

            HearTheLog();
            int move = NamedMoveFor(stood);
            if (move < 0)
            {
                move = MoveLeaving(stood.Zone);
            }

            // Only a move onto a known pile leads to a takeover; otherwise false is returned and
            // the card is left alone.
            if (move < 0 || !Stacked(told[move].To))
            {
                return false;
            }

            // Reparented under the presenter while keeping its world pose.
            card.transform.SetParent(presenter.transform, true);
            spent.Add(move);
            claimed.Add(new Leaving { Was = stood, Onto = told[move].To, Bottom = told[move].Bottom });

            return true;
        }

        /// <summary>Sends every card taken over this frame to its pile.</summary>
        private void Depart()
        {
            if (claimed.Count == 0)
            {
                return;
            }

            for (int card = 0; card < claimed.Count; card++)
            {
                Standing going = claimed[card].Was;
                if (going.Entity == null)
                {
                    continue;
                }

                Standing top;
                // With nothing remembered on the target pile there is nowhere to land, so the card
                // is retired at once.
                if (!TopOf(claimed[card].Onto, out top))
                {
                    DuelPresenter.Retire(going.Entity.gameObject);

                    continue;
                }

                Leg[] legs;
                if (claimed[card].Bottom)
                {
                    route.Clear();
                    GatherAndTurn(going);
                    // under counts earlier claims tucked under the same pile, so those cards stack
                    // in claim order.
                    int under = 0;
                    for (int before = 0; before < card; before++)
                    {
                        if (claimed[before].Bottom && claimed[before].Onto.Same(claimed[card].Onto))
                        {
                            under++;
                        }
                    }

                    UnderThePile(claimed[card].Onto, under, route);
                    legs = route.ToArray();
                }
                else
                {
                    // Laid on one of the pile's new cards, chosen by how many earlier claims were
                    // laid on the same pile.
                    legs = LaidOn(going, NewTopOf(claimed[card].Onto, top, OnTopBefore(card)));
                    Buried(stackings, claimed[card].Onto, Duration(legs), 1);
                }

                leaving.Add(Travel.Along(going.Entity, going, legs, TravelSeconds));
            }

            claimed.Clear();
        }

        private int OnTopBefore(int card)
        {
            int count = 0;
            for (int before = 0; before < card; before++)
            {
                if (!claimed[before].Bottom && claimed[before].Onto.Same(claimed[card].Onto))
                {
                    count++;
                }
            }

            return count;
        }

        private float Duration(Leg[] legs)
        {
            float seconds = 0f;
            foreach (Leg leg in legs)
            {
                seconds += leg.Taking(TravelSeconds);
            }

            return seconds;
        }

        /// <summary>
        /// The remembered card that is latest by slot, then place, in the group.
        /// </summary>
        private bool TopOf(Spot group, out Standing top)
        {
            top = default(Standing);
            bool found = false;
            foreach (Standing card in remembered)
            {
                if (group.Is(card.Zone) && (!found || Later(card, top)))
                {
                    top = card;
                    found = true;
                }
            }

            return found;
        }

        /// <summary>
        /// The first unspent move out of the zone onto a known pile.
        /// </summary>
        private int MoveLeaving(ZoneAddress zone)
        {
            for (int move = 0; move < told.Count; move++)
            {
                if (!spent.Contains(move))
                {
                    Move one = told[move];
                    if (one.From.Is(zone) && Stacked(told[move].To))
                    {
                        return move;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// From a hand: gather, turn over, then drop straight onto the pile. From elsewhere: up,
        /// across above the pile, turn to the pile's rotation, then down. Every leg takes the
        /// route's time.
        /// </summary>
        private Leg[] LaidOn(Standing card, Standing onto)
        {
            route.Clear();
            if (card.Zone.Kind == ZoneKind.Hand)
            {
                GatherAndTurn(card);
                route.Add(new Leg(onto.Position, onto.Rotation, onto.Size, onto.Shown));

                return route.ToArray();
            }

            Vector3 above = Up * Lift(card.Size, onto.Size);
            route.Add(new Leg(card.Position + above, card.Rotation, onto.Size, onto.Shown));
            route.Add(new Leg(onto.Position + above, card.Rotation, onto.Size, onto.Shown));
            route.Add(new Leg(onto.Position + above, onto.Rotation, onto.Size, onto.Shown));
            route.Add(new Leg(onto.Position, onto.Rotation, onto.Size, onto.Shown));

            return route.ToArray();
        }

        /// <summary>
        /// When several cards were claimed, each first gathers at the first claimed card's pose;
        /// then it turns over where it is.
        /// </summary>
        private void GatherAndTurn(Standing card)
        {
            Standing first = claimed[0].Was;
            if (claimed.Count > 1)
            {
                route.Add(new Leg(first.Position, first.Rotation, first.Size, first.Shown));
            }

            Vector3 at = route.Count > 0 ? route[route.Count - 1].To : card.Position;
            Quaternion facing = route.Count > 0 ? route[route.Count - 1].ToTurn : card.Rotation;
            route.Add(new Leg(at, TurnedOver(facing), card.Size, card.Shown));
        }

        /// <summary>
        /// The cards that appear in the pile this frame, sorted top first; the laid-th one is where
        /// this card lands, or the old top when fewer appeared. With two claims and two new cards,
        /// the first claim lands on the newest card and the second on the one below it.
        /// </summary>
        private Standing NewTopOf(Spot deck, Standing top, int laid)
        {
            pileOf.Clear();
            foreach (Standing card in arrived)
            {
                if (deck.Is(card.Zone) && !was.ContainsKey(card.Id))
                {
                    pileOf.Add(card);
                }
            }

            pileOf.Sort((one, other) => Later(one, other) ? -1 : Later(other, one) ? 1 : 0);
            if (laid >= pileOf.Count)
            {
                return top;
            }

            return pileOf[laid];
        }

        /// <summary>
        /// Appends legs that take a card beside the pile's bottom, offset by step * under, then in
        /// under the pile, then a held leg. It records in burials the moment the card finishes its
        /// aside leg, which is when Bury starts to lift the pile.
        /// </summary>
        private void UnderThePile(Spot deck, int under, List<Leg> legs)
        {
            Vector3 step;
            if (!PileFor(deck, out step))
            {
                return;
            }

            Standing bottom = pileOf[0];
            Vector3 at = bottom.Position + step * under;
            Vector3 aside = bottom.Rotation * Vector3.right *
                (presenter.CardWidth * BuryAside * Mathf.Abs(bottom.Size.x));
            legs.Add(new Leg(at + aside, bottom.Rotation, bottom.Size, bottom.Shown, TravelSeconds));

            float tuckedAt = 0f;
            for (int leg = 0; leg < legs.Count; leg++)
            {
                tuckedAt += legs[leg].Taking(TravelSeconds);
            }

            legs.Add(new Leg(at, bottom.Rotation, bottom.Size, bottom.Shown, TravelSeconds));
            legs.Add(new Leg(at, bottom.Rotation, bottom.Size, bottom.Shown, TravelSeconds));
            Buried(burials, deck, tuckedAt, 1);
        }

        /// <summary>
        /// Fills pileOf with the remembered pile from bottom to top; step is the mean spacing, or
        /// one card's thickness along Up for a single card. Returns false for an empty pile.
        /// </summary>
        private bool PileFor(Spot deck, out Vector3 step)
        {
            pileOf.Clear();
            foreach (Standing card in remembered)
            {
                if (deck.Is(card.Zone))
                {
                    pileOf.Add(card);
                }
            }

            step = Vector3.zero;
            if (pileOf.Count == 0)
            {
                return false;
            }

            pileOf.Sort((one, other) => Later(one, other) ? 1 : Later(other, one) ? -1 : 0);
            step = pileOf.Count > 1
                ? (pileOf[pileOf.Count - 1].Position - pileOf[0].Position) / (pileOf.Count - 1)
                : Up * (presenter.CardThickness * Mathf.Abs(pileOf[0].Size.z));

            return true;
        }

        /// <summary>
        /// Merges entries per pile: counts add up and the time becomes the latest one, so two cards
        /// tucked at 0.6 and 0.8 give Count 2 and At 0.8.
        /// </summary>
        private static void Buried(List<Burial> into, Spot deck, float at, int count)
        {
            for (int index = 0; index < into.Count; index++)
            {
                if (into[index].Deck.Same(deck))
                {
                    Burial burial = into[index];
                    burial.Count += count;
                    burial.At = Mathf.Max(burial.At, at);
                    into[index] = burial;

                    return;
                }
            }

            into.Add(new Burial { Deck = deck, At = at, Count = count });
        }

        /// <summary>
        /// Same kind and owner, whatever the slot.
        /// </summary>
        private static bool OneGroup(ZoneAddress one, ZoneAddress other)
        {
            return one.Kind == other.Kind && one.Owner == other.Owner;
        }

        private static bool Stacked(Spot group)
        {
            return group.Known && DuelPresenter.Stacked(group.Kind);
        }

        /// <summary>
        /// Steps the cards on their way to a pile and retires each when it lands; destroyed ones
        /// are dropped.
        /// </summary>
        private void Leave(float seconds)
        {
            for (int index = leaving.Count - 1; index >= 0; index--)
            {
                Travel travel = leaving[index];
                if (travel.Entity == null)
                {
                    leaving.RemoveAt(index);

                    continue;
                }

                travel.Elapsed += seconds;
                if (Carried(ref travel))
                {
                    leaving.RemoveAt(index);
                    DuelPresenter.Retire(travel.Entity.gameObject);
                }
                else
                {
                    leaving[index] = travel;
                }
            }
        }

        /// <summary>
        /// Retires the cards still on their way and the claimed ones not yet sent.
        /// </summary>
        private void Abandon()
        {
            foreach (Travel travel in leaving)
            {
                if (travel.Entity != null)
                {
                    DuelPresenter.Retire(travel.Entity.gameObject);
                }
            }
            leaving.Clear();

            foreach (Leaving going in claimed)
            {
                if (going.Was.Entity != null)
                {
                    DuelPresenter.Retire(going.Was.Entity.gameObject);
                }
            }
            claimed.Clear();
        }

        /// <summary>
        /// Draws and banks one card after another once everything leaving has landed, dealing the
        /// opening hands.
        /// </summary>
        private void Sequence()
        {
            // Draws wait until the last leaving card has landed and until recycled blanks have
            // gone out to their pile.
            float from = 0f;
            foreach (Travel travel in leaving)
            {
                from = Mathf.Max(from, Remaining(travel));
            }

            foreach (Recycled recycled in recycling.Values)
            {
                from = Mathf.Max(from, recycled.Back.Length * TravelSeconds);
            }

            // When a draw follows a shuffle, the draws wait for everything else and then for the
            // riffle: with TravelSeconds at 0.2, that is 2 riffles × 2 legs × 0.2 = 0.8 s.
            if (drawnAfterTheShuffle.Count > 0)
            {
                notWaitedFor.Clear();
                notWaitedFor.UnionWith(beingDrawn);
                notWaitedFor.UnionWith(banked);
                shuffleFrom = Latest(notWaitedFor);
                from = Mathf.Max(from, shuffleFrom + Riffles * 2 * TravelSeconds);
            }

            // Banks start after the draws.
            float drawnBy = presenter.TurnNumber == OpeningRound
                ? Deal(beingDrawn, from)
                : OneAtATime(beingDrawn, from);
            OneAtATime(banked, drawnBy);
        }

        /// <summary>
        /// On the opening round, each owner's drawn cards are dealt together; the result is when
        /// the slowest hand finishes.
        /// </summary>
        private float Deal(List<EntityId> queue, float from)
        {
            float until = from;
            handsDealt.Clear();
            foreach (EntityId id in queue)
            {
                Standing card;
                if (Arrived(id, out card) && !handsDealt.Contains(card.Zone.Owner))
                {
                    handsDealt.Add(card.Zone.Owner);
                    until = Mathf.Max(until, DealInto(queue, card.Zone.Owner, from));
                }
            }
            handsDealt.Clear();

            return until;
        }

        private float DealInto(List<EntityId> queue, PlayerId? owner, float from)
        {
            int cards = 0;
            int longest = 0;
            foreach (EntityId id in queue)
            {
                Standing card;
                Travel travel;
                if (Arrived(id, out card) && card.Zone.Owner == owner && travels.TryGetValue(id, out travel))
                {
                    cards++;
                    longest = Mathf.Max(longest, travel.Legs.Length);
                }
            }

            if (cards == 0)
            {
                return from;
            }

            // Cards start one beat apart, and the last one takes its full legs. With 5 cards of 4
            // legs there are 8 beats; a 1 s budget makes each beat 0.125 s (under the 0.2 s
            // TravelSeconds), so cards start at from + 0, 0.125 … 0.5 and the hand is done at from
            // + 1.
            int beats = cards - 1 + longest;
            float beat = Mathf.Min(TravelSeconds, OpeningDealSeconds / beats);
            float next = from;
            Soon(SoundCue.CardDeal, from);
            foreach (EntityId id in queue)
            {
                Standing card;
                Travel travel;
                if (Arrived(id, out card) && card.Zone.Owner == owner && travels.TryGetValue(id, out travel))
                {
                    // Dealt cards run at the beat and lose their draw cue, landing cue and flips;
                    // a single deal cue plays for the whole hand.
                    travel.Seconds = beat;
                    travel.Elapsed = -next;
                    travel.Opening = null;
                    travel.Flips = false;
                    travel.Landing = null;
                    travels[id] = travel;
                    next += beat;
                }
            }

            return from + beats * beat;
        }

        /// <summary>
        /// A card put from a hand onto a pile while another comes back off it: the staying blank
        /// carries the card onto the pile first and then comes back as the drawn one.
        /// </summary>
        private void Recycle()
        {
            recycling.Clear();
            HearTheLog();
            // Pairs an unspent move from a hand onto a pile with an unspent move from that pile
            // back to that hand. Both are spent only when the pile has a remembered top and the
            // hand has a blank that stays.
            for (int move = 0; move < told.Count; move++)
            {
                Move outward = told[move];
                if (spent.Contains(move) || !outward.From.Known || outward.From.Kind != ZoneKind.Hand || !Stacked(outward.To))
                {
                    continue;
                }

                int returns = -1;
                for (int other = 0; other < told.Count && returns < 0; other++)
                {
                    Move returning = told[other];
                    if (!spent.Contains(other) && returning.From.Same(outward.To) && returning.To.Same(outward.From))
                    {
                        returns = other;
                    }
                }

                Standing top;
                Standing blank;
                if (returns >= 0 && TopOf(outward.To, out top) && AStayingBlankOf(outward.From, out blank))
                {
                    spent.Add(move);
                    spent.Add(returns);
                    recycling[blank.Id] = new Recycled { Top = top, Deck = outward.To, Bottom = outward.Bottom };
                }
            }

            if (recycling.Count == 0)
            {
                return;
            }

            // When several blanks recycle, each first gathers at the last-frame pose of the one
            // now lowest in the hand.
            Standing first = default(Standing);
            int lowest = int.MaxValue;
            foreach (Standing card in arrived)
            {
                if (recycling.ContainsKey(card.Id) && card.Zone.Slot < lowest)
                {
                    first = was[card.Id];
                    lowest = card.Zone.Slot;
                }
            }

            dropped.Clear();
            dropped.AddRange(recycling.Keys);
            int under = 0;
            foreach (EntityId id in dropped)
            {
                Recycled recycled = recycling[id];
                Standing top = recycled.Top;
                List<Leg> back = new List<Leg>();
                if (recycling.Count > 1)
                {
                    back.Add(new Leg(first.Position, first.Rotation, first.Size, first.Shown, TravelSeconds));
                }

                // Moves to the bottom go under the pile, numbered in turn; the others go onto its
                // top.
                if (recycled.Bottom)
                {
                    UnderThePile(recycled.Deck, under++, back);
                }
                else
                {
                    back.Add(new Leg(top.Position, top.Rotation, top.Size, top.Shown, TravelSeconds));
                }

                recycled.Back = back.ToArray();
                recycling[id] = recycled;
            }
            dropped.Clear();
        }

        /// <summary>
        /// The lowest-slot blank that is in the hand both now and last frame and is not already
        /// recycling.
        /// </summary>
        private bool AStayingBlankOf(Spot hand, out Standing blank)
        {
            blank = default(Standing);
            bool found = false;
            foreach (Standing card in arrived)
            {
                Standing before;
                if (card.Blank && hand.Is(card.Zone) && !recycling.ContainsKey(card.Id) &&
                    was.TryGetValue(card.Id, out before) && hand.Is(before.Zone))
                {
                    if (!found || card.Zone.Slot < blank.Zone.Slot)
                    {
                        blank = card;
                        found = true;
                    }
                }
            }

            return found;
        }

        /// <summary>
        /// Puts the trip onto the pile in front of a recycled blank's draw. The wait at the top
        /// covers what remains of the delay Sequence gave the draw: a draw delayed 0.6 s with 0.4 s
        /// of outward legs waits 0.2 s. Trips to the bottom first snap to the top's pose, and the
        /// new travel starts now from last frame's pose.
        /// </summary>
        private void PutBackFirst()
        {
            foreach (KeyValuePair<EntityId, Recycled> recycled in recycling)
            {
                Travel running;
                Standing from;
                if (!travels.TryGetValue(recycled.Key, out running) || !was.TryGetValue(recycled.Key, out from))
                {
                    continue;
                }

                float back = 0f;
                route.Clear();
                foreach (Leg leg in recycled.Value.Back)
                {
                    route.Add(leg);
                    back += leg.Seconds;
                }

                Standing top = recycled.Value.Top;
                float wait = Mathf.Max(0f, -running.Elapsed - back);
                if (recycled.Value.Bottom)
                {
                    route.Add(new Leg(top.Position, top.Rotation, top.Size, top.Shown, 0f));
                }
                route.Add(new Leg(top.Position, top.Rotation, top.Size, top.Shown, wait));
                route.AddRange(running.Legs);
                travels[recycled.Key] = Travel.Along(running.Entity, from, route.ToArray(), running.Seconds);
            }
        }

        /// <summary>
        /// Lifts each pile a card is tucked under while it goes in, and hides the cards that only
        /// appear on a pile until what arrives there has landed.
        /// </summary>
        private void Bury()
        {
            foreach (Burial burial in burials)
            {
                Vector3 step;
                if (!PileFor(burial.Deck, out step))
                {
                    continue;
                }

                // The lift starts one TravelSeconds before the card is tucked in and lands two
                // legs after it; room is the space for the tucked cards, and lift adds a share of
                // Lift on top.
                float lifting = Mathf.Max(0f, burial.At - TravelSeconds);
                float landing = burial.At + 2f * TravelSeconds;
                Vector3 room = step * burial.Count;
                Vector3 lift = room + Up * (Lift(pileOf[0].Size, pileOf[0].Size) * BuryLiftShare);

                foreach (Standing card in arrived)
                {
                    if (!burial.Deck.Is(card.Zone))
                    {
                        continue;
                    }

                    // Cards new to the pile stay hidden until the lift has landed.
                    if (!was.ContainsKey(card.Id))
                    {
                        Unseen(card, landing);
                    }
                    else if (!travels.ContainsKey(card.Id))
                    {
                        // Still cards rise, hold, come down offset by room, then snap to rest.
                        List<Leg> legs = new List<Leg>();
                        Lifted(card, lift, room, legs);
                        Travel travel = Travel.Along(card.Entity, card, legs.ToArray(), TravelSeconds);
                        travel.Elapsed = -lifting;
                        travels[card.Id] = travel;
                    }
                }

                foreach (EntityId id in beingDrawn)
                {
                    ZoneAddress off;
                    Travel running;
                    if (recycling.ContainsKey(id) || !drawnOff.TryGetValue(id, out off))
                    {
                        continue;
                    }

                    if (!burial.Deck.Is(off) || !travels.TryGetValue(id, out running))
                    {
                        continue;
                    }

                    // A card drawn off this pile starts at its travel's start pose and rises with
                    // the pile before its draw continues.
                    Standing from = new Standing(pileOf[pileOf.Count - 1], running.From, running.FromTurn,
                        running.FromSize, running.FromShown);
                    List<Leg> legs = new List<Leg>();
                    if (lifting > 0f)
                    {
                        legs.Add(new Leg(from.Position, from.Rotation, from.Size, from.Shown, lifting));
                    }
                    Lifted(from, lift, room, legs);
                    PutInFront(id, running, legs);
                }
            }

            // Cards new to a pile that something is laid on stay hidden until the last laid card
            // lands, unless they are already travelling.
            foreach (Burial stacking in stackings)
            {
                foreach (Standing card in arrived)
                {
                    if (stacking.Deck.Is(card.Zone) && !was.ContainsKey(card.Id) && !travels.ContainsKey(card.Id))
                    {
                        Unseen(card, stacking.At);
                    }
                }
            }
        }

        /// <summary>
        /// Up by lift, a hold, down to the room offset, then a zero-second snap to the resting
        /// pose.
        /// </summary>
        private void Lifted(Standing card, Vector3 lift, Vector3 room, List<Leg> legs)
        {
            legs.Add(new Leg(card.Position + lift, card.Rotation, card.Size, card.Shown, TravelSeconds));
            legs.Add(new Leg(card.Position + lift, card.Rotation, card.Size, card.Shown, TravelSeconds));
            legs.Add(new Leg(card.Position + room, card.Rotation, card.Size, card.Shown, TravelSeconds));
            legs.Add(new Leg(card.Position, card.Rotation, card.Size, card.Shown, 0f));
        }

        /// <summary>
        /// Holds the card at zero size and fully faded for the given seconds, then snaps it to its
        /// resting pose.
        /// </summary>
        private void Unseen(Standing card, float seconds)
        {
            Standing hidden = new Standing(card, card.Position, card.Rotation, Vector3.zero, 0f);
            Leg[] legs =
            {
                new Leg(card.Position, card.Rotation, Vector3.zero, 0f, seconds),
                new Leg(card.Position, card.Rotation, card.Size, card.Shown, 0f),
            };
            travels[card.Id] = Travel.Along(card.Entity, hidden, legs, TravelSeconds);
        }

        /// <summary>Puts legs ahead of a travel, keeping its wait and owing its opening sound.</summary>
        private void PutInFront(EntityId card, Travel running, List<Leg> ahead)
        {
            float waited = -running.Elapsed;
            float taking = 0f;
            foreach (Leg leg in ahead)
            {
                taking += leg.Taking(running.Seconds);
            }

            // If the travel was waiting longer than the new legs take, the difference is added as
            // a hold, so its own legs start on time: a 0.5 s wait with 0.3 s of new legs adds a
            // 0.2 s hold.
            if (waited > taking && ahead.Count > 0)
            {
                ahead.Add(ahead[ahead.Count - 1].Over(waited - taking));
            }

            int added = ahead.Count;
            ahead.AddRange(running.Legs);
            running.Legs = ahead.ToArray();
            // Restarted now. The glimpse count shifts by the legs added, and the opening cue moves
            // to the sound queue at the time the card would have set out.
            running.OnLeg = 0;
            running.Elapsed = 0f;
            running.GlimpseLegs += added;
            if (running.Opening.HasValue)
            {
                Soon(running.Opening.Value, waited);
                running.Opening = null;
            }
            travels[card] = running;
        }

        /// <summary>
        /// Runs StepTheHand once for each owner that draws.
        /// </summary>
        private void StepTheHands()
        {
            foreach (EntityId id in beingDrawn)
            {
                Standing card;
                if (Arrived(id, out card) && !handsDealt.Contains(card.Zone.Owner))
                {
                    handsDealt.Add(card.Zone.Owner);
                    StepTheHand(card.Zone.Owner);
                }
            }
            handsDealt.Clear();
        }

        /// <summary>
        /// Makes room in a hand one drawn card at a time, so the hand spreads as each lands.
        /// </summary>
        private void StepTheHand(PlayerId? owner)
        {
            CardZoneGroup group = presenter.Group(owner, ZoneKind.Hand);
            if (group == null)
            {
                return;
            }

            hand.Clear();
            foreach (Standing card in arrived)
            {
                if (card.Zone.Kind == ZoneKind.Hand && card.Zone.Owner == owner)
                {
                    hand.Add(card);
                }
            }
            hand.Sort((one, other) => one.Zone.Slot.CompareTo(other.Zone.Slot));

            dealing.Clear();
            steps.Clear();
            foreach (EntityId id in beingDrawn)
            {
                Standing card;
                Travel travel;
                if (Arrived(id, out card) && card.Zone.Owner == owner && travels.TryGetValue(id, out travel))
                {
                    dealing.Add(card.Id);
                    // At is when the card's last leg starts, with every leg taken at the travel's
                    // Seconds: a 4-leg travel waiting 0.3 s at 0.2 s per leg starts its last leg
                    // at 0.9 s.
                    steps.Add(new HandStep
                    {
                        At = -travel.Elapsed + (travel.Legs.Length - 1) * travel.Seconds,
                        Seconds = travel.Seconds,
                    });
                }
            }

            if (dealing.Count == 0)
            {
                return;
            }

            // Cards already in the hand step aside at each landing; drawn cards land in the layout
            // of their step and then step along too.
            foreach (Standing card in hand)
            {
                int dealt = dealing.IndexOf(card.Id);
                if (dealt < 0)
                {
                    MakeRoom(group, card);
                }
                else
                {
                    LandAndMakeRoom(group, card, dealt);
                }
            }
        }

        /// <summary>
        /// A card already in the hand, not held or routed, travels from last frame's pose through
        /// the hand layout after each later landing.
        /// </summary>
        private void MakeRoom(CardZoneGroup group, Standing card)
        {
            Standing from;
            if (holding.ContainsKey(card.Id) || routedFirst.Contains(card.Id) || !was.TryGetValue(card.Id, out from))
            {
                return;
            }

            route.Clear();
            Keep(group, card, -1, 0f, from);
            travels[card.Id] = Travel.Along(card.Entity, from, route.ToArray(), TravelSeconds);
        }

        /// <summary>
        /// Replaces the drawn card's last leg with its place in the hand as it lands. Draws whose
        /// last leg starts before this one lands share its landing: with steps at 0.9 and 1.0 and
        /// 0.2 s legs, the first lands at 1.1 and so lands straight in step 1's layout.
        /// </summary>
        private void LandAndMakeRoom(CardZoneGroup group, Standing card, int dealt)
        {
            Travel travel = travels[card.Id];
            float landed = steps[dealt].At + steps[dealt].Seconds;
            int step = dealt;
            while (step + 1 < steps.Count && steps[step + 1].At < landed - Instant)
            {
                step++;
            }

            route.Clear();
            for (int leg = 0; leg < travel.Legs.Length - 1; leg++)
            {
                route.Add(travel.Legs[leg]);
            }
            route.Add(Where(group, card, step));
            Keep(group, card, step, landed, default(Standing));
            travel.Legs = route.ToArray();
            travels[card.Id] = travel;
        }

        /// <summary>
        /// Appends, from step after + 1 on, a move to the layout after each landing the card can
        /// follow. Skipped are steps that start before the card is free, non-final steps that would
        /// still be moving when the last one starts, and steps before the card itself is drawn;
        /// gaps become holds at the last pose, or at from when no legs exist yet.
        /// </summary>
        private void Keep(CardZoneGroup group, Standing card, int after, float free, Standing from)
        {
            float last = steps[steps.Count - 1].At;
            for (int step = after + 1; step < steps.Count; step++)
            {
                HandStep next = steps[step];
                bool isLast = step == steps.Count - 1;
                if (next.At < free - Instant)
                {
                    continue;
                }

                if (!isLast && next.At + next.Seconds > last + Instant)
                {
                    continue;
                }

                if (!Present(card, step))
                {
                    continue;
                }

                if (next.At > free + Instant)
                {
                    Leg waiting = route.Count > 0
                        ? route[route.Count - 1]
                        : new Leg(from.Position, from.Rotation, from.Size, from.Shown);
                    route.Add(waiting.Over(next.At - free));
                }

                route.Add(Where(group, card, step).Over(next.Seconds));
                free = next.At + next.Seconds;
            }
        }

        /// <summary>
        /// A card is in the layout at a step if it is not being drawn or was drawn at or before
        /// that step.
        /// </summary>
        private bool Present(Standing card, int step)
        {
            int dealt = dealing.IndexOf(card.Id);
            return dealt < 0 || dealt <= step;
        }

        /// <summary>Where a card stands in the hand once the given step has landed.</summary>
        private Leg Where(CardZoneGroup group, Standing card, int step)
        {
            if (step == steps.Count - 1)
            {
                return new Leg(card.Position, card.Rotation, card.Size, card.Shown);
            }

            // Counts the cards present after this step and those left of this card by slot. With
            // old cards in slots 0–3, draws in slots 4–6 and this card in slot 5, step 1 gives 6
            // present and 5 before it.
            int before = 0;
            int count = 0;
            foreach (Standing other in hand)
            {
                if (Present(other, step))
                {
                    if (other.Zone.Slot < card.Zone.Slot)
                    {
                        before++;
                    }
                    count++;
                }
            }

            // Moves the pose the presenter gives for that index into world space, keeping the
            // card's own offset within its holder.
            Transform holder = card.Entity.transform.parent;
            Matrix4x4 within = holder.worldToLocalMatrix * card.Entity.transform.localToWorldMatrix;
            Pose place = presenter.HandPlaceOf(group.Owner, before, count);
            Matrix4x4 at = group.transform.localToWorldMatrix *
                Matrix4x4.TRS(place.position, place.rotation, holder.localScale) * within;

            return new Leg(at.GetColumn(3), at.rotation, card.Size, card.Shown);
        }

        /// <summary>
        /// Linear search of this Begin's walk.
        /// </summary>
        private bool Arrived(EntityId card, out Standing standingNow)
        {
            foreach (Standing other in arrived)
            {
                if (other.Id == card)
                {
                    standingNow = other;

                    return true;
                }
            }

            standingNow = default(Standing);

            return false;
        }

        /// <summary>
        /// Starts the cards one after another: from 0.3, with two 4-leg travels at 0.2 s per leg,
        /// they start at 0.3 and 1.1 and the returned end is 1.9.
        /// </summary>
        private float OneAtATime(List<EntityId> queue, float from)
        {
            float next = from;
            foreach (EntityId id in queue)
            {
                Travel travel;
                if (travels.TryGetValue(id, out travel))
                {
                    travel.Elapsed = -next;
                    travels[id] = travel;
                    next += travel.Legs.Length * travel.Seconds;
                }
            }

            return next;
        }

        /// <summary>A card leaving a pile for another group leaves from the pile's top.</summary>
        private Standing OffTheTopOfThePile(Standing from, Standing to)
        {
            if (!DuelPresenter.Stacked(from.Zone.Kind) || to.Zone == from.Zone)
            {
                return from;
            }

            Standing top = from;
            // The top is the card with the highest place in the same zone last frame.
            foreach (Standing card in remembered)
            {
                if (card.Zone == from.Zone && card.Place > top.Place)
                {
                    top = card;
                }
            }

            return top;
        }

        private Leg[] Route(Standing from, Standing to, bool shown)
        {
            return Route(from, to, shown, false, false, false);
        }

        /// <summary>
        /// Up off the table, turned face up to be shown if it is, turned to how it will rest, across,
        /// and down. <see cref="wornFor"/> is the number of legs a glimpse is worn for.
        /// </summary>
        private Leg[] Route(Standing from, Standing to, bool shown, bool wearing, bool risen, bool turnLate)
        {
            wornFor = 0;
            Leg arrive = new Leg(to.Position, to.Rotation, to.Size, to.Shown);
            bool turns = TurnsOver(from.Rotation, to.Rotation);
            bool sameGroup = to.Zone == from.Zone || OneGroup(from.Zone, to.Zone);
            bool fromUndrawn = DuelPresenter.Undrawn(from.Zone.Kind);
            bool toUndrawn = DuelPresenter.Undrawn(to.Zone.Kind);
            // A move within a group with nothing to show, turn or hide, or a move between two
            // undrawn zones, is a single slide.
            if ((sameGroup && !turns && !wearing && !shown && !risen) || (fromUndrawn && toUndrawn))
            {
                return new[] { arrive };
            }

            // Example: a face-down card off a pile, neither zone undrawn, landing face up in the
            // army: rise, turn over, move above the army, come down — four legs.
            route.Clear();
            Vector3 up = Up;
            float lift = Lift(from.Size, to.Size);
            Vector3 at = from.Position;
            Quaternion facing = from.Rotation;
            // A card coming from an undrawn zone takes its new size and visibility from the start.
            Vector3 size = fromUndrawn ? to.Size : from.Size;
            float visible = fromUndrawn ? to.Shown : from.Shown;

            if (!risen)
            {
                at += up * lift;
                route.Add(new Leg(at, facing, size, visible));
            }

            // Turned face up in the air when it is to be shown, or when it gains a face coming off
            // a blank or a pile.
            if ((shown || (!to.Blank && (from.Blank || DuelPresenter.Stacked(from.Zone.Kind)))) && !FacesUp(facing))
            {
                facing = TurnedOver(facing);
                route.Add(new Leg(at, facing, size, visible));
            }

            for (int leg = 0; shown && leg < ShowingLegs; leg++)
            {
                route.Add(new Leg(at, facing, size, visible));
            }

            // The card turns down again to hide the face it wore, and wornFor counts legs up to
            // and including that turn.
            bool hides = wearing || (shown && to.Blank);
            if (!turnLate)
            {
                if (hides && FacesUp(facing))
                {
                    facing = TurnedOver(facing);
                    route.Add(new Leg(at, facing, size, visible));
                    wornFor = route.Count;
                }

                if (TurnsOver(facing, to.Rotation))
                {
                    facing = TurnedOver(facing);
                    route.Add(new Leg(at, facing, size, visible));
                }
            }

            Vector3 landingSize = toUndrawn ? size : to.Size;
            float landingShown = toUndrawn ? visible : to.Shown;
            // turnLate turns the card above its destination instead of where it rose; cards
            // arriving in a hand skip the leg above and drop straight in.
            Vector3 above = to.Position + up * lift;
            if (turnLate)
            {
                bool late = TurnsOver(facing, to.Rotation);
                route.Add(new Leg(above, late ? TurnedOver(to.Rotation) : to.Rotation, landingSize, landingShown));
                if (late)
                {
                    route.Add(new Leg(above, to.Rotation, landingSize, landingShown));
                    if (hides)
                    {
                        wornFor = route.Count;
                    }
                }
            }
            else if (to.Zone.Kind != ZoneKind.Hand)
            {
                if (Vector3.Distance(at, above) > Instant || Quaternion.Angle(facing, to.Rotation) > Instant)
                {
                    route.Add(new Leg(above, to.Rotation, landingSize, landingShown));
                }
            }

            route.Add(arrive);

            return route.ToArray();
        }

        /// <summary>
        /// Away from the table: opposite the presenter's forward axis.
        /// </summary>
        private Vector3 Up
        {
            get { return -presenter.transform.forward; }
        }

        /// <summary>Whether a running travel set out straight up and is now in the air.</summary>
        private bool Aloft(Travel running)
        {
            if (!running.SetOut || running.Legs.Length < 2 || running.OnLeg < 1 || running.OnLeg >= running.Legs.Length - 1)
            {
                return false;
            }

            // Its first leg rose straight up from where it set out without turning, and it is now
            // past that leg but not yet on the last one.
            Vector3 rise = running.Legs[0].To - running.SetOutAt;
            return rise.magnitude > Instant && Across(rise, Up) < Instant && Vector3.Dot(rise, Up) > 0f &&
                Quaternion.Angle(running.Legs[0].ToTurn, running.SetOutTurn) < Instant;
        }

        /// <summary>
        /// Length of the part of the offset that is not along the axis.
        /// </summary>
        private static float Across(Vector3 offset, Vector3 axis)
        {
            return (offset - Vector3.Project(offset, axis)).magnitude;
        }

        /// <summary>
        /// Face up when the card's local back axis points away from the table.
        /// </summary>
        private bool FacesUp(Quaternion facing)
        {
            return Vector3.Dot(facing * Vector3.back, Up) > 0f;
        }

        /// <summary>
        /// Rise height for a route: the larger of 0.6 widths and RiseFraction heights, over the
        /// larger card. With width 1, height 1.4, fraction 0.25 and unit sizes, that is max(0.6,
        /// 0.35) = 0.6.
        /// </summary>
        private float Lift(Vector3 one, Vector3 other)
        {
            float wide = Mathf.Max(Mathf.Abs(one.x), Mathf.Abs(other.x));
            float tall = Mathf.Max(Mathf.Abs(one.y), Mathf.Abs(other.y));
            return Mathf.Max(presenter.CardWidth * 0.6f * wide, presenter.CardHeight * riseFraction * tall);
        }

        /// <summary>
        /// A half turn about the card's own y axis.
        /// </summary>
        private static Quaternion TurnedOver(Quaternion facing)
        {
            return facing * Quaternion.Euler(0f, HalfTurn, 0f);
        }

        /// <summary>
        /// Decides, for every card that is new this frame, which vacated place it came from: by
        /// the log first, then by the group it stands in, then by what one side gave up.
        /// </summary>
        private void Inherit()
        {
            inherited.Clear();
            vacated.Clear();
            newcomers.Clear();
            tookMove.Clear();
            foreach (Standing card in arrived)
            {
                // Newcomers are cards with no pose last frame, either in a zone or on a bearer;
                // arrivals in a Revealed zone are left out.
                if (!was.ContainsKey(card.Id) && !hungAt.ContainsKey(card.Id) && card.Zone.Kind != ZoneKind.Revealed)
                {
                    newcomers.Add(card);
                }
            }

            if (newcomers.Count == 0)
            {
                return;
            }

            theirs.Clear();
            foreach (Standing card in newcomers)
            {
                theirs.Add(card.Zone);
            }

            Vacancies();
            FromTheLog();
            // With nothing vacated there is nothing to guess from.
            if (vacated.Count == 0)
            {
                return;
            }

            foreach (Standing card in newcomers)
            {
                if (!inherited.ContainsKey(card.Id))
                {
                    // Next guess: the untaken vacated place with the highest index in the
                    // newcomer's own zone.
                    int place = LastOf(card.Zone);
                    if (place >= 0)
                    {
                        inherited[card.Id] = place;
                    }
                }
            }

            GiveOutWhatTheOneGroupGaveUp();
            Settle();
        }

        /// <summary>
        /// Named moves are matched first, so that unnamed ones, matched by destination, do not take
        /// their places; a blank that is a vanished face turned down takes no move.
        /// </summary>
        private void FromTheLog()
        {
            fromTheLog.Clear();
            taken.Clear();
            HearTheLog();
            if (told.Count == 0)
            {
                return;
            }

            foreach (Standing card in newcomers)
            {
                TakeTheMove(card, NamedMoveFor(card));
            }

            foreach (Standing card in newcomers)
            {
                if (!inherited.ContainsKey(card.Id) && !TurnedDownWhereItStood(card))
                {
                    TakeTheMove(card, MoveEndingAt(card.Zone));
                }
            }
        }

        /// <summary>A blank standing where an unnamed face vanished is that card turned down.</summary>
        private bool TurnedDownWhereItStood(Standing card)
        {
            if (!card.Blank)
            {
                return false;
            }

            for (int place = 0; place < vacated.Count; place++)
            {
                Standing stood = vacated[place];
                if (!taken.Contains(place) && !stood.Blank && stood.Zone == card.Zone && !Named(stood.Card.Value))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the moves, reveals, shuffles and reorderings out of the log since the last frame,
        /// once per log.
        /// </summary>
        private void HearTheLog()
        {
            IReadOnlyList<EventView> heard = presenter == null ? null : presenter.Since;
            if (ReferenceEquals(heard, readFrom))
            {
                return;
            }
            readFrom = heard;

            told.Clear();
            spent.Clear();
            shownToBoth.Clear();
            shownForTheHand.Clear();
            shuffled.Clear();
            shuffledFirst.Clear();
            pickedOut.Clear();

            if (heard == null)
            {
                return;
            }

            // The local set of cards pushed on the stack as pending effects triggered from the
            // hand.
            HashSet<CardInstanceId> drawn = new HashSet<CardInstanceId>();
            foreach (EventView what in heard)
            {
                if (Moved(what, out Move move))
                {
                    // A card leaving a pile already shuffled this frame leaves the reordered pile.
                    if (ShuffledAlready(move.From) && !ShuffledFirst(move.From))
                    {
                        shuffledFirst.Add(move.From);
                    }
                    told.Add(move);

                    continue;
                }

                DisclosedEvent.CardRevealed shown = (what as EventView.Disclosed)?.Event as DisclosedEvent.CardRevealed;
                if (shown != null)
                {
                    shownToBoth.Add(shown.Card);

                    continue;
                }

                DisclosedEvent.StackPushed pushed = (what as EventView.Disclosed)?.Event as DisclosedEvent.StackPushed;
                if (pushed?.Entry is Resolvable.PendingEffect effect && pushed.Trigger == Trigger.Hand)
                {
                    drawn.Add(effect.Card);

                    continue;
                }

                DisclosedEvent.RevealedCardsReordered reordered = (what as EventView.Disclosed)?.Event as DisclosedEvent.RevealedCardsReordered;
                if (reordered != null)
                {
                    Spot draw = Spot.Of(reordered.Player, ZoneKind.MainDeck);
                    // Reordered cards count as picked out only after that player's main deck was
                    // shuffled in this log.
                    if (reordered.Cards > 0 && ShuffledAlready(draw))
                    {
                        Buried(pickedOut, draw, 0f, reordered.Cards);
                    }

                    continue;
                }

                DisclosedEvent.Shuffled shuffle = (what as EventView.Disclosed)?.Event as DisclosedEvent.Shuffled;
                if (shuffle != null)
                {
                    Spot shuffling = Where(shuffle.Zone);
                    if (!Stacked(shuffling))
                    {
                        continue;
                    }

                    shuffled.Add(shuffling);

                    // What went into a pile before it was shuffled is not under it any more.
                    for (int index = 0; index < told.Count; index++)
                    {
                        Move returning = told[index];
                        if (returning.To.Same(shuffling))
                        {
                            Move returningMove = told[index];
                            returningMove.Bottom = false;
                            told[index] = returningMove;
                        }
                    }
                }
            }
            // shownForTheHand lists the cards that were both revealed and pushed, in reveal order,
            // followed by the other pushed cards; shownToBoth then keeps only the cards that were
            // not pushed.
            foreach (CardInstanceId front in shownToBoth)
            {
                if (drawn.Contains(front))
                {
                    shownForTheHand.Add(front);
                }
            }
            foreach (CardInstanceId front in drawn)
            {
                if (!shownForTheHand.Contains(front))
                {
                    shownForTheHand.Add(front);
                }
            }
            shownToBoth.RemoveAll(drawn.Contains);
        }

        /// <summary>
        /// Gives a new card the place the given move vacated.
        /// </summary>
        private void TakeTheMove(Standing card, int move)
        {
            if (move < 0)
            {
                return;
            }

            // A move off a bearer looks up the piece's worn pose; any other move looks for the
            // named card's vacated place and then falls back to the latest place in its source
            // group.
            int from = told[move].Hung ? Unhung(told[move].Card) : WhereItStood(told[move]);
            if (from < 0 && !told[move].Hung)
            {
                from = PlaceIn(told[move].From);
            }

            if (from < 0)
            {
                return;
            }

            spent.Add(move);
            taken.Add(from);
            inherited[card.Id] = from;
            fromTheLog.Add(card.Id);
            tookMove[card.Id] = move;
        }

        /// <summary>
        /// The place a piece of equipment the log moved off a card was worn in.
        /// </summary>
        private int Unhung(CardInstanceId card)
        {
            foreach (Standing hung in hungAt.Values)
            {
                if (!hung.Blank && hung.Card.Value == card)
                {
                    vacated.Add(hung);

                    return vacated.Count - 1;
                }
            }

            return -1;
        }

        /// <summary>
        /// The vacated place the card a move names stood in, or the place it was remembered in
        /// when it is gone from there.
        /// </summary>
        private int WhereItStood(Move move)
        {
            if (!move.Named)
            {
                return -1;
            }

            for (int place = 0; place < vacated.Count; place++)
            {
                if (!taken.Contains(place) && !vacated[place].Blank)
                {
                    Standing stood = vacated[place];
                    if (stood.Card.Value == move.Card)
                    {
                        return place;
                    }
                }
            }

            foreach (Standing back in remembered)
            {
                if (!back.Blank && back.Card.Value == move.Card &&
                    move.From.Is(back.Zone) && !standing.Contains(back.Id))
                {
                    vacated.Add(back);

                    return vacated.Count - 1;
                }
            }

            return -1;
        }

        /// <summary>
        /// The first unspent move that names the card.
        /// </summary>
        private int NamedMoveFor(Standing card)
        {
            if (card.Blank)
            {
                return -1;
            }

            for (int move = 0; move < told.Count; move++)
            {
                if (!spent.Contains(move) && told[move].Named && told[move].Card == card.Card.Value)
                {
                    return move;
                }
            }

            return -1;
        }

        /// <summary>
        /// The first unspent move that ends in the given group.
        /// </summary>
        private int MoveEndingAt(ZoneAddress zone)
        {
            for (int move = 0; move < told.Count; move++)
            {
                if (!spent.Contains(move))
                {
                    Move leaving = told[move];
                    if (leaving.To.Is(zone))
                    {
                        return move;
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// The latest untaken place the group vacated, else the latest card remembered there.
        /// </summary>
        private int PlaceIn(Spot group)
        {
            if (!group.Known)
            {
                return -1;
            }

            int best = -1;
            for (int place = 0; place < vacated.Count; place++)
            {
                if (!taken.Contains(place) && group.Is(vacated[place].Zone) &&
                    (best < 0 || Later(vacated[place], vacated[best])))
                {
                    best = place;
                }
            }

            if (best >= 0)
            {
                return best;
            }

            // Falling back to a remembered card appends its pose to vacated, so an index can be
            // returned.
            int kept = -1;
            for (int card = 0; card < remembered.Count; card++)
            {
                if (group.Is(remembered[card].Zone) && (kept < 0 || Later(remembered[card], remembered[kept])))
                {
                    kept = card;
                }
            }

            if (kept < 0)
            {
                return -1;
            }

            vacated.Add(remembered[kept]);

            return vacated.Count - 1;
        }

        /// <summary>
        /// Turns a log entry into a Move: a hidden move carries no card and goes under its pile,
        /// while a disclosed move names its card.
        /// </summary>
        private static bool Moved(EventView what, out Move move)
        {
            move = default(Move);

            EventView.HiddenCardMoved hidden = what as EventView.HiddenCardMoved;
            if (hidden != null)
            {
                move.From = Where(hidden.From);
                move.To = Where(hidden.To);
                move.Bottom = true;

                return true;
            }

            EventView.Disclosed disclosed = what as EventView.Disclosed;
            DisclosedEvent.CardMoved shown = disclosed == null
                ? null : disclosed.Event as DisclosedEvent.CardMoved;
            if (shown == null)
            {
                return false;
            }

            move.Named = true;
            move.Card = shown.Card;
            move.From = Where(shown.From);
            move.To = Where(shown.To);

            // Off a card it was attached to.
            move.Hung = shown.From is ZoneRef.AttachedTo;

            // A move with no position goes under the pile.
            move.Bottom = shown.Position == null;

            return true;
        }

        /// <summary>
        /// Maps a log zone to a Spot; a zone not listed here, such as the card a piece is attached
        /// to, gives an unknown Spot.
        /// </summary>
        private static Spot Where(ZoneRef where)
        {
            if (where is ZoneRef.Hand hand)
            {
                return Spot.Of(hand.Player, ZoneKind.Hand);
            }

            if (where is ZoneRef.Army army)
            {
                return Spot.Of(army.Player, ZoneKind.Army);
            }

            if (where is ZoneRef.TrapZone trap)
            {
                return Spot.Of(trap.Player, ZoneKind.TrapZone);
            }

            if (where is ZoneRef.Legend legend)
            {
                return Spot.Of(legend.Player, ZoneKind.Legend);
            }

            if (where is ZoneRef.Discard discard)
            {
                return Spot.Of(discard.Player, ZoneKind.Discard);
            }

            if (where is ZoneRef.Exile exile)
            {
                return Spot.Of(exile.Player, ZoneKind.Exile);
            }

            if (where is ZoneRef.Reserve reserve)
            {
                return Spot.Of(reserve.Player, ZoneKind.Reserve);
            }

            if (where is ZoneRef.MainDeck mainDeck)
            {
                return Spot.Of(mainDeck.Player, ZoneKind.MainDeck);
            }

            if (where is ZoneRef.NexusDeck nexusDeck)
            {
                return Spot.Of(nexusDeck.Player, ZoneKind.NexusDeck);
            }

            if (where is ZoneRef.Arena)
            {
                return Spot.Shared(ZoneKind.Arena);
            }

            return default(Spot);
        }

        /// <summary>
        /// The blanks each group held beyond what it holds now are the places it vacated.
        /// </summary>
        private void Vacancies()
        {
            kept.Clear();
            foreach (Standing card in arrived)
            {
                if (card.Blank)
                {
                    kept[card.Zone] = Held(kept, card.Zone) + 1;
                }
            }

            counted.Clear();
            foreach (Standing card in remembered)
            {
                if (!card.Blank)
                {
                    continue;
                }

                // Per zone, as many remembered blanks as there are blanks now are kept, in walk
                // order, and the rest are vacated: 5 blanks in a hand last frame and 3 now vacate
                // the 4th and the 5th.
                int held = Held(counted, card.Zone);
                counted[card.Zone] = held + 1;
                if (held >= Held(kept, card.Zone))
                {
                    vacated.Add(card);
                }
            }

            WhatWasReadableAndIsGone();
        }

        /// <summary>
        /// A face that is gone from a group a newcomer arrived in vacated its place too.
        /// </summary>
        private void WhatWasReadableAndIsGone()
        {
            foreach (Standing card in remembered)
            {
                if (card.Blank || !theirs.Contains(card.Zone) || standing.Contains(card.Id))
                {
                    continue;
                }

                vacated.Add(card);
            }
        }

        /// <summary>
        /// The untaken vacated place in exactly this zone with the highest index in that zone, or
        /// -1.
        /// </summary>
        private int LastOf(ZoneAddress zone)
        {
            int best = -1;
            for (int place = 0; place < vacated.Count; place++)
            {
                if (!taken.Contains(place) && vacated[place].Zone == zone &&
                    (best < 0 || vacated[place].Place > vacated[best].Place))
                {
                    best = place;
                }
            }

            return best;
        }

        /// <summary>
        /// The newcomers still without a place, side by side, take the places their side gave up
        /// when all of those came out of one group.
        /// </summary>
        private void GiveOutWhatTheOneGroupGaveUp()
        {
            unmatched.Clear();
            sides.Clear();
            foreach (Standing card in newcomers)
            {
                if (!inherited.ContainsKey(card.Id))
                {
                    unmatched.Add(card);
                    if (!sides.Contains(card.Zone.Owner))
                    {
                        sides.Add(card.Zone.Owner);
                    }
                }
            }

            foreach (PlayerId? side in sides)
            {
                GiveOutWhatOneSideGaveUp(side);
            }
        }

        /// <summary>
        /// When a side has no more unplaced newcomers than places given up, its newcomers take the
        /// last of those places in order: with places a &lt; b &lt; c and two newcomers, they get b
        /// and c.
        /// </summary>
        private void GiveOutWhatOneSideGaveUp(PlayerId? side)
        {
            theirsAlone.Clear();
            foreach (Standing card in unmatched)
            {
                if (card.Zone.Owner == side)
                {
                    theirsAlone.Add(card);
                }
            }

            if (theirsAlone.Count == 0 || !ThePlacesTheOneGroupGaveUp(side))
            {
                return;
            }

            if (theirsAlone.Count > gaveUp.Count)
            {
                return;
            }

            int first = gaveUp.Count - theirsAlone.Count;
            for (int card = 0; card < theirsAlone.Count; card++)
            {
                inherited[theirsAlone[card].Id] = gaveUp[first + card];
            }
        }

        /// <summary>
        /// The untaken places one side gave up outside the groups newcomers arrived in, in order,
        /// when all of them belong to one group.
        /// </summary>
        private bool ThePlacesTheOneGroupGaveUp(PlayerId? side)
        {
            gaveUp.Clear();
            for (int place = 0; place < vacated.Count; place++)
            {
                ZoneAddress zone = vacated[place].Zone;
                // A null side accepts places of any owner.
                if (taken.Contains(place) || (side.HasValue && zone.Owner != side))
                {
                    continue;
                }

                if (theirs.Contains(zone))
                {
                    continue;
                }

                if (gaveUp.Count > 0)
                {
                    ZoneAddress held = vacated[gaveUp[0]].Zone;
                    if (zone.Owner != held.Owner || zone.Kind != held.Kind)
                    {
                        gaveUp.Clear();

                        return false;
                    }
                }

                Later(place);
            }

            return gaveUp.Count > 0;
        }

        /// <summary>
        /// Inserts a place into <c>gaveUp</c> in order.
        /// </summary>
        private void Later(int place)
        {
            int index = gaveUp.Count;
            while (index > 0 && After(gaveUp[index - 1], place))
            {
                index--;
            }
            gaveUp.Insert(index, place);
        }

        private bool After(int place, int than)
        {
            return Later(vacated[place], vacated[than]);
        }

        /// <summary>
        /// Orders by slot, then by index within the zone.
        /// </summary>
        private static bool Later(Standing card, Standing than)
        {
            return card.Zone.Slot > than.Zone.Slot ||
                (card.Zone.Slot == than.Zone.Slot && card.Place > than.Place);
        }

        /// <summary>A place two cards were guessed to come from is given to neither.</summary>
        private void Settle()
        {
            claims.Clear();
            foreach (KeyValuePair<EntityId, int> inherits in inherited)
            {
                if (!fromTheLog.Contains(inherits.Key))
                {
                    int count;
                    claims.TryGetValue(inherits.Value, out count);
                    claims[inherits.Value] = count + 1;
                }
            }

            dropped.Clear();
            // Two guesses on the same place both lose it, and so does a log match on that place,
            // even though log matches are never counted themselves.
            foreach (KeyValuePair<EntityId, int> inherits in inherited)
            {
                int count;
                if (claims.TryGetValue(inherits.Value, out count) && count > 1)
                {
                    dropped.Add(inherits.Key);
                }
            }

            for (int index = 0; index < dropped.Count; index++)
            {
                inherited.Remove(dropped[index]);
            }
            dropped.Clear();
        }

        /// <summary>
        /// Drops travels of cards no longer in a zone and of pieces no longer on a bearer.
        /// </summary>
        private void Prune()
        {
            dropped.Clear();
            foreach (KeyValuePair<EntityId, Travel> travel in travels)
            {
                if (!standing.Contains(travel.Key))
                {
                    dropped.Add(travel.Key);
                }
            }
            foreach (EntityId id in dropped)
            {
                travels.Remove(id);
            }

            dropped.Clear();
            foreach (EntityId id in equipping.Keys)
            {
                if (!hung.Contains(id))
                {
                    dropped.Add(id);
                }
            }
            foreach (EntityId id in dropped)
            {
                equipping.Remove(id);
            }
            dropped.Clear();
        }

        private void Step(float seconds)
        {
            Step(travels, seconds);
            Step(equipping, seconds);
            Due(seconds);
        }

        /// <summary>
        /// The sounds a move between groups makes: a draw as it sets out, else a flip and the
        /// landing cue of where it arrives.
        /// </summary>
        private static void Heard(ref Travel travel, Standing from, Standing to)
        {
            if (OneGroup(to.Zone, from.Zone))
            {
                return;
            }

            if (DuelPresenter.Stacked(from.Zone.Kind) && to.Zone.Kind == ZoneKind.Hand)
            {
                travel.Opening = SoundCue.CardDraw;

                return;
            }

            travel.Flips = to.Zone.Kind != ZoneKind.Reserve;
            travel.Landing = Landing(to.Zone.Kind);
        }

        /// <summary>What a card coming to rest in a group sounds like.</summary>
        public static SoundCue? Landing(ZoneKind kind)
        {
            switch (kind)
            {
                case ZoneKind.Army:
                    return SoundCue.PlayCreature;
                case ZoneKind.Legend:
                    return SoundCue.PlayLegend;
                case ZoneKind.Arena:
                    return SoundCue.PlayArena;
                case ZoneKind.TrapZone:
                    return SoundCue.TrapSet;
                case ZoneKind.Reserve:
                    return SoundCue.CardToReserve;
                case ZoneKind.Discard:
                case ZoneKind.Exile:
                    return SoundCue.CardToDiscard;
                case ZoneKind.Revealed:
                    return null;
                default:
                    return SoundCue.CardSlide;
            }
        }

        /// <summary>
        /// Plays the flip cue when a flipping travel's current leg turns the card over from its
        /// start pose.
        /// </summary>
        private static void Flipped(Travel travel)
        {
            if (travel.Flips && TurnsOver(travel.FromTurn, travel.Running.ToTurn))
            {
                Sounds.Play(SoundCue.CardFlip);
            }
        }

        private static void Sound(SoundCue? cue)
        {
            if (cue.HasValue)
            {
                Sounds.Play(cue.Value);
            }
        }

        /// <summary>Plays a cue once the given seconds have passed.</summary>
        private void Soon(SoundCue cue, float after)
        {
            soon.Add(new KeyValuePair<SoundCue, float>(cue, after));
        }

        /// <summary>
        /// Counts the queued cues down by the frame's seconds; due ones play and are removed, and
        /// the index steps back to stay on the next entry.
        /// </summary>
        private void Due(float seconds)
        {
            for (int index = 0; index < soon.Count; index++)
            {
                float remaining = soon[index].Value - seconds;
                if (remaining <= 0f)
                {
                    Sounds.Play(soon[index].Key);
                    soon.RemoveAt(index);
                    index--;
                }
                else
                {
                    soon[index] = new KeyValuePair<SoundCue, float>(soon[index].Key, remaining);
                }
            }
        }

        private void Step(Dictionary<EntityId, Travel> running, float seconds)
        {
            if (running.Count == 0)
            {
                return;
            }

            // Keys are copied into dropped first, because Carry removes or replaces entries.
            dropped.Clear();
            foreach (EntityId card in running.Keys)
            {
                dropped.Add(card);
            }
            foreach (EntityId card in dropped)
            {
                Travel travel = running[card];
                if (travel.Entity == null)
                {
                    running.Remove(card);
                    continue;
                }

                travel.Elapsed += seconds;
                Carry(running, card, travel);
            }
            dropped.Clear();
        }

        private void Carry(Dictionary<EntityId, Travel> running, EntityId card, Travel travel)
        {
            if (Carried(ref travel))
            {
                running.Remove(card);
            }
            else
            {
                running[card] = travel;
            }
        }

        /// <summary>Carries one a frame further; true once it has landed.</summary>
        private bool Carried(ref Travel travel)
        {
            // The opening cue and the first flip wait until the delay has passed, that is, until
            // Elapsed reaches zero.
            if (!travel.Opened && travel.Elapsed >= 0f)
            {
                travel.Opened = true;
                Sound(travel.Opening);
                Flipped(travel);
            }

            while (true)
            {
                Leg route = travel.Running;
                float taking = route.Taking(travel.Seconds);
                // A zero-second leg is done at once. A negative Elapsed is clamped to 0 by
                // SmoothStep, which holds the card at its start pose while it waits.
                float time = taking > 0f ? travel.Elapsed / taking : 1f;

                if (time < 1f - LegsEnd)
                {
                    float t = Mathf.SmoothStep(0f, 1f, time);
                    Put(travel.Entity, Vector3.Lerp(travel.From, route.To, t),
                        Quaternion.Slerp(travel.FromTurn, route.ToTurn, t),
                        Vector3.Lerp(travel.FromSize, route.ToSize, t),
                        Mathf.Lerp(travel.FromShown, route.ToShown, t));
                    Dress(travel, time > 0f && TurnsOver(travel.FromTurn, route.ToTurn));

                    return false;
                }

                // On the last leg the card snaps to its end pose and the landing cue plays.
                if (travel.Arriving)
                {
                    Leg rested = travel.Running;
                    Put(travel.Entity, rested.To, rested.ToTurn, rested.ToSize, rested.ToShown);
                    Sound(travel.Landing);

                    return true;
                }

                // Leftover time carries into the next leg, so a long frame can pass through
                // several legs.
                travel.TakeUpTheNextLeg();
                travel.Elapsed -= taking;
                Flipped(travel);
            }
        }

        /// <summary>
        /// True when the two backs point in opposite directions.
        /// </summary>
        private static bool TurnsOver(Quaternion from, Quaternion to)
        {
            return Vector3.Dot(from * Vector3.back, to * Vector3.back) < 0f;
        }

        /// <summary>
        /// Prioritises the model of a card that is turning over, unless the travel comes from
        /// Turn's in-place turns. It shows the glimpse while the card is on a leg before
        /// GlimpseLegs, and records both so Undress can take them off later.
        /// </summary>
        private void Dress(Travel travel, bool turning)
        {
            CardEntity card = travel.Entity;
            EntityId id = card.GetEntityId();

            if (turning && !travel.Clear && card.Model != null)
            {
                card.Model.Prioritise(true);
                turningNow.Add(id);
                dressed[id] = card;
            }

            if (travel.Glimpse.HasValue && travel.OnLeg < travel.GlimpseLegs)
            {
                card.Glimpsed(travel.Glimpse);
                glimpsingNow.Add(id);
                dressed[id] = card;
            }
        }

        /// <summary>
        /// Runs after every pass that can dress a card, so a card dressed this frame keeps it; the
        /// others lose their priority or their glimpse, and entries left with neither are dropped.
        /// </summary>
        private void Undress()
        {
            dropped.Clear();
            foreach (KeyValuePair<EntityId, CardEntity> worn in dressed)
            {
                CardEntity card = worn.Value;
                bool turning = turningNow.Contains(worn.Key);
                bool glimpsing = glimpsingNow.Contains(worn.Key);
                if (card != null)
                {
                    if (!turning && card.Model != null)
                    {
                        card.Model.Prioritise(false);
                    }
                    if (!glimpsing)
                    {
                        card.Glimpsed(null);
                    }
                }

                if (card == null || (!turning && !glimpsing))
                {
                    dropped.Add(worn.Key);
                }
            }
            foreach (EntityId id in dropped)
            {
                dressed.Remove(id);
            }
            dropped.Clear();
            turningNow.Clear();
            glimpsingNow.Clear();
        }

        private void Remember()
        {
            // Walked in the same order Begin does, so both see the same places.
            Walk(remembered);

            // was, hungAt and hungUnder are rebuilt from the snapshot.
            was.Clear();
            hungAt.Clear();
            hungUnder.Clear();
            foreach (Standing card in remembered)
            {
                was[card.Id] = card;

                IReadOnlyList<CardEntity> hanging = card.Entity.AttachedEquipment;
                for (int piece = 0; piece < hanging.Count; piece++)
                {
                    Standing hangs = new Standing(hanging[piece], card.Zone, piece);
                    hungAt[hangs.Id] = hangs;
                    hungUnder[hangs.Id] = card.Id;
                }
            }
        }

        /// <summary>
        /// Place is the index within the zone's card list.
        /// </summary>
        private void Walk(List<Standing> into)
        {
            into.Clear();
            IReadOnlyList<CardZone> zones = presenter.Zones;
            for (int group = 0; group < zones.Count; group++)
            {
                CardZone zone = zones[group];
                IReadOnlyList<CardEntity> cards = zone.Cards;
                for (int card = 0; card < cards.Count; card++)
                {
                    into.Add(new Standing(cards[card], zone.Address, card));
                }
            }
        }

        /// <summary>
        /// Drops everything remembered once the board being read changes.
        /// </summary>
        private void Forget()
        {
            remembered.Clear();
            was.Clear();
            hungAt.Clear();
            hungUnder.Clear();
            lostFaces.Clear();
            holding.Clear();
            travels.Clear();
            equipping.Clear();
            soon.Clear();
            fightingAttacker = null;
            fightingBlocker = null;
            Abandon();
            Undress();
            // drawn goes to zero rather than to the current count, so a later Advance with nonzero
            // Drawings runs Begin with nothing remembered; the other counters are synced.
            drawn = 0;
            released = presenter == null ? 0 : presenter.Releases;
            restood = presenter == null ? 0 : presenter.Restandings;
            sought = presenter == null ? 0 : presenter.Seeks;
        }

        /// <summary>
        /// Cards that change their resting shape without changing which zone holds them.
        /// </summary>
        private void Turn()
        {
            Walk(restanding);

            CardEntity held = presenter.Held;
            rising.Clear();
            foreach (Standing arrival in restanding)
            {
                Standing card = arrival;
                Standing was;
                // Held cards, cards held up, and cards unknown last frame are left as they are.
                if (card.Entity == held || holding.ContainsKey(card.Id) || !this.was.TryGetValue(card.Id, out was))
                {
                    continue;
                }

                // Already doing what the new state says is left alone.
                Travel running;
                bool moving = travels.TryGetValue(card.Id, out running);
                if (moving && running.Rests(card))
                {
                    continue;
                }

                // Unchanged since last frame: in a reserve, or in a trap zone during a replay, a
                // running travel is dropped so the card settles at once.
                if (was.Rests(card))
                {
                    if (moving && Restood(card.Zone.Kind))
                    {
                        travels.Remove(card.Id);
                    }

                    continue;
                }

                if (card.Zone.Kind != ZoneKind.Reserve)
                {
                    travels[card.Id] = Travel.Along(card.Entity, was, Route(was, card, false), TravelSeconds);

                    continue;
                }

                // A reserve card turns over in place, on the side nearer the viewer.
                Vector3 towardTheViewer = TowardTheViewer(card.Entity);
                // depth: how much nearer the viewer the new pose is than the old one.
                float depth = Vector3.Dot(card.Position - was.Position, towardTheViewer);
                if (Mathf.Abs(depth) < Instant)
                {
                    travels[card.Id] = Travel.Along(card.Entity, was, Route(was, card, false), TravelSeconds);

                    continue;
                }

                bool nearer = depth > 0f;
                Leg unchanged = new Leg(card.Position, card.Rotation, card.Size, card.Shown);
                // Nearer: move into place first, then turn over. Farther: turn over where it was,
                // then move back.
                Leg turnedOver = nearer
                    ? new Leg(card.Position, was.Rotation, card.Size, card.Shown)
                    : new Leg(was.Position, card.Rotation, card.Size, card.Shown);
                Leg[] route = TurnsOver(was.Rotation, card.Rotation) ? new[] { turnedOver, unchanged } : new[] { unchanged };
                Travel travel = Travel.Along(card.Entity, was, route, TravelSeconds);
                // A Clear travel does not prioritise the model, and marks the travels that rising
                // cards wait for.
                travel.Clear = true;
                travels[card.Id] = travel;

                // A card coming toward the viewer waits until the ones going away have gone.
                if (nearer)
                {
                    rising.Add(card.Id);
                }
            }

            // hold is the longest remaining Clear travel outside rising; one going away with 0.3 s
            // left makes every rising card wait 0.3 s.
            float hold = 0f;
            foreach (KeyValuePair<EntityId, Travel> running in travels)
            {
                if (!rising.Contains(running.Key) && running.Value.Clear)
                {
                    hold = Mathf.Max(hold, Remaining(running.Value));
                }
            }
            foreach (EntityId card in rising)
            {
                Travel travel = travels[card];
                travel.Elapsed = -hold;
                travels[card] = travel;
            }
        }

        /// <summary>
        /// The zones a change of shape in place is settled at once in: the reserve, and the trap
        /// zones under a replay.
        /// </summary>
        private bool Restood(ZoneKind kind)
        {
            return kind == ZoneKind.Reserve || (kind == ZoneKind.TrapZone && presenter.Replaying);
        }

        /// <summary>
        /// Toward the viewer from the card's zone: the backward axis of the card's holder's
        /// parent, else of the presenter.
        /// </summary>
        private Vector3 TowardTheViewer(CardEntity card)
        {
            Transform parent = card.transform.parent;
            Transform grandparent = parent == null ? null : parent.parent;
            return -(grandparent != null ? grandparent : presenter.transform).forward;
        }

        /// <summary>
        /// A card let go is carried from where the hand put it: one in flight keeps going to where
        /// it was going, one at rest glides back to where it rests.
        /// </summary>
        private void CarryBack()
        {
            CardEntity card;
            Vector3 position;
            Quaternion rotation;
            Vector3 size;
            if (!presenter.LetGoFrom(out card, out position, out rotation, out size))
            {
                return;
            }

            Standing now;
            if (!StandingNow(card, out now))
            {
                return;
            }

            Standing carried = new Standing(now, position, rotation, size);
            EntityId id = now.Id;

            Travel running;
            // A card in flight restarts its legs from the pose it was let go at, keeping its cues.
            if (travels.TryGetValue(id, out running))
            {
                Travel travel = Travel.Along(card, carried, running.Legs, running.Seconds);
                travel.Opening = running.Opening;
                travel.Flips = running.Flips;
                travel.Landing = running.Landing;
                travels[id] = travel;

                return;
            }

            // A card let go exactly where it rests needs nothing.
            if (carried.Rests(now))
            {
                return;
            }

            Travel back = Travel.Along(card, carried, BackTo(carried, now), TravelSeconds);
            back.Landing = SoundCue.CardSlide;
            back.Flips = true;
            travels[id] = back;
        }

        /// <summary>
        /// A card let go upside down relative to its rest is lifted, turned back in the air and set
        /// down; otherwise it slides straight back.
        /// </summary>
        private Leg[] BackTo(Standing from, Standing now)
        {
            Leg backTo = new Leg(now.Position, now.Rotation, now.Size, now.Shown);
            if (!TurnsOver(from.Rotation, now.Rotation))
            {
                return new[] { backTo };
            }

            Vector3 lifted = now.Position + Up * Lift(from.Size, now.Size);

            return new[]
            {
                new Leg(lifted, TurnedOver(now.Rotation), now.Size, now.Shown),
                new Leg(lifted, now.Rotation, now.Size, now.Shown),
                backTo,
            };
        }

        /// <summary>
        /// Finds the card's zone and index now by scanning the zones.
        /// </summary>
        private bool StandingNow(CardEntity card, out Standing now)
        {
            IReadOnlyList<CardZone> zones = presenter.Zones;
            for (int group = 0; group < zones.Count; group++)
            {
                CardZone zone = zones[group];
                IReadOnlyList<CardEntity> cards = zone.Cards;
                for (int place = 0; place < cards.Count; place++)
                {
                    if (cards[place] == card)
                    {
                        now = new Standing(card, zone.Address, place);

                        return true;
                    }
                }
            }

            now = default(Standing);

            return false;
        }

        /// <summary>
        /// Puts a card at a world position, rotation and size, and fades it to how much is shown.
        /// </summary>
        private static void Put(CardEntity entity, Vector3 position, Quaternion rotation,
            Vector3 size, float shown)
        {
            Transform self = entity.transform;
            self.SetPositionAndRotation(position, rotation);

            Transform parent = self.parent;
            // World size is turned into local scale by dividing by the parent's lossy scale on
            // each axis: size (0.5, 0.7, 0.01) under a parent of (0.5, 0.5, 1) gives (1, 1.4,
            // 0.01).
            Vector3 outer = parent == null ? Vector3.one : parent.lossyScale;
            self.localScale = new Vector3(
                Inside(size.x, outer.x), Inside(size.y, outer.y), Inside(size.z, outer.z));
            entity.Model.Fade(shown);
        }

        /// <summary>
        /// A zero parent axis gives zero instead of dividing by zero.
        /// </summary>
        private static float Inside(float size, float outer)
        {
            return outer == 0f ? 0f : size / outer;
        }

        /// <summary>
        /// A zone with no count yet counts as zero.
        /// </summary>
        private static int Held(Dictionary<ZoneAddress, int> counts, ZoneAddress zone)
        {
            int seen;
            return counts.TryGetValue(zone, out seen) ? seen : 0;
        }

        /// <summary>Where and how a card rests in a zone.</summary>
        private struct Standing
        {
            internal readonly CardEntity Entity;
            internal readonly EntityId Id;
            internal readonly ZoneAddress Zone;
            /// <summary>
            /// Index in the zone's card list at the time of the walk.
            /// </summary>
            internal readonly int Place;
            internal readonly bool Blank;
            /// <summary>
            /// The card's identity; the code reads its Value after a Blank check.
            /// </summary>
            internal readonly CardInstanceId? Card;
            /// <summary>
            /// World pose and world (lossy) scale, plus how much of the model is shown.
            /// </summary>
            internal readonly Vector3 Position;
            internal readonly Quaternion Rotation;
            internal readonly Vector3 Size;
            internal readonly float Shown;

            internal Standing(CardEntity card, ZoneAddress zone, int place)
            {
                Transform self = card.transform;
                Entity = card;
                Id = card.GetEntityId();
                Zone = zone;
                Place = place;
                Blank = card.IsBlank;
                Card = card.Id;
                Position = self.position;
                Rotation = self.rotation;
                Size = self.lossyScale;
                Shown = card.Model.Shown;
            }

            /// <summary>
            /// Same card and place at another pose.
            /// </summary>
            internal Standing(Standing place, Vector3 position, Quaternion rotation, Vector3 size)
                : this(place, position, rotation, size, place.Shown)
            {
            }

            internal Standing(Standing place, Vector3 position, Quaternion rotation, Vector3 size, float shown)
            {
                Entity = place.Entity;
                Id = place.Id;
                Zone = place.Zone;
                Place = place.Place;
                Blank = place.Blank;
                Card = place.Card;
                Position = position;
                Rotation = rotation;
                Size = size;
                Shown = shown;
            }

            /// <summary>
            /// Exact equality, with no tolerance, so any drift counts as a change.
            /// </summary>
            internal bool Rests(Standing card)
            {
                return Position == card.Position && Rotation == card.Rotation && Size == card.Size &&
                    Shown == card.Shown;
            }
        }

        /// <summary>A zone as the log names it: a player's, or nobody's.</summary>
        private struct Spot
        {
            /// <summary>
            /// False for a zone the log named in a way Where does not map; such a Spot matches no
            /// zone and is the same as no other Spot.
            /// </summary>
            internal bool Known;
            internal bool Nobodys;
            internal PlayerId Owner;
            internal ZoneKind Kind;

            internal static Spot Of(PlayerId owner, ZoneKind kind)
            {
                return new Spot { Known = true, Owner = owner, Kind = kind };
            }

            internal static Spot Shared(ZoneKind kind)
            {
                return new Spot { Known = true, Nobodys = true, Kind = kind };
            }

            internal bool Is(ZoneAddress zone)
            {
                if (!Known || zone.Kind != Kind)
                {
                    return false;
                }

                if (Nobodys)
                {
                    return !zone.Owner.HasValue;
                }

                return zone.Owner.HasValue && zone.Owner.Value == Owner;
            }

            /// <summary>
            /// Two log zones are the same only when both are known, of one kind, and either both
            /// shared or owned by the same player.
            /// </summary>
            internal bool Same(Spot other)
            {
                return Known && other.Known && Kind == other.Kind && Nobodys == other.Nobodys &&
                    (Nobodys || Owner == other.Owner);
            }
        }

        /// <summary>One stretch of a route, taking its own seconds or the route's.</summary>
        private struct Leg
        {
            internal readonly Vector3 To;
            internal readonly Quaternion ToTurn;
            internal readonly Vector3 ToSize;
            internal readonly float ToShown;
            internal readonly float Seconds;

            /// <summary>
            /// Marks a leg that takes the route's Seconds; Taking swaps in that value.
            /// </summary>
            internal const float TheRoutes = -1f;

            internal Leg(Vector3 to, Quaternion turn, Vector3 size, float shown)
                : this(to, turn, size, shown, TheRoutes)
            {
            }

            internal Leg(Vector3 to, Quaternion turn, Vector3 size, float shown, float seconds)
            {
                To = to;
                ToTurn = turn;
                ToSize = size;
                ToShown = shown;
                Seconds = seconds;
            }

            internal float Taking(float route)
            {
                return Seconds >= 0f ? Seconds : route;
            }

            /// <summary>
            /// Same target held over a new duration; used for waits and holds.
            /// </summary>
            internal Leg Over(float seconds)
            {
                return new Leg(To, ToTurn, ToSize, ToShown, seconds);
            }
        }

        /// <summary>A card on its way along a route.</summary>
        private struct Travel
        {
            internal CardEntity Entity;
            internal Vector3 From;
            internal Quaternion FromTurn;
            internal Vector3 FromSize;
            internal float FromShown;
            internal Leg[] Legs;
            internal int OnLeg;
            /// <summary>
            /// Seconds into the current leg; negative while waiting to set out.
            /// </summary>
            internal float Elapsed;
            /// <summary>
            /// Seconds for legs marked TheRoutes.
            /// </summary>
            internal float Seconds;
            internal CardFace? Glimpse;
            /// <summary>
            /// The glimpse shows while OnLeg is below this count.
            /// </summary>
            internal int GlimpseLegs;
            /// <summary>
            /// Cue played when the travel sets out; Flips plays the flip cue on turning legs;
            /// Landing plays on arrival.
            /// </summary>
            internal SoundCue? Opening;
            internal bool Flips;
            internal SoundCue? Landing;
            /// <summary>
            /// Set once the delay has passed and the opening cue has had its chance.
            /// </summary>
            internal bool Opened;
            /// <summary>
            /// Marks an in-place turn from Turn.
            /// </summary>
            internal bool Clear;
            /// <summary>
            /// Where the travel set out, kept after From moves on, for Aloft.
            /// </summary>
            internal Vector3 SetOutAt;
            internal Quaternion SetOutTurn;
            internal bool SetOut;

            internal Leg Running
            {
                get { return Legs[OnLeg]; }
            }

            internal bool Arriving
            {
                get { return OnLeg + 1 >= Legs.Length; }
            }

            /// <summary>
            /// A travel that starts now from the given pose.
            /// </summary>
            internal static Travel Along(CardEntity card, Standing from, Leg[] legs, float seconds)
            {
                return new Travel
                {
                    Entity = card,
                    From = from.Position,
                    FromTurn = from.Rotation,
                    FromSize = from.Size,
                    FromShown = from.Shown,
                    SetOutAt = from.Position,
                    SetOutTurn = from.Rotation,
                    SetOut = true,
                    Legs = legs,
                    OnLeg = 0,
                    Elapsed = 0f,
                    Seconds = seconds,
                };
            }

            /// <summary>
            /// Whether the route ends exactly at the card's pose.
            /// </summary>
            internal bool Rests(Standing card)
            {
                Leg last = Legs[Legs.Length - 1];
                return last.To == card.Position && last.ToTurn == card.Rotation && last.ToSize == card.Size &&
                    last.ToShown == card.Shown;
            }

            /// <summary>
            /// Makes the finished leg's end the start of the next leg.
            /// </summary>
            internal void TakeUpTheNextLeg()
            {
                Leg done = Legs[OnLeg];
                From = done.To;
                FromTurn = done.ToTurn;
                FromSize = done.ToSize;
                FromShown = done.ToShown;
                OnLeg++;
            }
        }

        /// <summary>
        /// A pile, how many cards go in, under it or on top, and the latest time one gets in.
        /// </summary>
        private struct Burial
        {
            internal Spot Deck;
            internal float At;
            internal int Count;
        }

        /// <summary>
        /// When a drawn card's last leg starts and how long that leg takes.
        /// </summary>
        private struct HandStep
        {
            internal float At;
            internal float Seconds;
        }

        /// <summary>
        /// A hand blank held up: the used card, its owner, the face shown and the raised pose.
        /// </summary>
        private struct Holding
        {
            internal CardEntity Entity;
            internal CardInstanceId Card;
            internal PlayerId Owner;
            internal CardFace Face;
            internal Leg At;
        }

        /// <summary>
        /// A card taken over: last frame's pose, the pile it goes to, and whether it goes under.
        /// </summary>
        private struct Leaving
        {
            internal Standing Was;
            internal Spot Onto;
            internal bool Bottom;
        }

        /// <summary>
        /// One card move from the log: Named moves carry the card, Hung ones came off a bearer,
        /// Bottom ones go under the pile.
        /// </summary>
        private struct Move
        {
            internal bool Named;
            internal CardInstanceId Card;
            internal Spot From;
            internal Spot To;
            internal bool Hung;
            internal bool Bottom;
        }

        /// <summary>
        /// A recycled blank: the pile top it comes back from, its legs out to the pile, the pile
        /// itself, and whether it goes under.
        /// </summary>
        private struct Recycled
        {
            internal Standing Top;
            internal Leg[] Back;
            internal Spot Deck;
            internal bool Bottom;
        }
    }
}
