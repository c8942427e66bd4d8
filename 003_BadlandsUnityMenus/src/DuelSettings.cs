using System;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The settings screen grafted over a duel: a document of its own, on a copy of the duel's
    /// panel settings sorted above it, holding the menus' settings tree behind a scrim. The duel's
    /// cog and Esc open it through <see cref="Serve"/>.
    /// </summary>
    [AddComponentMenu("Badlands/Duel Settings")]
    [ExecuteAlways]
    public sealed class DuelSettings : MonoBehaviour, IDuelCover
    {
        /// <summary>
        /// The class the settings tree's ground element wears instead of its own: a full-bleed
        /// ground above the duel that eats its clicks while open.
        /// </summary>
        public const string ScrimClass = "duel-settings__scrim";

        [SerializeField] private VisualTreeAsset settings;

        [SerializeField] private AudioMixer mixer;

        private DuelUi duel;
        private UIDocument document;
        private VisualElement tree;
        private bool open;
        private readonly MenuUpkeep upkeep = new MenuUpkeep();

        /// <summary>The panel settings the grafted document reads, a copy of the duel's sorted above it and laid out for touch when the profile asks. Null until built.</summary>
        public PanelSettings Panel { get; private set; }

        /// <summary>The document's root, holding the settings tree once built.</summary>
        public VisualElement Root { get; private set; }

        /// <summary>The store the settings commit through: the one handed to <see cref="Build(PanelSettings, SettingsStore, DeckStore, float, float, float)"/>, or this game's own at persistentDataPath.</summary>
        public SettingsStore Store { get; private set; }

        /// <summary>The decks store the settings work on.</summary>
        public DeckStore Decks { get; private set; }

        /// <summary>The settings tree's code, opened for the duel. Null until <see cref="Build()"/> has run.</summary>
        public SettingsScreen SettingsScreen { get; private set; }

        /// <inheritdoc/>
        public bool Covering => open;

        /// <summary>
        /// Joins a duel's host, so its cog opens this screen and it counts this as its cover,
        /// after detaching the host it held. Passed null, it only detaches.
        /// </summary>
        public void Serve(DuelUi host)
        {
            // Unhooks the previous host first, so serving a second duel never leaves the old one
            // raising Open or still holding this as its cover.
            if (duel != null)
            {
                duel.SettingsRequested -= Open;
                // Clears the cover only when it is still this one, so a cover another component
                // has since installed is left alone.
                if (ReferenceEquals(duel.Cover, this)) duel.Cover = null;
            }
            duel = host;
            if (duel != null)
            {
                duel.SettingsRequested += Open;
                duel.Cover = this;
            }
        }

        /// <summary>Opens the settings over the duel, building them first when they have not been built.</summary>
        public void Open()
        {
            if (SettingsScreen == null)
            {
                Build();
                // Build warns and returns without a screen when there is no duel document, panel
                // settings or settings tree; Open then stays closed rather than touching a null
                // tree.
                if (SettingsScreen == null) return;
            }
            open = true;
            tree.style.display = DisplayStyle.Flex;
            SettingsScreen.Refresh();
        }

        /// <summary>Closes any open list and hides the settings.</summary>
        public void Close()
        {
            if (SettingsScreen == null) return;
            SettingsScreen.CloseList();
            open = false;
            tree.style.display = DisplayStyle.None;
        }

        /// <summary>Closes an open list if there is one, otherwise closes the settings.</summary>
        public void Back()
        {
            if (SettingsScreen == null) return;
            // CloseList reports whether a list was open, so Back closes one layer at a time: an
            // open list first, the whole screen on the next press.
            if (SettingsScreen.CloseList()) return;
            Close();
        }

        /// <summary>
        /// Grafts the settings over the duel's own document: its panel settings, the store already
        /// held or this game's own, the decks at persistentDataPath and the screen's metrics.
        /// Warns and builds nothing when there is no duel document or no settings tree.
        /// </summary>
        public void Build()
        {
            var host = duel == null ? null : duel.GetComponent<UIDocument>();
            if (host == null || host.panelSettings == null || settings == null)
            {
                Debug.LogWarning("the duel's settings have no duel display to lie over, or no screens/Settings.uxml, so the cog opens nothing. " + "Badlands ▸ Bring the staged scene's duel UI up to date wires both", this);
                return;
            }
            // The longer screen side goes in as wide and the shorter as tall, so a phone held
            // either way reads the same metrics.
            Build(host.panelSettings, Store ?? Opened(), DeckStore.AtPersistentDataPath(), Screen.dpi, Mathf.Max(Screen.width, Screen.height), Mathf.Min(Screen.width, Screen.height));
        }

        /// <summary>
        /// Grafts the settings over the given panel settings: copies them for this component's own
        /// document sorted above, lays the copy out for touch when the store's profile asks, opens
        /// the carried account's decks, adds the settings tree hidden behind its scrim and joins the
        /// store to the root.
        /// </summary>
        public void Build(PanelSettings shared, SettingsStore store, DeckStore decks, float dpi, float widePixels, float tallPixels)
        {
            if (shared == null) throw new ArgumentNullException(nameof(shared));
            if (store == null) throw new ArgumentNullException(nameof(store));
            if (decks == null) throw new ArgumentNullException(nameof(decks));
            // Building twice would add a second document and a second panel copy, so a repeat call
            // throws rather than stacking grafts.
            if (SettingsScreen != null) throw new InvalidOperationException("the duel's settings have already been built");
            if (settings == null) throw new InvalidOperationException("the duel's settings have no UXML for screens/Settings.uxml. Badlands ▸ Bring the staged scene's duel UI up to date writes it");
            Panel = TouchLayout.Copy(shared);
            Panel.name = "duel settings panel";
            // One above the duel's sorting order puts this panel in front of the duel's, so the
            // scrim can dim it and take its clicks.
            Panel.sortingOrder = shared.sortingOrder + 1f;
            var touch = store.Profile.Touch;
            // Laid out once on the bare panel before the document exists, then again below, with
            // the root, which only exists after the document is built.
            if (touch) TouchLayout.Lay(Panel, null, dpi, widePixels, tallPixels, true);
            var holder = new GameObject("Duel settings document") { hideFlags = HideFlags.DontSave };
            // The holder stays inactive while the UIDocument is added and given its panel, and is
            // activated only once its panel is set, so the document comes up on this panel rather
            // than on none.
            holder.SetActive(false);
            holder.transform.SetParent(transform, false);
            document = holder.AddComponent<UIDocument>();
            document.panelSettings = Panel;
            holder.SetActive(true);
            Root = document.rootVisualElement;
            if (touch) TouchLayout.Lay(Panel, Root, dpi, widePixels, tallPixels, true);
            Store = store;
            Decks = decks;
            var re = MenuSession.CarriedAccount;
            if (re != null) decks.Open(re, null);
            tree = MenuShell.Instantiated(settings, MenuScreen.Settings.ToString());
            Scrim(tree);
            // The tree starts hidden; only Open shows it, so building from Start or Open never
            // flashes the settings over the duel.
            tree.style.display = DisplayStyle.None;
            Root.Add(tree);
            // The store is attached only after the tree is in the root, so it reaches the settings
            // elements that were just added.
            store.Attach(Root);
            InterfaceSounds.Attach(Root, hovering: true);
            SettingsScreen = new SettingsScreen(tree, new PlaceholderRegistry(), store, decks, Closed);
            SettingsScreen.InTheDuel();
            store.Displayed();
            store.Apply();
            // Reapplies the type scale whenever the root's geometry changes, since that scale
            // depends on a size known only after layout.
            Root.RegisterCallback<GeometryChangedEvent>(_ => store.ApplyTypeScale());
        }

        /// <summary>
        /// This game's own settings store at persistentDataPath, driving the mixer's levels when a
        /// mixer is set, and the screen's display.
        /// </summary>
        private SettingsStore Opened() => SettingsStore.AtPersistentDataPath(new SettingsTargets { Mixer = mixer == null ? null : new MixerLevels(mixer), Display = new ScreenDisplay() });

        /// <summary>
        /// Restyles the settings tree's ground element as the duel's scrim: the ground class swapped
        /// for <see cref="ScrimClass"/>, and picked by hit tests so it takes the clicks meant for the
        /// duel beneath.
        /// </summary>
        private static void Scrim(VisualElement settingsTree)
        {
            var ground = settingsTree.Q("ground");
            if (ground == null) return;
            ground.RemoveFromClassList("ground");
            ground.AddToClassList(ScrimClass);
            // Position picking makes the full-bleed scrim catch the clicks aimed at the duel
            // beneath, which is what keeps the duel inert while open.
            ground.pickingMode = PickingMode.Position;
        }

        /// <summary>The settings screen's way out: closes the settings and reports it handled.</summary>
        private bool Closed()
        {
            Close();
            return true;
        }

        // In play, serves the scene's duel host when none was served, and opens this game's own
        // settings store when none was handed.
        private void Start()
        {
            // ExecuteAlways runs Start in the editor too; without this guard, editing the scene
            // would serve a host and open a store on disk.
            if (!Application.isPlaying) return;
            if (duel == null) Serve(FindAnyObjectByType<DuelUi>());
            Store = Store ?? Opened();
        }

        // While open in play, keeps the root's upkeep on the unscaled clock.
        private void Update()
        {
            // Unscaled time keeps the menu's upkeep running even when the duel has paused or
            // slowed the game clock.
            if (open && Application.isPlaying) upkeep.Keep(Root, Time.unscaledDeltaTime);
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            Store?.Focus(hasFocus);
        }

        /// <summary>
        /// Reverts a pending resolution change, detaches the host and destroys the panel settings
        /// copy this component built.
        /// </summary>
        private void OnDestroy()
        {
            // A resolution change still awaiting confirmation is reverted, so destroying the
            // screen never leaves the display at an unconfirmed size.
            if (SettingsScreen != null && SettingsScreen.PendingResolution != null) SettingsScreen.RevertResolution();
            Serve(null);
            // The document is pointed away from the panel copy before the copy is destroyed, so it
            // no longer reads a destroyed asset.
            if (document != null) document.panelSettings = null;
            if (Panel != null)
            {
                // Destroy is deferred and play-only; in the editor, where ExecuteAlways also runs
                // this, DestroyImmediate is the one that works.
                if (Application.isPlaying) Destroy(Panel);
                else DestroyImmediate(Panel);
                Panel = null;
            }
        }
    }
}
