/*
 * Builds and drives the main dashboard menu on a UI Toolkit tree: key art, an ember layer, logo, a
 * player badge with an avatar picker, an announcement card that trades places with a per-row
 * detail panel on hover, the navigation rows with live population counts, legal links and a build
 * line. The constructor wires each part once and keeps the elements in properties and
 * dictionaries. After that, callers push state in through Show/Clear, Announce, Count and Teaches.
 * The screen never navigates, signs out, opens documents or quits by itself: it picks which
 * injected callback to call, using the static Rows table, or LiveTutorial while a tutorial starter
 * is set. The avatar picker reads the player and inventory from the shared MenuSession and writes
 * the choice back through it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Keeps no reference to the root after construction; every element it later touches is cached
    /// during the constructor.
    /// </summary>
    public sealed class DashboardScreen
    {
        /// <summary>
        /// Loaded as a Texture2D; if it is missing, Art logs an error and leaves the art element
        /// without a background.
        /// </summary>
        public const string KeyArtResource = "Menus/splash/phoenix";

        /// <summary>
        /// Loaded as a VectorImage and wrapped with Background.FromVectorImage.
        /// </summary>
        public const string LogoResource = "Menus/images/Simple Logo Alt";

        /// <summary>
        /// Used as both the meta and the detail body of rows that have neither a destination nor a
        /// quit flag.
        /// </summary>
        public const string ComingSoon = "COMING SOON";

        /// <summary>
        /// Put into the player label by Clear for the signed-out state.
        /// </summary>
        public const string NotSignedIn = "NOT SIGNED IN";
        /// <summary>
        /// Read only through LiveTutorial, so it appears only while a tutorial starter is set.
        /// </summary>
        public const string LearnToPlay = "LEARN TO PLAY";
        public const string TutorialDetail = "A guided duel that shows you how to play, one move at a time.";

        public const string CollectionDetail = "Every card you own, in a binder for each set.";

        public const string SignOutGlyph = "×";

        /// <summary>
        /// Queried from the root by AvatarPicker; the picker must be in the UXML, or later calls
        /// fail.
        /// </summary>
        public const string AvatarPickerName = "avatar-picker";

        /// <summary>
        /// This class is the picker's only open/closed state; Picking reads it, and OpenAvatars and
        /// CloseAvatars toggle it.
        /// </summary>
        public const string AvatarPickerOpenClass = "avatar-picker--open";
        public const string AvatarTileClass = "avatar-tile";

        /// <summary>
        /// Marks the tile whose key equals the player's current avatar when OpenAvatars builds the
        /// grid.
        /// </summary>
        public const string AvatarWornClass = "avatar-tile--worn";

        /// <summary>
        /// The face child ignores picking, so clicks on it reach the tile's own ClickEvent handler.
        /// </summary>
        public const string AvatarFaceClass = "avatar-tile__face";

        public const string PickableRingClass = "rank-ring--pickable";

        /// <summary>
        /// Static nav table: Element is the UXML name that Nav looks up, Goes is the screen Choose
        /// navigates to, and Quits marks the quit row. Nav walks every entry, so each key needs a
        /// matching element or the constructor throws. Entries with no Goes and no Quits (Tutorial,
        /// Store) are registered as placeholders.
        /// </summary>
        private static readonly Dictionary<DashboardNav, Row> Rows = new Dictionary<DashboardNav, Row>
        {
            [DashboardNav.Play] = new Row { Element = "nav-play", Label = "PLAY", Meta = "FIND A DUEL", DetailTitle = "PLAY", DetailBody = "Queue for a duel on the game server and take the seat it gives you.", Goes = MenuScreen.Matchmaking },
            [DashboardNav.Tutorial] = new Row { Element = "nav-tutorial", Label = "TUTORIAL", Meta = ComingSoon, DetailTitle = "TUTORIAL", DetailBody = ComingSoon },
            [DashboardNav.Decks] = new Row { Element = "nav-decks", Label = "DECKS", Meta = "BUILD AND MANAGE", DetailTitle = "DECKS", DetailBody = "Build a deck, dress it, and set your Active Deck.", Goes = MenuScreen.DeckManager },
            [DashboardNav.Collection] = new Row { Element = "nav-collection", Label = "COLLECTION", Meta = "BINDERS BY SET", DetailTitle = "COLLECTION", DetailBody = CollectionDetail, Goes = MenuScreen.Collection },
            [DashboardNav.Store] = new Row { Element = "nav-store", Label = "STORE", Meta = ComingSoon, DetailTitle = "STORE", DetailBody = ComingSoon },
            [DashboardNav.Settings] = new Row { Element = "nav-settings", Label = "SETTINGS", Meta = "DISPLAY, AUDIO, CONTROLS", DetailTitle = "SETTINGS", DetailBody = "Display, audio, gameplay, controls, accessibility, language and privacy.", Goes = MenuScreen.Settings },
            [DashboardNav.Quit] = new Row { Element = "nav-quit", Label = "QUIT", Meta = "CLOSE THE GAME", DetailTitle = "QUIT", DetailBody = "Close Badlands TCG.", Quits = true },
        };

        /// <summary>
        /// Replacement Tutorial entry that RowOf returns while teach is set. It keeps the same
        /// element name, so the same UI row is reused, and it has no Goes, so only the teach branch
        /// of Choose acts on it.
        /// </summary>
        private static readonly Row LiveTutorial = new Row { Element = "nav-tutorial", Label = "TUTORIAL", Meta = LearnToPlay, DetailTitle = "TUTORIAL", DetailBody = TutorialDetail };

        private readonly Func<MenuScreen, bool> navigate;

        private readonly Func<Task> signOut;

        private readonly Func<LegalDocumentName, Task> read;

        private readonly MenuSession session;

        private readonly Action<NewsPost> readNews;

        private readonly Action quit;

        /// <summary>
        /// Fixed at construction: it decides whether the quit row is displayed and whether Choose
        /// calls quit.
        /// </summary>
        private readonly bool quits;

        private readonly PlaceholderRegistry placeholders;

        /// <summary>
        /// Tutorial starter set by Teaches; null means the tutorial row behaves as a coming-soon
        /// placeholder.
        /// </summary>
        private Action teach;
        /// <summary>
        /// Rebuilt on every OpenAvatars, keyed by avatar key; if keys repeat, the last tile wins.
        /// </summary>
        private readonly Dictionary<string, VisualElement> avatarTiles = new Dictionary<string, VisualElement>();
        /// <summary>
        /// Nav row elements filled by Nav, one per Rows key.
        /// </summary>
        private readonly Dictionary<DashboardNav, VisualElement> instances = new Dictionary<DashboardNav, VisualElement>();
        /// <summary>
        /// Meta label of each nav row; Hover shows the meta of the hovered row only.
        /// </summary>
        private readonly Dictionary<DashboardNav, Label> metas = new Dictionary<DashboardNav, Label>();

        public const string MetaShownClass = "nav-row__meta--shown";

        public const int SummaryLines = 3;

        public const string Ellipsis = "…";

        public const string NoAnnouncements = "No announcements right now.";
        public const string BuildPrefix = "PRE-ALPHA build ";
        public const string OnlineWord = "ONLINE";
        public const string InQueueWord = "IN QUEUE";
        public const string RecordShape = "{0}W {1}L {2}D";

        /// <summary>
        /// Throws ArgumentNullException for a null root, registry or callback before touching any
        /// UI. The order of the build steps matters: quits is set before Nav reads it, and
        /// AvatarPicker runs before Identity because Identity ends in Clear, which needs Picker.
        /// ClearHover runs last because it needs Announcement, ModeDetail and metas.
        /// </summary>
        public DashboardScreen(VisualElement root, PlaceholderRegistry placeholders, Func<MenuScreen, bool> navigate, Func<Task> signOut, Func<LegalDocumentName, Task> read, MenuSession session, Action<NewsPost> readNews, bool quits, Action quit, string versionName, string versionCode)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));

            this.placeholders = placeholders ?? throw new ArgumentNullException(nameof(placeholders));
            this.navigate = navigate ?? throw new ArgumentNullException(nameof(navigate));
            this.signOut = signOut ?? throw new ArgumentNullException(nameof(signOut));
            this.read = read ?? throw new ArgumentNullException(nameof(read));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.readNews = readNews ?? throw new ArgumentNullException(nameof(readNews));
            this.quit = quit ?? throw new ArgumentNullException(nameof(quit));
            this.quits = quits;

            Art(root.Q("art"), Resources.Load<Texture2D>(KeyArtResource), KeyArtResource);
            Ember(root);
            Logo(root.Q("logo"), Resources.Load<VectorImage>(LogoResource), LogoResource);
            AvatarPicker(root);
            Identity(root, placeholders);
            InfoCard(root);
            Nav(root, placeholders);
            Legal(root);
            Build(root, versionName, versionCode);
            ClearHover();
        }

        public EmberField Embers { get; private set; }

        /// <summary>
        /// Null when no nav row is under the pointer.
        /// </summary>
        public DashboardNav? Hovered { get; private set; }
        public VisualElement Announcement { get; private set; }
        public Label Headline { get; private set; }
        public Label Summary { get; private set; }
        /// <summary>
        /// Last post passed to Announce, or null; OpenPost and the geometry callbacks that refit
        /// the text both read it.
        /// </summary>
        public NewsPost Post { get; private set; }
        public VisualElement ModeDetail { get; private set; }
        public Label ModeTitle { get; private set; }
        public Label ModeBody { get; private set; }
        public Label Player { get; private set; }
        public Label TierLine { get; private set; }
        public Label Record { get; private set; }
        public VisualElement Badge { get; private set; }
        public Label BadgeRank { get; private set; }
        public Button SignOut { get; private set; }

        public VisualElement Picker { get; private set; }

        public bool Picking
        {
            get { return Picker.ClassListContains(AvatarPickerOpenClass); }
        }

        public IReadOnlyDictionary<string, VisualElement> AvatarTiles
        {
            get { return avatarTiles; }
        }
        public Button Rulebook { get; private set; }
        public Button Terms { get; private set; }
        public Button Privacy { get; private set; }
        public IReadOnlyDictionary<DashboardNav, VisualElement> NavRows
        {
            get { return instances; }
        }

        /// <summary>
        /// Static, so it ignores LiveTutorial and gives null for Tutorial; an undefined nav value
        /// throws KeyNotFoundException.
        /// </summary>
        public static MenuScreen? Goes(DashboardNav nav)
        {
            return Rows[nav].Goes;
        }

        public static bool Closes(DashboardNav nav)
        {
            return Rows[nav].Quits;
        }

        public bool Quits
        {
            get { return quits; }
        }
        public VisualElement Counts { get; private set; }
        public Label OnlineCount { get; private set; }
        public Label QueueCount { get; private set; }

        /// <summary>
        /// Count(null) sets display to None; any population sets Flex.
        /// </summary>
        public bool CountsShown
        {
            get { return Counts.style.display != DisplayStyle.None; }
        }

        public Label BuildLabel { get; private set; }

        /// <summary>
        /// Examples: ("0.4", " 112 ") gives "PRE-ALPHA build 0.4 (112)"; ("0.4", "  ") gives
        /// "PRE-ALPHA build 0.4"; a null name leaves only the prefix.
        /// </summary>
        public static string BuildLine(string versionName, string versionCode)
        {
            string line = BuildPrefix + (versionName ?? string.Empty);
            if (! string.IsNullOrWhiteSpace(versionCode))
                line += " (" + versionCode.Trim() + ")";
            return line;
        }

        /// <summary>
        /// The invariant "N0" format groups thousands with commas and drops decimals, so 12345
        /// becomes "12,345" in every locale.
        /// </summary>
        public static string Figure(int count)
        {
            return count.ToString("N0", CultureInfo.InvariantCulture);
        }

        /// <summary>Shows the counts (<c>null</c> hides them).</summary>
        public void Count(PopulationView population)
        {
            // Both figures are emptied as well as hidden, so a hidden plate never holds old
            // numbers.
            if (population == null)
            {
                OnlineCount.text = string.Empty;
                QueueCount.text = string.Empty;
                Counts.style.display = DisplayStyle.None;
                return;
            }

            OnlineCount.text = Figure(population.Online);
            QueueCount.text = Figure(population.InQueue);

            Counts.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Shows only the hovered row's meta and fills the detail panel from RowOf, so Tutorial
        /// reflects the live or placeholder text. It then swaps the announcement card out for the
        /// detail panel; ClearHover reverses each step.
        /// </summary>
        public void Hover(DashboardNav nav)
        {
            Hovered = nav;
            foreach (KeyValuePair<DashboardNav, Label> item in metas)
                item.Value.EnableInClassList(MetaShownClass, item.Key == nav);

            Row row = RowOf(nav);
            MenuWords.Put(ModeTitle, row.DetailTitle);
            MenuWords.Put(ModeBody, row.DetailBody);
            Announcement.style.display = DisplayStyle.None;
            ModeDetail.style.display = DisplayStyle.Flex;
        }

        public void ClearHover()
        {
            Hovered = null;
            foreach (KeyValuePair<DashboardNav, Label> item in metas)
                item.Value.RemoveFromClassList(MetaShownClass);
            ModeDetail.style.display = DisplayStyle.None;
            Announcement.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Texts are set in full first and then trimmed by Fit. Fit does nothing until the label is
        /// on a panel with a positive width, so the GeometryChangedEvent callbacks in InfoCard
        /// refit later from Post. A null post hides the headline, shows NoAnnouncements and uses
        /// the larger top margin, 9 instead of 6.
        /// </summary>
        public void Announce(NewsPost post)
        {
            Post = post;
            Summary.style.marginTop = post == null ? 9 : 6;

            if (post == null)
            {
                Headline.text = string.Empty;
                Headline.style.display = DisplayStyle.None;
                MenuWords.Put(Summary, NoAnnouncements);
                return;
            }

            Headline.style.display = DisplayStyle.Flex;
            Headline.text = post.Title ?? string.Empty;
            Summary.text = post.Body ?? string.Empty;
            Fit(Headline, post.Title, 1);
            Fit(Summary, post.Body, SummaryLines);
        }

        /// <summary>
        /// Does nothing when no post is shown.
        /// </summary>
        public void OpenPost()
        {
            if (Post != null) readNews(Post);
        }

        /// <summary>
        /// Measures at the label's current content width with unbounded height. It writes only when
        /// the fitted text differs, so a repeat call at the same width leaves the label unchanged.
        /// </summary>
        private static void Fit(TextElement label, string full, int lines)
        {
            float width = label.contentRect.width;
            // The negated comparison also rejects a NaN width, not only zero or negative widths.
            if (full == null || label.panel == null || !(width > 0f)) return;

            string ink = Fitted(full, lines, text =>
            {
                return label.MeasureTextSize(text, width, MeasureMode.Exactly, 0, MeasureMode.Undefined).y;
            });

            if (label.text != ink) label.text = ink;
        }

        /// <summary>
        /// Returns full unchanged if it fits within the height of `lines` lines. Otherwise it
        /// returns the longest prefix plus Ellipsis that fits, moved back to a nearby space when
        /// one exists. Height is supplied by the caller, so tests can pass a fake measure.
        /// </summary>
        public static string Fitted(string full, int lines, Func<string, float> height)
        {
            if (string.IsNullOrEmpty(full)) return full ?? string.Empty;

            // The limit is the measured height of a sample block, e.g. lines = 3 and first letter
            // "N" gives "N\nN\nN…", plus 0.5 of slack for rounding in the measurement.
            float inner = height(Lines(full, lines)) + 0.5f;
            if (height(full) <= inner) return full;

            // Binary search on prefix length. good is taken to fit (length 0 is just the ellipsis
            // and is not measured), and bad starts at Length - 1 because the full text already
            // failed. Rounding test up ensures good always moves forward. Example: length 10 tests
            // 5, then 7 or 2, and so on until good == bad.
            int good = 0, bad = full.Length - 1;
            while (good < bad)
            {
                int test = (good + bad + 1) / 2;
                if (height(Cut(full, test)) <= inner) good = test;
                else bad = test - 1;
            }

            // Backs up to the last space before the cut when it is within a fifth of the length
            // (at least one character). With good = 50, a space at 42 (≥ 40) cuts there, but a
            // space at 35 is ignored and the mid-word cut stays. A space at index 0 is never used.
            int boundary = good > 0 ? full.LastIndexOf(' ', good - 1) : -1;
            if (boundary > 0 && boundary >= good - Math.Max(1, good / 5)) good = boundary;
            return Cut(full, good);
        }

        /// <summary>
        /// Builds the sample block from the first visible character, taking both halves of a
        /// surrogate pair or "M" if the text is all whitespace. Each of max(1, count) rows holds
        /// that character, and the last row also gets Ellipsis.
        /// </summary>
        private static string Lines(string full, int count)
        {
            string first = full.TrimStart();
            first = first.Length == 0 ? "M" : (first.Length > 1 && char.IsHighSurrogate(first[0])) ? first.Substring(0, 2) : first.Substring(0, 1);

            string[] rows = new string[Math.Max(1, count)];
            for (int i = 0; i < rows.Length; i++) rows[i] = first;
            rows[rows.Length - 1] += Ellipsis;
            return string.Join("\n", rows);
        }

        /// <summary>
        /// Steps back one character rather than split a surrogate pair, and trims trailing
        /// whitespace so the ellipsis touches the last word; Cut(full, 0) yields just "…".
        /// </summary>
        private static string Cut(string full, int length)
        {
            if (length > 0 && length < full.Length && char.IsHighSurrogate(full[length - 1])) length--;
            return full.Substring(0, length).TrimEnd() + Ellipsis;
        }

        /// <summary>
        /// Always closes the avatar picker first. Then, in this order, it runs the tutorial
        /// starter, handles the quit row, or navigates. Store, and Tutorial without a starter, have
        /// no Goes and fall through doing nothing.
        /// </summary>
        public void Choose(DashboardNav nav)
        {
            CloseAvatars();

            if (nav == DashboardNav.Tutorial && teach != null)
            {
                teach();
                return;
            }

            if (Rows[nav].Quits)
            {
                // When quitting is disabled the row is hidden, and a direct call is ignored.
                if (quits) quit();
                return;
            }

            MenuScreen? destination = Rows[nav].Goes;
            if (destination != null) navigate(destination.Value);
        }

        /// <summary>
        /// Only a change between null and non-null has effects. Setting a starter releases the
        /// tutorial row's placeholder and switches its meta to LearnToPlay; clearing it registers
        /// the placeholder again and restores ComingSoon. Replacing one starter with another only
        /// swaps the delegate.
        /// </summary>
        public void Teaches(Action start)
        {
            bool wasTeaching = teach != null;
            teach = start;

            if (wasTeaching == (start != null)) return;

            VisualElement element = instances[DashboardNav.Tutorial];
            // element.name is the same "nav-tutorial" key Nav registered the row under, so Release
            // and Register act on the same entry.
            if (start != null) placeholders.Release(MenuScreen.Dashboard, element.name);
            else placeholders.Register(MenuScreen.Dashboard, element.name, element);

            MenuWords.Put(metas[DashboardNav.Tutorial], RowOf(DashboardNav.Tutorial).Meta);

            // Re-hovering refreshes the detail panel, which would otherwise keep the old tutorial
            // text.
            if (Hovered == DashboardNav.Tutorial) Hover(DashboardNav.Tutorial);
        }

        public bool Teaching
        {
            get { return teach != null; }
        }

        /// <summary>
        /// The single place that picks LiveTutorial over the static entry; Hover, and the meta text
        /// set in Teaches, go through it.
        /// </summary>
        private Row RowOf(DashboardNav nav)
        {
            return nav == DashboardNav.Tutorial && teach != null ? LiveTutorial : Rows[nav];
        }

        /// <summary>
        /// Throws on a null player. The tier line gets rank and rating, while the badge shows rank
        /// only. The record is passed as a function rather than a string, and the sign-out button
        /// becomes visible.
        /// </summary>
        public void Show(PlayerView me)
        {
            if (me == null) throw new ArgumentNullException(nameof(me));

            Player.text = me.DisplayName;
            RankTiers.Ink(TierLine, () => RankTiers.Line(me.Rank, me.Rating), me.Rank);
            RankTiers.Ink(BadgeRank, () => RankTiers.Line(me.Rank), me.Rank);
            RankTiers.Dress(Badge, me.Rank);
            Avatars.Wear(Badge, me.Avatar);
            MenuWords.Put(Record, () => RecordLine(me));

            SignOut.style.display = DisplayStyle.Flex;
        }

        public void ToggleAvatars()
        {
            if (Picking) CloseAvatars();
            else OpenAvatars();
        }

        /// <summary>
        /// Does nothing without a signed-in player. A null inventory still opens the picker, with
        /// an empty grid. The grid is rebuilt from scratch each time, so it reflects the inventory
        /// at opening time.
        /// </summary>
        public void OpenAvatars()
        {
            PlayerView me = session.Player;
            if (me == null) return;

            VisualElement grid = Picker.Q("avatar-grid");
            grid.Clear();
            avatarTiles.Clear();

            IReadOnlyList<string> avatars = session.Inventory?.Avatars ?? Array.Empty<string>();
            foreach (string avatar in avatars)
            {
                VisualElement tile = AvatarTile(avatar);
                tile.EnableInClassList(AvatarWornClass, avatar == me.Avatar);
                grid.Add(tile);
                avatarTiles[avatar] = tile;
            }

            Picker.AddToClassList(AvatarPickerOpenClass);
        }

        public void CloseAvatars()
        {
            Picker.RemoveFromClassList(AvatarPickerOpenClass);
        }

        /// <summary>
        /// On success it refreshes the identity from session.Player and closes the picker; a failed
        /// wear leaves the picker open and the badge unchanged.
        /// </summary>
        public async Task WearAsync(string avatar)
        {
            bool worn = await session.WearAvatarAsync(avatar);
            if (! worn) return;

            Show(session.Player);
            CloseAvatars();
        }

        /// <summary>
        /// Signed-out state: clears identity texts, rank styling and the worn avatar, closes the
        /// picker and hides sign-out.
        /// </summary>
        public void Clear()
        {
            MenuWords.Put(Player, NotSignedIn);
            RankTiers.Ink(TierLine, () => string.Empty, null);
            RankTiers.Ink(BadgeRank, () => string.Empty, null);
            RankTiers.Dress(Badge, null);
            Avatars.Wear(Badge, null);
            CloseAvatars();
            Record.text = string.Empty;
            SignOut.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// Only forwards to the injected callback; this screen does not call Clear itself.
        /// </summary>
        public Task LeaveAsync()
        {
            return signOut();
        }

        /// <summary>
        /// Wins, losses and draws are formatted with the invariant culture and fill {0}, {1} and
        /// {2} of RecordShape through MenuWords.Format.
        /// </summary>
        public static string RecordLine(PlayerView me)
        {
            return MenuWords.Format(RecordShape, me.Wins.ToString(CultureInfo.InvariantCulture), me.Losses.ToString(CultureInfo.InvariantCulture), me.Draws.ToString(CultureInfo.InvariantCulture));
        }

        private static void Art(VisualElement art, Texture2D texture, string resource)
        {
            if (texture == null)
            {
                Debug.LogError("the Dashboard's key art is not at Resources/" + resource);
                return;
            }

            art.style.backgroundImage = new StyleBackground(texture);
        }

        private static void Logo(VisualElement logo, VectorImage image, string resource)
        {
            if (image == null)
            {
                Debug.LogError("the Dashboard's logo is not at Resources/" + resource);
                return;
            }

            logo.style.backgroundImage = new StyleBackground(Background.FromVectorImage(image));
        }

        /// <summary>
        /// The record label is created in code and appended beside the player and rank labels. The
        /// badge ring toggles the picker, the elo label is registered as a placeholder, and the
        /// sign-out click discards the returned task. Ends in Clear, so the screen starts signed
        /// out.
        /// </summary>
        private void Identity(VisualElement root, PlaceholderRegistry placeholders)
        {
            Player = root.Q<Label>("player");
            TierLine = Player.parent.Q<Label>("rank");

            Record = new Label { name = "record" };
            Record.AddToClassList("t-display");
            Record.AddToClassList("t-caption");
            Record.style.marginTop = 5f;
            Player.parent.Add(Record);

            VisualElement badge = root.Q("badge");
            Badge = badge;
            BadgeRank = badge.Q<Label>("rank");

            VisualElement ring = badge.Q("ring");
            ring.AddToClassList(PickableRingClass);
            TouchTargets.Pressable(ring);
            ring.RegisterCallback<ClickEvent>(_ => ToggleAvatars());

            placeholders.Register(MenuScreen.Dashboard, "badge.elo", badge.Q<Label>("elo"));

            SignOut = root.Q<Button>("sign-out");
            SignOut.text = SignOutGlyph;
            SignOut.clicked += () => LeaveAsync();

            Clear();
        }

        /// <summary>
        /// A pointer-down anywhere under root closes an open picker unless it lands inside the
        /// picker or the ring. Excluding the ring keeps the pointer-down from closing the picker
        /// right before the ring's click toggles it open again.
        /// </summary>
        private void AvatarPicker(VisualElement root)
        {
            Picker = root.Q(AvatarPickerName);

            MenuWords.Put(Picker.Q<Label>("avatar-title"), "AVATARS");

            root.RegisterCallback<PointerDownEvent>(pressed =>
            {
                if (!Picking) return;
                var target = pressed.target as VisualElement;
                if (Within(target, Picker) || Within(target, Badge.Q("ring"))) return;
                CloseAvatars();
            });
        }

        /// <summary>
        /// A null target, such as a press that hit no element, counts as outside.
        /// </summary>
        private static bool Within(VisualElement element, VisualElement container)
        {
            return element != null && (element == container || container.Contains(element));
        }

        /// <summary>
        /// The tile is named after the avatar key. A missing portrait leaves the face blank, and a
        /// click starts WearAsync without awaiting it.
        /// </summary>
        private VisualElement AvatarTile(string key)
        {
            var tile = new VisualElement { name = key };
            tile.AddToClassList(AvatarTileClass);

            var face = new VisualElement { pickingMode = PickingMode.Ignore };
            face.AddToClassList(AvatarFaceClass);

            Texture2D portrait = Avatars.Portrait(key);
            if (portrait != null) face.style.backgroundImage = new StyleBackground(portrait);

            tile.Add(face);

            TouchTargets.Pressable(tile);
            tile.RegisterCallback<ClickEvent>(_ => WearAsync(key));
            return tile;
        }

        /// <summary>
        /// Headline and summary have rich text off, so post titles and bodies show markup
        /// characters literally. Their geometry callbacks refit from Post whenever their size
        /// changes, and the card starts empty through Announce(null).
        /// </summary>
        private void InfoCard(VisualElement root)
        {
            Announcement = root.Q("announcement");
            Announcement.Add(Caption("announcement-title", "ANNOUNCEMENTS"));

            Headline = new Label { name = "announcement-headline" };
            Headline.enableRichText = false;

            Headline.AddToClassList("t-display");
            Headline.AddToClassList("announcement__headline");
            Announcement.Add(Headline);

            Summary = Body("announcement-body", string.Empty);
            Summary.enableRichText = false;
            Summary.AddToClassList("announcement__summary");
            Announcement.Add(Summary);

            Headline.RegisterCallback<GeometryChangedEvent>(_ => Fit(Headline, Post?.Title, 1));
            Summary.RegisterCallback<GeometryChangedEvent>(_ => Fit(Summary, Post?.Body, SummaryLines));

            Announcement.RegisterCallback<ClickEvent>(_ => OpenPost());
            Announce(null);

            ModeDetail = root.Q("mode-detail");
            ModeTitle = Caption("mode-title", string.Empty);
            ModeBody = Body("mode-body", string.Empty);
            ModeDetail.Add(ModeTitle);
            ModeDetail.Add(ModeBody);
        }

        /// <summary>
        /// Inserted directly after the scrim in the same parent; UI Toolkit draws later siblings on
        /// top, so the embers draw over the scrim.
        /// </summary>
        private void Ember(VisualElement root)
        {
            Embers = new EmberField();

            VisualElement scrim = root.Q("scrim-corner");
            scrim.parent.Insert(scrim.parent.IndexOf(scrim) + 1, Embers);
        }

        /// <summary>
        /// Leaving the whole nav area clears the hover, so moving between rows only re-hovers. A
        /// missing row throws InvalidOperationException. The quit row is shown or hidden by quits,
        /// and rows with no destination become placeholders.
        /// </summary>
        private void Nav(VisualElement root, PlaceholderRegistry placeholders)
        {
            root.Q("nav").RegisterCallback<PointerLeaveEvent>(_ => ClearHover());

            foreach (KeyValuePair<DashboardNav, Row> media in Rows)
            {
                DashboardNav which = media.Key;
                VisualElement row = root.Q(media.Value.Element);
                if (row == null) throw new InvalidOperationException("screens/Dashboard.uxml has no nav row named " + media.Value.Element);

                MenuWords.Put(row.Q<Label>("label"), media.Value.Label);
                Label meta = row.Q<Label>("meta");
                MenuWords.Put(meta, media.Value.Meta);
                metas[which] = meta;
                instances[which] = row;

                row.RegisterCallback<PointerEnterEvent>(_ => Hover(which));
                TouchTargets.Pressable(row);
                row.RegisterCallback<ClickEvent>(_ => Choose(which));

                if (media.Value.Quits)
                {
                    row.style.display = quits ? DisplayStyle.Flex : DisplayStyle.None;
                }
                else if (media.Value.Goes == null)
                {
                    placeholders.Register(MenuScreen.Dashboard, media.Value.Element, row);
                }
            }

            // Counts sit beside the Play label and stay hidden until Count receives a population.
            CountsBeside(instances[DashboardNav.Play]);
            Count(null);
        }

        /// <summary>
        /// Wraps the Play label in a new non-pickable headline element at the label's old index,
        /// then adds the counts plate after the label inside it.
        /// </summary>
        private void CountsBeside(VisualElement row)
        {
            Label label = row.Q<Label>("label");
            VisualElement belt = label.parent;
            VisualElement headline = new VisualElement { name = "headline", pickingMode = PickingMode.Ignore };
            headline.AddToClassList("nav-row__headline");
            belt.Insert(belt.IndexOf(label), headline);
            headline.Add(label);

            Counts = Part("counts", "nav-counts");
            Counts.Add(Part("counts-live", "nav-counts__live"));
            OnlineCount = Stat(Counts, "online", OnlineWord);
            Counts.Add(Part("counts-rule", "nav-counts__rule"));
            QueueCount = Stat(Counts, "queue", InQueueWord);

            headline.Add(Counts);
        }

        /// <summary>
        /// Returns the figure label for Count to fill; the caption is set once here.
        /// </summary>
        private static Label Stat(VisualElement plate, string name, string caption)
        {
            VisualElement stat = Part(name, "nav-counts__stat");

            Label figure = new Label { name = name + "-count", pickingMode = PickingMode.Ignore };
            figure.enableRichText = false;
            figure.AddToClassList("t-display");
            figure.AddToClassList("nav-counts__figure");
            stat.Add(figure);

            Label captionLabel = new Label { name = name + "-caption", pickingMode = PickingMode.Ignore };
            captionLabel.AddToClassList("t-display");
            captionLabel.AddToClassList("t-caption");
            captionLabel.AddToClassList("nav-counts__caption");
            MenuWords.Put(captionLabel, caption);
            stat.Add(captionLabel);

            plate.Add(stat);
            return figure;
        }

        /// <summary>
        /// Non-pickable, so pointer events pass through to the nav row underneath.
        /// </summary>
        private static VisualElement Part(string name, string className)
        {
            var element = new VisualElement { name = name, pickingMode = PickingMode.Ignore };
            element.AddToClassList(className);
            return element;
        }

        /// <summary>
        /// Throws if the build label is missing; it ignores picking so it never blocks clicks.
        /// </summary>
        private void Build(VisualElement root, string versionName, string versionCode)
        {
            BuildLabel = root.Q<Label>("build");
            if (BuildLabel == null) throw new InvalidOperationException("screens/Dashboard.uxml has no label named build");

            BuildLabel.pickingMode = PickingMode.Ignore;
            BuildLabel.text = BuildLine(versionName, versionCode);
        }

        /// <summary>
        /// Each button calls its injected callback; any returned value or task is discarded.
        /// </summary>
        private void Legal(VisualElement root)
        {
            Rulebook = root.Q<Button>("rulebook");
            Rulebook.clicked += () => navigate(MenuScreen.Rulebook);

            Terms = root.Q<Button>("terms");
            Privacy = root.Q<Button>("privacy");
            Terms.clicked += () => read(LegalDocumentName.Terms);
            Privacy.clicked += () => read(LegalDocumentName.Privacy);
        }

        /// <summary>
        /// An empty text skips MenuWords.Put, leaving the label blank until a later Put, as Hover
        /// does for the mode title.
        /// </summary>
        private static Label Caption(string name, string text)
        {
            var caption = new Label { name = name };
            if (text.Length > 0) MenuWords.Put(caption, text);

            caption.AddToClassList("t-display");
            caption.AddToClassList("t-label");
            caption.AddToClassList("t-gold");
            return caption;
        }

        private static Label Body(string name, string text)
        {
            var body = new Label { name = name };
            if (text.Length > 0) MenuWords.Put(body, text);

            body.AddToClassList("t-body");
            body.style.marginTop = 9f;
            body.style.whiteSpace = WhiteSpace.Normal;
            return body;
        }

        /// <summary>
        /// Plain mutable record for one nav entry; only the object initialisers in Rows and
        /// LiveTutorial set its fields.
        /// </summary>
        private sealed class Row
        {
            internal string Element;
            internal string Label;
            internal string Meta;
            internal string DetailTitle;
            internal string DetailBody;
            internal MenuScreen? Goes;
            internal bool Quits;
        }
    }
}
