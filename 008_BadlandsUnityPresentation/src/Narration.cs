using System;
using System.Collections.Generic;
using System.Text;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Everything the game says as words, behind one switch.
    ///
    /// Every sentence-level string is stored here, once per language, with
    /// placeholders in braces where the rule that produced it puts its
    /// numbers and names. Saying a phrase fills those slots in, in the
    /// current language, joining a preposition and an article into one word
    /// where that language does.
    ///
    /// A phrase a language's table does not hold is an error rather than a
    /// silent fallback, so a missing sentence is seen for what it is.
    /// </summary>
    public static partial class Narration
    {
        /// <summary>The language sentences are said in.</summary>
        public static GameLanguage Language { get; set; }

        /// <summary>
        /// The language <i>cards</i> are named in, where it differs from the
        /// rest of the interface. Unset means cards are named as Language
        /// names them.
        /// </summary>
        public static GameLanguage? CardTextLanguage { get; set; }

        /// <summary>The language cards are named in. See CardTextLanguage.</summary>
        public static GameLanguage CardLanguage => CardTextLanguage ?? Language;

        /// <summary>The code a language is written under.</summary>
        public static string Code(GameLanguage language)
        {
            switch (language)
            {
                case GameLanguage.Spanish: return "es";
                case GameLanguage.Portuguese: return "pt";
                case GameLanguage.BrazilianPortuguese: return "pt-BR";
                case GameLanguage.Italian: return "it";
                case GameLanguage.French: return "fr";
                case GameLanguage.German: return "de";
                case GameLanguage.Dutch: return "nl";
                case GameLanguage.Catalan: return "ca";
                case GameLanguage.Danish: return "da";
                case GameLanguage.Norwegian: return "nb";
                case GameLanguage.Swedish: return "sv";
                case GameLanguage.Icelandic: return "is";
                case GameLanguage.Russian: return "ru";
                case GameLanguage.Japanese: return "ja";
                case GameLanguage.Korean: return "ko";
                case GameLanguage.SimplifiedChinese: return "zh-Hans";
                default: return "en";
            }
        }

        /// <summary>
        /// Which form of a count-taking phrase a count is said in, by the
        /// language's plural rule: French and Brazilian Portuguese say zero
        /// in the one form, and Russian has a few form besides.
        /// </summary>
        public static CountForm FormOf(GameLanguage language, long count)
        {
            // Both the last digit and the last two digits are used so that 11 to 14 fall apart
            // from 1 to 4: in Russian 21 takes One, 22 takes Few, 12 takes Many and 111 takes
            // Many.
            long units = count % 10;
            long tens = count % 100;
            switch (language)
            {
                case GameLanguage.BrazilianPortuguese:
                case GameLanguage.French:
                    // French and Brazilian Portuguese say zero in the same form as one; every
                    // other default language says zero in the many form.
                    return count == 0 || count == 1 ? CountForm.One : CountForm.Many;
                case GameLanguage.Icelandic:
                    return units == 1 && tens != 11 ? CountForm.One : CountForm.Many;
                case GameLanguage.Russian:
                    if (units == 1 && tens != 11) return CountForm.One;
                    if (units >= 2 && units <= 4 && !(tens >= 12 && tens <= 14)) return CountForm.Few;
                    return CountForm.Many;
                default:
                    return count == 1 ? CountForm.One : CountForm.Many;
            }
        }

        /// <summary>
        /// The language whose Code is <paramref name="code"/>, ignoring case,
        /// or nothing where no language has that code.
        /// </summary>
        public static GameLanguage? Named(string code)
        {
            // The first language whose code matches wins. Every language that Code does not list
            // has the code "en", so "en" may resolve to whichever of them comes first in the enum.
            foreach (GameLanguage each in Enum.GetValues(typeof(GameLanguage)))
                if (string.Equals(Code(each), code, StringComparison.OrdinalIgnoreCase)) return each;
            return null;
        }

        /// <summary>The sentence a phrase is said as, in the current language.</summary>
        public static string Say(Phrase phrase) => Filled(phrase, Array.Empty<string>());

        public static string Say(Phrase phrase, string slot, string value)
            => Filled(phrase, new[] { slot, value });

        public static string Say(Phrase phrase, string slot, string value,
            string otherSlot, string otherValue)
            => Filled(phrase, new[] { slot, value, otherSlot, otherValue });

        public static string Say(Phrase phrase, string slot, string value,
            string secondSlot, string secondValue, string thirdSlot, string thirdValue)
            => Filled(phrase, new[] { slot, value, secondSlot, secondValue, thirdSlot, thirdValue });

        public static string Say(Phrase phrase, string slot, string value,
            string secondSlot, string secondValue, string thirdSlot, string thirdValue,
            string fourthSlot, string fourthValue)
            => Filled(phrase, new[] { slot, value, secondSlot, secondValue, thirdSlot, thirdValue, fourthSlot, fourthValue });

        /// <summary>
        /// A count-taking phrase said for a count: the form the count takes
        /// in the current language, with its `n` slot filled by
        /// <paramref name="number"/>. <paramref name="many"/> is the
        /// many-form phrase, and must be one of <see cref="CountedPhrases"/>.
        /// </summary>
        public static string Counted(Phrase many, long count, string number)
        {
            // Only listed phrases have their one and few forms written out for Russian; any other
            // phrase counted here would be said in the many form for every count.
            if (!Countable.Contains(many)) throw new InvalidOperationException(
                many + " is said of a count and is not one of Narration.CountedPhrases, so a language " +
                "with more than two forms has none written for it");
            // The count decides the form, but the number is filled in as the caller wrote it, so a
            // formatted number can be shown for a raw count.
            return Filled(many, CountedTemplate(Language, many, FormOf(Language, count)), new[] { "n", number });
        }

        /// <summary>The phrases <see cref="Counted"/> says.</summary>
        public static IReadOnlyCollection<Phrase> CountedPhrases => Countable;

        /// <summary>The phrases that are said of a count and nothing else.</summary>
        private static readonly HashSet<Phrase> Countable = new HashSet<Phrase>
        {
            Phrase.YourDualBoot, Phrase.OpponentDualBoot,
            Phrase.LineTriggersWaiting, Phrase.InspectForMoreTurns, Phrase.OptionDraws,
            Phrase.OptionPayHpForMany, Phrase.OptionPayHpForManyDetail,
            Phrase.CostDiscardMany, Phrase.CostSacrificeMany, Phrase.CostExileMany,
        };

        /// <summary>
        /// The template of one form of a count-taking phrase. The many form
        /// is the phrase's own; the other forms come from the language's
        /// count table, and a language with none says every count in the
        /// many form.
        /// </summary>
        public static string CountedTemplate(GameLanguage language, Phrase many, CountForm form)
        {
            var counts = CountsOf(language);
            // A language with no count table says every count in the many form, whatever FormOf
            // returns for it.
            if (form == CountForm.Many || counts == null) return Template(language, many);
            if (!counts.TryGetValue(many, out Counts said))
                throw new InvalidOperationException("the " + language + " narration table writes no " +
                    form + " form of " + many + ", so a count that takes it would be said in the wrong form");
            // Each form here is a whole template in its own right, filled through the same slot
            // check as any phrase, so it must name the same `n` slot as the many form.
            return form == CountForm.One ? said.One : said.Few;
        }

        /// <summary>
        /// The one and few forms of Russian's counted phrases; the many form
        /// is the phrase's own.
        /// </summary>
        private static readonly Dictionary<Phrase, Counts> RussianCounts = new Dictionary<Phrase, Counts>
        {
            // The Russian table holds the English sentences, so each form is the English many form.
            { Phrase.YourDualBoot, new Counts("Your dual boot: {n}", "Your dual boot: {n}") },
            { Phrase.OpponentDualBoot, new Counts("Opponent's dual boot: {n}", "Opponent's dual boot: {n}") },
            { Phrase.LineTriggersWaiting, new Counts("{n} triggers waiting", "{n} triggers waiting") },
            { Phrase.InspectForMoreTurns, new Counts("for {n} more turns", "for {n} more turns") },
            { Phrase.OptionDraws, new Counts("Draw {n} cards", "Draw {n} cards") },
            { Phrase.OptionPayHpForMany, new Counts("Pay {n} HP", "Pay {n} HP") },
            { Phrase.OptionPayHpForManyDetail, new Counts("Lose {n} HP instead of paying the rest of the cost.", "Lose {n} HP instead of paying the rest of the cost.") },
            { Phrase.CostDiscardMany, new Counts("discard {n} cards", "discard {n} cards") },
            { Phrase.CostSacrificeMany, new Counts("sacrifice {n} creatures", "sacrifice {n} creatures") },
            { Phrase.CostExileMany, new Counts("exile {n} cards from your archive", "exile {n} cards from your archive") },
        };
        private sealed class Counts
        {
            internal readonly string One, Few;
            internal Counts(string one, string few) { One = one; Few = few; }
        }

        /// <summary>
        /// The phrase's sentence with no slots filled in, for a caller that
        /// fills them itself.
        /// </summary>
        public static string Template(Phrase phrase) => Template(Language, phrase);
        public static string Template(GameLanguage language, Phrase phrase)
        {
            if (!TableOf(language).TryGetValue(phrase, out string template)) throw new InvalidOperationException(
                "the " + language + " narration table has no words for " + phrase + ", so a player would " +
                "be shown nothing where it is said. Every phrase is written in every language's Narration file");
            return template;
        }

        /// <summary>
        /// The slots a phrase's sentence takes, written without their braces,
        /// in the order the sentence names them.
        /// </summary>
        public static IReadOnlyList<string> Slots(Phrase phrase) => Slots(Language, phrase);
        public static IReadOnlyList<string> Slots(GameLanguage language, Phrase phrase)
            => SlotsIn(Template(language, phrase));
        public static IReadOnlyList<string> SlotsIn(string template)
        {
            var named = new List<string>();
            int open = 0;
            while (true)
            {
                // This reads the same way Filled does: an unclosed brace ends the list, and the
                // text between braces is taken whole, spaces included, with no nesting.
                int brace = template.IndexOf('{', open);
                if (brace < 0) return named;
                int shut = template.IndexOf('}', brace + 1);
                if (shut < 0) return named;
                named.Add(template.Substring(brace + 1, shut - brace - 1));
                open = shut + 1;
            }
        }

        /// <summary>
        /// The sentence behind a refused play's rule name, found by the name;
        /// a rule with no sentence of its own gets the general refusal.
        /// </summary>
        public static string Refusal(string rule) => Say(rule != null && Refusals.TryGetValue(rule, out Phrase phrase)
            ? phrase : Phrase.RefusalEngineUp);

        /// <summary>
        /// The name a card is shown by: its name in <see cref="CardLanguage"/>,
        /// or its English name where that language has none for it.
        /// </summary>
        public static string Card(string english)
        {
            // A null name is returned as null. A card the language has no entry for keeps its
            // English name.
            if (english == null || !CardsOf(CardLanguage).TryGetValue(english, out string card)) return english;
            return card;
        }

        /// <summary>
        /// A card's rules wording in <see cref="CardLanguage"/>, one line at a
        /// time: a line the language has words for is replaced, keeping a
        /// leading marked-up cost, and any other line stays English.
        /// </summary>
        public static string CardText(string rulesText)
        {
            // An English card language and empty text are returned unchanged; neither goes through
            // the line-by-line lookup.
            if (string.IsNullOrEmpty(rulesText) || CardLanguage == GameLanguage.English) return rulesText;
            var cards = CardsOf(CardLanguage);
            var lines = rulesText.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                // Lines are matched trimmed, but a line with no translation keeps its original
                // spacing and carriage return.
                string line = lines[i].Trim('\r').Trim(), cost = "";
                // A line that starts with a '<…>' tag has that tag kept as a cost prefix, and only
                // the text after it is looked up; "<3> Draw a card." is matched on "Draw a card.".
                if (line.StartsWith("<", StringComparison.Ordinal))
                {
                    int shut = line.IndexOf('>');
                    if (shut > 0)
                    {
                        cost = line.Substring(0, shut + 1) + " ";
                        line = line.Substring(shut + 1).Trim();
                    }
                }
                if (cards.TryGetValue(line, out string translated)) lines[i] = cost + translated;
            }
            return string.Join("\n", lines);
        }

        /// <summary>Whether <paramref name="rule"/> has a refusal sentence of its own.</summary>
        public static bool Answers(string rule) => rule != null && Refusals.ContainsKey(rule);

        /// <summary>A turn phase's name, for a player.</summary>
        public static string Word(TurnPhase phase) => Termed(Phases, phase);

        /// <summary>A coin face's name, for a player.</summary>
        public static string Word(CoinFace face) => Termed(Faces, face);

        /// <summary>A status's name, in the language's own words.</summary>
        public static string Word(StatusName status) => Termed(Statuses, status);

        /// <summary>An ability's name, in the language's own words.</summary>
        public static string Word(AbilityFlag ability) => Termed(Abilities, ability);

        /// <summary>A trigger's name, for a player.</summary>
        public static string Word(Trigger trigger) => Termed(Triggers, trigger);

        public static string Word(CardKind kind) => Termed(Kinds, kind);

        /// <summary>
        /// The type line for a card that is both a Legend and a creature,
        /// both words in the given language: <c>Legend / Creature</c> in
        /// English.
        /// </summary>
        public static string LegendKind(GameLanguage language)
        {
            // A language with no "Legend" card entry uses the English word beside its own word for
            // creature.
            if (!CardsOf(language).TryGetValue("Legend", out string legend)) legend = "Legend";
            return legend + " / " + Template(language, Phrase.KindCreature);
        }

        /// <summary>The word a resource carries, in the player's language.</summary>
        public static string Word(ResourceType resource) => Termed(ResourceTerms, resource);

        /// <summary>A subtype's name, in the player's language.</summary>
        public static string Word(Subtype tribe) => Termed(Tribes, tribe);

        /// <summary>Whether a phrase names this member of <typeparamref name="TTerm"/>.</summary>
        public static bool Names<TTerm>(TTerm term) where TTerm : struct, Enum
        {
            if (!TermTables.TryGetValue(typeof(TTerm), out object table)) return false;
            // The cast holds only while every table in TermTables is keyed by the type it is
            // stored under.
            return ((Dictionary<TTerm, Phrase>)table).ContainsKey(term);
        }

        /// <summary>
        /// The term's word, where it has one; where it has none, the
        /// member's own name, spaced out.
        /// </summary>
        private static string Termed<TTerm>(Dictionary<TTerm, Phrase> table, TTerm term) where TTerm : struct, Enum
            => table.TryGetValue(term, out Phrase word)
                ? Say(word) : PlayWords.Spaced(term.ToString());

        private static string Filled(Phrase phrase, string[] fills)
            => Filled(phrase, Template(phrase), fills);

        /// <summary>
        /// Slots are found first and every named fill is checked against the template before any
        /// text is built, so a wrong slot name or a wrong count throws instead of leaving a brace
        /// in front of a player.
        /// </summary>
        private static string Filled(Phrase phrase, string template, string[] fills)
        {
            var named = SlotsIn(template);
            // Fills come in slot/value pairs, so a template with two slots needs four strings; an
            // odd length also fails here, because twice any count is even.
            if (named.Count * 2 != fills.Length) throw new InvalidOperationException(phrase + " is written with " +
                named.Count + " slot(s), `" + template + "`, and was said with " + (fills.Length / 2));
            var values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int each = 0; each < fills.Length; each += 2)
            {
                string slot = "{" + fills[each] + "}";
                if (template.IndexOf(slot, StringComparison.Ordinal) < 0) throw new InvalidOperationException(
                    phrase + " has no slot " + slot + " to fill; it is written `" + template + "`");
                // A null value is said as nothing. A slot named twice by the caller keeps the last
                // value given for it.
                values[fills[each]] = fills[each + 1] ?? string.Empty;
            }

            var said = new StringBuilder();
            int open = 0;
            while (true)
            {
                int brace = template.IndexOf('{', open);
                int shut = brace < 0 ? -1 : template.IndexOf('}', brace + 1);
                // A '{' with no '}' after it ends the slots; the rest of the template, that brace
                // included, is copied as it stands.
                if (shut < 0) { said.Append(template, open, template.Length - open); return said.ToString(); }
                said.Append(template, open, brace - open);
                string value;
                // A braced name the caller did not fill is copied through as written, braces and
                // all. A slot the caller did fill is written wherever it appears, as often as the
                // template names it.
                if (values.TryGetValue(template.Substring(brace + 1, shut - brace - 1), out value))
                    Joined(Language, said, value);
                else
                    said.Append(template, brace, shut - brace + 1);
                open = shut + 1;
            }
        }

        /// <summary>
        /// A preposition and the article that follows it, said as one word:
        /// Italian's, Spanish's, Portuguese's, French's and Catalan's
        /// contractions.
        /// </summary>
        private readonly struct Contraction
        {
            public Contraction(string preposition, string article, string fused)
            { Preposition = preposition; Article = article; Fused = fused; }
            public string Preposition { get; }
            public string Article { get; }
            public string Fused { get; }
        }
        private static readonly Dictionary<GameLanguage, Contraction[]> Contractions =
            new Dictionary<GameLanguage, Contraction[]>
        {
            { GameLanguage.Portuguese, PortugueseFused() },
            { GameLanguage.BrazilianPortuguese, PortugueseFused() },
            { GameLanguage.Italian, ItalianFused("di", "de") },
            { GameLanguage.Spanish, new[] { new Contraction("a", "el ", "al"), new Contraction("de", "el ", "del") } },
            { GameLanguage.French, new[] { new Contraction("de", "le ", "du"), new Contraction("de", "les ", "des"), new Contraction("à", "le ", "au"), new Contraction("à", "les ", "aux") } },
            { GameLanguage.Catalan, new[] { new Contraction("de", "el ", "del"), new Contraction("de", "els ", "dels"), new Contraction("a", "el ", "al"), new Contraction("a", "els ", "als") } },
        };

        /// <summary>An Italian preposition's contractions with every article, each the stem and the article's ending.</summary>
        private static Contraction[] ItalianFused(string preposition, string stem)
        {
            // il/lo, la, l'apostrophe before a vowel, and the plurals
            // i/gli/le.
            return new[]
            {
                new Contraction(preposition, "il ", stem + "l"),
                new Contraction(preposition, "lo ", stem + "llo"),
                new Contraction(preposition, "la ", stem + "lla"),
                new Contraction(preposition, "l'", stem + "ll'"),
                new Contraction(preposition, "i ", stem + "i"),
                new Contraction(preposition, "gli ", stem + "gli"),
                new Contraction(preposition, "le ", stem + "lle"),
            };
        }
        private static Contraction[] PortugueseFused()
        {
            var all = new List<Contraction>();
            foreach ((string preposition, string stem) in new[] { ("de", "d"), ("em", "n"), ("por", "pel") })
                foreach (string article in new[] { "o", "a", "os", "as" })
                    all.Add(new Contraction(preposition, article + " ", stem + article));
            all.Add(new Contraction("a", "o ", "ao"));
            all.Add(new Contraction("a", "a ", "à"));
            all.Add(new Contraction("a", "os ", "aos"));
            all.Add(new Contraction("a", "as ", "às"));
            return all.ToArray();
        }

        /// <summary>
        /// The words a language elides before a vowel, dropping their last
        /// letter for an apostrophe.
        /// </summary>
        private static readonly Dictionary<GameLanguage, string[]> Elisions =
            new Dictionary<GameLanguage, string[]>
        {
            { GameLanguage.French, new[] { "de" } },
            { GameLanguage.Catalan, new[] { "de", "que" } },
        };

        /// <summary>
        /// Appends a filled-in value. Where the word just before it is a
        /// preposition the language contracts with the value's leading
        /// article, or elides before its vowel, the two are said as one, in
        /// the capitals the preposition was written in.
        /// </summary>
        private static void Joined(GameLanguage language, StringBuilder said, string value)
        {
            // A contraction or an elision needs a space right before the value and a word before
            // that space. A value at the very start of the sentence, or straight after
            // punctuation, is appended untouched.
            int last = said.Length - 1;
            if (last < 1 || said[last] != ' ' || value.Length == 0) { said.Append(value); return; }
            int start = last;
            while (start > 0 && char.IsLetter(said[start - 1])) start--;
            string word = said.ToString(start, last - start);
            if (word.Length == 0) { said.Append(value); return; }
            // Contractions are tried before elisions. French "de" + "les " is always fused to
            // "des" first and is never elided.
            if (Contractions.TryGetValue(language, out Contraction[] table))
                foreach (Contraction pair in table)
                    if (string.Equals(word, pair.Preposition, StringComparison.OrdinalIgnoreCase) &&
                        StartsWithArticle(value, pair.Article))
                    {
                        // This cuts the preposition off the text already built, so the fused word
                        // takes its place rather than following it.
                        said.Length = start;
                        said.Append(InCaseOf(word, pair.Fused, said));
                        // With an apostrophe - Italian's l' - it is already the
                        // mark of the word and needs none of its own.
                        if (!pair.Article.EndsWith("'", StringComparison.Ordinal)) said.Append(' ');
                        // This drops the article, and only the article, from the value: with "de"
                        // + "il " the value "il re" leaves "re", and "del re" is said.
                        said.Append(value, pair.Article.Length, value.Length - pair.Article.Length);
                        return;
                    }
            // Elision needs the value to start with a vowel sound as StartsWithVowel reads it.
            // French "de" + "avion" becomes "d'avion".
            if (Elisions.TryGetValue(language, out string[] elides) && StartsWithVowel(language, value))
                foreach (string drop in elides)
                    if (string.Equals(word, drop, StringComparison.OrdinalIgnoreCase))
                    {
                        // 'de' before a vowel is said d', 'que' qu'.
                        said.Length = start;
                        // The elided form is the word without its last letter, in the capitals it
                        // was written in, plus a plain apostrophe.
                        said.Append(InCaseOf(word, drop.Substring(0, drop.Length - 1), said)).Append('\'');
                        said.Append(value);
                        return;
                    }
            said.Append(value);
        }

        /// <summary>Whether a value begins with an article, in any case, a typographic apostrophe counting as a plain one.</summary>
        private static bool StartsWithArticle(string value, string article)
        {
            // The value must be longer than the article, so a value that is only "el " never
            // counts as starting with it and is never emptied by a contraction.
            if (value.Length <= article.Length) return false;
            for (int i = 0; i < article.Length; i++)
                if (char.ToLowerInvariant(value[i] == '’' ? '\'' : value[i]) != article[i]) return false;
            return true;
        }

        /// <summary>Whether a value begins with a vowel sound; in Catalan a leading h is read through.</summary>
        private static bool StartsWithVowel(GameLanguage language, string value)
        {
            string lower = value.ToLowerInvariant();
            // A leading h is skipped only in Catalan, so "de hora" becomes "d'hora" there; in
            // French "de h…" is not elided.
            int first = language == GameLanguage.Catalan && lower.StartsWith("h", StringComparison.Ordinal) ? 1 : 0;
            if (first >= lower.Length || !IsVowel(lower[first])) return false;
            // In Catalan an i or u before another vowel is sounded as a
            // consonant, and takes no elision.
            bool diaeresis = (Bare(lower[first]) == 'i' || Bare(lower[first]) == 'u') &&
                first + 1 < lower.Length && IsVowel(lower[first + 1]);
            // The i/u-before-vowel test blocks elision in Catalan only. In French "de iode" still
            // becomes "d'iode".
            return !(language == GameLanguage.Catalan && diaeresis);
        }

        private static bool IsVowel(char each) => "aeiou".IndexOf(Bare(each)) >= 0;

        /// <summary>The vowel a character carries, with any mark over it ignored.</summary>
        private static char Bare(char each)
        {
            // The two strings are aligned character for character; each marked vowel maps to the
            // bare vowel at the same index, and æ and œ count as a and o. An edit to one string
            // must be matched in the other.
            int mark = "àáâäãåæèéêëìíîïòóôöõœùúûü".IndexOf(each);
            return mark < 0 ? each : "aaaaaaaeeeeiiiiooooooouuuu"[mark];
        }

        /// <summary>The fused spelling in the capitals of the word it replaces: all capitals, a capital first letter, or none.</summary>
        private static string InCaseOf(string word, string fused, StringBuilder before)
            => !char.IsUpper(word[0])
                ? fused
                : word.Length > 1 ? word.ToUpperInvariant() == word ? fused.ToUpperInvariant()
                    : char.ToUpperInvariant(fused[0]) + fused.Substring(1)
                : PreviousWordIsCapitals(before) ? fused.ToUpperInvariant()
                    : char.ToUpperInvariant(fused[0]) + fused.Substring(1);

        /// <summary>Whether the last word written is two or more capitals long.</summary>
        private static bool PreviousWordIsCapitals(StringBuilder before)
        {
            int end = before.Length;
            while (end > 0 && !char.IsLetter(before[end - 1])) end--;
            int start = end;
            while (start > 0 && char.IsLetter(before[start - 1])) start--;
            if (end - start < 2) return false;
            string word = before.ToString(start, end - start);
            return word.ToUpperInvariant() == word;
        }

        /// <summary>The phrase table a language is said from; English for any other.</summary>
        private static Dictionary<Phrase, string> TableOf(GameLanguage language)
        {
            switch (language)
            {
                case GameLanguage.Spanish: return Spanish;
                case GameLanguage.Portuguese: return Portuguese;
                case GameLanguage.BrazilianPortuguese: return BrazilianPortuguese;
                case GameLanguage.Italian: return Italian;
                case GameLanguage.French: return French;
                case GameLanguage.German: return German;
                case GameLanguage.Dutch: return Dutch;
                case GameLanguage.Catalan: return Catalan;
                case GameLanguage.Danish: return Danish;
                case GameLanguage.Norwegian: return Norwegian;
                case GameLanguage.Swedish: return Swedish;
                case GameLanguage.Icelandic: return Icelandic;
                case GameLanguage.Russian: return Russian;
                case GameLanguage.Japanese: return Japanese;
                case GameLanguage.Korean: return Korean;
                case GameLanguage.SimplifiedChinese: return SimplifiedChinese;
                default: return English;
            }
        }

        /// <summary>The language's count forms, for the languages that have more than one form of a count.</summary>
        private static Dictionary<Phrase, Counts> CountsOf(GameLanguage language)
            => language == GameLanguage.Russian ? RussianCounts : null;

        /// <summary>
        /// The language's card names and wordings, keyed by their English,
        /// as Card, CardText and LegendKind read them.
        /// </summary>
        private static Dictionary<string, string> CardsOf(GameLanguage language)
        {
            switch (language)
            {
                case GameLanguage.Spanish: return SpanishCards;
                case GameLanguage.Portuguese: return PortugueseCards;
                case GameLanguage.BrazilianPortuguese: return BrazilianPortugueseCards;
                case GameLanguage.Italian: return ItalianCards;
                case GameLanguage.French: return FrenchCards;
                case GameLanguage.German: return GermanCards;
                case GameLanguage.Dutch: return DutchCards;
                case GameLanguage.Catalan: return CatalanCards;
                case GameLanguage.Danish: return DanishCards;
                case GameLanguage.Norwegian: return NorwegianCards;
                case GameLanguage.Swedish: return SwedishCards;
                case GameLanguage.Icelandic: return IcelandicCards;
                case GameLanguage.Russian: return RussianCards;
                case GameLanguage.Japanese: return JapaneseCards;
                case GameLanguage.Korean: return KoreanCards;
                case GameLanguage.SimplifiedChinese: return SimplifiedChineseCards;
                default: return EnglishCards;
            }
        }

        /// <summary>The language's card names and wordings, keyed by their English.</summary>
        public static IReadOnlyDictionary<string, string> CardWords(GameLanguage language)
            => CardsOf(language);

        // Each language's phrases, and its card names and wordings.
        private static readonly Dictionary<Phrase, string> BrazilianPortuguese;
        private static readonly Dictionary<string, string> BrazilianPortugueseCards;
        private static readonly Dictionary<Phrase, string> Catalan;
        private static readonly Dictionary<string, string> CatalanCards;
        private static readonly Dictionary<Phrase, string> Danish;
        private static readonly Dictionary<string, string> DanishCards;
        private static readonly Dictionary<Phrase, string> Dutch;
        private static readonly Dictionary<string, string> DutchCards;
        private static readonly Dictionary<Phrase, string> English;
        private static readonly Dictionary<Phrase, string> French;
        private static readonly Dictionary<string, string> FrenchCards;
        private static readonly Dictionary<Phrase, string> German;
        private static readonly Dictionary<string, string> GermanCards;
        private static readonly Dictionary<Phrase, string> Icelandic;
        private static readonly Dictionary<string, string> IcelandicCards;
        private static readonly Dictionary<Phrase, string> Italian;
        private static readonly Dictionary<string, string> ItalianCards;
        private static readonly Dictionary<Phrase, string> Japanese;
        private static readonly Dictionary<string, string> JapaneseCards;
        private static readonly Dictionary<Phrase, string> Korean;
        private static readonly Dictionary<string, string> KoreanCards;
        private static readonly Dictionary<Phrase, string> Norwegian;
        private static readonly Dictionary<string, string> NorwegianCards;
        private static readonly Dictionary<Phrase, string> Portuguese;
        private static readonly Dictionary<string, string> PortugueseCards;
        private static readonly Dictionary<Phrase, string> Russian;
        private static readonly Dictionary<string, string> RussianCards;
        private static readonly Dictionary<Phrase, string> SimplifiedChinese;
        private static readonly Dictionary<string, string> SimplifiedChineseCards;
        private static readonly Dictionary<Phrase, string> Spanish;
        private static readonly Dictionary<string, string> SpanishCards;
        private static readonly Dictionary<Phrase, string> Swedish;
        private static readonly Dictionary<string, string> SwedishCards;
        private static readonly Dictionary<string, string> EnglishCards;

        private static readonly Dictionary<Trigger, Phrase> Triggers = new Dictionary<Trigger, Phrase>
        {
            { Trigger.Entrance, Phrase.TriggerEntrance },
            { Trigger.Passive, Phrase.TriggerPassive },
            { Trigger.Battle, Phrase.TriggerBattle },
            { Trigger.Active, Phrase.TriggerActive },
            { Trigger.Curse, Phrase.TriggerCurse },
            { Trigger.Haunt, Phrase.TriggerHaunt },
            { Trigger.Reveal, Phrase.TriggerReveal },
            { Trigger.Hand, Phrase.TriggerHand },
            { Trigger.Wish, Phrase.TriggerWish },
            { Trigger.Trap, Phrase.TriggerTrap },
        };
        private static readonly Dictionary<CardKind, Phrase> Kinds = new Dictionary<CardKind, Phrase>
        {
            { CardKind.Creature, Phrase.KindCreature },
            { CardKind.Spell, Phrase.KindSpell },
            { CardKind.Trap, Phrase.KindTrap },
            { CardKind.Equipment, Phrase.KindEquipment },
            { CardKind.Arena, Phrase.KindArena },
            { CardKind.LegendaryCreature, Phrase.KindLegendaryCreature },
            { CardKind.Wish, Phrase.KindWish },
        };
        private static readonly Dictionary<ResourceType, Phrase> ResourceTerms = new Dictionary<ResourceType, Phrase>
        {
            { ResourceType.Mana, Phrase.ResourceMana },
            { ResourceType.Fury, Phrase.ResourceFury },
            { ResourceType.Gold, Phrase.ResourceGold },
            { ResourceType.Sparks, Phrase.ResourceSparks },
            { ResourceType.Universal, Phrase.ResourceUniversal },
        };
        private static readonly Dictionary<Subtype, Phrase> Tribes = new Dictionary<Subtype, Phrase>
        {
            { Subtype.Beast, Phrase.TribeBeast },
            { Subtype.Warrior, Phrase.TribeWarrior },
            { Subtype.Elemental, Phrase.TribeElemental },
            { Subtype.Machine, Phrase.TribeMachine },
            { Subtype.Angel, Phrase.TribeAngel },
            { Subtype.Demon, Phrase.TribeDemon },
            { Subtype.Draconic, Phrase.TribeDraconic },
            { Subtype.Mage, Phrase.TribeMage },
        };

        private static readonly Dictionary<TurnPhase, Phrase> Phases = new Dictionary<TurnPhase, Phrase>
        {
            { TurnPhase.Setup, Phrase.PhaseSetup },
            { TurnPhase.Action, Phrase.PhaseAction },
            { TurnPhase.Cleanup, Phrase.PhaseCleanup },
            { TurnPhase.Draw, Phrase.PhaseDraw },
            { TurnPhase.Two, Phrase.PhaseTwo },
            { TurnPhase.Three, Phrase.PhaseThree },
            { TurnPhase.Four, Phrase.PhaseFour },
            { TurnPhase.Five, Phrase.PhaseFive },
        };

        private static readonly Dictionary<CoinFace, Phrase> Faces = new Dictionary<CoinFace, Phrase>
        {
            { CoinFace.Heads, Phrase.CoinHeads },
            { CoinFace.Tails, Phrase.CoinTails },
            { CoinFace.Raider, Phrase.FaceRaider },
            { CoinFace.Glyph, Phrase.FaceGlyph },
            { CoinFace.Kinesis, Phrase.FaceKinesis },
            { CoinFace.Aura, Phrase.FaceAura },
            { CoinFace.Shield, Phrase.FaceShield },
            { CoinFace.Bounty, Phrase.FaceBounty },
            { CoinFace.Perception, Phrase.FacePerception },
        };

        private static readonly Dictionary<StatusName, Phrase> Statuses = new Dictionary<StatusName, Phrase>
        {
            { StatusName.Ignite, Phrase.StatusIgnite },
            { StatusName.Golden, Phrase.StatusGolden },
            { StatusName.Frozen, Phrase.StatusFrozen },
            { StatusName.Frostbite, Phrase.StatusFrostbite },
            { StatusName.Poison, Phrase.StatusPoison },
            { StatusName.DeathTouch, Phrase.StatusDeathTouch },
            { StatusName.CannotAttackOrBlock, Phrase.StatusCannotAttackOrBlock },
            { StatusName.CannotAttackOrBlockRecover, Phrase.StatusCannotAttackOrBlockRecover },
            { StatusName.SummoningSickness, Phrase.StatusSummoningSickness },
            { StatusName.KillReactionEnabled, Phrase.StatusKillReactionEnabled },
            { StatusName.RaidAttackSick, Phrase.StatusRaidAttackSick },
            { StatusName.StunnedSick, Phrase.StatusStunnedSick },
        };

        private static readonly Dictionary<AbilityFlag, Phrase> Abilities = new Dictionary<AbilityFlag, Phrase>
        {
            { AbilityFlag.CantBlock, Phrase.AbilityCantBlock },
            { AbilityFlag.MustBlock, Phrase.AbilityMustBlock },
            { AbilityFlag.ExtraAttackPerTurn, Phrase.AbilityExtraAttackPerTurn },
            { AbilityFlag.CantDamagePlayers, Phrase.AbilityCantDamagePlayers },
            { AbilityFlag.Immortal, Phrase.AbilityImmortal },
            { AbilityFlag.Overrun, Phrase.AbilityOverrun },
            { AbilityFlag.Cleave, Phrase.AbilityCleave },
            { AbilityFlag.Overheal, Phrase.AbilityOverheal },
            { AbilityFlag.Lifesteal, Phrase.AbilityLifesteal },
            { AbilityFlag.Fragile, Phrase.AbilityFragile },
            { AbilityFlag.Gilding, Phrase.AbilityGilding },
            { AbilityFlag.HalfDamageToPlayers, Phrase.AbilityHalfDamageToPlayers },
            { AbilityFlag.ChoosesItsBlocker, Phrase.AbilityChoosesItsBlocker },
            { AbilityFlag.MustAttack, Phrase.AbilityMustAttack },
            { AbilityFlag.KilledAtEndOfTurn, Phrase.AbilityKilledAtEndOfTurn },
            { AbilityFlag.CantAttack, Phrase.AbilityCantAttack },
            { AbilityFlag.Negated, Phrase.AbilityNegated },
            { AbilityFlag.Flying, Phrase.AbilityFlying },
            { AbilityFlag.Reach, Phrase.AbilityReach },
            { AbilityFlag.Hexproof, Phrase.AbilityHexproof },
            { AbilityFlag.GhostWalk, Phrase.AbilityGhostWalk },
            { AbilityFlag.Intangible, Phrase.AbilityIntangible },
        };

        /// <summary>
        /// The word table of every term type, for Names. A member a table
        /// does not hold is named by Word the way the protocol spells it,
        /// spaced out.
        /// </summary>
        private static readonly Dictionary<Type, object> TermTables = new Dictionary<Type, object>
        {
            { typeof(CardKind), Kinds },
            { typeof(Trigger), Triggers },
            { typeof(ResourceType), ResourceTerms },
            { typeof(Subtype), Tribes },
            { typeof(StatusName), Statuses },
            { typeof(AbilityFlag), Abilities },
            { typeof(TurnPhase), Phases },
            { typeof(CoinFace), Faces },
        };

        private static readonly Dictionary<string, Phrase> Refusals = new Dictionary<string, Phrase>
        {
            { "not_in", Phrase.RefusalNotIn },
            { "insufficient_resources", Phrase.RefusalInsufficientResources },
            { "insufficient_energy_power", Phrase.RefusalInsufficientEnergyPower },
            { "insufficient_bones", Phrase.RefusalInsufficientBones },
            { "insufficient_favor", Phrase.RefusalInsufficientFavor },
            { "insufficient_renown", Phrase.RefusalInsufficientRenown },
            { "examine_first", Phrase.RefusalExamineFirst },
            { "affinity_required", Phrase.RefusalAffinityRequired },
            { "target_not_yours", Phrase.RefusalTargetNotYours },
            { "target_not_ally", Phrase.RefusalTargetNotAlly },
            { "target_not_in_field", Phrase.RefusalTargetNotInField },
            { "invalid_synthesis", Phrase.RefusalInvalidSynthesis },
            { "attached_cannot_attack", Phrase.RefusalAttachedCannotAttack },
            { "not_an_attacker", Phrase.RefusalNotAnAttacker },
            { "not_a_target", Phrase.RefusalNotATarget },
            { "blocked_by_hexproof", Phrase.RefusalBlockedByHexproof },
            { "blocked_by_perception", Phrase.RefusalBlockedByPerception },
            { "raid_disabled", Phrase.RefusalRaidDisabled },
            { "not_legendary", Phrase.RefusalNotLegendary },
            { "credo_denied", Phrase.RefusalCredoDenied },
            { "unknown_card", Phrase.RefusalUnknownCard },
        };
    }
}
