/*
 * Drives a UI Toolkit collection screen with three views: a scrolling shelf of binder covers, one
 * binder opened as a book, and a large inspected card with owned counts per finish. The book shows
 * two facing pages or one face at a time, depending on how much room the pages holder has. The
 * catalogue is read once through Binders, Holds decides what counts as held, and bumping the held
 * generation makes each FaceView redraw on its next Show. Turns come from buttons, arrow keys,
 * swipes and cover presses; animated ones are polled every 16 ms into Pose and Fold, which lay
 * three Strip columns over the pages, and Settle lowers them and redraws. Back unwinds in order:
 * the inspected card, then the open binder, then the leave callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Badlands.Unity.Presentation.LiveCard;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Card Collection: a shelf of binders, one open binder split between two pages, and a
    /// card inspected large. It fills the hosting document - the top bar with Back to
    /// return, the shelf or the binder under it. The route observes <see cref="Back"/>,
    /// which Escape reaches as well, so leaving the collection walks back the same way.
    /// </summary>
    public sealed class CollectionScreen
    {
        public const string TitleWord = "COLLECTION";
        /// <summary>
        /// Formats for the page indicator: Count fills the first with one page number and the
        /// total, and the second with the first and last page of a spread and the total.
        /// </summary>
        public const string PageShape = "PAGE {0} OF {1}";
        public const string PagesShape = "PAGES {0}–{1} OF {2}";
        public const string FrontCoverWord = "FRONT COVER";
        public const string BackCoverWord = "BACK COVER";
        public const string CollectedWord = "COLLECTED";
        public const string OwnedWord = "OWNED";
        public const string CloseWord = "CLOSE";
        /// <summary>
        /// Name given to the first shelf stand built by Shelve; later stands are named shelf-1,
        /// shelf-2 and so on.
        /// </summary>
        public const string BindersName = "binders";
        public const string CoverClass = "binder-cover";
        public const string PocketClass = "binder__pocket";
        /// <summary>
        /// Class that ShowSide sets on a pocket whose card the current Holds does not count as
        /// held; Pocket.Missing reads it back.
        /// </summary>
        public const string MissingClass = "binder__pocket--missing";
        /// <summary>
        /// Fit never returns a pocket wider than MostPocket. FacingFits shows two pages only when
        /// the two-page fit reaches LeastPocket, so a book narrower than that drops to one face at
        /// a time.
        /// </summary>
        public const float MostPocket = 170f;
        public const float LeastPocket = 95f;
        /// <summary>
        /// PagePadding, Binding, PocketGap and RingsClear are the page's fixed margins. Fit
        /// subtracts them and PageWidth and PageHeight add them back, so all of these must change
        /// together.
        /// </summary>
        public const float PagePadding = 16f;
        public const float Binding = 14f;
        public const float PocketGap = 8f;
        public const float Sleeve = 4f;
        /// <summary>
        /// Gap between the facing pages. Fit deducts it only when there are two sides, and during a
        /// turn the first strip's hinge travels across it.
        /// </summary>
        public const float SpineWidth = 34f;
        public const float RingsClear = 32f;
        /// <summary>
        /// Minimum horizontal travel, in panel pixels, for a released press to count as a swipe.
        /// Swipe also needs the travel to be at least one and a half times the vertical travel.
        /// </summary>
        public const float SwipeDistance = 60f;
        /// <summary>
        /// Length of an animated turn in real seconds. The scheduled pose divides the elapsed
        /// realtimeSinceStartup by this, so the frame rate does not change how long a turn lasts.
        /// </summary>
        public const float TurnSeconds = 0.7f;
        /// <summary>
        /// Degrees by which neighbouring columns of a page leaf run ahead of or behind each other
        /// at mid-turn. Fold scales it by sin(t·π), so the stagger is zero at both ends of the
        /// turn.
        /// </summary>
        public const float TurnLead = 38f;
        /// <summary>
        /// Bounds for the inspected card's width. SizeLarge clamps its height-derived width into
        /// this range, and uses the lower bound before the inspect view has a height.
        /// </summary>
        public const float MostLarge = 400f;
        public const float LeastLarge = 200f;

        private readonly Func<CardCatalogue> catalogue;
        private readonly MenuSession session;
        private readonly Func<bool> leave;
        private readonly VisualElement root;
        private readonly ScrollView shelf;
        /// <summary>
        /// binder is the whole open-book view; holder is the area whose content size Resize
        /// measures; book holds the pages and is the element Lie translates.
        /// </summary>
        private readonly VisualElement binder;
        private readonly VisualElement holder;
        private readonly VisualElement book;
        private readonly VisualElement spine;
        private readonly VisualElement rings;
        private readonly FaceView left;
        private readonly FaceView right;
        /// <summary>
        /// Built lazily by Sheet: the strips' front and back faces, interleaved as front0, back0,
        /// front1, back1, front2, back2. These are offered to the two pages as a pool of
        /// already-drawn cards to take from.
        /// </summary>
        private FaceView[] sheet;
        private readonly BinderArt.MoreBelow more;
        private readonly BinderArt.CastShadow cast;
        private readonly BinderArt.Threads threads;
        private readonly Strip[] strips = new Strip[3];
        /// <summary>
        /// The x positions where strip columns 1 and 2 hinge onto the column before them. Fold
        /// refills this list on every call, and Uncovered reads it within the same call.
        /// </summary>
        private readonly List<float> joins = new List<float>();
        private readonly Label subject;
        private readonly VisualElement divider;
        private readonly VisualElement inspect;
        private readonly VisualElement largeCard;
        private readonly Label largeName;
        private readonly Label largeNumber;
        private readonly Label largeFinish;
        /// <summary>
        /// Shelf covers keyed by set code, compared ordinally. Shelve refills it on each rebuild,
        /// and DrawCovers finds the tally labels through it.
        /// </summary>
        private readonly Dictionary<string, VisualElement> covers = new Dictionary<string, VisualElement>(StringComparer.Ordinal);
        private readonly Dictionary<Finish, VisualElement> ownedRows = new Dictionary<Finish, VisualElement>();
        private readonly Dictionary<Finish, Label> ownedCounts = new Dictionary<Finish, Label>();
        private IReadOnlyList<Binder> binders;
        private Func<CatalogueEntry, Finish, bool> holds;
        /// <summary>
        /// A generation number bumped whenever Holds is set. Each FaceView records the value it
        /// last drew for, so a change in what counts as held redraws a face even when its binder
        /// and face are unchanged.
        /// </summary>
        private int held;
        private int perShelf;
        /// <summary>
        /// Filled when Binders is first read, and handed to each pocket's MenuCardFace as the pages
        /// are built. Stock replaces the binders but leaves these as they were.
        /// </summary>
        private IReadOnlyList<string> keywords = Array.Empty<string>();
        /// <summary>
        /// Pocket width in pixels until Resize measures the pages holder. At 130, PageWidth gives a
        /// page 476 pixels wide.
        /// </summary>
        private float pocketWidth = 130;
        /// <summary>
        /// Where the current press went down. It is null when the press began with no binder open
        /// or with a card inspected; the release of such a press is not treated as a swipe.
        /// </summary>
        private Vector2? pressedAt;
        /// <summary>
        /// Set on release when the press turned the pages. The next pocket or cover click clears
        /// it, so the click that ends a swipe does not also inspect a card or turn again. A new
        /// press clears it too.
        /// </summary>
        private bool swiped;
        /// <summary>
        /// The scheduled item driving an animated turn. It is null when no turn is playing,
        /// including while HoldTurn keeps the strips raised at a fixed point.
        /// </summary>
        private IVisualElementScheduledItem turning;
        private float turnBegan;
        /// <summary>
        /// The positions a turn runs from and to. They are kept apart from Position, which already
        /// holds the destination, so Fold can tell which faces lie under the turning leaf and which
        /// lie on it.
        /// </summary>
        private int turnFrom;
        private int turnTo;
        /// <summary>
        /// The progress Fold last drew, so that Resize can lay out the same moment of a turn again
        /// at a new pocket width.
        /// </summary>
        private float posed;

        public CollectionScreen(
            VisualElement root,
            Func<CardCatalogue> catalogue,
            MenuSession session,
            Func<bool> back)
        {
            // Every dependency is required. The back callback is stored as leave and is consulted
            // only once Back has nothing of its own left to close.
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            this.catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            leave = back ?? throw new ArgumentNullException(nameof(back));

            // The top bar's Back button calls this screen's Back, so it closes the inspected card
            // or the binder before leaving the screen.
            Chrome = new TopBarScreen(root, TitleWord, Back);
            subject = root.Q<Label>("subject");
            divider = root.Q("divider");
            shelf = root.Q<ScrollView>("shelf");
            binder = root.Q("binder");
            holder = root.Q("pages");
            book = root.Q("book");
            TurnBack = root.Q<Button>("turn-back");
            TurnOn = root.Q<Button>("turn-on");
            Indicator = root.Q<Label>("page-count");
            inspect = root.Q("inspect");
            largeCard = root.Q("inspect-card");
            largeName = root.Q<Label>("inspect-name");
            largeNumber = root.Q<Label>("inspect-number");
            largeFinish = root.Q<Label>("inspect-finish");
            CloseButton = root.Q<Button>("inspect-close");
            // Every element the screen fills is looked up by name first and checked in one place,
            // so a layout missing any of them fails at construction rather than on first use.
            if (subject == null || divider == null || shelf == null || binder == null || holder == null ||
                book == null || TurnBack == null || TurnOn == null || Indicator == null ||
                inspect == null || largeCard == null || largeName == null || largeNumber == null ||
                largeFinish == null || CloseButton == null)
            {
                throw new InvalidOperationException(
                    "screens/Collection.uxml is missing an element this screen fills: " +
                    "shelf, binder, pages, book, turn-back, turn-on, page-count and the " +
                    "inspect view, and its TopBar names subject and divider");
            }

            VisualElement status = root.Q("status");
            // The status element is optional: when the layout has one it is hidden, and otherwise
            // nothing happens.
            if (status != null) status.style.display = DisplayStyle.None;

            // Built now so the keywords are known before the pockets are.
            _ = Binders;
            left = new FaceView(this, "page-left", rightHand: false, pressable: true);
            // The left page is bound with its spine on the right. The right page keeps the
            // default, with its holes on the left.
            left.Bind(spineLeft: false);
            spine = new VisualElement { name = "spine", pickingMode = PickingMode.Ignore };
            spine.AddToClassList("binder__spine");
            right = new FaceView(this, "page-right", rightHand: true, pressable: true);
            rings = new BinderArt.Rings { name = "rings" };
            rings.AddToClassList("binder__rings");
            cast = new BinderArt.CastShadow { name = "cast" };
            // Children are added in drawing order: the pages and spine, then the rings and cast
            // shadow over them, then the strips. The threads go in after strip 0, so they draw
            // over the first column but under the other two.
            book.Add(left.Root);
            book.Add(spine);
            book.Add(right.Root);
            threads = new BinderArt.Threads { name = "threads" };
            book.Add(rings);
            book.Add(cast);
            for (int column = 0; column < strips.Length; column++)
            {
                strips[column] = new Strip(this, column);
                book.Add(strips[column].Holder);
                if (column == 0) book.Add(threads);
            }
            more = new BinderArt.MoreBelow { name = "more" };
            more.AddToClassList("collection__more");
            // The scroll prompt lives in the shelf's parent rather than in the scroll content, so
            // it stays in place while the shelf scrolls. KeepMore positions it from the shelf's
            // own layout rectangle.
            shelf.parent.Add(more);

            // Scrolling can bring the last shelf that holds binders into view, so the prompt is
            // re-evaluated on each change of the scroller.
            shelf.verticalScroller.valueChanged +=
                delegate(float _) { KeepMore(); };

            // A change in the shelf's size may change how many covers fit on a row. Restock
            // recomputes this and rebuilds the shelves only when needed.
            shelf.RegisterCallback<GeometryChangedEvent>(
                delegate(GeometryChangedEvent _) { Restock(); });
            TurnBack.clicked += delegate { Turn(-1); };
            TurnOn.clicked += delegate { Turn(1); };
            // The pages holder's content size decides the pocket width and whether the pages face
            // each other. Resize ignores sizes that are not laid out yet.
            holder.RegisterCallback<GeometryChangedEvent>(
                delegate(GeometryChangedEvent _) { Resize(holder.contentRect.width, holder.contentRect.height); });

            // Cards are inspected by clicking them, so a press that travels far enough
            // swipes the pages instead.
            root.RegisterCallback<PointerDownEvent>(Pressed, TrickleDown.TrickleDown);
            // Both handlers run in the trickle-down phase, ahead of the pockets and covers
            // underneath. This way swiped is already set when the click that ends the press
            // reaches them.
            root.RegisterCallback<PointerUpEvent>(Released, TrickleDown.TrickleDown);
            // Builds the finish rows that the inspect view fills, and throws if the layout has no
            // inspect-owned element.
            Owned(root.Q("inspect-owned"));
            MenuWords.Put(CloseButton.Q<Label>(), CloseWord);
            CloseButton.clicked += delegate { CloseCard(); };
            inspect.RegisterCallback<PointerDownEvent>(
                delegate(PointerDownEvent pressed)
                {
                    // Only a press on the backdrop itself or on the inspect-row container closes
                    // the card. A press on the large card or its labels has a child as its target,
                    // so the card stays open.
                    if (pressed.target == inspect || pressed.target == root.Q("inspect-row")) CloseCard();
                });
            inspect.RegisterCallback<GeometryChangedEvent>(
                delegate(GeometryChangedEvent _) { SizeLarge(); });
            // Four covers per shelf is only a starting count: the shelf's first geometry change
            // measures the real width, and Restock rebuilds if the count differs. Size then lays
            // out the pages at the default pocket width.
            Shelve(4);
            Size();
            ShowShelf();
        }

        public TopBarScreen Chrome { get; }
        /// <summary>
        /// The first shelf stand, replaced on each Shelve.
        /// </summary>
        public VisualElement Shelf { get; private set; }
        public Button TurnBack { get; }
        public Button TurnOn { get; }
        public Label Indicator { get; }
        public Button CloseButton { get; }

        public IReadOnlyList<Binder> Binders
        {
            get
            {
                // The catalogue is read only on first access. A null catalogue leaves the keywords
                // empty and passes null printings to Binder.Of. Stock later replaces the list
                // without reading the catalogue again.
                if (binders == null)
                {
                    CardCatalogue current = catalogue();
                    keywords = current?.Keywords ?? Array.Empty<string>();
                    binders = Binder.Of(current?.Printings);
                }
                return binders;
            }
        }

        public IReadOnlyDictionary<string, VisualElement> CoverOf => covers;
        public int PerShelf => perShelf;
        public Binder Open { get; private set; }
        public bool Facing { get; private set; } = true;
        public int Position { get; private set; }
        /// <summary>
        /// Facing pages count in spreads, while single pages count only the non-blank faces. The
        /// same binder therefore has different position ranges in the two modes, and Carry
        /// translates between them.
        /// </summary>
        public int Positions => Open == null ? 0 : Facing ? Open.Spreads : SingleFaces.Count;
        public float PocketWidth => pocketWidth;

        public IReadOnlyList<BinderFace> SingleFaces
        {
            get
            {
                // A new list is built on each read, skipping Blank faces. Callers that index it
                // repeatedly, such as Carry, keep one copy rather than reading it again.
                List<BinderFace> flat = new List<BinderFace>();
                if (Open != null)
                {
                    foreach (BinderFace each in Open.Faces)
                    {
                        if (each.Kind != BinderFaceKind.Blank) flat.Add(each);
                    }
                }
                return flat;
            }
        }

        /// <summary>
        /// Single-page mode has no left face. Its one face is reported as the right face, taken
        /// from SingleFaces at Position.
        /// </summary>
        public BinderFace? LeftFace => Open == null || !Facing ? (BinderFace?)null : Open.Left(Position);

        public BinderFace? RightFace => Open == null ? (BinderFace?)null
            : Facing ? Open.Right(Position) : SingleFaces[Position];

        public IReadOnlyList<Pocket> Pockets
        {
            get
            {
                // The left page's nine pockets come first, then the right page's, each page in
                // row-major order.
                List<Pocket> pockets = new List<Pocket>(left.Pockets);
                pockets.AddRange(right.Pockets);
                return pockets;
            }
        }

        /// <summary>
        /// Strip.Pose shows the strips and only Lower hides them. Fold poses column 0 on every
        /// call, so its display alone tells whether a turn is on screen, whether it is playing or
        /// held.
        /// </summary>
        public bool Turning => strips[0].Holder.style.display == DisplayStyle.Flex;

        public BinderSlot Inspected { get; private set; }
        /// <summary>
        /// Reads the live card that Inspect placed in largeCard; null while nothing is inspected.
        /// </summary>
        public LiveCardElement Large => Inspected == null ? null : LiveCardElement.In(largeCard);
        public IReadOnlyDictionary<Finish, Label> OwnedCounts => ownedCounts;

        /// <summary>
        /// Whether one finish row is on show - a card gets a row only for the finishes it
        /// is printed in.
        /// </summary>
        public bool ShowsOwned(Finish finish) => ownedRows[finish].style.display != DisplayStyle.None;

        /// <summary>The holdings, as the session last received them.</summary>
        public Collection Holdings => new Collection(session.Inventory?.Collection);

        /// <summary>
        /// What counts as held - for the binder tallies and the printed pages alike. The
        /// tallies and pages are redrawn when this changes. Defaults to the session's
        /// collection.
        /// </summary>
        public Func<CatalogueEntry, Finish, bool> Holds
        {
            // With no override, a card counts as held when the session's holdings own at least one
            // copy in that finish. The holdings are rebuilt from the session on each call.
            get { return holds ?? ((CatalogueEntry card, Finish finish) => Holdings.Owned(card, finish) > 0); }
            set
            {
                // Setting null returns to the session-based default. The generation is bumped
                // before the redraws, so each FaceView sees its cached drawing as stale.
                holds = value;
                held++;
                DrawCovers();
                Draw();
            }
        }

        /// <summary>Whether a book this size is shown across two halves rather than one at a time.</summary>
        public static bool FacingFits(float width, float height) => Fit(width, height, 2) >= LeastPocket;

        /// <summary>
        /// How wide a pocket is for the space given: as large as three rows and three
        /// columns allow on the given number of pages, in five-pixel steps.
        /// </summary>
        public static float Fit(float width, float height, int sides)
        {
            // Only facing pages pay for the spine. Example at 1200 wide with two sides:
            // (1200−34)/2 = 583; less 32+14+16 leaves 521; a third of that is 173.7, less the gap
            // 165.7. If the height allows more, capping at 170 keeps 165.7 and the five-pixel
            // floor gives 165.
            float gutter = sides > 1 ? SpineWidth : 0;
            // At 700 wide, two sides give (333−62)/3−8 = 82.3, floored to 80. That is below
            // LeastPocket, so FacingFits picks one page.
            float byWidth = ((width - gutter) / sides - RingsClear - Binding - PagePadding) / 3 - PocketGap;
            float byHeight = ((height - RingsClear - PagePadding) / 3 - PocketGap) * MenuCardFace.Aspect;
            float largest = Mathf.Min(MostPocket, Mathf.Min(byWidth, byHeight));
            // The result is at least 5, even when the space is far too small or negative.
            return Mathf.Max(5, Mathf.Floor(largest / 5) * 5);
        }

        /// <summary>
        /// The inverse of Fit's per-side width term: 46 equals RingsClear plus Binding, so a page
        /// is 3·pocket + 86 wide. At pocket 165 that is 581, within the 583 that Fit allowed; at
        /// 130 it is 476.
        /// </summary>
        public static float PageWidth(float pocket) => 46 + 3 * (pocket + PocketGap) + PagePadding;

        /// <summary>What a page is tall with this pocket in it.</summary>
        public static float PageHeight(float pocket) =>
            RingsClear + 3 * (MenuCardFace.Height(pocket) + PocketGap) + PagePadding;

        /// <summary>
        /// Fresh printings arrived from the server, so the shelf is rebuilt from them.
        /// </summary>
        public void Stock(IEnumerable<CatalogueEntry> printings)
        {
            // Only the binder list is replaced. ShowShelf closes any open binder before the
            // shelves are rebuilt from the new list.
            binders = Binder.Of(printings);
            ShowShelf();
            // The shelf comes back at the width it had before rather than at the default.
            Shelve(perShelf);
        }

        /// <summary>
        /// Opening the collection always starts at the shelf, scrolled to the top.
        /// </summary>
        public void Shown()
        {
            // The card is closed before the shelf is shown, and the scroll offset is reset last,
            // once the binder view is hidden.
            CloseCard();
            ShowShelf();
            shelf.scrollOffset = Vector2.zero;
        }

        /// <summary>
        /// Returns to the shelf if anything closer to the front is open, or yields to the
        /// menu behind once there is nothing left - so Escape walks the collection back the
        /// same way the top bar's Back button does.
        /// </summary>
        public bool Back()
        {
            // The card is closed before the binder, and the binder before leaving, so one Back
            // undoes only the frontmost thing. Returning true tells the caller the press was used
            // here.
            if (CloseCard()) return true;
            if (Open != null)
            {
                ShowShelf();
                return true;
            }
            return leave();
        }

        public bool OpenBinder(string set)
        {
            // There is no early exit, so if two binders share a set code the later one opens. The
            // covers dictionary behaves the same way: the later cover overwrites the earlier one
            // under the same key.
            Binder found = null;
            foreach (Binder each in Binders)
            {
                if (each.Set == set) found = each;
            }
            if (found == null) return false;

            CloseCard();
            // Any turn in flight is settled while the previous binder is still Open, before the
            // new binder replaces it and the position returns to the first spread.
            Settle();
            Open = found;
            Position = 0;
            shelf.style.display = DisplayStyle.None;
            more.style.display = DisplayStyle.None;
            binder.style.display = DisplayStyle.Flex;
            // The open binder names itself in the top bar.
            subject.text = found.Set;
            subject.style.display = DisplayStyle.Flex;
            divider.style.display = DisplayStyle.Flex;
            // The open book's spine uses the set's leather darkened halfway to black, while
            // Leather darkens a lining by 0.45.
            BinderArt.Dress(spine, Color.Lerp(BinderArt.Leather(found.Index), Color.black, 0.5f));
            Draw();
            return true;
        }

        /// <summary>
        /// Turns one position on or back, animated where the screen is laid out, motion is
        /// not reduced and the pages face each other.
        /// </summary>
        /// <returns>
        /// <c>true</c> if the pages turned, <c>false</c> when there is nothing to turn to.
        /// </returns>
        public bool Turn(int direction)
        {
            // No turn happens while nothing is open or a card is inspected. Only the sign of
            // direction counts, so Turn(5) moves one position, the same as Turn(1).
            if (Open == null || Inspected != null || direction == 0) return false;

            int next = Position + Math.Sign(direction);
            // The bounds check uses the current mode's Positions. A backward turn at position 0,
            // or a forward turn at the last position, returns false with no sound and no redraw.
            if (next < 0 || next >= Positions) return false;
            // A turn that is still playing is ended and drawn at its destination before the new
            // one starts, so rapid presses skip the rest of the earlier animation.
            Settle();
            turnFrom = Position;
            turnTo = next;
            // Position moves to the destination before any animation, so queries and a later
            // Settle already see the new spread.
            Position = next;
            Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.CardFlip);
            // No panel means there is no scheduler or layout; reduced motion is a class on this
            // root or an ancestor; and single pages have no opposite page to turn onto. In all
            // three cases the destination is simply drawn.
            if (root.panel == null || Reduced() || !Facing)
            {
                Draw();
                return true;
            }
            turnBegan = Time.realtimeSinceStartup;
            Pose(0f);
            // Polled every 16 ms, with progress taken from real time: at 0.35 s of 0.7 it is 0.5.
            // Reaching 1 settles, which pauses this item and redraws the destination spread.
            turning = root.schedule.Execute(() =>
            {
                float progress = (Time.realtimeSinceStartup - turnBegan) / TurnSeconds;
                if (progress >= 1) { Settle(); return; }
                Pose(progress);
            }).Every(16);
            return true;
        }

        /// <summary>
        /// Starts a turn and holds it at the given point instead of letting it play.
        /// </summary>
        /// <returns><c>false</c> when there is nothing to turn to.</returns>
        public bool HoldTurn(int direction, float progress)
        {
            if (!Turn(direction)) return false;
            // Turn may have started a schedule. Pausing it and clearing turning leaves the strips
            // raised, which PoseTurn requires. In single-page mode Turn has already drawn the
            // result and there is nothing to pose.
            turning?.Pause();
            turning = null;
            if (Facing) Pose(Mathf.Clamp01(progress));
            return true;
        }

        /// <summary>
        /// Stops any turn, puts the strips away and draws the book again at the position
        /// where it stopped.
        /// </summary>
        public void Settle()
        {
            turning?.Pause();
            turning = null;
            // Lowering the strips makes Turning false. This must happen before Draw, so the facing
            // pages may take their cards back from the strip faces instead of building them again.
            foreach (Strip each in strips) each.Lower();
            cast.Amount = 0;
            threads.Hide();
            if (Open != null) Draw();
        }

        /// <summary>
        /// A horizontal swipe turns the pages, in the direction the fingers move - towards
        /// the next page for a leftward swipe - and anything that is not clearly horizontal
        /// is ignored.
        /// </summary>
        public bool Swipe(float across, float down)
        {
            // Example: 80 pixels left and 40 down turns forward, since 80 ≥ 60 and 80 ≥ 1.5 × 40.
            // 70 across with 50 down is ignored, since 70 is under 75.
            if (Mathf.Abs(across) < SwipeDistance || Mathf.Abs(across) < 1.5f * Mathf.Abs(down)) return false;
            return Turn(across < 0 ? 1 : -1);
        }

        /// <summary>Arrow keys turn the pages.</summary>
        public bool Key(KeyCode key)
        {
            // Returns whether the key actually turned a page, so the caller can tell whether the
            // key was used. Any other key returns false.
            if (key == KeyCode.RightArrow) return Turn(1);
            if (key == KeyCode.LeftArrow) return Turn(-1);
            return false;
        }

        /// <summary>
        /// Opens one card large, with the owned count of every finish it is printed in.
        /// </summary>
        public bool Inspect(CatalogueEntry card, Finish finish)
        {
            // A null card, or a finish the card is not printed in, opens nothing.
            if (card == null || !Collection.Printed(card, finish)) return false;

            Inspected = new BinderSlot(card, finish);
            // The live card is placed into largeCard and made pickable, so presses on it target
            // the card and not the backdrop that the close handler checks for.
            LiveCardElement large = LiveCardElement.In(largeCard);
            large.pickingMode = PickingMode.Position;
            large.Show(card, finish);
            PrintedFace printed = new PrintedFace(card, keywords);
            MenuWords.Put(largeName, delegate { return printed.Name; });
            largeNumber.text = PrintedFace.Caps(card.Metadata.SetCode);
            MenuWords.Put(largeFinish, DeckBuilderScreen.FinishWord(finish));

            Collection owned = Holdings;
            // Each finish row gets its count, but only rows for printed finishes are shown. All
            // counts come from the single Holdings snapshot taken for this call.
            foreach (Finish each in DeckBuilderScreen.Finishes)
            {
                bool isPrinted = Collection.Printed(card, each);
                ownedRows[each].style.display = isPrinted ? DisplayStyle.Flex : DisplayStyle.None;
                ownedCounts[each].text = MenuWords.Number(owned.Owned(card, each));
            }
            // The open sound plays only when the view was hidden, so inspecting another card while
            // one is open swaps it silently.
            if (inspect.style.display != DisplayStyle.Flex)
            {
                inspect.style.display = DisplayStyle.Flex;
                Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.InspectOpen);
            }
            // The card is sized here as well as on the inspect view's geometry changes, since a
            // view that is already open may not change size.
            SizeLarge();
            return true;
        }

        public bool CloseCard()
        {
            // Returns false when nothing is inspected, which lets Back and Shown call it
            // unconditionally.
            if (Inspected == null) return false;
            Inspected = null;
            inspect.style.display = DisplayStyle.None;
            // Releases the live card from largeCard; Inspect places a new one on the next open.
            LiveCardElement.Out(largeCard);
            Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.InspectClose);
            return true;
        }

        static readonly global::Unity.Profiling.ProfilerMarker ShowMarker = new global::Unity.Profiling.ProfilerMarker("CollectionScreen.FaceView.Show");
        static readonly global::Unity.Profiling.ProfilerMarker PoseMarker = new global::Unity.Profiling.ProfilerMarker("CollectionScreen.Pose");

        public void Resize(float width, float height)
        {
            // Before layout the holder reports NaN or zero. Those sizes are ignored rather than
            // shrinking the pages to the five-pixel minimum.
            if (float.IsNaN(width) || float.IsNaN(height) || width <= 0 || height <= 0) return;
            bool facing = FacingFits(width, height);
            float wide = Fit(width, height, facing ? 2 : 1);
            // There is nothing to redo when the mode is unchanged and the pocket width matches
            // within float tolerance, so geometry events from unrelated changes stop here.
            if (facing == Facing && Mathf.Approximately(wide, pocketWidth)) return;

            // A turn in flight keeps going at the new size unless the layout changes
            // between facing and single pages.
            bool turned = Turning && facing == Facing;
            if (!turned) Settle();
            // Position still counts in the old mode at this point, so it is carried across before
            // Facing takes its new value.
            if (Open != null && facing != Facing)
            {
                Position = Carry(Position, Facing, facing);
            }
            Facing = facing;
            pocketWidth = wide;
            Size();
            // A continuing turn is laid out again at its last progress, so the strips match the
            // new page size at once.
            if (turned) Pose(posed);
            else Draw();
        }

        /// <summary>
        /// The position that shows the same face once the display has switched between
        /// facing pages and single pages.
        /// </summary>
        private int Carry(int at, bool fromFacing, bool toFacing)
        {
            // One flat copy of the non-blank faces, read by both branches.
            IReadOnlyList<BinderFace> flat = SingleFaces;
            if (fromFacing && !toFacing)
            {
                // Going to single pages, the face kept is the spread's right face, or its left
                // face when there is no right one. The first flat face with the same kind and side
                // number gives the index, or 0 if none matches. Example: a spread showing sides 2
                // and 3 lands on side 3's flat index.
                BinderFace? shown = Open.Right(at) ?? Open.Left(at);
                for (int index = 0; index < flat.Count; index++)
                {
                    if (shown.HasValue && flat[index].Kind == shown.Value.Kind &&
                        flat[index].Side == shown.Value.Side) return index;
                }
                return 0;
            }
            if (!fromFacing && toFacing)
            {
                // Going to facing pages, the flat index is clamped into range and the first spread
                // showing that face on either page is chosen. A side seen alone therefore lands on
                // the spread that contains it.
                BinderFace shown = flat[Mathf.Clamp(at, 0, flat.Count - 1)];
                for (int spread = 0; spread < Open.Spreads; spread++)
                {
                    BinderFace? page = Open.Left(spread);
                    BinderFace? reverse = Open.Right(spread);
                    if ((page.HasValue && page.Value.Kind == shown.Kind && page.Value.Side == shown.Side) ||
                        (reverse.HasValue && reverse.Value.Kind == shown.Kind && reverse.Value.Side == shown.Side))
                    {
                        return spread;
                    }
                }
            }
            // When the mode does not change, or no spread shows the face, the position is returned
            // unchanged.
            return at;
        }

        private void Size()
        {
            // Both pages and all three strips share one page size, so a strip's faces line up
            // exactly with the page beneath them.
            float page = PageWidth(pocketWidth);
            float tall = PageHeight(pocketWidth);
            foreach (FaceView each in new[] { left, right }) each.Size(page, tall, pocketWidth);
            foreach (Strip strip in strips) strip.Size(page, tall, pocketWidth);
            spine.style.width = SpineWidth;
            spine.style.height = tall;
            rings.style.width = 70;
            rings.style.height = tall;
            // The rings are 70 wide and centred on the middle of the spine. With pocket 130 the
            // page is 476 wide, so they start at 476 + 17 − 35 = 458.
            rings.style.left = page + SpineWidth / 2 - 35;
        }

        private bool Reduced()
        {
            // Walks from the root up through each ancestor, so the reduce-motion class can be set
            // anywhere above the screen.
            for (VisualElement up = root; up != null; up = up.parent)
            {
                if (up.ClassListContains("reduce-motion")) return true;
            }
            return false;
        }

        private void ShowShelf()
        {
            // The turn is settled while the binder is still Open, so the last turn comes to rest
            // before the book is emptied and hidden.
            Settle();
            Open = null;
            Position = 0;
            binder.style.display = DisplayStyle.None;
            shelf.style.display = DisplayStyle.Flex;
            subject.text = string.Empty;
            // Back to the collection's own name, with the divider leaving with the code.
            subject.style.display = DisplayStyle.None;
            divider.style.display = DisplayStyle.None;
            // The scroll prompt may apply again now that the shelf is visible and no binder is
            // open.
            KeepMore();
        }

        private void Draw()
        {
            using (DrawMarker.Auto())
            {
                DrawSides();
            }
        }

        static readonly global::Unity.Profiling.ProfilerMarker DrawMarker = new global::Unity.Profiling.ProfilerMarker("CollectionScreen.Draw");

        private void DrawSides()
        {
            // With no binder, both pages are blanked through the two-argument Show, which also
            // hides them, and the page indicator is emptied.
            if (Open == null)
            {
                left.Show(null, null);
                right.Show(null, null);
                Indicator.text = string.Empty;
                return;
            }

            if (Facing)
            {
                // A redraw mid-turn, such as one caused by a change of Holds, borrows nothing from
                // the strips, since those faces are on screen. At rest, the strip faces are a pool
                // of built cards the pages may take.
                IReadOnlyList<FaceView> under = Turning ? Array.Empty<FaceView>() : Sheet();
                left.Show(Open, Open.Left(Position), columns: FaceView.AllColumns, from: under, anyPocket: true);
                right.Show(Open, Open.Right(Position), columns: FaceView.AllColumns, from: under, anyPocket: true);
                left.Root.style.display = DisplayStyle.Flex;
                // The spine and rings show only on inner spreads. At the first or last spread the
                // book lies closed, and Lie shifts it a full half-width towards the live page.
                bool bound = Position > 0 && Position < Open.Spreads - 1;
                spine.style.visibility = bound ? Visibility.Visible : Visibility.Hidden;
                rings.style.visibility = bound ? Visibility.Visible : Visibility.Hidden;
                // The value is -1 at the first spread, 1 at the last and 0 in between. With a
                // single spread both ends coincide, and the first test wins.
                Lie(Position == 0 ? -1 : Position == Open.Spreads - 1 ? 1 : 0);
            }
            else
            {
                left.Show(null, null);
                left.Root.style.display = DisplayStyle.None;
                spine.style.display = DisplayStyle.None;
                rings.style.visibility = Visibility.Hidden;
                // In single mode the one face goes on the right page, with all columns and nothing
                // to borrow from.
                right.Show(Open, SingleFaces[Position]);
                Lie(0);
            }
            spine.style.display = Facing ? DisplayStyle.Flex : DisplayStyle.None;
            // The turn buttons follow the current mode's range. In single mode the last position
            // is the number of non-blank faces minus one.
            TurnBack.SetEnabled(Position > 0);
            TurnOn.SetEnabled(Position < Positions - 1);
            Count();
        }

        /// <summary>
        /// The book lies closed at a cover - its live half centred - and opens as the turns
        /// run. <c>closed</c> is -1 at the front cover, 1 at the back and 0 between.
        /// </summary>
        private void Lie(float closed)
        {
            // The offset is half a page plus half the spine, so ±1 moves one page's centre to the
            // middle. With pocket 130 that is (476 + 34) / 2 = 255 pixels. Single pages are not
            // shifted.
            float half = Facing ? (PageWidth(pocketWidth) + SpineWidth) / 2 : 0;
            book.style.translate = new Translate(closed * half, 0);
        }

        private void Count()
        {
            // Side numbers are zero-based, so a shown page is numbered Side + 1. A spread with
            // sides 4 and 5 reads PAGES 5–6 OF the binder's Sides.
            List<int> pages = new List<int>();
            foreach (BinderFace? face in new[] { LeftFace, RightFace })
            {
                if (face.HasValue && face.Value.Kind == BinderFaceKind.Side) pages.Add(face.Value.Side + 1);
            }
            BinderFace? shown = RightFace ?? LeftFace;
            string all = MenuWords.Number(Open.Sides);
            // A cover gets its word only when no numbered side is shown and the book is not
            // showing two faces side by side, so a lone front cover reads FRONT COVER. Other faces
            // without a side, such as a lining beside a cover, leave the indicator empty.
            if (pages.Count == 0 && shown.HasValue && (shown.Value.Kind == BinderFaceKind.FrontCover ||
                shown.Value.Kind == BinderFaceKind.BackCover) && !(LeftFace.HasValue && RightFace.HasValue && Facing))
            {
                MenuWords.Put(Indicator,
                    shown.Value.Kind == BinderFaceKind.FrontCover ? FrontCoverWord : BackCoverWord);
                return;
            }
            if (pages.Count == 2)
            {
                int first = pages[0];
                int last = pages[1];
                // The page numbers are copied into locals, so the text delegate keeps the values
                // from this draw.
                MenuWords.Put(Indicator, delegate { return MenuWords.Format(PagesShape, MenuWords.Number(first), MenuWords.Number(last), all); });
            }
            else if (pages.Count == 1)
            {
                int page = pages[0];
                MenuWords.Put(Indicator, delegate { return MenuWords.Format(PageShape, MenuWords.Number(page), all); });
            }
            else Indicator.text = string.Empty;
        }

        private void Pose(float progress)
        {
            using (PoseMarker.Auto())
            {
                Fold(progress);
            }
        }

        /// <summary>
        /// The book mid-turn: every leaf turns on its own staggered hinge, the pages under
        /// the turn show the faces it leaves and lands on, and the turning leaf casts a
        /// shadow on them.
        /// </summary>
        private void Fold(float progress)
        {
            // The progress is recorded first, so a Resize during the turn can pose this same
            // moment again.
            posed = progress;
            // Eased at both ends.
            float t = progress * progress * (3 - 2 * progress);
            // The eased t at progress 0.25 is 0.0625 × 2.5 ≈ 0.156, and at 0.5 it stays 0.5. A
            // turn is forward when it heads for a later spread.
            bool forward = turnTo > turnFrom;
            float wide = PageWidth(pocketWidth);
            // playing is the face on the leaf's right-hand side and landing the face on its
            // left-hand side. Going forward, these are the right face of the spread being left and
            // the left face of the spread reached; going backward, the spreads swap. lifted is the
            // page the leaf rises from.
            BinderFace? playing = forward ? Open.Right(turnFrom) : Open.Right(turnTo);
            BinderFace? landing = forward ? Open.Left(turnTo) : Open.Left(turnFrom);
            FaceView lifted = forward ? right : left;
            // A turn involving a cover turns as one rigid board.
            bool board = IsCover(playing) || IsCover(landing);
            // IsCover also counts the inside linings, so a turn onto or off a lining is a rigid
            // board too. Without a board, the stagger is 38·sin(tπ): zero at both ends and 38
            // degrees at t = 0.5.
            float lead = board ? 0 : TurnLead * Mathf.Sin(t * Mathf.PI);
            // A board is a single panel spanning the whole page. A page leaf splits at the seams
            // into three panels, each hinged onto the one before it.
            IReadOnlyList<float> seams = board
                ? (IReadOnlyList<float>)new float[] { 0, wide }
                : Seams(pocketWidth);
            float y = 0;
            float dominantCos = 1, dominantSin = 0;
            float tidemarkLeast = float.MaxValue;
            float tidemarkMost = float.MinValue;
            joins.Clear();
            for (int column = 0; column < strips.Length; column++)
            {
                // A board has only two seams, so columns 1 and 2 are lowered and column 0 carries
                // the whole page.
                if (column >= seams.Count - 1)
                {
                    strips[column].Lower();
                    continue;
                }
                // Column 1 turns at the eased angle, column 0 lags it and column 2 leads it by the
                // stagger. At t = 0.5 that gives 52, 90 and 128 degrees, each clamped to 0–180.
                float swung = Mathf.Clamp(180 * t + lead * (column - 1), 0, 180);
                // forward: from the right-hand hinge leftwards; back: from the left-hand
                // hinge rightwards.
                float angle = (forward ? swung : 180 - swung) * Mathf.Deg2Rad;
                float cos = Mathf.Cos(angle), sin = Mathf.Sin(angle);
                if (column == 0)
                {
                    // The first hinge slides across the spine with the angle. Lying flat on the
                    // right (cos 1) it sits at wide + 34, the right page's inner edge; lying flat
                    // on the left (cos −1) it sits at wide, the left page's inner edge.
                    y = wide + SpineWidth / 2 + SpineWidth / 2 * cos;
                    // The threads run nine pixels from the hinge along the leaf, and are hidden
                    // for a board.
                    if (board) threads.Hide();
                    else threads.Through(y, y + 9 * cos, wide + SpineWidth / 2, 26);
                }
                float panel = seams[column + 1] - seams[column];
                if (column > 0)
                {
                    // A later panel is kept clear of the spine: it lies down on whichever
                    // side of it the joint already is.
                    float seam = wide + SpineWidth / 2;
                    // press is where this panel's far end would land at the proposed angle. A
                    // joint at least RingsClear past the spine's centre keeps it on that side; a
                    // joint closer than that gives press = y, a panel standing edge-on.
                    float press = y + panel * cos;
                    press = y >= seam + RingsClear ? Mathf.Max(press, seam + RingsClear)
                        : y <= seam - RingsClear ? Mathf.Min(press, seam - RingsClear) : y;
                    // The angle is rebuilt from the clamped landing point. sin comes from a square
                    // root, so it is non-negative.
                    cos = Mathf.Clamp((press - y) / panel, -1, 1);
                    sin = Mathf.Sqrt(1 - cos * cos);
                }
                // A panel with cos ≥ 0 lies over the right half and shows playing; once past
                // upright it shows landing.
                strips[column].Pose(Open, cos >= 0 ? playing : landing, lifted, y, cos, sin,
                    seams[column], panel, wide, board);
                // The tidemarks track the leftmost and rightmost x that any panel covers, and
                // joins keeps the hinges of columns 1 and 2; Uncovered reads all three.
                tidemarkLeast = Mathf.Min(tidemarkLeast, Mathf.Min(y, y + panel * cos));
                tidemarkMost = Mathf.Max(tidemarkMost, Mathf.Max(y, y + panel * cos));
                if (column > 0) joins.Add(y);
                // The next panel hinges where this one ends, with its width projected by cos.
                // After the loop, y is the far end of the last panel.
                y += panel * cos;
                dominantCos = cos; dominantSin = sin;
            }
            // The static pages show the faces under the turn. Going forward, the left page keeps
            // the old left face whole, and the right page shows the new right face only in the
            // columns the leaf lays bare; going backward, the roles mirror.
            int uncovered = Uncovered(forward, wide, tidemarkLeast, tidemarkMost);
            left.Show(Open, forward ? Open.Left(turnFrom) : Open.Left(turnTo),
                columns: forward ? FaceView.AllColumns : uncovered, from: Sheet(), anyPocket: false);
            right.Show(Open, forward ? Open.Right(turnTo) : Open.Right(turnFrom),
                columns: forward ? uncovered : FaceView.AllColumns, from: Sheet(), anyPocket: false);
            // The cast is the lifted panel's fall, and an edge-on leaf casts nothing.
            float depth = Mathf.Min(BinderArt.CastShadow.Longest * dominantSin, dominantCos >= 0
                ? 2 * wide + SpineWidth - y : y);
            cast.style.height = PageHeight(pocketWidth);
            cast.Cast(y, Mathf.Max(0, depth), dominantCos >= 0, dominantSin);
            // from and towards are Lie's values for the two spreads, and blending them by t slides
            // the book from cover-centred to centred. Example: spread 0 to 1 of three blends −1 to
            // 0, so at t = 0.5 blank is −0.5, and the spine and rings stay hidden until t passes
            // 0.5.
            float from = turnFrom == 0 ? -1 : turnFrom == Open.Spreads - 1 ? 1 : 0;
            float towards = turnTo == 0 ? -1 : turnTo == Open.Spreads - 1 ? 1 : 0;
            float blank = Mathf.Lerp(from, towards, t);
            Visibility bound = Mathf.Abs(blank) < 0.5f ? Visibility.Visible : Visibility.Hidden;
            spine.style.visibility = bound;
            rings.style.visibility = bound;
            Lie(blank);
        }

        /// <summary>The hinge of every seam across a page for the given pocket width.</summary>
        public static IReadOnlyList<float> Seams(float pocket)
        {
            // With pocket 130, up is 138, the second seam is 30 + 138 + 4 = 172 and the third is
            // 172 + 138 + 8 = 318. The page ends at 476, giving panels 172, 146 and 158 wide.
            float up = pocket + PocketGap;
            float second = 30 + up + Sleeve;
            float third = second + up + PocketGap;
            return new[] { 0, second, third, PageWidth(pocket) };
        }

        /// <summary>
        /// Which of a page's columns the turn lays bare, by bit: a column the turning leaves
        /// do not fully span, or where two of them meet.
        /// </summary>
        private int Uncovered(bool forward, float wide, float least, float most)
        {
            float up = pocketWidth + PocketGap;
            int hidden = 0;
            for (int column = 0; column < 3; column++)
            {
                // With pocket 130, a column's sleeve starts 30, 176 or 322 pixels into the page
                // and spans 138.
                float near = 30 + column * (up + PocketGap);
                // Going forward the bare page is the right one, so its columns are measured from
                // its inner edge at wide + 34. Going backward, the left page's columns are
                // mirrored back from its inner edge at wide. One pixel of slack on each side keeps
                // flush edges from counting as bare.
                float middle = forward ? wide + SpineWidth + near : wide - near - up;
                float left = middle - 1, right = middle + up + 1;
                bool bare = least > left || most < right;
                foreach (float join in joins)
                {
                    bare |= join > left && join < right;
                }
                // Bits are indexed by pocket column (pocket % 3). Going backward, loop column c
                // maps to bit 2 − c, which is the bit FaceView tests for that pocket.
                if (bare) hidden |= 1 << (forward ? column : 2 - column);
            }
            return hidden;
        }

        private IReadOnlyList<FaceView> Sheet()
        {
            // Built once, after the strips exist, and reused by every draw and pose.
            if (sheet == null)
            {
                sheet = new FaceView[2 * strips.Length];
                for (int column = 0; column < strips.Length; column++)
                {
                    sheet[2 * column] = strips[column].Front;
                    sheet[2 * column + 1] = strips[column].Back;
                }
            }
            return sheet;
        }

        /// <summary>
        /// Any face other than a numbered side or a blank counts, so both covers and both linings
        /// turn as rigid boards.
        /// </summary>
        private static bool IsCover(BinderFace? face) =>
            face.HasValue && face.Value.Kind != BinderFaceKind.Side && face.Value.Kind != BinderFaceKind.Blank;

        /// <summary>Sets the book to a point in a held turn.</summary>
        public bool PoseTurn(float progress)
        {
            // Only a held turn can be posed. A turn still playing, strips at rest, or single pages
            // all return false.
            if (turning != null || !Turning || !Facing) return false;
            Pose(Mathf.Clamp01(progress));
            return true;
        }

        private void Shelve(int count)
        {
            // perShelf is at least 1, and the stand count is the ceiling of binders over perShelf.
            // So 10 binders at 4 per shelf need 3 stands, and an empty list still gets one.
            perShelf = Math.Max(1, count);
            VisualElement container = shelf.contentContainer;
            container.Clear();
            covers.Clear();
            int shelves = Math.Max(1, (Binders.Count + perShelf - 1) / perShelf);
            // At least as many shelves as the screen reaches, so the wall is never bare.
            float tall = shelf.contentViewport.layout.height;
            // A 1000-pixel viewport with 360-pixel shelves reaches 2 stands, and 2 is assumed
            // before layout. Stands beyond the binders stay empty apart from their plank.
            int reach = float.IsNaN(tall) || tall <= 0 ? 2 : Math.Max(1, Mathf.FloorToInt(tall / ShelfHeight));
            shelves = Math.Max(shelves, reach);
            for (int index = 0; index < shelves; index++)
            {
                VisualElement stand = new VisualElement { name = index == 0 ? BindersName : "shelf-" + index };
                stand.AddToClassList("collection__stand");
                VisualElement line = new VisualElement { name = "line", pickingMode = PickingMode.Ignore };
                line.AddToClassList("collection__line");
                stand.Add(line);
                // Stand index takes the covers from index × perShelf up to the next stand's start,
                // stopping at the end of the list.
                for (int at = index * perShelf;
                    at < Math.Min(Binders.Count, (index + 1) * perShelf); at++)
                {
                    Binder each = Binders[at];
                    VisualElement cover = Cover(each);
                    line.Add(cover);
                    covers[each.Set] = cover;
                }
                // A plank per shelf.
                BinderArt.Plank plank = new BinderArt.Plank { name = "plank" };
                plank.AddToClassList("collection__plank");
                stand.Add(plank);
                container.Add(stand);
            }
            Shelf = container[0];
            // The tally labels are refreshed under the current Holds, and the prompt is rechecked
            // for the new stand count.
            DrawCovers();
            KeepMore();
        }

        /// <summary>The laid-out height of the first shelf, or a default until it has one.</summary>
        private float ShelfHeight
        {
            get
            {
                VisualElement first = shelf.contentContainer.childCount > 0 ? shelf.contentContainer[0] : null;
                float height = first == null ? float.NaN : first.layout.height;
                if (!float.IsNaN(height) && height > 0) return height;
                // 360 is used until the first stand has a positive laid-out height.
                return 360;
            }
        }

        /// <summary>
        /// A resized shelf - a wider window holds more books, a narrower one fewer. The
        /// shelves are rebuilt only when the count per shelf changed or the screen reaches
        /// more shelves than there are.
        /// </summary>
        private void Restock()
        {
            float width = shelf.contentViewport.layout.width;
            if (float.IsNaN(width) || width <= 0) return;

            float stride = CoverPitch();
            // Example: a 1000-pixel viewport with covers 244 apart fits 4 per shelf; at least 1 is
            // kept.
            int fits = Math.Max(1, Mathf.FloorToInt(width / stride));
            float tall = shelf.contentViewport.layout.height;
            int reach = float.IsNaN(tall) || tall <= 0 ? 2 : Math.Max(1, Mathf.FloorToInt(tall / ShelfHeight));
            // The shelves are rebuilt when the count per shelf changed or the viewport now reaches
            // more stands than exist; otherwise only the prompt is rechecked.
            if (fits != perShelf || shelf.contentContainer.childCount < reach) Shelve(fits);
            KeepMore();
        }

        /// <summary>A cover's stride, margins included, or a default before any is laid out.</summary>
        private float CoverPitch()
        {
            // The first laid-out cover in dictionary order gives the stride, including its left
            // and right margins. 244 is used until some cover has a width.
            foreach (VisualElement each in covers.Values)
            {
                float own = each.layout.width;
                if (!float.IsNaN(own) && own > 0)
                    return own + each.resolvedStyle.marginLeft + each.resolvedStyle.marginRight;
            }
            return 244;
        }

        /// <summary>
        /// The prompt to scroll on, shown while the last shelf holding binders is below the
        /// visible part of the shelf. It sits at the foot of the shelf's own area.
        /// </summary>
        private void KeepMore()
        {
            float content = shelf.contentContainer.layout.height;
            float viewport = shelf.contentViewport.layout.height;
            // The number of stands holding binders, computed with perShelf taken as at least 1.
            // behind is the bottom edge of the last of these, or 0 when there are no binders or
            // those stands are not built.
            int shelves = (Binders.Count + Math.Max(1, perShelf) - 1) / Math.Max(1, perShelf);
            float behind = shelves > 0 && shelves <= shelf.contentContainer.childCount
                ? shelf.contentContainer[shelves - 1].layout.yMax : 0;
            // The prompt shows only on the shelf view, once layout is known, while the viewport's
            // bottom is more than a pixel above that edge. Example: with a viewport of 700 and an
            // edge at 1080, it shows at offset 0 and hides once the offset reaches 379.
            bool offPage = Open == null && !float.IsNaN(content) && !float.IsNaN(viewport) &&
                viewport > 0 && shelf.scrollOffset.y + viewport < behind - 1;
            more.style.display = offPage ? DisplayStyle.Flex : DisplayStyle.None;
            if (offPage)
            {
                Rect area = shelf.layout;
                // Centred across the shelf's rectangle in its parent and lifted 8 pixels above its
                // bottom, using the prompt's resolved size.
                more.style.left = area.xMin + (area.width - more.resolvedStyle.width) / 2;
                more.style.top = area.yMax - more.resolvedStyle.height - 8;
            }
        }

        private VisualElement Cover(Binder each)
        {
            VisualElement host = new VisualElement { name = "binder-" + each.Set };
            host.AddToClassList(CoverClass);
            host.Add(Shadow());
            BuildFront(host, each, onShelf: true);
            TouchTargets.Pressable(host);
            // The set code is copied for the click handler, which opens this binder through
            // OpenBinder by set.
            string opened = each.Set;
            host.RegisterCallback<ClickEvent>(delegate(ClickEvent _) { OpenBinder(opened); });
            return host;
        }

        private void DrawCovers()
        {
            // Only covers currently on the shelf are updated; a binder with no cover under its set
            // code is skipped.
            foreach (Binder each in Binders)
            {
                if (covers.TryGetValue(each.Set, out VisualElement cover))
                {
                    Tally(cover.Q<Label>("tally"), each);
                }
            }
        }

        /// <summary>How many of the binder's pockets the collection covers, out of how many there are.</summary>
        private void Tally(Label label, Binder each)
        {
            // The held figure comes from the binder's Held under the current Holds, shown against
            // the binder's slot count. A missing label is skipped.
            if (label != null) label.text = MenuWords.Number(each.Held(Holds)) + " / " + MenuWords.Number(each.Slots.Count);
        }

        /// <summary>
        /// A binder's front cover - leather, spine, stitches, corners, emblem, title and
        /// the tally plate - on the shelf or on the open book.
        /// </summary>
        internal void BuildFront(VisualElement host, Binder each, bool onShelf)
        {
            // The same front is built on the shelf cover and, through FaceView.Dress, on the open
            // book's front page. Both carry a label named tally, which Tally, DrawCovers and
            // ShowSide look up by name.
            Leather(host, each, lining: false);
            VisualElement spine = new VisualElement
            {
                name = "cover-spine",
                pickingMode = PickingMode.Ignore
            };
            spine.AddToClassList("binder-face__spine");
            host.Add(spine);
            host.Add(new BinderArt.Stitches { name = "stitches" });
            host.Add(new BinderArt.Corners { name = "corners" });
            VisualElement face = new VisualElement { name = "cover-face", pickingMode = PickingMode.Ignore };
            face.AddToClassList("binder-face__front");
            // onShelf only toggles a shelf modifier class on the face.
            face.EnableInClassList("binder-face__front--shelf", onShelf);
            BinderArt.Emblem mark = new BinderArt.Emblem { name = "emblem" };
            mark.AddToClassList("binder-face__emblem");
            face.Add(mark);
            // The title is the binder's set code.
            Label title = new Label(each.Set) { name = "cover-title", pickingMode = PickingMode.Ignore };
            title.AddToClassList("t-display");
            title.AddToClassList("binder-face__title");
            face.Add(title);
            // The tally sits on a plate of its own so it stays legible over any leather.
            VisualElement plate = new VisualElement { name = "tally-plate", pickingMode = PickingMode.Ignore };
            plate.AddToClassList("binder-face__plate");
            Label tally = new Label { name = "tally", pickingMode = PickingMode.Ignore };
            tally.AddToClassList("t-display");
            tally.AddToClassList("binder-face__tally");
            Label tallied = new Label { name = "tally-word", pickingMode = PickingMode.Ignore };
            MenuWords.Put(tallied, CollectedWord);
            tallied.AddToClassList("t-display");
            tallied.AddToClassList("binder-face__tally-word");
            plate.Add(tally);
            plate.Add(tallied);
            face.Add(plate);
            host.Add(face);
            Tally(tally, each);
        }

        /// <summary>
        /// A board with the binder's leather on it - the cover, or, darker, the lining its
        /// first page sits on - in a colour chosen per set.
        /// </summary>
        private static void Leather(VisualElement host, Binder each, bool lining)
        {
            VisualElement board = new VisualElement
            {
                name = lining ? "lining" : "leather",
                pickingMode = PickingMode.Ignore
            };
            board.AddToClassList("binder-face__leather");
            Color leather = BinderArt.Leather(each.Index);
            // The lining uses the cover leather blended 45% towards black, and Shading is laid
            // over either board.
            BinderArt.Dress(board, lining ? Color.Lerp(leather, Color.black, 0.45f) : leather);
            host.Add(board);
            host.Add(new BinderArt.Shading { name = "shading" });
        }

        private static VisualElement Shadow()
        {
            // A shared shadow element placed under the shelf covers and under each page that asks
            // for one.
            VisualElement shadow = new VisualElement { name = "shadow", pickingMode = PickingMode.Ignore };
            shadow.AddToClassList("binder-shadow");
            return shadow;
        }

        private void Pick(Pocket pocket)
        {
            // A click that ends a swipe only clears the flag, so a page that has just turned does
            // not also open the card under the pointer.
            if (swiped)
            {
                swiped = false;
                return;
            }
            // Empty pockets, and pockets pressed while a turn is on screen, open nothing.
            if (pocket.Holds == null || Turning) return;
            Inspect(pocket.Holds.Card, pocket.Holds.Finish);
        }

        private void PressCover(BinderFaceKind kind)
        {
            if (swiped)
            {
                swiped = false;
                return;
            }
            // Only the cover at the very start or end of the book responds: the front cover turns
            // forward from the first position, and the back cover turns back from the last.
            if (kind == BinderFaceKind.FrontCover && Position == 0) Turn(1);
            else if (kind == BinderFaceKind.BackCover && Position == Positions - 1) Turn(-1);
        }

        private void Pressed(PointerDownEvent pressed)
        {
            // Every press clears the flag, so an earlier swipe cannot swallow a later click.
            swiped = false;
            if (Open == null || Inspected != null)
            {
                pressedAt = null;
                return;
            }
            pressedAt = (Vector2)pressed.position;
        }

        private void Released(PointerUpEvent released)
        {
            if (pressedAt == null) return;

            Vector2 travel = (Vector2)released.position - pressedAt.Value;
            pressedAt = null;
            // swiped is true only if Swipe actually turned the page. A long drag at the end of the
            // book leaves it false, and the click goes through.
            swiped = Swipe(travel.x, travel.y);
        }

        /// <summary>
        /// The owned counts under the large card, one row per finish a card might have.
        /// </summary>
        private void Owned(VisualElement table)
        {
            if (table == null)
            {
                throw new InvalidOperationException(
                    "screens/Collection.uxml has no inspect-owned table");
            }
            MenuWords.Put(root.Q<Label>("inspect-owned-title"), OwnedWord);
            // One row per finish in DeckBuilderScreen.Finishes. Inspect and ShowsOwned later index
            // ownedRows and ownedCounts by these same finishes.
            foreach (Finish finish in DeckBuilderScreen.Finishes)
            {
                VisualElement row = new VisualElement { name = "owned-" + finish.ToString().ToLowerInvariant() };
                row.AddToClassList("collection-inspect__owned-row");
                Label label = new Label();
                MenuWords.Put(label, DeckBuilderScreen.FinishWord(finish));
                label.AddToClassList("t-display");
                label.AddToClassList("t-label");
                Label count = new Label { name = "count" };
                count.AddToClassList("t-display");
                count.AddToClassList("collection-inspect__owned-count");
                row.Add(label);
                row.Add(count);
                table.Add(row);
                ownedRows[finish] = row;
                ownedCounts[finish] = count;
            }
        }

        /// <summary>Sizes the large card to the inspect view's height, in five-pixel steps.</summary>
        private void SizeLarge()
        {
            float tall = inspect.contentRect.height;
            // 80 pixels are taken off the view's height before it is converted to a width through
            // the card aspect. The width is floored to five pixels and clamped to 200–400, and is
            // 200 before layout.
            float width = float.IsNaN(tall) || tall <= 0 ? LeastLarge
                : Mathf.Clamp(Mathf.Floor((tall - 80) * MenuCardFace.Aspect / 5) * 5, LeastLarge, MostLarge);
            MenuCardFace.Size(largeCard, width);
        }

        /// <summary>
        /// A page face on screen: a cover, the lining with its tally sheet, or a page of
        /// three rows of three pockets. The pocket cards are built once and only re-dealt
        /// after that.
        /// </summary>
        private sealed class FaceView
        {
            /// <summary>
            /// A bit mask over the three pocket columns, bit n for column n, so 7 shows all three.
            /// </summary>
            internal const int AllColumns = 7;

            private readonly CollectionScreen screen;
            private readonly VisualElement front;
            private readonly VisualElement back;
            private readonly VisualElement lining;
            private readonly VisualElement tallySheet;
            private readonly VisualElement sleeves;
            private readonly BinderArt.Holes holes;
            private readonly Label liningTitle;
            private readonly Label liningTally;
            private readonly Label backCode;
            private readonly List<Pocket> pockets = new List<Pocket>();
            private readonly Dictionary<Finish, Label> finishTallies = new Dictionary<Finish, Label>();
            /// <summary>
            /// The binder whose covers and lining were last built into this face. Dress runs again
            /// only when a board face is shown for a different binder.
            /// </summary>
            private Binder dressed;
            /// <summary>
            /// showing, face, drawnFor and filled record what ShowSide last drew; a call that
            /// matches all four is skipped.
            /// </summary>
            private Binder showing;
            private BinderFace? face;
            /// <summary>
            /// -1 matches no generation, so a new face, or one that just lent a card, redraws on
            /// its next show.
            /// </summary>
            private int drawnFor = -1;
            private int filled = AllColumns;
            internal bool SpineLeft { get; private set; } = true;

            /// <summary>
            /// Whether this face is standing up on a turning leaf; its pockets then lend only
            /// the columns it does not show.
            /// </summary>
            internal bool Up { get; set; }
            /// <summary>
            /// Strip faces are windowed: the sleeves outside the columns they carry are hidden, so
            /// only the carried panel shows.
            /// </summary>
            internal bool Windowed { get; set; }

            internal FaceView(CollectionScreen screen, string name, bool rightHand, bool pressable, bool shadowed = true)
            {
                this.screen = screen;
                Root = new VisualElement { name = name };
                Root.AddToClassList("binder__page");
                // Strip faces pass shadowed false and get no shadow.
                if (shadowed) Root.Add(Shadow());
                front = new VisualElement
                {
                    name = "front",
                    pickingMode = pressable ? PickingMode.Position : PickingMode.Ignore
                };
                front.AddToClassList("binder__side");
                // On the facing pages, a press on the front cover goes to PressCover, which turns
                // only from the first position.
                if (pressable) { front.RegisterCallback<ClickEvent>(delegate(ClickEvent _) { screen.PressCover(BinderFaceKind.FrontCover); }); TouchTargets.Pressable(front); }
                Root.Add(front);
                back = new VisualElement
                {
                    name = "back",
                    pickingMode = pressable ? PickingMode.Position : PickingMode.Ignore
                };
                back.AddToClassList("binder__side");
                if (pressable) { back.RegisterCallback<ClickEvent>(delegate(ClickEvent _) { screen.PressCover(BinderFaceKind.BackCover); }); TouchTargets.Pressable(back); }
                Root.Add(back);
                // The lining layer starts empty; Dress fills it and places the tally sheet built
                // below into it.
                lining = new VisualElement { name = "lining-side", pickingMode = PickingMode.Ignore };
                lining.AddToClassList("binder__side");
                Root.Add(lining);
                tallySheet = new VisualElement { name = "tally-sheet", pickingMode = PickingMode.Ignore };
                tallySheet.AddToClassList("binder-lining__sheet");
                liningTitle = new Label
                {
                    name = "sheet-title",
                    pickingMode = PickingMode.Ignore
                };
                liningTitle.AddToClassList("t-display");
                liningTitle.AddToClassList("binder-lining__title");
                tallySheet.Add(liningTitle);
                VisualElement rule = new VisualElement
                { pickingMode = PickingMode.Ignore };
                rule.AddToClassList("binder-lining__rule");
                tallySheet.Add(rule);
                Label sheetCollected = new Label { name = "sheet-collected", pickingMode = PickingMode.Ignore };
                MenuWords.Put(sheetCollected, CollectedWord);
                sheetCollected.AddToClassList("t-display");
                sheetCollected.AddToClassList("binder-lining__label");
                tallySheet.Add(sheetCollected);
                liningTally = new Label
                {
                    name = "sheet-tally",
                    pickingMode = PickingMode.Ignore
                };
                liningTally.AddToClassList("t-display");
                liningTally.AddToClassList("binder-lining__tally");
                tallySheet.Add(liningTally);
                // One tally row per finish.
                foreach (Finish finish in DeckBuilderScreen.Finishes)
                {
                    VisualElement row = new VisualElement { name = "sheet-" + finish.ToString().ToLowerInvariant(), pickingMode = PickingMode.Ignore };
                    row.AddToClassList("binder-lining__row");
                    Label label = new Label { pickingMode = PickingMode.Ignore };
                    MenuWords.Put(label, DeckBuilderScreen.FinishWord(finish));
                    label.AddToClassList("t-display");
                    label.AddToClassList("binder-lining__label");
                    Label number = new Label { name = "count", pickingMode = PickingMode.Ignore };
                    number.AddToClassList("t-display");
                    number.AddToClassList("binder-lining__count");
                    row.Add(label);
                    row.Add(number);
                    tallySheet.Add(row);
                    finishTallies[finish] = number;
                }
                sleeves = new VisualElement { name = "sleeves", pickingMode = PickingMode.Ignore };
                sleeves.AddToClassList("binder__side");
                sleeves.AddToClassList("binder-sleeves");
                holes = new BinderArt.Holes { name = "holes", Left = rightHand };
                holes.AddToClassList("binder-sleeves__holes");
                sleeves.Add(holes);
                VisualElement grid = new VisualElement { name = "grid", pickingMode = PickingMode.Ignore };
                grid.AddToClassList("binder-sleeves__grid");
                sleeves.Add(grid);
                for (int row = 0; row < 3; row++)
                {
                    VisualElement line = new VisualElement { name = "row-" + row, pickingMode = PickingMode.Ignore };
                    line.AddToClassList("binder-sleeves__row");
                    // A gap below every row but the last.
                    line.style.marginBottom = row < 2 ? PocketGap : 0;
                    grid.Add(line);
                    for (int at = 0; at < 3; at++)
                    {
                        // The pocket index is row × 3 + column, so pocket % 3 is the column that
                        // the column masks test. Static faces and strip faces number their pockets
                        // the same way.
                        int pocket = row * 3 + at;
                        // A gap to the right of every column but the last.
                        VisualElement store = new VisualElement { name = "sleeve-" + pocket, pickingMode = PickingMode.Ignore };
                        store.AddToClassList("binder-sleeves__pocket");
                        store.style.marginRight = at < 2 ? PocketGap : 0;
                        VisualElement slot = new VisualElement
                        {
                            name = "pocket-" + pocket,
                            pickingMode = pressable ? PickingMode.Position : PickingMode.Ignore
                        };
                        slot.AddToClassList("card-slot");
                        slot.AddToClassList(PocketClass);
                        VisualElement art = new VisualElement { name = "art", pickingMode = PickingMode.Ignore };
                        art.AddToClassList("card-slot__art");
                        slot.Add(art);
                        store.Add(slot);
                        store.Add(new BinderArt.Gloss(sleeves) { name = "gloss" });
                        line.Add(store);
                        // Each pocket keeps one MenuCardFace for its whole life; later shows
                        // re-deal cards into it or trade them in from another face.
                        Pocket built = new Pocket(store, slot,
                            new MenuCardFace(slot, CardFaceMode.Tile, screen.keywords));
                        // Clicks go to Pick with this pocket, which checks swiped and Turning
                        // before inspecting.
                        if (pressable) { TouchTargets.Pressable(slot); slot.RegisterCallback<ClickEvent>(delegate(ClickEvent _) { screen.Pick(built); }); }
                        pockets.Add(built);
                    }
                }
                Root.Add(sleeves);
                // The back code label is only created here; Dress sets its text and puts it on the
                // back face.
                backCode = new Label { name = "back-code", pickingMode = PickingMode.Ignore };
                backCode.AddToClassList("t-display");
                backCode.AddToClassList("binder-face__back-code");
                // Starts hidden, with no binder and no face.
                Show(null, null);
            }

            internal VisualElement Root { get; }
            internal IReadOnlyList<Pocket> Pockets => pockets;

            internal void Size(float wide, float tall, float pocket)
            {
                Root.style.width = wide;
                Root.style.height = tall;
                // Each pocket slot is sized through MenuCardFace at the pocket width.
                foreach (Pocket each in pockets) MenuCardFace.Size(each.Slot, pocket);
            }

            internal void Bind(bool spineLeft)
            {
                SpineLeft = spineLeft;
                Root.EnableInClassList("binder__page--left", !spineLeft);
                // The holes repaint only when their side actually changes.
                if (holes.Left != spineLeft)
                {
                    holes.Left = spineLeft;
                    holes.MarkDirtyRepaint();
                }
            }

            /// <summary>Shows a face of a binder, or nothing, with every column and nothing to borrow from.</summary>
            internal void Show(Binder binder, BinderFace? shown)
            {
                // All columns, no faces to borrow from, and lending limited by each lender's Up
                // state.
                Show(binder, shown, AllColumns, Array.Empty<FaceView>(), anyPocket: false);
            }

            /// <summary>
            /// Shows a face with only the given columns of pockets, taking cards across from
            /// the given faces where they already show them.
            /// </summary>
            internal void Show(Binder binder, BinderFace? shown, int columns, IReadOnlyList<FaceView> from,
                bool anyPocket)
            {
                using (ShowMarker.Auto())
                {
                    ShowSide(binder, shown, columns, from, anyPocket);
                }
            }

            /// <summary>Whether a face may lend this pocket's card rather than keep it.</summary>
            internal bool Offers(int at, bool anyPocket) => anyPocket || !Up || (filled & (1 << (at % 3))) == 0;

            private void ShowSide(Binder binder, BinderFace? shown, int columns, IReadOnlyList<FaceView> from,
                bool anyPocket)
            {
                // Skipped when nothing it depends on has changed: drawnFor against held catches a
                // change of Holds, and filled catches a change of carried columns.
                if (binder == showing && Same(face, shown) && drawnFor == screen.held && filled == columns) return;
                showing = binder;
                drawnFor = screen.held;
                face = shown;
                filled = columns;
                // Visibility is used rather than display, so a page with no face keeps its place
                // in the book's layout.
                Root.style.visibility = shown.HasValue ? Visibility.Visible : Visibility.Hidden;
                BinderFaceKind kind = shown.HasValue ? shown.Value.Kind : BinderFaceKind.Blank;
                bool boards = shown.HasValue && kind != BinderFaceKind.Side && kind != BinderFaceKind.Blank;
                // Covers and linings need the binder's leather, which is built only when one of
                // those faces appears for a new binder.
                if (binder != null && binder != dressed && boards) Dress(binder);
                front.style.display = shown.HasValue && kind == BinderFaceKind.FrontCover ? DisplayStyle.Flex : DisplayStyle.None;
                back.style.display = shown.HasValue && kind == BinderFaceKind.BackCover ? DisplayStyle.Flex : DisplayStyle.None;
                lining.style.display = shown.HasValue && (kind == BinderFaceKind.InsideFront ||
                    kind == BinderFaceKind.InsideBack) ? DisplayStyle.Flex : DisplayStyle.None;
                // The tally sheet shows only on the inside front lining; the inside back gets the
                // bare lining.
                tallySheet.style.display = kind == BinderFaceKind.InsideFront ? DisplayStyle.Flex : DisplayStyle.None;
                // Blank faces still show empty sleeves; only Side faces put cards in them.
                bool page = shown.HasValue && (kind == BinderFaceKind.Side || kind == BinderFaceKind.Blank);
                sleeves.style.display = page ? DisplayStyle.Flex : DisplayStyle.None;
                Func<CatalogueEntry, Finish, bool> holds = screen.Holds;
                for (int pocket = 0; pocket < pockets.Count; pocket++)
                {
                    Pocket slot = pockets[pocket];
                    // onSheet means this pocket's column is among those to show. Windowed strip
                    // faces hide the sleeves of the other columns, while other faces reset the
                    // inline visibility so the stylesheet decides.
                    bool onSheet = (columns & (1 << (pocket % 3))) != 0;
                    slot.Sleeve.style.visibility = onSheet || !Windowed
                        ? new StyleEnum<Visibility>(StyleKeyword.Null)
                        : new StyleEnum<Visibility>(Visibility.Hidden);
                    // binder.At picks the card for this side and pocket index. Columns not shown,
                    // blank faces and boards hold nothing.
                    slot.Holds = onSheet && page && kind == BinderFaceKind.Side ? binder.At(shown.Value.Side, pocket) : null;
                    // A pocket with nothing to show stays hidden.
                    slot.Slot.style.visibility = slot.Holds != null ? Visibility.Visible : Visibility.Hidden;
                    if (slot.Holds != null)
                    {
                        // A card already drawn on another face is traded in when possible;
                        // otherwise this face draws the card itself.
                        if (!Take(pocket, slot.Holds, from, anyPocket))
                        {
                            slot.Face.Show(slot.Holds.Card, slot.Holds.Finish);
                        }
                        // Applied every time, so a reused slot never keeps a stale mark.
                        slot.Slot.EnableInClassList(MissingClass, !holds(slot.Holds.Card, slot.Holds.Finish));
                    }
                }
                // The inside front's sheet totals the binder under the current Holds. For each
                // finish, it counts the slots with that finish and how many of them are held.
                if (binder != null && kind == BinderFaceKind.InsideFront)
                {
                    liningTitle.text = binder.Set;
                    liningTally.text = MenuWords.Number(binder.Held(holds)) + " / " + MenuWords.Number(binder.Slots.Count);
                    foreach (Finish finish in DeckBuilderScreen.Finishes)
                    {
                        int held = 0, total = 0;
                        foreach (BinderSlot each in binder.Slots)
                        {
                            if (each.Finish != finish) continue;
                            total++;
                            if (holds(each.Card, each.Finish)) held++;
                        }
                        finishTallies[finish].text = MenuWords.Number(held) + " / " + MenuWords.Number(total);
                    }
                }
                // The front page's tally is refreshed on each redraw, so a change of Holds reaches
                // the open book's cover as well as the shelf.
                if (binder != null && kind == BinderFaceKind.FrontCover)
                    screen.Tally(front.Q<Label>("tally"), binder);
            }

            /// <summary>
            /// Takes a pocket's card across from another face that already shows it, rather
            /// than building it again.
            /// </summary>
            private bool Take(int at, BinderSlot slot, IReadOnlyList<FaceView> from, bool anyPocket)
            {
                MenuCardFace target = pockets[at].Face;
                // There is nothing to move when the target already shows this card in this finish.
                if (target.Shows(slot.Card, slot.Finish)) return true;
                foreach (FaceView other in from)
                {
                    MenuCardFace theirs = other.pockets[at].Face;
                    // A face never lends to itself, and one standing up on a leaf lends only
                    // columns it is not carrying.
                    if (other == this || !other.Offers(at, anyPocket)) continue;
                    if (!theirs.Shows(slot.Card, slot.Finish)) continue;
                    target.Trade(theirs);
                    // The lending face is drawn again on its next show.
                    other.drawnFor = -1;
                    return true;
                }
                return false;
            }

            /// <summary>
            /// Two absent faces count as the same; present faces match on kind and side number.
            /// </summary>
            private static bool Same(BinderFace? one, BinderFace? other) =>
                one.HasValue == other.HasValue &&
                (!one.HasValue || (one.Value.Kind == other.Value.Kind && one.Value.Side == other.Value.Side));

            /// <summary>Dresses this page's covers and lining in one binder's leather.</summary>
            private void Dress(Binder binder)
            {
                dressed = binder;
                // The front, back and lining layers are cleared and rebuilt from scratch for this
                // binder.
                front.Clear();
                screen.BuildFront(front, binder, onShelf: false);
                back.Clear();
                Leather(back, binder, lining: false);
                VisualElement spine = new VisualElement
                {
                    name = "cover-spine",
                    pickingMode = PickingMode.Ignore
                };
                spine.AddToClassList("binder-face__spine");
                spine.AddToClassList("binder-face__spine--right");
                back.Add(spine);
                back.Add(new BinderArt.Stitches { name = "stitches" });
                back.Add(new BinderArt.Corners { name = "corners", Left = true });
                VisualElement backFace = new VisualElement
                {
                    name = "back-face",
                    pickingMode = PickingMode.Ignore
                };
                backFace.AddToClassList("binder-face__back");
                VisualElement logo = new VisualElement { name = "back-logo", pickingMode = PickingMode.Ignore };
                logo.AddToClassList("binder-face__logo");
                // The back logo is loaded from Resources on each dress. If the asset is absent,
                // the logo element stays without a background.
                VectorImage mark = Resources.Load<VectorImage>("Menus/images/Simple Logo Alt");
                if (mark != null) logo.style.backgroundImage = new StyleBackground(Background.FromVectorImage(mark));
                backFace.Add(logo);
                backCode.text = binder.Set;
                backFace.Add(backCode);
                back.Add(backFace);
                // Clearing the lining also removes the tally sheet, which is added back last so it
                // draws over the leather and the edge.
                lining.Clear();
                Leather(lining, binder, lining: true);
                VisualElement edge = new VisualElement
                {
                    name = "lining-edge",
                    pickingMode = PickingMode.Ignore
                };
                edge.AddToClassList("binder-lining__edge");
                lining.Add(edge);
                lining.Add(tallySheet);
            }
        }

        /// <summary>
        /// One column of a turning leaf: a front page and a back page that swing together
        /// on their hinge, plus the shade across them.
        /// </summary>
        private sealed class Strip
        {
            /// <summary>
            /// A one-element array, refilled by each Pose, that passes the lifted page as the only
            /// face to borrow from.
            /// </summary>
            private readonly FaceView[] from = new FaceView[1];

            internal Strip(CollectionScreen screen, int column)
            {
                Column = column;
                Holder = new VisualElement
                {
                    name = "strip-" + column,
                    pickingMode = PickingMode.Ignore
                };
                Holder.AddToClassList("binder__strip");
                Holder.style.display = DisplayStyle.None;
                // Front carries the leaf's right-hand face and starts displayed; Back carries the
                // left-hand face and starts hidden.
                Front = Side(screen, "strip-page-" + column, onRight: true);
                Back = Side(screen, "strip-back-" + column, onRight: false);
                Shade = new BinderArt.TurnShade { name = "shade" };
                Holder.Add(Shade);
            }

            internal int Column { get; }
            internal VisualElement Holder { get; }
            internal FaceView Front { get; }
            internal FaceView Back { get; }
            internal BinderArt.TurnShade Shade { get; }

            /// <summary>
            /// One leaf at an angle off its hinge: the front shows while it leans one way,
            /// the back once it has passed upright, squeezed by the cosine of the angle.
            /// </summary>
            internal void Pose(Binder binder, BinderFace? shown, FaceView lifted, float hinge,
                float cos, float sin, float start, float panel, float wide, bool board)
            {
                // cos ≥ 0 means the leaf lies over the right half, so the front is up. Past
                // upright the back takes over and the front is hidden.
                bool playsSide = cos >= 0;
                FaceView up = playsSide ? Front : Back;
                FaceView down = playsSide ? Back : Front;
                Holder.style.display = DisplayStyle.Flex;
                down.Root.style.display = DisplayStyle.None;
                down.Up = false;
                up.Root.style.display = DisplayStyle.Flex;
                up.Up = true;
                // A board turns whole; a page leaf carries only its own column.
                int columns = board ? FaceView.AllColumns : 1 << (playsSide ? Column : 2 - Column);
                from[0] = lifted;
                // Cards are taken from the lifted page, with lending allowed from any of its
                // pockets.
                up.Show(binder, shown, columns, from, anyPocket: true);
                up.Bind(playsSide);
                // The page is shifted so only this leaf's panel shows through the strip.
                float left = -(playsSide ? start : wide - start - panel);
                up.Root.style.left = left;
                Holder.style.width = panel;
                // The holder's hinge edge sits at hinge; on the left-hand side the holder extends
                // leftwards from it.
                Holder.style.left = playsSide ? hinge : hinge - panel;
                Holder.style.transformOrigin = new TransformOrigin(
                    Length.Percent(playsSide ? 0 : 100), Length.Percent(50));
                // The leaf is foreshortened by scaling it horizontally by |cos| about the hinge
                // edge. 0.001 keeps an edge-on leaf from scaling to zero.
                Holder.style.scale = new Scale(new Vector2(
                    Mathf.Max(0.001f, Mathf.Abs(cos)), 1));
                Shade.SpineLeft = playsSide;
                Shade.Even = board;
                // The shade deepens with sin and reaches 0.85 when the leaf stands upright; Even
                // is set for a board.
                Shade.Amount = sin * 0.85f;
            }

            /// <summary>Size for a page this width.</summary>
            internal void Size(float wide, float tall, float pocket)
            {
                Front.Size(wide, tall, pocket);
                Back.Size(wide, tall, pocket);
                Holder.style.height = tall;
            }

            /// <summary>Puts the strip away at rest.</summary>
            internal void Lower()
            {
                // Hiding the holder is what makes Turning false. Both faces drop their Up flag, so
                // they lend from any column again.
                Holder.style.display = DisplayStyle.None;
                Front.Up = false;
                Back.Up = false;
            }

            /// <summary>One side of a leaf.</summary>
            private FaceView Side(CollectionScreen screen, string name, bool onRight)
            {
                // Strip faces are not pressable, have no shadow, and are windowed to the columns
                // they carry.
                FaceView side = new FaceView(screen, name, rightHand: true, pressable: false, shadowed: false);
                side.Windowed = true;
                side.Root.AddToClassList("binder__strip-page");
                side.Root.pickingMode = PickingMode.Ignore;
                side.Root.style.display = onRight ? DisplayStyle.Flex : DisplayStyle.None;
                Holder.Add(side.Root);
                return side;
            }
        }

        /// <summary>
        /// One pocket on a page: its sleeve, the slot the card is drawn in and the card face.
        /// </summary>
        public sealed class Pocket
        {
            /// <summary>
            /// ShowSide sets Holds on each draw. Missing reads back the class that ShowSide sets
            /// from the current Holds.
            /// </summary>
            internal Pocket(VisualElement sleeve, VisualElement slot, MenuCardFace face)
            {
                Sleeve = sleeve;
                Slot = slot;
                Face = face;
            }

            public VisualElement Sleeve { get; }
            public VisualElement Slot { get; }
            public MenuCardFace Face { get; }
            /// <summary>The card this pocket holds and its finish, or null while it is empty.</summary>
            public BinderSlot Holds { get; internal set; }

            /// <summary>Whether this pocket's card is one the player does not hold.</summary>
            public bool Missing => Slot.ClassListContains(MissingClass);
        }
    }
}
