using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Badlands.Client.Wire;

namespace Badlands.Unity.Menus
{
    /// <summary>How reading a deck code ended.</summary>
    public enum DeckCodeOutcome { Read, Empty, NotACode, Damaged, UnknownCards, AccountFull }

    /// <summary>What decoding a deck code came to, beside the deck: there is more than one sentence
    /// to say about a paste that didn't land, and a retry wants the code back.</summary>
    public sealed class DeckCodeReading
    {
        internal DeckCodeReading(DeckCodeOutcome outcome, DeckDocument? deck, int unknown)
        {
            Outcome = outcome;
            Deck = deck;
            Unknown = unknown;
        }

        public DeckCodeOutcome Outcome { get; }

        /// <summary>The deck the code held. A new deck of its own, which only exists once the
        /// player saves it.</summary>
        public DeckDocument? Deck { get; }

        public bool Succeeded => Outcome == DeckCodeOutcome.Read;

        /// <summary>How many distinct cards the code named that this client doesn't know.</summary>
        public int Unknown { get; }

        public string Message => DeckCode.Say(Outcome, Unknown);
    }

    /// <summary>
    /// Turns a deck - its name and its lanes of copies - into a short line of text, and back.
    /// </summary>
    /// <remarks>
    /// <para>The code is the deck and nothing else of the player's: their name and what they own
    /// stay theirs. It carries the deck's name and its lanes' copies, and nothing about how the
    /// deck is shown - its sleeve, its playmat, its arena - nor any copy's finish.</para>
    /// <para>Deflated, because decks are flat and repetitive, and base62'd so the code survives
    /// being pasted anywhere.</para>
    /// </remarks>
    public static class DeckCode
    {
        public const string Prefix = "badlands://";
        public const byte Version = 1;
        public const int MostCharacters = 8192;

        /// <summary>The most a code's body may inflate to. Checked as the inflater reads: a
        /// recognised code is still text somebody made up, and inflating one without a ceiling
        /// would trust whatever it claims.</summary>
        public const int MostBodyBytes = 65536;

        /// <summary>The most copies a whole code may claim, across all its lines.</summary>
        public const int MostCopies = 65536;

        public const string NameKey = "name";
        public const string MainKey = "main";
        public const string LegendsKey = "legends";
        public const string WishesKey = "wishes";

        /// <summary>The digits of the deck code, in order. It is written here, because it is the protocol.</summary>
        public const string Digits = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>Refusals, as the player reads them.</summary>
        public const string EmptyMessage = "The clipboard is empty. Copy a deck code, then press IMPORT.";
        public const string NotACodeMessage = "The clipboard doesn't hold a Badlands deck code.";
        public const string DamagedMessage = "That deck code is damaged or incomplete. Copy the whole code and try again.";
        public const string OneUnknownMessage = "That deck uses {0} card this version of Badlands doesn't have.";
        public const string ManyUnknownMessage = "That deck uses {0} cards this version of Badlands doesn't have.";

        /// <summary>{0} is the most decks an account can hold.</summary>
        public const string FullMessage = "You already have {0} decks, the most an account can hold. Delete one to make room.";

        /// <summary>The deck, as the text a player can paste to a friend.</summary>
        public static string Encode(DeckDocument deck, DeckGuidance guidance)
        {
            // Encoding a missing deck or guidance is a caller's mistake, so it throws rather than
            // returning a refusal the way Decode does.
            if (deck is null)
            {
                throw new ArgumentNullException(nameof(deck));
            }
            if (guidance is null)
            {
                throw new ArgumentNullException(nameof(guidance));
            }

            // Lanes are taken through the guidance rather than read off the deck, which is where
            // legends and wishes come apart again after decoding puts both in the nexus deck.
            DeckLanes lanes = guidance.Lanes(deck);
            var body = new JsonObject
            {
                [NameKey] = JsonValue.Create(deck.Name ?? string.Empty),
                [MainKey] = Counts(lanes.Main),
                [LegendsKey] = Counts(lanes.Legends),
                [WishesKey] = Counts(lanes.Wishes),
            };
            // Strict refuses to emit a byte order mark, so the body starts straight at the JSON
            // and the bytes for an unchanged deck stay the same.
            byte[] raw = Strict.GetBytes(body.ToJsonString());

            using var out_ = new MemoryStream();
            // The version byte is written before the deflate stream and stays uncompressed, so
            // Decode can check it without inflating anything.
            out_.WriteByte(Version);
            // leaveOpen keeps out_ usable after the deflater is disposed; disposing is what
            // flushes the last block, so ToArray must come after this using ends.
            using (var deflate = new DeflateStream(out_, CompressionLevel.Optimal, leaveOpen: true))
            {
                deflate.Write(raw, 0, raw.Length);
            }
            return Prefix + ToDigits(out_.ToArray());
        }

