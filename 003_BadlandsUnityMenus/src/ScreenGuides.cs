/*
 * Holds the text of each menu screen's first-visit guide and keeps track of which guides the
 * player has already seen. The Guides table maps each screen to its GuideStep list, and Of returns
 * that list for one screen. Seen-state is not held in memory: it lives on the SettingsProfile as
 * comma-joined screen names under "guidesSeen". Read parses that text on every call, Record
 * rewrites it with one name added, and Forget blanks it so every guide counts as unseen again.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.WebClient;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// What each screen's guide points at, and what it says.
    ///
    /// These are the words a brand new player reads on first opening a screen, so they are
    /// written in plain English and are meant to be read.
    /// </summary>
    public static class ScreenGuides
    {
        /// <summary>
        /// How many steps any screen's guide has. The Dashboard's is the longest, because it is
        /// the first screen a player meets and the one that shows where every other screen is.
        /// </summary>
        public const int MostSteps = 7;

        // The guides' sentences, named so each is one string wherever it is used.
        public const string PlayBody = "Find a duel here, with the deck you have chosen to queue with.";
        public const string TutorialBody = "Guided duels that teach the game, one lesson at a time.";
        public const string DecksBody = "Build and edit your decks here, and set your Active Deck. You pick the deck to queue with in Matchmaking.";
        /// <summary>
        /// The titles are written in capitals, the same as the inline titles in the Guides table,
        /// so a step reads alike whichever form supplies its title.
        /// </summary>
        public const string YouTitle = "WHO YOU ARE";
        public const string YouBody = "Your name, rank and rating. Click your avatar to change it.";
        /// <summary>
        /// Differs from YouBody only in saying Tap where YouBody says Click; the identity step in
        /// the Dashboard guide passes both, in that order.
        /// </summary>
        public const string YouTouchBody = "Your name, rank and rating. Tap your avatar to change it.";
        public const string SettingsBody = "Change sound, language, display and more here.";
        public const string RulesTitle = "RULES AND POLICIES";
        public const string RulesBody = "The Rulebook holds the full rules. The Terms of Service and the Privacy Policy are beside it.";
        /// <summary>
        /// Spans two screens: the deck picked here is the one queued with, while the Active Deck
        /// itself is set on the Deck Manager screen.
        /// </summary>
        public const string QueueBody = "Pick the deck to queue with here. Your Active Deck is marked, and it stays your Active Deck whichever you pick. EDIT DECK opens a deck in the Deck Builder.";
        public const string FormatBody = "RANKED plays for your rating. PRIVATE opens a duel with a code to give a friend, or joins one with theirs.";
        public const string FindBody = "Joins the queue in the format you chose. The duel opens as soon as an opponent is found.";
        public const string MatchesTitle = "RECENT AND LIVE MATCHES";
        public const string MatchesBody = "Recent Matches lists your past duels, with replays to watch. Live Matches lists the duels being played now, to watch as they happen.";
        public const string DeckListBody = "Every deck you have built. Click one to open it, or start a new deck below them.";
        public const string DeckListTouchBody = "Every deck you have built. Tap one to open it, or start a new deck below them.";
        /// <summary>
        /// Names the same split between the two screens that QueueBody states from the Matchmaking
        /// side; change one and the other no longer agrees.
        /// </summary>
        public const string ActiveBody = "SET ACTIVE makes the open deck your Active Deck. Matchmaking picks it first and marks it, and you pick the deck to queue with there.";
        public const string PresentationBody = "How the deck is shown: its sleeve, its playmat, its arena and the three cards it features.";
        public const string PreviewTitle = "PREVIEW";
        public const string PreviewBody = "Click the eye to see this deck's sleeve, playmat and arena on the duel table. The X brings you back here.";
        public const string PreviewTouchBody = "Tap the eye to see this deck's sleeve, playmat and arena on the duel table. The X brings you back here.";
        public const string EditBody = "Opens the Deck Builder, to add and remove the deck's cards.";
        public const string CollectionBody = "Every card you own. Search by name or card text, and narrow the list by type and resource.";
        public const string SectionsTitle = "SECTIONS";
        public const string SectionsBody = "The Main Deck, Legends and Wishes each count their cards against the deck rules written beside them.";
        public const string CardTitle = "THE CARD";
        public const string CardBody = "Click a card to read it here. ADD puts it in the deck and REMOVE takes it out, or drag it between the collection and the deck.";
        public const string CardTouchBody = "Tap a card to read it here. ADD puts it in the deck and REMOVE takes it out, or drag it between the collection and the deck.";
        public const string SaveBody = "Keeps your changes to the deck. Leaving with changes not saved asks you first.";
        public const string FinishTitle = "FINISHES";
        public const string FinishBody = "Every card is shown in each finish it has: non-foil, foil and, for some, a signature. FILTERS hides the finishes you do not want to see. A card you add keeps the finish you picked; to change one in the deck, remove it and add it in the other finish.";
        public const string ExpandBody = "Click here to widen the collection over the deck, and again to bring the deck back.";
        public const string ExpandTouchBody = "Tap here to widen the collection over the deck, and again to bring the deck back.";
        public const string BindersBody = "A binder for each set holds every card in each finish it has, side by side. Its cover says how many you have. Click one to open it.";
        public const string BindersTouchBody = "A binder for each set holds every card in each finish it has, side by side. Its cover says how many you have. Tap one to open it.";
        public const string TurningTitle = "TURNING PAGES";
        public const string TurningBody = "Turn the pages with the arrows beside the binder or with the arrow keys. A faded card is one you do not have yet. Click any card to see it up close.";
        public const string TurningTouchBody = "Swipe to turn the pages, or tap the arrows beside the binder. A faded card is one you do not have yet. Tap any card to see it up close.";
        public const string TabsTitle = "TABS";
        public const string TabsBody = "Settings are sorted into tabs, from video and audio to language.";
        public const string AtOnceTitle = "CHANGES APPLY AT ONCE";
        public const string AtOnceBody = "A change takes effect the moment you make it, and is kept. There is nothing to save.";
        public const string ResetBody = "Puts every setting on every tab back to its default.";
        public const string GuidesAgainTitle = "SHOW GUIDES AGAIN";
        /// <summary>
        /// Describes the Gameplay-tab button, which calls Forget; that clears the saved list, so
        /// Settings' own guide also opens again.
        /// </summary>
        public const string GuidesAgainBody = "On the Gameplay tab, Show guides again brings back every screen's guide, this one included.";
        public const string OutlineBody = "The book's chapters. Click one to go to it.";
        public const string DrawerBody = "Tap here to open the book's chapters, and tap one to go to it.";
        public const string BookLanguageTitle = "YOUR LANGUAGE";
        public const string BookLanguageBody = "The Rulebook is shown in your interface language wherever it has been translated, and in English where it has not. Change the language under Settings.";

        /// <summary>What the guides are found on.</summary>
        public static IReadOnlyDictionary<MenuScreen, IReadOnlyList<GuideStep>> Table => Guides;

        /// <summary>
        /// A screen with no entry in Guides gets an empty list rather than null, so a caller can
        /// loop over the result or check its Count without a null check. The stored arrays are
        /// handed out as IReadOnlyList, so callers are not meant to change the steps.
        /// </summary>
        public static IReadOnlyList<GuideStep> Of(MenuScreen screen)
            => Guides.TryGetValue(screen, out var steps) ? steps : Array.Empty<GuideStep>();

        /// <summary>
        /// The screens whose guide the player has seen, kept on the profile as a comma-joined list.
        /// </summary>
        public static IReadOnlyList<string> SeenIn(SettingsProfile profile) => Read(profile);

        /// <summary>
        /// Rebuilt from the profile on every call, so the profile stays the only record and a
        /// Forget or Record is seen by the next call at once. For example, the text "
        /// Dashboard,,Settings,Dashboard" gives ["Dashboard", "Settings"].
        /// </summary>
        static List<string> Read(SettingsProfile profile)
        {
            var seen = new List<string>();
            // Split on an empty string yields one empty entry, which the length test below drops,
            // so an empty value gives an empty list.
            foreach (var entry in profile.Text("guidesSeen").Split(','))
            {
                // Trimming lets text such as "Dashboard, Settings" match the enum names exactly,
                // whatever spacing it was written with.
                var screen = entry.Trim();
                // Blank entries and repeats are dropped while first-seen order is kept. The
                // Contains scan is linear, which is fine for a list no longer than the number of
                // screens.
                if (screen.Length > 0 && !seen.Contains(screen))
                {
                    seen.Add(screen);
                }
            }
            return seen;
        }

        /// <summary>
        /// Matches by the enum member's name from ToString, so the stored text depends on those
        /// names. If a MenuScreen member is renamed, its old entry stops matching and that screen's
        /// guide shows again.
        /// </summary>
        public static bool Seen(SettingsProfile profile, MenuScreen screen) => Read(profile).Contains(screen.ToString());

        /// <summary>
        /// Works as a read-modify-write on the profile text. With "Dashboard" stored, recording
        /// Settings writes "Dashboard,Settings". Recording a screen already present adds nothing,
        /// but the cleaned list is still written back.
        /// </summary>
        public static void Record(SettingsProfile profile, MenuScreen screen)
        {
            var seen = Read(profile);
            // Prevents a duplicate when the same screen is recorded more than once, for instance
            // when a guide is closed twice.
            if (!seen.Contains(screen.ToString()))
            {
                seen.Add(screen.ToString());
            }
            // Joined without spaces. Because Read trims each entry, the text parses the same
            // either way, and any blank or repeated entries from earlier text are dropped in the
            // rewrite.
            profile.Set("guidesSeen", string.Join(",", seen));
        }

        /// <summary>
        /// Settings' Show guides again button: every screen's tutorial is held again, so the next
        /// time the player opens one it opens with its guide.
        /// </summary>
        public static void Forget(SettingsProfile profile) => profile.Set("guidesSeen", string.Empty);

        /// <summary>
        /// Each step's first argument names the element, or elements, the step points at, and the
        /// MostSteps constant has to stay at least the length of the longest list here. FORMAT
        /// passes an array so one step covers both format buttons. The Settings step builds
        /// "chip-Gameplay" from SettingsTab.Gameplay, using the same "chip-" prefix SettingChoice
        /// gives its chips. In the Collection entry, the (string)null cast picks the single-name
        /// constructor, because a bare null in a four-argument call would also fit the array form
        /// used by FORMAT.
        /// </summary>
        static readonly Dictionary<MenuScreen, IReadOnlyList<GuideStep>> Guides = new Dictionary<MenuScreen, IReadOnlyList<GuideStep>>
        {
            [MenuScreen.Dashboard] = new[]
            {
                new GuideStep("nav-play", "PLAY", PlayBody),
                new GuideStep("nav-tutorial", "TUTORIAL", TutorialBody),
                new GuideStep("nav-decks", "DECKS", DecksBody),
                new GuideStep("nav-collection", "COLLECTION", "Every card you own, in a binder for each set."),
                new GuideStep("identity", YouTitle, YouBody, YouTouchBody),
                new GuideStep("nav-settings", "SETTINGS", SettingsBody),
                new GuideStep("legal", RulesTitle, RulesBody),
            },
            [MenuScreen.Matchmaking] = new[]
            {
                new GuideStep("deck-choice-header", "CHOOSE A DECK", "Pick the deck to queue with here. Your Active Deck is marked, and it stays your Active Deck whichever you pick. EDIT DECK opens a deck in the Deck Builder."),
                new GuideStep(new[] { "format-ranked", "format-private" }, "FORMAT", "RANKED plays for your rating. PRIVATE opens a duel with a code to give a friend, or joins one with theirs.", null),
                new GuideStep("find", "FIND DUEL", "Joins the queue in the format you chose. The duel opens as soon as an opponent is found."),
                new GuideStep("tabs", "RECENT AND LIVE MATCHES", "Recent Matches lists your past duels, with replays to watch. Live Matches lists the duels being played now, to watch as they happen."),
            },
            [MenuScreen.DeckManager] = new[]
            {
                new GuideStep("deck-list", "YOUR DECKS", "Every deck you have built. Click one to open it, or start a new deck below them.", "Every deck you have built. Tap one to open it, or start a new deck below them."),
                new GuideStep("set-active", "ACTIVE DECK", "SET ACTIVE makes the open deck your Active Deck. Matchmaking picks it first and marks it, and you pick the deck to queue with there."),
                new GuideStep("presentation", "PRESENTATION", "How the deck is shown: its sleeve, its playmat, its arena and the three cards it features."),
                new GuideStep("preview", PreviewTitle, PreviewBody, PreviewTouchBody),
                new GuideStep("edit-cards", "EDIT DECK", "Opens the Deck Builder, to add and remove the deck's cards."),
            },
            [MenuScreen.DeckBuilder] = new[]
            {
                new GuideStep("collection", "COLLECTION", "Every card you own. Search by name or card text, and narrow the list by type and resource."),
                new GuideStep("head-main", "SECTIONS", "The Main Deck, Legends and Wishes each count their cards against the deck rules written beside them."),
                new GuideStep("hero", "THE CARD", "Click a card to read it here. ADD puts it in the deck and REMOVE takes it out, or drag it between the collection and the deck.", "Tap a card to read it here. ADD puts it in the deck and REMOVE takes it out, or drag it between the collection and the deck."),
                new GuideStep("save", "SAVE DECK", "Keeps your changes to the deck. Leaving with changes not saved asks you first."),
                new GuideStep("filter-group", "FINISHES", "Every card is shown in each finish it has: non-foil, foil and, for some, a signature. FILTERS hides the finishes you do not want to see. A card you add keeps the finish you picked; to change one in the deck, remove it and add it in the other finish."),
                new GuideStep("collection-expand", "EXPAND", "Click here to widen the collection over the deck, and again to bring the deck back.", "Tap here to widen the collection over the deck, and again to bring the deck back."),
            },
            [MenuScreen.Settings] = new[]
            {
                new GuideStep("tabs", "TABS", "Settings are sorted into tabs, from video and audio to language."),
                new GuideStep("head", "CHANGES APPLY AT ONCE", "A change takes effect the moment you make it, and is kept. There is nothing to save."),
                new GuideStep("reset", "RESET TO DEFAULTS", "Puts every setting on every tab back to its default."),
                new GuideStep($"chip-{SettingsTab.Gameplay}", "SHOW GUIDES AGAIN", "On the Gameplay tab, Show guides again brings back every screen's guide, this one included."),
            },
            [MenuScreen.Collection] = new[]
            {
                new GuideStep("binders", "BINDERS", "A binder for each set holds every card in each finish it has, side by side. Its cover says how many you have. Click one to open it.", "A binder for each set holds every card in each finish it has, side by side. Its cover says how many you have. Tap one to open it."),
                new GuideStep((string)null, "TURNING PAGES", "Turn the pages with the arrows beside the binder or with the arrow keys. A faded card is one you do not have yet. Click any card to see it up close.", "Swipe to turn the pages, or tap the arrows beside the binder. A faded card is one you do not have yet. Tap any card to see it up close."),
            },
            [MenuScreen.Rulebook] = new[]
            {
                new GuideStep("side", "CONTENTS", "The book's chapters. Click one to go to it."),
                new GuideStep("contents", "CONTENTS", "Tap here to open the book's chapters, and tap one to go to it."),
                new GuideStep(null, "YOUR LANGUAGE", "The Rulebook is shown in your interface language wherever it has been translated, and in English where it has not. Change the language under Settings."),
            },
        };
    }
}
