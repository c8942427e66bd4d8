/*
 * Loads, checks, copies and writes a tutorial definition: a seed, the seat the person plays, an
 * opponent, an ordered list of steps, an optional title and description, and exactly one opening,
 * either two decklists or an authored start board. Read parses a JSON document strictly, rejecting
 * unknown or repeated keys and wrongly typed values with a FormatException that names the path of
 * the fault, and checks an authored board down to each card. Every tutorial, from any path, is
 * built by the private constructor, with Named then attaching title and description. Write turns a
 * tutorial back into an indented document that Read accepts, and Opening writes the compact
 * envelope that starts a duel. Fields, Required, Optional and Seat are internal so that
 * TutorialOpponent reads its JSON with the same rules.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using Badlands.Client.Wire;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Immutable from outside: every variation returns a new instance. Either start is set and both
    /// decklists are null, or both decklists are set and start is null; the public constructor,
    /// Starting and OpeningForm each establish one of these, and WriteOpening relies on it.
    /// </summary>
    public sealed class Tutorial
    {
        /// <summary>
        /// The only format number Read accepts, and the one Write emits.
        /// </summary>
        public const int Format = 1;

        /// <summary>
        /// Nullable because an authored tutorial has no decklists. Stored elements are clones, so
        /// they outlive the JsonDocument they were read from.
        /// </summary>
        private readonly JsonElement? playerOne;
        private readonly JsonElement? playerTwo;
        private readonly JsonElement? start;

        /// <summary>
        /// Opens from decklists: Decklist checks that each one is an object and clones it, and
        /// start is left null. Seed and person are taken as given.
        /// </summary>
        public Tutorial(
            long seed,
            PlayerId person,
            JsonElement playerOne,
            JsonElement playerTwo,
            TutorialOpponent opponent,
            IReadOnlyList<TutorialStep> steps)
            : this(seed, person, Decklist(playerOne, "playerOne"), Decklist(playerTwo, "playerTwo"), null, opponent, steps)
        {
        }

        /// <summary>
        /// Every instance passes through here. Only opponent and steps are checked; the choice of
        /// opening is guaranteed by the callers.
        /// </summary>
        private Tutorial(
            long seed,
            PlayerId person,
            JsonElement? playerOne,
            JsonElement? playerTwo,
            JsonElement? start,
            TutorialOpponent opponent,
            IReadOnlyList<TutorialStep> steps)
        {
            if (opponent == null) throw new ArgumentNullException("opponent");
            if (steps == null) throw new ArgumentNullException("steps");
            Seed = seed;
            Person = person;
            this.playerOne = playerOne;
            this.playerTwo = playerTwo;
            this.start = start;
            Opponent = opponent;
            // The steps are copied into a new list, so later changes to the caller's list do not
            // reach this tutorial.
            Steps = new List<TutorialStep>(steps).AsReadOnly();
        }

        /// <summary>
        /// A tutorial on an authored board: the duel opens on `start`, so an authored tutorial
        /// holds no decklists.
        /// </summary>
        public static Tutorial Starting(long seed, PlayerId person, JsonElement start, TutorialOpponent opponent, IReadOnlyList<TutorialStep> steps)
        {
            // AuthoredStart checks the board's shape and throws FormatException rather than
            // ArgumentException, naming faults under the path "start".
            return new Tutorial(seed, person, null, null, AuthoredStart(start, "start"), opponent, steps);
        }

        public long Seed { get; private set; }
        public PlayerId Person { get; private set; }

        /// <summary>Whether this tutorial opens on an authored board rather than on decklists.</summary>
        public bool HasStart { get { return start.HasValue; } }

        /// <summary>
        /// Throws on a decklist tutorial, so callers test HasStart first.
        /// </summary>
        public JsonElement Start
        {
            get
            {
                if (!start.HasValue) throw new InvalidOperationException("this tutorial opens from its decklists and has no authored start");
                return start.Value;
            }
        }

        /// <summary>
        /// Both throw InvalidOperationException on an authored tutorial.
        /// </summary>
        public JsonElement PlayerOne { get { return Deck(playerOne); } }
        public JsonElement PlayerTwo { get { return Deck(playerTwo); } }
        public TutorialOpponent Opponent { get; private set; }
        public IReadOnlyList<TutorialStep> Steps { get; private set; }

        /// <summary>
        /// Null unless set through Named; Write leaves out whichever is null.
        /// </summary>
        public TutorialText Title { get; private set; }
        public TutorialText Description { get; private set; }

        /// <summary>A copy of this tutorial driven by `steps`, everything else unchanged.</summary>
        public Tutorial WithSteps(IReadOnlyList<TutorialStep> steps)
        {
            return With(Seed, Person, Opponent, steps);
        }

        /// <summary>A copy of this tutorial played from the `person` chair, everything else unchanged.</summary>
        public Tutorial Seated(PlayerId person)
        {
            return With(Seed, person, Opponent, Steps);
        }

        /// <summary>A copy of this tutorial opened on `seed`, everything else unchanged.</summary>
        public Tutorial Seeded(long seed)
        {
            return With(seed, Person, Opponent, Steps);
        }

        /// <summary>A copy of this tutorial against `opponent`, everything else unchanged.</summary>
        public Tutorial Against(TutorialOpponent opponent)
        {
            return With(Seed, Person, opponent, Steps);
        }

        /// <summary>
        /// Builds directly from the fields instead of going through With, because With itself calls
        /// Named. Passing null clears a title or description.
        /// </summary>
        public Tutorial Named(TutorialText title, TutorialText description)
        {
            return new Tutorial(Seed, Person, playerOne, playerTwo, start, Opponent, Steps) { Title = title, Description = description };
        }

        /// <summary>
        /// Named carries Title and Description over, because the constructor alone would drop them
        /// from every copy.
        /// </summary>
        private Tutorial With(long seed, PlayerId person, TutorialOpponent opponent, IReadOnlyList<TutorialStep> steps)
        {
            return new Tutorial(seed, person, playerOne, playerTwo, start, opponent, steps).Named(Title, Description);
        }

        /// <summary>
        /// The envelope that starts this tutorial's duel: the card set, the opening (the two
        /// decklists or the authored start), the seed, and `untimed`.
        /// </summary>
        public string Opening(string cardSet)
        {
            // A null or empty card set is rejected before anything is written.
            if (string.IsNullOrEmpty(cardSet)) throw new ArgumentException("a tutorial opens a duel over a named card set", "cardSet");
            // Compact output. It carries only the card set, the opening, the seed and an untimed
            // flag that is always true; format, person, opponent and steps are left out.
            return Written(false, delegate(Utf8JsonWriter writer) {
                writer.WriteStartObject();
                writer.WriteString("cardSet", cardSet);
                WriteOpening(writer);
                writer.WriteNumber("seed", Seed);
                writer.WriteBoolean("untimed", true);
                writer.WriteEndObject();
            });
        }

        /// <summary>
        /// Checks run in a fixed order: parse, root kind, allowed keys, format, seed, steps,
        /// opening, person, opponent, then title and description. Every content fault becomes a
        /// FormatException, and the document is disposed on return, which is safe because the kept
        /// elements are clones.
        /// </summary>
        public static Tutorial Read(string json)
        {
            if (json == null) throw new ArgumentNullException("json");
            JsonDocument document;
            try { document = JsonDocument.Parse(json); }
            catch (JsonException problem) { throw new FormatException("a tutorial file is one JSON document, and this is not: " + problem.Message, problem); }
            using (document)
            {
                JsonElement root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object) throw new FormatException("a tutorial file is one JSON object, and this is " + root.ValueKind);
                Fields(root, "the document", "format", "title", "description", "seed", "person", "playerOne", "playerTwo", "start", "opponent", "steps");
                int format;
                // The format must be a JSON number that fits in an Int32 and equals Format; 2 and
                // 1.5 both fail, and the message quotes the raw text.
                if (!Required(root, "format", "the document", JsonValueKind.Number).TryGetInt32(out format) || format != Format)
                {
                    throw new FormatException("this reader reads tutorial format " + Format.ToString(CultureInfo.InvariantCulture) + ", and the file says `format` " + root.GetProperty("format").GetRawText());
                }
                long seed;
                // The seed must fit in an Int64, so a fraction or a value past its range is
                // rejected.
                if (!Required(root, "seed", "the document", JsonValueKind.Number).TryGetInt64(out seed)) throw new FormatException("`seed` is a whole number: " + root.GetProperty("seed").GetRawText());
                List<TutorialStep> steps = new List<TutorialStep>();
                foreach (JsonElement step in Required(root, "steps", "the document", JsonValueKind.Array).EnumerateArray())
                {
                    // The index comes from steps.Count before the add, so the first step reports
                    // its faults as "steps[0]".
                    steps.Add(TutorialStep.Read(step, "steps[" + steps.Count.ToString(CultureInfo.InvariantCulture) + "]"));
                }
                JsonElement? one; JsonElement? two; JsonElement? start;
                // Runs before person and opponent are read, so a fault in the opening is reported
                // ahead of theirs.
                OpeningForm(root, out one, out two, out start);
                JsonElement title; JsonElement description;
                // Arguments are evaluated left to right: person is checked before opponent, and
                // title and description only after the tutorial is built.
                return new Tutorial(
                    seed,
                    Seat(Required(root, "person", "the document", JsonValueKind.String), "person"),
                    one,
                    two,
                    start,
                    TutorialOpponent.Read(Required(root, "opponent", "the document", JsonValueKind.Object), "opponent"),
                    steps).Named(
                    Optional(root, "title", "the document", JsonValueKind.Object, out title) ? TutorialText.Read(title, "title") : null,
                    Optional(root, "description", "the document", JsonValueKind.Object, out description) ? TutorialText.Read(description, "description") : null);
            }
        }

        /// <summary>
        /// Keys are written as format, title, description, seed, person, opening, opponent, steps;
        /// Read accepts any order. Person is written through PlayerId.ToString, the same text Seat
        /// matches when reading, so Read gives back the same seat.
        /// </summary>
        public string Write()
        {
            return Written(true, delegate(Utf8JsonWriter writer) {
                writer.WriteStartObject();
                writer.WriteNumber("format", Format);
                if (Title != null) { writer.WritePropertyName("title"); Title.Write(writer); }
                if (Description != null) { writer.WritePropertyName("description"); Description.Write(writer); }
                writer.WriteNumber("seed", Seed);
                writer.WriteString("person", Person.ToString());
                WriteOpening(writer);
                writer.WritePropertyName("opponent"); Opponent.Write(writer);
                writer.WriteStartArray("steps");
                foreach (TutorialStep step in Steps) step.Write(writer);
                writer.WriteEndArray();
                writer.WriteEndObject();
            }) + "\n";
        }

        /// <summary>
        /// The relaxed encoder leaves non-ASCII and HTML-sensitive characters unescaped. The writer
        /// buffers, so without Flush the stream could be empty or cut short. Indented output can
        /// use the platform's newline, so "\r\n" becomes "\n" to give the same text everywhere.
        /// </summary>
        private static string Written(bool indented, Action<Utf8JsonWriter> write)
        {
            var options = new JsonWriterOptions { Indented = indented, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var stream = new MemoryStream())
            {
                var writer = new Utf8JsonWriter(stream, options);
                write(writer);
                writer.Flush();
                return Encoding.UTF8.GetString(stream.ToArray()).Replace("\r\n", "\n");
            }
        }

        /// <summary>
        /// Only the kind is checked; a decklist's contents are not looked at here. The clone lets
        /// the caller dispose its document.
        /// </summary>
        private static JsonElement Decklist(JsonElement deck, string named)
        {
            if (deck.ValueKind != JsonValueKind.Object) throw new ArgumentException("`" + named + "` is a decklist object", named);
            return deck.Clone();
        }

        private static JsonElement Deck(JsonElement? deck)
        {
            if (!deck.HasValue) throw new InvalidOperationException("this tutorial opens on an authored board and has no decklists");
            return deck.Value;
        }

        /// <summary>
        /// When start is absent, both decklists are assumed present, which the class's opening rule
        /// guarantees.
        /// </summary>
        private void WriteOpening(Utf8JsonWriter writer)
        {
            if (start.HasValue)
            {
                writer.WritePropertyName("start");
                start.Value.WriteTo(writer);
                return;
            }
            writer.WritePropertyName("playerOne"); playerOne.Value.WriteTo(writer);
            writer.WritePropertyName("playerTwo"); playerTwo.Value.WriteTo(writer);
        }

        /// <summary>Which of the two openings a document carries — found whole, before any of it is read.</summary>
        private static void OpeningForm(JsonElement root, out JsonElement? one, out JsonElement? two, out JsonElement? start)
        {
            JsonElement ignored;
            // Presence is tested before any kind check, so a file that gives both forms is told
            // that, rather than reporting a wrongly typed value.
            bool hasOne = root.TryGetProperty("playerOne", out ignored), hasTwo = root.TryGetProperty("playerTwo", out ignored), hasStart = root.TryGetProperty("start", out ignored);
            one = null; two = null; start = null;
            // start alongside even one decklist is refused.
            if (hasStart && (hasOne || hasTwo)) throw new FormatException("the document holds both `start` and decklists (`playerOne`, `playerTwo`); a tutorial opens its duel one way or the other, so remove one");
            if (hasStart) { start = AuthoredStart(Required(root, "start", "the document", JsonValueKind.Object), "start"); return; }
            // One decklist alone is refused, and the message says which one the file has.
            if (!hasOne || !hasTwo)
            {
                throw new FormatException("the document holds neither `start` nor both decklists, `playerOne` and `playerTwo` (it has " + (hasOne ? "only `playerOne`" : hasTwo ? "only `playerTwo`" : "none of them") + "); a tutorial opens its duel from one or the other");
            }
            one = Required(root, "playerOne", "the document", JsonValueKind.Object).Clone();
            two = Required(root, "playerTwo", "the document", JsonValueKind.Object).Clone();
        }

        /// <summary>An authored start's shape, checked where it enters so a bad file names its own place rather than a page away.</summary>
        private static JsonElement AuthoredStart(JsonElement start, string where)
        {
            // When called from Read, Required has already checked the kind; this check matters for
            // values passed to Starting.
            if (start.ValueKind != JsonValueKind.Object) throw new FormatException(where + " is an object: " + start.GetRawText());
            Fields(start, where, "turn", "phase", "activePlayer", "arena", "playerOne", "playerTwo");
            // turn must be an Int32. phase may be any string, and activePlayer must be "One" or
            // "Two".
            Whole(start, "turn", where);
            Required(start, "phase", where, JsonValueKind.String);
            Seat(Required(start, "activePlayer", where, JsonValueKind.String), where + ".activePlayer");
            // arena may be absent or null; anything else must pass Card.
            CardOrNothing(start, "arena", where);
            AuthoredSide(Required(start, "playerOne", where, JsonValueKind.Object), where + ".playerOne");
            AuthoredSide(Required(start, "playerTwo", where, JsonValueKind.Object), where + ".playerTwo");
            return start.Clone();
        }

        private static void AuthoredSide(JsonElement side, string where)
        {
            // Of these keys only life is required; every other one may be absent, but when present
            // it must have its own shape.
            Fields(side, where, "life", "maxHp", "hand", "army", "legend", "reserve", "traps", "mainDeck", "nexusDeck", "discard", "exile", "deckOutDamage", "wishesUsedThisTurn", "effectUsagesThisTurn", "paymentSubstitutions", "restrictionFacts", "statuses");
            Whole(side, "life", where);
            MaybeWhole(side, "maxHp", where);
            // army and traps are slot lists that allow null entries; the other card lists do not.
            Cards(side, "hand", where, false);
            Cards(side, "army", where, true);
            CardOrNothing(side, "legend", where);
            Cards(side, "reserve", where, false);
            Cards(side, "traps", where, true);
            Cards(side, "mainDeck", where, false);
            Cards(side, "nexusDeck", where, false);
            Cards(side, "discard", where, false);
            Cards(side, "exile", where, false);
            MaybeWhole(side, "deckOutDamage", where);
            MaybeWhole(side, "wishesUsedThisTurn", where);
            // Each effect use needs cardName as a string and effectId as an Int32.
            Each(side, "effectUsagesThisTurn", where, delegate(JsonElement usage, string at) {
                Entry(usage, at, "an effect use, `cardName` and `effectId`");
                Fields(usage, at, "cardName", "effectId");
                Text(usage, "cardName", at, true);
                Whole(usage, "effectId", at);
            });
            // Both numbers are required and both flags optional.
            Each(side, "paymentSubstitutions", where, delegate(JsonElement grant, string at) {
                Entry(grant, at, "a payment substitution, `hpPerIncrement` and `maxIncrements`");
                Fields(grant, at, "hpPerIncrement", "maxIncrements", "spent", "henceforth");
                Whole(grant, "hpPerIncrement", at); Whole(grant, "maxIncrements", at);
                Flag(grant, "spent", at); Flag(grant, "henceforth", at);
            });
            // A restriction fact is checked only as a name, whatever its spelling.
            Each(side, "restrictionFacts", where, delegate(JsonElement fact, string at) {
                if (fact.ValueKind != JsonValueKind.String) throw new FormatException(at + " is a string: " + fact.GetRawText());
            });
            Statuses(side, where);
        }

        /// <summary>
        /// Required and Int32-sized: 3 passes, while 3.5 and 3000000000 both fail.
        /// </summary>
        private static void Whole(JsonElement element, string key, string where)
        {
            int ignored;
            if (!Required(element, key, where, JsonValueKind.Number).TryGetInt32(out ignored)) throw new FormatException(where + "." + key + " is a whole number: " + element.GetProperty(key).GetRawText());
        }

        /// <summary>
        /// An absent key passes, but an explicit null fails, since null is not a Number.
        /// </summary>
        private static void MaybeWhole(JsonElement element, string key, string where)
        {
            JsonElement value;
            if (element.TryGetProperty(key, out value))
            {
                int ignored;
                if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt32(out ignored)) throw new FormatException(where + "." + key + " is a whole number: " + value.GetRawText());
            }
        }

        /// <summary>
        /// An absent key passes, but null or any non-boolean value fails.
        /// </summary>
        private static void Flag(JsonElement element, string key, string where)
        {
            JsonElement value;
            if (element.TryGetProperty(key, out value) && value.ValueKind != JsonValueKind.True && value.ValueKind != JsonValueKind.False)
            {
                throw new FormatException(where + "." + key + " is true or false: " + value.GetRawText());
            }
        }

        /// <summary>
        /// Only the kind is checked, so an empty string passes.
        /// </summary>
        private static void Text(JsonElement element, string key, string where, bool required)
        {
            JsonElement value;
            if (!element.TryGetProperty(key, out value)) { if (required) throw new FormatException(where + " has no `" + key + "`"); return; }
            if (value.ValueKind != JsonValueKind.String) throw new FormatException(where + "." + key + " is a string: " + value.GetRawText());
        }

        private static void Entry(JsonElement entry, string where, string what)
        {
            if (entry.ValueKind != JsonValueKind.Object) throw new FormatException(where + " is " + what + ": " + entry.GetRawText());
        }

        /// <summary>
        /// An absent key passes and a non-array fails. Each entry is given its full path, such as
        /// "start.playerOne.statuses[2]", for its messages.
        /// </summary>
        private static void Each(JsonElement element, string key, string where, Action<JsonElement, string> check)
        {
            JsonElement value;
            if (!element.TryGetProperty(key, out value)) return;
            if (value.ValueKind != JsonValueKind.Array) throw new FormatException(where + "." + key + " is a list: " + value.GetRawText());
            int at = 0;
            foreach (JsonElement entry in value.EnumerateArray())
            {
                check(entry, where + "." + key + "[" + at.ToString(CultureInfo.InvariantCulture) + "]");
                at++;
            }
        }

        /// <summary>
        /// name and value are required, while permanent and source are optional.
        /// </summary>
        private static void Statuses(JsonElement element, string where)
        {
            Each(element, "statuses", where, delegate(JsonElement status, string at) {
                Entry(status, at, "a status, its `name` and its `value`");
                Fields(status, at, "name", "value", "permanent", "source");
                Text(status, "name", at, true);
                Whole(status, "value", at);
                Flag(status, "permanent", at);
                Text(status, "source", at, false);
            });
        }

        /// <summary>
        /// A missing key and an explicit null both mean none.
        /// </summary>
        private static void CardOrNothing(JsonElement element, string key, string where)
        {
            JsonElement value;
            if (!element.TryGetProperty(key, out value) || value.ValueKind == JsonValueKind.Null) return;
            Card(value, where + "." + key, ", or null for none");
        }

        /// <summary>
        /// The index advances past skipped null slots too, so in army [null, 5] the fault is
        /// reported at "army[1]".
        /// </summary>
        private static void Cards(JsonElement element, string key, string where, bool slots)
        {
            JsonElement value;
            if (!Optional(element, key, where, JsonValueKind.Array, out value)) return;
            int at = 0;
            foreach (JsonElement card in value.EnumerateArray())
            {
                if (!slots || card.ValueKind != JsonValueKind.Null) Card(card, where + "." + key + "[" + at.ToString(CultureInfo.InvariantCulture) + "]", slots ? ", or null for an empty slot" : "");
                at++;
            }
        }

        /// <summary>
        /// A string is taken as a card id without further checking. An object must name its card,
        /// and its equipment is a plain card list with no null slots.
        /// </summary>
        private static void Card(JsonElement card, string where, string otherwise)
        {
            if (card.ValueKind == JsonValueKind.String) return;
            if (card.ValueKind != JsonValueKind.Object) throw new FormatException(where + " is a card id" + otherwise + ": " + card.GetRawText() + " — a card entry is a definition id, or an object whose `card` is one");
            Fields(card, where, "card", "finish", "damage", "equipment", "statuses", "arrivedThisTurn", "attacksThisTurn", "spent", "faceDown", "setThisTurn", "revealed");
            Text(card, "card", where, true);
            Text(card, "finish", where, false);
            MaybeWhole(card, "damage", where);
            Cards(card, "equipment", where, false);
            Statuses(card, where);
            Flag(card, "arrivedThisTurn", where);
            MaybeWhole(card, "attacksThisTurn", where);
            Flag(card, "spent", where);
            Flag(card, "faceDown", where);
            Flag(card, "setThisTurn", where);
            Flag(card, "revealed", where);
        }

        /// <summary>
        /// A named mistake is better than a silently ignored one — it is how a misspelled `after`
        /// or a mistyped `seat` would otherwise read: the field would simply never be there.
        /// </summary>
        internal static void Fields(JsonElement element, string where, params string[] allowed)
        {
            // Keys are compared ordinally and case-sensitively, so "Seed" is rejected where "seed"
            // is allowed.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (JsonProperty property in element.EnumerateObject())
            {
                if (Array.IndexOf(allowed, property.Name) < 0)
                {
                    throw new FormatException(where + " has a key the contract does not name: `" + property.Name + "`. It may hold " + string.Join(", ", allowed));
                }
                // JSON as this reads it is a plain object, so a key held twice would silently keep
                // only one of its two readings — and say so nowhere.
                if (!seen.Add(property.Name)) throw new FormatException(where + " says `" + property.Name + "` twice");
            }
        }

        /// <summary>
        /// Returns the value only when it is present and of exactly the given kind; a missing key
        /// and a wrong kind give different messages.
        /// </summary>
        internal static JsonElement Required(JsonElement element, string key, string where, JsonValueKind kind)
        {
            JsonElement value;
            if (!element.TryGetProperty(key, out value)) throw new FormatException(where + " has no `" + key + "`");
            if (value.ValueKind != kind) throw new FormatException(where + "'s `" + key + "` is " + Article(kind) + ": " + value.GetRawText());
            return value;
        }

        /// <summary>
        /// Returns false when the key is absent, but a present value of the wrong kind throws
        /// instead of returning false.
        /// </summary>
        internal static bool Optional(JsonElement element, string key, string where, JsonValueKind kind, out JsonElement value)
        {
            if (!element.TryGetProperty(key, out value)) return false;
            if (value.ValueKind != kind) throw new FormatException(where + "'s `" + key + "` is " + Article(kind) + ": " + value.GetRawText());
            return true;
        }

        /// <summary>
        /// Expects a string element, as its callers supply through Required, and matches it
        /// case-sensitively against the two enum names; "one" is rejected.
        /// </summary>
        internal static PlayerId Seat(JsonElement named, string where)
        {
            string id = named.GetString();
            if (id == PlayerId.One.ToString()) return PlayerId.One;
            if (id == PlayerId.Two.ToString()) return PlayerId.Two;
            throw new FormatException(where + " is \"One\" or \"Two\", and this is " + named.GetRawText());
        }

        /// <summary>
        /// Kinds other than the four listed fall through to the boolean wording.
        /// </summary>
        private static string Article(JsonValueKind kind)
        {
            switch (kind)
            {
                case JsonValueKind.Object: return "an object";
                case JsonValueKind.Array: return "a list";
                case JsonValueKind.String: return "a string";
                case JsonValueKind.Number: return "a number";
                default: return "true or false";
            }
        }
    }

    /// <summary>
    /// The name is required and the avatar optional; a null avatar means none, and Write leaves it
    /// out, so Read yields null again.
    /// </summary>
    public sealed class TutorialOpponent
    {
        public TutorialOpponent(TutorialText name, string avatar)
        {
            if (name == null) throw new ArgumentNullException("name");
            Name = name;
            Avatar = avatar;
        }

        public TutorialText Name { get; private set; }
        public string Avatar { get; private set; }

        /// <summary>
        /// Unknown keys are rejected. The name must be an object, read by TutorialText.Read under
        /// the path "opponent.name" when called from Tutorial.Read.
        /// </summary>
        internal static TutorialOpponent Read(JsonElement element, string where)
        {
            Tutorial.Fields(element, where, "name", "avatar");
            JsonElement avatar;
            return new TutorialOpponent(
                TutorialText.Read(Tutorial.Required(element, "name", where, JsonValueKind.Object), where + ".name"),
                Tutorial.Optional(element, "avatar", where, JsonValueKind.String, out avatar) ? avatar.GetString() : null);
        }

        internal void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("name"); Name.Write(writer);
            if (Avatar != null) writer.WriteString("avatar", Avatar);
            writer.WriteEndObject();
        }
    }
}