        /// <summary>The deck a code names. Never throws on the text: pasted text is whatever the
        /// clipboard last held, and a refusal is a sentence rather than a stack trace.</summary>
        public static DeckCodeReading Decode(string text, DeckGuidance guidance)
        {
            if (guidance is null)
            {
                throw new ArgumentNullException(nameof(guidance));
            }

            string code = WithoutSpaces(text);
            if (code.Length == 0)
            {
                return Failed(DeckCodeOutcome.Empty);
            }
            // The prefix is matched ignoring case, but the digits after it are not, because base62
            // tells upper case from lower case.
            if (!code.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                return Failed(DeckCodeOutcome.NotACode);
            }
            // This is checked before FromDigits because that conversion is quadratic in the
            // length; 8192 characters bound its work.
            if (code.Length > MostCharacters)
            {
                return Failed(DeckCodeOutcome.Damaged);
            }

            byte[]? framed = FromDigits(code.Substring(Prefix.Length));
            // Two bytes is the least a frame can be: the version byte and at least one byte of
            // deflate data. An unknown version is reported as damage rather than as a foreign
            // code.
            if (framed is null || framed.Length < 2 || framed[0] != Version)
            {
                return Failed(DeckCodeOutcome.Damaged);
            }
            byte[]? json = Inflate(framed);
            DeckDocument? deck = json is null ? null : Body(json);
            if (deck is null)
            {
                return Failed(DeckCodeOutcome.Damaged);
            }

            // The catalogue is this client's own: a card it cannot name cannot be built, and
            // importing it would make a deck that could never be played as it was sent. Distinct
            // cards are counted for the sentence.
            var unknown = new HashSet<string>(StringComparer.Ordinal);
            // Legends and wishes were both decoded into NexusDeck, so two lanes cover all three
            // sections.
            foreach (DeckCopies lane in new[] { deck.MainDeck, deck.NexusDeck })
            {
                foreach (string card in lane)
                {
                    if (guidance.Printing(card) is null)
                    {
                        unknown.Add(card);
                    }
                }
            }
            if (unknown.Count > 0)
            {
                // A code with any unknown card is refused as a whole. No partial deck comes back,
                // only how many distinct cards are missing.
                return new DeckCodeReading(DeckCodeOutcome.UnknownCards, null, unknown.Count);
            }

            // A code may hold an empty name, since Encode writes string.Empty for a null one. The
            // deck is then given the default name, localised.
            if (deck.Name.Length == 0)
            {
                deck.Name = MenuWords.Say("NEW DECK");
            }
            return new DeckCodeReading(DeckCodeOutcome.Read, deck, 0);
        }

        /// <summary>What is said, given what was read. Here rather than at the screen, so every
        /// screen says the same thing about the same code.</summary>
        public static string Say(DeckCodeOutcome outcome, int unknown)
        {
            return outcome switch
            {
                DeckCodeOutcome.Empty => MenuWords.Say(EmptyMessage),
                DeckCodeOutcome.NotACode => MenuWords.Say(NotACodeMessage),
                DeckCodeOutcome.Damaged => MenuWords.Say(DamagedMessage),
                DeckCodeOutcome.UnknownCards => MenuWords.Counted(unknown, OneUnknownMessage, ManyUnknownMessage),
                DeckCodeOutcome.AccountFull => MenuWords.Format(FullMessage, MenuWords.Number(100L)),
                _ => string.Empty,
            };
        }

        private static DeckCodeReading Failed(DeckCodeOutcome outcome) => new DeckCodeReading(outcome, null, 0);

        /// <summary>A lane as [[card, copies], ...]: one line per card, in the order each first
        /// appears, so a code's own bytes are the same every time for an unchanged deck.</summary>
        private static JsonArray Counts(IReadOnlyList<DeckCopy> copies)
        {
            var order = new List<string>();
            var tally = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (DeckCopy copy in copies)
            {
                // Counting ignores finish: two copies of one card in different finishes become one
                // line, so finishes never reach the code.
                if (tally.TryGetValue(copy.Card, out int so_far))
                {
                    tally[copy.Card] = so_far + 1;
                }
                else
                {
                    tally[copy.Card] = 1;
                    order.Add(copy.Card);
                }
            }

            var lane = new JsonArray();
            foreach (string card in order)
            {
                lane.Add(new JsonArray(JsonValue.Create(card), JsonValue.Create(tally[card])));
            }
            return lane;
        }

        private static string WithoutSpaces(string? text)
        {
            if (string.IsNullOrEmpty(text))
            {
                return string.Empty;
            }
            var kept = new StringBuilder(text.Length);
            foreach (char each in text!)
            {
                // Only ASCII whitespace is removed, so a code broken across lines by a chat client
                // still reads. Other characters are kept and then fail in ValueOf.
                if (each != ' ' && each != '\t' && each != '\n' && each != '\r' && each != '\f' && each != '\v')
                {
                    kept.Append(each);
                }
            }
            return kept.ToString();
        }

