using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// What the rules say about a deck, independent of rendering.
    /// </summary>
    public sealed class DeckGuidance
    {
        public const int FewestMainDeck = 30;
        public const int MostMainDeck = 50;
        public const int MostCopies = 3;
        public const int MostNexusCopies = 1;
        public const int RequiredWishes = 3;
        public const string MainDeckRule
            = "30-50 CARDS · UP TO 3 COPIES EACH";

        // Problems, as spoken narration.
        public const string MainDeckSizeProblem = "a Main Deck holds {0} to {1} cards, and this one holds {2}";
        public const string MainDeckKindProblem = "'{0}' is a {1}; a Main Deck holds Creature, Spell, Trap, Equipment and Arena only";
        public const string MainDeckCopiesProblem = "{0} copies of '{1}'; a Main Deck holds at most {2} copies of any card";
        public const string NexusDeckKindProblem = "'{0}' is a {1}; a Nexus Deck holds Legends and Wishes only";
        public const string NexusDeckCopiesProblem = "{0} copies of '{1}'; a Nexus Deck holds at most {2} copy of any Legend or Wish";
        public const string WishCountProblem = "a Nexus Deck holds exactly {0} Wishes, and this one holds {1}";
        public const string UnknownCardProblem = "this build's card set holds no printing with id '{0}'";

        private readonly Dictionary<string, CatalogueEntry> printings = new Dictionary<string, CatalogueEntry>(StringComparer.Ordinal);
        private readonly List<CatalogueEntry> declared = new List<CatalogueEntry>();
        private readonly List<string> keywords = new List<string>();

        public DeckGuidance(CardCatalogue catalogue)
        {
            // With no catalogue every card reads as unknown, and HasCatalogue reports false.
            if (catalogue?.Printings == null) return;
            foreach (var printing in catalogue.Printings)
            {
                // A later printing with the same id replaces the earlier one in the lookup, while
                // declared keeps both, so Distinct and StandardDeck can see a duplicate id twice.
                printings[printing.Id.Value] = printing;
                declared.Add(printing);
            }
            if (catalogue.Keywords != null) keywords.AddRange(catalogue.Keywords);
        }

        public bool HasCatalogue => printings.Count > 0;

        public IReadOnlyList<CatalogueEntry> Printings => declared;

        public IReadOnlyList<string> Keywords => keywords;

        /// <summary>Distinct cards declared of a kind, for "7 CREATURES" in the selector.</summary>
        public int Distinct(CardKind kind)
        {
            int n = 0;
            foreach (var printing in declared)
                if (printing.Kind == kind) n++;
            return n;
        }

        /// <summary>
        /// Rebuilds a deck from the printings the build declares: three copies each of
        /// the first ten Main Deck cards, and the first three Wishes.
        /// </summary>
        public void StandardDeck(DeckDocument deck)
        {
            if (deck == null) throw new ArgumentNullException(nameof(deck));

            // A finish rides with each copy, so rebuilding hands back the finishes the
            // deck already held for a card before falling back to the standard one.
            var held = new Dictionary<string, Queue<Finish>>(StringComparer.Ordinal);
            // Each call takes one queued finish, so a card rebuilt with three copies reuses up to
            // three held finishes, and a copy with none left gets Finish.NonFoil.
            Finish Kept(string card) => held.TryGetValue(card, out var queue) && queue.Count > 0
                ? queue.Dequeue()
                : Finish.NonFoil;
            foreach (var lane in new[] { deck.MainDeck, deck.NexusDeck })
                foreach (var copy in lane.Copies)
                {
                    // Finishes are queued per card in Main Deck then Nexus Deck order, so a card
                    // held in both lanes gives back its Main Deck finishes first; copies beyond
                    // the new count are dropped.
                    if (!held.TryGetValue(copy.Card, out var queue)) held[copy.Card] = queue = new Queue<Finish>();
                    queue.Enqueue(copy.Finish);
                }

            // Clearing comes after the finishes are collected; the other order would leave nothing
            // to keep.
            deck.MainDeck.Clear();
            deck.NexusDeck.Clear();

            // Counts distinct cards, not copies: ten cards at three copies each gives 30, the
            // fewest a Main Deck may hold. With fewer than ten Main Deck kinds declared, the deck
            // comes out short.
            int cards = 10;
            foreach (var printing in declared)
            {
                // Cards are taken in declared order, so the result depends on the order the
                // catalogue lists its printings.
                if (cards == 0) break;
                if (!MainDeckKind(printing.Kind)) continue;
                for (int i = 0; i < MostCopies; i++) deck.MainDeck.Add(printing.Id.Value, Kept(printing.Id.Value));
                cards--;
            }

            int wishes = RequiredWishes;
            foreach (var printing in declared)
            {
                // Returning here ends the method; the Wish loop is the last step. Fewer than three
                // declared Wishes leaves the Nexus Deck short of RequiredWishes.
                if (wishes == 0) return;
                if (printing.Kind != CardKind.Wish) continue;
                deck.NexusDeck.Add(printing.Id.Value, Kept(printing.Id.Value));
                wishes--;
            }
        }

        /// <summary>The printing a deck line names, or null outside this build's set.</summary>
        public CatalogueEntry Printing(string definitionId)
            => definitionId != null && printings.TryGetValue(definitionId, out var printing) ? printing : null;

        /// <summary>
        /// The name a card is spoken and shown by. Falls back to the definition id for a
        /// card outside this build's set.
        /// </summary>
        public string NameOf(string definitionId)
        {
            var printing = Printing(definitionId);
            return printing != null ? MenuWords.CardName(printing.Name) : definitionId ?? string.Empty;
        }

        /// <summary>
        /// The builder's columns: Main Deck copies, the other Nexus Deck copies, and the
        /// Wishes.
        /// </summary>
        public DeckLanes Lanes(DeckDocument deck)
        {
            if (deck == null) throw new ArgumentNullException(nameof(deck));

            var main = new List<DeckCopy>(deck.MainDeck.Copies);
            var members = new List<DeckCopy>();
            var trees = new List<DeckCopy>();
            foreach (var copy in deck.NexusDeck.Copies)
            {
                var printing = Printing(copy.Card);
                // A card outside this build's set lands among the members, since only a known Wish
                // goes to the Wishes column.
                if (printing != null && printing.Kind == CardKind.Wish) trees.Add(copy);
                else members.Add(copy);
            }

            return new DeckLanes(main, members, trees);
        }

        public static bool MainDeckKind(CardKind kind)
            => kind == CardKind.Creature || kind == CardKind.Spell || kind == CardKind.Trap
            || kind == CardKind.Equipment || kind == CardKind.Arena;

        public static bool NexusDeckKind(CardKind kind)
            => kind == CardKind.LegendaryCreature || kind == CardKind.Wish;

        /// <summary>
        /// Checks the deck-building rules and that every card is in this build's set.
        /// </summary>
        public DeckSummary Summarise(DeckDocument deck)
        {
            if (deck == null) throw new ArgumentNullException(nameof(deck));

            var problems = new List<string>();
            var unknown = new List<string>();

            if (deck.MainDeck.Count < FewestMainDeck || deck.MainDeck.Count > MostMainDeck)
                problems.Add(MenuWords.Format(MainDeckSizeProblem,
                    Number(FewestMainDeck), Number(MostMainDeck), Number(deck.MainDeck.Count)));

            // Counting per card first lets one problem be reported per card rather than per copy.
            foreach (var count in CopiesPerCard(deck.MainDeck))
            {
                var printing = Printing(count.Key);
                if (printing == null)
                {
                    // An unknown card is reported once even if it appears in both lanes; its
                    // copies still count toward the Main Deck size.
                    Missing(count.Key, problems, unknown);
                    continue;
                }
                if (!MainDeckKind(printing.Kind))
                    problems.Add(MenuWords.Format(MainDeckKindProblem,
                        Narration.Card(printing.Name), Narration.Word(printing.Kind)));
                if (count.Value > MostCopies)
                    problems.Add(MenuWords.Format(MainDeckCopiesProblem,
                        Number(count.Value), Narration.Card(printing.Name), Number(MostCopies)));
            }

            int legends = 0, wishes = 0;
            foreach (var count in CopiesPerCard(deck.NexusDeck))
            {
                var printing = Printing(count.Key);
                if (printing == null)
                {
                    Missing(count.Key, problems, unknown);
                    continue;
                }
                // Legends and Wishes add every copy, so a Wish held twice counts two toward the
                // Wish total and also raises a copies problem.
                if (printing.Kind == CardKind.LegendaryCreature) legends += count.Value;
                else if (printing.Kind == CardKind.Wish) wishes += count.Value;
                else
                {
                    problems.Add(MenuWords.Format(NexusDeckKindProblem,
                        Narration.Card(printing.Name), Narration.Word(printing.Kind)));
                    // A card of the wrong kind is left out of the copies check, so it draws one
                    // problem, not two.
                    continue;
                }
                if (count.Value > MostNexusCopies)
                    problems.Add(MenuWords.Format(NexusDeckCopiesProblem,
                        Number(count.Value), Narration.Card(printing.Name), Number(MostNexusCopies)));
            }

            // Unknown cards and wrong kinds add nothing here, so a deck of three unknown Wish ids
            // also reports a Wish count of zero.
            if (wishes != RequiredWishes)
                problems.Add(MenuWords.Format(WishCountProblem, Number(RequiredWishes), Number(wishes)));

            return new DeckSummary(deck.MainDeck.Count, legends, wishes, problems, unknown);
        }

        private static void Missing(string definitionId, List<string> problems, List<string> unknown)
        {
            // A linear Contains is enough for the few distinct ids a deck holds; it keeps the
            // unknown list in order of first appearance.
            if (unknown.Contains(definitionId)) return;
            unknown.Add(definitionId);
            problems.Add(MenuWords.Format(UnknownCardProblem, definitionId));
        }

        /// <summary>Copies per card, in order of first appearance.</summary>
        private static IEnumerable<KeyValuePair<string, int>> CopiesPerCard(IList<string> deck)
        {
            // The list keeps first-appearance order, which the dictionary alone does not promise,
            // so problems read in deck order.
            var tally = new List<string>();
            var counts = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var card in deck)
            {
                if (counts.TryGetValue(card, out int n)) counts[card] = n + 1;
                else
                {
                    counts[card] = 1;
                    tally.Add(card);
                }
            }
            foreach (var card in tally) yield return new KeyValuePair<string, int>(card, counts[card]);
        }

        /// <summary>A whole card count, as invariant text for a placeholder.</summary>
        private static string Number(int value) => value.ToString(CultureInfo.InvariantCulture);
    }
}
