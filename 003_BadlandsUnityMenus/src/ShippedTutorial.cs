namespace Badlands.Unity.Menus {
    using System;
    using System.Collections.Generic;
    using Badlands.Unity.Player;
    using UnityEngine;

    /// <summary>
    /// One tutorial the game ships: its id, its script, and what the script
    /// declares — read once, on demand.
    /// <para/>
    /// A script that does not read keeps why in <see cref="Unreadable"/>;
    /// the other tutorials are unaffected.
    /// </summary>
    public sealed class ShippedTutorial {
        Tutorial document;
        string unreadable;
        bool parsed;

        public ShippedTutorial(string id, string text) {
            // Null and empty ids are rejected, since the id is the key the series and the finished
            // list store.
            if (string.IsNullOrEmpty(id)) {
                throw new ArgumentException("a tutorial is shipped under its id", nameof(id));
            }
            Id = id;
            Text = text ?? throw new ArgumentNullException(nameof(text));
        }

        /// <summary>
        /// The id the series registers it under.
        /// </summary>
        public string Id { get; }
        /// <summary>The script itself.</summary>
        public string Text { get; }
        /// <summary>What the script declares; null when it does not read — see
        /// <see cref="Unreadable"/>.</summary>
        public Tutorial Document {
            get {
                // The first read of either property parses; the result and any error are kept for
                // every later read.
                Parse();
                return document;
            }
        }
        /// <summary>Why it did not read; null when it read cleanly.</summary>
        public string Unreadable {
            get {
                Parse();
                return unreadable;
            }
        }
        /// <summary>What the toast headlines and the list names.</summary>
        public TutorialText Title => Document?.Title;
        /// <summary>What the toast reads and the list describes under the title.</summary>
        public TutorialText Description => Document?.Description;

        void Parse() {
            if (parsed) {
                return;
            }
            // Set before parsing so that a throwing script is parsed only once and not retried on
            // every read.
            parsed = true;
            try {
                document = Tutorial.Read(Text);
            } catch (FormatException error) {
                unreadable = error.Message;
            } catch (ArgumentException error) {
                unreadable = error.Message;
            }
        }

        /// <summary>
        /// What the build ships, read from the project's resources under
        /// Tutorials in series order, missing files left out. A script is only
        /// parsed when first asked for, so one that does not read shows as
        /// unreadable rather than stopping the loading.
        /// </summary>
        public static IReadOnlyList<ShippedTutorial> InResources() {
            var scripts = new List<ShippedTutorial>();
            foreach (var id in TutorialSeries.Ids()) {
                // Ids come from the series, so the list keeps series order; an id without a
                // shipped file is skipped rather than failing.
                var file = Resources.Load<TextAsset>("Tutorials/" + id);
                if (file != null) {
                    scripts.Add(new ShippedTutorial(id, file.text));
                }
            }
            return scripts;
        }
    }
}
