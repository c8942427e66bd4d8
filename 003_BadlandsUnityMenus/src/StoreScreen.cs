using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The store: a rail of categories, a spotlight, a reel of the set's cards and grids of offers.
    /// Its contents and prices are illustrative, and every purchase names itself not-for-sale: the
    /// rail's money is the wallet's runestones and nothing more.
    /// </summary>
    public sealed class StoreScreen
    {
        private static readonly Dictionary<StoreCategory, Rail> Rails = new Dictionary<StoreCategory, Rail>
        {
            { StoreCategory.Featured, new Rail { Element = "cat-featured", Label = "FEATURED",      Columns = 0 } },
            { StoreCategory.Packs,    new Rail { Element = "cat-packs",    Label = "PACKS",         Columns = 5 } },
            { StoreCategory.Starters, new Rail { Element = "cat-starters", Label = "STARTER DECKS", Columns = 5 } },
            { StoreCategory.Sleeves,  new Rail { Element = "cat-sleeves",  Label = "SLEEVES",       Columns = 6 } },
            { StoreCategory.Playmats, new Rail { Element = "cat-mats",     Label = "PLAYMATS",      Columns = 3 } },
            { StoreCategory.Avatars,  new Rail { Element = "cat-avatars",  Label = "AVATARS",       Columns = 4 } },
            { StoreCategory.Pass,     new Rail { Element = "cat-pass",     Label = "BATTLE PASS",    Columns = 0 } },
            { StoreCategory.TopUp,    new Rail { Element = "cat-topup",    Label = "TOP UP",         Columns = 0 } },
        };

        private static readonly StoreCategory[] Gridded =
        {
            StoreCategory.Packs, StoreCategory.Starters, StoreCategory.Sleeves, StoreCategory.Playmats, StoreCategory.Avatars,
        };

        /// <summary>The screen's one statement that nothing on it spends real money.</summary>
        public const string NotForSaleSentence = "PURCHASES ARE NOT AVAILABLE IN THIS BUILD";

        /// <summary>The balance line's shape.</summary>
        public const string BalanceShape = "{0} {1} RUNESTONES";

        /// <summary>The spotlight's art, under Resources.</summary>
        public const string SpotlightResource = "Menus/splash/phoenix";

        /// <summary>The spotlight's blurb.</summary>
        public const string SpotlightBlurb = "Thirty-four cards, led by The Immortal Phoenix. Eight a pack, one rare or better guaranteed.";

        /// <summary>Pixels a second the reel travels, matching the mockup's animation.</summary>
        public const float ReelSpeed = 18f;

        /// <summary>A card's width on the reel.</summary>
        public const float ReelFace = 85f;

        /// <summary>A gutter between tiles and promos, the mockup's 14px gap.</summary>
        public const float Gutter = 14f;

        /// <summary>Reel faces built between two checkpoints of <see cref="Filling"/>.</summary>
        public const int FacesAStep = 4;

        private const float TilePadding = 13f;
        private const float TouchTileWidth = 160f;
        private const float TouchTileWords = 220f;
        private const float TouchArtFloor = 96f;
        private const float BadgeCorner = 3f;
        private const float BoxAspect = 0.6113744f;
        private const float MatAspect = 1.7142857f;
        private const float ValuePanelHeight = 86f;
        private const float CosmeticHeight = 108f;
        private const string ColosseumKey = "the-colosseum";
        private const float PassPanelHeight = 300f;
        private const float PassCopyWidth = 620f;

        private readonly PlaceholderRegistry placeholders;
        private readonly SettingsStore settings;
        private readonly MenuSession session;
        private readonly VisualTreeAsset tileAsset;
        private readonly Dictionary<StoreCategory, VisualElement> rows = new Dictionary<StoreCategory, VisualElement>();
        private readonly Dictionary<StoreCategory, VisualElement> views = new Dictionary<StoreCategory, VisualElement>();
        private readonly Dictionary<string, VisualElement> tiles = new Dictionary<string, VisualElement>();
        private readonly Dictionary<StoreCategory, VisualElement> grids = new Dictionary<StoreCategory, VisualElement>();
        private readonly List<MenuCardFace> reel = new List<MenuCardFace>();
        private readonly VisualElement gridHost;
        private readonly VisualElement viewport;
        private readonly VisualElement track;
        private readonly Label headerTitle;
        private readonly Label headerCount;
        private readonly bool touch;
        private ScrollView railScroll;
        private Func<CardCatalogue> reelCatalogue;
        private VisualElement revealing;
        private float reelOffset;
        private float trackHalf;
        private float laidOutAt = -1f;
        private long steppedAt;
        private VisualElement unfilled;

        public static string BalanceLine(int runestones)
        {
            return MenuWords.Format(BalanceShape, new object[] { "◆", MenuWords.Number(runestones) });
        }

        /// <summary>The screen's bulk, built a step at a time, each step named by what it yields.</summary>
        public System.Collections.IEnumerable Filling()
        {
            // A second enumeration, or one after the constructor has already filled the screen,
            // yields nothing, because the root is taken and cleared before the first step.
            if (unfilled == null)
            {
                yield break;
            }

            // The root is held locally and the field is cleared before the first yield, so a
            // caller that abandons this enumeration part-way can never restart it and build the
            // spotlight, promos or reel twice.
            VisualElement root = unfilled;
            unfilled = null;

            yield return "spotlight";
            Spotlight(root);
            yield return "promos";
            Promos(root);
            yield return "reel";
            // The catalogue is read here, at the reel's step, rather than in the constructor, so a
            // deferred screen asks for it only when the reel is actually built.
            foreach (object checkpoint in Reeling(root, reelCatalogue.Invoke()))
            {
                yield return checkpoint;
            }

            yield return "value panels";
            ValuePanels(root);
            yield return "cosmetics";
            Cosmetics(root);
            yield return "pass and top-up";
            // These two views were looked up in the constructor, so this step depends only on that
            // and not on anything built earlier in this method.
            Pass(views[StoreCategory.Pass]);
            TopUp(views[StoreCategory.TopUp]);
            yield return "grids";
            // Grids are built before Nav and before Choose: Choose shows and lays out entries of
            // the grids dictionary, and an empty dictionary would leave the first chosen grid
            // unlaid.
            Grids();
            yield return "nav";
            // Nav fills the rows dictionary that Choose highlights, so it must run before the
            // Choose below.
            Nav(root);
            // The rail is wrapped only after Nav, and before Choose, so Choose sees a scroll view
            // to reveal the chosen row in.
            railScroll = TouchScroll.Wrap(Required<VisualElement>(root, "rail"));
            TouchScroll.Wrap(Required<VisualElement>(root, "content"));
            // A geometry change on the rail retries the reveal that Choose started, in case the
            // rail had no layout when it was chosen.
            railScroll?.RegisterCallback<GeometryChangedEvent>(_ => RevealChosen());
            // Every change in the host's size re-packs the shown grid; LayOutTheGrid itself skips
            // widths within half a pixel of the last one.
            gridHost.RegisterCallback<GeometryChangedEvent>(_ => LayOutTheGrid());
            // The tick interval is 16 ms, but AdvanceReel moves by the measured time between
            // ticks, so a late tick moves the reel further rather than slowing it.
            viewport.schedule.Execute(AdvanceReel).Every(16);
            // Choosing is the last step, once rows, views, grids and the rail all exist.
            Choose(StoreCategory.Featured);
        }

        public StoreScreen(
            VisualElement root,
            PlaceholderRegistry placeholders,
            SettingsStore settings,
            Func<CardCatalogue> catalogue,
            MenuSession session,
            Func<bool> back)
            : this(root, placeholders, settings, catalogue, session, back, later: false)
        {
        }

        /// <summary>
        /// Built and wired, with every tile and every instance of art still unfilled: the first
        /// frame draws category buttons and a header, and the screen's real bulk arrives from
        /// <see cref="Filling"/> a few tiles at a time.
        /// </summary>
        public StoreScreen(
            VisualElement root,
            PlaceholderRegistry placeholders,
            SettingsStore settings,
            Func<CardCatalogue> catalogue,
            MenuSession session,
            Func<bool> back,
            bool later)
        {
            // Root and catalogue are checked by hand because neither is stored through a
            // null-coalescing throw the way the next three are.
            if (root == null)
            {
                throw new ArgumentNullException(nameof(root));
            }

            if (catalogue == null)
            {
                throw new ArgumentNullException(nameof(catalogue));
            }

            this.placeholders = placeholders ?? throw new ArgumentNullException(nameof(placeholders));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            Root = root;
            touch = TouchLayout.On(root);

            Chrome = new TopBarScreen(root, "STORE", back);
            // Bar creates Balance and calls Refresh, which reads session, so it must come after
            // session is assigned.
            Bar(root);

            VisualElement header = Required<VisualElement>(root, "cat-header");
            headerTitle = Required<Label>(header, "title");
            headerCount = Required<Label>(header, "count");
            // The header's count label carries the not-for-sale sentence for the life of the
            // screen; Choose changes only the title.
            headerCount.Put(NotForSaleSentence);

            gridHost = Required<VisualElement>(root, "view-grid");
            // The template is taken out of the host here, before any grid is added, so the host's
            // only children become the grids.
            tileAsset = TileTemplate(gridHost);

            views[StoreCategory.Featured] = Required<VisualElement>(root, "view-featured");
            // Five categories share one view, so views holds the same host five times; Distinct
            // lists each view once for Choose.
            foreach (StoreCategory category in Gridded)
            {
                // Every packed grid shows in the one host, which is what lets it pack to its width.
                views[category] = gridHost;
            }

            views[StoreCategory.Pass] = Required<VisualElement>(root, "view-pass");
            views[StoreCategory.TopUp] = Required<VisualElement>(root, "view-topup");

            VisualElement cardReel = Required<VisualElement>(root, "card-reel");
            viewport = Required<VisualElement>(cardReel, "carousel-viewport");
            // The viewport states its own height rather than trusting what a flexed parent gives it.
            viewport.style.height = Length.Percent(100);
            track = Required<VisualElement>(viewport, "track");

            // Everything after this point is left to Filling; until it runs, the rows, grids and
            // reel are empty and the balance and header are the only live content.
            unfilled = root;
            reelCatalogue = catalogue;

            if (!later)
            {
                // Filled now, in full: a screen nobody waits on, and a test which never pumps.
                foreach (object checkpoint in Filling())
                {
                }
            }
        }

        public VisualElement Root { get; }

        public TopBarScreen Chrome { get; }

        public StoreCategory Showing { get; private set; }

        /// <summary>The balance the wallet reports, repainted on language change.</summary>
        public Label Balance { get; private set; }

        public void Refresh()
        {
            // A session with no inventory yet shows a balance of zero rather than failing.
            int runestones = session.Inventory == null ? 0 : session.Inventory.Runestones;
            // The count is captured now, so a language change repaints the same number in the new
            // words; a new balance needs another Refresh.
            Balance.Put(() => BalanceLine(runestones));
        }

        public Label Title
        {
            get { return headerTitle; }
        }

        /// <summary>The screen's one truthful standing sentence, which no placeholder ever replaces.</summary>
        public Label Note
        {
            get { return headerCount; }
        }

        public IReadOnlyDictionary<StoreCategory, VisualElement> Rows
        {
            get { return rows; }
        }

        public IReadOnlyDictionary<StoreCategory, VisualElement> Views
        {
            get { return views; }
        }

        public IReadOnlyDictionary<string, VisualElement> Tiles
        {
            get { return tiles; }
        }

        /// <summary>The faces the reel carries, in the reel's order: the bundled catalogue's printings twice over.</summary>
        public IReadOnlyList<MenuCardFace> Reeled
        {
            get { return reel; }
        }

        /// <summary>The reel's current horizontal offset, which moves at <see cref="ReelSpeed"/> while the screen is open.</summary>
        public float Reel
        {
            get
            {
                return reelOffset;
            }

            set
            {
                // An assignment is a reseating, so the next frame's walk is not counted against it.
                reelOffset = trackHalf <= 0f ? 0f : Wrapped(value);
                track.style.left = -reelOffset;
                // Clearing steppedAt makes the next AdvanceReel only record its time, so the gap
                // before this assignment is never added on top of it.
                steppedAt = 0L;
            }
        }

        /// <summary>The category shown now: one active row, one live view, one visible grid.</summary>
        public void Choose(StoreCategory category)
        {
            Showing = category;

            // Only the title changes; the count label keeps the not-for-sale sentence.
            headerTitle.Put(Rails[category].Label);

            foreach (KeyValuePair<StoreCategory, VisualElement> row in rows)
            {
                row.Value.EnableInClassList("nav-row--on", row.Key == category);
            }

            VisualElement live = views[category];
            // Each view is toggled once through Distinct; looping over views would hit the shared
            // grid host five times and leave it in whichever state its last entry chose.
            foreach (VisualElement view in Distinct())
            {
                view.style.display = view == live ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // Every grid sits in the one host, so only the chosen category's grid is displayed and
            // the rest take no room.
            foreach (KeyValuePair<StoreCategory, VisualElement> grid in grids)
            {
                grid.Value.style.display = grid.Key == category ? DisplayStyle.Flex : DisplayStyle.None;
            }

            // A newly shown grid is laid out afresh even at the width the last one had.
            laidOutAt = -1f;
            LayOutTheGrid();

            VisualElement chosen;
            if (railScroll != null && rows.TryGetValue(category, out chosen))
            {
                // The chosen row is scrolled into view once the rail has a layout to scroll by.
                revealing = chosen;
                // The reveal is retried every frame until RevealChosen clears revealing, which it
                // does only once both the row and the rail's viewport have a real height.
                railScroll.schedule.Execute(RevealChosen).Every(0).Until(() => revealing == null);
            }
        }

        private void RevealChosen()
        {
            // Before the first layout pass heights are NaN, and ScrollTo against a zero-height
            // viewport would scroll to nothing useful, so both are waited out.
            if (revealing == null || float.IsNaN(revealing.layout.height) ||
                float.IsNaN(railScroll.contentViewport.layout.height) || railScroll.contentViewport.layout.height <= 0f)
            {
                return;
            }

            railScroll.ScrollTo(revealing);
            revealing = null;
        }

        /// <summary>SEE ALL under cosmetics, which opens the sleeves.</summary>
        public void SeeAll()
        {
            Choose(StoreCategory.Sleeves);
        }

        /// <summary>One step of the reel, by the time since the last.</summary>
        public void AdvanceReel()
        {
            // The time is recorded on every tick, even while the reel is hidden or still, so
            // returning to Featured moves the reel by one frame rather than by the whole time
            // away.
            long ticks = System.DateTime.UtcNow.Ticks;
            long previous = steppedAt;
            steppedAt = ticks;

            if (Showing != StoreCategory.Featured || trackHalf <= 0f || settings.ReduceMotion)
            {
                return;
            }

            // A zero previous time is the first tick or the one right after a reseat, and it only
            // sets the clock.
            if (previous == 0)
            {
                return;
            }

            // At 18 px a second, a 16 ms gap moves the reel about 0.29 px.
            float seconds = (float)((ticks - previous) / (double)TimeSpan.TicksPerSecond);
            Reel = reelOffset + ReelSpeed * seconds;
        }

        /// <summary>
        /// Keeps an offset within one pass of the track, on [0, trackHalf): with a half of 3366, an
        /// offset of 3400 becomes 34 and -10 becomes 3356.
        /// </summary>
        private float Wrapped(float offset)
        {
            float wrapped = offset % trackHalf;
            // C#'s remainder keeps the dividend's sign, so a negative remainder is lifted back
            // into range.
            return wrapped < 0f ? wrapped + trackHalf : wrapped;
        }

        private IEnumerable<VisualElement> Distinct()
        {
            // One entry per distinct view, in place of the five aliases the grid host has in
            // views.
            yield return views[StoreCategory.Featured];
            yield return gridHost;
            yield return views[StoreCategory.Pass];
            yield return views[StoreCategory.TopUp];
        }

        /// <summary>
        /// Reuses the shell's shared menu bar and swaps its right side for a runestone balance.
        /// The shared bar never hides anything by default; this screen alone removes the elements
        /// that belong to the other screens.
        /// </summary>
        private void Bar(VisualElement root)
        {
            // Elements missing from this screen's bar are skipped rather than treated as an error.
            foreach (string removed in new[] { "divider", "subject", "status" })
            {
                VisualElement element = root.Q(removed);
                if (element != null)
                {
                    element.style.display = DisplayStyle.None;
                }
            }

            Balance = new Label { name = "balance" };
            Balance.AddToClassList("t-display");
            Balance.AddToClassList("t-caption");
            Balance.AddToClassList("t-gold");
            Required<VisualElement>(root, "actions").Add(Balance);
            // The balance has a value from the first frame, before any Filling step has run.
            Refresh();
        }

        private void Nav(VisualElement root)
        {
            foreach (KeyValuePair<StoreCategory, Rail> entry in Rails)
            {
                StoreCategory category = entry.Key;
                VisualElement row = Required<VisualElement>(root, entry.Value.Element);
                row.Q<Label>("label").Put(entry.Value.Label);
                // A category with no offers of its own draws no count.
                var catalogue = StoreCatalogue.Of(category);
                // The count is set as plain digits rather than through Put, so it is not
                // re-translated on a language change.
                row.Q<Label>("count").text = catalogue.Count == 0
                    ? string.Empty
                    : catalogue.Count.ToString(CultureInfo.InvariantCulture);

                TouchTargets.Pressable(row);
                // The category is copied into a loop-local variable, so each row's click chooses
                // its own category.
                row.RegisterCallback<ClickEvent>(_ => Choose(category));
                rows[category] = row;
            }

            // The top-up button is registered with the placeholders, which own what happens when
            // it is pressed; nothing here opens a purchase.
            placeholders.Register(MenuScreen.Store, "topup", Required<Button>(root, "topup"));
        }

        private void Spotlight(VisualElement root)
        {
            VisualElement spotlight = Required<VisualElement>(root, "spotlight");
            Texture2D art = Resources.Load<Texture2D>(SpotlightResource);
            // Missing art is logged and the spotlight keeps its blurb and buttons rather than
            // failing the screen.
            if (art == null)
            {
                Debug.LogError($"the Store's spotlight art is not at Resources/{SpotlightResource}");
            }
            else
            {
                // Covering the plate rather than fitting it.
                spotlight.style.backgroundImage = new StyleBackground(art);
                spotlight.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
            }

            Required<Label>(spotlight, "blurb").Put(SpotlightBlurb);
            placeholders.Register(MenuScreen.Store, "copy", Required<VisualElement>(spotlight, "copy"));
            placeholders.Register(MenuScreen.Store, "buy-pack", Required<Button>(spotlight, "buy-pack"));
            placeholders.Register(MenuScreen.Store, "buy-box", Required<Button>(spotlight, "buy-box"));
        }

        private void Promos(VisualElement root)
        {
            VisualElement limited = Required<VisualElement>(root, "limited");
            Share(limited);
            VisualElement limitedWords = Words(limited);
            limitedWords.Add(Caption("limited-kind", "LIMITED BUNDLE", new Color32(232, 119, 106, 255)));
            limitedWords.Add(Display("limited-name", "PHOENIX ASCENDANT", Gutter));
            limitedWords.Add(Caption("limited-left", "2D 14H 25M 57S LEFT", new Color32(140, 127, 114, 255)));
            Button buyLimited = Price("limited-buy", () => StoreCatalogue.PriceLine(1800));
            limited.Add(buyLimited);
            placeholders.Register(MenuScreen.Store, "limited", limited);
            placeholders.Register(MenuScreen.Store, "limited-buy", buyLimited);

            VisualElement pass = Required<VisualElement>(root, "pass-promo");
            Share(pass);
            VisualElement passWords = Words(pass);
            passWords.Add(Caption("pass-kind", "SEASON 4 PASS", new Color32(255, 209, 102, 255)));
            passWords.Add(Display("pass-name", "FORTY TIERS, 14 PACKS", Gutter));
            passWords.Add(Body("pass-note", "Earned progress credited on unlock."));
            Button buyPass = Price("pass-buy", () => StoreCatalogue.PriceLine(950));
            pass.Add(buyPass);
            placeholders.Register(MenuScreen.Store, "pass-promo", pass);
            placeholders.Register(MenuScreen.Store, "pass-buy", buyPass);
        }

        /// <summary>
        /// Every printing in the catalogue, twice over so the reel wraps without a seam, each face
        /// at the reel's own size; a checkpoint is yielded every few faces.
        /// </summary>
        private IEnumerable Reeling(VisualElement root, CardCatalogue catalogue)
        {
            Label count = root.Q<Label>("set-count");
            if (count != null)
            {
                int printed = catalogue.Printings.Count;
                count.Put(() => MenuWords.Counted(printed, "{0} CARD", "{0} CARDS"));
            }

            // The slot is fixed to the card's aspect rather than stretched over it.
            float faceHeight = MenuCardFace.Height(ReelFace);
            // Two passes of the same printings make the track twice one pass long, so wrapping the
            // offset at one pass lands on an identical face and hides the seam.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int at = 0; at < catalogue.Printings.Count; at++)
                {
                    VisualElement slot = new VisualElement { name = $"reel-{pass}-{at}" };
                    slot.AddToClassList("card-slot");
                    MenuCardFace.Size(slot, ReelFace);
                    slot.style.marginRight = Gutter;
                    VisualElement portrait = new VisualElement { name = "art" };
                    portrait.AddToClassList("card-slot__art");
                    slot.Add(portrait);
                    track.Add(slot);

                    MenuCardFace face = new MenuCardFace(slot, CardFaceMode.Tile, catalogue.Keywords);
                    face.Show(catalogue.Printings[at], Finish.NonFoil);
                    reel.Add(face);
                    // A checkpoint follows the first face and every fourth after it; 68 faces give
                    // 1 + 17 = 18 yields.
                    if (reel.Count == 1 || reel.Count % FacesAStep == 0)
                    {
                        yield return "reel";
                    }
                }
            }

            // Half the track: one pass of faces and their gutters.
            trackHalf = catalogue.Printings.Count * (ReelFace + Gutter);
            track.style.height = faceHeight;
            // Seating the reel at zero also clears the step clock, so the first tick after filling
            // does not count the time spent building.
            Reel = 0f;
        }

        private static void Share(VisualElement promo)
        {
            // Both promos share the row; basis zero makes their widths equal regardless of their text.
            promo.style.flexGrow = 1;
            promo.style.flexBasis = 0;
            promo.style.overflow = Overflow.Hidden;
        }

        private static VisualElement Words(VisualElement promo)
        {
            VisualElement words = new VisualElement { name = $"{promo.name}-words" };
            words.style.flexDirection = FlexDirection.Column;
            words.style.flexGrow = 1;
            words.style.flexShrink = 1;
            words.style.minWidth = 0;
            promo.Add(words);
            return words;
        }

        private void ValuePanels(VisualElement root)
        {
            VisualElement panels = Required<VisualElement>(root, "value-panels");
            Value(panels, "value-box", "BEST VALUE", "BOOSTER BOX", "36 packs · saves 1,600", 2000,
                "Menus/pack/pack1", card: false);
            Value(panels, "value-starter", "READY TO QUEUE", "PHOENIX REBORN DECK", "Legal out of the box", 500,
                "CardBack", card: true);
            Playmat colosseum = DeckDressing.PlaymatOf(ColosseumKey);
            Value(panels, "value-playmat", "NEW PLAYMAT", colosseum.Name, "Playmat · 60 × 35 cm", 750,
                colosseum.Resource, card: false);
        }

        private void Value(VisualElement into, string name, string kind, string title, string sub, int price, string resource, bool card)
        {
            VisualElement panel = new VisualElement { name = name };
            panel.AddToClassList("panel");
            panel.AddToClassList("panel--cut");
            panel.style.flexGrow = 1;
            panel.style.flexBasis = 0;
            panel.style.flexDirection = FlexDirection.Row;
            panel.style.alignItems = Align.Center;
            panel.style.paddingLeft = Gutter;
            panel.style.paddingRight = Gutter;
            panel.style.paddingTop = 10f;
            panel.style.paddingBottom = 10f;
            panel.style.overflow = Overflow.Hidden;
            // On a touchscreen the container is turned to a column, overriding flex basis zero so
            // each panel sizes to its content.
            if (touch)
            {
                // Stacked on a touchscreen, each panel at least its own height.
                into.style.flexDirection = FlexDirection.Column;
                panel.style.flexGrow = 0;
                panel.style.flexBasis = StyleKeyword.Auto;
                panel.style.minHeight = ValuePanelHeight;
                panel.style.marginBottom = Gutter;
            }
            else
            {
                panel.style.height = ValuePanelHeight;
                // Flex gaps were removed earlier for compatibility, so the two spaces live on the cards.
                panel.style.marginRight = into.childCount == 0 || into.childCount == 1 ? Gutter : 0f;
            }

            VisualElement wash = new VisualElement();
            wash.AddToClassList("plate");
            wash.AddToClassList("plate--panel");
            panel.Add(wash);
            VisualElement keyline = new VisualElement();
            keyline.AddToClassList("plate");
            keyline.AddToClassList("plate--keyline");
            panel.Add(keyline);

            VisualElement art = new VisualElement { name = $"{name}-art" };
            if (card)
            {
                art.AddToClassList("card-slot");
                // A card panel's art is sized by the card face helper at 45 px wide; other art is
                // a fixed 54 × 62 box that never shrinks.
                MenuCardFace.Size(art, 45f);
            }
            else
            {
                art.style.width = 54f;
                art.style.height = 62f;
                art.style.flexShrink = 0;
            }

            art.style.overflow = Overflow.Hidden;
            Paint(art, resource, null, card);
            panel.Add(art);

            VisualElement words = new VisualElement();
            words.style.flexDirection = FlexDirection.Column;
            words.style.flexGrow = 1;
            words.style.marginLeft = 12f;
            words.Add(Caption($"{name}-kind", kind, new Color32(255, 209, 102, 255)));
            words.Add(Display($"{name}-name", title, 13f));
            words.Add(Body($"{name}-sub", sub));
            panel.Add(words);

            Button buy = Price($"{name}-buy", () => StoreCatalogue.PriceLine(price));
            panel.Add(buy);

            into.Add(panel);
            placeholders.Register(MenuScreen.Store, name, panel);
            placeholders.Register(MenuScreen.Store, $"{name}-buy", buy);
        }

        private void Cosmetics(VisualElement root)
        {
            VisualElement row = Required<VisualElement>(root, "cosmetics-row");
            foreach (Sleeve sleeve in DeckDressing.Sleeves)
            {
                // A sleeve's width is five sevenths of its height: 108 × 5 / 7 ≈ 77.1 px.
                row.Add(Cosmetic($"cosmetic-{sleeve.Key}", CosmeticHeight * 5f / 7f, CosmeticHeight, "CardBack", sleeve.MaterialClass, card: true));
            }

            foreach (Playmat playmat in DeckDressing.Playmats)
            {
                // The default playmat is not offered, so it gets no cosmetic.
                if (playmat.Key == "default")
                {
                    continue;
                }

                // A playmat keeps its 60 × 35 shape: 108 × 60 / 35 ≈ 185.1 px wide.
                row.Add(Cosmetic($"cosmetic-{playmat.Key}", CosmeticHeight * 60f / 35f, CosmeticHeight, playmat.Resource, null, card: false));
            }

            row.Add(Cosmetic("cosmetic-marshal", CosmeticHeight, CosmeticHeight, "Menus/avatars/p1-avatar", "mat-avatar-gilded", card: false));
            row.Add(Cosmetic("cosmetic-envoy", CosmeticHeight, CosmeticHeight, "Menus/avatars/p2-avatar", "mat-avatar-ashen", card: false));

            Required<Button>(root, "see-all").clicked += SeeAll;
        }

        private static VisualElement Cosmetic(string name, float width, float height, string resource, string materialClass, bool card)
        {
            VisualElement cosmetic = new VisualElement
            {
                name = name,
                style =
                {
                    width = width,
                    height = height,
                    flexShrink = 0,
                    marginRight = 10f,
                    overflow = Overflow.Hidden,
                },
            };
            // Corner radii are percentages of the element's size, so a card's 5% and a mat's 2%
            // scale with the cosmetic.
            Round(cosmetic, card ? MenuCardFace.CornerPercent : 2f);

            VisualElement art = new VisualElement { name = "art" };
            art.style.width = Length.Percent(100);
            art.style.height = Length.Percent(100);
            Paint(art, resource, materialClass, card);
            cosmetic.Add(art);

            return cosmetic;
        }

        private void Pass(VisualElement view)
        {
            // One bordered panel, centred, whose words say plainly that no pass stands behind it.
            VisualElement panel = new VisualElement { name = "pass-panel" };
            panel.AddToClassList("panel");
            panel.AddToClassList("panel--cut");
            panel.style.flexGrow = 1;
            panel.style.height = PassPanelHeight;
            panel.style.flexDirection = FlexDirection.Column;
            panel.style.justifyContent = Justify.Center;
            panel.style.paddingLeft = 40f;
            panel.style.paddingRight = 40f;
            panel.style.alignSelf = Align.Center;

            VisualElement plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList("plate--pass");
            panel.Add(plate);

            VisualElement words = new VisualElement { name = "pass-words" };
            words.style.flexDirection = FlexDirection.Column;
            words.style.maxWidth = PassCopyWidth;
            words.Add(Caption("pass-season", "SEASON 4", new Color32(255, 209, 102, 255)));
            words.Add(Display("pass-title", "FORTY TIERS, 14 PACKS", 30f));
            words.Add(Body("pass-body", "Forty tiers of rewards, fourteen packs among them, and progress you have already earned credited the moment it unlocks. There is no battle pass behind this screen yet: no season, no tier and no progress is kept anywhere in this project."));

            Button buyPass = Price("pass-buy-full", () => StoreCatalogue.PriceLine(950));
            buyPass.style.marginTop = 18f;
            buyPass.style.alignSelf = Align.FlexStart;
            words.Add(buyPass);

            panel.Add(words);

            view.Add(panel);
            placeholders.Register(MenuScreen.Store, "pass-panel", panel);
            placeholders.Register(MenuScreen.Store, "pass-buy-full", buyPass);
        }

        private void TopUp(VisualElement view)
        {
            // Rows follow the catalogue's order; each offer's words and price are read through
            // closures, so they repaint on a language change.
            foreach (StoreOffer offer in StoreCatalogue.Of(StoreCategory.TopUp))
            {
                VisualElement row = new VisualElement { name = offer.Key };
                row.AddToClassList("row-wash");
                row.style.flexDirection = FlexDirection.Row;
                row.style.alignItems = Align.Center;
                row.style.marginBottom = 10f;

                VisualElement words = new VisualElement();
                words.style.flexDirection = FlexDirection.Column;
                words.style.flexGrow = 1;
                words.Add(Display($"{offer.Key}-name", () => offer.ShownName, 20f));
                words.Add(Body($"{offer.Key}-sub", () => offer.ShownSub));
                row.Add(words);

                // Only offers with a tag get the orange badge; the rest have no element there at
                // all.
                if (offer.Tag != null)
                {
                    Label tag = Caption($"{offer.Key}-tag", () => offer.ShownTag, new Color32(42, 8, 6, 255));
                    tag.style.backgroundColor = new StyleColor(new Color32(255, 140, 0, 235));
                    tag.style.paddingLeft = 7f;
                    tag.style.paddingRight = 7f;
                    tag.style.paddingTop = 3f;
                    tag.style.paddingBottom = 3f;
                    tag.style.marginRight = 12f;
                    Round(tag, BadgeCorner);
                    row.Add(tag);
                }

                Button buy = Price($"{offer.Key}-buy", () => offer.ShownPrice);
                row.Add(buy);

                view.Add(row);
                placeholders.Register(MenuScreen.Store, offer.Key, row);
                placeholders.Register(MenuScreen.Store, $"{offer.Key}-buy", buy);
            }
        }

        private void Grids()
        {
            foreach (StoreCategory category in Gridded)
            {
                grids[category] = Grid(category);
                gridHost.Add(grids[category]);
            }
        }

        /// <remarks>
        /// A row and wraps; the mockup's grid is <c>grid-template-columns: repeat(5, minmax(0,1fr))</c>,
        /// which this project's engine has no way to say, so the layout makes the width instead and
        /// <see cref="LayOutTheGrid"/> sizes each tile to it.
        /// </remarks>
        private VisualElement Grid(StoreCategory category)
        {
            // The grid's name is the lower-cased category, so Packs becomes grid-packs.
            VisualElement grid = new VisualElement { name = $"grid-{category.ToString().ToLowerInvariant()}" };
            grid.style.width = Length.Percent(100);
            grid.style.flexShrink = 0;
            grid.style.flexDirection = FlexDirection.Row;
            // Wraps, and the rows start at the top and stay there: without AlignContent the rows
            // share their parent's height.
            grid.style.flexWrap = Wrap.Wrap;
            grid.style.alignContent = Align.FlexStart;
            // Every grid starts hidden; Choose shows the chosen one.
            grid.style.display = DisplayStyle.None;

            foreach (StoreOffer offer in StoreCatalogue.Of(category))
            {
                TemplateContainer element = tileAsset.Instantiate();
                // The instance is translated straight after creation, so its fixed template text
                // follows the current language.
                MenuWords.Translate(element);
                element.name = offer.Key;
                // The tile is the template's store-tile, or the instance itself where the template has none.
                VisualElement tile = element.Q("store-tile") ?? element;
                Paint(Required<VisualElement>(tile, "art"), offer.Resource, offer.MaterialClass,
                    offer.Shape == StoreArt.Card);
                // The name and the description answer a language change rather than being fixed
                // where this build happens to start.
                Required<Label>(tile, "name").Put(() => offer.ShownName);
                Required<Label>(tile, "sub").Put(() => offer.ShownSub);
                Required<Label>(tile, "owned").style.display = offer.Owned ? DisplayStyle.Flex : DisplayStyle.None;
                Label tag = Required<Label>(tile, "tag");
                tag.style.display = offer.Tag == null ? DisplayStyle.None : DisplayStyle.Flex;
                if (offer.Tag != null)
                {
                    tag.Put(() => offer.ShownTag);
                }

                Button buy = Required<Button>(tile, "buy");
                // A template button without a label of that class keeps its own text rather than
                // showing a price.
                Label buyLabel = buy.Q<Label>(null, "btn__label");
                if (buyLabel != null)
                {
                    buyLabel.Put(() => offer.ShownPrice);
                }

                element.style.flexShrink = 0;
                grid.Add(element);
                // Tiles are keyed by offer key; an offer key repeated across categories keeps only
                // the last tile here.
                tiles[offer.Key] = element;
                placeholders.Register(MenuScreen.Store, offer.Key, element);
                placeholders.Register(MenuScreen.Store, $"{offer.Key}-buy", buy);
            }

            return grid;
        }

        /// <remarks>
        /// The shown grid's tiles sized to the host's width: every tile's width is the host's width
        /// less the row's gutters over its columns, fewer columns on a touchscreen, and the art keeps
        /// its own shape's aspect, shrunk where it would push the tile's words out of view.
        /// </remarks>
        private void LayOutTheGrid()
        {
            // Featured, Pass and Top Up have zero columns and no grid, so nothing is laid out for
            // them.
            int columns = Rails[Showing].Columns;
            VisualElement grid;
            if (columns <= 0 || !grids.TryGetValue(Showing, out grid))
            {
                return;
            }

            float width = gridHost.resolvedStyle.width;
            // A width within half a pixel of the last one laid out is skipped, so the geometry
            // changes this layout itself causes do not loop.
            if (width <= 0f || Mathf.Abs(width - laidOutAt) < 0.5f)
            {
                return;
            }

            laidOutAt = width;
            if (touch)
            {
                // 174 px is a 160 px touch tile plus its 14 px gutter, and the extra gutter counts
                // the row's last tile, which has none: at 700 px, (700 + 14) / 174 = 4.1 gives 4
                // columns, never more than the rail's count and never fewer than one.
                columns = Mathf.Clamp(Mathf.FloorToInt((width + Gutter) / (TouchTileWidth + Gutter)), 1, columns);
            }

            // Four columns at 700 px give floor((700 − 3 × 14) / 4) = 164 px a tile; the floor
            // keeps the row at 698 px, never over the width.
            float wide = Mathf.Floor((width - (columns - 1) * Gutter) / columns);
            // The tile's padding of 13px a side.
            float artWide = wide - 2f * TilePadding;
            float fit = touch ? TallestArt() : float.PositiveInfinity;

            IReadOnlyList<StoreOffer> offers = StoreCatalogue.Of(Showing);
            // The loop stops at the shorter of tiles and offers, so the tile at position i is
            // always paired with the offer at i.
            for (int i = 0; i < grid.childCount && i < offers.Count; i++)
            {
                VisualElement element = grid[i];
                element.style.width = wide;
                // The last tile in each row has no right margin, so the row's widths and gutters
                // sum within the host.
                element.style.marginRight = i % columns == columns - 1 ? 0f : Gutter;
                element.style.marginBottom = Gutter;
                VisualElement art = element.Q("art");
                if (art != null)
                {
                    float high = ArtHeight(offers[i].Shape, artWide);
                    // Art too tall for the space is shrunk in both directions by the same ratio,
                    // keeping its aspect, and centred in the tile.
                    if (high > fit)
                    {
                        art.style.width = Mathf.Round(artWide * fit / high);
                        art.style.alignSelf = Align.Center;
                        high = fit;
                    }

                    art.style.height = high;
                }
            }
        }

        /// <summary>The tallest a tile's art may be and still leave its words in view.</summary>
        /// <returns>
        /// The shelf's visible height less what lies above the grid and the tile's words, never
        /// below a floor; unbounded where the shelf has not been laid out.
        /// </returns>
        private float TallestArt()
        {
            ScrollView shelf = gridHost.GetFirstAncestorOfType<ScrollView>();
            // With no scroll view around the grid, or before it is laid out, the height is NaN and
            // the art is left unbounded.
            float viewed = shelf == null ? float.NaN : shelf.contentViewport.resolvedStyle.height;
            if (float.IsNaN(viewed) || viewed <= 0f)
            {
                return float.PositiveInfinity;
            }

            float above = gridHost.layout.y + gridHost.resolvedStyle.paddingTop;
            // With 600 px visible and 80 px above the grid, art may be 600 − 80 − 220 = 300 px; it
            // never goes below 96 px however little room there is.
            return Mathf.Max(TouchArtFloor, viewed - above - TouchTileWords);
        }

        /// <summary>A tile's art at the height its own shape draws, from its material's own aspect.</summary>
        private static float ArtHeight(StoreArt shape, float wide)
        {
            // At 120 px wide a box is 120 / 0.6113744 ≈ 196 px tall, a mat 120 / 1.7142857 = 70 px
            // and a portrait 120 px.
            switch (shape)
            {
                // A card's art is its whole face, so it lays out at a physical card's aspect.
                case StoreArt.Card: return Mathf.Round(MenuCardFace.Height(wide));
                case StoreArt.Portrait: return Mathf.Round(wide);
                case StoreArt.Box: return Mathf.Round(wide / BoxAspect);
                case StoreArt.Mat: return Mathf.Round(wide / MatAspect);
                // An unknown shape yields zero, which leaves that tile's art with no height.
                default: return 0f;
            }
        }

        private static void Paint(VisualElement element, string resource, string materialClass, bool card)
        {
            // The material class is added even when the texture is missing, so a styled material
            // still shows on an empty plate.
            if (materialClass != null)
            {
                element.AddToClassList(materialClass);
            }

            Texture2D art = resource == null ? null : Resources.Load<Texture2D>(resource);
            if (art == null)
            {
                // A missing or absent resource gets a faint plate and border instead of an image,
                // so the tile keeps its shape.
                Empty(element);
                return;
            }

            element.style.backgroundImage = new StyleBackground(art);
            // A card is stretched over its whole slot; everything else covers it.
            element.style.backgroundSize = card
                ? new StyleBackgroundSize(new BackgroundSize(Length.Percent(100), Length.Percent(100)))
                : new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Cover));
        }

        private static void Empty(VisualElement element)
        {
            // Alpha 13 and 20 of 255 keep the empty plate and its edge barely visible.
            element.style.backgroundColor = new StyleColor(new Color32(255, 232, 200, 13));
            StyleColor edge = new StyleColor(new Color32(255, 232, 200, 20));
            element.style.borderTopWidth = 1f;
            element.style.borderBottomWidth = 1f;
            element.style.borderLeftWidth = 1f;
            element.style.borderRightWidth = 1f;
            element.style.borderTopColor = edge;
            element.style.borderBottomColor = edge;
            element.style.borderLeftColor = edge;
            element.style.borderRightColor = edge;
        }

        private static void Round(VisualElement element, float percent)
        {
            StyleLength all = new StyleLength(Length.Percent(percent));
            element.style.borderTopLeftRadius = all;
            element.style.borderTopRightRadius = all;
            element.style.borderBottomLeftRadius = all;
            element.style.borderBottomRightRadius = all;
        }

        /// <summary>The grid's tile template, taken out of the host so it never shows itself.</summary>
        private static VisualTreeAsset TileTemplate(VisualElement host)
        {
            TemplateContainer holder = host.Q<TemplateContainer>("tile-template");
            if (holder == null || holder.templateSource == null)
            {
                throw new InvalidOperationException("screens/Store.uxml has no StoreTile instance named tile-template for the grid to make its tiles from");
            }

            VisualTreeAsset template = holder.templateSource;
            // The template instance is removed from the host, so it never shows as a tile or
            // counts among the host's children.
            holder.RemoveFromHierarchy();
            return template;
        }

        private Button Price(string name, Func<string> words)
        {
            Button button = new Button { name = name };
            button.AddToClassList("btn");
            button.AddToClassList("btn--primary");
            button.style.height = 32f;
            button.style.paddingLeft = Gutter;
            button.style.paddingRight = Gutter;

            // The shared primary plate behind the word.
            VisualElement plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList("plate--primary");
            button.Add(plate);

            Label label = new Label();
            label.Put(words);
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            label.style.fontSize = 11f;
            button.Add(label);
            return button;
        }

        private static Label Caption(string name, string english, Color32 ink)
        {
            return Caption(name, () => MenuWords.Say(english), ink);
        }

        private static Label Caption(string name, Func<string> words, Color32 ink)
        {
            Label label = Tight(new Label { name = name });
            label.Put(words);
            label.AddToClassList("t-display");
            label.AddToClassList("t-caption");
            label.style.color = new StyleColor(ink);
            return label;
        }

        /// <summary>
        /// A display line, wrapping rather than running under whatever sits beside it, and tight
        /// against its own box so a row's bottom edge is the box's bottom edge.
        /// </summary>
        private static Label Display(string name, string english, float size)
        {
            return Display(name, () => MenuWords.Say(english), size);
        }

        private static Label Display(string name, Func<string> words, float size)
        {
            Label label = Tight(new Label { name = name });
            label.Put(words);
            label.AddToClassList("t-display");
            label.style.fontSize = size;
            label.style.color = new StyleColor(Color.white);
            label.style.marginTop = 4f;
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        private static Label Body(string name, string english)
        {
            return Body(name, () => MenuWords.Say(english));
        }

        private static Label Body(string name, Func<string> words)
        {
            Label label = Tight(new Label { name = name });
            label.Put(words);
            label.AddToClassList("t-body");
            label.style.fontSize = 11.5f;
            label.style.marginTop = 4f;
            label.style.whiteSpace = WhiteSpace.Normal;
            return label;
        }

        /// <summary>A label with no padding or margin, so it fills its box rather than adding to it.</summary>
        private static Label Tight(Label label)
        {
            label.style.paddingTop = 0f;
            label.style.paddingBottom = 0f;
            label.style.paddingLeft = 0f;
            label.style.paddingRight = 0f;
            label.style.marginTop = 0f;
            label.style.marginBottom = 0f;
            label.style.marginLeft = 0f;
            label.style.marginRight = 0f;
            return label;
        }

        private static T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            T element = root.Q<T>(name);
            if (element == null)
            {
                // A missing element fails at construction naming its type and name, rather than
                // surfacing later as a null reference.
                throw new InvalidOperationException($"screens/Store.uxml has no {typeof(T).Name} named {name}");
            }

            return element;
        }

        /// <summary>One category's row in the nav rail: its element, its label and its grid's columns.</summary>
        private sealed class Rail
        {
            internal string Element;

            internal string Label;

            internal int Columns;
        }
    }
}
