/*
 * Runs the Deck Builder over a UI Toolkit tree. The constructor looks up named elements, builds
 * the lanes, sort row, filters, overlays and pointer handlers, then calls Refresh to open a deck.
 * Each edit changes a Lane's card list, Commit writes the three lists back into the DeckDocument,
 * and Redraw recomputes the summary and rebuilds the chrome, lanes, vault and hero from that
 * document. The vault holds one tile per owned printing and finish that passes the filters and
 * search; Reveal draws faces only near the viewport, and Carry and Take reuse drawn faces across
 * redraws. A press captured on the screen ends as a select, a drag with a ghost, or a touch
 * scroll, and Dirty compares the document's written form with the one stored at open or save.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Unity.Profiling;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The Deck Builder. Three lanes hold a deck as it is built: the main deck of up
    /// to fifty cards with at most three copies of any card, the legends with one
    /// copy of each, and exactly three wishes. Beside them the collection lists every
    /// printing in every finish the account owns, filtered by type, resource and
    /// finish, searched by name or card text and sorted by name, cost or kind.
    /// Cards move between the collection and the lanes by click or drag; a copy the
    /// account does not own is refused.
    /// </summary>
    public sealed class DeckBuilderScreen
    {
        public const string NoDeck = "NO DECK";
        public const string DeckTitle = "DECK";
        public const string CollectionTitle = "COLLECTION";
        public const string LegendRule = "ONE COPY OF EACH";
        public const string WishRule = "EXACTLY 3 · ONE COPY OF EACH";
        /// <summary>
        /// The legends lane is filled with this many slots, and LaneRoom sizes the roomy deck
        /// column to fit exactly this many lane tiles.
        /// </summary>
        public const int LegendsShown = 10;
        public const string SaveWord = "SAVE DECK";
        public const string SavedWord = "DECK SAVED";
        /// The notice's hold, and the length of its fade.
        public const int SavedMilliseconds = 1600;
        public const int SavedFadeMilliseconds = 500;
        public const string DiscardQuestion = "LEAVE WITHOUT SAVING?";
        /// <summary>
        /// MenuWords.Format fills {0} with an invariant-culture count; InDeckShape takes the copies
        /// held and the most allowed, which DrawHero sets to 1 or 3.
        /// </summary>
        public const string OwnedShape = "OWNED {0}";
        public const string InDeckShape = "IN DECK {0} / {1}";
        public const string SearchPrompt = "Search name or card text";
        /// The sort direction's mark, drawn as type so it takes the chip's colour.
        public const string Caret = "▾";
        /// <summary>
        /// Also used as the vault count badge's minimum width and its height.
        /// </summary>
        public const float CaretSize = 16f;
        public const float LaneTileWidth = 55f;
        public const float TouchLaneTileWidth = 65f;
        /// <summary>
        /// The fewest vault shelves ShelvesAt and ShelvesExpanded ever return, and the shelf count
        /// before any resize.
        /// </summary>
        public const int VaultColumns = 3;
        /// <summary>
        /// The hero side column's width and the narrow-layout collection width, which ShelvesAt,
        /// LaneRoom and Stretch subtract or apply.
        /// </summary>
        public const float SideWidth = 418f;
        public const float CollectionWidth = 312f;
        public const float TileMargin = 2f;
        /// <summary>
        /// Used as a plain spacing value in several places besides scroller room: button margins,
        /// the badge font size and the prompt's gaps.
        /// </summary>
        public const float ScrollerWidth = 10f;
        /// A tile appears and vanishes column by column: it rises from this scale and fades.
        public const long SlotStagger = 20L;
        public const float SlotRise = 0.86f;
        /// <summary>
        /// Milliseconds for each tile's grow or shrink and for the lane slide; Vanish also waits
        /// this long, plus 40, before it removes a faded tile.
        /// </summary>
        public const int SlotFade = 150;
        public const float PanelHeaderGap = 13f;
        public const string DeckSortWord = "SORT";
        /// The chip's own words while pushed.
        public const string ExpandWord = "EXPAND";
        public const string CollapseWord = "COLLAPSE";
        public const string ExpandName = "collection-expand";
        public const string FilterGroupName = "filter-group";
        public const string FiltersWord = "FILTERS";
        public const string OkWord = "OK";
        public const string CancelWord = "CANCEL";
        public const string NotOwnedReason = "NOT OWNED";
        public const string ChosenClass = "card-slot__chosen";
        /// A pointer moved no further than this carried nothing and was a click.
        public const float DragThreshold = 4f;
        public const float VaultTileWidth = 95f;
        private readonly DeckStore decks;
        private readonly SettingsStore settings;
        /// <summary>
        /// Read once, lazily, by the Guidance property; a throw there leaves the screen with an
        /// empty catalogue.
        /// </summary>
        private readonly Func<CardCatalogue> catalogue;
        private readonly MenuSession session;
        /// <summary>
        /// Called to leave the screen; Leave and Discard return its result.
        /// </summary>
        private readonly Func<bool> leave;
        /// <summary>
        /// Optional and may be null; Save invokes it after each successful save.
        /// </summary>
        private readonly Func<bool> saved;
        private readonly VisualElement heroColumn;
        private readonly VisualElement mainGrid;
        private readonly VisualElement legendGrid;
        private readonly VisualElement wishGrid;
        private readonly ScrollView vault;
        private readonly TextField search;
        private readonly VisualElement sortRow;
        private readonly Label collectionCount;
        private readonly Label ownedLine;
        private readonly Label inDeckLine;
        private readonly Lane main;
        private readonly Lane legends;
        private readonly Lane wishes;
        private readonly Filter kinds;
        private readonly Filter resources;
        private readonly Filter finishes;
        private readonly FilterGroup everything;
        /// How far beyond the viewport, in viewports, vault faces are drawn and kept.
        private const float RevealAhead = 0.5f;
        private const float RevealKept = 1.5f;
        /// <summary>
        /// Faces taken from the previous vault, keyed by card and finish; set only while
        /// DrawVaultNow runs, so a Reveal inside that draw can reuse faces and later Reveals draw
        /// new ones.
        /// </summary>
        private Dictionary<string, Queue<MenuCardFace>> carrying;
        private readonly VisualElement overlay;
        private readonly VisualElement layer;
        private readonly VisualElement carried;
        private readonly Label saveLabel;
        /// <summary>
        /// Pending saved-notice steps; kept so a new save, or opening another deck, can pause them.
        /// </summary>
        private IVisualElementScheduledItem savedFading;
        private IVisualElementScheduledItem savedGoing;
        private readonly VisualElement deckColumn;
        private readonly VisualElement collectionColumn;
        private readonly VisualElement screen;
        /// <summary>
        /// The hero card face, created on the first DrawHero and reused after that.
        /// </summary>
        private MenuCardFace hero;
        private DeckGuidance guidance;
        private bool catalogueAsked;
        /// <summary>
        /// The deck's written form as it was opened or last saved; Dirty compares Editing.Write()
        /// against it, and null means nothing is open.
        /// </summary>
        private string stored;
        /// <summary>
        /// Fixed at construction from TouchLayout.On, so a screen built for touch keeps the touch
        /// sizing paths.
        /// </summary>
        private readonly bool touch;
        /// <summary>
        /// Whether the layout counted as wider at the last Resize; a change in it triggers Stretch.
        /// </summary>
        private bool roomy;
        /// <summary>
        /// Press state recorded by Handle and read by the screen's move and up handlers: where the
        /// press began, what was pressed, whether a finger pressed, and the scroll view and offset
        /// at press time.
        /// </summary>
        private Vector2 pressAt;
        private string pressCard;
        private Finish pressFinish;
        private DeckLane? pressLane;
        private bool pressTouch;
        private ScrollView pressScroll;
        private Vector2 pressOffset;
        /// <summary>
        /// True once a touch press has become a scroll, after which moves only pan pressScroll and
        /// release selects nothing.
        /// </summary>
        private bool scrolling;
        private VisualElement ghost;
        /// <summary>
        /// Set by Quietly; while true, Appear, Vanish and Slide skip their animations.
        /// </summary>
        private bool quiet;
        private Label expandLabel;
        public const string ShareName = "share";
        public const string ShareWord = "SHARE";
        /// <summary>
        /// The finish the hero shows when no lane tile is chosen; Select sets it only to a finish
        /// the printing comes in, else NonFoil.
        /// </summary>
        private Finish aloneIn;
        public const float DeckMargin = 20f;
        /// <summary>
        /// {0} takes the narrated kind word; WhyNot capitalises the whole sentence.
        /// </summary>
        public const string NowhereReason = "a {0} goes in neither deck, so there is nowhere to put it";
        /// <summary>
        /// {0} card name, {1} copies now in the deck, {2} the copy limit; all numbers are written
        /// in invariant culture.
        /// </summary>
        public const string MainCopiesReason =
            "{0} IS IN THIS DECK {1} TIMES, AND A MAIN DECK HOLDS AT MOST {2} COPIES OF ANY CARD";
        public const string MainFullReason = "A MAIN DECK HOLDS AT MOST {0} CARDS";
        public const string NexusCopiesReason =
            "{0} IS ALREADY IN THIS DECK, AND A NEXUS DECK HOLDS AT MOST {1} COPY OF ANY LEGEND OR WISH";
        public const string WishesFullReason = "A NEXUS DECK HOLDS EXACTLY {0} WISHES";
        /// <summary>
        /// FitTheSortRow toggles this class on the sort row when its chips measure wider than the
        /// row.
        /// </summary>
        internal const string TightSortRow = "sort--tight";
        /// The chip's own frame either side, which the sort row's measurement pads by.
        private const float SortChipPadding = 11f;
        public const string FinishesTitle = "FINISHES";
        public const string NonFoilWord = "NON-FOIL";
        public const string FoilWord = "FOIL";
        public const string SignatureWord = "SIGNATURE";

        /// <summary>
        /// Writes the count in invariant culture, so 2 copies always fill the shape with the digit
        /// "2" whatever the system culture.
        /// </summary>
        public static string OwnedLine(int copies)
        {
            return MenuWords.Format(OwnedShape,
                copies.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Overrides the finger drag distance; while null, Threshold asks TouchLayout for the slop
        /// of the screen's panel.
        /// </summary>
        public float? TouchSlop { get; set; }

        /// <summary>
        /// The distance a press must move before the move handler treats it as a drag or scroll: a
        /// fixed 4 units for mouse and pen, the touch slop for fingers.
        /// </summary>
        public float Threshold(bool finger)
        {
            if (!finger)
            {
                return DragThreshold;
            }
            return TouchSlop ?? TouchLayout.SlopUnitsHere(screen.panel);
        }

        /// <summary>
        /// The three vault lists are parallel by index: tile i shows vaultCopies[i], and
        /// vaultFaces[i] is its face or null while Reveal has not drawn it.
        /// </summary>
        private readonly List<VisualElement> orderChips = new List<VisualElement>();
        /// <summary>
        /// The filtered and sorted printings, one entry per definition; vaultCopies can be longer,
        /// with one entry per finish shown.
        /// </summary>
        private readonly List<CatalogueEntry> shown = new List<CatalogueEntry>();
        private readonly List<VisualElement> vaultTiles = new List<VisualElement>();
        private readonly List<DeckCopy> vaultCopies = new List<DeckCopy>();
        private readonly List<MenuCardFace> vaultFaces = new List<MenuCardFace>();
        /// <summary>
        /// Lane columns: 10 until the first Resize or TouchResize recomputes it.
        /// </summary>
        private int columns = 10;
        private float laneMargin = TileMargin;
        private int vaultColumns = VaultColumns;
        private float vaultTileDrawn = VaultTileWidth;
        /// <summary>
        /// -1 means no press is being tracked; the move and up handlers ignore everything then.
        /// </summary>
        private int pressId = -1;
        private int pressIndex = -1;
        /// <summary>
        /// Where a card carried out of a lane sat, so CancelDrag can put it back there.
        /// </summary>
        private int fromIndex = -1;

        /// <summary>
        /// Empty when the hero card may be added in the hero finish, else the refusal text WhyNot
        /// produced; DrawHero sets it.
        /// </summary>
        public string Refusal { get; private set; } = string.Empty;
        public string SearchText { get; private set; } = string.Empty;
        public int ChosenIndex { get; private set; } = -1;

        /// <summary>
        /// Throws when any argument except saved is null, or when the tree lacks an element the
        /// screen fills. Layers are appended in order (filter layer, leave prompt, carried layer,
        /// share overlay), so later ones draw above earlier ones. The closing Refresh opens the
        /// active deck or the first stored one.
        /// </summary>
        public DeckBuilderScreen(VisualElement root, DeckStore store, SettingsStore profile,
            Func<CardCatalogue> catalogue, MenuSession session, Func<bool> back, Func<bool> saved = null)
        {
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }
            decks = store ?? throw new ArgumentNullException(nameof(store));
            settings = profile ?? throw new ArgumentNullException(nameof(profile));
            this.catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            leave = back ?? throw new ArgumentNullException(nameof(back));
            this.saved = saved;
            Chrome = new TopBarScreen(root, "DECK BUILDER", Leave);
            Subject = root.Q<Label>("subject");
            Status = root.Q<Label>("status");
            var actions = root.Q("actions");
            screen = root;
            touch = TouchLayout.On(root);
            heroColumn = root.Q("hero");
            AddButton = root.Q<Button>("add");
            RemoveButton = root.Q<Button>("remove");
            mainGrid = root.Q("grid-main");
            legendGrid = root.Q("grid-legend");
            wishGrid = root.Q("grid-wish");
            vault = root.Q<ScrollView>("vault");
            search = root.Q<TextField>("search");
            sortRow = root.Q("sort");
            // All of these are dereferenced without further checks later, so a missing element
            // fails here with one message instead of as a null reference mid-draw.
            if (Subject == null || Status == null || actions == null || heroColumn == null ||
                AddButton == null || RemoveButton == null || mainGrid == null || legendGrid == null ||
                wishGrid == null || vault == null || search == null || sortRow == null)
            {
                throw new InvalidOperationException(
                    "screens/DeckBuilder.uxml is missing an element this screen fills; the handoff names " +
                    "hero, add, remove, grid-main, grid-legend, grid-wish, vault, search and sort, and its " +
                    "TopBar names subject, status and actions");
            }
            deckColumn = root.Q("deck");
            collectionColumn = root.Q("collection");
            // Sets the flex rules the columns start with and throws when the deck or collection
            // column is missing.
            Tracks(heroColumn, deckColumn, collectionColumn);
            // Scrolling and viewport size changes both move which vault rows are near view, so
            // each asks Reveal to draw or release faces.
            vault.verticalScroller.valueChanged += _ => Reveal();
            vault.contentViewport.RegisterCallback<GeometryChangedEvent>(_ => Reveal());
            DeckCount = Header(root.Q("deck-header"), DeckTitle);
            collectionCount = Header(root.Q("collection-header"), CollectionTitle);
            main = new Lane(DeckLane.Main, root.Q("head-main"), mainGrid, "MAIN DECK", "main",
                "30-50 CARDS · UP TO 3 COPIES EACH");
            legends = new Lane(DeckLane.Legends, root.Q("head-legend"), legendGrid, "LEGENDS", "legend", LegendRule);
            wishes = new Lane(DeckLane.Wishes, root.Q("head-wish"), wishGrid, "WISHES", "wish", WishRule);
            // Must run before Details: Extras inserts the owned row just above the hero's actions,
            // and Details then moves it with the rest into the scroll view.
            Extras(out ownedLine, out inDeckLine);
            HeroDetails = Details();
            AddButton.clicked += () => Add();
            RemoveButton.clicked += () => Remove();
            SaveButton = Primary("save", SaveWord, () => Save(), out saveLabel);
            ShareButton = Glass(ShareName, ShareWord, ShareDeck, out _);
            ShareButton.style.marginRight = ScrollerWidth;
            SavedNotice = new Label { name = "saved" };
            MenuWords.Put(SavedNotice, SavedWord);
            SavedNotice.AddToClassList("status");
            SavedNotice.AddToClassList("status--ok");
            SavedNotice.AddToClassList("t-display");
            SavedNotice.AddToClassList("save-notice");
            SavedNotice.style.marginRight = ScrollerWidth;
            SavedNotice.style.alignSelf = Align.Center;
            SavedNotice.style.display = DisplayStyle.None;
            // Added in this order, the notice sits left of Share, which sits left of Save.
            actions.Add(SavedNotice);
            actions.Add(ShareButton);
            actions.Add(SaveButton);
            MenuWords.Placeholder(search, SearchPrompt);
            search.RegisterValueChangedCallback(typed => SearchFor(typed.newValue));
            PhoneTyping.Field(search, TouchScreenKeyboardType.Default, null, null);
            // Each filter calls Filtered on every Toggle, which redraws the group's trigger and
            // the whole screen.
            kinds = new Filter(Filtered);
            resources = new Filter(Filtered);
            finishes = new Filter(Filtered);
            var group = root.Q(FilterGroupName);
            // When the filter-group element is missing, group?.Q passes null and FilterGroup
            // throws with the dropdown's title.
            everything = new FilterGroup(group?.Q("group-filter"), FiltersWord, new[]
            {
                new FilterGroup.Section("TYPE", kinds, KindNames(), KindWords),
                new FilterGroup.Section("RESOURCE", resources, ResourceNames(), ResourceWords),
                new FilterGroup.Section(FinishesTitle, finishes, FinishNames(), FinishWords),
            }, Redraw);
            SortRow();
            DeckSortChip = DeckSort(root.Q("deck-header"));
            ExpandChip = Expander(root.Q("collection-header"));
            // A full-screen layer that ignores picking until FilterGroup.Draw turns picking on
            // while the filters are open; a press on the layer itself, outside the panel, then
            // closes them.
            layer = new VisualElement { name = "over-layer" };
            layer.style.position = Position.Absolute;
            layer.style.left = 0f;
            layer.style.top = 0f;
            layer.style.right = 0f;
            layer.style.bottom = 0f;
            layer.pickingMode = PickingMode.Ignore;
            layer.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.target == layer)
                {
                    Shut();
                }
            });
            root.Add(layer);
            // Moves the filter panel and dialog onto the layer so they draw above the columns,
            // with Shut as the opening callback.
            everything.Lift(layer, Shut);
            overlay = Overlay();
            root.Add(overlay);
            // Holds the drag ghost and tiles fading out of a lane; it ignores picking so it never
            // takes the pointer from the tiles under it.
            carried = new VisualElement { name = "carried-layer" };
            carried.style.position = Position.Absolute;
            carried.style.left = 0f;
            carried.style.top = 0f;
            carried.style.right = 0f;
            carried.style.bottom = 0f;
            carried.pickingMode = PickingMode.Ignore;
            root.Add(carried);
            Share = new DeckShareOverlay(root);
            // Registers the screen-level move, up and capture-lost handlers that turn a captured
            // press into a click, drag or scroll.
            Carrying();
            root.RegisterCallback<GeometryChangedEvent>(_ =>
                Resize(root.resolvedStyle.width, root.resolvedStyle.height));
            // On touch, either column's size change re-fits tiles to the widths the columns get;
            // otherwise only the collection column's change re-runs the width-based Resize.
            if (touch)
            {
                deckColumn.RegisterCallback<GeometryChangedEvent>(_ => TouchResize());
                collectionColumn.RegisterCallback<GeometryChangedEvent>(_ => TouchResize());
            }
            else
            {
                collectionColumn.RegisterCallback<GeometryChangedEvent>(_ =>
                    Resize(root.resolvedStyle.width, root.resolvedStyle.height));
            }
            Refresh();
        }

        public TopBarScreen Chrome { get; }
        public Label Subject { get; }
        public Label Status { get; }
        public Label DeckCount { get; }
        public Button AddButton { get; }
        public Button RemoveButton { get; }
        public Button SaveButton { get; }
        public Button ShareButton { get; }
        public DeckShareOverlay Share { get; }
        public Label SavedNotice { get; }
        public Button CancelButton { get; private set; }
        public Button DiscardButton { get; private set; }
        public DeckDocument Editing { get; private set; }
        public DeckSummary Summary { get; private set; }
        public CatalogueEntry Hero { get; private set; }

        /// <summary>
        /// Built fresh from the session's current inventory on every read, so ownership checks see
        /// the latest holdings.
        /// </summary>
        public Collection Holdings
        {
            get { return new Collection(session.Inventory?.Collection); }
        }

        /// <summary>
        /// Ordinal comparison of the written forms; with no deck open it is false, so Leave goes
        /// straight out.
        /// </summary>
        public bool Dirty
        {
            // For example, moving a card and back gives the same written form and so counts as
            // clean.
            get { return Editing != null && !string.Equals(stored, Editing.Write(), StringComparison.Ordinal); }
        }

        public bool CanSave
        {
            get { return Summary != null && Summary.Legal; }
        }

        /// <summary>
        /// False while Refusal is non-empty, so a card refused for copies, fullness or ownership
        /// cannot be added from the hero.
        /// </summary>
        public bool CanAdd
        {
            get { return Editing != null && Hero != null && Refusal.Length == 0; }
        }

        public bool Asking { get; private set; }

        public int Columns
        {
            get { return columns; }
        }
        public ScrollView HeroDetails { get; }
        public float LaneGutter
        {
            get { return laneMargin; }
        }
        public int Shelves
        {
            get { return vaultColumns; }
        }
        public bool Roomy
        {
            get { return roomy; }
        }
        public VaultOrder Order { get; private set; }
        public bool Reversed { get; private set; }
        public VisualElement Direction { get; private set; }
        public Label DirectionMark { get; private set; }
        public IReadOnlyList<VisualElement> OrderChips
        {
            get { return orderChips; }
        }
        public IReadOnlyList<CatalogueEntry> Vault
        {
            get { return shown; }
        }
        public IReadOnlyList<VisualElement> VaultTiles
        {
            get { return vaultTiles; }
        }
        /// <summary>
        /// catalogueAsked is set before the catalogue is read, so a catalogue that throws is asked
        /// only once. After that the guidance is built over null and the screen runs with no
        /// collection.
        /// </summary>
        public DeckGuidance Guidance
        {
            get
            {
                if (!catalogueAsked)
                {
                    catalogueAsked = true;
                    try { guidance = new DeckGuidance(catalogue()); }
                    catch (Exception failed)
                    {
                        UnityEngine.Debug.LogWarning(
                            "the Deck Builder could not read this build's card set, so it has no " +
                            "collection to build from: " + failed.Message);
                        guidance = new DeckGuidance(null);
                    }
                }
                return guidance;
            }
        }
        public VisualElement DeckSortChip { get; }
        public VisualElement ExpandChip { get; }
        public bool Expanded { get; private set; }
        public IReadOnlyList<DeckCopy> VaultCopies
        {
            get { return vaultCopies; }
        }
        /// The lane whose tile is chosen, with the tile's index in ChosenIndex.
        public DeckLane? ChosenLane { get; private set; }
        /// The chosen tile's own finish while one is chosen, so Remove takes back the
        /// printing the tile stands for; otherwise the finish last armed.
        public Finish HeroFinish
        {
            get
            {
                return Chosen.HasValue ? Chosen.Value.Finish : aloneIn;
            }
        }
        public Finish DraggingFinish { get; private set; }
        /// <summary>
        /// Null when no tile is chosen or when ChosenIndex no longer falls inside that lane's
        /// cards, as after the lane shrank.
        /// </summary>
        private DeckCopy? Chosen
        {
            get
            {
                if (!ChosenLane.HasValue)
                {
                    return null;
                }
                var cards = Of(ChosenLane.Value).Cards;
                return ChosenIndex < 0 || ChosenIndex >= cards.Count
                    ? (DeckCopy?)null
                    : cards[ChosenIndex];
            }
        }
        public string Dragging { get; private set; }
        public DeckLane? DraggingFrom { get; private set; }

        public IReadOnlyList<VisualElement> Tiles(DeckLane lane)
        {
            return Of(lane).Tiles;
        }
        public int Held(DeckLane lane)
        {
            return Of(lane).Held;
        }
        public int Cap(DeckLane lane)
        {
            return Of(lane).Cap;
        }
        /// The lane a definition belongs to, from nothing but its Kind.
        public static DeckLane? LaneOf(CardKind kind)
        {
            if (DeckGuidance.MainDeckKind(kind))
            {
                return DeckLane.Main;
            }
            if (kind == CardKind.LegendaryCreature)
            {
                return DeckLane.Legends;
            }
            return kind == CardKind.Wish ? (DeckLane?)DeckLane.Wishes : null;
        }
        /// <summary>
        /// decks.Get may give null, and then stored is null and nothing is open. The open deck's
        /// view is drawn quietly, since no earlier layout of it exists to animate from, and then
        /// SelectFirst arms a card for the hero.
        /// </summary>
        public void Open(string id)
        {
            Editing = decks.Get(id);
            stored = Editing == null ? null : Editing.Write();
            Hero = null;
            Forget();
            // Closes any leave prompt left showing from the deck before.
            Cancel();
            // A flash left over from another deck says nothing of this one.
            savedFading?.Pause();
            savedGoing?.Pause();
            SavedNotice.style.display = DisplayStyle.None;
            Quietly(Redraw);
            SelectFirst();
        }
        /// <summary>
        /// With no deck open, tries the active deck and then the first stored one. It returns
        /// without a Redraw because Open has already drawn. With a deck open it only redraws.
        /// </summary>
        public void Refresh()
        {
            if (Editing == null)
            {
                Open(decks.ActiveDeck);
                if (Editing == null)
                {
                    var existing = decks.All();
                    if (existing.Count > 0)
                    {
                        Open(existing[0].Id);
                    }
                }
                return;
            }
            Redraw();
        }
        /// <summary>
        /// Desktop sizing: the column count, gutter, roomy flag and vault shelves all come from the
        /// screen size. When none of them changed it returns before rebuilding anything, because
        /// geometry events fire often. Stretch runs only when the roomy flag flips.
        /// </summary>
        public void Resize(float width, float height)
        {
            if (touch)
            {
                TouchResize();
                return;
            }
            var lanes = DeckGrid.Columns(width, height);
            var gutter = LaneMargin(width, height);
            var wider = DeckGrid.Wider(width, height);
            var shelves = Expanded ? ShelvesExpanded(width) : ShelvesAt(width, height);
            if (lanes == columns && wider == roomy && shelves == vaultColumns &&
                Mathf.Approximately(gutter, laneMargin))
            {
                return;
            }
            columns = lanes;
            laneMargin = gutter;
            vaultColumns = shelves;
            if (wider != roomy)
            {
                roomy = wider;
                Stretch();
            }
            Quietly(() => { DrawLanes(); DrawVault(); });
        }
        /// On touch layouts the lanes and the vault fill whatever width their columns are given.
        private void TouchResize()
        {
            // Widths are NaN before layout; each column loses a scroller's width. With the
            // collection expanded the deck column is hidden, so its width is ignored and the lane
            // count is kept.
            var deckRoom = deckColumn.resolvedStyle.width - ScrollerWidth;
            var vaultRoom = collectionColumn.resolvedStyle.width - ScrollerWidth;
            if (float.IsNaN(vaultRoom) || vaultRoom <= 0f ||
                !Expanded && (float.IsNaN(deckRoom) || deckRoom <= 0f))
            {
                return;
            }
            var tile = VaultTileIn(vaultRoom);
            // For example, a deck column 330 wide leaves 320 units, and 320 / (65 + 2) gives 4
            // lanes.
            var lanes = Expanded
                ? columns
                : Mathf.Max(1, (int)(deckRoom / (TouchLaneTileWidth + TileMargin)));
            // For example, 410 units of vault room with 95-unit tiles gives 410 / 97, so 4
            // shelves.
            var shelves = Mathf.Max(1, (int)(vaultRoom / (tile + TileMargin)));
            if (lanes == columns && shelves == vaultColumns &&
                Mathf.Approximately(laneMargin, TileMargin) && Mathf.Approximately(vaultTileDrawn, tile))
            {
                return;
            }
            columns = lanes;
            laneMargin = TileMargin;
            vaultColumns = shelves;
            vaultTileDrawn = tile;
            Quietly(() => { DrawLanes(); DrawVault(); });
        }
        /// <summary>
        /// Fixed at 95 unless Scaled. When Scaled, it fits as many 97-unit pitches as the room
        /// allows, then widens each tile into the leftover, rounded down to a multiple of 5 and
        /// never below 95. For example, room 450 gives 4 across, 450 / 4 - 2 = 110.5, so tiles 110
        /// wide; room 400 gives 98 before rounding, so 95.
        /// </summary>
        private float VaultTileIn(float room)
        {
            if (!Scaled)
            {
                return VaultTileWidth;
            }
            var across = Mathf.Max(1, (int)(room / (VaultTileWidth + TileMargin)));
            return Mathf.Max(VaultTileWidth, Mathf.Floor((room / across - TileMargin) / 5f) * 5f);
        }
        /// <summary>
        /// True only on touch layouts whose panel tree has a measured width at or above the
        /// threshold; a screen not yet on a panel reads NaN and gives false.
        /// </summary>
        private bool Scaled
        {
            get
            {
                var panel = screen.panel;
                var width = panel == null ? float.NaN : panel.visualTree.layout.width;
                return touch && !float.IsNaN(width) && width >= 1343.5f;
            }
        }
        private float LaneTile
        {
            get { return touch ? TouchLaneTileWidth : LaneTileWidth; }
        }
        /// Draws without the appear, vanish and slide animations.
        private void Quietly(Action draw)
        {
            var was = quiet;
            quiet = true;
            try
            {
                draw();
            }
            finally
            {
                quiet = was;
            }
        }
        /// <summary>
        /// Narrow layouts always get 3 shelves. Wider ones divide whatever width the side column,
        /// deck column and scroller leave by the 97-unit vault pitch. For example, at width 1600
        /// with 10 deck columns the deck takes 580, and (1600 - 418 - 580 - 10) / 97 gives 6
        /// shelves.
        /// </summary>
        public static int ShelvesAt(float width, float height)
        {
            if (!DeckGrid.Wider(width, height))
            {
                return VaultColumns;
            }
            var pixels = (int)((width - SideWidth - DeckWidth(DeckGrid.Columns(width, height)) - ScrollerWidth) /
                               (VaultTileWidth + TileMargin));
            return pixels >= VaultColumns ? pixels : VaultColumns;
        }
        /// <summary>
        /// With the deck column hidden, only a fixed width and the scroller are taken off. For
        /// example, width 1200 gives (1200 - 398 - 10) / 97, so 8 shelves; narrow widths fall back
        /// to 3.
        /// </summary>
        public static int ShelvesExpanded(float width)
        {
            var pixels = (int)((width - 398f - ScrollerWidth) /
                               (VaultTileWidth + TileMargin));
            return pixels >= VaultColumns ? pixels : VaultColumns;
        }
        /// <summary>
        /// Each lane tile is 55 wide plus the 2-unit margin, plus room for the scroller; for
        /// example, 10 lanes give 580.
        /// </summary>
        public static float DeckWidth(int lanes)
        {
            return lanes * (LaneTileWidth + TileMargin) + ScrollerWidth;
        }
        /// <summary>
        /// A non-positive size or a wider layout gives the width of ten lane tiles, 570. Otherwise
        /// it is what remains beside the side and collection columns; for example, width 1000
        /// leaves 1000 - 418 - 312 - 10 = 260.
        /// </summary>
        public static float LaneRoom(float width, float height)
        {
            if (width <= 0f || height <= 0f || DeckGrid.Wider(width, height))
            {
                return DeckWidth(LegendsShown) - ScrollerWidth;
            }
            return width - SideWidth - CollectionWidth - ScrollerWidth;
        }
        /// <summary>
        /// Spreads the lane room left over after the tiles evenly across the columns, floored, and
        /// never less than 2. For example, room 570 with 10 columns gives (570 - 550) / 10 = 2;
        /// room 260 with 4 columns gives 10.
        /// </summary>
        public static float LaneMargin(float width, float height)
        {
            var lanes = DeckGrid.Columns(width, height);
            var slack = Mathf.Floor(
                (LaneRoom(width, height) - lanes * LaneTileWidth) / lanes);
            return slack >= TileMargin ? slack : TileMargin;
        }
        /// A tile's pitch across a lane at this size.
        public static float LanePitch(float width, float height)
        {
            return LaneTileWidth + LaneMargin(width, height);
        }
        /// <summary>
        /// Roomy: the deck column is held at DeckWidth(columns) and the collection grows from 312.
        /// Otherwise the deck flexes from zero into whatever is free and the collection keeps its
        /// content width. An expanded collection also grows when not roomy.
        /// </summary>
        private void Stretch()
        {
            deckColumn.style.flexGrow = roomy ? 0f : 1f;
            deckColumn.style.flexShrink = roomy ? 0f : 1f;
            deckColumn.style.flexBasis = roomy ? new StyleLength(DeckWidth(columns)) : new StyleLength(0f);
            deckColumn.style.width = roomy
                ? new StyleLength(DeckWidth(columns))
                : new StyleLength(StyleKeyword.Auto);
            collectionColumn.style.flexGrow = roomy || Expanded ? 1f : 0f;
            collectionColumn.style.flexShrink = 0f;
            collectionColumn.style.flexBasis = roomy
                ? new StyleLength(CollectionWidth)
                : new StyleLength(StyleKeyword.Auto);
            collectionColumn.style.minWidth = CollectionWidth;
        }
        public void Expand()
        {
            Widen(true);
        }
        public void Collapse()
        {
            Widen(false);
        }
        public void ToggleExpanded()
        {
            Widen(!Expanded);
        }
        /// <summary>
        /// Closes the filters and cancels any drag first, so a card carried out of a lane goes back
        /// before the deck column is hidden. Touch layouts stop here because the columns' geometry
        /// callbacks re-fit the tiles. Desktop recomputes the shelves only once the screen has a
        /// real size.
        /// </summary>
        private void Widen(bool wanted)
        {
            if (wanted == Expanded)
            {
                return;
            }
            Expanded = wanted;
            Shut();
            CancelDrag();
            deckColumn.style.display = wanted ? DisplayStyle.None : DisplayStyle.Flex;
            collectionColumn.style.flexGrow = roomy || wanted ? 1f : 0f;
            MenuWords.Put(expandLabel, wanted ? CollapseWord : ExpandWord);
            if (touch)
            {
                return;
            }
            var width = screen.resolvedStyle.width;
            var height = screen.resolvedStyle.height;
            if (float.IsNaN(width) || float.IsNaN(height) || width <= 0f || height <= 0f)
            {
                return;
            }
            vaultColumns = wanted ? ShelvesExpanded(width) : ShelvesAt(width, height);
            Quietly(DrawVault);
        }
        public void Select(string definitionId)
        {
            Select(definitionId, Finish.NonFoil);
        }
        /// Showing a card armed for Add.
        public void Select(string definitionId, Finish finish)
        {
            var printing = Guidance.Printing(definitionId);
            if (printing == null)
            {
                return;
            }
            Hero = printing;
            aloneIn = Collection.Printed(printing, finish) ? finish : Finish.NonFoil;
            Forget();
            Mark();
            DrawHero();
        }
        /// <summary>
        /// Arms the hero with a lane tile's own card and finish and marks that tile chosen; returns
        /// false for no deck, an index outside the lane, or a card the catalogue does not know.
        /// </summary>
        public bool SelectCopy(DeckLane lane, int index)
        {
            var cards = Of(lane).Cards;
            if (Editing == null || index < 0 || index >= cards.Count)
            {
                return false;
            }
            var printing = Guidance.Printing(cards[index].Card);
            if (printing == null)
            {
                return false;
            }
            Hero = printing;
            // The copy in the tile stands in the lane, so Remove takes back this
            // printing of it, finish and all.
            aloneIn = cards[index].Finish;
            ChosenLane = lane;
            ChosenIndex = index;
            Mark();
            DrawHero();
            return true;
        }
        private void Forget()
        {
            ChosenLane = null;
            ChosenIndex = -1;
        }
        /// Adds whatever printing the hand holds.
        public bool Add()
        {
            return CanAdd && AddCopy(Hero.Id.Value, HeroFinish);
        }
        /// A copy of it, into the lane its kind belongs to.
        public bool AddCopy(string definitionId)
        {
            return AddCopy(definitionId, Finish.NonFoil);
        }
        /// <summary>
        /// Refuses cards with no lane, and any WhyNot refusal: not owned, over the copy limit, or
        /// lane full. The copy goes at the end of its lane's list; Commit writes all lanes into the
        /// document, and Redraw rebuilds the lanes from it.
        /// </summary>
        public bool AddCopy(string definitionId, Finish finish)
        {
            if (Editing == null)
            {
                return false;
            }
            var printing = Guidance.Printing(definitionId);
            var to = printing == null ? null : LaneOf(printing.Kind);
            if (to == null || WhyNot(printing, finish).Length > 0)
            {
                return false;
            }
            Forget();
            Of(to.Value).Cards.Add(new DeckCopy(printing.Id.Value, finish));
            Commit();
            Redraw();
            Sounds.Play(SoundCue.UiClick);
            return true;
        }
        /// <summary>
        /// Index checks come before Forget, so a bad index leaves the chosen tile as it was.
        /// </summary>
        public bool RemoveAt(DeckLane lane, int index)
        {
            if (Editing == null)
            {
                return false;
            }
            var cards = Of(lane).Cards;
            if (index < 0 || index >= cards.Count)
            {
                return false;
            }
            Forget();
            cards.RemoveAt(index);
            Commit();
            Redraw();
            Sounds.Play(SoundCue.UiClickBack);
            return true;
        }
        /// Reorders all three lanes by type, cost and name, then finish.
        public void SortDeck()
        {
            if (Editing == null)
            {
                return;
            }
            Forget();
            var lanes = new[] { main, legends, wishes };
            foreach (var lane in lanes)
            {
                lane.Cards.Sort(InOrder);
            }
            Commit();
            Redraw();
        }
        /// <summary>
        /// Every kind outside the switch shares the last rank, so among those the order falls to
        /// cost and name.
        /// </summary>
        private static int TypeRank(CardKind kind)
        {
            switch (kind)
            {
                case CardKind.Arena:
                    return 0;
                case CardKind.Equipment:
                    return 1;
                case CardKind.Trap:
                    return 2;
                case CardKind.Spell:
                    return 3;
                case CardKind.Creature:
                    return 4;
                default:
                    return 5;
            }
        }
        /// A definition's own order, then finish.
        private int InOrder(DeckCopy first, DeckCopy second)
        {
            var printings = InOrder(first.Card, second.Card);
            return printings == 0 ? first.Finish.CompareTo(second.Finish) : printings;
        }
        /// The deck's own order: type, resource value, name.
        private int InOrder(string left, string right)
        {
            var first = Guidance.Printing(left);
            var second = Guidance.Printing(right);
            if (first == null || second == null)
            {
                return first == null && second == null
                    ? string.CompareOrdinal(left, right) : first == null ? 1 : -1;
            }
            var byType = TypeRank(first.Kind).CompareTo(TypeRank(second.Kind));
            if (byType != 0)
            {
                return byType;
            }
            var byCost = first.ResourceValue.CompareTo(second.ResourceValue);
            if (byCost != 0)
            {
                return byCost;
            }
            var byName = string.Compare(first.Name, second.Name,
                StringComparison.OrdinalIgnoreCase);
            return byName == 0 ? string.CompareOrdinal(left, right) : byName;
        }
        /// Takes the card the hand shows out of whichever deck holds it.
        public bool Remove()
        {
            if (Editing == null || Hero == null)
            {
                return false;
            }
            // A chosen tile takes that very copy.
            if (Chosen.HasValue)
            {
                return RemoveAt(ChosenLane.Value, ChosenIndex);
            }
            var card = Hero.Id.Value;
            var finish = HeroFinish;
            if (!TakeOut(Editing.MainDeck, card, finish))
            {
                if (!TakeOut(Editing.NexusDeck, card, finish))
                {
                    // No copy in the hand's finish: a copy in any other finish is still
                    // the card to take back.
                    if (!Editing.MainDeck.Remove(card) && !Editing.NexusDeck.Remove(card))
                    {
                        return false;
                    }
                }
            }
            Redraw();
            Sounds.Play(SoundCue.UiClickBack);
            return true;
        }
        /// Removes the first copy of the card in the given finish.
        private static bool TakeOut(DeckCopies copies, string card, Finish finish)
        {
            for (var index = 0; index < copies.Count; index++)
            {
                if (!string.Equals(copies[index], card, StringComparison.Ordinal) ||
                    copies.FinishOf(index) != finish)
                {
                    continue;
                }
                copies.RemoveAt(index);
                return true;
            }
            return false;
        }
        /// <summary>
        /// Refused when no deck is open or the summary is not legal. stored is refreshed after the
        /// save, so Dirty turns false and Leave no longer prompts.
        /// </summary>
        public bool Save()
        {
            if (Editing == null || !CanSave)
            {
                return false;
            }
            decks.Save(Editing);
            stored = Editing.Write();
            Redraw();
            ShowSaved();
            Sounds.Play(SoundCue.ConfirmOk);
            saved?.Invoke();
            return true;
        }
        /// Flashes the saved notice, then fades it out.
        private void ShowSaved()
        {
            // A second save before the first one's fade has played: the pending
            // milestones belong to the flash being replaced, so clear them rather
            // than letting them hide what is now on view.
            savedFading?.Pause();
            savedGoing?.Pause();
            SavedNotice.RemoveFromClassList("save-notice--fading");
            SavedNotice.style.display = DisplayStyle.Flex;
            savedFading = SavedNotice.schedule.Execute(() =>
            {
                SavedNotice.AddToClassList("save-notice--fading");
            }).StartingIn(SavedMilliseconds);
            savedGoing = SavedNotice.schedule.Execute(() =>
            {
                SavedNotice.style.display = DisplayStyle.None;
            }).StartingIn(SavedMilliseconds + SavedFadeMilliseconds);
        }
        /// <summary>
        /// Guidance fills the document itself; the Redraw then rebuilds the lanes from it, so no
        /// Commit is needed.
        /// </summary>
        public void StandardDeck()
        {
            if (Editing == null)
            {
                return;
            }
            Forget();
            Guidance.StandardDeck(Editing);
            Redraw();
            SelectFirst();
        }
        /// <summary>
        /// Null becomes empty. The field is set without notifying, so a call from code does not
        /// re-enter through the field's change callback, while typed text reaching here already
        /// matches and skips the set.
        /// </summary>
        public void SearchFor(string text)
        {
            SearchText = text ?? string.Empty;
            if (search.value != SearchText)
            {
                search.SetValueWithoutNotify(SearchText);
            }
            DrawVault();
        }
        /// <summary>
        /// Each toggle flips the value in or out of the set, and the filter's callback redraws.
        /// </summary>
        public void ToggleKind(CardKind kind)
        {
            kinds.Toggle((int)kind);
        }
        public void ToggleFinish(Finish finish)
        {
            finishes.Toggle((int)finish);
        }
        /// A printing shows in a finish the account owns it in and the finish filter passes.
        private bool Shows(CatalogueEntry printing, Finish finish)
        {
            return Collection.Printed(printing, finish) && finishes.Passes((int)finish);
        }
        public void OpenFilterList()
        {
            if (!everything.Open)
            {
                everything.Toggle();
            }
        }
        public void ConfirmFilters()
        {
            everything.Confirm();
        }
        public VisualElement FilterList
        {
            get { return everything.List; }
        }
        public bool FiltersOpen
        {
            get { return everything.Open; }
        }
        /// <summary>
        /// everything is null-checked because the three filters exist, with this as their callback,
        /// before the group is assigned.
        /// </summary>
        private void Filtered()
        {
            everything?.Draw();
            Redraw();
        }
        /// <summary>
        /// A printing with no finish both printed and passing the finish filter is left out of the
        /// vault entirely.
        /// </summary>
        private bool ShowsAny(CatalogueEntry printing)
        {
            foreach (var foil in Finishes)
            {
                if (Shows(printing, foil))
                {
                    return true;
                }
            }
            return false;
        }
        public void ToggleResource(ResourceType resource)
        {
            resources.Toggle((int)resource);
        }
        /// <summary>
        /// Only the vault and the sort chips redraw; lane order is separate and changes only
        /// through SortDeck.
        /// </summary>
        public void OrderBy(VaultOrder order)
        {
            Order = order;
            DrawSortRow();
            DrawVault();
        }
        public void ReverseOrder()
        {
            Reversed = !Reversed;
            DrawSortRow();
            DrawVault();
        }
        /// <summary>
        /// A clean deck leaves at once and returns the callback's result. A dirty one raises the
        /// prompt and returns false, and KEEP EDITING or DISCARD settles it.
        /// </summary>
        public bool Leave()
        {
            if (!Dirty)
            {
                return leave();
            }
            Asking = true;
            overlay.style.display = DisplayStyle.Flex;
            return false;
        }
        /// Throws the unsaved changes away and leaves.
        public bool Discard()
        {
            Cancel();
            Editing = null;
            stored = null;
            Hero = null;
            Forget();
            return leave();
        }
        public void Cancel()
        {
            Asking = false;
            overlay.style.display = DisplayStyle.None;
        }
        /// <summary>
        /// Any lane value other than Legends or Wishes maps to the main lane.
        /// </summary>
        private Lane Of(DeckLane lane)
        {
            switch (lane)
            {
                case DeckLane.Legends:
                    return legends;
                case DeckLane.Wishes:
                    return wishes;
                default:
                    return main;
            }
        }
        /// How many copies a definition has, whichever finishes they are held in.
        private int Copies(string definitionId)
        {
            var count = 0;
            foreach (var card in Editing.MainDeck)
            {
                if (string.Equals(card, definitionId, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            foreach (var card in Editing.NexusDeck)
            {
                if (string.Equals(card, definitionId, StringComparison.Ordinal))
                {
                    count++;
                }
            }
            return count;
        }
        /// Why a card may not go into the lane it belongs to; empty means it may.
        private string WhyNot(CatalogueEntry printing, Finish finish)
        {
            var lane = LaneOf(printing.Kind);
            if (!lane.HasValue)
            {
                return PrintedFace.Caps(MenuWords.Format(NowhereReason, Narration.Word(printing.Kind)));
            }
            if (Holdings.Owned(printing, finish) == 0)
            {
                return MenuWords.Say(NotOwnedReason);
            }
            var copies = Copies(printing.Id.Value);
            var name = MenuWords.CardName(printing.Name);
            if (lane.Value == DeckLane.Main)
            {
                if (copies >= DeckGuidance.MostCopies)
                {
                    return MenuWords.Format(MainCopiesReason, name, Number(copies), Number(DeckGuidance.MostCopies));
                }
                // Fullness is checked against the main deck's total count, after the copy limit.
                return Editing.MainDeck.Count < DeckGuidance.MostMainDeck
                    ? string.Empty
                    : MenuWords.Format(MainFullReason, Number(DeckGuidance.MostMainDeck));
            }
            if (copies >= DeckGuidance.MostNexusCopies)
            {
                return MenuWords.Format(NexusCopiesReason, name, Number(DeckGuidance.MostNexusCopies));
            }
            // Legends have no fullness check here; only the wishes lane refuses once it holds the
            // required number.
            if (lane.Value != DeckLane.Wishes || wishes.Held < DeckGuidance.RequiredWishes)
            {
                return string.Empty;
            }
            return MenuWords.Format(WishesFullReason, Number(DeckGuidance.RequiredWishes));
        }
        /// <summary>
        /// Picks the first card in the deck that the catalogue knows; with no deck or none known,
        /// the first vault printing; otherwise leaves the hero empty.
        /// </summary>
        private void SelectFirst()
        {
            if (Editing != null)
            {
                foreach (var card in Editing.Printings())
                {
                    if (Guidance.Printing(card) != null)
                    {
                        Select(card);
                        return;
                    }
                }
            }
            if (shown.Count > 0)
            {
                Select(shown[0].Id.Value);
            }
        }
        /// <summary>
        /// The summary is computed first because DrawChrome reads it; DrawHero comes last and sets
        /// Refusal and the Add and Remove enablement from the redrawn deck.
        /// </summary>
        private void Redraw()
        {
            using (RedrawMarker.Auto())
            {
                Summary = Editing == null ? null : Guidance.Summarise(Editing);
                DrawChrome();
                DrawLanes();
                DrawVault();
                DrawHero();
            }
        }
        /// <summary>
        /// The status is hidden with no deck, and shows the summary's status when legal, else its
        /// first problem capitalised. The warn and ok classes are exclusive, so one colour applies
        /// at a time.
        /// </summary>
        private void DrawChrome()
        {
            var named = Editing == null ? null : PrintedFace.Caps(Editing.Name);
            MenuWords.Put(Subject, () => named ?? MenuWords.Say(NoDeck));
            var summary = Summary;
            var legal = summary != null && summary.Legal;
            // Put receives functions over locals captured from this draw, so later evaluations
            // read this draw's values and not later ones.
            Status.style.display = summary == null ? DisplayStyle.None : DisplayStyle.Flex;
            MenuWords.Put(Status, () => summary == null
                ? string.Empty
                : legal ? summary.Status : PrintedFace.Caps(summary.Problems[0]));
            Status.EnableInClassList("status--ok", legal);
            Status.EnableInClassList("status--warn", Summary != null && !legal);
            SaveButton.SetEnabled(CanSave);
            MenuWords.Put(saveLabel, SaveWord);
            ShareButton.SetEnabled(Editing != null);
        }
        /// <summary>
        /// Nothing happens with no deck open; the Share button is also disabled then.
        /// </summary>
        public void ShareDeck()
        {
            if (Editing == null)
            {
                return;
            }
            Share.Offer(Editing, Guidance);
        }
        private void DrawLanes()
        {
            using (LanesMarker.Auto())
            {
                DrawLanesNow();
            }
        }
        /// <summary>
        /// Lane contents come from Guidance.Lanes over the document, not from the lanes' own lists,
        /// so an edit made straight to the document, as in Remove or StandardDeck, shows here. Caps
        /// are 50, LegendsShown and 3.
        /// </summary>
        private void DrawLanesNow()
        {
            var mainCards = new List<DeckCopy>();
            var legendCards = new List<DeckCopy>();
            var wishCards = new List<DeckCopy>();
            if (Editing != null)
            {
                var lanes = Guidance.Lanes(Editing);
                mainCards.AddRange(lanes.Main);
                legendCards.AddRange(lanes.Legends);
                wishCards.AddRange(lanes.Wishes);
            }
            var rowsBefore = main.Rows;
            var wasDrawn = main.Drawn;
            Fill(main, mainCards, 50);
            Fill(legends, legendCards, LegendsShown);
            Fill(wishes, wishCards, 3);
            // When the main lane gains a row, for example going from 3 rows to 4, the offset is
            // minus one row's pitch: the lower lanes start where they stood and ease down into
            // their new places.
            if (wasDrawn && main.Rows != rowsBefore)
            {
                Slide((rowsBefore - main.Rows) * (MenuCardFace.Height(LaneTile) + laneMargin));
            }
            Mark();
        }
        /// Lights the chosen tile and no other.
        private void Mark()
        {
            foreach (var lane in new[] { main, legends, wishes })
            {
                for (var index = 0; index < lane.Slots.Count; index++)
                {
                    var slot = lane.Slots[index];
                    var chosen = slot.Q(null, ChosenClass);
                    var on = ChosenLane == lane.Which && ChosenIndex == index && index < lane.Cards.Count;
                    if (on && chosen == null)
                    {
                        chosen = new VisualElement { name = "chosen", pickingMode = PickingMode.Ignore };
                        chosen.AddToClassList(ChosenClass);
                        slot.Add(chosen);
                    }
                    else if (!on && chosen != null)
                    {
                        chosen.RemoveFromHierarchy();
                    }
                }
            }
        }
        /// <summary>
        /// Rebuilds a lane's slots from the held copies. At least one slot is drawn per held copy,
        /// even past the grid's tile count. Slots beyond the new count fade out through Vanish,
        /// empty slots beyond the old count appear, and faces showing the same card and finish are
        /// traded onto the new slots. The count reads "held / cap" except in the legends lane.
        /// </summary>
        private void Fill(Lane lane, List<DeckCopy> held, int cap)
        {
            var tiles = DeckGrid.Tiles(held.Count, cap, columns);
            var drawn = tiles < held.Count ? held.Count : tiles;
            var standing = lane.Standing;
            Vanish(lane, drawn);
            lane.Standing = drawn;
            lane.Held = held.Count;
            lane.Cap = cap;
            var faces = new List<MenuCardFace>();
            // A slot Vanish lifted onto the carried layer is no longer in the grid, so its face is
            // offered as null and not reused.
            for (var index = 0; index < lane.Faces.Count; index++)
            {
                faces.Add(index < lane.Slots.Count && lane.Grid.Contains(lane.Slots[index])
                    ? lane.Faces[index]
                    : null);
            }
            // Keyed by the old card list, so this must run before lane.Cards is cleared below.
            var carriedFaces = Carry(lane.Cards, faces);
            var rows = new List<VisualElement>();
            lane.Faces.Clear();
            lane.Slots.Clear();
            lane.Cards.Clear();
            lane.Cards.AddRange(held);
            VisualElement row = null;
            for (var index = 0; index < drawn; index++)
            {
                // A new row starts every columns slots; for example, with 10 columns slots 0, 10
                // and 20 each start a row.
                if (index % columns == 0)
                {
                    row = Row(lane.Name + "-row-" +
                              (index / columns).ToString(CultureInfo.InvariantCulture));
                    rows.Add(row);
                }
                var card = index < held.Count ? held[index].Card : null;
                var slot = Slot(lane.Name + "-" + index.ToString(CultureInfo.InvariantCulture),
                    LaneTile, laneMargin, false);
                var face = new MenuCardFace(slot, CardFaceMode.Tile, Guidance.Keywords);
                if (card != null)
                {
                    face.Vision = settings.Vision;
                    Show(face, Take(carriedFaces, held[index]), Guidance.Printing(card), 0, held[index].Finish);
                    Handle(slot, card, lane.Which, index, held[index].Finish);
                }
                // Only when the lane was drawn before and the slot is past the old count; the
                // first draw and unchanged slots stay still.
                if (card == null && lane.Drawn && index >= standing)
                {
                    Appear(slot, index % columns);
                }
                row.Add(slot);
                lane.Slots.Add(slot);
                lane.Faces.Add(face);
            }
            // The grid is emptied only after all rows are built, so the old slots were still
            // measurable while Vanish ran.
            lane.Grid.Clear();
            foreach (var built in rows)
            {
                lane.Grid.Add(built);
            }
            lane.Count.text = lane.Bounded
                ? Number(held.Count) + " / " + Number(cap)
                : Number(held.Count);
            lane.Count.EnableInClassList("section-head__count--met", lane.Met);
            // Rounds up; for example, 23 slots in 10 columns make 3 rows.
            lane.Rows = columns > 0 ? (drawn + columns - 1) / columns : 0;
            lane.Drawn = true;
        }
        /// Eases the lanes below the main deck into place when its row count changes.
        private void Slide(float by)
        {
            if (quiet || settings.ReduceMotion || Mathf.Abs(by) < 0.5f)
            {
                return;
            }
            foreach (var element in new[] { legends.Head, legends.Grid, wishes.Head, wishes.Grid })
            {
                if (element != null)
                {
                    element.experimental.animation.Start(by, 0f, SlotFade, (moving, offset) =>
                    {
                        moving.style.translate = new StyleTranslate(new Translate(0f, offset));
                    });
                }
            }
        }
        /// <summary>
        /// Drives opacity and scale together: at 0 the slot is invisible at 0.86 scale, at 0.5 it
        /// is half visible at 0.93, and at 1 it is full size.
        /// </summary>
        private static void Grow(VisualElement slot, float from, float to)
        {
            slot.experimental.animation.Start(from, to, SlotFade, (element, at) =>
            {
                element.style.opacity = at;
                var size = SlotRise + (1f - SlotRise) * at;
                element.style.scale = new StyleScale(new Scale(new Vector3(size, size, 1f)));
            });
        }
        /// <summary>
        /// The slot starts hidden and shrunk, then grows after 20 ms per column; column 4, for
        /// example, starts at 80 ms, so a row fills from left to right.
        /// </summary>
        private void Appear(VisualElement slot, int column)
        {
            if (quiet || settings.ReduceMotion)
            {
                return;
            }
            slot.style.opacity = 0f;
            slot.style.scale = new StyleScale(new Scale(new Vector3(SlotRise, SlotRise, 1f)));
            slot.schedule.Execute(() => Grow(slot, 0f, 1f)).ExecuteLater(SlotStagger * column);
        }
        /// Lifts the tiles a lane no longer stands onto the carried layer and fades them out.
        private void Vanish(Lane lane, int drawn)
        {
            if (quiet || settings.ReduceMotion || !lane.Drawn || lane.Standing <= drawn)
            {
                return;
            }
            var origin = carried.worldBound.position;
            for (var index = drawn; index < lane.Standing; index++)
            {
                if (index < 0 || index >= lane.Slots.Count)
                {
                    continue;
                }
                var going = lane.Slots[index];
                var bounds = going.worldBound;
                if (bounds.width <= 0f)
                {
                    continue;
                }
                going.RemoveFromHierarchy();
                going.style.position = Position.Absolute;
                going.style.left = bounds.xMin - origin.x;
                going.style.top = bounds.yMin - origin.y;
                going.style.marginRight = 0f;
                going.style.marginBottom = 0f;
                going.pickingMode = PickingMode.Ignore;
                carried.Add(going);
                var delay = SlotStagger * (index % columns);
                going.schedule.Execute(() => Grow(going, 1f, 0f)).ExecuteLater(delay);
                going.schedule.Execute(() => going.RemoveFromHierarchy())
                    .ExecuteLater(delay + SlotFade + 40L);
            }
        }
        private void DrawVault()
        {
            using (VaultMarker.Auto())
            {
                DrawVaultNow();
            }
        }
        /// <summary>
        /// Faces are gathered from the old vault before its lists are cleared. The vault is then
        /// rebuilt: filtered printings sorted and optionally reversed, one copy per shown finish in
        /// Finishes order, and rows of vaultColumns slots. The header counts printings, not copies.
        /// </summary>
        private void DrawVaultNow()
        {
            carrying = Carry(vaultCopies, vaultFaces);
            shown.Clear();
            vaultTiles.Clear();
            vaultFaces.Clear();
            foreach (var printing in Guidance.Printings)
            {
                if (Matches(printing))
                {
                    shown.Add(printing);
                }
            }
            shown.Sort(Compare);
            if (Reversed)
            {
                shown.Reverse();
            }
            collectionCount.text = Number(shown.Count);
            vaultCopies.Clear();
            foreach (var printing in shown)
            {
                foreach (var finish in Finishes)
                {
                    if (Shows(printing, finish))
                    {
                        vaultCopies.Add(new DeckCopy(printing.Id.Value, finish));
                    }
                }
            }
            var shelf = Shelf();
            VisualElement row = null;
            for (var index = 0; index < vaultCopies.Count; index++)
            {
                if (index % vaultColumns == 0)
                {
                    row = Row("vault-row-" + (index / vaultColumns).ToString(CultureInfo.InvariantCulture));
                    shelf.Add(row);
                }
                var copy = vaultCopies[index];
                var slot = Slot("vault-" + copy.Card + "-" + DeckDocument.Word(copy.Finish), VaultTileDrawn, true);
                // No lane and index -1, so a press here selects or adds from the collection and a
                // drag carries a new copy.
                Handle(slot, copy.Card, null, -1, copy.Finish);
                row.Add(slot);
                vaultTiles.Add(slot);
                // Every slot starts faceless; Reveal fills in the ones near the viewport.
                vaultFaces.Add(null);
            }
            // Runs before the old content is replaced, so it reads the current viewport height and
            // scroll offset; carrying is cleared afterwards, and later Reveals draw fresh faces.
            Reveal();
            carrying = null;
            vault.Clear();
            vault.Add(shelf);
        }
        /// <summary>
        /// Desktop always uses 95-unit vault tiles; touch uses the width TouchResize fitted.
        /// </summary>
        private float VaultTileDrawn
        {
            get { return touch ? vaultTileDrawn : VaultTileWidth; }
        }
        /// Draws faces for the vault rows near the viewport and lets go of those far from it.
        private void Reveal()
        {
            var across = Mathf.Max(1, vaultColumns);
            var firstShown = 0;
            var lastShown = int.MaxValue;
            var firstKept = 0;
            var lastKept = int.MaxValue;
            if (vault.panel != null)
            {
                var height = vault.contentViewport.layout.height;
                if (float.IsNaN(height) || height <= 0f)
                {
                    return;
                }
                var pitch = MenuCardFace.Height(VaultTileDrawn) + TileMargin;
                var top = vault.scrollOffset.y;
                firstShown = Mathf.FloorToInt((top - height * RevealAhead) / pitch);
                lastShown = Mathf.FloorToInt((top + height + height * RevealAhead) / pitch);
                firstKept = Mathf.FloorToInt((top - height * RevealKept) / pitch);
                lastKept = Mathf.FloorToInt((top + height + height * RevealKept) / pitch);
            }
            for (var index = 0; index < vaultTiles.Count; index++)
            {
                var row = index / across;
                var face = vaultFaces[index];
                if (face == null && row >= firstShown && row <= lastShown)
                {
                    var copy = vaultCopies[index];
                    face = new MenuCardFace(vaultTiles[index], CardFaceMode.Tile, Guidance.Keywords)
                    {
                        Vision = settings.Vision,
                    };
                    Show(face, Take(carrying, copy), Guidance.Printing(copy.Card),
                        Editing == null ? 0 : CopiesIn(copy.Card, copy.Finish), copy.Finish);
                    vaultFaces[index] = face;
                }
                else if (face != null && (row < firstKept || row > lastKept))
                {
                    face.ShowNothing();
                    vaultFaces[index] = null;
                }
            }
        }
        /// The faces already drawn, keyed by card and finish, so a redraw can reuse them.
        private static Dictionary<string, Queue<MenuCardFace>> Carry(
            IReadOnlyList<DeckCopy> copies, IReadOnlyList<MenuCardFace> faces)
        {
            Dictionary<string, Queue<MenuCardFace>> byKey = null;
            for (var index = 0; index < faces.Count && index < copies.Count; index++)
            {
                var face = faces[index];
                if (face?.Printed == null)
                {
                    continue;
                }
                byKey = byKey ?? new Dictionary<string, Queue<MenuCardFace>>(StringComparer.Ordinal);
                var key = CarryKey(copies[index]);
                if (!byKey.TryGetValue(key, out var queue))
                {
                    queue = new Queue<MenuCardFace>();
                    byKey.Add(key, queue);
                }
                queue.Enqueue(face);
            }
            return byKey;
        }
        private static string CarryKey(DeckCopy copy)
        {
            return copy.Card + "|" + DeckDocument.Word(copy.Finish);
        }
        /// <summary>
        /// Each face is handed out at most once, since it is dequeued.
        /// </summary>
        private static MenuCardFace Take(Dictionary<string, Queue<MenuCardFace>> carried, DeckCopy copy)
        {
            if (carried == null || !carried.TryGetValue(CarryKey(copy), out var queue) || queue.Count <= 0)
            {
                return null;
            }
            return queue.Dequeue();
        }
        /// <summary>
        /// A carried face is traded in only when it already shows this printing in this finish;
        /// Show runs in every case, so the count and finish are brought up to date.
        /// </summary>
        private static void Show(MenuCardFace face, MenuCardFace carried, CatalogueEntry printing, int count,
            Finish finish)
        {
            if (carried != null && carried.Shows(printing, finish))
            {
                face.Trade(carried);
            }
            face.Show(printing, count, finish);
        }
        /// How many copies of a definition the deck holds in one finish.
        private int CopiesIn(string definitionId, Finish finish)
        {
            var count = 0;
            foreach (var deck in new[] { Editing.MainDeck, Editing.NexusDeck })
            {
                foreach (var copy in deck.Copies)
                {
                    if (copy.Finish == finish && string.Equals(copy.Card, definitionId, StringComparison.Ordinal))
                    {
                        count++;
                    }
                }
            }
            return count;
        }
        /// <summary>
        /// Cheap filter checks run before the search. A search trimmed to nothing matches
        /// everything. Otherwise the text may appear anywhere, case-insensitively, in the printed
        /// name, its narrated name, any parsed line of rules text, or the narrated rules text.
        /// </summary>
        private bool Matches(CatalogueEntry printing)
        {
            if (!kinds.Passes((int)printing.Kind) || !resources.Passes((int)printing.ResourceType) ||
                !ShowsAny(printing))
            {
                return false;
            }
            var wanted = SearchText.Trim();
            if (wanted.Length == 0)
            {
                return true;
            }
            return Holds(printing.Name, wanted) || Holds(Narration.Card(printing.Name), wanted) ||
                   Prints(printing.RulesText, wanted) || Prints(Narration.CardText(printing.RulesText), wanted);
        }
        private static bool Prints(string rulesText, string wanted)
        {
            foreach (var line in RulesMarkup.Parse(rulesText ?? string.Empty).Lines)
            {
                if (Holds(line, wanted))
                {
                    return true;
                }
            }
            return false;
        }
        private static bool Holds(string text, string wanted)
        {
            return text != null && text.IndexOf(wanted, StringComparison.OrdinalIgnoreCase) >= 0;
        }
        /// Names compare under the language the cards speak in.
        private static int Named(CatalogueEntry left, CatalogueEntry right)
        {
            var first = Narration.Card(left.Name);
            var second = Narration.Card(right.Name);
            if (Narration.CardLanguage != GameLanguage.English)
            {
                return string.Compare(first, second, MenuWords.CultureOf(Narration.CardLanguage),
                    CompareOptions.IgnoreCase);
            }
            return string.Compare(first, second, StringComparison.OrdinalIgnoreCase);
        }
        /// <summary>
        /// Name order leaves the first comparison at zero and sorts by name alone. Kind order uses
        /// the enum's numeric values, not the deck's TypeRank. A name tie falls to the ordinal id,
        /// so the vault order is fixed.
        /// </summary>
        private int Compare(CatalogueEntry left, CatalogueEntry right)
        {
            int byOrder;
            switch (Order)
            {
                case VaultOrder.Cost:
                    byOrder = left.ResourceValue.CompareTo(right.ResourceValue);
                    break;
                case VaultOrder.Kind:
                    byOrder = ((int)left.Kind).CompareTo((int)right.Kind);
                    break;
                default:
                    byOrder = 0;
                    break;
            }
            if (byOrder != 0)
            {
                return byOrder;
            }
            var byName = Named(left, right);
            return byName == 0 ? string.CompareOrdinal(left.Id.Value, right.Id.Value) : byName;
        }
        /// <summary>
        /// Shows the hero in HeroFinish and sets Refusal. The most-copies figure is 3 only for
        /// main-deck kinds and 1 for every other kind. Remove is enabled only while the deck holds
        /// a copy in any finish.
        /// </summary>
        private void DrawHero()
        {
            if (hero == null)
            {
                hero = new MenuCardFace(heroColumn, CardFaceMode.Hero, Guidance.Keywords);
            }
            hero.Vision = settings.Vision;
            var finish = HeroFinish;
            if (Hero == null)
            {
                hero.ShowNothing();
            }
            else
            {
                hero.Show(Hero, finish);
            }
            Refusal = Editing == null || Hero == null ? string.Empty : WhyNot(Hero, HeroFinish);
            var copies = Editing == null || Hero == null ? 0 : Copies(Hero.Id.Value);
            var most = Hero != null && LaneOf(Hero.Kind) != DeckLane.Main ? 1 : 3;
            var shownHero = Hero;
            var owned = Hero == null ? 0 : Holdings.Owned(Hero, finish);
            MenuWords.Put(inDeckLine, () => shownHero == null
                ? string.Empty
                : MenuWords.Format(InDeckShape, Number(copies), Number(most)));
            MenuWords.Put(ownedLine, () => shownHero == null ? string.Empty : OwnedLine(owned));
            AddButton.SetEnabled(CanAdd);
            RemoveButton.SetEnabled(Editing != null && Hero != null && copies > 0);
        }
        /// <summary>
        /// Each chip's userData holds its VaultOrder. The caret points down in gold for the normal
        /// order and turns upright for reversed, when the direction chip is worn as on.
        /// </summary>
        private void DrawSortRow()
        {
            foreach (var chip in orderChips)
            {
                var order = (VaultOrder)chip.userData;
                Wear(chip, order == Order);
            }
            DirectionMark.style.rotate = new StyleRotate(new Rotate(Angle.Degrees(Reversed ? 0f : 180f)));
            DirectionMark.EnableInClassList("t-gold", !Reversed);
            Wear(Direction, Reversed);
        }
        /// <summary>
        /// Relies on the plate being the chip's first child, as Chip builds it.
        /// </summary>
        internal static void Wear(VisualElement chip, bool on)
        {
            chip.EnableInClassList("chip--on", on);
            var plate = chip[0];
            plate.EnableInClassList("plate--primary", on);
            plate.EnableInClassList("plate--glass", !on);
        }
        /// <summary>
        /// Built once at construction. Each chip captures its own copy of the order for its click
        /// handler, and the direction chip's label becomes DirectionMark for DrawSortRow.
        /// </summary>
        private void SortRow()
        {
            sortRow.Clear();
            sortRow.style.flexDirection = FlexDirection.Row;
            sortRow.style.alignItems = Align.Center;
            var word = new Label { name = "sort-word" };
            MenuWords.Put(word, DeckSortWord);
            word.AddToClassList("t-display");
            word.AddToClassList("t-caption");
            word.style.marginRight = 8f;
            sortRow.Add(word);
            foreach (var order in new[] { VaultOrder.Name, VaultOrder.Cost, VaultOrder.Kind })
            {
                var which = order;
                var english = PrintedFace.Caps(order.ToString());
                var chip = Chip("sort-" + order.ToString().ToLowerInvariant(),
                    () => MenuWords.Say(english), out _);
                chip.userData = order;
                chip.style.marginRight = 5f;
                TouchTargets.Pressable(chip);
                chip.RegisterCallback<ClickEvent>(_ => OrderBy(which));
                orderChips.Add(chip);
                sortRow.Add(chip);
            }
            Direction = Chip("sort-direction", () => Caret, out var mark);
            DirectionMark = mark;
            DirectionMark.style.fontSize = CaretSize;
            DirectionMark.style.unityTextAlign = TextAnchor.MiddleCenter;
            TouchTargets.Pressable(Direction);
            Direction.RegisterCallback<ClickEvent>(_ => ReverseOrder());
            sortRow.Add(Direction);
            sortRow.RegisterCallback<GeometryChangedEvent>(_ => FitTheSortRow());
            DrawSortRow();
        }
        /// Tightens the sort row while its chips would need more than its width.
        private void FitTheSortRow()
        {
            var width = sortRow.layout.width;
            if (float.IsNaN(width) || width <= 0f)
            {
                return;
            }
            var needed = 0f;
            foreach (var child in sortRow.Children())
            {
                needed += Across(child, true);
            }
            sortRow.EnableInClassList(TightSortRow, needed > width);
        }
        /// <summary>
        /// Hidden and absolutely placed elements take no width. A label counts its measured text,
        /// rounded up, plus padding and frame; anything else sums its children. Chips directly in
        /// the row count 11 units of padding each side in place of their resolved padding, so the
        /// figure does not depend on whether the tight class is on.
        /// </summary>
        private static float Across(VisualElement element, bool inTheRow)
        {
            var style = element.resolvedStyle;
            if (style.position == Position.Absolute || style.display == DisplayStyle.None)
            {
                return 0f;
            }
            var frame = style.marginLeft + style.marginRight + style.borderLeftWidth + style.borderRightWidth;
            if (element is Label label)
            {
                var text = string.IsNullOrEmpty(label.text)
                    ? 0f
                    : label.MeasureTextSize(label.text, 0f, VisualElement.MeasureMode.Undefined,
                        0f, VisualElement.MeasureMode.Undefined).x;
                return frame + style.paddingLeft + style.paddingRight + Mathf.Ceil(text);
            }
            var children = 0f;
            foreach (var child in element.Children())
            {
                children += Across(child, false);
            }
            var padding = inTheRow && element.ClassListContains("chip")
                ? 2f * SortChipPadding
                : style.paddingLeft + style.paddingRight;
            return frame + padding + children;
        }
        /// <summary>
        /// Throws when the DECK header or its title is missing. The chip sits in an absolutely
        /// placed slot at the right of the title row, clear of the header's bottom gap, so it does
        /// not shift the title.
        /// </summary>
        private VisualElement DeckSort(VisualElement header)
        {
            if (header == null)
            {
                throw new InvalidOperationException("screens/DeckBuilder.uxml is missing the DECK PanelHeader");
            }
            var titleRow = header.Q<Label>("title")?.parent;
            if (titleRow == null)
            {
                throw new InvalidOperationException(
                    "components/PanelHeader.uxml has no title for the DECK header to be found by");
            }
            var chip = Chip("deck-sort", () => MenuWords.Say(DeckSortWord), out _);
            TouchTargets.Pressable(chip);
            chip.RegisterCallback<ClickEvent>(_ => SortDeck());
            var slot = new VisualElement { name = "deck-sort-slot" };
            slot.style.position = Position.Absolute;
            slot.style.right = 0f;
            slot.style.top = 0f;
            slot.style.bottom = PanelHeaderGap;
            slot.style.flexDirection = FlexDirection.Row;
            slot.style.alignItems = Align.Center;
            slot.style.justifyContent = Justify.FlexEnd;
            slot.Add(chip);
            titleRow.Add(slot);
            return chip;
        }
        /// A right click adds or removes at once; a left press starts a click, a drag or a scroll.
        private void Handle(VisualElement tile, string definitionId, DeckLane? from, int index, Finish finish)
        {
            var id = definitionId;
            var shownFinish = finish;
            var lane = from;
            var at = index;
            TouchTargets.Pressable(tile);
            tile.RegisterCallback<PointerDownEvent>(evt =>
            {
                if (evt.button == 1)
                {
                    if (lane.HasValue)
                    {
                        RemoveAt(lane.Value, at);
                    }
                    else
                    {
                        AddCopy(id, shownFinish);
                    }
                    evt.StopPropagation();
                    return;
                }
                if (evt.button != 0)
                {
                    return;
                }
                pressCard = id;
                pressFinish = shownFinish;
                pressLane = lane;
                pressIndex = at;
                pressAt = new Vector2(evt.position.x, evt.position.y);
                pressId = evt.pointerId;
                pressTouch = evt.pointerType == PointerType.touch;
                pressScroll = tile.GetFirstAncestorOfType<ScrollView>();
                pressOffset = pressScroll == null ? Vector2.zero : pressScroll.scrollOffset;
                scrolling = false;
                screen.CapturePointer(evt.pointerId);
            });
        }
        /// <summary>
        /// Move: a scroll in progress pans the press's scroll view by the pointer's travel. Before
        /// any drag, nothing happens within the threshold. A finger moving mostly along a list's
        /// axis becomes a scroll, and anything else tries to start a drag. A refused pick-up
        /// releases the press, and a started drag moves the ghost to the pointer.
        /// </summary>
        private void Carrying()
        {
            screen.RegisterCallback<PointerMoveEvent>(evt =>
            {
                if (pressId < 0 || evt.pointerId != pressId)
                {
                    return;
                }
                var at = new Vector2(evt.position.x, evt.position.y);
                if (scrolling)
                {
                    pressScroll.scrollOffset = pressOffset - (at - pressAt);
                    return;
                }
                if (Dragging == null)
                {
                    if ((at - pressAt).magnitude < Threshold(pressTouch))
                    {
                        return;
                    }
                    if (pressTouch && pressScroll != null && ScrollsInstead(at - pressAt, pressScroll.mode))
                    {
                        scrolling = true;
                        pressScroll.scrollOffset = pressOffset - (at - pressAt);
                        return;
                    }
                    var started = pressLane.HasValue
                        ? StartDrag(pressLane.Value, pressIndex)
                        : StartDrag(pressCard, pressFinish);
                    if (!started)
                    {
                        Let();
                        return;
                    }
                }
                MoveGhost(at);
            });
            // Release: a press that never became a drag or scroll selects the tile it began on, a
            // drag drops where the pointer is, a scroll does nothing more; every case ends the
            // press.
            screen.RegisterCallback<PointerUpEvent>(evt =>
            {
                if (pressId < 0 || evt.pointerId != pressId)
                {
                    return;
                }
                if (!scrolling)
                {
                    if (Dragging == null)
                    {
                        if (pressLane.HasValue)
                        {
                            SelectCopy(pressLane.Value, pressIndex);
                        }
                        else
                        {
                            Select(pressCard, pressFinish);
                        }
                    }
                    else
                    {
                        DropAt(new Vector2(evt.position.x, evt.position.y));
                    }
                }
                Let();
            });
            // Losing capture, for instance when Let releases it, puts any lane card being carried
            // back and forgets the press.
            screen.RegisterCallback<PointerCaptureOutEvent>(_ =>
            {
                CancelDrag();
                pressId = -1;
                pressCard = null;
                pressLane = null;
                pressIndex = -1;
            });
        }
        /// <summary>
        /// Releases the capture only if the screen still holds it, cancels any drag, and resets
        /// every press field so the move and up handlers go idle.
        /// </summary>
        private void Let()
        {
            if (pressId >= 0 && screen.HasPointerCapture(pressId))
            {
                screen.ReleasePointer(pressId);
            }
            CancelDrag();
            pressId = -1;
            pressCard = null;
            pressLane = null;
            pressIndex = -1;
            pressScroll = null;
            scrolling = false;
        }
        /// Whether a touch moved more along the list's own axis than across it.
        public static bool ScrollsInstead(Vector2 moved, ScrollViewMode mode)
        {
            var along = mode == ScrollViewMode.Horizontal ? Mathf.Abs(moved.x) : Mathf.Abs(moved.y);
            var across = mode == ScrollViewMode.Horizontal ? Mathf.Abs(moved.y) : Mathf.Abs(moved.x);
            return mode == ScrollViewMode.VerticalAndHorizontal || along > across;
        }
        public bool StartDrag(string definitionId)
        {
            return StartDrag(definitionId, Finish.NonFoil);
        }
        /// Picks a card up from the vault.
        public bool StartDrag(string definitionId, Finish finish)
        {
            CancelDrag();
            if (Editing == null)
            {
                return false;
            }
            var printing = Guidance.Printing(definitionId);
            var to = printing == null ? null : LaneOf(printing.Kind);
            if (!to.HasValue || WhyNot(printing, finish).Length > 0)
            {
                return false;
            }
            Dragging = printing.Id.Value;
            DraggingFinish = finish;
            DraggingFrom = null;
            fromIndex = -1;
            RaiseGhost(printing, DraggingFinish);
            return true;
        }
        /// Picks a card up out of a lane, which it leaves while it is carried.
        public bool StartDrag(DeckLane lane, int index)
        {
            CancelDrag();
            var cards = Of(lane).Cards;
            if (Editing == null || index < 0 || index >= cards.Count)
            {
                return false;
            }
            Forget();
            Dragging = cards[index].Card;
            DraggingFinish = cards[index].Finish;
            DraggingFrom = lane;
            fromIndex = index;
            cards.RemoveAt(index);
            Commit();
            RaiseGhost(Guidance.Printing(Dragging), DraggingFinish);
            Redraw();
            return true;
        }
        /// <summary>
        /// Outside the deck column, or with the deck hidden by Expanded, the drop counts as away.
        /// Inside it, the lane and slot under the point are found, with -1 when the point is over
        /// no tile.
        /// </summary>
        public bool DropAt(Vector2 world)
        {
            if (!OverDeck(world))
            {
                return DropAway();
            }
            var lane = LaneAt(world);
            var index = lane.HasValue ? SlotAt(lane.Value, world) : -1;
            return Drop(lane, index);
        }
        /// Lands the carried card in its own lane, before the tile dropped on when that
        /// tile is in its lane, else at the end.
        public bool Drop(DeckLane? onLane, int onIndex)
        {
            if (Dragging == null)
            {
                return false;
            }
            var printing = Guidance.Printing(Dragging);
            var to = printing == null ? null : LaneOf(printing.Kind);
            if (!to.HasValue)
            {
                CancelDrag();
                return false;
            }
            if (!DraggingFrom.HasValue && WhyNot(printing, DraggingFinish).Length > 0)
            {
                CancelDrag();
                return false;
            }
            var cards = Of(to.Value).Cards;
            var onTile = onLane.HasValue && onLane.Value == to.Value && onIndex >= 0 && onIndex < cards.Count;
            cards.Insert(onTile ? onIndex : cards.Count, new DeckCopy(printing.Id.Value, DraggingFinish));
            Forget();
            Commit();
            Release();
            Redraw();
            return true;
        }
        /// Dropping a lane's card away from the deck takes it out.
        public bool DropAway()
        {
            if (Dragging == null || !DraggingFrom.HasValue)
            {
                CancelDrag();
                return false;
            }
            Release();
            Redraw();
            return true;
        }
        /// Puts a card carried out of a lane back where it came from.
        public void CancelDrag()
        {
            if (Dragging != null && DraggingFrom.HasValue)
            {
                var cards = Of(DraggingFrom.Value).Cards;
                cards.Insert(fromIndex < 0 || fromIndex > cards.Count ? cards.Count : fromIndex,
                    new DeckCopy(Dragging, DraggingFinish));
                Commit();
                Release();
                Redraw();
                return;
            }
            Release();
        }
        private void Release()
        {
            Dragging = null;
            DraggingFrom = null;
            fromIndex = -1;
            DropGhost();
        }
        /// <summary>
        /// A hidden deck column never counts, even where its old bounds would hold the point.
        /// </summary>
        public bool OverDeck(Vector2 world)
        {
            return !Expanded && deckColumn.worldBound.Contains(world);
        }
        /// <summary>
        /// Returns the first lane whose grid bounds contain the point, checked from main downwards;
        /// a point between grids gives null.
        /// </summary>
        public DeckLane? LaneAt(Vector2 world)
        {
            foreach (var lane in new[] { DeckLane.Main, DeckLane.Legends, DeckLane.Wishes })
            {
                if (Of(lane).Grid.worldBound.Contains(world))
                {
                    return lane;
                }
            }
            return null;
        }
        public int SlotAt(DeckLane lane, Vector2 world)
        {
            var tiles = Of(lane).Tiles;
            for (var index = 0; index < tiles.Count; index++)
            {
                if (tiles[index].worldBound.Contains(world))
                {
                    return index;
                }
            }
            return -1;
        }
        /// Writes the lanes back into the document.
        private void Commit()
        {
            if (Editing == null)
            {
                return;
            }
            Editing.MainDeck.Clear();
            foreach (var copy in main.Cards)
            {
                Editing.MainDeck.Add(copy);
            }
            Editing.NexusDeck.Clear();
            foreach (var copy in legends.Cards)
            {
                Editing.NexusDeck.Add(copy);
            }
            foreach (var copy in wishes.Cards)
            {
                Editing.NexusDeck.Add(copy);
            }
        }
        /// <summary>
        /// The ghost first sits at the press point; carried is brought to the front so the ghost
        /// draws above the other layers.
        /// </summary>
        private void RaiseGhost(CatalogueEntry printing, Finish finish)
        {
            DropGhost();
            ghost = Slot("drag-ghost", LaneTile, 0f, false);
            ghost.style.position = Position.Absolute;
            ghost.pickingMode = PickingMode.Ignore;
            new MenuCardFace(ghost, CardFaceMode.Tile, Guidance.Keywords) { Vision = settings.Vision }
                .Show(printing, finish);
            carried.BringToFront();
            carried.Add(ghost);
            MoveGhost(pressAt);
        }
        /// <summary>
        /// Centres the ghost on the pointer, in the carried layer's coordinates, half a tile across
        /// and half a tile high from the point.
        /// </summary>
        public void MoveGhost(Vector2 world)
        {
            if (ghost == null)
            {
                return;
            }
            var origin = carried.worldBound.position;
            ghost.style.left = world.x - origin.x - LaneTile / 2f;
            ghost.style.top = world.y - origin.y - MenuCardFace.Height(LaneTile) / 2f;
        }
        private void DropGhost()
        {
            ghost?.RemoveFromHierarchy();
            ghost = null;
        }
        public VisualElement DragGhost
        {
            get { return ghost; }
        }
        private void Shut()
        {
            everything?.Close();
        }
        /// <summary>
        /// The plate must stay the first child, as Wear reads chip[0]. The hover class is switched
        /// from both the chip and its label, so hovering either warms the chip.
        /// </summary>
        internal static VisualElement Chip(string name, Func<string> words, out Label label)
        {
            var chip = new VisualElement { name = name };
            chip.AddToClassList("chip");
            chip.AddToClassList("chip--cut");
            chip.AddToClassList("t-display");
            chip.style.flexDirection = FlexDirection.Row;
            chip.style.alignItems = Align.Center;
            chip.style.justifyContent = Justify.Center;
            var plate = new VisualElement { name = "plate" };
            plate.AddToClassList("plate");
            plate.AddToClassList("plate--glass");
            chip.Add(plate);
            label = new Label { name = "label" };
            MenuWords.Put(label, words);
            chip.Add(label);
            foreach (var element in new VisualElement[] { chip, label })
            {
                element.RegisterCallback<PointerEnterEvent>(_ => Warm(chip, true));
                element.RegisterCallback<PointerLeaveEvent>(_ => Warm(chip, false));
            }
            return chip;
        }
        private static void Warm(VisualElement chip, bool under)
        {
            chip.EnableInClassList("chip--hover", under);
        }
        /// <summary>
        /// Both captions start empty; DrawHero fills them once a hero is shown.
        /// </summary>
        private void Extras(out Label owned, out Label inDeck)
        {
            var actions = heroColumn.Q("actions");
            var at = heroColumn.IndexOf(actions);
            var row = new VisualElement { name = "owned-row" };
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.SpaceBetween;
            row.style.marginTop = 6f;
            owned = Caption("owned");
            inDeck = Caption("in-deck");
            row.Add(owned);
            row.Add(inDeck);
            heroColumn.Insert(at, row);
        }
        /// Moves everything in the hero column but its actions into a scroll view.
        private ScrollView Details()
        {
            var actions = heroColumn.Q("actions");
            var details = new ScrollView(ScrollViewMode.Vertical) { name = "hero-details" };
            details.horizontalScrollerVisibility = ScrollerVisibility.Hidden;
            details.verticalScrollerVisibility = ScrollerVisibility.Auto;
            details.style.flexGrow = 1f;
            details.style.flexShrink = 1f;
            details.style.minHeight = 0f;
            details.contentContainer.style.flexGrow = 1f;
            var moving = new List<VisualElement>();
            foreach (var child in heroColumn.Children())
            {
                if (child != actions)
                {
                    moving.Add(child);
                }
            }
            foreach (var child in moving)
            {
                child.RemoveFromHierarchy();
                child.style.flexShrink = 0f;
                details.Add(child);
            }
            heroColumn.Insert(0, details);
            actions.style.flexShrink = 0f;
            return details;
        }
        private static Label Caption(string name)
        {
            var label = new Label(string.Empty) { name = name };
            label.AddToClassList("t-display");
            label.AddToClassList("t-caption");
            return label;
        }
        private static VisualElement Slot(string name, float width, bool withBadge)
        {
            return Slot(name, width, TileMargin, withBadge);
        }
        /// <summary>
        /// Only vault slots get a badge; it starts hidden, with its font size set to the
        /// ScrollerWidth value of 10.
        /// </summary>
        private static VisualElement Slot(string name, float width, float gutter, bool withBadge)
        {
            var slot = new VisualElement { name = name };
            slot.AddToClassList("card-slot");
            MenuCardFace.Size(slot, width);
            slot.style.marginRight = gutter;
            slot.style.marginBottom = gutter;
            var art = new VisualElement { name = "art" };
            art.AddToClassList("card-slot__art");
            slot.Add(art);
            if (!withBadge)
            {
                return slot;
            }
            var badge = new Label(string.Empty) { name = "count-badge" };
            badge.AddToClassList("t-display");
            badge.style.position = Position.Absolute;
            badge.style.bottom = 3f;
            badge.style.right = 3f;
            badge.style.minWidth = CaretSize;
            badge.style.height = CaretSize;
            badge.style.paddingLeft = 3f;
            badge.style.paddingRight = 3f;
            badge.style.borderTopLeftRadius = 3f;
            badge.style.borderTopRightRadius = 3f;
            badge.style.borderBottomLeftRadius = 3f;
            badge.style.borderBottomRightRadius = 3f;
            badge.style.backgroundColor = new StyleColor(new Color32(6, 3, 1, 230));
            badge.style.color = new StyleColor(Gold);
            badge.style.fontSize = ScrollerWidth;
            badge.style.unityTextAlign = TextAnchor.MiddleCenter;
            badge.style.display = DisplayStyle.None;
            slot.Add(badge);
            return slot;
        }
        private static void Tracks(VisualElement hero, VisualElement deck, VisualElement collection)
        {
            if (deck == null || collection == null)
            {
                throw new InvalidOperationException(
                    "screens/DeckBuilder.uxml is missing the body's deck or collection column");
            }
            hero.style.flexShrink = 0f;
            collection.style.flexShrink = 0f;
            deck.style.flexGrow = 1f;
            deck.style.flexShrink = 1f;
            deck.style.flexBasis = 0f;
            deck.style.minWidth = 0f;
        }
        private static VisualElement Row(string name)
        {
            return new VisualElement { name = name, style = { flexDirection = FlexDirection.Row } };
        }
        private static VisualElement Shelf()
        {
            return new VisualElement
            {
                name = "shelf",
                style = { flexDirection = FlexDirection.Column, flexWrap = Wrap.NoWrap },
            };
        }
        /// <summary>
        /// Throws when the header instance is missing, and returns its count label emptied for the
        /// caller to fill.
        /// </summary>
        private static Label Header(VisualElement header, string title)
        {
            if (header == null)
            {
                throw new InvalidOperationException(
                    "screens/DeckBuilder.uxml is missing a PanelHeader instance this screen fills");
            }
            MenuWords.Put(header.Q<Label>("title"), title);
            var count = header.Q<Label>("count");
            count.text = string.Empty;
            return count;
        }
        private static Button Primary(string name, string text, Action clicked, out Label label)
        {
            return Three(name, text, clicked, "btn--primary", "plate--primary", out label);
        }
        private static Button Glass(string name, string text, Action clicked, out Label label)
        {
            return Three(name, text, clicked, "btn--glass", "plate--glass", out label);
        }
        /// <summary>
        /// The plate goes in before the label, so it draws under the text.
        /// </summary>
        private static Button Three(string name, string text, Action clicked, string kind, string plating,
            out Label label)
        {
            var button = new Button(clicked) { name = name };
            button.AddToClassList("btn");
            button.AddToClassList(kind);
            var plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList(plating);
            label = new Label();
            MenuWords.Put(label, text);
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            button.Add(plate);
            button.Add(label);
            return button;
        }
        /// The leave-without-saving prompt.
        private VisualElement Overlay()
        {
            var scrim = new VisualElement
            {
                name = "leave-prompt",
                style =
                {
                    position = Position.Absolute,
                    left = 0f,
                    top = 0f,
                    right = 0f,
                    bottom = 0f,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center,
                    backgroundColor = new StyleColor(new Color32(7, 4, 2, 220)),
                    display = DisplayStyle.None,
                },
            };
            var panel = new VisualElement { name = "prompt-panel" };
            panel.AddToClassList("panel");
            panel.AddToClassList("panel--on-art");
            panel.style.width = 420f;
            panel.style.paddingLeft = 24f;
            panel.style.paddingRight = 24f;
            panel.style.paddingTop = 22f;
            panel.style.paddingBottom = 22f;
            var title = new Label { name = "prompt-title" };
            MenuWords.Put(title, DiscardQuestion);
            title.AddToClassList("t-display");
            title.AddToClassList("t-panel");
            title.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(title);
            var said = new Label { name = "prompt-said" };
            MenuWords.Put(said, "THIS DECK HAS CHANGES THAT HAVE NOT BEEN SAVED.");
            said.AddToClassList("t-display");
            said.AddToClassList("t-label");
            said.style.whiteSpace = WhiteSpace.Normal;
            said.style.marginTop = ScrollerWidth;
            panel.Add(said);
            var buttons = new VisualElement();
            buttons.style.flexDirection = FlexDirection.Row;
            buttons.style.justifyContent = Justify.FlexEnd;
            buttons.style.marginTop = 18f;
            CancelButton = Glass("prompt-cancel", "KEEP EDITING", Cancel, out var cancelLabel);
            DiscardButton = Primary("prompt-discard", "DISCARD", Discarded, out var discardLabel);
            cancelLabel.name = "prompt-cancel-label";
            discardLabel.name = "prompt-discard-label";
            DiscardButton.style.marginLeft = ScrollerWidth;
            buttons.Add(CancelButton);
            buttons.Add(DiscardButton);
            panel.Add(buttons);
            scrim.Add(panel);
            return scrim;
        }
        private void Discarded()
        {
            Discard();
        }
        /// <summary>
        /// Throws without the COLLECTION header's count. The count is moved into an absolute slot
        /// at the right of the title row, with the chip after it. The chip's label is kept so Widen
        /// can switch its word.
        /// </summary>
        private VisualElement Expander(VisualElement header)
        {
            var count = header != null ? header.Q<Label>("count") : null;
            var titleRow = count?.parent;
            if (titleRow == null)
            {
                throw new InvalidOperationException(
                    "screens/DeckBuilder.uxml is missing the COLLECTION PanelHeader's count");
            }
            var chip = Chip(ExpandName, () => MenuWords.Say(ExpandWord), out expandLabel);
            chip.style.flexShrink = 0f;
            TouchTargets.Pressable(chip);
            chip.RegisterCallback<ClickEvent>(_ => ToggleExpanded());
            var slot = new VisualElement { name = "collection-expand-slot" };
            slot.style.position = Position.Absolute;
            slot.style.right = 0f;
            slot.style.top = 0f;
            slot.style.bottom = PanelHeaderGap;
            slot.style.flexDirection = FlexDirection.Row;
            slot.style.alignItems = Align.Center;
            slot.style.justifyContent = Justify.FlexEnd;
            count.RemoveFromHierarchy();
            count.style.marginRight = ScrollerWidth;
            slot.Add(count);
            slot.Add(chip);
            titleRow.Add(slot);
            return chip;
        }
        /// <summary>
        /// Enum.GetValues lists values in numeric order, and each name's index is what the filter
        /// row ticks, while Matches compares against (int)printing.Kind; the legendary kind is
        /// shown as LEGEND.
        /// </summary>
        private static IReadOnlyList<string> KindNames()
        {
            var names = new List<string>();
            foreach (CardKind kind in Enum.GetValues(typeof(CardKind)))
            {
                names.Add(kind == CardKind.LegendaryCreature ? "LEGEND" : PrintedFace.Caps(kind.ToString()));
            }
            return names;
        }
        private static string KindWords(int at)
        {
            if (at != (int)CardKind.LegendaryCreature)
            {
                return PrintedFace.KindWord((CardKind)at);
            }
            return MenuWords.Say("LEGEND");
        }
        /// <summary>
        /// Any finish other than Foil and Signature reads as NON-FOIL.
        /// </summary>
        public static string FinishWord(Finish finish)
        {
            switch (finish)
            {
                case Finish.Foil:
                    return FoilWord;
                case Finish.Signature:
                    return SignatureWord;
                default:
                    return NonFoilWord;
            }
        }
        private static IReadOnlyList<string> FinishNames()
        {
            var names = new List<string>();
            foreach (Finish finish in Enum.GetValues(typeof(Finish)))
            {
                names.Add(PrintedFace.Caps(finish.ToString()));
            }
            return names;
        }
        private static string FinishWords(int at)
        {
            return MenuWords.Say(FinishWord((Finish)at));
        }
        private static IReadOnlyList<string> ResourceNames()
        {
            var names = new List<string>();
            foreach (ResourceType resource in Enum.GetValues(typeof(ResourceType)))
            {
                names.Add(PrintedFace.Caps(resource.ToString()));
            }
            return names;
        }
        private static string ResourceWords(int at)
        {
            return PrintedFace.Caps(Narration.Word((ResourceType)at));
        }
        /// <summary>
        /// Invariant culture keeps counts written the same way whatever the system culture.
        /// </summary>
        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
        /// <summary>
        /// Profiler markers around the three draws, so their costs show separately in the profiler.
        /// </summary>
        private static readonly ProfilerMarker RedrawMarker =
            new ProfilerMarker("DeckBuilder.Redraw");
        private static readonly ProfilerMarker LanesMarker =
            new ProfilerMarker("DeckBuilder.DrawLanes");
        private static readonly ProfilerMarker VaultMarker =
            new ProfilerMarker("DeckBuilder.DrawVault");
        /// <summary>
        /// The finishes in the order the vault lays out each printing's tiles and ShowsAny checks
        /// them.
        /// </summary>
        public static readonly IReadOnlyList<Finish> Finishes = new[]
        {
            Finish.NonFoil, Finish.Foil, Finish.Signature,
        };
        private static readonly Color32 Gold = new Color32(255, 209, 102, 255);

        /// One of the deck's three lanes: its header, grid, tiles and the copies it holds.
        private sealed class Lane
        {
            internal List<DeckCopy> Cards { get; } = new List<DeckCopy>();
            internal List<VisualElement> Slots { get; } = new List<VisualElement>();
            internal List<MenuCardFace> Faces { get; } = new List<MenuCardFace>();

            /// <summary>
            /// Throws without a header or grid. The colour word doubles as the lane's Name, the
            /// prefix for its slot names and the key Bounded and Met switch on.
            /// </summary>
            internal Lane(DeckLane which, VisualElement header, VisualElement grid, string title, string colour,
                string rule)
            {
                if (header == null || grid == null)
                {
                    throw new InvalidOperationException("screens/DeckBuilder.uxml is missing the " + title +
                        " lane; the handoff names head-main, head-legend, head-wish and a grid for each");
                }
                Which = which;
                Name = colour;
                Grid = grid;
                Head = header;
                Count = header.Q<Label>("count");
                MenuWords.Put(header.Q<Label>("title"), title);
                MenuWords.Put(header.Q<Label>("rule"), rule);
                var bar = header.Q("bar");
                // Turns on the bar class for this lane's colour and off for the other two, so
                // exactly one is applied.
                foreach (var each in new[] { "main", "legend", "wish" })
                {
                    bar.EnableInClassList("section-head__bar--" + each, each == colour);
                }
                header.style.marginTop = 14f;
                header.style.marginBottom = 9f;
                grid.style.flexDirection = FlexDirection.Column;
                grid.style.flexWrap = Wrap.NoWrap;
            }

            internal DeckLane Which { get; }
            internal string Name { get; }
            internal VisualElement Grid { get; }
            internal VisualElement Head { get; }
            internal int Rows { get; set; }
            internal Label Count { get; }
            internal int Held { get; set; }
            internal int Standing { get; set; }
            internal bool Drawn { get; set; }
            internal int Cap { get; set; }

            internal IReadOnlyList<VisualElement> Tiles
            {
                get { return Slots; }
            }

            /// <summary>
            /// The legends lane's count shows only the number held, without a cap.
            /// </summary>
            internal bool Bounded
            {
                get { return Name != "legend"; }
            }

            /// <summary>
            /// Main is met between FewestMainDeck and MostMainDeck inclusive, wishes at exactly
            /// RequiredWishes; the legends lane is never marked met.
            /// </summary>
            internal bool Met
            {
                get
                {
                    switch (Name)
                    {
                        case "main":
                            return Held >= DeckGuidance.FewestMainDeck && Held <= DeckGuidance.MostMainDeck;
                        case "wish":
                            return Held == DeckGuidance.RequiredWishes;
                        default:
                            return false;
                    }
                }
            }
        }

        /// A set of ticked values; nothing ticked passes everything.
        private sealed class Filter
        {
            private readonly Action changed;
            private readonly HashSet<int> chosen = new HashSet<int>();

            internal Filter(Action changed)
            {
                this.changed = changed;
            }

            internal int Count
            {
                get { return chosen.Count; }
            }

            internal IEnumerable<int> Chosen
            {
                get { return chosen; }
            }

            internal bool Passes(int value)
            {
                return chosen.Count == 0 || chosen.Contains(value);
            }

            internal bool Ticked(int value)
            {
                return chosen.Contains(value);
            }

            /// <summary>
            /// Remove returns false when the value is absent, and it is then added, so each call
            /// flips one value.
            /// </summary>
            internal void Toggle(int value)
            {
                if (!chosen.Remove(value))
                {
                    chosen.Add(value);
                }
                changed();
            }

            internal void Set(IEnumerable<int> ticked)
            {
                chosen.Clear();
                chosen.UnionWith(ticked);
            }
        }

        /// The Filters dropdown: a panel under its trigger, or on touch layouts a dialog
        /// whose ticks only apply once confirmed.
        private sealed class FilterGroup
        {
            internal const string DialogClass = "filter-dialog";
            private readonly Label label;
            private readonly VisualElement plating;
            private readonly VisualElement panel;
            private readonly VisualElement content;
            private readonly VisualElement dialogBody;
            private readonly string title;
            private readonly Section[] sections;
            private readonly Action applied;
            private VisualElement layer;
            private Action opening;
            private bool inDialog;
            private readonly List<KeyValuePair<Section, int>> rows = new List<KeyValuePair<Section, int>>();
            private readonly List<VisualElement> checks = new List<VisualElement>();
            private readonly Dictionary<Section, HashSet<int>> held = new Dictionary<Section, HashSet<int>>();

            /// <summary>
            /// Throws when the dropdown is missing. The markup's row template is dropped, and one
            /// set of headings and rows is built into content, which Toggle moves between the panel
            /// and the dialog's body. Each row button captures its section and index for Tick.
            /// </summary>
            internal FilterGroup(VisualElement root, string title, Section[] sections, Action applied)
            {
                if (root == null)
                {
                    throw new InvalidOperationException(
                        "screens/DeckBuilder.uxml is missing the " + title + " MultiSelectDropdown");
                }
                this.title = title;
                this.sections = sections;
                this.applied = applied;
                Trigger = root.Q<Button>("trigger");
                label = Trigger.Q<Label>("label");
                plating = Trigger.Q("plate");
                panel = root.Q("panel");
                Trigger.EnableInClassList("dropdown--cut", plating != null);
                panel.Q("row-template")?.RemoveFromHierarchy();
                Dialog = Scrim(out dialogBody);
                content = new VisualElement { name = "filter-content" };
                panel.Add(content);
                foreach (var section in sections)
                {
                    held[section] = new HashSet<int>();
                    var heading = new Label();
                    MenuWords.Put(heading, section.Heading);
                    heading.AddToClassList("dropdown__heading");
                    heading.AddToClassList("t-display");
                    heading.AddToClassList("t-caption");
                    content.Add(heading);
                    var grid = new VisualElement { name = "filter-" + section.Heading.ToLowerInvariant() };
                    grid.AddToClassList("dropdown__grid");
                    content.Add(grid);
                    for (var index = 0; index < section.Names.Count; index++)
                    {
                        var from = section;
                        var which = index;
                        var row = new Button(() => Tick(from, which)) { name = "row-" + section.Names[index] };
                        row.AddToClassList("dropdown__row");
                        row.AddToClassList("t-display");
                        var check = new VisualElement { name = "check" };
                        check.AddToClassList("dropdown__check");
                        row.Add(check);
                        var words = new Label { name = "label" };
                        MenuWords.Put(words, () => from.Words(which));
                        words.style.flexGrow = 1f;
                        words.style.marginLeft = 9f;
                        words.style.unityTextAlign = TextAnchor.MiddleLeft;
                        row.Add(words);
                        grid.Add(row);
                        rows.Add(new KeyValuePair<Section, int>(from, which));
                        checks.Add(check);
                    }
                }
                Trigger.clicked += Toggle;
                Trigger.RegisterCallback<GeometryChangedEvent>(_ => Draw());
                Draw();
            }

            internal Button Trigger { get; }
            internal VisualElement Dialog { get; }

            internal VisualElement List
            {
                get { return inDialog ? Dialog : panel; }
            }

            internal bool Open { get; private set; }

            /// Moves the panel and the dialog onto the screen's top layer.
            internal void Lift(VisualElement onto, Action before)
            {
                layer = onto;
                opening = before;
                panel.RemoveFromHierarchy();
                panel.style.right = StyleKeyword.Auto;
                panel.style.top = 0f;
                panel.style.left = 0f;
                panel.style.display = DisplayStyle.Flex;
                onto.Add(panel);
                onto.Add(Dialog);
                Draw();
            }

            internal void Close()
            {
                if (!Open)
                {
                    return;
                }
                Open = false;
                Draw();
            }

            /// <summary>
            /// On opening, runs the opening callback first. It picks the dialog when the trigger or
            /// any ancestor carries the touch class, moves the rows into the chosen container and
            /// copies the current ticks into held.
            /// </summary>
            internal void Toggle()
            {
                var opened = !Open;
                if (opened && opening != null)
                {
                    opening();
                }
                if (opened)
                {
                    inDialog = Touched(Trigger);
                    (inDialog ? dialogBody : panel).Add(content);
                    foreach (var section in sections)
                    {
                        held[section].Clear();
                        held[section].UnionWith(section.Filter.Chosen);
                    }
                }
                Open = opened;
                Draw();
            }

            /// <summary>
            /// Applies the held ticks to every section, closes, and then redraws through applied,
            /// because Set does not notify.
            /// </summary>
            internal void Confirm()
            {
                foreach (var section in sections)
                {
                    section.Filter.Set(held[section]);
                }
                Open = false;
                applied();
                Draw();
            }

            private static bool Touched(VisualElement element)
            {
                for (var at = element; at != null; at = at.parent)
                {
                    if (at.ClassListContains("touch"))
                    {
                        return true;
                    }
                }
                return false;
            }

            /// <summary>
            /// In the panel, a tick applies at once through Toggle, which redraws the screen; in
            /// the dialog, it only changes held until OK.
            /// </summary>
            private void Tick(Section section, int at)
            {
                if (!inDialog)
                {
                    section.Filter.Toggle(at);
                }
                else if (!held[section].Remove(at))
                {
                    held[section].Add(at);
                }
                Draw();
            }

            private bool Ticked(Section section, int at)
            {
                return inDialog ? held[section].Contains(at) : section.Filter.Ticked(at);
            }

            private VisualElement Scrim(out VisualElement body)
            {
                var scrim = new VisualElement
                {
                    name = DialogClass,
                    style =
                    {
                        position = Position.Absolute,
                        left = 0f,
                        top = 0f,
                        right = 0f,
                        bottom = 0f,
                        alignItems = Align.Center,
                        justifyContent = Justify.Center,
                        backgroundColor = new StyleColor(new Color32(7, 4, 2, 220)),
                    },
                };
                var dialog = new VisualElement { name = "filter-panel" };
                dialog.AddToClassList("panel");
                dialog.AddToClassList("panel--on-art");
                dialog.AddToClassList(DialogClass);
                var heading = new Label { name = "filter-title" };
                MenuWords.Put(heading, title);
                heading.AddToClassList("t-display");
                heading.AddToClassList("t-panel");
                dialog.Add(heading);
                var list = new ScrollView(ScrollViewMode.Vertical) { name = "filter-rows" };
                list.AddToClassList("filter-dialog__rows");
                dialog.Add(list);
                body = list;
                var buttons = new VisualElement { name = "filter-buttons" };
                buttons.AddToClassList("filter-dialog__buttons");
                buttons.Add(Glass("filter-cancel", CancelWord, Close, out _));
                var ok = Primary("filter-ok", OkWord, Confirm, out _);
                ok.style.marginLeft = ScrollerWidth;
                buttons.Add(ok);
                dialog.Add(buttons);
                scrim.Add(dialog);
                return scrim;
            }

            /// <summary>
            /// The trigger's count sums ticks in the filters themselves, not held, so it shows what
            /// is applied. The panel hides by visibility and the dialog by display. The panel is
            /// placed 4 units under the trigger at its width once the trigger has a size. The layer
            /// takes the pointer only while open, so a press outside the panel can close it.
            /// </summary>
            internal void Draw()
            {
                var ticked = 0;
                foreach (var section in sections)
                {
                    ticked += section.Filter.Count;
                }
                MenuWords.Put(label, () => ticked == 0
                    ? MenuWords.Say(title)
                    : MenuWords.Say(title) + " · " + ticked.ToString(CultureInfo.InvariantCulture));
                Trigger.EnableInClassList("dropdown--active", ticked > 0);
                if (plating != null)
                {
                    plating.EnableInClassList("plate--glass-edge", ticked > 0);
                    plating.EnableInClassList("plate--glass", ticked == 0);
                }
                Dialog.style.display = Open && inDialog ? DisplayStyle.Flex : DisplayStyle.None;
                panel.style.visibility = Open && !inDialog ? Visibility.Visible : Visibility.Hidden;
                if (layer != null && Trigger.worldBound.width > 0f)
                {
                    var bounds = Trigger.worldBound;
                    var origin = layer.worldBound.position;
                    panel.style.left = bounds.xMin - origin.x;
                    panel.style.top = bounds.yMax - origin.y + 4f;
                    panel.style.width = bounds.width;
                }
                if (layer != null)
                {
                    layer.pickingMode = Open ? PickingMode.Position : PickingMode.Ignore;
                }
                for (var index = 0; index < rows.Count; index++)
                {
                    checks[index].EnableInClassList("dropdown__check--on",
                        Ticked(rows[index].Key, rows[index].Value));
                }
            }

            /// <summary>
            /// Links a heading, the filter it drives, the row names, and a function giving each
            /// row's shown words by index.
            /// </summary>
            internal sealed class Section
            {
                internal Section(string heading, Filter filter, IReadOnlyList<string> names, Func<int, string> words)
                {
                    Heading = heading;
                    Filter = filter;
                    Names = names;
                    Words = words;
                }

                internal string Heading { get; }
                internal Filter Filter { get; }
                internal IReadOnlyList<string> Names { get; }
                internal Func<int, string> Words { get; }
            }
        }
    }
}
