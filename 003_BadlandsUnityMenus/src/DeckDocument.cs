using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One deck record: the main and nexus card lists, a finish for each card, and an optional
    /// presentation. The wire keys are public constants, so changing a key changes the stored
    /// format and old records will no longer read.
    /// </summary>
    public sealed class DeckDocument
    {
        public const string IdKey = "id";
        public const string NameKey = "name";
        public const string MainDeckKey = "mainDeck";
        public const string NexusDeckKey = "nexusDeck";
        public const string MainFinishesKey = "mainFinishes";
        public const string NexusFinishesKey = "nexusFinishes";
        public const string PresentationKey = "presentation";
        public const string SleeveKey = "sleeve";
        public const string PlaymatKey = "playmat";
        public const string ArenaKey = "arena";
        public const string FeaturedKey = "featured";

        private readonly DeckCopies mainDeck = new DeckCopies();
        private readonly DeckCopies nexusDeck = new DeckCopies();

        public DeckDocument(string id, string name)
        {
            // An empty id is refused as well as a null one, which matches how Parse treats a
            // record with an empty id as unreadable.
            if (string.IsNullOrEmpty(id))
                throw new ArgumentException("a deck document needs an id", IdKey);
            Id = id;
            // A null name is stored as an empty string, so Write never has to emit a null name.
            Name = name ?? string.Empty;
        }

        public string Id { get; }

        public string Name { get; set; }

        /// <summary>What the player ships, printing by printing.</summary>
        public DeckCopies MainDeck => mainDeck;

        public DeckCopies NexusDeck => nexusDeck;

        /// <summary>The keyword a finish wears on the wire.</summary>
        public static string Word(Badlands.Client.Wire.Finish finish)
        {
            // Any finish without its own case is written as "nonfoil", so a new finish needs a
            // case here and in FinishOf, or it will come back as nonfoil after a round trip.
            switch (finish)
            {
                case Badlands.Client.Wire.Finish.Foil: return "foil";
                case Badlands.Client.Wire.Finish.Signature: return "signature";
                default: return "nonfoil";
            }
        }

        /// <summary>The other way. A word that is no finish is not "nonfoil": it is nothing, and a document holding nothing is a document this build will not read.</summary>
        public static Badlands.Client.Wire.Finish? FinishOf(string word)
        {
            switch (word)
            {
                case "nonfoil": return Badlands.Client.Wire.Finish.NonFoil;
                case "foil": return Badlands.Client.Wire.Finish.Foil;
                case "signature": return Badlands.Client.Wire.Finish.Signature;
                default: return null;
            }
        }

        /// <summary>
        /// The finest of one card the deck holds anywhere, across both decks: the album's
        /// inventory is of cards, not of printings, and a card the player ships at foil is a card
        /// they own at foil.
        /// </summary>
        public Badlands.Client.Wire.Finish Finest(string definitionId)
        {
            // The search starts at nonfoil, so a card the deck does not hold at all also reports
            // nonfoil.
            Badlands.Client.Wire.Finish finest = Badlands.Client.Wire.Finish.NonFoil;
            // Both decks are searched, so a foil copy in the nexus deck lifts the result even if
            // every main copy is nonfoil.
            foreach (DeckCopies cards in new[] { mainDeck, nexusDeck })
                foreach (DeckCopy copy in cards.Copies)
                    if (string.Equals(copy.Card, definitionId, StringComparison.Ordinal) && Finer(copy.Finish, finest))
                        finest = copy.Finish;
            return finest;
        }

        private static bool Finer(Badlands.Client.Wire.Finish one, Badlands.Client.Wire.Finish other)
        {
            return Rank(one) > Rank(other);
        }

        private static int Rank(Badlands.Client.Wire.Finish finish)
        {
            switch (finish)
            {
                // The rank order is signature over foil over nonfoil, and Finest depends on it.
                // Any finish not listed ranks 0 and can never replace the starting nonfoil.
                case Badlands.Client.Wire.Finish.Signature: return 2;
                case Badlands.Client.Wire.Finish.Foil: return 1;
                default: return 0;
            }
        }

        /// <summary>May be null: a deck the player has not dressed yet carries none, and throws none.</summary>
        public DeckPresentation Presentation { get; set; }

        /// <summary>
        /// Serialises the document. The presentation is omitted where it is null, so the record
        /// grows by need and not by accident.
        /// </summary>
        public string Write()
        {
            var document = new JsonObject
            {
                [IdKey] = JsonValue.Create(Id),
                [NameKey] = JsonValue.Create(Name ?? string.Empty),
                [MainDeckKey] = Array(mainDeck),
                [NexusDeckKey] = Array(nexusDeck),
            };

            // each finish list as its own sibling key beside its card list, in the same order; a
            // deck in which every printing is nonfoil carries no key at all.
            if (!mainDeck.AllNonFoil) document[MainFinishesKey] = Words(mainDeck);
            // The finish lists are positional against the card lists. Parse refuses a list of the
            // wrong length, so both lists must be built from the same DeckCopies.
            if (!nexusDeck.AllNonFoil) document[NexusFinishesKey] = Words(nexusDeck);

            if (Presentation != null)
            {
                var featured = new JsonArray();
                // Empty featured slots are written as JSON null so later slots keep their
                // positions. For example, featured "a", null, "c" is written as ["a",null,"c"].
                foreach (string slot in Presentation.Featured)
                    featured.Add(slot == null ? null : JsonValue.Create(slot));

                document[PresentationKey] = new JsonObject
                {
                    [SleeveKey] = Presentation.Sleeve == null ? null : JsonValue.Create(Presentation.Sleeve),
                    [PlaymatKey] = Presentation.Playmat == null ? null : JsonValue.Create(Presentation.Playmat),
                    [ArenaKey] = Presentation.Arena == null ? null : JsonValue.Create(Presentation.Arena),
                    [FeaturedKey] = featured,
                };
            }

            // The output is indented. Parse does not depend on whitespace, so this layout only
            // affects readability.
            return document.ToJsonString(Indented);
        }

        /// <summary>
        /// Reads a document written by <see cref="Write"/>. Null if the text is not a JSON
        /// object, carries no id, or holds a card or finish list this build cannot read.
        /// </summary>
        public static DeckDocument Parse(string json)
        {
            // Null text throws, but malformed text returns null. Callers must handle both
            // outcomes.
            if (json == null)
                throw new ArgumentNullException(nameof(json));

            JsonObject document;
            try
            {
                // Valid JSON that is not an object, such as an array or a number, is cast to null
                // and rejected in the next check.
                document = JsonNode.Parse(json) as JsonObject;
            }
            catch (System.Text.Json.JsonException)
            {
                return null;
            }

            // The id must be a non-empty JSON string. A number id is rejected rather than
            // converted.
            if (document == null || !(document[IdKey] is JsonValue idValue) || !idValue.TryGetValue(out string id) || string.IsNullOrEmpty(id))
                return null;

            // A missing name, or a name that is not a string, reads as an empty string rather than
            // failing the whole record.
            string name = document[NameKey] is JsonValue nameValue && nameValue.TryGetValue(out string recorded) ? recorded : string.Empty;
            var result = new DeckDocument(id, name);

            // each card list is read before the finish list beside it, since the finishes are
            // laid onto the cards already read.
            if (!Fill(document, MainDeckKey, result.mainDeck) || !Fill(document, NexusDeckKey, result.nexusDeck)
                || !Finishes(document, MainFinishesKey, result.mainDeck) || !Finishes(document, NexusFinishesKey, result.nexusDeck))
                return null;

            // a presentation that is missing or not a record reads as none
            result.Presentation = Dressing(document[PresentationKey] as JsonObject);

            return result;
        }

        /// <summary>A second deck of the same cards, finishes and presentation, under another name and identity.</summary>
        public DeckDocument CopyAs(string id, string name)
        {
            // The new id goes through the constructor, so an empty id throws here just as it does
            // in the constructor.
            var copy = new DeckDocument(id, name);
            foreach (DeckCopy card in mainDeck.Copies)
                copy.mainDeck.Add(card);
            foreach (DeckCopy card in nexusDeck.Copies)
                copy.nexusDeck.Add(card);
            // The presentation is copied rather than shared, so dressing the copy leaves the
            // source deck unchanged.
            copy.Presentation = Presentation?.Copy();
            return copy;
        }

        /// <summary>
        /// Dresses the deck in place, making the record first: a deck the player never touched
        /// has no presentation, and every edit is of one that does.
        /// </summary>
        public DeckPresentation Dress()
        {
            // This assigns a new presentation on first use, so simply calling Dress makes Write
            // start emitting the presentation key.
            return Presentation ?? (Presentation = new DeckPresentation());
        }

        /// <summary>Every printing the deck ships, each one once and in first-seen order.</summary>
        public IReadOnlyList<string> Printings()
        {
            // Ordinal comparison: printings that differ only in case are counted as distinct.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var printings = new List<string>();
            foreach (string card in mainDeck)
                if (seen.Add(card)) printings.Add(card);
            foreach (string card in nexusDeck)
                if (seen.Add(card)) printings.Add(card);
            return printings;
        }

        private static JsonArray Array(DeckCopies cards)
        {
            var array = new JsonArray();
            foreach (string card in cards)
                array.Add(JsonValue.Create(card));
            return array;
        }

        private static JsonArray Words(DeckCopies cards)
        {
            var array = new JsonArray();
            foreach (Badlands.Client.Wire.Finish finish in cards.Finishes)
                array.Add(JsonValue.Create(Word(finish)));
            return array;
        }

        /// <summary>
        /// The finish list beside its card list. A missing or empty list leaves the cards as they
        /// are; a key that is not a list, a word that is no finish, or a list that is not the
        /// deck's own length is refused - the list is positional, so a length it cannot line up
        /// is a deck it no longer holds.
        /// </summary>
        private static bool Finishes(JsonObject document, string key, DeckCopies cards)
        {
            JsonNode node = document[key];
            if (node == null) return true;
            if (!(node is JsonArray words)) return false;
            // An empty list is accepted even when the deck has cards, and leaves every finish as
            // it was read.
            if (words.Count == 0) return true;
            // For example, three cards with two finish words are refused. With no slot-to-card
            // mapping, the finishes cannot be placed.
            if (words.Count != cards.Count) return false;
            for (int slot = 0; slot < words.Count; slot++)
            {
                Badlands.Client.Wire.Finish? finish = words[slot] is JsonValue word && word.TryGetValue(out string name)
                    ? FinishOf(name)
                    : null;
                if (finish == null) return false;
                cards.Refinish(slot, finish.Value);
            }
            return true;
        }

        private static bool Fill(JsonObject document, string key, DeckCopies cards)
        {
            JsonNode node = document[key];
            if (node == null) return true;
            if (!(node is JsonArray array)) return false;
            foreach (JsonNode entry in array)
            {
                // Any entry that is not a string, JSON null included, rejects the whole list.
                if (!(entry is JsonValue value) || !value.TryGetValue(out string card))
                    return false;
                cards.Add(card);
            }
            return true;
        }

        private static DeckPresentation Dressing(JsonObject dressing)
        {
            if (dressing == null) return null;

            var presentation = new DeckPresentation
            {
                Sleeve = Word(dressing[SleeveKey]),
                Playmat = Word(dressing[PlaymatKey]),
                Arena = Word(dressing[ArenaKey]),
            };
            if (dressing[FeaturedKey] is JsonArray slots)
                for (int slot = 0; slot < 3 && slot < slots.Count; slot++)
                    presentation.Feature(slot, Word(slots[slot]));
            return presentation;
        }

        private static string Word(JsonNode node)
        {
            // An empty string reads as null, the same as a missing key, so a blank cosmetic never
            // survives a round trip.
            return node is JsonValue value && value.TryGetValue(out string word) && word.Length > 0
                ? word
                : null;
        }

        private static readonly System.Text.Json.JsonSerializerOptions Indented = new System.Text.Json.JsonSerializerOptions
        {
            WriteIndented = true,
        };
    }
}
