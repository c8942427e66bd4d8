using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    // A glossary term's place in a line of card text.
    public readonly struct KeywordMatch
    {
        public KeywordMatch(int start, string keyword) { Start = start; Keyword = keyword; }
        public int Start { get; }
        public string Keyword { get; }
    }

    // The keywords a card's rules text names, and what the glossary says they mean in the
    // language asked.
    public static class KeywordGlossary
    {
        public const string ResourceName = "KeywordGlossary";

        private static KeywordGlossaryTable shipped;

        // The glossary shipped with the game, parsed once on first use.
        public static KeywordGlossaryTable Shipped
        {
            get
            {
                if (shipped == null)
                {
                    TextAsset asset = Resources.Load<TextAsset>(ResourceName);
                    shipped = KeywordGlossaryTable.Parse(asset == null ? string.Empty : asset.text);
                }
                return shipped;
            }
        }

        // The same keywords ordered for one walk along a line of text, so that where two of
        // them could begin they are not left to whichever order the card names them in. The
        // walk takes the first it meets at a place, so of "Resilient +1" and "Resilient" the
        // one taken is the longer.
        public static IReadOnlyList<string> LongestFirst(IReadOnlyList<string> keywords)
        {
            List<string> ordered = new List<string>();
            if (keywords != null) ordered.AddRange(keywords);
            ordered.Sort(delegate(string first, string second)
            {
                // Length descends first and ties fall back to ordinal order, so the result does
                // not depend on the input order.
                int longer = second.Length.CompareTo(first.Length);
                return longer != 0 ? longer : string.CompareOrdinal(first, second);
            });
            return ordered;
        }

        // Where in a line of text each keyword sits, as an offset and the keyword itself.
        // Matching is case-sensitive, and a keyword only counts where it is a whole word,
        // so that inside "Mindstone" there is no "Stone" to light up.
        public static IReadOnlyList<KeywordMatch> Matches(
            string line, IReadOnlyList<string> keywords)
        {
            if (line == null) throw new ArgumentNullException("line");
            if (keywords == null) throw new ArgumentNullException("keywords");
            List<KeywordMatch> matches = new List<KeywordMatch>();
            int at = 0;
            while (at < line.Length)
            {
                // Matching happens only at word starts; with no match the walk moves one character
                // on, otherwise past the whole keyword, so matches never overlap.
                string keyword = StartsWord(line, at) ? MatchAt(line, at, keywords) : null;
                if (keyword == null)
                {
                    at++;
                    continue;
                }
                matches.Add(new KeywordMatch(at, keyword));
                at += keyword.Length;
            }
            return matches;
        }

        // The keywords the rules text names, each once, in the order they first appear.
        public static IReadOnlyList<string> Keywords(
            string rulesText, IReadOnlyList<string> keywords)
        {
            List<string> found = new List<string>();
            // Empty text or a null list gives an empty list, where Matches would throw.
            if (string.IsNullOrEmpty(rulesText) || keywords == null) return found;
            IReadOnlyList<string> ordered = LongestFirst(keywords);
            foreach (string line in RulesMarkup.Parse(rulesText).Lines)
            {
                foreach (KeywordMatch match in Matches(line, ordered))
                {
                    // Contains makes this quadratic in the number of distinct keywords, which
                    // stays small for one card.
                    if (!found.Contains(match.Keyword)) found.Add(match.Keyword);
                }
            }
            return found;
        }

        // What the shipped glossary says about the keywords a text names.
        public static IReadOnlyList<KeywordExplanation> Explanations(
            string rulesText, IReadOnlyList<string> keywords, GameLanguage language)
        {
            return Explanations(rulesText, keywords, language, KeywordGlossary.Shipped);
        }

        // Keywords that share one meaning are offered together, once, in the order the text
        // names them. A keyword with no meaning in the language asked, nor in English, is
        // left out.
        public static IReadOnlyList<KeywordExplanation> Explanations(
            string rulesText, IReadOnlyList<string> keywords, GameLanguage language,
            KeywordGlossaryTable table)
        {
            if (table == null) throw new ArgumentNullException("table");
            List<KeywordGlossaryRow> meanings = new List<KeywordGlossaryRow>();
            List<List<string>> named = new List<List<string>>();
            foreach (string keyword in KeywordGlossary.Keywords(rulesText, keywords))
            {
                KeywordGlossaryRow row = table.Explain(keyword, language);
                if (row == null) continue;
                // Rows are compared by reference, so keywords that a single glossary row lists
                // together are grouped.
                int earlier = meanings.IndexOf(row);
                if (earlier < 0)
                {
                    meanings.Add(row);
                    named.Add(new List<string> { keyword });
                }
                else
                {
                    named[earlier].Add(keyword);
                }
            }
            List<KeywordExplanation> explanations =
                new List<KeywordExplanation>(meanings.Count);
            for (int i = 0; i < meanings.Count; i++)
            {
                explanations.Add(new KeywordExplanation(
                    named[i], meanings[i].Text, meanings[i].Language));
            }
            return explanations;
        }

        // The first of the keywords that begins at `at` and ends a word there; with the
        // keywords ordered longest first, the longest.
        private static string MatchAt(
            string line, int at, IReadOnlyList<string> keywords)
        {
            foreach (string keyword in keywords)
            {
                // Empty keywords are skipped, since they would match at every word start without
                // moving the walk.
                if (keyword.Length <= 0) continue;
                if (at + keyword.Length > line.Length) continue;
                if (string.CompareOrdinal(line, at, keyword, 0, keyword.Length) != 0) continue;
                if (!EndsWord(line, at + keyword.Length)) continue;
                return keyword;
            }
            return null;
        }

        // Whether a keyword may begin at this place: at the start of its word. Always true at
        // the first character.
        private static bool StartsWord(string line, int at)
        {
            return at == 0 || !PartOfWord(line[at - 1]);
        }

        // Whether a keyword may end at this place: only if the next character is not still part
        // of the word. Always true at the end of the line.
        private static bool EndsWord(string line, int after)
        {
            return after == line.Length || !PartOfWord(line[after]);
        }

        private static bool PartOfWord(char letter)
        {
            // Hyphens count as word characters, so "Cold-forged" does not light up "Cold".
            return char.IsLetterOrDigit(letter) || letter == '-';
        }
    }

    // One row of the glossary table: its language, the keywords it explains, where it
    // came from, and what it says.
    public sealed class KeywordGlossaryRow
    {
        public KeywordGlossaryRow(
            GameLanguage language, IReadOnlyList<string> keywords, string source,
            string locator, string text)
        {
            Language = language;
            Keywords = keywords;
            Source = source;
            Locator = locator;
            Text = text;
        }

        // The language the text is written in.
        public GameLanguage Language { get; }
        public IReadOnlyList<string> Keywords { get; }
        public string Source { get; }
        public string Locator { get; }
        public string Text { get; }
    }

    // The glossary, read from tab-separated rows and looked up by keyword within a language.
    public sealed class KeywordGlossaryTable
    {
        public const string Glossary = "glossary";
        public const string Rule = "rule";

        private readonly List<KeywordGlossaryRow> rows = new List<KeywordGlossaryRow>();
        private readonly Dictionary<GameLanguage, Dictionary<string, KeywordGlossaryRow>>
            byLanguage = new Dictionary<GameLanguage, Dictionary<string, KeywordGlossaryRow>>();

        private KeywordGlossaryTable()
        {
        }

        public IReadOnlyList<KeywordGlossaryRow> Rows { get { return rows; } }

        public static KeywordGlossaryTable Parse(string text)
        {
            Dictionary<string, GameLanguage> codes =
                new Dictionary<string, GameLanguage>();
            foreach (GameLanguage language in
                     (GameLanguage[])Enum.GetValues(typeof(GameLanguage)))
            {
                // Language codes come from Narration.Code, so a code the enum does not produce
                // makes the row's line throw.
                codes[Narration.Code(language)] = language;
            }
            KeywordGlossaryTable table = new KeywordGlossaryTable();
            // CRLF is normalised first so a trailing '\r' does not end up in the last field.
            string[] lines = (text ?? string.Empty).Replace("\r\n", "\n").Split('\n');
            foreach (string line in lines)
            {
                // Blank lines and '#' comments are skipped; any other line must have exactly five
                // tab fields or parsing fails.
                if (line.Length == 0 || line[0] == '#') continue;
                string[] field = line.Split('\t');
                GameLanguage language;
                if (field.Length != 5 || !codes.TryGetValue(field[0], out language))
                    throw new FormatException("not a keyword glossary row: " + line);
                table.Add(new KeywordGlossaryRow(
                    language, field[1].Split('|'), field[2], field[3], field[4]));
            }
            return table;
        }

        // What the keyword means, in the language asked; when there is nothing in that
        // language, in English.
        public KeywordGlossaryRow Explain(string keyword, GameLanguage language)
        {
            KeywordGlossaryRow row = Find(keyword, language);
            // English is tried only once as the fallback, and only when the asked language is
            // something else.
            return row ?? (language == GameLanguage.English
                ? null
                : Find(keyword, GameLanguage.English));
        }

        public KeywordGlossaryRow Find(string keyword, GameLanguage language)
        {
            Dictionary<string, KeywordGlossaryRow> meanings;
            KeywordGlossaryRow row;
            return keyword != null && byLanguage.TryGetValue(language, out meanings) &&
                   meanings.TryGetValue(keyword, out row)
                ? row
                : null;
        }

        // The header lines keep the table readable by a person grepping it; the reader skips
        // every line that begins with '#'.
        public static string Format(string header, IEnumerable<KeywordGlossaryRow> rows)
        {
            StringBuilder text = new StringBuilder();
            if (!string.IsNullOrEmpty(header))
            {
                // Each header line is prefixed with "# " so that Parse skips it; a header
                // containing tabs stays a comment.
                foreach (string comment in header.Split('\n'))
                    text.Append("# ").Append(comment).Append('\n');
            }
            foreach (KeywordGlossaryRow row in rows)
            {
                // Fields are written unescaped, so text holding a tab or newline would not read
                // back as one row.
                text.Append(Narration.Code(row.Language)).Append('\t')
                    .Append(string.Join("|", row.Keywords)).Append('\t')
                    .Append(row.Source).Append('\t')
                    .Append(row.Locator).Append('\t')
                    .Append(row.Text).Append('\n');
            }
            return text.ToString();
        }

        private void Add(KeywordGlossaryRow row)
        {
            rows.Add(row);
            Dictionary<string, KeywordGlossaryRow> meanings;
            if (!byLanguage.TryGetValue(row.Language, out meanings))
            {
                meanings = new Dictionary<string, KeywordGlossaryRow>();
                byLanguage[row.Language] = meanings;
            }
            foreach (string keyword in row.Keywords)
            {
                // A keyword may appear in only one row per language; a duplicate fails the whole
                // parse, even after earlier rows have been added.
                if (meanings.ContainsKey(keyword))
                    throw new FormatException(
                        keyword + " has two rows in " + Narration.Code(row.Language) + "'s glossary");
                meanings[keyword] = row;
            }
        }
    }

    // One meaning from the glossary and every keyword the text used for it, in the order
    // they were printed.
    public sealed class KeywordExplanation
    {
        public KeywordExplanation(
            IReadOnlyList<string> keywords, string text, GameLanguage language)
        {
            Keywords = keywords;
            Text = text;
            Language = language;
        }

        public IReadOnlyList<string> Keywords { get; }

        public string Text { get; }

        // The language the meaning is written in.
        public GameLanguage Language { get; }
    }
}