        private static string ToDigits(byte[] bytes)
        {
            // The division below overwrites its input, so it works on a clone to leave the
            // caller's array as it was.
            byte[] value = (byte[])bytes.Clone();
            var out_ = new StringBuilder(bytes.Length * 4 / 3 + 1);
            int start = 0;
            // Leading zero bytes produce no digits and do not survive the round trip. The version
            // byte 1 comes first, so a frame never starts with zero.
            while (start < value.Length && value[start] == 0)
            {
                start++;
            }
            while (start < value.Length)
            {
                int carried = 0;
                for (int at = start; at < value.Length; at++)
                {
                    // One long-division pass by 62, from the most significant byte. carried stays
                    // below 62, so total stays below 62*256 and fits an int.
                    int total = (carried << 8) | value[at];
                    value[at] = (byte)(total / 62);
                    carried = total % 62;
                }
                out_.Append(Digits[carried]);
                while (start < value.Length && value[start] == 0)
                {
                    start++;
                }
            }
            // Digits come out least significant first, so they are reversed into reading order.
            char[] reversed = out_.ToString().ToCharArray();
            Array.Reverse(reversed);
            return new string(reversed);
        }

        private static byte[]? FromDigits(string digits)
        {
            if (digits.Length == 0)
            {
                return null;
            }
            var bytes = new List<byte>(digits.Length);
            foreach (char digit in digits)
            {
                int carried = ValueOf(digit);
                if (carried < 0)
                {
                    return null;
                }
                // Multiplies the little-endian byte list by 62 and adds the new digit. The carry
                // grows the list only when the value overflows it.
                for (int at = 0; at < bytes.Count; at++)
                {
                    int total = (bytes[at] * 62) + carried;
                    bytes[at] = (byte)(total & 0xFF);
                    carried = total >> 8;
                }
                while (carried > 0)
                {
                    bytes.Add((byte)(carried & 0xFF));
                    carried >>= 8;
                }
            }
            // The list is built least significant first; it is reversed to match the big-endian
            // bytes ToDigits read.
            bytes.Reverse();
            return bytes.ToArray();
        }

        private static int ValueOf(char digit)
        {
            if (digit >= '0' && digit <= '9')
            {
                return digit - '0';
            }
            if (digit >= 'A' && digit <= 'Z')
            {
                return digit - 'A' + 10;
            }
            if (digit >= 'a' && digit <= 'z')
            {
                return digit - 'a' + 36;
            }
            return -1;
        }

        private static byte[]? Inflate(byte[] bytes)
        {
            try
            {
                // Skips the version byte, which Decode has already checked.
                using var compressed = new MemoryStream(bytes, 1, bytes.Length - 1, writable: false);
                using var deflate = new DeflateStream(compressed, CompressionMode.Decompress);
                using var inflated = new MemoryStream();
                var transfer = new byte[4096];
                int read;
                while ((read = deflate.Read(transfer, 0, transfer.Length)) > 0)
                {
                    // The ceiling is tested before each write, so a small code that inflates
                    // hugely is cut off after at most 64 KiB plus one buffer.
                    if (inflated.Length + read > MostBodyBytes)
                    {
                        return null;
                    }
                    inflated.Write(transfer, 0, read);
                }
                return inflated.ToArray();
            }
            catch (InvalidDataException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>The deck a body is: a name and three lanes of [card, copies] lines. Legends and
        /// wishes both land in the nexus deck, and the deck gets a fresh id of its own.</summary>
        private static DeckDocument? Body(byte[] json)
        {
            JsonObject? body;
            try
            {
                // Strict throws ArgumentException on malformed UTF-8, so invalid text counts as
                // damage, the same as bad JSON.
                body = JsonNode.Parse(Strict.GetString(json)) as JsonObject;
            }
            catch (JsonException)
            {
                return null;
            }
            catch (ArgumentException)
            {
                return null;
            }
            if (body is null || body[NameKey] is not JsonValue naming || !naming.TryGetValue(out string name))
            {
                return null;
            }

            // A fresh id, so importing never overwrites a deck the player already has, even one
            // this code came from.
            var deck = new DeckDocument(Guid.NewGuid().ToString("D"), name);
            int copies = 0;
            if (!Section(body[MainKey], deck.MainDeck, ref copies)
                || !Section(body[LegendsKey], deck.NexusDeck, ref copies)
                || !Section(body[WishesKey], deck.NexusDeck, ref copies))
            {
                return null;
            }
            return deck;
        }

        private static bool Section(JsonNode? node, DeckCopies into, ref int copies)
        {
            if (node is not JsonArray lines)
            {
                return false;
            }
            foreach (JsonNode? node_ in lines)
            {
                if (node_ is not JsonArray line
                    || line.Count != 2
                    || line[0] is not JsonValue named
                    || !named.TryGetValue(out string card)
                    || line[1] is not JsonValue counted
                    || !counted.TryGetValue(out int count)
                    || count < 1 || count > MostCopies - copies)
                {
                    return false;
                }
                copies += count;
                for (int at = 0; at < count; at++)
                {
                    // Copies are added with the standard finish; a code carries no finishes.
                    into.Add(card);
                }
            }
            return true;
        }

        private static readonly UTF8Encoding Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    }
}
