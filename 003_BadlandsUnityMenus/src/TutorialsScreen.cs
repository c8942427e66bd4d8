/*
 * Shows a list of tutorials. The constructor finds the list and the optional empty label under the
 * root. Show rebuilds one button row per shipped tutorial and records each row by id. The
 * unavailable set is shared by Unavailable, Row and Mark, so a tutorial marked before its row
 * exists is disabled when the row is built, and one marked later is disabled in place.
 */
using System;
using System.Collections.Generic;
using Badlands.Unity.Presentation;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The tutorials that ship, one row each in id order: its title and description in the
    /// player's language, whether it was finished, and whether it can be played. Pressing a
    /// playable row plays it.
    /// </summary>
    public sealed class TutorialsScreen
    {
        public const string TitleWord = "TUTORIALS";
        public const string FinishedWord = "FINISHED";
        public const string UnavailableWord = "UNAVAILABLE";
        public const string NoneSentence = "No tutorials ship with this build.";
        public const string RowClass = "tutorial-row";

        private readonly Action<string> play;
        /// <summary>
        /// Show never clears this set, so an id stays unavailable through every later Show.
        /// </summary>
        private readonly HashSet<string> unavailable = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// A duplicate id in the shipped list adds two rows to the list, but only the later one is
        /// kept here.
        /// </summary>
        private readonly Dictionary<string, VisualElement> rows = new Dictionary<string, VisualElement>(StringComparer.Ordinal);

        public TutorialsScreen(VisualElement root, Func<bool> back, Action<string> play)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            this.play = play ?? throw new ArgumentNullException(nameof(play));
            Chrome = new TopBarScreen(root, TitleWord, back);
            // Throws if the view has no ScrollView named "list"; the empty label may be missing.
            List = root.Q<ScrollView>("list") ?? throw new InvalidOperationException(
                "screens/Tutorials.uxml names a ScrollView 'list' for the tutorials");
            Empty = root.Q<Label>("empty");
            MenuWords.Put(Empty, NoneSentence);
        }

        public TopBarScreen Chrome { get; }

        /// <summary>Where the rows are.</summary>
        public ScrollView List { get; }

        /// <summary>What shows while no tutorial ships, or null where the view has none.</summary>
        public Label Empty { get; }

        /// <summary>The ids shown, in order.</summary>
        public IEnumerable<string> Shown => rows.Keys;

        /// <summary>Lists the tutorials that ship, marking the finished ones.</summary>
        public void Show(IReadOnlyList<ShippedTutorial> shipped, IReadOnlyList<string> finished)
        {
            List.Clear();
            rows.Clear();
            // A null finished list means no tutorial is marked finished.
            var done = new HashSet<string>(finished ?? new string[0], StringComparer.Ordinal);
            foreach (var tutorial in shipped ?? new ShippedTutorial[0])
            {
                var row = Row(tutorial, done.Contains(tutorial.Id));
                rows[tutorial.Id] = row;
                List.Add(row);
            }
            // The empty label shows only when Show built no rows, including when shipped is null.
            if (Empty != null) Empty.style.display = rows.Count == 0 ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Marks a tutorial that cannot be played; its row stays, no longer pressable.</summary>
        public void Unavailable(string id)
        {
            if (id == null) return;
            unavailable.Add(id);
            // If the row is not built yet, the id is still recorded, and Row marks it when it is
            // built.
            if (rows.TryGetValue(id, out var row)) Mark(row, id);
        }

        private VisualElement Row(ShippedTutorial tutorial, bool finished)
        {
            var id = tutorial.Id;
            // The press checks the set again, so a row marked unavailable never plays even if the
            // press still arrives.
            var row = new Button(() => { if (!unavailable.Contains(id)) play(id); }) { name = id };
            row.AddToClassList("btn");
            row.AddToClassList(RowClass);
            TouchTargets.Pressable(row);
            var title = new Label { name = "title" };
            title.AddToClassList("t-display");
            // Falls back to the id when the title has no text in the current language.
            MenuWords.Put(title, () => Said(tutorial.Title) ?? id);
            row.Add(title);
            var description = new Label { name = "description" };
            description.AddToClassList("t-body");
            description.style.whiteSpace = WhiteSpace.Normal;
            MenuWords.Put(description, () => Said(tutorial.Description) ?? string.Empty);
            row.Add(description);
            var state = new Label { name = "state" };
            state.AddToClassList("t-display");
            MenuWords.Put(state, finished ? FinishedWord : string.Empty);
            row.Add(state);
            // A tutorial that has an Unreadable value is treated like one marked unavailable.
            if (unavailable.Contains(id) || tutorial.Unreadable != null) Mark(row, id);
            return row;
        }

        private void Mark(VisualElement row, string id)
        {
            unavailable.Add(id);
            row.SetEnabled(false);
            // Replaces the FINISHED word, so a finished but unavailable tutorial reads
            // UNAVAILABLE.
            MenuWords.Put(row.Q<Label>("state"), UnavailableWord);
        }

        private static string Said(Badlands.Unity.Player.TutorialText text) =>
            text?.In(Narration.Code(Narration.Language));
    }
}
