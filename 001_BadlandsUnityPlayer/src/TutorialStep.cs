using System;
using System.Collections.Generic;
using System.Text.Json;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// What one prompt of a lesson asks for, and the move it takes.
    /// </summary>
    /// <remarks>
    /// <para>
    /// A step states the prompt and the move taken there, held in the
    /// engine's wire form as well as decoded.
    /// </para>
    /// <para>
    /// There are two kinds: a prompt the player ACTS on is answered by a
    /// <see cref="DuelAction"/>; a question asked is answered by one or
    /// more of its options, chosen.
    /// </para>
    /// </remarks>
    public sealed class TutorialStep
    {
        /// <summary>
        /// Either action is set and answer is ignored, or action is null and answer is copied; the
        /// factories make sure exactly one of these holds, so exactly one of the wire forms is set.
        /// </summary>
        private TutorialStep(PlayerId seat, DuelAction action,
            IReadOnlyList<OfferedOption> answer, string label, bool taken,
            IReadOnlyList<TutorialCallout> say)
        {
            Label = label ?? throw new ArgumentNullException(nameof(label));
            Seat = seat;
            Taken = taken;
            // The callouts are copied, so a list the caller changes later does not reach into the
            // step; null leaves the step silent rather than null.
            Say = say != null ? new List<TutorialCallout>(say).AsReadOnly() : Silent;
            if (action != null)
            {
                Action = action;
                // The wire form is computed once, here, so Write emits exactly what was encoded
                // and never serializes again.
                ActionWire = TutorialWire.Encode(action);
            }
            else
            {
                // Copying the options lets Answer and AnswerWire stay in step even if the caller's
                // list changes; an entry that fails to encode throws here, before the step exists.
                var opts = new List<OfferedOption>(answer);
                var moves = new List<string>(opts.Count);
                foreach (var o in opts)
                {
                        moves.Add(TutorialWire.Encode(o));
                }

                Answer = opts.AsReadOnly();
                AnswerWire = moves.AsReadOnly();
            }
        }

        /// <summary>
        /// A step that answers a prompt the player acts on with the move
        /// sent there. <paramref name="label"/> names the prompt;
        /// <paramref name="taken"/> sets <see cref="Taken"/>.
        /// </summary>
        public static TutorialStep Acting(
            PlayerId seat,
            DuelAction action,
            string label,
            bool taken = false,
            IReadOnlyList<TutorialCallout> say = null)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return new TutorialStep(seat, action, null, label, taken, say);
        }

        /// <summary>
        /// A step that answers a question asked with one or more of its
        /// options, chosen.
        /// </summary>
        public static TutorialStep Answering(
            PlayerId seat,
            IReadOnlyList<OfferedOption> answer,
            string label,
            bool taken = false,
            IReadOnlyList<TutorialCallout> say = null)
        {
            if (answer == null)
            {
                throw new ArgumentNullException(nameof(answer));
            }

            // An empty answer would write `"answer": []`, which Read refuses, so the factory keeps
            // that rule as well.
            if (answer.Count == 0)
            {
                throw new ArgumentException("a step answers a question with at least one option", nameof(answer));
            }

            return new TutorialStep(seat, null, answer, label, taken, say);
        }

        /// <summary>
        /// The player whose seat the prompt is asked in.
        /// </summary>
        public PlayerId Seat { get; private set; }

        /// <summary>
        /// The move to send when the prompt is acted on; null otherwise.
        /// </summary>
        public DuelAction Action { get; private set; }

        /// <summary>
        /// <see cref="Action"/> in the engine's wire form, as
        /// <see cref="TutorialWire"/> writes it.
        /// </summary>
        public string ActionWire { get; private set; }

        /// <summary>
        /// The options chosen when the prompt is a question asked; null
        /// for a prompt that is acted on.
        /// </summary>
        public IReadOnlyList<OfferedOption> Answer { get; private set; }

        /// <summary>
        /// <see cref="Answer"/> in the engine's wire form, one entry per
        /// option.
        /// </summary>
        public IReadOnlyList<string> AnswerWire { get; private set; }

        /// <summary>
        /// What the prompt is, in a word.
        /// </summary>
        public string Label { get; private set; }

        /// <summary>
        /// Whether the step is marked as taken; written to the file only
        /// when true.
        /// </summary>
        public bool Taken { get; private set; }

        /// <summary>
        /// What the callouts at this prompt say; empty when the lesson
        /// says nothing here.
        /// </summary>
        public IReadOnlyList<TutorialCallout> Say { get; private set; }

        /// <summary>
        /// The same prompt, with other callouts.
        /// </summary>
        public TutorialStep Saying(IReadOnlyList<TutorialCallout> say) =>
            new TutorialStep(Seat, Action, Answer, Label, Taken, say);

        /// <summary>
        /// Shared by every step with no callouts; being empty and read-only, it holds nothing that
        /// sharing could disturb.
        /// </summary>
        private static readonly IReadOnlyList<TutorialCallout> Silent = new TutorialCallout[0];

        internal static TutorialStep Read(JsonElement element, string where)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException($"{where} is a step object: {element.GetRawText()}");
            }

            // Refuses any member outside these six, so a misspelt key fails the load instead of
            // being dropped without notice.
            Tutorial.Fields(element, where, "seat", "action", "answer", "label", "taken", "say");
            var seat = Tutorial.Seat(Tutorial.Required(element, "seat", where, JsonValueKind.String), where + ".seat");
            var label = Tutorial.Required(element, "label", where, JsonValueKind.String).GetString();
            // An absent `taken` means false, which matches Write leaving the member out when it is
            // false.
            var taken = false;
            if (element.TryGetProperty("taken", out var takenValue))
            {
                if (takenValue.ValueKind != JsonValueKind.True && takenValue.ValueKind != JsonValueKind.False)
                {
                    throw new FormatException($"{where}'s `taken` is true or false: {takenValue.GetRawText()}");
                }

                taken = takenValue.GetBoolean();
            }

            var say = new List<TutorialCallout>();
            if (Tutorial.Optional(element, "say", where, JsonValueKind.Array, out var sayValue))
            {
                foreach (var callout in sayValue.EnumerateArray())
                {
                    // The index comes from the list's count before the add, so the path reads
                    // say[0], say[1] and so on; the invariant culture keeps the digits the same
                    // whatever the device's locale.
                    say.Add(TutorialCallout.Read(callout, $"{where}.say[{say.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)}]"));
                }
            }

            var hasAction = element.TryGetProperty("action", out var actionValue);
            var hasAnswer = element.TryGetProperty("answer", out var answerValue);
            // Checked after the shared fields have been read, so a step missing `seat` or `label`
            // reports that first.
            if (hasAction == hasAnswer)
            {
                throw new FormatException($"{where} holds exactly one of `action` and `answer`, and it holds {(hasAction ? "both" : "neither")}");
            }

            if (hasAction)
            {
                var action = Move(actionValue, where + ".action", TutorialWire.DecodeAction);
                return Acting(seat, action, label, taken, say);
            }

            // The answer's shape is checked here so the file gets a FormatException with its path,
            // not the ArgumentException that Answering would throw.
            if (answerValue.ValueKind != JsonValueKind.Array || answerValue.GetArrayLength() == 0)
            {
                throw new FormatException($"{where}'s `answer` is a list of one or more options: {answerValue.GetRawText()}");
            }

            var options = new List<OfferedOption>();
            foreach (var option in answerValue.EnumerateArray())
            {
                options.Add(Move(option, where + ".answer[" + options.Count.ToString(System.Globalization.CultureInfo.InvariantCulture) + "]", TutorialWire.DecodeOption));
            }

            return Answering(seat, options, label, taken, say);
        }

        /// <summary>
        /// Errors from the serializer are turned into FormatException with the step's path, so a
        /// caller that loads lessons catches a single exception type for any bad file.
        /// </summary>
        private static T Move<T>(JsonElement element, string where, Func<string, T> decode)
        {
            try
            {
                // The raw text of the element is decoded again with the wire options, which lets
                // the file keep the engine's exact form inside otherwise ordinary JSON.
                return decode(element.GetRawText());
            }
            catch (JsonException e)
            {
                throw new FormatException($"{where} is not a move in the engine's wire form: {e.Message}", e);
            }
            catch (NotSupportedException e)
            {
                throw new FormatException($"{where} is not a move in the engine's wire form: {e.Message}", e);
            }
        }

        internal void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteString("seat", Seat.ToString());
            if (ActionWire != null)
            {
                writer.WritePropertyName("action");
                // Written raw from the stored wire form, so the output holds the same text that
                // was decoded or encoded, not a new serialization.
                writer.WriteRawValue(ActionWire);
            }
            else
            {
                writer.WriteStartArray("answer");
                foreach (var wire in AnswerWire)
                {
                    writer.WriteRawValue(wire);
                }

                writer.WriteEndArray();
            }

            writer.WriteString("label", Label);
            if (Taken)
            {
                writer.WriteBoolean("taken", true);
            }

            // An empty callout list is left out, and Read takes a missing `say` as empty, so
            // writing and then reading gives the same step.
            if (Say.Count > 0)
            {
                writer.WriteStartArray("say");
                foreach (var callout in Say)
                {
                    callout.Write(writer);
                }

                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// What a lesson says about the moment it is on, and optionally what
    /// it points at.
    /// </summary>
    public sealed class TutorialCallout
    {
        public TutorialCallout(TutorialText text, TutorialText touch, TutorialTarget target)
        {
            Text = text ?? throw new ArgumentNullException(nameof(text));
            Touch = touch;
            Target = target;
        }

        /// <summary>
        /// What the callout says.
        /// </summary>
        public TutorialText Text { get; private set; }

        /// <summary>
        /// A second, optional text for the callout; null when the lesson
        /// gives none.
        /// </summary>
        public TutorialText Touch { get; private set; }

        /// <summary>
        /// What the callout points at; null for a callout that points at
        /// nothing in particular.
        /// </summary>
        public TutorialTarget Target { get; private set; }

        internal static TutorialCallout Read(JsonElement element, string where)
        {
            if (element.ValueKind != JsonValueKind.Object)
            {
                throw new FormatException($"{where} is a callout object: {element.GetRawText()}");
            }

            // A callout must have `text`; `touch` and `target` may be absent, and each becomes
            // null when it is.
            Tutorial.Fields(element, where, "text", "touch", "target");
            JsonElement touch;
            JsonElement target;
            return new TutorialCallout(
                TutorialText.Read(Tutorial.Required(element, "text", where, JsonValueKind.Object), where + ".text"),
                Tutorial.Optional(element, "touch", where, JsonValueKind.Object, out touch)
                    ? TutorialText.Read(touch, where + ".touch")
                    : null,
                Tutorial.Optional(element, "target", where, JsonValueKind.Object, out target)
                    ? TutorialTarget.Read(target, where + ".target")
                    : null);
        }

        internal void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WritePropertyName("text");
            Text.Write(writer);
            if (Touch != null)
            {
                writer.WritePropertyName("touch");
                Touch.Write(writer);
            }

            if (Target != null)
            {
                writer.WritePropertyName("target");
                Target.Write(writer);
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// A line of a lesson said in each of the languages it is translated
    /// into, English among them.
    /// </summary>
    /// <remarks>
    /// A line with no version in a language falls back to its English,
    /// which is why English is the one always present.
    /// </remarks>
    public sealed class TutorialText
    {
        /// <summary>
        /// The language every line is said in, and the one a line falls
        /// back to when a translation is missing.
        /// </summary>
        public const string English = "en";

        private readonly List<KeyValuePair<string, string>> said;

        /// <summary>
        /// A line said at least in <see cref="English"/>; each key — a
        /// language's code — holds one version. Order is kept as given.
        /// </summary>
        public TutorialText(IEnumerable<KeyValuePair<string, string>> said)
        {
            if (said == null)
            {
                throw new ArgumentNullException(nameof(said));
            }

            // Copied first so a lazy enumerable is walked only once and the checks look at exactly
            // what gets stored.
            this.said = new List<KeyValuePair<string, string>>(said);
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var version in this.said)
            {
                // Empty codes, null lines and repeated codes are all refused, so In never has to
                // choose between two versions of one language.
                if (string.IsNullOrEmpty(version.Key) || version.Value == null || !seen.Add(version.Key))
                {
                    throw new ArgumentException("a text holds each language once, by its code", nameof(said));
                }
            }

            if (!seen.Contains(English))
            {
                throw new ArgumentException("a text says English, whatever else it says", nameof(said));
            }
        }

        /// <summary>
        /// A line said in English only.
        /// </summary>
        public static TutorialText InEnglish(string words) =>
            new TutorialText(new[] { new KeyValuePair<string, string>(English, words) });

        /// <summary>
        /// Every language's version, in the order given.
        /// </summary>
        public IReadOnlyList<KeyValuePair<string, string>> Said
        {
            get { return said.AsReadOnly(); }
        }

        /// <summary>
        /// The line in <paramref name="language"/>, or the line in English
        /// when it is not said in that language. Language codes are matched
        /// exactly.
        /// </summary>
        public string In(string language)
        {
            string fallback = null;
            foreach (var version in said)
            {
                // Codes are compared by exact ordinal match, so "EN" or "en-GB" does not match
                // "en" and falls back to English.
                if (version.Key == language)
                {
                    return version.Value;
                }

                if (version.Key == English)
                {
                    fallback = version.Value;
                }
            }

            // Never null in practice: the constructor guarantees an English version is present.
            return fallback;
        }

        internal static TutorialText Read(JsonElement element, string where)
        {
            var said = new List<KeyValuePair<string, string>>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var version in element.EnumerateObject())
            {
                if (version.Value.ValueKind != JsonValueKind.String)
                {
                    throw new FormatException($"{where}.{version.Name} is a string: {version.Value.GetRawText()}");
                }

                // JsonElement lets an object repeat a name; this check turns a duplicate into a
                // FormatException with its path rather than the constructor's ArgumentException.
                if (!seen.Add(version.Name))
                {
                    throw new FormatException($"{where} says `{version.Name}` twice");
                }

                said.Add(new KeyValuePair<string, string>(version.Name, version.Value.GetString()));
            }

            if (!seen.Contains(English))
            {
                throw new FormatException($"{where} has no `{English}`, and English is required");
            }

            return new TutorialText(said);
        }

        internal void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            foreach (var version in said)
            {
                writer.WriteString(version.Key, version.Value);
            }

            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// What a callout points at: a card, a zone on one side, or a named
    /// presentation element.
    /// </summary>
    public sealed class TutorialTarget
    {
        private TutorialTarget(CardInstanceId? card, TutorialSide side, ZoneKind? zone, string element)
        {
            Card = card;
            Side = side;
            Zone = zone;
            Element = element;
        }

        public static TutorialTarget OnCard(CardInstanceId card) =>
            new TutorialTarget(card, TutorialSide.Near, null, null);

        public static TutorialTarget OnZone(TutorialSide side, ZoneKind kind) =>
            new TutorialTarget(null, side, kind, null);

        /// <summary>
        /// A presentation element by its name.
        /// </summary>
        public static TutorialTarget OnElement(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentException("an element target names an element", nameof(name));
            }

            return new TutorialTarget(null, TutorialSide.Near, null, name);
        }

        /// <summary>
        /// The card the callout points at — null otherwise.
        /// </summary>
        public CardInstanceId? Card { get; private set; }

        /// <summary>
        /// The side the zone is on — only meaningful when
        /// <see cref="Zone"/> is set.
        /// </summary>
        public TutorialSide Side { get; private set; }

        /// <summary>
        /// The zone the callout points at — null otherwise.
        /// </summary>
        public ZoneKind? Zone { get; private set; }

        /// <summary>
        /// The element name the callout points at — null unless
        /// <see cref="OnElement"/> made it.
        /// </summary>
        public string Element { get; private set; }

        internal static TutorialTarget Read(JsonElement element, string where)
        {
            // Fields limits the names that may appear and the count below demands exactly one of
            // them, so {"card":1,"zone":{...}} and {} are both refused.
            Tutorial.Fields(element, where, "card", "zone", "element");
            var named = 0;
            foreach (var _ in element.EnumerateObject())
            {
                named++;
            }

            if (named != 1)
            {
                throw new FormatException($"{where} is exactly one of `card`, `zone` and `element`");
            }

            if (Tutorial.Optional(element, "card", where, JsonValueKind.Number, out var card))
            {
                // A fractional number or one outside Int32's range fails here, for example 3.5 or
                // 3000000000.
                if (!card.TryGetInt32(out var id))
                {
                    throw new FormatException($"{where}.card is a card instance id: {card.GetRawText()}");
                }

                return OnCard(new CardInstanceId(id));
            }

            if (Tutorial.Optional(element, "element", where, JsonValueKind.String, out var elementValue))
            {
                if (string.IsNullOrEmpty(elementValue.GetString()))
                {
                    throw new FormatException($"{where}.element names an element");
                }

                return OnElement(elementValue.GetString());
            }

            var zone = Tutorial.Required(element, "zone", where, JsonValueKind.Object);
            Tutorial.Fields(zone, where + ".zone", "side", "kind");
            var side = Tutorial.Required(zone, "side", where + ".zone", JsonValueKind.String).GetString();
            var kind = Tutorial.Required(zone, "kind", where + ".zone", JsonValueKind.String).GetString();
            if (side != "near" && side != "far")
            {
                throw new FormatException($"{where}.zone.side is \"near\" or \"far\", and this is \"{side}\"");
            }

            // Enum.IsDefined matches names exactly, so "hand" fails when the member is "Hand"; a
            // numeric string such as "0" is also refused, since IsDefined takes a string as a
            // name.
            if (!Enum.IsDefined(typeof(ZoneKind), kind))
            {
                throw new FormatException($"{where}.zone.kind is a zone kind — {string.Join(", ", Enum.GetNames(typeof(ZoneKind)))} — and this is \"{kind}\"");
            }

            return OnZone(side == "near" ? TutorialSide.Near : TutorialSide.Far, (ZoneKind)Enum.Parse(typeof(ZoneKind), kind));
        }

        internal void Write(Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            // The order card, zone, element follows the factories: exactly one of these is set,
            // and Side matters only for a zone.
            if (Card != null)
            {
                writer.WriteNumber("card", Card.Value.Value);
            }
            else if (Zone != null)
            {
                writer.WriteStartObject("zone");
                writer.WriteString("side", Side == TutorialSide.Near ? "near" : "far");
                writer.WriteString("kind", Zone.Value.ToString());
                writer.WriteEndObject();
            }
            else
            {
                writer.WriteString("element", Element);
            }

            writer.WriteEndObject();
        }
    }
}
