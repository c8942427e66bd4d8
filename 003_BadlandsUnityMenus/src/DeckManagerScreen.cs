using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The Deck Manager: the decks this player keeps and the delivery each one is dressed with.
    /// </summary>
    /// <remarks>
    /// An unreadable deck file is left alone on disk and left out of the list, and the screen
    /// says how many there were. With no selection the case opens on the active deck, and
    /// failing that on the first deck. A failed import is shown through the share overlay.
    /// </remarks>
    public sealed class DeckManagerScreen
    {
        public const string NoDecks = "NO DECKS YET";
        public const string NoArena = "NO ARENA";
        public const string NotOwnedReadout = "NOT OWNED";
        public const string NewEntry = "+ NEW DECK";
        public const string ImportWord = "IMPORT";
        public const string NewDeckName = "NEW DECK";
        public const string CopySuffix = " COPY";
        public const string CopyName = "{0} COPY";
        public const string PickACard = "Choose Featured Card ";
        public const string PickACardLine = "Choose Featured Card {0}";
        public const string FeaturedLine = "FEATURED — SLOT {0}";
        /// <summary>
        /// 5/7 is the same ratio as the fan's 220 × 308 panels.
        /// </summary>
        public const float CardSlotAspect = 5f / 7f;
        public const float CornerRadiusPercent = 2f;
        public const string SetActive = "SET ACTIVE";
        public const string IsActive = "ACTIVE DECK";
        // The eye's resource, loaded when the eye is built, so a missing resource only
        // costs this screen its icon.
        public const string PreviewIconResource = "reveal";
        private static string previewed;

        // A preview is a handoff across scenes via a static: the duel reads and clears it
        // through TakePreviewed.

        private readonly DeckStore decks;
        /// <summary>
        /// The catalogue is fetched through this delegate only once, by Guidance.
        /// </summary>
        private readonly Func<Badlands.Client.Wire.CardCatalogue> catalogue;
        private readonly MenuSession session;
        private readonly Action editCards;

        private readonly Label deckName;
        private readonly ScrollView list;
        private readonly VisualElement pool;
        // The stage above the pool, and the tile whose glow is showing.
        private VisualElement poolLight;
        private VisualElement lit;
        private readonly Label metaLine;
        private readonly Label slotHint;
        private readonly Label matName;
        private readonly Label sleeveName;
        private readonly Label featuredLabel;
        private readonly Label listCount;
        private readonly Label activeLabel;
        private readonly VisualElement playmat;
        private readonly VisualElement matSleeve;
        private readonly VisualElement sleeveSlots;
        private readonly bool touch;
        private readonly List<VisualElement> fanSlots = new List<VisualElement>();
        private readonly List<VisualElement> fanShades = new List<VisualElement>();
        private readonly List<VisualElement> fanGlows = new List<VisualElement>();
        private readonly VisualElement slotDots;
        private readonly List<VisualElement> dots = new List<VisualElement>();
        private readonly VisualElement mats;
        private readonly VisualElement arenas;
        private readonly VisualElement overlay;
        // The preview's crossing into the duel scene.
        private readonly DuelSceneStep toTheDuel;
        private readonly Label overlayTitle;
        private readonly TextField overlayField;
        private readonly Label overlayConfirm;
        private readonly Dictionary<string, VisualElement> rows = new Dictionary<string, VisualElement>(StringComparer.Ordinal);

        private IReadOnlyList<DeckDocument> loaded = new DeckDocument[0];
        private DeckGuidance guidance;
        private bool catalogueAsked;
        private string promptDeck;

        public const string CellClass = "deck-cell";
        public const string CellSelectedClass = "mm-deck--selected";
        // The sleeve card's width in a deck cell.
        private const float SleeveWide = 35f;
        public const string FeatureTileClass = "feature-tile";
        public const string NoArenaRow = "arena-none";
        public const string PreviewClass = "deck-preview";
        public const string PreviewName = "preview";
        public const string FanClass = "fan-card";
        // The featured fan: three 220 x 308 panels at a 200 pitch with 20 of overlap
        // between them, resting at 195 of 220 so the raised card stands taller.
        private const float FanWidth = 220f;
        private const float FanHeight = 308f;
        private const float FanOverlap = 20f;
        /// <summary>
        /// About 0.886. Resting cards are drawn smaller than the raised card.
        /// </summary>
        private const float FanRest = 195f / FanWidth;
        public const string DotClass = "slot-pill";
        // The pill: six wide at rest, eighteen wide under the slot in hand, six high.
        private const float DotHeight = 6f;
        private const float DotWide = 18f;
        // The dot's touch target, fixed whether the dot is at rest or selected.
        private const float DotTarget = 26f;
        private const float DotPitch = 20f;

        public DeckManagerScreen(
            VisualElement root,
            DeckStore store,
            Func<Badlands.Client.Wire.CardCatalogue> catalogue,
            MenuSession session,
            Action editCards,
            Func<bool> back)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            this.decks = store ?? throw new ArgumentNullException(nameof(store));
            this.catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.editCards = editCards ?? throw new ArgumentNullException(nameof(editCards));

            Chrome = new TopBarScreen(root, "DECK MANAGER", back);
            touch = TouchLayout.On(root);

            Subject = root.Q<Label>("subject");
            Status = root.Q<Label>("status");
            list = root.Q<ScrollView>("decks");
            pool = root.Q("feature-pool");
            PresentationScroll = root.Q<ScrollView>("pres-scroll");
            deckName = root.Q<Label>("deck-name");
            var meta = root.Q("deck-meta");
            var fan = root.Q("fan");
            slotDots = root.Q("slot-dots");
            playmat = root.Q("playmat");
            matSleeve = root.Q("mat-sleeve");
            matName = root.Q<Label>("mat-name");
            sleeveName = root.Q<Label>("sleeve-name");
            sleeveSlots = root.Q("slots");
            mats = root.Q("mats");
            arenas = root.Q("arenas");
            featuredLabel = root.Q<Label>("featured-label");
            Previous = root.Q<Button>("prev");
            Next = root.Q<Button>("next");
            EditCardsButton = root.Q<Button>("edit-cards");
            var actions = root.Q("actions");
            // Every named element is checked in one place, so a UXML file missing one fails when
            // the screen is built, not later during a draw.
            if (list == null || pool == null || PresentationScroll == null || deckName == null || meta == null || fan == null || slotDots == null
                || playmat == null || matSleeve == null || matName == null || sleeveName == null || sleeveSlots == null || mats == null || arenas == null
                || featuredLabel == null || Previous == null || Next == null || EditCardsButton == null || Subject == null || Status == null || actions == null)
            {
                throw new InvalidOperationException(
                    "screens/DeckManager.uxml is missing an element this screen fills; " +
                    "the handoff names decks, pres-scroll, feature-pool, deck-name, deck-meta, fan, slot-dots, playmat, " +
                    "mat-sleeve, mat-name, sleeve-name, slots, mats, arenas, featured-label, prev, next and edit-cards, " +
                    "and its TopBar names subject, status and actions");
            }
            LightThePool();

            listCount = Header(root.Q("list-header"), "YOUR DECKS");
            var presentationHeader = Header(root.Q("pres-header"), "PRESENTATION");

            toTheDuel = new DuelSceneStep(session);
            PreviewButton = Eye();
            if (touch)
            {
                // On touch the preview takes its own row under the PRESENTATION header;
                // elsewhere it sits after the header's count chip.
                var header = root.Q("pres-header");
                var row = new VisualElement { name = "preview-row", pickingMode = PickingMode.Ignore };
                row.AddToClassList("deck-preview__row");
                row.Add(PreviewButton);
                // The preview row is inserted directly after the header, as a sibling of it in the
                // header's parent.
                header.parent.Insert(header.parent.IndexOf(header) + 1, row);
            }
            else
            {
                var presHeader = presentationHeader.parent;
                // The eye goes right after the count chip, which Header returns.
                presHeader.Insert(presHeader.IndexOf(presentationHeader) + 1, PreviewButton);
            }

            metaLine = MetaLabel();
            meta.Add(metaLine);
            Active = Primary("set-active", MakeActive, out activeLabel);
            actions.Add(Active);

            // The featured fan: three slots, each chosen by a click on it or on its dot.
            for (var slot = 0; slot < 3; slot++)
            {
                // A copy of the loop variable is kept per slot, so each click handler chooses its
                // own slot rather than the loop's final value.
                var which = slot;
                // The element names are built with the invariant culture, so they read feature-0
                // to feature-2 whatever the locale.
                var card = fan.Q<VisualElement>("feature-" + slot.ToString(CultureInfo.InvariantCulture));
                if (card == null)
                {
                    throw new InvalidOperationException("screens/DeckManager.uxml's fan has no slot named feature-" + slot);
                }
                DeckVisuals.Dress(card);
                TouchTargets.Pressable(card);
                card.RegisterCallback<ClickEvent>(_ => ChooseSlot(which));
                fanSlots.Add(card);

                var dot = Dot(out var pill);
                if (touch)
                {
                    // On touch the dot drops its -6 margin, so the pitch becomes the full 26
                    // target instead of 20.
                    dot.style.marginRight = 0;
                }
                TouchTargets.Pressable(dot);
                dot.RegisterCallback<ClickEvent>(_ => ChooseSlot(which));
                dots.Add(pill);
                slotDots.Add(dot);
            }
            Stack(fan);

            slotHint = HintLabel();
            var dotsParent = slotDots.parent;
            dotsParent.Insert(dotsParent.IndexOf(slotDots) + 1, slotHint);

            // The play area: the selected deck's sleeve on its mat, and the sleeve reel
            // beside it — two held sleeves either way of the chosen one.
            DeckVisuals.Dress(matSleeve);
            // Five reel slots with offsets −2 to +2. Offset 0 is the chosen sleeve, and a click on
            // any slot steps the reel by that slot's offset.
            for (var at = 0; at < DeckDressing.ReelSlots; at++)
            {
                var offset = at - 2;
                var reel = ReelSlot(at, offset == 0);
                TouchTargets.Pressable(reel);
                reel.RegisterCallback<ClickEvent>(_ => StepSleeve(offset));
                sleeveSlots.Add(reel);
            }
            Previous.clicked += PreviousSleeve;
            if (TouchLayout.On(root))
            {
                // On touch the reel's side cards pass over the buttons — order the
                // button over the reel it flanks.
                Previous.BringToFront();
            }
            Next.clicked += NextSleeve;

            EditCardsButton.clicked += EditCards;

            overlay = Overlay(out overlayTitle, out overlayField, out overlayConfirm);
            root.Add(overlay);
            Share = new DeckShareOverlay(root);

            Refresh();
        }

        public ScrollView PresentationScroll { get; }

        public TopBarScreen Chrome { get; }

        public Label Subject { get; }
        public Label DeckName => deckName;
        public Label Status { get; }

        public Button Active { get; }
        public Button Previous { get; }
        public Button Next { get; }
        public Button EditCardsButton { get; }
        public Button PreviewButton { get; }

        public Badlands.Unity.Presentation.ISceneCrossing Crossing { get => toTheDuel.Crossing; set => toTheDuel.Crossing = value; }
        public string SceneLoaded => toTheDuel.SceneLoaded;

        /// <summary>
        /// Take what a preview left behind, if one did: the id of the previewed deck.
        /// Null when nothing was taken.
        /// </summary>
        public static string TakePreviewed()
        {
            // Reading the id also clears it, so a preview is taken once. A second call returns
            // null until the next preview.
            var id = previewed;
            previewed = null;
            return id;
        }
        /// <summary>Every readable deck — unreadable files excluded.</summary>
        public IReadOnlyList<DeckDocument> Decks => loaded;

        /// <summary>
        /// The deck the case is showing, or null when the player has none — the case then says
        /// so, and EDIT CARDS and PREVIEW have nothing to act on.
        /// </summary>
        public DeckDocument Selected { get; private set; }

        /// <summary>The selected deck's size read — null when there is no selection.</summary>
        public DeckSummary Summary { get; private set; }

        /// <summary>The sleeve the case is offering, as an index into <see cref="DeckDressing.Sleeves"/> — never an unchecked value.</summary>
        public int SleeveIndex { get; private set; }

        /// <summary>The sleeves this player holds.</summary>
        public IReadOnlyList<Sleeve> OfferedSleeves => DeckVisuals.OfferedSleeves(session.Inventory?.Sleeves);

        /// <summary>Whether the player holds this sleeve.</summary>
        public bool Offers(Sleeve sleeve)
        {
            foreach (var held in OfferedSleeves)
            {
                if (held == sleeve) return true;
            }
            return false;
        }

        /// <summary>The sleeve row's words, with NOT OWNED added for a sleeve the player does not hold.</summary>
        public string SleeveName
        {
            get
            {
                var chosen = DeckDressing.Sleeves[SleeveIndex];
                return Offers(chosen)
                    ? MenuWords.Say(chosen.Name)
                    : MenuWords.Say(chosen.Name) + " · " + MenuWords.Say(NotOwnedReadout);
            }
        }

        /// <summary>The featured slot the edit works on — never an unchecked value.</summary>
        public int Slot { get; private set; }

        /// <summary>
        /// The three featured slots, in order, stacked so the raised card overlaps its
        /// neighbours.
        /// </summary>
        public IReadOnlyList<VisualElement> Fan => fanSlots;

        public IReadOnlyList<VisualElement> SlotDots => dots;

        public IReadOnlyDictionary<string, VisualElement> Rows => rows;

        public Button NewDeckButton { get; private set; }
        public Button ImportButton { get; private set; }
        public DeckShareOverlay Share { get; }

        /// <summary>The open prompt, or <see cref="DeckPrompt.None"/> when no prompt is open.</summary>
        public DeckPrompt Asking { get; private set; }

        /// <summary>The name a prompt is taking — the rename's and the new deck's — for the player to read.</summary>
        public TextField Field => overlayField;

        /// <summary>Decks whose files were found and left alone. Zero on any read that worked.</summary>
        public int Unreadable { get; private set; }

        /// <summary>
        /// The catalogue the screen's readings run against: fetched once, the first time a
        /// reading needs it, and an empty one when the fetch fails — a reading then reports
        /// its cards as unreadable rather than taking the screen down with it.
        /// </summary>
        public DeckGuidance Guidance
        {
            get
            {
                // The flag is set before the fetch is tried, so a failed fetch is never retried.
                // Every later reading gets the empty guidance made in the catch.
                if (catalogueAsked) return guidance;
                catalogueAsked = true;
                try
                {
                    // The catalogue is fetched on first use rather than in the constructor, so an
                    // exception here cannot stop the screen from being built.
                    guidance = new DeckGuidance(catalogue());
                }
                catch (System.Exception cause)
                {
                    UnityEngine.Debug.LogWarning(
                        "the Deck Manager could not read this build's card set, so every card is " +
                        "shown by its definition id: " + cause.Message);
                    guidance = new DeckGuidance(null);
                }
                return guidance;
            }
        }

        /// <summary>
        /// Read the store again and redraw. Keeps the selection when the deck still exists —
        /// with no selection, the active deck — otherwise the first deck, or nothing when
        /// there are none.
        /// </summary>
        public void Refresh()
        {
            loaded = decks.All();
            Unreadable = decks.Unreadable.Count;

            // The id kept across a reload is the current selection, or the active deck when there
            // is no selection. An id that is no longer on file falls through to the first deck,
            // and to null when the list is empty.
            var wanted = Selected?.Id ?? decks.ActiveDeck;
            Selected = Find(wanted) ?? (loaded.Count == 0 ? null : loaded[0]);
            Draw();
        }

        /// <summary>Select a deck by id; an id that is not on file is a no-op.</summary>
        public void Select(string id)
        {
            var found = Find(id);
            if (found == null) return;
            Selected = found;
            Slot = 0;
            Draw();
        }

        /// <summary>Ask for a name, then create the deck with it. An empty answer takes the next <c>New deck</c> name.</summary>
        public void AskNewDeck()
        {
            promptDeck = null;
            Ask(DeckPrompt.NewDeck, MenuWords.Say("NAME YOUR NEW DECK"), DeckStore.UnusedName(loaded, MenuWords.Say(NewDeckName)), MenuWords.Say("CREATE"));
        }

        /// <summary>Ask for a new name for this deck.</summary>
        public void AskRename(string id)
        {
            var found = Find(id);
            if (found == null) return;
            promptDeck = found.Id;
            Ask(DeckPrompt.Rename, MenuWords.Say("RENAME THIS DECK"), found.Name, MenuWords.Say("RENAME"));
        }

        /// <summary>Ask whether to delete this deck.</summary>
        public void AskDelete(string id)
        {
            var found = Find(id);
            if (found == null) return;
            promptDeck = found.Id;
            Ask(DeckPrompt.Delete, MenuWords.Format("DELETE {0}?", new object[] { Caps(found.Name) }), null, MenuWords.Say("DELETE"));
        }

        /// <summary>Take the open prompt's answer and close it: create, rename or delete a deck.</summary>
        public void Answer()
        {
            // Read the prompt's kind, its deck and the typed name before Cancel runs, because
            // Cancel resets Asking and promptDeck and hides the overlay.
            var asking = Asking;
            var deck = promptDeck;
            // The name is trimmed, so an answer of only spaces counts as empty. An empty name
            // gives a new deck the next unused default name and leaves a rename as it was.
            var name = (overlayField.value ?? string.Empty).Trim();
            Cancel();
            switch (asking)
            {
                case DeckPrompt.NewDeck:
                    var fresh = decks.Create(name.Length == 0
                        ? DeckStore.UnusedName(loaded, MenuWords.Say(NewDeckName))
                        : name);
                    // Selection is cleared before Refresh so that Refresh does not keep an old
                    // selection. Select then moves the case onto the new deck and resets the
                    // featured slot to 0.
                    Selected = null;
                    Refresh();
                    Select(fresh.Id);
                    break;
                case DeckPrompt.Rename:
                    if (name.Length > 0)
                    {
                        decks.Rename(deck, name);
                    }
                    Refresh();
                    break;
                case DeckPrompt.Delete:
                    decks.Delete(deck);
                    // Clear the selection only when the deleted deck was the one showing. Refresh
                    // then falls back to the active deck, or to the first deck.
                    if (string.Equals(Selected?.Id, deck, StringComparison.Ordinal))
                    {
                        Selected = null;
                    }
                    Refresh();
                    break;
            }
        }

        /// <summary>Close the prompt without acting on it.</summary>
        public void Cancel()
        {
            Asking = DeckPrompt.None;
            promptDeck = null;
            overlay.style.display = DisplayStyle.None;
        }

        /// <summary>A fresh deck with this one's contents — a planned variation rather than a shared mutation.</summary>
        public void Duplicate(string id)
        {
            var deck = Find(id);
            if (deck == null) return;
            // The copy is named "<name> COPY", passed through UnusedName so it does not clash with
            // the loaded decks. If the store returns null, the list is still refreshed but the
            // selection is not moved.
            var copy = decks.Duplicate(deck.Id, DeckStore.UnusedName(loaded, MenuWords.Format(CopyName, new object[] { deck.Name })));
            Selected = null;
            Refresh();
            if (copy != null)
            {
                Select(copy.Id);
            }
        }

        /// <summary>Take a deck-list code from the clipboard and add it as a new deck.</summary>
        /// <remarks>
        /// An import adds one deck and never makes it active on its own. A failure is shown:
        /// a code that cannot be read and the library refusing the write are each stated
        /// through the share overlay.
        /// </remarks>
        public void Import()
        {
            // The clipboard code is decoded against the guidance, so the catalogue is fetched at
            // this point if no reading has fetched it yet.
            var read = DeckCode.Decode(Share.Clipboard.Read(), Guidance);
            if (!read.Succeeded)
            {
                Share.Tell(() => MenuWords.Say(ImportWord), () => read.Message);
                return;
            }
            var added = decks.AddReceived(read.Deck);
            // A null result means the store refused the deck. This is reported as the account-full
            // outcome, with a count of 0.
            if (added == null)
            {
                // The library would not take the deck, and the code was not added.
                Share.Tell(() => MenuWords.Say(ImportWord), () => DeckCode.Say(DeckCodeOutcome.AccountFull, 0));
                return;
            }
            Selected = null;
            Refresh();
            // The new deck is what the case shows, so the player sees what they imported.
            Select(added.Id);
        }

        /// <summary>
        /// Mark the deck showing as the active one, as the handoff's SET ACTIVE does, and
        /// confirm it with a sound.
        /// </summary>
        public void MakeActive()
        {
            if (Selected == null) return;
            // The store's active deck is written first. Draw then picks it up for both the list
            // dot and the action row.
            decks.ActiveDeck = Selected.Id;
            Draw();
            // A write that landed: the confirm. With nothing showing the button is disabled.
            Badlands.Unity.Presentation.Sounds.Play(Badlands.Unity.Presentation.SoundCue.ConfirmOk);
        }

        /// <summary>Open the card editor on the showing deck.</summary>
        public void EditCards() => editCards();

        /// <summary>
        /// Play-test the deck exactly as showing: hand the sleeve, the playmat and the arena
        /// over to the duel and cross to it. Nothing is written. Does nothing when no deck is
        /// showing.
        /// </summary>
        public void Preview()
        {
            if (Selected == null) return;
            // The id is set before the crossing, so the duel scene can take it through
            // TakePreviewed.
            previewed = Selected.Id;
            Badlands.Unity.Player.DuelHandoff.HandOver(new Badlands.Unity.Player.HeldDemo(
                DeckDressing.Sleeves[SleeveIndex].Key,
                DeckDressing.PlaymatOf(Selected.Presentation?.Playmat)?.Key,
                DeckDressing.ArenaOf(Selected.Presentation?.Arena)?.Key));
            toTheDuel.Take();
        }

        /// <summary>The reel's previous and next buttons: the next held sleeve around the ring, skipping any unheld one.</summary>
        public void PreviousSleeve() => StepSleeve(-1);
        public void NextSleeve() => StepSleeve(1);

        public void StepSleeve(int by) => ChooseSleeve(Stepped(SleeveIndex, by));

        public void ChooseSleeve(int index)
        {
            // The incoming index is passed through DeckDressing.Step with no move over the sleeve
            // count before it is stored. This way SleeveIndex is always fit to index
            // DeckDressing.Sleeves.
            SleeveIndex = DeckDressing.Step(index, 0, DeckDressing.Sleeves.Count);
            if (Selected != null)
            {
                // The chosen sleeve is written to the selected deck and saved at once. Only that
                // deck's row sleeve is redrawn, not the whole list.
                Selected.Dress().Sleeve = DeckDressing.Sleeves[SleeveIndex].Key;
                decks.Save(Selected);
                if (rows.TryGetValue(Selected.Id, out var row))
                {
                    DeckVisuals.Back(row.Q("sleeve"), DeckDressing.Sleeves[SleeveIndex]);
                }
            }
            DrawCase();
            DrawPresentation();
        }

        public void ChoosePlaymat(string key)
        {
            if (Selected == null) return;
            // An empty key is saved as null, the same as having no playmat.
            Selected.Dress().Playmat = string.IsNullOrEmpty(key) ? null : key;
            decks.Save(Selected);
            DrawCase();
            DrawPresentation();
        }

        public void ChooseArena(string key)
        {
            if (Selected == null) return;
            // A null or empty key means NO ARENA and is saved as null.
            Selected.Dress().Arena = string.IsNullOrEmpty(key) ? null : key;
            decks.Save(Selected);
            DrawPresentation();
        }

        /// <summary>Switch which featured slot the edit works on — the two readings move to it; its card, if any, is untouched.</summary>
        public void ChooseSlot(int slot)
        {
            // Any slot outside 0–2 is ignored, so Slot always stays a valid index into the three
            // fan lists.
            if (slot < 0 || slot >= 3) return;
            Slot = slot;
            DrawCase();
        }

        public void Feature(string definitionId)
        {
            if (Selected == null) return;
            var dressed = Selected.Dress();
            // The toggle: choosing the card a slot already shows takes it off; a new card
            // moves the edit on to the next slot.
            var off = string.Equals(dressed.Featured[Slot], definitionId, StringComparison.Ordinal);
            dressed.Feature(Slot, off ? null : definitionId);
            decks.Save(Selected);
            if (!off)
            {
                // Only adding a card advances the edit, stepping over three slots with
                // DeckDressing.Step. Taking a card off leaves the edit on the same slot.
                Slot = DeckDressing.Step(Slot, 1, 3);
            }
            DrawCase();
            // The list is redrawn because the featured cards can change what a deck cell shows.
            DrawList();
        }

        // ----------------------------------------------------------- drawing

        private int Stepped(int from, int by)
        {
            // Moves by steps of one held sleeve. Each step walks the ring of all sleeves and stops
            // at the first one the player holds, trying at most Sleeves.Count times. Example: with
            // five sleeves and only 1 and 3 held, moving by +1 from 1 passes 2 and lands on 3.
            // When no sleeve is held, each step goes the full way round and ends where it began.
            if (by == 0) return from;
            var offered = OfferedSleeves;
            var direction = by < 0 ? -1 : 1;
            var step = from;
            // Math.Abs(by) steps are taken. For the reel's ±2 offsets, that means two held sleeves
            // away in the given direction.
            for (var stepsTaken = 0; stepsTaken < Math.Abs(by); stepsTaken++)
            {
                for (var tries = 0; tries < DeckDressing.Sleeves.Count; tries++)
                {
                    step = DeckDressing.Step(step, direction, DeckDressing.Sleeves.Count);
                    if (Held(offered, DeckDressing.Sleeves[step])) break;
                }
            }
            return step;
        }

        private static bool Held(IReadOnlyList<Sleeve> offered, Sleeve sleeve)
        {
            // The held list is searched with Sleeve's ==, the same test Offers uses.
            foreach (var claimed in offered) if (claimed == sleeve) return true;
            return false;
        }

        private void Draw()
        {
            // The case opens on the deck in hand: its sleeve is the one the delivery
            // reel is dialled to.
            SleeveIndex = Selected == null ? SleeveIndex : DeckDressing.IndexOfSleeve(SleeveOf(Selected).Key);
            DrawList();
            DrawCase();
            DrawPresentation();
        }

        private DeckDocument Find(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            foreach (var deck in loaded)
            {
                if (string.Equals(deck.Id, id, StringComparison.Ordinal)) return deck;
            }
            return null;
        }

        private void Ask(DeckPrompt prompt, string title, string value, string confirm)
        {
            Asking = prompt;
            MenuWords.Put(overlayTitle, () => title);
            MenuWords.Put(overlayConfirm, () => confirm);
            // The delete prompt passes no value, so the name field is hidden and set to empty.
            overlayField.style.display = value == null ? DisplayStyle.None : DisplayStyle.Flex;
            overlayField.SetValueWithoutNotify(value ?? string.Empty);
            overlay.style.display = DisplayStyle.Flex;
        }

        private void DrawList()
        {
            list.Clear();
            rows.Clear();
            // The count uses the invariant culture and counts only readable decks.
            listCount.text = loaded.Count.ToString(CultureInfo.InvariantCulture);

            var active = decks.ActiveDeck;
            foreach (var deck in loaded)
            {
                var row = Row(deck, string.Equals(deck.Id, active, StringComparison.Ordinal));
                rows[deck.Id] = row;
                list.Add(row);
            }

            // The list's foot: NEW DECK, then IMPORT, in one line that wraps when the
            // browser is narrower than the two together.
            var foot = new VisualElement { name = "list-foot" };
            foot.style.flexDirection = FlexDirection.Row;
            foot.style.flexWrap = Wrap.Wrap;
            foot.style.alignItems = Align.Center;
            foot.style.marginTop = 14;

            NewDeckButton = new Button(AskNewDeck) { name = "new-deck" };
            MenuWords.Put(NewDeckButton, NewEntry);
            NewDeckButton.AddToClassList("btn--link");
            NewDeckButton.AddToClassList("t-display");
            NewDeckButton.style.marginRight = 16;
            foot.Add(NewDeckButton);

            ImportButton = new Button(Import) { name = "import" };
            MenuWords.Put(ImportButton, ImportWord);
            ImportButton.AddToClassList("btn--link");
            ImportButton.AddToClassList("t-display");
            foot.Add(ImportButton);
            list.Add(foot);

            if (Unreadable > 0)
            {
                // The count is copied into a local so the label's text stays the count read at
                // this draw.
                var unread = Unreadable;
                var note = new Label { name = "unreadable" };
                MenuWords.Put(note, () => MenuWords.Counted(
                    unread,
                    "{0} DECK FILE COULD NOT BE READ AND WAS LEFT ALONE",
                    "{0} DECK FILES COULD NOT BE READ AND WERE LEFT ALONE"));
                note.AddToClassList("t-display");
                note.AddToClassList("t-caption");
                note.style.marginTop = 10;
                note.style.whiteSpace = WhiteSpace.Normal;
                list.Add(note);
            }
        }

        private VisualElement Row(DeckDocument deck, bool active)
        {
            var row = DeckVisuals.Cell("deck-" + deck.Id, deck, null);
            row.AddToClassList(CellClass);
            DeckVisuals.Select(row, string.Equals(deck.Id, Selected?.Id, StringComparison.Ordinal));

            // The deck cell: the sleeve card, the name over the size line, the active dot,
            // and rename/duplicate/delete beneath.
            var body = new VisualElement { name = "body" };
            body.AddToClassList("mm-deck__body");

            var sleeve = DeckVisuals.CardSlot("sleeve", SleeveWide);
            DeckVisuals.Back(sleeve, SleeveOf(deck));
            body.Add(sleeve);

            var words = new VisualElement { name = "words" };
            words.AddToClassList("mm-deck__words");
            var caption = new Label(Caps(deck.Name)) { name = "name" };
            caption.AddToClassList("t-display");
            caption.AddToClassList("mm-deck__name");

            // Every row reads its own summary.
            var summary = Guidance.Summarise(deck);
            var meta = new Label { name = "meta" };
            MenuWords.Put(meta, () => summary.MetaLine);
            meta.AddToClassList("t-display");
            meta.AddToClassList("t-caption");
            meta.AddToClassList("deck-cell__meta");
            // On touch the meta line keeps to one line; elsewhere it wraps.
            meta.style.whiteSpace = touch ? WhiteSpace.NoWrap : WhiteSpace.Normal;
            words.Add(caption);
            words.Add(meta);
            body.Add(words);

            // The active dot: green on the active deck, dim otherwise.
            var dot = new VisualElement { name = "active" };
            dot.AddToClassList("deck-cell__dot");
            dot.style.width = 8;
            dot.style.height = 8;
            Circle(dot);
            dot.style.backgroundColor = new StyleColor(active ? Live : Dormant);
            body.Add(dot);

            row.Add(body);

            var foot = new VisualElement { name = "foot" };
            foot.AddToClassList("mm-deck__foot");
            foot.AddToClassList("deck-cell__foot");
            foot.Add(Link("rename", "RENAME", () => AskRename(deck.Id)));
            foot.Add(Link("duplicate", "DUPLICATE", () => Duplicate(deck.Id)));
            foot.Add(Link("delete", "DELETE", () => AskDelete(deck.Id)));
            row.Add(foot);

            // The whole cell selects the deck.
            TouchTargets.Pressable(row);
            row.RegisterCallback<ClickEvent>(_ => Select(deck.Id));
            return row;
        }

        private Sleeve SleeveOf(DeckDocument deck) => DeckVisuals.SleeveOf(deck, OfferedSleeves);

        private static readonly Color32 Accent = new Color32(0xFF, 0x8C, 0x00, 0xFF);
        private static readonly Color32 Live = new Color32(0x4C, 0xAF, 0x50, 0xFF);
        private static readonly Color32 Dormant = new Color32(0x9D, 0x8F, 0x80, 110);
        private static readonly Color32 Ink = new Color32(0xC2, 0xB3, 0xA4, 0xFF);

        private void DrawCase()
        {
            var named = Selected != null;
            // The shown name is captured as a value, so the label closures keep this draw's text.
            var shown = named ? Caps(Selected.Name) : null;
            MenuWords.Put(deckName, () => shown ?? MenuWords.Say(NoDecks));
            MenuWords.Put(Subject, () => shown ?? MenuWords.Say(NoDecks));

            Summary = named ? Guidance.Summarise(Selected) : null;
            // A local copy lets the closure read this draw's summary rather than whatever Summary
            // holds later.
            var summary = Summary;
            Status.style.display = named ? DisplayStyle.Flex : DisplayStyle.None;
            MenuWords.Put(metaLine, () => summary == null ? string.Empty : summary.MetaLine);
            // The status chip is filled only when a deck is showing. With no deck it is hidden,
            // not cleared.
            if (named) Wear(Status, Summary);

            EditCardsButton.SetEnabled(named);
            PreviewButton.SetEnabled(named);

            // The action row: SET ACTIVE on the primary plate unless the deck in hand is
            // already active, where ACTIVE DECK trades it for the glass plate.
            var isActive = named && string.Equals(Selected.Id, decks.ActiveDeck, StringComparison.Ordinal);
            MenuWords.Put(activeLabel, isActive ? IsActive : SetActive);
            // SET ACTIVE is disabled both with no deck and on the deck that is already active.
            Active.SetEnabled(named && !isActive);
            Active.EnableInClassList("btn--primary", !isActive);
            Active.EnableInClassList("btn--glass", isActive);
            // Index 0 is the plate, because Primary adds the plate before the label.
            var plate = Active[0];
            plate.EnableInClassList("plate--primary", !isActive);
            plate.EnableInClassList("plate--glass", isActive);

            for (var slot = 0; slot < fanSlots.Count; slot++)
            {
                // With no deck every slot reads null and is marked empty. A deck without a
                // presentation also reads null.
                var featured = named ? Selected.Presentation?.Featured[slot] : null;
                DeckVisuals.Face(fanSlots[slot], Selected, featured, Guidance.Printing);
                fanSlots[slot].EnableInClassList("card-slot--empty", featured == null);
            }
            Raise();
            for (var slot = 0; slot < dots.Count; slot++)
            {
                var on = slot == Slot;
                // The pill is 6 wide at rest and DotWide (18) for the slot in hand. Its height
                // stays 6.
                dots[slot].style.width = on ? DotWide : 6;
                dots[slot].style.backgroundColor = new StyleColor(on ? Accent : Dormant);
            }
            // The slot's own number, counted from one.
            var onSlot = (Slot + 1).ToString(CultureInfo.InvariantCulture);
            MenuWords.Put(slotHint, () => MenuWords.Format(PickACardLine, new object[] { onSlot }));
            MenuWords.Put(featuredLabel, () => MenuWords.Format(FeaturedLine, new object[] { onSlot }));

            var mat = DeckDressing.PlaymatOf(Selected?.Presentation?.Playmat);
            MenuWords.Put(matName, () => DeckDressing.Shown(mat?.Name));
            playmat.style.backgroundImage = DeckVisuals.Surface(mat?.Resource);
            DeckVisuals.Back(matSleeve, DeckDressing.Sleeves[SleeveIndex]);
        }

        private void DrawPresentation()
        {
            MenuWords.Put(sleeveName, () => SleeveName);
            var at = 0;
            foreach (var reel in sleeveSlots.Children())
            {
                var offset = at - 2;
                // Each reel slot shows the held sleeve at its offset, found by the same walk the
                // reel buttons use. The middle slot shows SleeveIndex itself.
                DeckVisuals.Back(reel, DeckDressing.Sleeves[Stepped(SleeveIndex, offset)]);
                at++;
            }

            mats.Clear();
            // The chosen playmat is only marked when a deck is showing. The key is resolved
            // through PlaymatOf, not read raw.
            var chosenMat = Selected == null ? null : DeckDressing.PlaymatOf(Selected.Presentation?.Playmat)?.Key;
            foreach (var mat in DeckDressing.Playmats)
            {
                var chosen = mat;
                mats.Add(DressingRow("mat-" + chosen.Key, () => DeckDressing.Shown(chosen.Name), chosen.Resource,
                    string.Equals(chosen.Key, chosenMat, StringComparison.Ordinal), () => ChoosePlaymat(chosen.Key)));
            }

            arenas.Clear();
            var chosenArena = DeckDressing.ArenaOf(Selected?.Presentation?.Arena)?.Key;
            arenas.Add(DressingRow(NoArenaRow, () => MenuWords.Say(NoArena), null,
                Selected != null && chosenArena == null, () => ChooseArena(null)));
            foreach (var scene in DeckDressing.Arenas)
            {
                var chosen = scene;
                arenas.Add(DressingRow("arena-" + chosen.Key, () => DeckDressing.Shown(chosen.Name), chosen.Resource,
                    string.Equals(chosen.Key, chosenArena, StringComparison.Ordinal), () => ChooseArena(chosen.Key)));
            }

            // The glow is put out for the lit tile before the pool is cleared, so it does not stay
            // on a tile that is being removed.
            Unlight(lit);
            pool.Clear();
            if (Selected == null) return;
            var shelf = Shelf();
            foreach (var printing in Selected.Printings())
            {
                // Each tile's click features the printing it was built for.
                var id = printing;
                var tile = DeckVisuals.CardSlot("pool-" + printing, 130);
                tile.AddToClassList(FeatureTileClass);
                tile.style.marginLeft = 3;
                tile.style.marginRight = 3;
                tile.style.marginBottom = 6;
                DeckVisuals.Face(tile, Selected, printing, Guidance.Printing);
                TouchTargets.Pressable(tile);
                tile.RegisterCallback<ClickEvent>(_ => Feature(id));
                tile.RegisterCallback<PointerEnterEvent>(_ => Light(tile));
                tile.RegisterCallback<PointerLeaveEvent>(_ => Unlight(tile));
                shelf.Add(tile);
            }
            pool.Add(shelf);
        }

        /// <summary>The glow behind the hovered pool tile — hidden while no tile is lit.</summary>
        public VisualElement FeaturedGlow { get; private set; }

        /// <summary>
        /// The stage over the pool: a layer across the presentation scroller, stretched into
        /// its parent's padding, that carries the glow behind a hovered tile.
        /// </summary>
        private void LightThePool()
        {
            poolLight = new VisualElement { name = "pool-light", pickingMode = PickingMode.Ignore };
            poolLight.style.position = Position.Absolute;
            poolLight.style.left = 0;
            poolLight.style.top = 0;
            poolLight.style.right = 0;
            poolLight.style.bottom = 0;
            poolLight.style.overflow = Overflow.Hidden;

            FeaturedGlow = new VisualElement { name = "pool-glow", pickingMode = PickingMode.Ignore };
            FeaturedGlow.style.position = Position.Absolute;
            FeaturedGlow.style.display = DisplayStyle.None;
            // The playable glow's texture, when the highlight has one.
            var glowTexture = Badlands.Unity.Presentation.CardHighlight.PlayableGlow;
            if (glowTexture != null)
            {
                FeaturedGlow.style.backgroundImage = new StyleBackground(Background.FromRenderTexture(glowTexture));
            }
            // The layer reaches over the parent's horizontal padding.
            var padding = PresentationScroll.parent;
            if (padding != null)
            {
                padding.RegisterCallback<GeometryChangedEvent>(_ =>
                {
                    // The layer is offset by minus the parent's padding on each side. Example: 12
                    // of left padding gives left −12, so the glow can reach into the padding.
                    poolLight.style.left = -padding.resolvedStyle.paddingLeft;
                    poolLight.style.right = -padding.resolvedStyle.paddingRight;
                });
            }
            poolLight.Add(FeaturedGlow);
            // The layer goes into the scroller's hierarchy, not its content, so it spans the
            // visible area rather than scrolling with the tiles.
            PresentationScroll.hierarchy.Add(poolLight);
            // The glow is placed in the layer's space from the tile's world bounds. It has to be
            // placed again whenever the scroller moves or the layout changes.
            PresentationScroll.verticalScroller.valueChanged += _ => Relight();
            PresentationScroll.RegisterCallback<GeometryChangedEvent>(_ => Relight());
        }

        private void Light(VisualElement tile)
        {
            lit = tile;
            Relight();
        }

        private void Unlight(VisualElement tile)
        {
            // Only the tile that is lit can put the glow out. A leave event from a different tile
            // does not clear a newer hover.
            if (!ReferenceEquals(lit, tile)) return;
            lit = null;
            FeaturedGlow.style.display = DisplayStyle.None;
        }

        private void Relight()
        {
            // A tile with no panel has been removed from the tree, so the glow is hidden instead
            // of being placed against stale bounds.
            if (lit == null || lit.panel == null)
            {
                lit = null;
                FeaturedGlow.style.display = DisplayStyle.None;
                return;
            }
            // The glow grows by a share of the tile on each side. Example: a 130 wide tile with a
            // reach x of 0.1 gets 13 on each side, so the glow is 156 wide and starts 13 left of
            // the tile.
            var at = poolLight.WorldToLocal(lit.worldBound);
            // The reach is a share of the tile's own width and height.
            var reach = Badlands.Unity.Presentation.CardHighlight.PlayableGlowReach;
            var reachX = at.width * reach.x;
            var reachY = at.height * reach.y;
            FeaturedGlow.style.left = at.x - reachX;
            FeaturedGlow.style.top = at.y - reachY;
            FeaturedGlow.style.width = at.width + 2f * reachX;
            FeaturedGlow.style.height = at.height + 2f * reachY;
            FeaturedGlow.style.display = DisplayStyle.Flex;
        }

        private VisualElement DressingRow(string called, Func<string> words, string resource, bool on, Action choose)
        {
            var row = new VisualElement { name = called };
            // The wash gives the thumbnail a backdrop to read against.
            row.AddToClassList("row-wash");
            row.style.flexDirection = FlexDirection.Row;
            row.style.alignItems = Align.Center;
            row.style.marginBottom = 8;
            row.style.minHeight = 46;
            if (on)
            {
                row.style.borderLeftWidth = 3;
                row.style.borderLeftColor = new StyleColor(Accent);
            }
            row.Add(DeckVisuals.StillTile(resource, 64, 34));
            var name = new Label { name = "name" };
            MenuWords.Put(name, words);
            name.AddToClassList("t-display");
            name.style.fontSize = 11;
            name.style.marginLeft = 10;
            name.style.color = new StyleColor(on ? Color.white : (Color)Ink);
            name.style.whiteSpace = WhiteSpace.Normal;
            name.style.flexGrow = 1;
            row.Add(name);
            TouchTargets.Pressable(row);
            row.RegisterCallback<ClickEvent>(_ => choose());
            return row;
        }

        /// <summary>The height of a card slot <paramref name="width"/> wide.</summary>
        public static float SlotHeight(float width) => MenuCardFace.Height(width);

        /// <summary>One sleeve in the reel: the middle one larger, fully opaque and edged warm; the others dimmed.</summary>
        private static VisualElement ReelSlot(int at, bool middle)
        {
            // The middle sleeve is 60 wide and the others 45, at 0.55 opacity. Only the middle one
            // gets the warm border.
            var element = DeckVisuals.CardSlot("reel-" + at.ToString(CultureInfo.InvariantCulture), middle ? 60 : 45);
            element.style.marginLeft = 3;
            element.style.marginRight = 3;
            element.style.opacity = middle ? 1f : 0.55f;
            if (!middle) return element;
            element.style.borderTopWidth = 1;
            element.style.borderBottomWidth = 1;
            element.style.borderLeftWidth = 1;
            element.style.borderRightWidth = 1;
            var warm = new StyleColor(new Color32(0xFF, 0xD1, 0x66, 200));
            element.style.borderTopColor = warm;
            element.style.borderBottomColor = warm;
            element.style.borderLeftColor = warm;
            element.style.borderRightColor = warm;
            return element;
        }

        /// <summary>The pool's shelf: tiles in centred rows that wrap.</summary>
        private static VisualElement Shelf() => new VisualElement
        {
            name = "shelf",
            style =
            {
                flexDirection = FlexDirection.Row,
                flexWrap = Wrap.Wrap,
                justifyContent = Justify.Center,
            },
        };

        /// <summary>A button drawn as a link, naming its action.</summary>
        private static Button Link(string name, string text, Action clicked)
        {
            var link = new Button(clicked) { name = name };
            MenuWords.Put(link, text);
            link.AddToClassList("btn--link");
            link.AddToClassList("t-display");
            link.style.marginRight = 12;
            return link;
        }

        /// <summary>A primary button with its label held apart over the plate — the handoff's plate button.</summary>
        private static Button Primary(string name, Action clicked, out Label label)
        {
            var button = new Button(clicked) { name = name };
            button.AddToClassList("btn");
            button.AddToClassList("btn--primary");
            var plate = new VisualElement();
            plate.AddToClassList("plate");
            plate.AddToClassList("plate--primary");
            label = new Label(string.Empty);
            label.AddToClassList("btn__label");
            label.AddToClassList("t-display");
            button.Add(plate);
            button.Add(label);
            return button;
        }

        /// <summary>The eye: a glyph button whose mark element carries the eye's vector image.</summary>
        private Button Eye()
        {
            var eye = new Button(Preview) { name = PreviewName };
            eye.AddToClassList("btn--glyph");
            eye.AddToClassList(PreviewClass);
            var mark = new VisualElement { name = "mark", pickingMode = PickingMode.Ignore };
            mark.AddToClassList("deck-preview__mark");
            // The eye is a vector image in Resources.
            var icon = Resources.Load<VectorImage>(PreviewIconResource);
            if (icon == null)
            {
                // A missing icon is logged and the eye is left without its mark. The button still
                // works.
                Debug.LogError("the Deck Manager's eye is not at Resources/" + PreviewIconResource);
            }
            else
            {
                mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(icon));
            }
            eye.Add(mark);
            return eye;
        }

        /// <summary>A PanelHeader instance's title label, its count chip cleared.</summary>
        private static Label Header(VisualElement header, string title)
        {
            if (header == null)
            {
                throw new InvalidOperationException("screens/DeckManager.uxml is missing a PanelHeader instance this screen fills");
            }
            MenuWords.Put(header.Q<Label>("title"), title);
            var count = header.Q<Label>("count");
            // The chip's text is cleared here. The returned label is the one later filled with the
            // deck count.
            count.text = string.Empty;
            return count;
        }

        /// <summary>The selected deck's status readout: the summary's own string, whichever branch it took.</summary>
        private static void Wear(Label chip, DeckSummary summary)
        {
            // The chip shows the summary's own status string, and its ok or warn class follows
            // Legal.
            MenuWords.Put(chip, () => summary.Status);
            chip.EnableInClassList("status--ok", summary.Legal);
            chip.EnableInClassList("status--warn", !summary.Legal);
        }

        /// <summary>The selected deck's counts line, without padding or margin.</summary>
        private static Label MetaLabel()
        {
            var label = new Label(string.Empty) { name = "deck-counts" };
            label.AddToClassList("t-display");
            label.AddToClassList("t-label");
            label.style.paddingLeft = 0;
            label.style.paddingRight = 0;
            label.style.paddingTop = 0;
            label.style.paddingBottom = 0;
            label.style.marginLeft = 0;
            label.style.marginRight = 0;
            label.style.marginTop = 0;
            label.style.marginBottom = 0;
            return label;
        }

        /// <summary>
        /// The featured row: the slots laid out at a fixed pitch so each overlaps the next,
        /// each over a glow panel and a shade panel.
        /// </summary>
        private void Stack(VisualElement fan)
        {
            // Pitch is 220 − 20 = 200. For three slots the group is 200 × 2 + 220 = 620 wide and
            // 308 high.
            var pitch = FanWidth - FanOverlap;
            var group = new VisualElement
            {
                name = "fan-group",
                style =
                {
                    width = pitch * (fanSlots.Count - 1) + FanWidth,
                    height = FanHeight,
                    flexShrink = 0,
                },
            };
            fan.Add(group);

            for (var slot = 0; slot < fanSlots.Count; slot++)
            {
                // Slots sit at 0, 200 and 400, so each one covers 20 of its neighbour.
                var left = pitch * slot;

                // The glow panel under the card, shown for the slot in hand.
                var glow = Backing(group, slot, "glow", left);
                glow.style.backgroundColor = new StyleColor(Accent);
                glow.AddToClassList("glow-strong");
                fanGlows.Add(glow);

                // The shade panel under the card.
                var shade = Backing(group, slot, "shade", left);
                shade.style.backgroundColor = new StyleColor(Color.black);
                fanShades.Add(shade);

                var card = fanSlots[slot];
                card.AddToClassList(FanClass);
                card.style.position = Position.Absolute;
                card.style.left = left;
                card.style.top = 0;
                card.style.width = FanWidth;
                card.style.height = FanHeight;
                // No margins: the position alone sets the pitch.
                card.style.marginLeft = 0;
                card.style.marginRight = 0;
                group.Add(card);
            }
        }

        private VisualElement Backing(VisualElement group, int slot, string what, float left)
        {
            // The glow and shade panels match the card's box exactly and ignore picking, so clicks
            // pass through to the card.
            var panel = new VisualElement
            {
                name = "feature-" + slot.ToString(CultureInfo.InvariantCulture) + "-" + what,
                pickingMode = PickingMode.Ignore,
            };
            panel.AddToClassList(FanClass);
            panel.style.position = Position.Absolute;
            panel.style.left = left;
            panel.style.top = 0;
            panel.style.width = FanWidth;
            panel.style.height = FanHeight;
            DeckVisuals.Round(panel, CornerRadiusPercent);
            group.Add(panel);
            return panel;
        }

        /// <summary>Raise the slot in hand: full size, its glow shown, brought to the front; the others rest smaller.</summary>
        private void Raise()
        {
            for (var slot = 0; slot < fanSlots.Count; slot++)
            {
                var on = slot == Slot;
                var scale = on ? 1f : FanRest;
                // The card, its shade and its glow share one scale, so they stay aligned. A
                // resting card is at 195/220 of full size, about 273 of 308 high.
                var scaleProperty = new StyleScale(new Scale(new Vector2(scale, scale)));
                fanSlots[slot].style.scale = scaleProperty;
                fanShades[slot].style.scale = scaleProperty;
                fanShades[slot].EnableInClassList("depth-panel", on);
                fanShades[slot].EnableInClassList("depth-plate", !on);
                fanGlows[slot].style.scale = scaleProperty;
                fanGlows[slot].style.display = on ? DisplayStyle.Flex : DisplayStyle.None;
            }
            // The glow, then the shade, then the card are each brought to the front. This leaves
            // the raised card on top of its own backing, and all three above the neighbouring
            // slots.
            fanGlows[Slot].BringToFront();
            fanShades[Slot].BringToFront();
            fanSlots[Slot].BringToFront();
        }

        private static Label HintLabel()
        {
            var label = new Label(string.Empty) { name = "slot-hint" };
            label.AddToClassList("t-display");
            label.AddToClassList("t-caption");
            label.style.marginTop = 6;
            return label;
        }

        /// <summary>One dot under the fan: a fixed touch target holding a six-wide pill that widens to eighteen for the slot in hand.</summary>
        private static VisualElement Dot(out VisualElement pill)
        {
            var element = new VisualElement
            {
                name = "slot-dot",
                style =
                {
                    width = DotTarget,
                    height = DotTarget,
                    marginRight = -6,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center,
                },
            };
            pill = new VisualElement { name = "pill" };
            pill.AddToClassList(DotClass);
            pill.style.width = 6;
            pill.style.height = DotHeight;
            // The pill ignores picking, so the whole 26 × 26 element takes the press.
            pill.pickingMode = PickingMode.Ignore;
            pill.style.borderTopLeftRadius = 3;
            pill.style.borderTopRightRadius = 3;
            pill.style.borderBottomLeftRadius = 3;
            pill.style.borderBottomRightRadius = 3;
            element.Add(pill);
            return element;
        }

        private static void Circle(VisualElement element)
        {
            DeckVisuals.Round(element, 50f);
        }

        // ---------------------------------------------------------- overlay

        /// <summary>The prompt the handoff's frame prescribes: dimmed, panel centred.</summary>
        private VisualElement Overlay(out Label title, out TextField field, out Label confirm)
        {
            var overlay = new VisualElement
            {
                name = "deck-prompt",
                style =
                {
                    position = Position.Absolute,
                    left = 0,
                    top = 0,
                    right = 0,
                    bottom = 0,
                    alignItems = Align.Center,
                    justifyContent = Justify.Center,
                    // the inky shade (7 4 2) at the prompt density (0.86)
                    backgroundColor = new StyleColor(new Color32(7, 4, 2, 220)),
                    display = DisplayStyle.None,
                },
            };

            var panel = new VisualElement { name = "prompt-panel" };
            // The frosted art surface: the prompt sits on the screen, not inside a form.
            panel.AddToClassList("panel");
            panel.AddToClassList("panel--on-art");
            panel.style.width = 420;
            panel.style.paddingLeft = 24;
            panel.style.paddingRight = 24;
            panel.style.paddingTop = 22;
            panel.style.paddingBottom = 22;

            title = new Label(string.Empty) { name = "prompt-title" };
            title.AddToClassList("t-display");
            title.AddToClassList("t-panel");
            title.style.whiteSpace = WhiteSpace.Normal;
            panel.Add(title);

            // The field takes at most 256 characters, so that is the longest name a prompt can
            // submit.
            field = new TextField { name = "prompt-name", maxLength = DeckStore.MostNameLength };
            field.AddToClassList("field");
            field.AddToClassList("t-body");
            field.style.marginTop = 16;
            panel.Add(field);

            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.justifyContent = Justify.FlexEnd;
            row.style.marginTop = 18;

            var cancel = new Button(Cancel) { name = "prompt-cancel" };
            cancel.AddToClassList("btn");
            cancel.AddToClassList("btn--glass");
            var cancelPlate = new VisualElement();
            cancelPlate.AddToClassList("plate");
            cancelPlate.AddToClassList("plate--glass");
            var cancelLabel = new Label();
            MenuWords.Put(cancelLabel, "CANCEL");
            cancelLabel.AddToClassList("btn__label");
            cancelLabel.AddToClassList("t-display");
            cancel.Add(cancelPlate);
            cancel.Add(cancelLabel);
            row.Add(cancel);

            // The confirm button and the phone keyboard's submit both call Answer, which acts on
            // whatever prompt is open.
            var accept = Primary("prompt-confirm", Answer, out confirm);
            accept.style.marginLeft = 10;
            row.Add(accept);

            panel.Add(row);
            overlay.Add(panel);
            PhoneTyping.Field(field, TouchScreenKeyboardType.Default, Answer, row);
            return overlay;
        }

        /// <summary>
        /// A null name is shown as empty. Upper case uses the invariant culture, so the result does
        /// not depend on the player's locale.
        /// </summary>
        private static string Caps(string text) => (text ?? string.Empty).ToUpperInvariant();
    }
}
