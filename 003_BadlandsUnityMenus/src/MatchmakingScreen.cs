/*
 * Runs the PLAY menu: it finds its named controls under the root element, keeps the chosen deck,
 * format and list tab, and starts duels from them. A duel against the AI is handed to the duel
 * scene at once, while ranked and private play go through Begin and SearchAsync, which upload the
 * decks, enter the search, then poll the matchmaking state until a seat is given (Sit), the search
 * ends (Ended) or the player leaves (LeaveAsync). The `search` token marks a running search and is
 * cleared together with `leaving` by whichever of those ends it first. Ended checks that the token
 * is still the current one, so a stale search cannot end a newer one. The live tab polls a feed
 * under the `watching` token, the recent tab reads the account's duels, and a replay is opened on
 * a worker under the `replaying` token.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Player;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The screen PLAY opens: the deck to play with, the format (against the AI, ranked, or a
    /// private duel with a code), and the live and recent matches to watch or replay. Every duel
    /// it starts is handed to the duel scene through <see cref="DuelHandoff"/> and crossed to by
    /// its own <see cref="DuelSceneStep"/>.
    /// <para/>
    /// A search — a ranked queue or a private code — is left whenever the player leaves the
    /// screen, goes back, pauses the game or closes it; a seat the server has given is handed
    /// over instead.
    /// </summary>
    public sealed class MatchmakingScreen
    {
        public const string TitleWord = "PLAY";

        /// <summary>
        /// Style class names that Formats, ShowDeck and Lists turn on and off to mark the current
        /// format, the active deck and the selected tab.
        /// </summary>
        public const string SelectedClass = "mm-format--selected";
        public const string ActiveDeckClass = "mm-deck--active";
        public const string TabSelectedClass = "mm-tab--selected";

        /// <summary>
        /// Status and list texts are always passed through MenuWords before they are shown; the
        /// texts whose names end in Shape carry a {0} slot that MenuWords.Format fills.
        /// </summary>
        public const string ChooseADeck = "Choose a deck to play with.";
        public const string NoDecks = "You have no decks yet. Build one in the Deck Manager.";
        public const string NoBots = "The AI can't be opened in this build.";
        public const string SignInFirst = "Sign in to play ranked or private duels.";
        public const string SearchingWord = "SEARCHING FOR AN OPPONENT…";
        public const string InQueueShape = "SEARCHING · {0} IN QUEUE";
        public const string OfferedShape = "DUEL FOUND AGAINST {0}";
        public const string WaitingForOpponent = "WAITING FOR YOUR OPPONENT…";
        public const string CodeShape = "YOUR CODE: {0} · GIVE IT TO A FRIEND";
        public const string Seating = "TAKING YOUR SEAT…";
        public const string OpponentDeclined = "Your opponent declined. Back in the queue.";
        public const string SearchEnded = "The search ended.";
        public const string LockedShape = "You declined a duel: you can queue again in {0} seconds.";
        public const string NoGameServer = "The web server named no game server to play at.";
        public const string Unreachable = "The web server didn't answer. Check that it is running, and the address under Settings.";
        public const string Unreadable = "The web server answered something this client can't read.";
        public const string RefusedShape = "The web server refused: {0}.";
        public const string NoMatches = "No duels are being played right now.";
        public const string NoDuels = "You have no recent duels.";
        public const string ReplayOutOfDate = "This replay was recorded by another version of the game and can't be played here.";
        public const string ReplayFailedShape = "The replay can't be played: {0}";
        public const string OfferTitle = "DUEL FOUND";
        public const string OfferBody = "Accept the duel before the time runs out.";
        /// <summary>
        /// Channel names given to the notification host when a ranked search starts, beside the
        /// offer title and body.
        /// </summary>
        public const string SearchChannel = "matchmaking-search";
        public const string OffersChannel = "matchmaking-offers";

        /// <summary>How often a watched live match is polled, in milliseconds.</summary>
        public const int WatchPollMilliseconds = 250;

        /// <summary>How long a seat waits between reads of its duel.</summary>
        public static readonly TimeSpan SeatInterval = TimeSpan.FromMilliseconds(250);

        /// <summary>The wait between two reads of the queue when the server names none.</summary>
        public static readonly TimeSpan StateRetry = TimeSpan.FromSeconds(1);

        private readonly VisualElement root;
        private readonly MenuSession session;
        private readonly DeckStore decks;
        private readonly SettingsStore settings;
        /// <summary>
        /// Read at the start of each search and again when a seat is redeemed; its value is sent as
        /// the card set with the queue entry and with the seat.
        /// </summary>
        private readonly Func<string> fingerprint;
        private readonly Func<CardCatalogue> catalogue;
        private readonly VisualTreeAsset historyRow;
        private readonly VisualTreeAsset liveRow;
        private readonly Action showDeckManager;
        /// <summary>
        /// Called with the chosen deck's id by EditDeck; its result is not read here.
        /// </summary>
        private readonly Func<string, bool> editDeck;
        private readonly DuelSceneStep toTheDuel;
        private readonly LiveMatchFeed feed;
        private readonly OfferRing ring;
        /// <summary>
        /// Each duel handed over from here draws two numbers from it, for AI duels and for seats
        /// alike.
        /// </summary>
        private readonly System.Random seeds = new System.Random();
        /// <summary>
        /// Filled once in the constructor, one button per format; Formats walks it to mark the
        /// selection and to enable buttons by sign-in.
        /// </summary>
        private readonly Dictionary<MatchFormat, Button> formats = new Dictionary<MatchFormat, Button>();

        /// <summary>
        /// Null until Bots first runs; after that it holds the engine's decks, or an empty array if
        /// reading them failed, so they are never read twice.
        /// </summary>
        private IReadOnlyList<BotDeck> bots;
        /// <summary>
        /// An id rather than a deck, checked again against the playable decks by ShowDeck and
        /// Chosen, because decks can be removed between visits.
        /// </summary>
        private string chosenDeck;
        /// <summary>
        /// Non-null exactly while a ranked queue or private code runs; Begin sets it, and
        /// LeaveAsync, Sit and Ended clear it.
        /// </summary>
        private CancellationTokenSource search;
        /// <summary>
        /// Set with `search`: the server call that withdraws the search, or null when redeeming a
        /// code, which has nothing to take back.
        /// </summary>
        private Func<AccountLink, Task> leaving;
        private CancellationTokenSource watching;
        private CancellationTokenSource replaying;
        /// <summary>
        /// Offer state: offerUntil is when the shown offer runs out, offerWindow its full length,
        /// offers a running count handed to the notification host, and offerShown whether an offer
        /// is on screen, so Queue reacts only to an offer starting or ending.
        /// </summary>
        private DateTimeOffset offerUntil;
        private TimeSpan offerWindow;
        private int offers;
        private bool offerShown;

        /// <summary>
        /// Every Required lookup throws when the layout lacks the element, so a layout missing any
        /// named control fails here rather than on a later click.
        /// </summary>
        public MatchmakingScreen(VisualElement root, PlaceholderRegistry placeholders, MenuSession session,
            DeckStore decks, SettingsStore settings, Func<string> fingerprint, Func<CardCatalogue> catalogue,
            VisualTreeAsset historyRow, VisualTreeAsset liveRow, Action showDeckManager,
            Func<string, bool> editDeck, Func<bool> back)
        {
            this.root = root ?? throw new ArgumentNullException(nameof(root));
            if (placeholders == null) throw new ArgumentNullException(nameof(placeholders));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.decks = decks ?? throw new ArgumentNullException(nameof(decks));
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.fingerprint = fingerprint ?? throw new ArgumentNullException(nameof(fingerprint));
            this.catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            this.historyRow = historyRow ?? throw new ArgumentNullException(nameof(historyRow));
            this.liveRow = liveRow ?? throw new ArgumentNullException(nameof(liveRow));
            this.showDeckManager = showDeckManager ?? throw new ArgumentNullException(nameof(showDeckManager));
            this.editDeck = editDeck ?? throw new ArgumentNullException(nameof(editDeck));
            toTheDuel = new DuelSceneStep(session);
            feed = new LiveMatchFeed(() => session.Account);

            Chrome = new TopBarScreen(root, TitleWord, back);
            Badge = Required<VisualElement>("badge");
            Rank = Required<Label>("rank");
            PlayerName = Required<Label>("player");
            Record = Required<Label>("record");

            Decks = Required<VisualElement>("decks");
            Required<Button>("edit-deck").clicked += EditDeck;
            Required<Button>("manage-decks").clicked += () => showDeckManager();

            formats[MatchFormat.VsAi] = Required<Button>("format-ai");
            formats[MatchFormat.Ranked] = Required<Button>("format-ranked");
            formats[MatchFormat.Private] = Required<Button>("format-private");
            // Each button's handler captures its own copy of the format, so a click chooses that
            // button's format.
            foreach (var pair in formats)
            {
                var format = pair.Key;
                pair.Value.clicked += () => ChooseFormat(format);
            }
            AiOptions = Required<VisualElement>("ai-options");
            BotTiers = Required<DropdownField>("bot-tier");
            // The tier choices are the BotTier names, so PlayVsAi can parse the selected one back
            // with Enum.Parse; Easy is set without raising a change event.
            BotTiers.choices = new List<string>(Enum.GetNames(typeof(BotTier)));
            BotTiers.SetValueWithoutNotify(BotTier.Easy.ToString());
            BotDecks = Required<DropdownField>("bot-deck");
            PrivateOptions = Required<VisualElement>("private-options");
            CodeEntry = Required<TextField>("code-entry");

            Find = Required<Button>("find");
            Find.clicked += FindDuel;
            Cancel = Required<Button>("cancel");
            // Cancel and decline both leave the search; the task is dropped because LeaveAsync
            // logs a failing server call itself.
            Cancel.clicked += () => { _ = LeaveAsync(); };
            Status = Required<Label>("search-status");

            Offer = Required<VisualElement>("offer");
            ring = new OfferRing(Required<VisualElement>("offer-ring"), Required<Label>("offer-seconds"));
            Opponent = Required<Label>("opponent");
            Required<Button>("accept").clicked += Accept;
            Required<Button>("decline").clicked += () => { _ = LeaveAsync(); };
            // Ticks every 100 ms on the root's scheduler; Countdown returns at once unless an
            // offer is shown.
            root.schedule.Execute(Countdown).Every(100L);

            LiveTab = Required<Button>("tab-live");
            LiveTab.clicked += () => ShowTab(RecentTab.Live);
            RecentTabButton = Required<Button>("tab-recent");
            RecentTabButton.clicked += () => ShowTab(RecentTab.Recent);
            LiveList = Required<VisualElement>("live-list");
            RecentList = Required<VisualElement>("recent-list");
            ListStatus = Required<Label>("list-status");
            ReplayLoading = Required<VisualElement>("replay-loading");
            Required<Button>("replay-leave").clicked += GiveUpReplay;

            // Starting state: no offer, no replay loading and Find shown in place of Cancel.
            Offer.style.display = DisplayStyle.None;
            ReplayLoading.style.display = DisplayStyle.None;
            Cancel.style.display = DisplayStyle.None;
            Format = MatchFormat.VsAi;
            Formats();
            // Lists only sets visibility here; the first read of recent duels happens when ShowTab
            // runs, as Refresh does.
            Tab = RecentTab.Recent;
            Lists();
        }

        public TopBarScreen Chrome { get; }

        /// <summary>The player's badge; it holds the ring the dashboard's badge travels to.</summary>
        public VisualElement Badge { get; }
        public Label Rank { get; }
        public Label PlayerName { get; }
        public Label Record { get; }
        public VisualElement Decks { get; }
        public VisualElement AiOptions { get; }
        public DropdownField BotTiers { get; }
        public DropdownField BotDecks { get; }
        public VisualElement PrivateOptions { get; }
        public TextField CodeEntry { get; }
        public Button Find { get; }
        public Button Cancel { get; }
        public Label Status { get; }
        public VisualElement Offer { get; }
        public Label Opponent { get; }
        public Button LiveTab { get; }
        public Button RecentTabButton { get; }
        public VisualElement LiveList { get; }
        public VisualElement RecentList { get; }
        public Label ListStatus { get; }
        public VisualElement ReplayLoading { get; }

        /// <summary>Run when the server finds this client out of date.</summary>
        public Action OutOfDate { get; set; }

        /// <summary>Where the duel scene is loaded through.</summary>
        public Badlands.Unity.Presentation.ISceneCrossing Crossing
        {
            get => toTheDuel.Crossing;
            set => toTheDuel.Crossing = value;
        }

        public MatchFormat Format { get; private set; }

        public RecentTab Tab { get; private set; }

        /// <summary>The deck the player plays with, or null when there is none.</summary>
        public DeckDocument Deck => Chosen();

        /// <summary>Whether a ranked search or a private code is running.</summary>
        public bool Searching => search != null;

        /// <summary>The running search, or the last one.</summary>
        public Task Search { get; private set; } = Task.CompletedTask;

        /// <summary>The latest read of the recent matches.</summary>
        public Task Reading { get; private set; } = Task.CompletedTask;

        /// <summary>The latest replay opening.</summary>
        public Task Opening { get; private set; } = Task.CompletedTask;

        /// <summary>Whether a replay is being loaded.</summary>
        public bool LoadingReplay => replaying != null;

        /// <summary>Choose a format; a search running in another format is left.</summary>
        public void ChooseFormat(MatchFormat format)
        {
            // Choosing the format already selected keeps a running search; only a different format
            // leaves it, without waiting for the server.
            if (format != Format && Searching) _ = LeaveAsync();
            Show(format);
        }

        /// <summary>
        /// The live tab starts polling, which Watch ignores when a poller already runs or the
        /// player is signed out; the recent tab stops polling and starts a fresh read kept in
        /// Reading.
        /// </summary>
        public void ShowTab(RecentTab tab)
        {
            Tab = tab;
            Lists();
            if (tab == RecentTab.Live)
            {
                Watch();
                return;
            }
            StopWatchingLiveMatches();
            Reading = RecentAsync();
        }

        /// <summary>The screen is shown: the badge, the decks, the format and the tab are read again.</summary>
        public void Refresh()
        {
            // The badge and decks come first, so Show can enable formats by sign-in state before
            // the tab's list is read.
            ShowRecord();
            ShowDeck();
            Show(Format);
            ShowTab(Tab);
        }

        /// <summary>The deck choice, from the account's decks (the starter decks while signed out).</summary>
        public void ShowDeck()
        {
            // The deck choice falls back in order: the chosen id if still playable, else the
            // active deck if playable, else the first deck, else none. For example, with "a"
            // chosen but deleted and the active "b" present, "b" is chosen.
            Decks.Clear();
            var all = Playable();
            if (chosenDeck == null || !all.Exists(deck => deck.Id == chosenDeck))
                chosenDeck = all.Exists(deck => deck.Id == decks.ActiveDeck) ? decks.ActiveDeck
                    : all.Count > 0 ? all[0].Id : null;
            foreach (var deck in all)
            {
                // The cell is given a check of Searching as a function, so it reads the state at
                // the time it calls it.
                var cell = DeckVisuals.Cell("deck-" + deck.Id, deck, () => Searching);
                var name = new Label(deck.Name) { name = "deck-name", pickingMode = PickingMode.Ignore };
                cell.Add(name);
                cell.EnableInClassList(ActiveDeckClass, deck.Id == decks.ActiveDeck);
                DeckVisuals.Select(cell, deck.Id == chosenDeck);
                // A copy of the id for the click handler, which runs after the loop.
                var id = deck.Id;
                cell.RegisterCallback<ClickEvent>(_ => ChooseDeck(id));
                Decks.Add(cell);
            }
            // With no decks the status line points the player to the Deck Manager instead of the
            // usual prompt.
            if (all.Count == 0) Say(NoDecks);
        }

        /// <summary>The player's name, rank and record on the badge; empty while signed out.</summary>
        public void ShowRecord()
        {
            var me = session.Player;
            // Signed out, the name, rank and record are emptied and the badge is dressed with no
            // rank and no avatar.
            if (me == null)
            {
                PlayerName.text = string.Empty;
                MenuWords.Put(Rank, string.Empty);
                MenuWords.Put(Record, string.Empty);
                RankTiers.Dress(Badge, null);
                Avatars.Wear(Badge, null);
                return;
            }
            PlayerName.text = me.DisplayName;
            RankTiers.Ink(Rank, () => RankTiers.Line(me.Rank, me.Rating), me.Rank);
            RankTiers.Dress(Badge, me.Rank);
            Avatars.Wear(Badge, me.Avatar);
            MenuWords.Put(Record, () => DashboardScreen.RecordLine(me));
        }

        /// <summary>The screen is left: the search is left, and live matches and a replay are let go.</summary>
        public void Left()
        {
            // Leaving is not awaited; the search is marked ended at once and the server told in
            // the background.
            _ = LeaveAsync();
            StopWatchingLiveMatches();
            GiveUpReplay();
        }

        /// <summary>Leave the queue or take the private code back, and wait until the server is told.</summary>
        public async Task LeaveAsync()
        {
            // Both fields are read and cleared before any await, so a second call, such as a pause
            // followed by leaving the screen, finds no search and returns at once.
            var running = search;
            var leave = leaving;
            search = null;
            leaving = null;
            if (running == null) return;
            // Cancelling the token ends SearchAsync's loop and delay; Searched then restores Find
            // and puts any offer away before the server is told.
            running.Cancel();
            Searched();
            var account = session.Account;
            // A redeemed code has no leave call, and a signed-out session has no account to tell,
            // so those end only locally.
            if (leave == null || account == null) return;
            try
            {
                await leave(account);
            }
            catch (Exception failure)
            {
                // Leaving is told to the server as best it can be: a queue entry not told ends
                // with the server's own offer window.
                UnityEngine.Debug.LogWarning("Badlands matchmaking: leaving the search — " + failure.Message);
            }
        }

        /// <summary>The game is paused or resumed; a pause leaves the search.</summary>
        public void Paused(bool pausing)
        {
            // The host hears of the pause first; a pause then leaves any search, while a resume
            // starts nothing again.
            MatchNotifications.Host?.Paused(pausing);
            if (pausing) _ = LeaveAsync();
        }

        /// <summary>The menus are taken down.</summary>
        public void Closed()
        {
            _ = LeaveAsync();
            GiveUpReplay();
        }

        public void StopWatchingLiveMatches()
        {
            // The feed is told to forget what it held, so returning to the live tab starts from an
            // empty feed.
            watching?.Cancel();
            watching = null;
            feed.Forget();
        }

        /// <summary>Stop loading a replay; one that opens after all is closed again.</summary>
        public void GiveUpReplay()
        {
            // ReplayAsync compares its own token with `replaying` after the worker returns and,
            // when cancelled, disposes the replay it opened.
            replaying?.Cancel();
            replaying = null;
            ReplayLoading.style.display = DisplayStyle.None;
        }

        /// <summary>
        /// The bot decks are read only when the AI format is shown, and only once.
        /// </summary>
        private void Show(MatchFormat format)
        {
            Format = format;
            Formats();
            if (format == MatchFormat.VsAi) Bots();
        }

        private void Formats()
        {
            foreach (var pair in formats)
            {
                pair.Value.EnableInClassList(SelectedClass, pair.Key == Format);
                // Ranked and private duels are played on the servers, so they wait for a sign-in.
                pair.Value.SetEnabled(pair.Key == MatchFormat.VsAi || session.SignedIn);
            }
            // The AI and private options show only under their own format; ranked has no extra
            // options.
            AiOptions.style.display = Format == MatchFormat.VsAi ? DisplayStyle.Flex : DisplayStyle.None;
            PrivateOptions.style.display = Format == MatchFormat.Private ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>The bot decks the engine ships, read once, as the choices of the bot deck.</summary>
        private void Bots()
        {
            // A failed read stores an empty list, so the warning is logged once and the AI format
            // then reports it can't be opened.
            if (bots != null) return;
            try
            {
                bots = InProcessBot.Decks();
            }
            catch (Exception failure)
            {
                UnityEngine.Debug.LogWarning("Badlands matchmaking: the AI's decks could not be read — " + failure.Message);
                bots = Array.Empty<BotDeck>();
            }
            var names = new List<string>();
            foreach (var bot in bots) names.Add(bot.Name);
            BotDecks.choices = names;
            // The first bot is preselected; with no bots the dropdown stays empty and PlayVsAi
            // finds no match.
            if (names.Count > 0) BotDecks.SetValueWithoutNotify(names[0]);
        }

        private void Lists()
        {
            LiveTab.EnableInClassList(TabSelectedClass, Tab == RecentTab.Live);
            RecentTabButton.EnableInClassList(TabSelectedClass, Tab == RecentTab.Recent);
            LiveList.style.display = Tab == RecentTab.Live ? DisplayStyle.Flex : DisplayStyle.None;
            RecentList.style.display = Tab == RecentTab.Recent ? DisplayStyle.Flex : DisplayStyle.None;
            // Each tab switch clears the list status, so a message from the other tab doesn't
            // linger.
            MenuWords.Put(ListStatus, string.Empty);
        }

        /// <summary>
        /// The starter decks stand in only when there are no stored decks, the store has no account
        /// and starters exist; a signed-in player with no decks gets an empty list.
        /// </summary>
        private List<DeckDocument> Playable()
        {
            var all = new List<DeckDocument>(decks.All());
            if (all.Count == 0 && decks.Account == null && decks.Starters != null)
                all.AddRange(decks.Starters.Decks());
            return all;
        }

        private DeckDocument Chosen()
        {
            // Returns null as well when the chosen id no longer names a playable deck.
            if (chosenDeck == null) return null;
            foreach (var deck in Playable())
                if (deck.Id == chosenDeck) return deck;
            return null;
        }

        private void ChooseDeck(string id)
        {
            // The deck stays while a search runs: the server queued the one it was given.
            if (Searching) return;
            chosenDeck = id;
            // Cells are matched by the "deck-" + id names ShowDeck gave them.
            foreach (var cell in Decks.Children())
                DeckVisuals.Select(cell, cell.name == "deck-" + id);
        }

        private void EditDeck()
        {
            // With no deck chosen, the deck manager opens instead of the editor.
            var deck = Chosen();
            if (deck == null) showDeckManager();
            else editDeck(deck.Id);
        }

        /// <summary>
        /// Checks run in order: a running search, a chosen deck, the AI format (which needs no
        /// sign-in), a signed-in account, then ranked or private by whether a code was typed.
        /// </summary>
        private void FindDuel()
        {
            if (Searching) return;
            var deck = Chosen();
            if (deck == null)
            {
                Say(ChooseADeck);
                return;
            }
            if (Format == MatchFormat.VsAi)
            {
                PlayVsAi(deck);
                return;
            }
            var account = session.Account;
            if (account == null)
            {
                Say(SignInFirst);
                return;
            }
            // A missing value becomes null and counts as no code, so the private format opens a
            // new code rather than redeeming one.
            var code = CodeEntry.value?.Trim();
            if (Format == MatchFormat.Ranked)
                Begin(account, deck, async (link, set, stopping) =>
                {
                    // The push details are readied before entering the queue, since they are sent
                    // with the queue entry.
                    var notify = await NotifyAsync();
                    await link.EnterRankedQueueAsync(set, stopping, deck.Id, notify);
                    Say(SearchingWord);
                    // The notification host is told of the search with the web server, its token,
                    // the offer texts and both channels.
                    MatchNotifications.Host?.SearchStarted(new MatchWatchStart(session.WebServer,
                        session.Web?.Token, MenuWords.Say(SearchingWord), MenuWords.Say(OfferTitle),
                        MenuWords.Say(OfferBody), OffersChannel, SearchChannel));
                }, link => link.LeaveRankedQueueAsync());
            else if (string.IsNullOrEmpty(code))
                Begin(account, deck, async (link, set, stopping) =>
                {
                    var opened = await link.OpenPrivateCodeAsync(set, stopping, deck.Id);
                    Say(() => MenuWords.Format(CodeShape, opened.Code));
                }, link => link.CancelPrivateCodeAsync());
            else
                Begin(account, deck, (link, set, stopping) => link.RedeemPrivateCodeAsync(code, set, stopping, deck.Id),
                    null);
        }

        private void PlayVsAi(DeckDocument deck)
        {
            // Reads the bot decks if the AI format has not read them yet; the bot is then found by
            // the dropdown's name, the last match winning.
            Bots();
            BotDeck bot = null;
            foreach (var each in bots)
                if (each.Name == BotDecks.value) bot = each;
            if (bot == null)
            {
                Say(NoBots);
                return;
            }
            // Enum.Parse throws for a name outside BotTier; the choices were set from the enum
            // names, so a value chosen from them parses.
            var tier = (BotTier)Enum.Parse(typeof(BotTier), BotTiers.value);
            var me = session.Player;
            // Signed out, the player's name and avatar go over as null; two fresh seeds go with
            // each AI duel.
            DuelHandoff.HandOver(new HeldVsAi(tier, Decklist(deck), deck.Name, bot, seeds.Next(), seeds.Next(),
                me?.DisplayName, me?.Avatar, bot.Name));
            toTheDuel.Take();
        }

        /// <summary>Start a search: enter it, then read the queue until a seat is given or the search ends.</summary>
        private void Begin(AccountLink account, DeckDocument deck, Func<AccountLink, string, CancellationToken, Task> enter,
            Func<AccountLink, Task> leave)
        {
            // The token and leave call are stored before SearchAsync starts, so Searching is
            // already true and a Cancel during the deck upload reaches this search.
            var stopping = new CancellationTokenSource();
            search = stopping;
            leaving = leave;
            Find.style.display = DisplayStyle.None;
            Cancel.style.display = DisplayStyle.Flex;
            Search = SearchAsync(account, deck, enter, stopping);
        }

        private async Task SearchAsync(AccountLink account, DeckDocument deck,
            Func<AccountLink, string, CancellationToken, Task> enter, CancellationTokenSource stopping)
        {
            try
            {
                // The card set is read once per search and passed to the entry call.
                var set = fingerprint();
                // The server queues only a deck it holds, so the deck's changes go up first.
                await decks.UploadAsync();
                await enter(account, set, stopping.Token);
                while (!stopping.IsCancellationRequested)
                {
                    var state = await account.MatchmakingStateAsync(stopping.Token);
                    // LeaveAsync may cancel while the read is in flight, so the token is checked
                    // again before acting on the answer.
                    if (stopping.IsCancellationRequested) return;
                    // Both a ready match and a seat already taken go to Sit, which ends the
                    // search.
                    if (state.State == MatchmakingState.Ready || state.State == MatchmakingState.Seated)
                    {
                        Sit(state, deck);
                        return;
                    }
                    if (state.State == MatchmakingState.Idle)
                    {
                        // The lock is rounded up to whole seconds: 12.3 seconds left shows as 13.
                        Say(state.LockedFor is TimeSpan locked
                            ? MenuWords.Format(LockedShape, MenuWords.Number((long)Math.Ceiling(locked.TotalSeconds)))
                            : MenuWords.Say(SearchEnded));
                        Ended(stopping);
                        return;
                    }
                    Queue(state);
                    // The server's own poll interval is used when positive; zero or negative falls
                    // back to StateRetry, one second. The delay ends early when the search is
                    // left.
                    await Task.Delay(state.PollAfter > TimeSpan.Zero ? state.PollAfter : StateRetry, stopping.Token);
                }
            }
            catch (OperationCanceledException) when (stopping.IsCancellationRequested)
            {
            }
            catch (WebRefusedException refused)
            {
                // A refusal over the card set also runs OutOfDate, and every refusal shows its
                // code on the status line.
                if (refused.Code == WebRefusal.CardSetNotServed || refused.Code == WebRefusal.CardSetMismatch)
                    OutOfDate?.Invoke();
                Say(MenuWords.Format(RefusedShape, refused.Code));
                Ended(stopping);
            }
            catch (WebUnreachableException)
            {
                Say(Unreachable);
                Ended(stopping);
            }
            catch (WebProtocolException unreadable)
            {
                UnityEngine.Debug.LogWarning(unreadable.Message);
                Say(Unreadable);
                Ended(stopping);
            }
        }

        /// <summary>Where the queue stands: searching, an offer to take or leave, or the other side's answer awaited.</summary>
        private void Queue(MatchmakingAnswer state)
        {
            // An offer counts as shown while the state is Offered and this side has not accepted;
            // an Accepted of null counts as not accepted, so after Accept the offer stays hidden
            // on later polls.
            var offered = state.State == MatchmakingState.Offered && state.Accepted != true;
            if (offered && !offerShown)
            {
                offerShown = true;
                offers++;
                // The deadline is fixed when the offer first appears; a missing AcceptWithin gives
                // a zero window, which puts the deadline at that moment.
                offerWindow = state.AcceptWithin ?? TimeSpan.Zero;
                offerUntil = DateTimeOffset.UtcNow + offerWindow;
                MatchNotifications.Host?.Offered(offers, MenuWords.Say(OfferTitle), MenuWords.Say(OfferBody));
            }
            else if (!offered && offerShown)
            {
                offerShown = false;
                MatchNotifications.Host?.OfferEnded();
            }
            // The offer panel follows the answer on every poll, and Countdown runs at once so the
            // ring is current before the next 100 ms tick.
            Offer.style.display = offered ? DisplayStyle.Flex : DisplayStyle.None;
            Countdown();
            if (offered) Opponent.text = MenuWords.Format(OfferedShape, state.Opponent);
            else if (state.State == MatchmakingState.Waiting && !string.IsNullOrEmpty(state.Code))
                Say(() => MenuWords.Format(CodeShape, state.Code));
            else if (state.State == MatchmakingState.Waiting) Say(WaitingForOpponent);
            else if (state.OpponentDeclined) Say(OpponentDeclined);
            else if (state.PlayersInQueue is int waiting)
                Say(() => MenuWords.Format(InQueueShape, MenuWords.Number(waiting)));
            else Say(SearchingWord);
        }

        private void Countdown()
        {
            // The ring gets the time left and the full window: with a 10 second window and 3
            // seconds gone it shows 7 of 10. Past the deadline the negative remainder is passed as
            // it is.
            if (!offerShown) return;
            ring.Show(offerUntil - DateTimeOffset.UtcNow, offerWindow);
        }

        private void Accept()
        {
            var account = session.Account;
            // Without a running search or an account the click does nothing; otherwise the offer
            // is hidden at once and the poll loop keeps running to see the result.
            if (!Searching || account == null) return;
            Say(WaitingForOpponent);
            Offer.style.display = DisplayStyle.None;
            _ = AcceptAsync(account);
        }

        /// <summary>
        /// A refusal or an unreachable server is shown on the status line; an unreadable answer is
        /// only logged, so the waiting line stays.
        /// </summary>
        private async Task AcceptAsync(AccountLink account)
        {
            try
            {
                await account.AcceptMatchOfferAsync();
            }
            catch (WebRefusedException refused)
            {
                Say(MenuWords.Format(RefusedShape, refused.Code));
            }
            catch (WebUnreachableException)
            {
                Say(Unreachable);
            }
            catch (WebProtocolException unreadable)
            {
                UnityEngine.Debug.LogWarning(unreadable.Message);
            }
        }

        /// <summary>Take the seat the server gave, and hand it to the duel scene.</summary>
        private void Sit(MatchmakingAnswer state, DeckDocument deck)
        {
            // The search is cleared before Searched without cancelling its token; the poll loop
            // returns right after Sit, and the seat is handed over instead of left.
            search = null;
            leaving = null;
            Searched();
            // The server named in the answer wins; an empty one falls back to the "gameServer"
            // setting, and an unparseable address shows NoGameServer with the search already
            // ended.
            var address = ServerAddress.Parse(string.IsNullOrEmpty(state.Server)
                ? settings.Profile.Text("gameServer") : state.Server);
            if (address == null)
            {
                Say(NoGameServer);
                return;
            }
            Say(Seating);
            // The seat is redeemed with the answer's ticket, the deck, the card set read again,
            // the deck's sleeve, the seat interval and the session's tickets.
            var seat = SeatedPlay.Redeem(address, state.Ticket, Decklist(deck), fingerprint(),
                deck.Presentation?.Sleeve, SeatInterval, session.SeatTickets());
            DuelHandoff.HandOver(seat, seeds.Next(), seeds.Next());
            toTheDuel.Take();
        }

        /// <summary>A search that ended on its own, unless another has taken its place.</summary>
        private void Ended(CancellationTokenSource stopping)
        {
            // A search left and replaced while its last request ran must not clear the new one:
            // its token no longer matches `search`, so nothing changes.
            if (search != stopping) return;
            search = null;
            leaving = null;
            Searched();
        }

        /// <summary>The screen without a search: find shown, the offer put away.</summary>
        private void Searched()
        {
            Find.style.display = DisplayStyle.Flex;
            Cancel.style.display = DisplayStyle.None;
            Offer.style.display = DisplayStyle.None;
            // The host hears OfferEnded only when an offer was up, and SearchEnded each time.
            if (offerShown) MatchNotifications.Host?.OfferEnded();
            offerShown = false;
            MatchNotifications.Host?.SearchEnded();
        }

        /// <summary>The device made ready to announce an offer; its push token, when it has one.</summary>
        private async Task<MatchNotify> NotifyAsync()
        {
            // Without a notification host there is nothing to announce with, so no details go with
            // the queue entry.
            var notifications = MatchNotifications.Host;
            if (notifications == null) return null;
            // ReadyAsync is passed true only until the question has been recorded as asked once;
            // an empty token yields no details.
            var token = await notifications.ReadyAsync(!MatchNotifications.Asked());
            MatchNotifications.RecordAsked();
            return string.IsNullOrEmpty(token)
                ? null : new MatchNotify(token, MenuWords.Say(OfferTitle), MenuWords.Say(OfferBody));
        }

        /// <summary>Poll the live matches while their tab shows.</summary>
        private void Watch()
        {
            // One poller at a time, and none while signed out.
            if (watching != null || !session.SignedIn) return;
            var stopping = new CancellationTokenSource();
            watching = stopping;
            _ = WatchAsync(stopping);
        }

        private async Task WatchAsync(CancellationTokenSource stopping)
        {
            try
            {
                await feed.PollAsync(() =>
                {
                    // Updates from a poller that has since been stopped or replaced are dropped.
                    if (watching == stopping) ShowLive();
                }, null, stopping.Token);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void ShowLive()
        {
            // The list is rebuilt from the feed on every update; a failed read shows only the
            // reason, unreachable or else unreadable.
            LiveList.Clear();
            if (feed.Failure != null)
            {
                MenuWords.Put(ListStatus, feed.Failure is WebUnreachableException ? Unreachable : Unreadable);
                return;
            }
            MenuWords.Put(ListStatus, feed.Matches.Count == 0 ? NoMatches : string.Empty);
            foreach (var match in feed.Matches)
            {
                var row = Row(liveRow, "match-" + match.MatchId);
                var seats = match.Seats;
                // Only the first two seats are shown; a missing seat leaves its label empty.
                Put(row, "one", seats.Count > 0 ? Seated(seats[0]) : string.Empty);
                Put(row, "two", seats.Count > 1 ? Seated(seats[1]) : string.Empty);
                var watched = match;
                row.Q<Button>("watch").clicked += () => WatchMatch(watched);
                LiveList.Add(row);
            }
        }

        private void WatchMatch(LiveMatchView match)
        {
            // Polling stops before the handoff; the match is watched from seat one, polled every
            // WatchPollMilliseconds.
            StopWatchingLiveMatches();
            DuelHandoff.HandOver(match.Server, match.MatchId, PlayerId.One, WatchPollMilliseconds);
            toTheDuel.Take();
        }

        private async Task RecentAsync()
        {
            // The old rows go at once, so a slow read shows an empty list; signed out the list
            // stays empty with no status.
            RecentList.Clear();
            var account = session.Account;
            if (account == null) return;
            IReadOnlyList<DuelView> duels;
            try
            {
                duels = await account.DuelsAsync();
            }
            catch (WebUnreachableException)
            {
                MenuWords.Put(ListStatus, Unreachable);
                return;
            }
            catch (Exception failure) when (failure is WebRefusedException || failure is WebProtocolException)
            {
                UnityEngine.Debug.LogWarning(failure.Message);
                MenuWords.Put(ListStatus, Unreadable);
                return;
            }
            // If the player switched tabs during the read the rows are not drawn; the list is
            // cleared again so an overlapping earlier read's rows are replaced, not doubled.
            if (Tab != RecentTab.Recent) return;
            RecentList.Clear();
            MenuWords.Put(ListStatus, duels.Count == 0 ? NoDuels : string.Empty);
            var me = session.Player?.Username;
            foreach (var duel in duels)
            {
                var row = Row(historyRow, "duel-" + duel.Duel);
                // The opponent is the last seat other than the player's; for a duel the player did
                // not sit in, that is any seat but one.
                var mine = SeatOf(duel, me);
                DuelSeatView other = null;
                foreach (var seat in duel.Seats)
                    if (seat.Seat != mine) other = seat;
                Put(row, "opponent", other == null ? string.Empty : other.DisplayName ?? other.Account);
                Put(row, "result", MenuWords.Say(Result(duel, mine)));
                // The end time is shown in local time, in the short date and time pattern of the
                // menu language's culture.
                Put(row, "when", duel.EndedAt.ToLocalTime().ToString("g", MenuWords.CultureOf(MenuWords.Language)));
                var replay = row.Q<Button>("replay");
                // A duel that can't be replayed keeps its row, with the button disabled.
                replay.SetEnabled(duel.Replayable);
                var replayed = duel;
                replay.clicked += () => Replay(replayed);
                RecentList.Add(row);
            }
        }

        private void Replay(DuelView duel)
        {
            // Ignored while another replay is loading.
            if (!duel.Replayable || LoadingReplay) return;
            Opening = ReplayAsync(duel);
        }

        /// <summary>Open the duel's record on a worker, then hand the replay to the duel scene.</summary>
        private async Task ReplayAsync(DuelView duel)
        {
            // The token is set before the first await, so LoadingReplay is true as soon as the
            // click returns.
            var giving = new CancellationTokenSource();
            replaying = giving;
            ReplayLoading.style.display = DisplayStyle.Flex;
            // The replay is seen from the player's own seat when it was seat two, otherwise from
            // seat one.
            var seat = SeatOf(duel, session.Player?.Username) == DuelSeat.Two ? PlayerId.Two : PlayerId.One;
            ReplayOpening opening;
            try
            {
                // The card set is built before the worker starts; only the replay's opening runs
                // on the worker.
                var cardSet = StagedBaseSet.CardSet(BaseSetOpening.Document());
                opening = await Task.Run(() => InProcessReplay.Open(cardSet, duel.Replay, seat));
            }
            catch (Exception failure)
            {
                // A thrown failure clears the loading state only if this replay is still the
                // current one, then shows the message.
                if (replaying == giving) GiveUpReplay();
                Say(MenuWords.Format(ReplayFailedShape, failure.Message));
                return;
            }
            // If the player gave up while the worker ran, an opened replay is disposed and nothing
            // is said; GiveUpReplay already hid the loader.
            if (giving.IsCancellationRequested)
            {
                (opening as ReplayOpening.Opened)?.Replay.Dispose();
                return;
            }
            replaying = null;
            ReplayLoading.style.display = DisplayStyle.None;
            // Three outcomes: an opened replay goes to the duel scene with both chairs, an
            // out-of-date record and a failure only set the status.
            switch (opening)
            {
                case ReplayOpening.Opened opened:
                    DuelHandoff.HandOver(new HeldReplay(opened.Replay, catalogue(), seat,
                        Chair(duel, DuelSeat.One), Chair(duel, DuelSeat.Two), duel.Rated));
                    toTheDuel.Take();
                    break;
                case ReplayOpening.OutOfDate _:
                    Say(ReplayOutOfDate);
                    break;
                case ReplayOpening.Failed failed:
                    Say(MenuWords.Format(ReplayFailedShape, failed.Detail));
                    break;
            }
        }

        /// <summary>
        /// The rating change is after minus before, only when both are known: 1500 then 1520 gives
        /// 20. A seat missing from the duel yields a nameless chair with division zero.
        /// </summary>
        private static ReplayChair Chair(DuelView duel, DuelSeat at)
        {
            foreach (var seat in duel.Seats)
                if (seat.Seat == at)
                    return new ReplayChair(seat.DisplayName ?? seat.Account, seat.Rank?.Tier, seat.Rank?.Division ?? 0,
                        seat.RatingBefore,
                        seat.RatingBefore != null && seat.RatingAfter != null ? seat.RatingAfter - seat.RatingBefore : null);
            return new ReplayChair(null, null, 0, null, null);
        }

        /// <summary>The seat the account sat in; seat one for a duel it did not play.</summary>
        private static DuelSeat SeatOf(DuelView duel, string account)
        {
            // A null account matches no seat, so the result is seat one.
            foreach (var seat in duel.Seats)
                if (account != null && seat.Account == account) return seat.Seat;
            return DuelSeat.One;
        }

        /// <summary>
        /// The outcome is read from the given seat: WonByTwo seen from seat one is LOST. Any other
        /// outcome value is UNDECIDED.
        /// </summary>
        private static string Result(DuelView duel, DuelSeat seat)
        {
            switch (duel.Outcome)
            {
                case Badlands.WebClient.DuelOutcome.WonByOne: return seat == DuelSeat.One ? "WON" : "LOST";
                case Badlands.WebClient.DuelOutcome.WonByTwo: return seat == DuelSeat.Two ? "WON" : "LOST";
                case Badlands.WebClient.DuelOutcome.Draw: return "DRAW";
                default: return "UNDECIDED";
            }
        }

        /// <summary>
        /// A seat reads as its display name, or its account when it has none, then its hit points.
        /// </summary>
        private static string Seated(LiveSeatView seat) =>
            (seat.DisplayName ?? seat.Account) + " · " + MenuWords.Number(seat.Hp) + " HP";

        /// <summary>
        /// The lists are copied into new lists, with the finishes carried beside them.
        /// </summary>
        private static DecklistDocument Decklist(DeckDocument deck) => new DecklistDocument
        {
            MainDeck = new List<string>(deck.MainDeck),
            NexusDeck = new List<string>(deck.NexusDeck),
            MainFinishes = deck.MainDeck.Finishes,
            NexusFinishes = deck.NexusDeck.Finishes,
        };

        /// <summary>
        /// Each row is a fresh copy of the template, translated, then named so it can be told
        /// apart.
        /// </summary>
        private static VisualElement Row(VisualTreeAsset asset, string name)
        {
            VisualElement row = asset.Instantiate();
            MenuWords.Translate(row);
            row.name = name;
            return row;
        }

        /// <summary>
        /// A template without the named label is left as it is.
        /// </summary>
        private static void Put(VisualElement row, string name, string text)
        {
            var label = row.Q<Label>(name);
            if (label != null) label.text = text;
        }

        private void Say(string english) => MenuWords.Put(Status, english);

        private void Say(Func<string> said) => MenuWords.Put(Status, said);

        /// <summary>
        /// The error names the missing element's type and name.
        /// </summary>
        private T Required<T>(string name) where T : VisualElement =>
            root.Q<T>(name) ?? throw new InvalidOperationException(
                "screens/Matchmaking.uxml has no " + typeof(T).Name + " named " + name);
    }
}
