/*
 * Builds the whole menu into one UIDocument root as a run of yielded steps, so a launcher can
 * spread the work over frames under a splash, or a caller can run it all at once. BuildSteps
 * places every screen hidden, adds the overlays, and creates each screen object with callbacks
 * back into this shell. It then lands on a screen chosen from what a duel or tutorial left behind
 * and from whether the session comes back. After that, Display is the one switch between screens:
 * it closes what the screen being left holds, starts the dashboard's news and player-count polls,
 * and begins a transition. Escape keys and navigation cancels both reach Escape, which closes an
 * open overlay before going back, and static fields keep one described base card set for every
 * shell in the process.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Client.Wire;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Drives the whole menu tree off one UIDocument: builds the eleven
    /// screens from the UXML assets the scene assigns, places the overlays
    /// above them, switches between the screens as they navigate, and
    /// answers the navigation events screens report upward.
    /// <para/>
    /// Escape and a navigation cancel are one gesture — Back: it closes
    /// whatever is open over the screen first, and otherwise goes to the
    /// screen's own back. Each back gesture is answered once: a second one
    /// arriving on the same frame from the other source is dropped.
    /// </summary>
    [AddComponentMenu("Badlands/Menu Shell")]
    [RequireComponent(typeof(UIDocument))]
    public sealed class MenuShell : MonoBehaviour
    {
        /// <summary>The class the elements every screen paints carry.</summary>
        public const string MenusClass = "menus";
        /// <summary>
        /// Name given to the splash that Opening builds beside the hidden root while the menus
        /// build.
        /// </summary>
        public const string OpeningName = "Opening";

        /// <summary>
        /// ConfirmQuit passes the title and sentence through MenuWords.Say; the two button words go
        /// to the dialog as they stand.
        /// </summary>
        public const string QuitTitle = "QUIT THE GAME?";
        public const string QuitSentence = "Are you sure you want to close Badlands TCG?";
        public const string QuitWord = "QUIT";
        public const string KeepPlayingWord = "CANCEL";

        /// <summary>
        /// Words of the import offer made by OfferImport after a sign-in lands on the dashboard.
        /// </summary>
        public const string ImportTitle = "IMPORT YOUR DECKS";
        public const string ImportSentence = "This device holds decks made before decks were kept with your account. Import them into this account, or leave them on this device for another account.";
        public const string ImportWord = "IMPORT";
        public const string NotNowWord = "NOT NOW";

        /// <summary>
        /// Words of the dialog Offline opens; its first button runs the retry it was given.
        /// </summary>
        public const string OfflineTitle = "YOU'RE OFFLINE";
        public const string OfflineSentence = "Badlands can't reach its servers. Check your internet connection, then try again.";
        public const string RetryWord = "RETRY";
        public const string CloseWord = "CLOSE";

        /// <summary>
        /// Prefix NewsText puts in front of each note line.
        /// </summary>
        public const string NewsBullet = "• ";

        /// <summary>
        /// Screen and component layouts assigned in the scene. A missing screen asset makes Place
        /// throw, a missing row or loading asset makes Required throw, and a missing dialog makes
        /// Overlay throw. Each throw happens during the build, not when the scene loads.
        /// </summary>
        [SerializeField] private VisualTreeAsset login;
        [SerializeField] private VisualTreeAsset register;
        [SerializeField] private VisualTreeAsset dashboard;
        [SerializeField] private VisualTreeAsset matchmaking;
        [SerializeField] private VisualTreeAsset deckManager;
        [SerializeField] private VisualTreeAsset deckBuilder;
        [SerializeField] private VisualTreeAsset store;
        [SerializeField] private VisualTreeAsset settings;
        [SerializeField] private VisualTreeAsset rulebook;
        [SerializeField] private VisualTreeAsset tutorials;
        [SerializeField] private VisualTreeAsset collection;
        [SerializeField] private VisualTreeAsset dialog;
        [SerializeField] private VisualTreeAsset matchHistoryRow;
        [SerializeField] private VisualTreeAsset liveMatchRow;
        [SerializeField] private VisualTreeAsset cardArtLoading;
        [SerializeField] private VisualTreeAsset warmupLoading;
        /// <summary>
        /// The ground material goes to MenuTransitions. The mixer is wrapped in MixerLevels only
        /// when one is assigned, and the volume goes to the settings targets.
        /// </summary>
        [SerializeField] private Material ground;
        [SerializeField] private UnityEngine.Audio.AudioMixer mixer;
        [SerializeField] private UnityEngine.Rendering.Volume volume;

        // The one base set, described once: on a worker by DescribeAhead, or
        // when it is first needed.
        private static CataloguedCardSet known;
        /// <summary>
        /// Task started by DescribeAhead. Described clears it when it takes the result, so at most
        /// one worker description is ever waited on. Both fields are static, so every shell in the
        /// process shares them.
        /// </summary>
        private static Task<CataloguedCardSet> describing;

        /// <summary>A step a build yields while the base set is still being described ahead.</summary>
        private static readonly object Ahead = new object();

        /// <summary>
        /// Created the first time Website runs and reused by every later news request.
        /// </summary>
        private static NewsLink website;

        /// <summary>The classes of the artwork that bleeds past the safe area.</summary>
        public static readonly string[] Grounds =
        {
            "ground", "art", "scrim--login-x", "scrim--login-y", "scrim--dash-x", "scrim--dash-y", "embers",
            "loading-screen__stage", "dialog__scrim", "client-update__scrim", "replay-loading__scrim",
            "setup__scrim", "guide__veil", "duel-settings__scrim",
        };

        /// <summary>
        /// When true, the build skips filling the store's grids. Display fills them through
        /// FillStore whenever the store is shown.
        /// </summary>
        private bool storeLater;
        /// <summary>
        /// Empty overlay given to MenuTransitions; the guide overlay is placed in front of it.
        /// </summary>
        private VisualElement travelling;
        /// <summary>
        /// Set just before a back navigation calls Show. Display reads and clears it to give
        /// Transitions.Begin its direction. Show clears it when it refuses a screen, so the flag
        /// cannot carry over to the next switch.
        /// </summary>
        private bool backwards;
        /// <summary>
        /// The element the back and input callbacks are registered on. It is kept so TakeDown can
        /// remove exactly those callbacks.
        /// </summary>
        private VisualElement backListener;
        /// <summary>
        /// Which source answered the gesture recorded in backFrame: true for the Escape key, false
        /// for a navigation cancel.
        /// </summary>
        private bool backByKey;
        /// <summary>
        /// Set only once Launched has run every build step. Update and Launch hand it to upkeep; a
        /// shell built any other way leaves it null.
        /// </summary>
        private VisualElement documentRoot;
        /// <summary>
        /// The root the build went into. Overlays created later, such as the setup and the guide,
        /// are added to it, and its panel's focus is blurred when the warmup starts.
        /// </summary>
        private VisualElement builtRoot;
        /// <summary>
        /// Set by Online so that Up does its one-time report. Up runs either at once or, when the
        /// warmup is still open, once WarmedUp calls it.
        /// </summary>
        private bool upDue;
        /// <summary>
        /// The screen whose guide KeepGuide should open next, or null when no guide is due.
        /// </summary>
        private MenuScreen? guideDue;
        private IVisualElementScheduledItem guideWatch;
        /// <summary>
        /// Loads the duel scene. It shares the session created in the build.
        /// </summary>
        private DuelSceneStep toTheDuel;
        /// <summary>
        /// Generation number of the player-count poll. Each dashboard display increments it, and an
        /// older CountAsync loop stops when its own number no longer matches.
        /// </summary>
        private int countings;
        /// <summary>
        /// Cancels the running player-count poll. It is null when none is running.
        /// </summary>
        private CancellationTokenSource counts;
        /// <summary>
        /// Generation number of news requests. Only the latest AnnounceAsync applies its answer.
        /// </summary>
        private int announcements;
        /// <summary>
        /// True from a sign-in landing until OfferImport runs. While true and an import is waiting,
        /// NewsHeldBack keeps the news from opening over the offer.
        /// </summary>
        private bool importDue;
        /// <summary>
        /// Set once by TakeDown. Async continuations check it and drop their results after the
        /// shell is gone.
        /// </summary>
        private bool takenDown;
        /// <summary>
        /// Guards the deep-link subscription, so it is added once and removed once.
        /// </summary>
        private bool listeningForLinks;

        /// <summary>Whether the store's grids are left to be filled when the store is first shown.</summary>
        public bool LeavesTheStore
        {
            get => storeLater;
            set => storeLater = value;
        }

        /// <summary>The one session, and through it the one account.</summary>
        public MenuSession Session { get; private set; }

        public MenuTransitions Transitions { get; private set; }
        public LoginScreen Login { get; private set; }
        public RegisterScreen Register { get; private set; }
        public MenuDialog Dialog { get; private set; }
        public UpdatePlate UpdatePlate { get; private set; }
        public DashboardScreen Dashboard { get; private set; }
        public SettingsScreen SettingsScreen { get; private set; }
        public DeckManagerScreen DeckManager { get; private set; }
        public DeckBuilderScreen DeckBuilder { get; private set; }
        public MatchmakingScreen Matchmaking { get; private set; }
        public StoreScreen Store { get; private set; }
        public RulebookScreen Rulebook { get; private set; }
        public TutorialsScreen Tutorials { get; private set; }
        public CollectionScreen CollectionScreen { get; private set; }
        public CardArtLoadingScreen CardArtLoading { get; private set; }
        public WarmupLoadingScreen Warmup { get; private set; }
        public CardArtDownloader ArtDownloader { get; private set; }

        /// <summary>
        /// The device's locale reading the first-launch setup opens on.
        /// Settable so a headless launch can give its own.
        /// </summary>
        public Func<DeviceLocale> Locale { get; set; } = DeviceLocale.Read;

        /// <summary>
        /// The news a running shell asks for, in the interface language.
        /// Settable so the dashboard can be held to its words without a server.
        /// </summary>
        public Func<string, Task<NewsPost>> News { get; set; }

        /// <summary>
        /// The live player count a running shell asks for. Settable so the
        /// dashboard can be held to its words without a server.
        /// </summary>
        public Func<System.Threading.CancellationToken, Task<PopulationView>> Population { get; set; }

        /// <summary>The wait between two player-count polls.</summary>
        public Func<TimeSpan, CancellationToken, Task> CountWait { get; set; } =
            (wait, stopping) => Task.Delay(wait, stopping);

        /// <summary>The latest news request.</summary>
        public Task Announcing { get; private set; } = Task.CompletedTask;

        /// <summary>The running player-count poll.</summary>
        public Task Counting { get; private set; } = Task.CompletedTask;

        /// <summary>The latest retry the offline dialogue started.</summary>
        public Task Retrying { get; private set; } = Task.CompletedTask;

        /// <summary>
        /// The wait before polling the player count again when the answer
        /// names none or a poll fails.
        /// </summary>
        public static readonly TimeSpan CountRetry = TimeSpan.FromSeconds(15);

        /// <summary>
        /// The platform the quit choice is judged for; the running platform when unset.
        /// </summary>
        public RuntimePlatform? Platform { get; set; }

        /// <summary>The askable quit: the quit buttons call this, and nothing else leaves.</summary>
        public void ConfirmQuit()
        {
            // The empty cancel action makes declining just close the dialog; only the confirm
            // button reaches QuitGame.
            Dialog.Offering(MenuWords.Say(QuitTitle), MenuWords.Say(QuitSentence),
                QuitWord, KeepPlayingWord, QuitGame, () => { }, DialogSize.Brief);
        }

        /// <summary>Whether this platform has a quit control at all.</summary>
        public static bool Quits(RuntimePlatform platform) => platform != RuntimePlatform.IPhonePlayer;

        /// <summary>Leave the game, once the player has confirmed.</summary>
        void QuitGame()
        {
            // An assigned Quit hook replaces Application.Quit completely.
            if (Quit != null) { Quit(); return; }
            Application.Quit();
        }

        /// <summary>
        /// What a confirmed quit does; <c>Application.Quit</c> when unset.
        /// Tests set it to record that the quit was asked for.
        /// </summary>
        public Action Quit { get; set; }

        /// <summary>The signed-in account's live player count, or none when nobody is signed in.</summary>
        public Task<PopulationView> AskPopulation(System.Threading.CancellationToken stopping)
        {
            // Before a build or while nobody is signed in, this returns a completed task holding
            // null. CountAsync shows no count for that answer and tries again after CountRetry.
            var account = Session?.Account;
            if (account != null) return account.PopulationAsync(stopping);
            return Task.FromResult<PopulationView>(null);
        }

        public DeckStore Decks { get; private set; }

        /// <summary>Loaded in <see cref="Build(VisualElement)"/>.</summary>
        public SettingsStore Settings { get; private set; }

        /// <summary>
        /// Null until the first Display. The build sets it back to null before landing, so the
        /// landing switch starts no transition and runs no leaving code.
        /// </summary>
        public MenuScreen? Showing { get; private set; }

        /// <summary>The session resume or reread the build started.</summary>
        public Task Startup { get; private set; }

        /// <summary>
        /// Read-only view of the placed screen roots, keyed by screen. Place fills it during the
        /// build.
        /// </summary>
        public IReadOnlyDictionary<MenuScreen, VisualElement> Screens => instances;
        private readonly Dictionary<MenuScreen, VisualElement> instances = new Dictionary<MenuScreen, VisualElement>();
        /// <summary>
        /// Top bars of the screens that have one. Login, register and dashboard are never added, so
        /// Escape and Share skip them.
        /// </summary>
        private readonly Dictionary<MenuScreen, TopBarScreen> chrome = new Dictionary<MenuScreen, TopBarScreen>();
        public IReadOnlyDictionary<MenuScreen, TopBarScreen> Chrome => chrome;
        public PlaceholderRegistry Placeholders { get; } = new PlaceholderRegistry();

        /// <summary>
        /// Elements paired across screens for transitions. Share fills it before MenuTransitions
        /// receives it.
        /// </summary>
        public SharedElementRegistry SharedElements { get; } = new SharedElementRegistry();
        /// <summary>
        /// Kept each frame against documentRoot, and once more when the splash is removed.
        /// </summary>
        private readonly MenuUpkeep upkeep = new MenuUpkeep();
        /// <summary>
        /// Frame of the last back gesture answered; -1 means there is no gesture to pair a second
        /// one against.
        /// </summary>
        private int backFrame = -1;

        /// <summary>The provider sign-in the login screen resumed, if any.</summary>
        public Task<ProviderOutcome?> ProviderResume { get; private set; } =
            Task.FromResult<ProviderOutcome?>(null);
        /// <summary>
        /// Empty until Ship runs. After that it holds the shipped tutorials sorted by ordinal id.
        /// </summary>
        private IReadOnlyList<ShippedTutorial> shipped = Array.Empty<ShippedTutorial>();

        /// <summary>
        /// The deck builder's parent when it was opened: the screen Done should
        /// land on.
        /// </summary>
        public MenuScreen DeckBuilderReturn { get; private set; } = MenuScreen.DeckManager;

        /// <summary>The client update started by <see cref="StartClientUpdate"/>.</summary>
        public ClientUpdate Updates { get; private set; }
        public SetupOverlay Setup { get; private set; }

        /// <summary>Whether first-launch onboarding has been started.</summary>
        public bool Onboarding { get; private set; }

        /// <summary>Whether the menus have come up after the build and the warmup.</summary>
        public bool MenusUp { get; private set; }

        /// <summary>Build the menus into the root, with the stores kept on this device.</summary>
        public void Build(VisualElement root)
        {
            // Runs every step in this same call. An Ahead step blocks here until the base set
            // described on the worker is ready.
            Run(BuildSteps(root));
        }

        /// <summary>The build, one step at a time, with the stores kept on this device.</summary>
        public IEnumerable BuildSteps(VisualElement root)
        {
            // Step only records the phase name with StartupClock.
            Step("settings");
            // Settings are stored at the persistent data path. The mixer target stays null when no
            // mixer is assigned.
            var profileStore = SettingsStore.AtPersistentDataPath(new SettingsTargets
            {
                Volume = volume,
                Mixer = mixer == null ? null : new MixerLevels(mixer),
                Display = new ScreenDisplay(),
            });
            // The defaults fill in only when nothing set News or Population before the build, so a
            // host or test can supply its own.
            News = News ?? new Func<string, Task<NewsPost>>(Website);
            Population = Population ?? new Func<CancellationToken, Task<PopulationView>>(AskPopulation);
            // The starter decks receive Catalogue as a method rather than its result, so the base
            // set is read through Described whenever they call it. The device's unique identifier
            // keys the session vault, and no web handler is passed.
            foreach (var step in BuildSteps(root, profileStore,
                DeckStore.AtPersistentDataPath(new StarterDecks(Catalogue)), null,
                SystemInfo.deviceUniqueIdentifier))
                yield return step;
        }

        public void Build(VisualElement root, SettingsStore profileStore, DeckStore deckStore)
        {
            // Same defaults as the persistent-data build. This one then runs synchronously with
            // the stores it was given.
            News = News ?? new Func<string, Task<NewsPost>>(Website);
            Population = Population ?? new Func<CancellationToken, Task<PopulationView>>(AskPopulation);
            Build(root, profileStore, deckStore, null, SystemInfo.deviceUniqueIdentifier);
        }

        public void Build(VisualElement root, SettingsStore profileStore, DeckStore deckStore,
            HttpMessageHandler web, string deviceIdentifier)
        {
            // Runs every step at once through Run.
            Run(BuildSteps(root, profileStore, deckStore, web, deviceIdentifier));
        }

        public IEnumerable BuildSteps(VisualElement root, SettingsStore profileStore, DeckStore deckStore,
            HttpMessageHandler web, string deviceIdentifier)
        {
            // Because this is an iterator, these argument checks run only when enumeration starts,
            // not when BuildSteps is called.
            Step("session");
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (profileStore == null) throw new ArgumentNullException(nameof(profileStore));
            if (deckStore == null) throw new ArgumentNullException(nameof(deckStore));
            // A shell builds only once: the screen table is already filled after a build, so a
            // second build throws.
            if (instances.Count != 0) throw new InvalidOperationException("this shell has already been built");
            Typefaces.Install();
            builtRoot = root;
            Settings = profileStore;
            Decks = deckStore;
            // The session is created from the settings, a vault keyed by the device identifier,
            // the optional web handler and the deck store. The duel step is then built on that
            // same session.
            Session = new MenuSession(profileStore, new SessionVault(deviceIdentifier), web, deckStore);
            toTheDuel = new DuelSceneStep(Session);

            // Placement order: each screen is appended to the root in turn, so later entries sit
            // later among the root's children.
            var screens = new (MenuScreen, VisualTreeAsset)[]
            {
                (MenuScreen.Login, login),
                (MenuScreen.Register, register),
                (MenuScreen.Dashboard, dashboard),
                (MenuScreen.Matchmaking, matchmaking),
                (MenuScreen.DeckManager, deckManager),
                (MenuScreen.DeckBuilder, deckBuilder),
                (MenuScreen.Store, store),
                (MenuScreen.Settings, settings),
                (MenuScreen.Rulebook, rulebook),
                (MenuScreen.Tutorials, tutorials),
                (MenuScreen.Collection, collection),
            };
            foreach (var (screen, asset) in screens)
            {
                // Yielding before each placement lets a stepping launcher spend one frame per
                // screen.
                yield return null;
                Step("place " + screen);
                Place(screen, asset, root);
            }

            yield return null;
            Step("overlays");
            // Overlays are appended after the screens, so they sit above them. The update plate
            // shares the dialog's root with the dialog.
            travelling = Overlay(root, "Travelling");
            var dialogRoot = Overlay(root, "Dialog", dialog);
            Dialog = new MenuDialog(dialogRoot);
            this.UpdatePlate = new UpdatePlate(dialogRoot);
            // Printings is passed as a method, so the loading screens read the catalogue only when
            // they call it.
            CardArtLoading = new CardArtLoadingScreen(
                Overlay(root, "CardArtLoading", Required(cardArtLoading, "components/CardArtLoading.uxml")),
                Printings);
            Warmup = new WarmupLoadingScreen(
                Overlay(root, "WarmupLoading", Required(warmupLoading, "components/WarmupLoading.uxml")),
                Printings, WarmedUp);
            // Waits for the worker describing the base set. Under Run, the first Ahead step calls
            // Described, which blocks and clears describing, so the loop ends after one pass.
            // Under Launch, each pass yields Ahead until the task finishes.
            while (describing != null && !describing.IsCompleted)
            {
                Step("card set");
                yield return Ahead;
            }

            yield return null;
            Step("login");
            // Login's callbacks send the player to the dashboard on sign-in and to the register
            // screen for an unverified account or a name still to choose. It can also open a legal
            // document or the offline dialog.
            Login = new LoginScreen(instances[MenuScreen.Login], Placeholders, Session, SignedIn,
                () => Show(MenuScreen.Register), ReadLegalAsync, Unverified, ChoosingName, Offline);
            // Login can start a match against the AI without a sign-in; PlayVsAi lets that through
            // the sign-in gate.
            Login.PlayVsAi = () => PlayVsAi();
            Register = new RegisterScreen(instances[MenuScreen.Register], Placeholders, Session, ShowDialog,
                () => Show(MenuScreen.Login), SignedIn, Offline);

            yield return null;
            Step("dashboard");
            // The dashboard navigates through Show. Whether it offers a quit control follows the
            // Platform override or the running platform, and its quit goes through ConfirmQuit.
            Dashboard = new DashboardScreen(instances[MenuScreen.Dashboard], Placeholders, Show, SignOutAsync,
                ReadLegalAsync, Session, ReadNews, Quits(Platform ?? Application.platform), ConfirmQuit,
                VersionName.Current, VersionCode.Current);

            yield return null;
            Step("matchmaking");
            // Matchmaking receives the base set's fingerprint and catalogue as methods, the two
            // row layouts, and callbacks that open the deck manager, edit a deck or go back.
            Matchmaking = new MatchmakingScreen(instances[MenuScreen.Matchmaking], Placeholders, Session, deckStore,
                profileStore, Fingerprint, Catalogue,
                Required(matchHistoryRow, "components/MatchHistoryRow.uxml"),
                Required(liveMatchRow, "components/LiveMatchRow.uxml"),
                () => Show(MenuScreen.DeckManager), EditDeckFromMatchmaking, Back);
            // Each screen with a top bar records it here so that Escape and Share can reach it.
            chrome[MenuScreen.Matchmaking] = Matchmaking.Chrome;

            yield return null;
            Step("store");
            Store = new StoreScreen(instances[MenuScreen.Store], Placeholders, profileStore, Catalogue, Session,
                Back, true);
            chrome[MenuScreen.Store] = Store.Chrome;
            // Unless the store is left for later, its grids are filled now, with one frame yielded
            // per section.
            if (!storeLater)
            {
                foreach (object section in Store.Filling())
                {
                    yield return null;
                    Step("store " + section);
                }
            }

            yield return null;
            Step("deck manager");
            DeckManager = new DeckManagerScreen(instances[MenuScreen.DeckManager], deckStore, Catalogue, Session,
                EditCards, Back);
            chrome[MenuScreen.DeckManager] = DeckManager.Chrome;

            yield return null;
            Step("deck builder");
            DeckBuilder = new DeckBuilderScreen(instances[MenuScreen.DeckBuilder], deckStore, profileStore,
                Catalogue, Session, BackFromTheDeckBuilder, SavedInTheDeckBuilder);
            chrome[MenuScreen.DeckBuilder] = DeckBuilder.Chrome;
            // One picture renderer serves both share overlays. It reads the deck builder's styles
            // only when it renders.
            var pictures = new DeckPictureRenderer(DocumentPanel,
                () => DeckPicture.StylesOf(instances[MenuScreen.DeckBuilder]));
            foreach (var share in new DeckShareOverlay[] { DeckManager.Share, DeckBuilder.Share })
            {
                share.Renderer = pictures;
                share.Destination = ImageDestination.ForThisDevice();
            }

            yield return null;
            Step("rulebook");
            Rulebook = new RulebookScreen(instances[MenuScreen.Rulebook], Session, Back);
            chrome[MenuScreen.Rulebook] = Rulebook.Chrome;

            yield return null;
            Step("tutorials");
            Tutorials = new TutorialsScreen(instances[MenuScreen.Tutorials], Back, PlayTutorial);
            chrome[MenuScreen.Tutorials] = Tutorials.Chrome;
            // Ship sorts the tutorials and decides whether the dashboard offers its tutorials
            // entry.
            Ship(ShippedTutorial.InResources());

            yield return null;
            Step("collection");
            CollectionScreen = new CollectionScreen(instances[MenuScreen.Collection], Catalogue, Session, Back);
            chrome[MenuScreen.Collection] = CollectionScreen.Chrome;

            yield return null;
            Step("settings screen");
            // The settings store, hover lift and interface sounds attach to the whole root. The
            // sounds' Holding reads whether the lift has something lifted; the lift only counts
            // card slots and store tiles.
            profileStore.Attach(root);
            var lift = HoverLift.Attach(root,
                each => each.ClassListContains("card-slot") || each.ClassListContains("store-tile"));
            InterfaceSounds.Attach(root, true).Holding = () => lift.Lifted;
            SettingsScreen = new SettingsScreen(instances[MenuScreen.Settings], Placeholders, profileStore,
                deckStore, Back);
            chrome[MenuScreen.Settings] = SettingsScreen.Chrome;
            // Settings are applied once every screen they touch exists. The type scale is applied
            // again on every geometry change of the root.
            profileStore.Apply();
            root.RegisterCallback<GeometryChangedEvent>(_ => profileStore.ApplyTypeScale());
            // Back and input listening begins here, before the landing screen is shown.
            ListenForBack(root);

            yield return null;
            Step("transitions");
            // Share needs every top bar, badge and logo built, and MenuTransitions needs the
            // registry Share has filled.
            Share();
            Transitions = new MenuTransitions(instances, SharedElements, ground, travelling,
                () => profileStore.ReduceMotion);

            yield return null;
            Step("landing");
            // Cleared so that the landing switch starts no transition and closes nothing from an
            // earlier screen.
            Showing = null;
            // Both returns are taken once. Tutorials a returning duel reports as finished are
            // recorded before landing.
            var destination = DuelReturn.Take();
            var landing = TutorialReturn.Take();
            if (landing != null) Finished(landing.Finished);
            // A session taken back after a duel lands on the duel's destination, offers the import
            // and rereads the account in the background. Otherwise the login screen is shown while
            // a stored session is resumed.
            if (Session.TakeBack(destination.HasValue))
            {
                Dashboard.Show(Session.Player);
                TutorialAfter = landing?.Following;
                importDue = true;
                Arrive(destination.Value);
                OfferImport();
                Startup = RereadAsync();
            }
            else
            {
                Display(MenuScreen.Login);
                Startup = ResumeAsync();
            }
            // The deep-link handler is subscribed only once per shell. StartupLinks is also handed
            // the same handler.
            if (!listeningForLinks)
            {
                Application.deepLinkActivated += DeepLinked;
                listeningForLinks = true;
                StartupLinks.HandOver(DeepLinked);
            }
        }

        /// <summary>
        /// Drives a build to its end in one call. Only Ahead steps do anything here: Described
        /// blocks until the worker's base set is ready.
        /// </summary>
        private static void Run(IEnumerable steps)
        {
            foreach (var step in steps)
                if (step == Ahead) Described();
        }

        private static void Step(string named)
        {
            StartupClock.Doing("build: " + named);
        }

        /// <summary>A link back into the game, answered when it returns from a sign-in provider.</summary>
        public void DeepLinked(string url)
        {
            // Links are ignored after take down, before the login screen exists, while someone is
            // signed in, and when the link is not a sign-in return. If login is already waiting,
            // it polls now; otherwise a pending provider sign-in is resumed.
            if (takenDown || Login == null || Session == null || Session.SignedIn ||
                !LoginScreen.IsReturnLink(url)) return;
            if (Login.Waiting)
            {
                Login.PollNow();
                return;
            }
            ProviderResume = Login.ResumePendingAsync();
        }

        /// <summary>
        /// The dashboard and the deck manager are shown directly, and the deck manager reselects
        /// the deck it last previewed. Every other destination opens matchmaking, which then picks
        /// the AI format or the live or recent tab for the matching values.
        /// </summary>
        private void Arrive(DuelDestination at)
        {
            if (at == DuelDestination.Dashboard)
            {
                Display(MenuScreen.Dashboard);
                return;
            }
            if (at == DuelDestination.DeckManager)
            {
                Display(MenuScreen.DeckManager);
                DeckManager.Select(DeckManagerScreen.TakePreviewed());
                return;
            }
            Display(MenuScreen.Matchmaking);
            if (at == DuelDestination.VsAi)
                Matchmaking.ChooseFormat(MatchFormat.VsAi);
            else if (at == DuelDestination.LiveMatches)
                Matchmaking.ShowTab(RecentTab.Live);
            else if (at == DuelDestination.RecentMatches)
                Matchmaking.ShowTab(RecentTab.Recent);
        }

        /// <summary>
        /// Each top bar is shared under "topbar". The two badge rings are paired under "badge" and
        /// the two logos under "logo", so transitions can carry them across screens.
        /// </summary>
        private void Share()
        {
            foreach (var pair in chrome)
                SharedElements.Share(pair.Key, "topbar", pair.Value.Bar);
            SharedElements.Share(MenuScreen.Dashboard, "badge", Dashboard.Badge.Q("ring"));
            SharedElements.Share(MenuScreen.Matchmaking, "badge", Matchmaking.Badge.Q("ring"));
            SharedElements.Share(MenuScreen.Login, "logo", Screens[MenuScreen.Login].Q("logo"));
            SharedElements.Share(MenuScreen.Register, "logo", Screens[MenuScreen.Register].Q("logo"));
        }

        /// <summary>
        /// Nothing happens when the warmup declines to open. Otherwise the card-art loading overlay
        /// is withheld and the element focused in the root's panel is blurred.
        /// </summary>
        public void StartWarmup(IWarmupSource source)
        {
            if (!Warmup.Show(source)) return;
            CardArtLoading.Withheld = true;
            builtRoot.panel?.focusController?.focusedElement?.Blur();
        }

        /// <summary>
        /// Called when the warmup closes. The card-art overlay is released, Shown runs again on a
        /// sign-in screen that is showing, and Up runs if it is still due.
        /// </summary>
        private void WarmedUp()
        {
            CardArtLoading.Withheld = false;
            if (Showing == MenuScreen.Login) Login.Shown();
            else if (Showing == MenuScreen.Register) Register.Shown();
            Up();
        }

        /// <summary>
        /// A null downloader throws before any state changes. The art folder is published and both
        /// watchers are attached before Launch starts the downloader.
        /// </summary>
        public void StartCardArt(CardArtDownloader downloader)
        {
            ArtDownloader = downloader ?? throw new ArgumentNullException(nameof(downloader));
            CardArt.ArtFolder = downloader.Folder;
            SettingsScreen.Watch(downloader);
            CardArtLoading.Watch(downloader);
            downloader.Launch();
        }

        /// <summary>
        /// Matchmaking learns whether the client is out of date. The update starts on the plate and
        /// is given the startup task.
        /// </summary>
        public void StartClientUpdate(ClientUpdate update)
        {
            Updates = update ?? throw new ArgumentNullException(nameof(update));
            Matchmaking.OutOfDate = update.OutOfDate;
            update.Start(this.UpdatePlate, Startup);
        }

        /// <summary>
        /// Switch first-launch onboarding on: the guides start, and the setup
        /// opens on a fresh install or the placeholder-art notice on a save
        /// that has not seen it.
        /// </summary>
        public void StartOnboarding()
        {
            // Only a built shell can start onboarding. Guides start in every case.
            if (instances.Count == 0) throw new InvalidOperationException("this shell has not been built");
            Onboarding = true;
            StartGuides();
            var profile = Settings.Profile;
            // With a recorded setup flag, false means the setup was left unfinished and opens
            // again. True opens only the placeholder-art notice, and only if it has not been
            // noticed.
            if (profile.Has("setupDone"))
            {
                if (!profile.Flag("setupDone")) OpenSetup();
                else if (!Noticed()) OpenNotice();
                return;
            }
            // A save that exists without the flag is marked done and saved; only the notice may
            // follow.
            if (Settings.Found)
            {
                // A save made before the setup existed has settled long ago.
                profile.Set("setupDone", true);
                Settings.Save();
                if (!Noticed()) OpenNotice();
                return;
            }
            // On a fresh install, the device's interface language is stored as a code before
            // OpenSetup applies the settings, so the setup opens in that language.
            var locale = Locale();
            var interfaceLanguage = locale.Interface;
            UnityEngine.Debug.Log($"Badlands first launch: the device reports {locale}, so " +
                $"the setup opens on {interfaceLanguage}");
            profile.Set("interfaceLanguage",
                Narration.Code(interfaceLanguage));
            OpenSetup();
        }

        private void OpenSetup()
        {
            // Each phase is timed with StartupClock. The setup flag is saved as false before the
            // setup opens, so a restart mid-setup reopens it.
            var mark = Time.realtimeSinceStartupAsDouble;
            BuildSetup();
            StartupClock.Took("building the setup", mark);
            Settings.Profile.Set("setupDone", false);
            mark = Time.realtimeSinceStartupAsDouble;
            Settings.Apply();
            StartupClock.Took("applying the settings for the setup", mark);
            Settings.Save();
            mark = Time.realtimeSinceStartupAsDouble;
            Setup.Open();
            StartupClock.Took("opening the setup", mark);
        }

        /// <summary>The placeholder-art disclosure on its own.</summary>
        private void OpenNotice()
        {
            // Builds the setup overlay if needed and applies settings before opening just the
            // notice.
            BuildSetup();
            Settings.Apply();
            Setup.OpenNotice();
        }

        private void BuildSetup()
        {
            // The setup overlay is built once. The warmup is then brought back to the front so it
            // stays above the newly added overlay.
            if (Setup != null) return;
            Setup = new SetupOverlay(Overlay(builtRoot, "Setup"), SettingsScreen, SetupClosed);
            Warmup.Root.BringToFront();
        }

        /// <summary>Whether the placeholder-art disclosure has been made.</summary>
        private bool Noticed() => Settings.Profile.Flag("placeholderArtNoticed");

        /// <summary>
        /// The guide's overlay, standing in front of the travelling layer,
        /// and the watch that puts each screen's guide up when it is due.
        /// </summary>
        private void StartGuides()
        {
            // Guides start once. The scheduled item runs KeepGuide on every scheduler tick, and a
            // screen already showing gets its guide marked due right away.
            if (Guide != null) return;
            var overlay = Overlay(builtRoot, "Guide");
            overlay.PlaceInFront(travelling);
            Guide = new GuideOverlay(overlay, () => Settings.ReduceMotion, GuideSeen);
            Settings.Apply();
            guideWatch = builtRoot.schedule.Execute(KeepGuide).Every(0L);
            if (Showing != null) Due(Showing.Value);
        }

        /// <summary>
        /// The screen's guide as due, unless it is open already, the screen
        /// has none, or it has been seen.
        /// </summary>
        private void Due(MenuScreen screen)
        {
            // For example, a screen with three unseen guide steps and no guide open becomes due. A
            // screen already under the open guide, a screen with no steps, or one recorded as seen
            // leaves nothing due.
            guideDue = Guide.Showing && Guide.Screen == screen
                || ScreenGuides.Of(screen).Count == 0
                || ScreenGuides.Seen(Settings.Profile, screen)
                    ? (MenuScreen?)null : screen;
        }

        /// <summary>
        /// Put the guide up once its screen is laid out and nothing covers it,
        /// with the steps whose elements are shown and not placeholders.
        /// </summary>
        private void KeepGuide()
        {
            // An open guide is only repositioned. Otherwise the due guide waits until its screen
            // is showing, nothing covers it, and the screen is attached with a positive width.
            if (Guide.Showing) { Guide.Place(); return; }
            if (guideDue == null || guideDue != Showing || Covered()) return;
            var screen = guideDue.Value;
            var view = instances[screen];
            if (view.panel == null || view.resolvedStyle.display == DisplayStyle.None ||
                !(view.layout.width > 0)) return;
            // The due mark is cleared before filtering, so if no step survives, this screen's
            // guide stays down until a later Display marks it due again.
            guideDue = null;
            var steps = new List<GuideStep>();
            foreach (var step in ScreenGuides.Of(screen))
            {
                // A step is kept only when every element it names is displayed and is not a
                // registered placeholder; a step naming no elements is always kept.
                bool real = true;
                foreach (var selector in step.Elements)
                    real &= Displayed(view.Q(selector), view) && !Placeholder(screen, selector);
                if (real) steps.Add(step);
            }
            if (steps.Count > 0) Guide.Open(screen, view, steps);
        }

        /// <summary>Whether another window is open over the shell.</summary>
        private bool Covered() => Transitions.Active || Warmup.Open || Setup != null && Setup.Showing ||
            CardArtLoading.Open || Dialog.Showing || this.UpdatePlate.Showing && !this.UpdatePlate.IsCollapsed ||
            Dashboard.Picking;

        /// <summary>Whether the element is one the placeholder registry holds for the screen.</summary>
        private bool Placeholder(MenuScreen screen, string element)
        {
            // Ordinal comparison against every name the registry holds for the screen.
            foreach (var name in Placeholders.NamesOn(screen))
                if (name == element) return true;
            return false;
        }

        /// <summary>
        /// Whether an element is part of a screen being shown — laid out, and
        /// none of itself or its ancestors up to the screen hidden.
        /// </summary>
        private static bool Displayed(VisualElement element, VisualElement screen)
        {
            // A missing element, or one whose width or height is zero or NaN, fails. The walk
            // checks the element and each ancestor up to and including the screen.
            if (element == null || !(element.layout.width > 0) || !(element.layout.height > 0)) return false;
            for (var at = element; at != null && at != screen.parent; at = at.parent)
                if (at.resolvedStyle.display == DisplayStyle.None ||
                    at.resolvedStyle.visibility == Visibility.Hidden) return false;
            return true;
        }

        private void GuideSeen(MenuScreen screen)
        {
            // Records the guide as seen in the profile and saves at once.
            ScreenGuides.Record(Settings.Profile, screen);
            Settings.Save();
        }

        private void SetupClosed()
        {
            // The notice flag is saved only when the setup reports it showed the placeholder art
            // and the flag was not already set.
            if (Setup.SawPlaceholderArt && !Noticed())
            {
                Settings.Profile.Set("placeholderArtNoticed", true);
                Settings.Save();
            }
            if (Showing == MenuScreen.Dashboard) Reached();
        }

        private void Reached()
        {
            // Marks the setup done only during onboarding, when the setup is closed and the flag
            // is not already set. It is called on every dashboard display and when the setup
            // closes, so reaching the dashboard with the setup closed completes it.
            if (!Onboarding || Setup != null && Setup.Showing || Settings.Profile.Flag("setupDone")) return;
            Settings.Profile.Set("setupDone", true);
            Settings.Save();
        }

        public GuideOverlay Guide { get; private set; }

        /// <summary>The shipped tutorials, in the order the screen lists them.</summary>
        public IReadOnlyList<ShippedTutorial> ShippedTutorials => shipped;

        /// <summary>The tutorial the player came back from, whose successor plays next.</summary>
        public string TutorialAfter { get; private set; }

        /// <summary>
        /// The tutorials that ship, sorted by id, and the dashboard's entry to
        /// them — present only when any ship.
        /// </summary>
        /// <param name="files">One shipped tutorial each, by id.</param>
        public void Ship(IReadOnlyList<ShippedTutorial> files)
        {
            // Sorts a copy by ordinal id, leaving the caller's list unchanged. With no tutorials
            // the dashboard gets a null entry; a tutorials screen already showing is redrawn.
            if (files == null) throw new ArgumentNullException(nameof(files));
            var sorted = new List<ShippedTutorial>(files);
            sorted.Sort((one, other) => string.CompareOrdinal(one.Id, other.Id));
            shipped = sorted;
            Dashboard.Teaches(sorted.Count > 0
                ? () => Show(MenuScreen.Tutorials) : (Action)null);
            if (Showing == MenuScreen.Tutorials)
                Tutorials.Show(shipped, TutorialRecord.Finished(Settings.Profile));
        }

        /// <summary>Where the duel scene is loaded through.</summary>
        public ISceneCrossing Crossing
        {
            // Both properties only pass through to the duel step built with the session.
            get => toTheDuel.Crossing;
            set => toTheDuel.Crossing = value;
        }

        /// <summary>What <see cref="Crossing"/> was asked to open.</summary>
        public string SceneLoaded => toTheDuel.SceneLoaded;

        /// <summary>
        /// Hand a shipped tutorial to the duel scene, or mark it unavailable
        /// when its document does not pass the check.
        /// </summary>
        /// <param name="id">The shipped tutorial chosen.</param>
        public void PlayTutorial(string id)
        {
            // The loop does not stop at the first match, so with duplicate ids the last one is
            // played. An id that does not ship throws.
            ShippedTutorial tutorial = null;
            foreach (var candidate in shipped)
                if (string.Equals(candidate.Id, id, StringComparison.Ordinal)) tutorial = candidate;
            if (tutorial == null)
                throw new ArgumentException("no tutorial ships as " + id, nameof(id));
            var document = tutorial.Document;
            var unreadable = tutorial.Unreadable;
            if (document != null)
            {
                // When a document is present, the check replaces the tutorial's stored unreadable
                // text. A Finished outcome clears it; any other outcome uses the verdict's text.
                var verdict = TutorialCheck.Run(document);
                unreadable = verdict.Outcome == TutorialOutcome.Finished
                    ? null : verdict.ToString();
            }
            if (unreadable != null)
            {
                UnityEngine.Debug.LogWarning($"Badlands tutorial {id} is unavailable: {unreadable}");
                Tutorials.Unavailable(id);
                // Moves to the tutorials screen when the tutorial was chosen elsewhere, such as
                // from the dashboard through PlayFollowingTutorial.
                if (Showing != MenuScreen.Tutorials) Show(MenuScreen.Tutorials);
                return;
            }
            var user = Session.Player;
            // The player's name and avatar are null when nobody is signed in. The duel scene is
            // taken only after the handoff holds the tutorial.
            DuelHandoff.HandOver(new HeldTutorial(id, document, user?.DisplayName,
                user?.Avatar));
            toTheDuel.Take();
        }

        /// <summary>Play the tutorial that follows the one the player came back from.</summary>
        public void PlayFollowingTutorial()
        {
            // The tutorial to follow is consumed once. Its successor is looked up among the
            // shipped ids, and nothing plays when there is none.
            var after = TutorialAfter;
            TutorialAfter = null;
            if (after == null) return;
            var ids = new List<string>();
            foreach (var tutorial in shipped) ids.Add(tutorial.Id);
            var next = TutorialSeries.After(after, ids);
            if (next != null) PlayTutorial(next);
        }

        /// <summary>Record the tutorials the duel reported finishing.</summary>
        /// <param name="ids">The tutorials the duel reported finishing.</param>
        private void Finished(IReadOnlyList<string> ids)
        {
            // An empty report neither writes the profile nor saves it.
            if (ids.Count == 0) return;
            foreach (var id in ids) TutorialRecord.Record(Settings.Profile, id);
            Settings.Save();
        }

        /// <summary>
        /// Copies the catalogue's printings into a new list on every call, describing the base set
        /// first if needed.
        /// </summary>
        private static IReadOnlyList<Badlands.Client.Wire.CatalogueEntry> Printings() =>
            new List<Badlands.Client.Wire.CatalogueEntry>(Catalogue().Printings);

        /// <summary>
        /// Both run before a build too, so the null checks keep them quiet until the stores and
        /// screens exist.
        /// </summary>
        private void OnApplicationFocus(bool hasFocus) => Settings?.Focus(hasFocus);

        private void OnApplicationPause(bool pausing) => Matchmaking?.Paused(pausing);

        /// <summary>
        /// The clock, upkeep and warmup advance on unscaled time; transitions, card art and embers
        /// advance on scaled time. The embers move only while the dashboard shows and reduced
        /// motion is off.
        /// </summary>
        private void Update()
        {
            StartupClock.Frame(Time.unscaledDeltaTime);
            upkeep.Keep(documentRoot, Time.unscaledDeltaTime);
            Transitions?.Tick(Time.deltaTime);
            CardArtLoading?.Advance(Time.deltaTime);
            Warmup?.Advance(Time.unscaledDeltaTime);
            if (Showing == MenuScreen.Dashboard && Settings != null && !Settings.ReduceMotion)
                Dashboard?.Embers.Advance(Time.deltaTime);
        }

        /// <summary>
        /// Carry the root's safe-area clearance to the artwork that bleeds past
        /// it (SafeArea.cs).
        /// </summary>
        public static void Backdrops(VisualElement root)
        {
            // A null root is ignored. With no safe-area insets, the method returns early only when
            // the first "ground" element exists and its left style keyword is Null.
            if (root == null) return;
            if (SafeArea.ClearInsets(root) == Vector4.zero)
            {
                var first = root.Q(null, "ground");
                if (first != null && first.style.left.keyword == StyleKeyword.Null) return;
            }
            // Every ground class bleeds with true and each top-bar backdrop with false. Corner
            // scrims are pulled out by the insets; for example, a top inset of 44 sets their top
            // to -44.
            foreach (var class_name in Grounds)
                root.Query<VisualElement>(null, class_name).ForEach(ground =>
                    SafeArea.Bleed(root, ground, true));
            root.Query<VisualElement>(null, "topbar__backdrop").ForEach(backdrop =>
                SafeArea.Bleed(root, backdrop, false));
            var clear = SafeArea.ClearInsets(root);
            root.Query<VisualElement>(null, "scrim--corner").ForEach(corner =>
            {
                corner.style.right = -clear.z;
                corner.style.top = -clear.y;
            });
        }

        /// <summary>
        /// Destroying the component takes the shell down, which drops its callbacks and background
        /// work.
        /// </summary>
        private void OnDestroy() => TakeDown();

        /// <summary>
        /// Close everything a running shell holds on a scene boundary.
        /// </summary>
        public void TakeDown()
        {
            // Runs only once. The deep-link handler, live-match watching and the player-count poll
            // stop before the session is disposed.
            if (takenDown) return;
            takenDown = true;
            if (listeningForLinks)
            {
                Application.deepLinkActivated -= DeepLinked;
                listeningForLinks = false;
            }
            Matchmaking?.StopWatchingLiveMatches();
            StopCounting();
            Matchmaking?.Closed();
            guideWatch?.Pause();
            Session?.Dispose();
            Login?.StopWaiting();
            Transitions?.Dispose();
            CardArtLoading?.Dispose();
            Warmup?.Dispose();
            SettingsScreen?.Watch(null);
            // Close every back listener on a scene boundary
            backListener?.UnregisterCallback<KeyDownEvent>(BackKey, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<NavigationCancelEvent>(BackNavigation, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<KeyDownEvent>(TurnKey, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<KeyDownEvent>(Withhold, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<KeyUpEvent>(Withhold, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<NavigationMoveEvent>(Withhold, TrickleDown.TrickleDown);
            backListener?.UnregisterCallback<NavigationSubmitEvent>(Withhold, TrickleDown.TrickleDown);
            backListener = null;
        }

        /// <summary>
        /// Show a screen; the screens past sign-in are refused while nobody is
        /// signed in.
        /// </summary>
        public bool Show(MenuScreen screen)
        {
            // An unbuilt shell throws. Every screen but login and register is refused while nobody
            // is signed in, and the back flag is cleared with the refusal.
            if (instances.Count == 0) throw new InvalidOperationException("this shell has not been built");
            if (screen != MenuScreen.Login && screen != MenuScreen.Register && !Session.SignedIn)
            {
                backwards = false;
                return false;
            }
            Display(screen);
            return true;
        }

        /// <summary>
        /// A dialog whose agree action runs the given callback.
        /// </summary>
        public void ShowDialog(string title, string body, Action agreed)
        {
            Dialog.Agreeing(title, body, agreed);
        }

        /// <summary>
        /// A dialog that is only read.
        /// </summary>
        public void ShowDialog(string title, string body)
        {
            Dialog.Reading(title, body);
        }

        /// <summary>Fetch a legal document and show it, or why it could not be read.</summary>
        public async Task ReadLegalAsync(LegalDocumentName document)
        {
            // Shows the document's body when it is published, and otherwise a sentence naming why
            // it could not be read.
            var answer = await Session.LegalAsync(document);
            ShowDialog(MenuDialog.TitleOf(document),
                answer.Outcome == LegalOutcome.Published ? answer.Document.Body : Sentence(answer.Outcome));
        }

        /// <summary>
        /// Only the unreachable case names the session's web server. Every other unpublished
        /// outcome shares the last sentence.
        /// </summary>
        private string Sentence(LegalOutcome outcome)
        {
            switch (outcome)
            {
                case LegalOutcome.NotPublished:
                    return MenuWords.Say("This document hasn't been published on the web server this client is pointed at.");
                case LegalOutcome.Unreachable:
                    return MenuWords.Format("The web server at {0} didn't answer. Check that it is running, and the address under Settings.",
                        new object[] { Session.WebServer });
                default:
                    return MenuWords.Say("The web server answered something this client can't read. Try again, or check the address under Settings.");
            }
        }

        /// <summary>
        /// Prepares the register screen with the account before showing it. ChoosingName below
        /// works the same way.
        /// </summary>
        private void Unverified(string username, string password)
        {
            Register.Unverified(username, password);
            Show(MenuScreen.Register);
        }

        private void ChoosingName(string attempt, bool remember)
        {
            Register.ChoosingName(attempt, remember);
            Show(MenuScreen.Register);
        }

        /// <summary>An overlay filling the root, from its UXML or empty.</summary>
        private VisualElement Overlay(VisualElement root, string name, VisualTreeAsset asset = null)
        {
            // Only the dialog must have a layout. Any other overlay without one becomes an empty
            // element.
            if (name == "Dialog" && asset == null)
                throw new InvalidOperationException("the menu shell has no UXML for the dialog; the scene's MenuShell is missing components/Dialog.uxml. Badlands ▸ Configure project writes it");
            // The overlay ignores picking, so clicks on its empty area reach the screens beneath.
            // Being appended last, each new overlay sits above the earlier ones.
            VisualElement overlay = asset == null ? new VisualElement() : asset.Instantiate();
            MenuWords.Translate(overlay);
            overlay.name = name;
            overlay.AddToClassList(MenusClass);
            overlay.pickingMode = PickingMode.Ignore;
            overlay.style.position = Position.Absolute;
            overlay.style.left = 0f;
            overlay.style.top = 0f;
            overlay.style.right = 0f;
            overlay.style.bottom = 0f;
            root.Add(overlay);
            return overlay;
        }

        /// <summary>The back gesture: close what is open, or go back from the screen.</summary>
        public void Escape()
        {
            // An open overlay takes the gesture first. With no screen showing, nothing happens.
            if (CloseWhatIsOpen()) return;
            if (Showing == null) return;
            var screen = Showing.Value;
            if (screen == MenuScreen.Login)
            {
                Login.GoBack();
                return;
            }
            if (screen == MenuScreen.Register)
            {
                Show(MenuScreen.Login);
                return;
            }
            // Screens with a top bar go back through it. The dashboard has none, so Back there
            // ends after the overlays.
            if (chrome.TryGetValue(screen, out var bar)) bar.GoBack();
        }

        /// <summary>Close whatever is open over the screen; whether anything took the gesture.</summary>
        private bool CloseWhatIsOpen()
        {
            // An open warmup swallows the gesture without closing. The checks run in priority
            // order, and only the first match closes. The last three return whether they closed
            // anything, so the gesture falls through when none did.
            if (Warmup.Open) return true;
            if (Setup != null && Setup.Showing) Setup.GoBack();
            else if (CardArtLoading.Open) CardArtLoading.Dismiss();
            else if (this.UpdatePlate.Showing && !this.UpdatePlate.IsCollapsed) this.UpdatePlate.Decline();
            else if (Dialog.Showing) Dialog.Cancel();
            else if (Guide != null && Guide.Showing) Guide.Skip();
            else if (Showing == MenuScreen.Matchmaking && Matchmaking.LoadingReplay) Matchmaking.GiveUpReplay();
            else if (Showing == MenuScreen.Dashboard && Dashboard.Picking) Dashboard.CloseAvatars();
            else if (Showing == MenuScreen.DeckManager && DeckManager.Asking != default) DeckManager.Cancel();
            else if (Showing == MenuScreen.DeckBuilder && DeckBuilder.Asking) DeckBuilder.Cancel();
            else if (!(Showing == MenuScreen.Settings && SettingsScreen.CloseList()) &&
                     !(Showing == MenuScreen.Rulebook && Rulebook.CloseDrawer()) &&
                     !(Showing == MenuScreen.Collection && CollectionScreen.CloseCard()))
                return false;
            return true;
        }

        private void ListenForBack(VisualElement root)
        {
            // Listens on the panel's visual tree when the root is attached, otherwise on the root.
            // Trickle-down makes these callbacks run before the element that has focus.
            backListener = root.panel?.visualTree ?? root;
            backListener.RegisterCallback<KeyDownEvent>(BackKey, TrickleDown.TrickleDown);
            backListener.RegisterCallback<NavigationCancelEvent>(BackNavigation, TrickleDown.TrickleDown);
            backListener.RegisterCallback<KeyDownEvent>(TurnKey, TrickleDown.TrickleDown);
            backListener.RegisterCallback<KeyDownEvent>(Withhold, TrickleDown.TrickleDown);
            backListener.RegisterCallback<KeyUpEvent>(Withhold, TrickleDown.TrickleDown);
            backListener.RegisterCallback<NavigationMoveEvent>(Withhold, TrickleDown.TrickleDown);
            backListener.RegisterCallback<NavigationSubmitEvent>(Withhold, TrickleDown.TrickleDown);
        }

        /// <summary>Swallow input while the warmup is open or a scene crossing blocks.</summary>
        private void Withhold(EventBase pressed)
        {
            // Stops propagation and has the focus controller ignore the event, so no control moves
            // or submits behind the warmup or a blocking scene crossing.
            if (!Warmup.Open && !SceneCrossing.Blocking) return;
            pressed.StopPropagation();
            backListener.panel?.focusController?.IgnoreEvent(pressed);
        }

        private void BackKey(KeyDownEvent pressed)
        {
            // Only Escape counts as a back key; other keys pass on.
            if (pressed.keyCode == KeyCode.Escape) BackPressed(pressed, true);
        }

        /// <summary>Hand keys to the collection screen while nothing covers it.</summary>
        private void TurnKey(KeyDownEvent pressed)
        {
            // The collection receives keys only while it is showing and no warmup, crossing,
            // setup, card-art loading, dialog or guide covers it. Propagation stops only for keys
            // it reports handling.
            if (Showing != MenuScreen.Collection || Warmup.Open || SceneCrossing.Blocking ||
                Setup != null && Setup.Showing || CardArtLoading.Open || Dialog.Showing ||
                Guide != null && Guide.Showing) return;
            if (CollectionScreen.Key(pressed.keyCode)) pressed.StopPropagation();
        }

        private void BackNavigation(NavigationCancelEvent cancelled)
        {
            // A navigation cancel is the non-key source of the back gesture.
            BackPressed(cancelled, false);
        }

        private void BackPressed(EventBase pressed, bool byKey)
        {
            // Propagation stops even while a scene crossing blocks, so nothing else acts on the
            // gesture.
            pressed.StopPropagation();
            if (SceneCrossing.Blocking) return;
            var frame = Time.frameCount;
            // For example, an Escape key answered on frame 100 followed by a navigation cancel on
            // frame 100 is dropped, and backFrame resets to -1 so that a third event is answered.
            // Two events from the same source on one frame are both answered.
            if (frame == backFrame && byKey != backByKey)
            {
                backFrame = -1;
                return;
            }
            backFrame = frame;
            backByKey = byKey;
            Escape();
        }

        public bool Back()
        {
            // Goes to the dashboard when signed in and to the login screen otherwise, marked as a
            // backward move.
            backwards = true;
            return Show(Session.SignedIn ? MenuScreen.Dashboard : MenuScreen.Login);
        }

        /// <summary>
        /// A signed-in player goes through Show. Anyone else is displayed matchmaking directly,
        /// past the sign-in gate, with the AI format already chosen.
        /// </summary>
        public bool PlayVsAi()
        {
            if (instances.Count == 0) throw new InvalidOperationException("this shell has not been built");
            Matchmaking.ChooseFormat(MatchFormat.VsAi);
            if (Session.SignedIn) return Show(MenuScreen.Matchmaking);
            Display(MenuScreen.Matchmaking);
            return true;
        }

        public void EditCards()
        {
            // The builder opens a deck only when one is selected. Done returns to the deck
            // manager.
            if (DeckManager.Selected != null) DeckBuilder.Open(DeckManager.Selected.Id);
            DeckBuilderReturn = MenuScreen.DeckManager;
            Show(MenuScreen.DeckBuilder);
        }

        public bool EditDeckFromMatchmaking(string deckId)
        {
            // Done returns to matchmaking. Display resets this return to the deck manager once the
            // builder is left.
            DeckBuilder.Open(deckId);
            DeckBuilderReturn = MenuScreen.Matchmaking;
            return Show(MenuScreen.DeckBuilder);
        }

        public bool BackFromTheDeckBuilder()
        {
            // Goes back to whichever screen opened the builder.
            backwards = true;
            return Show(DeckBuilderReturn);
        }

        /// <summary>
        /// A save returns to matchmaking only when the builder was opened from there; otherwise it
        /// reports false and the builder stays.
        /// </summary>
        private bool SavedInTheDeckBuilder() =>
            DeckBuilderReturn == MenuScreen.Matchmaking && BackFromTheDeckBuilder();

        public bool BackToTheDeckManager()
        {
            // A backward move to the deck manager, subject to the sign-in gate.
            backwards = true;
            return Show(MenuScreen.DeckManager);
        }

        public async Task SignOutAsync()
        {
            // Matchmaking is left before the session signs out, then the dashboard is cleared. The
            // login screen is shown through Display, which has no sign-in gate.
            await Matchmaking.LeaveAsync();
            await Session.SignOutAsync();
            Dashboard.Clear();
            Display(MenuScreen.Login);
        }

        /// <summary>
        /// Without PanelSettings there is no root, so the error is logged and nothing builds.
        /// Otherwise the build runs under the process warmup and then Online runs.
        /// </summary>
        private IEnumerator Start()
        {
            var document = GetComponent<UIDocument>();
            var root = document.rootVisualElement;
            if (root == null)
            {
                UnityEngine.Debug.LogError("the menu shell's UIDocument has no root to build into — it has no PanelSettings", this);
                yield break;
            }
            TouchLayout.Prepare(document, true);
            var launch = Launch(root, WarmupSource.ForTheProcess(),
                new Func<IEnumerable>(() => Launched(root)), Online);
            while (launch.MoveNext()) yield return launch.Current;
        }

        private IEnumerable Launched(VisualElement root)
        {
            // A launched build leaves the store to be filled when it is first shown. documentRoot
            // is set only after every step has run.
            storeLater = true;
            foreach (var step in BuildSteps(root)) yield return step;
            documentRoot = root;
        }

        /// <summary>
        /// A plain build action becomes a one-step sequence. A null action stays null, so the other
        /// overload throws.
        /// </summary>
        public IEnumerator Launch(VisualElement root, IWarmupSource source, Action build, Action then)
        {
            Func<IEnumerable> steps = null;
            if (build != null) steps = () => Once(build);
            return Launch(root, source, steps, then);
        }

        /// <summary>
        /// Open the splash ahead of the build when the warmup opens, build
        /// step by step under it, then start the warmup and whatever follows.
        /// </summary>
        public IEnumerator Launch(VisualElement root, IWarmupSource source, Func<IEnumerable> build, Action then)
        {
            // A splash is shown only when the warmup will open and the root has a parent to hold
            // it.
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (build == null) throw new ArgumentNullException(nameof(build));
            var opening = WarmupLoadingScreen.Opens(source) ? Opening(root) : null;
            var openedAt = Time.realtimeSinceStartupAsDouble;
            if (opening != null)
            {
                // Sounds are deferred and one frame is yielded so the splash draws before any
                // build work.
                Sounds.Defer();
                StartupClock.Doing("opening");
                yield return null;
                StartupClock.FirstFrame();
            }
            var spot = opening?.Q("spot");
            var stepping = build().GetEnumerator();
            while (stepping.MoveNext())
            {
                // Without a splash no frames are yielded, so every step, including the wait for
                // the described set, runs back to back here.
                if (opening == null) continue;
                yield return null;
                // The loading spot moves by the seconds elapsed since the splash opened.
                LoadingIndicator.Move(spot, (float)(Time.realtimeSinceStartupAsDouble - openedAt));
            }
            StartupClock.Built();
            var mark = Time.realtimeSinceStartupAsDouble;
            // The warmup starts before the splash is removed, so one loading screen follows the
            // other.
            StartWarmup(source);
            StartupClock.Took("opening the startup loading screen", mark);
            if (opening != null)
            {
                // Setting StyleKeyword.Null clears the inline display that Opening set, so the
                // root shows again.
                opening.RemoveFromHierarchy();
                root.style.display = StyleKeyword.Null;
                if (documentRoot != null) upkeep.Keep(documentRoot, 0f);
            }
            mark = Time.realtimeSinceStartupAsDouble;
            // The follow-up runs after the warmup has started, so Online sees Warmup.Open as it
            // stands.
            then?.Invoke();
            StartupClock.Took("what follows the build", mark);
            StartupClock.Doing(MenusClass);
        }

        private void FillStore()
        {
            // Drains every section at once, without yielding frames.
            foreach (var section in Store.Filling()) { }
        }

        private static IEnumerable Once(Action build)
        {
            // Runs the whole build on the first step and yields nothing.
            build();
            yield break;
        }

        /// <summary>The splash shown beside the hidden root while the menus build.</summary>
        private VisualElement Opening(VisualElement root)
        {
            // A root without a parent gets no splash, and Launch then runs unseen.
            var parent = root.parent;
            if (parent == null) return null;
            VisualElement opening = Required(warmupLoading, "components/WarmupLoading.uxml").Instantiate();
            opening.name = OpeningName;
            opening.pickingMode = PickingMode.Ignore;
            opening.style.position = Position.Absolute;
            opening.style.left = 0f;
            opening.style.top = 0f;
            opening.style.right = 0f;
            opening.style.bottom = 0f;
            // The splash reuses the warmup layout with its stage hidden, its fill at 0% and its
            // spot at the start. The root is hidden until Launch removes the splash.
            opening.Q("stage").style.display = DisplayStyle.None;
            opening.Q("fill").style.width = Length.Percent(0f);
            LoadingIndicator.Move(opening.Q("spot"), 0f);
            parent.Add(opening);
            root.style.display = DisplayStyle.None;
            return opening;
        }

        /// <summary>
        /// Card art, the client update and onboarding start in that order, each timed. Then a
        /// following tutorial may play and transitions are driven. Up runs now unless the warmup is
        /// open, in which case WarmedUp runs it later.
        /// </summary>
        private void Online()
        {
            var mark = Time.realtimeSinceStartupAsDouble;
            StartCardArt(CardArtDownloader.ForThePlayer());
            StartupClock.Took("starting the card art", mark);
            mark = Time.realtimeSinceStartupAsDouble;
            StartClientUpdate(ClientUpdate.ForThePlayer());
            StartupClock.Took("starting the client update", mark);
            mark = Time.realtimeSinceStartupAsDouble;
            StartOnboarding();
            StartupClock.Took("starting the onboarding", mark);
            PlayFollowingTutorial();
            Transitions.Driven = true;
            upDue = true;
            if (!Warmup.Open) Up();
            SceneCrossing.Ready();
        }

        private void Up()
        {
            // Reports only once, when Online has made it due.
            if (!upDue) return;
            upDue = false;
            MenusUp = true;
            UnityEngine.Debug.Log($"Badlands menus up in scene '{gameObject.scene.name}' with " +
                $"{instances.Count} screens, showing {Showing}");
            StartupClock.Report(DeviceTier.Current, SystemInfo.graphicsDeviceType);
            Sounds.LoadAhead();
        }

        private static VisualTreeAsset Required(VisualTreeAsset asset, string called)
        {
            // Returns the asset unchanged and throws when it is missing, naming the expected file.
            if (asset == null)
                throw new InvalidOperationException("the menu shell has no UXML for " + called + "; the scene's MenuShell is missing a component. Badlands ▸ Configure project writes them");
            return asset;
        }

        private PanelSettings DocumentPanel()
        {
            // Null when the component holds no UIDocument.
            var document = GetComponent<UIDocument>();
            return document == null ? null : document.panelSettings;
        }

        private void Place(MenuScreen screen, VisualTreeAsset asset, VisualElement root)
        {
            // Screens start hidden; only Display shows one.
            if (asset == null)
                throw new InvalidOperationException("the menu shell has no UXML for " + screen + "; the scene's MenuShell is missing a screen. Badlands ▸ Configure project writes them");
            var instance = Instantiated(asset, screen.ToString());
            instance.style.display = DisplayStyle.None;
            root.Add(instance);
            instances[screen] = instance;
        }

        internal static TemplateContainer Instantiated(VisualTreeAsset asset, string name)
        {
            // Every instance is translated, named, tagged with the menus class and set to grow
            // into its parent.
            var instance = asset.Instantiate();
            MenuWords.Translate(instance);
            instance.name = name;
            instance.AddToClassList(MenusClass);
            instance.style.flexGrow = 1f;
            return instance;
        }

        /// <summary>Switch to a screen, closing what belongs to the one left.</summary>
        private void Display(MenuScreen screen)
        {
            // Leaving matchmaking, the dashboard or the deck builder closes their work. Any dialog
            // is cancelled, the update plate is told the screen changed, and a guide for another
            // screen leaves.
            var from = Showing;
            if (Showing == MenuScreen.Matchmaking && screen != MenuScreen.Matchmaking) Matchmaking.Left();
            if (Showing == MenuScreen.Dashboard && screen != MenuScreen.Dashboard) StopCounting();
            if (Showing == MenuScreen.DeckBuilder && screen != MenuScreen.DeckBuilder)
                DeckBuilderReturn = MenuScreen.DeckManager;
            Dialog?.Cancel();
            this.UpdatePlate?.Left();
            if (Guide != null && Guide.Showing && Guide.Screen != screen) Guide.Leave();
            // The previous transition is settled before the visibility changes and the next one
            // begins.
            Transitions?.Settle();
            if (screen == MenuScreen.Store) FillStore();
            // Exactly one screen is shown with Flex; every other screen is set to None.
            foreach (var pair in instances)
                pair.Value.style.display = pair.Key == screen ? DisplayStyle.Flex : DisplayStyle.None;
            Showing = screen;
            if (screen == MenuScreen.Dashboard) Reached();
            if (Guide != null) Due(screen);
            // Each dashboard display requests the news again. It cancels any running poll and
            // starts a new generation; for example, countings going from 3 to 4 makes poll 3 stop
            // at its next check.
            if (screen == MenuScreen.Dashboard)
            {
                Announcing = AnnounceAsync();
                StopCounting();
                counts = new CancellationTokenSource();
                Counting = CountAsync(++countings, counts.Token);
            }
            // Each screen refreshes whenever it is displayed, even when it was already showing.
            switch (screen)
            {
                case MenuScreen.Login: Login.Shown(); break;
                case MenuScreen.Register: Register.Shown(); break;
                case MenuScreen.DeckManager: DeckManager.Refresh(); break;
                case MenuScreen.DeckBuilder: DeckBuilder.Refresh(); break;
                case MenuScreen.Settings: SettingsScreen.Refresh(); break;
                case MenuScreen.Store: Store.Refresh(); break;
                case MenuScreen.Tutorials:
                    Tutorials.Show(shipped, TutorialRecord.Finished(Settings.Profile));
                    break;
                case MenuScreen.Collection: CollectionScreen.Shown(); break;
                case MenuScreen.Rulebook: Rulebook.Refresh(); break;
                case MenuScreen.Matchmaking: Matchmaking.Refresh(); break;
            }
            // The back flag is consumed. A transition and a sound play only when moving from
            // another screen; arriving on the dashboard from login or register plays the
            // login-success cue.
            var back = backwards;
            backwards = false;
            if (from.HasValue && from.Value != screen)
            {
                Transitions.Begin(from.Value, screen, back);
                Sounds.Play(screen == MenuScreen.Dashboard &&
                    (from.Value == MenuScreen.Login || from.Value == MenuScreen.Register)
                    ? SoundCue.LoginSuccess : SoundCue.ScreenTransition);
            }
        }

        /// <summary>
        /// The catalogue and the fingerprint both come from the one described base set.
        /// </summary>
        private static CardCatalogue Catalogue() => Described().Catalogue;

        private static string Fingerprint() => Described().Fingerprint;

        /// <summary>The base set: as described ahead, or described now.</summary>
        private static CataloguedCardSet Described()
        {
            // The cached set wins. A pending worker task is taken and cleared, then waited on
            // synchronously.
            if (known != null) return known;
            var pending = describing;
            describing = null;
            if (pending != null)
            {
                try
                {
                    known = pending.GetAwaiter().GetResult();
                }
                catch (Exception failure)
                {
                    // A failed worker description is logged, and the set is then described on the
                    // calling thread from the built-in opening document.
                    UnityEngine.Debug.LogWarning("Badlands boot: the card set described ahead failed, so it is described now — " + failure.Message);
                }
            }
            return known ?? (known = StagedBaseSet.Describe(BaseSetOpening.Document()));
        }

        /// <summary>Describe the base set on a worker, ahead of the build that needs it.</summary>
        public static void DescribeAhead(string openingDocument)
        {
            // A null document throws. A description starts only when none is cached or pending, so
            // repeated calls are ignored.
            if (openingDocument == null) throw new ArgumentNullException(nameof(openingDocument));
            if (known == null && describing == null)
                describing = Task.Run(() => StagedBaseSet.Describe(openingDocument));
        }

        private void SignedIn()
        {
            // The dashboard shows the player before the switch, and the import is offered once the
            // dashboard is showing.
            Dashboard.Show(Session.Player);
            importDue = true;
            Show(MenuScreen.Dashboard);
            OfferImport();
        }

        /// <summary>Offer to import the decks this device holds from before accounts kept them.</summary>
        public void OfferImport()
        {
            // The due mark clears even when nothing waits, which releases the news hold.
            importDue = false;
            if (!Decks.ImportWaiting) return;
            Dialog.Offering(MenuWords.Say(ImportTitle), MenuWords.Say(ImportSentence), ImportWord, NotNowWord,
                Import, Decks.DeclineImport, DialogSize.Document);
        }

        private void Import()
        {
            // The import is given the profile's active deck. Matchmaking redraws its deck if it is
            // showing.
            Decks.Import(Settings.Profile.Text("activeDeck"));
            if (Showing == MenuScreen.Matchmaking) Matchmaking.ShowDeck();
        }

        /// <summary>Tell the player the servers can't be reached, with a retry.</summary>
        public void Offline(Func<Task> retry)
        {
            // Each retry's task replaces Retrying. ResumeSessionAsync passes itself as the retry,
            // so an unreachable server can be retried repeatedly.
            if (retry == null) throw new ArgumentNullException(nameof(retry));
            Dialog.Offering(MenuWords.Say(OfflineTitle), MenuWords.Say(OfflineSentence), RetryWord, CloseWord,
                () => Retrying = retry(), () => { }, DialogSize.Brief);
        }

        private async Task AnnounceAsync()
        {
            // An unset interface language sends a null code. An unreachable server gives no post
            // quietly, and a protocol error is logged. Any other exception ends the task stored in
            // Announcing.
            var asked = ++announcements;
            NewsPost post = null;
            if (News != null)
            {
                var language = MenuWords.Language;
                try
                {
                    post = await News(language == default ? null : Narration.Code(language));
                }
                catch (WebUnreachableException)
                {
                    post = null;
                }
                catch (WebProtocolException failure)
                {
                    UnityEngine.Debug.LogWarning(failure.Message);
                    post = null;
                }
            }
            // Dropped after take down or when a newer request has started. Otherwise the dashboard
            // shows the post, which may be null.
            if (takenDown || asked != announcements) return;
            Dashboard.Announce(post);
            // The post opens by itself only on the dashboard, only for an id other than the last
            // one seen, and only when nothing holds the news back.
            if (post == null || Showing != MenuScreen.Dashboard ||
                post.Id == Settings.Profile.Text("newsSeen") || NewsHeldBack()) return;
            ReadNews(post);
        }

        private async Task CountAsync(int poll, CancellationToken stopping)
        {
            // Clears the count before the first answer. With no Population source, the poll ends
            // here.
            Dashboard.Count(null);
            if (Population == null) return;
            do
            {
                PopulationView population;
                try
                {
                    population = await Population(stopping);
                }
                catch (OperationCanceledException) when (stopping.IsCancellationRequested)
                {
                    break;
                }
                catch (WebProtocolException failure)
                {
                    UnityEngine.Debug.LogWarning(failure.Message);
                    population = null;
                }
                catch (Exception)
                {
                    population = null;
                }
                // Results are dropped after take down, after cancellation, or once a newer poll
                // has started.
                if (takenDown || stopping.IsCancellationRequested || poll != countings) return;
                Dashboard.Count(population);
                // The server's wait is used when positive; otherwise CountRetry is. For example, a
                // PollAfter of 30 s waits 30 s, while zero or no answer waits 15 s.
                var wait = population != null && population.PollAfter > TimeSpan.Zero
                    ? population.PollAfter : CountRetry;
                try
                {
                    await CountWait(wait, stopping);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            } while (!takenDown && !stopping.IsCancellationRequested && poll == countings);
        }

        private void StopCounting()
        {
            // Cancelling wakes the running loop from its wait; the field clears so the next
            // display makes a fresh source.
            counts?.Cancel();
            counts = null;
        }

        /// <summary>Whether something else open holds the news back.</summary>
        private bool NewsHeldBack() =>
            Dialog.Showing || this.UpdatePlate.Showing && !this.UpdatePlate.IsCollapsed ||
            Setup != null && Setup.Showing || Guide != null && Guide.Showing ||
            importDue && Decks.ImportWaiting;

        /// <summary>Show a news post and remember it as read.</summary>
        public void ReadNews(NewsPost post)
        {
            // The post is recorded as seen and saved before it opens, so AnnounceAsync does not
            // open it again.
            if (post == null) throw new ArgumentNullException(nameof(post));
            Settings.Profile.Set("newsSeen", post.Id);
            Settings.Save();
            Dialog.ReadingPlain(post.Title, NewsText(post));
        }

        /// <summary>A news post as plain text: its body, then its sections or notes as bullets.</summary>
        public static string NewsText(NewsPost post)
        {
            if (post == null) throw new ArgumentNullException(nameof(post));
            // For example, body "Hi" with no sections and notes "a" and "b" gives "Hi", a blank
            // line, "• a" and "• b", joined by newlines.
            var lines = new List<string>();
            if (!string.IsNullOrEmpty(post.Body)) lines.Add(post.Body);
            // Sections replace the post's own notes. Each section starts a paragraph, then its
            // label, then each group's name and bulleted notes.
            if (post.Sections.Count > 0)
            {
                foreach (var section in post.Sections)
                {
                    Paragraph(lines);
                    if (!string.IsNullOrEmpty(section.Label)) lines.Add(section.Label);
                    foreach (var part in section.Groups)
                    {
                        if (!string.IsNullOrEmpty(part.Name)) lines.Add(part.Name);
                        Bullets(lines, part.Notes);
                    }
                }
            }
            else
            {
                Paragraph(lines);
                Bullets(lines, post.Notes);
            }
            // Trimming newlines drops a blank line left at either end, such as the paragraph break
            // after a body with no notes.
            return string.Join("\n", lines).Trim('\n');
        }

        private static void Bullets(List<string> lines, IReadOnlyList<string> notes)
        {
            // One bullet line per note, in order.
            foreach (var note in notes) lines.Add(NewsBullet + note);
        }

        private static void Paragraph(List<string> lines)
        {
            // Adds a blank line only after non-empty text, so no paragraph ever starts the list or
            // doubles a blank.
            if (lines.Count > 0 && lines[lines.Count - 1].Length > 0) lines.Add(string.Empty);
        }

        /// <summary>
        /// Every request goes through one NewsLink, created on first use.
        /// </summary>
        private static Task<NewsPost> Website(string language) =>
            (website ?? (website = new NewsLink())).LatestAsync(language, default);

        private async Task ResumeAsync()
        {
            // When no stored session comes back, login resumes a provider sign-in that may still
            // be pending.
            if (!await ResumeSessionAsync())
                ProviderResume = Login.ResumePendingAsync();
        }

        private async Task<bool> ResumeSessionAsync()
        {
            // A resumed session lands on the dashboard and offers the import.
            var outcome = await Session.ResumeAsync();
            if (outcome == ResumeOutcome.Resumed)
            {
                Dashboard.Show(Session.Player);
                importDue = true;
                Show(MenuScreen.Dashboard);
                OfferImport();
                return true;
            }
            // Any other outcome goes to the login screen. The offline dialog opens only when the
            // server was unreachable and login is still showing.
            Login.Resumed(outcome);
            if (outcome == ResumeOutcome.Unreachable && Showing == MenuScreen.Login)
                Offline(ResumeSessionAsync);
            return false;
        }

        private async Task RereadAsync()
        {
            // A resumed reread refreshes the dashboard and, when matchmaking shows, its record. An
            // ended session returns to login. Any other outcome leaves the current screen as it
            // is.
            var outcome = await Session.RereadAsync();
            if (outcome == ResumeOutcome.Resumed)
            {
                Dashboard.Show(Session.Player);
                if (Showing == MenuScreen.Matchmaking) Matchmaking.ShowRecord();
            }
            else if (outcome == ResumeOutcome.Ended)
            {
                Dashboard.Clear();
                Display(MenuScreen.Login);
                Login.Resumed(outcome);
            }
        }
    }
}
