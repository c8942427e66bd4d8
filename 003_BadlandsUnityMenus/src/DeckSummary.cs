using System.Collections.Generic;
using System.Globalization;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A deck as one meta line and its legality. Pure: no renderer, no scene, no input.
    /// </summary>
    public sealed class DeckSummary
    {
        /// <summary>The meta line's shape: main deck size, legend count, wish count.</summary>
        public const string MetaShape = "{0} MAIN · {1} · {2}";

        /// <summary>The singular word of one legend.</summary>
        public const string OneLegend = "{0} LEGEND";

        /// <summary>The plural word of legends.</summary>
        public const string ManyLegends = "{0} LEGENDS";

        /// <summary>The singular word of one wish.</summary>
        public const string OneWish = "{0} WISH";

        /// <summary>The plural word of wishes.</summary>
        public const string ManyWishes = "{0} WISHES";

        internal DeckSummary(
            int mainDeck,
            int legends,
            int wishes,
            IReadOnlyList<string> problems,
            IReadOnlyList<string> unknown)
        {
            MainDeck = mainDeck;
            Legends = legends;
            Wishes = wishes;
            Problems = problems;
            Unknown = unknown;
        }

        /// <summary>The main deck's copies.</summary>
        public int MainDeck { get; }

        /// <summary>
        /// Legends and wishes are passed to MenuWords.Counted so each picks its singular or plural
        /// word. MainDeck is always shown as a bare number.
        /// </summary>
        public int Legends { get; }

        public int Wishes { get; }

        /// <summary>The plain-language rules violations; empty when the deck is legal.</summary>
        public IReadOnlyList<string> Problems { get; }

        /// <summary>The deck's entries the loaded catalogue does not know.</summary>
        public IReadOnlyList<string> Unknown { get; }

        /// <summary>True when the deck may step into a match.</summary>
        public bool Legal => Problems.Count == 0;

        /// <summary>The meta line, for example "40 MAIN · 1 LEGEND · 1 WISH".</summary>
        public string MetaLine
        {
            get
            {
                // The number uses the invariant culture, so the digit format does not depend on
                // the player's locale.
                return MenuWords.Format(
                    MetaShape,
                    Number(MainDeck),
                    MenuWords.Counted(Legends, OneLegend, ManyLegends),
                    MenuWords.Counted(Wishes, OneWish, ManyWishes));
            }
        }

        /// <summary>The badge word the Nexus home reads.</summary>
        public string Status => MenuWords.Say(Legal ? "LEGAL" : "ILLEGAL");

        /// <summary>The colour class a renderer may tint the badge by.</summary>
        public string StatusClass => Legal ? StatusOk : StatusWarn;

        /// <summary>The class of a legal deck's legality badge.</summary>
        public const string StatusOk = "status--ok";

        /// <summary>The class of an illegal deck's legality badge.</summary>
        public const string StatusWarn = "status--warn";

        private static string Number(int value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A deck's copies split into the three lanes the editor collects them under. Each lane is a
    /// list of the copies themselves, so a copy keeps its identity while it is moved between
    /// lanes - and its finish.
    /// </summary>
    public sealed class DeckLanes
    {
        /// <summary>
        /// The lists are kept as given, not copied. The owner can still change them, and these
        /// read-only views will show those changes.
        /// </summary>
        internal DeckLanes(List<DeckCopy> main, List<DeckCopy> legends, List<DeckCopy> wishes)
        {
            Main = main;
            Legends = legends;
            Wishes = wishes;
        }

        public IReadOnlyList<DeckCopy> Main { get; }

        public IReadOnlyList<DeckCopy> Legends { get; }

        public IReadOnlyList<DeckCopy> Wishes { get; }
    }
}
