#nullable enable
namespace Badlands.Unity.Presentation.LiveCard;

using System;
using System.Collections.Generic;
using System.Text;
using Badlands.Client.Wire;

/// <summary>A run of printed text and the ink it takes.</summary>
public readonly struct StyledRun
{
    public StyledRun(string text, CardInk ink, bool unbroken)
    {
        Text = text;
        Ink = ink;
        Unbroken = unbroken;
    }

    public string Text { get; }
    public CardInk Ink { get; }

    /// <summary>Its spaces never wrap.</summary>
    public bool Unbroken { get; }
}

public sealed class StyledParagraph
{
    public StyledParagraph(bool bullet, IReadOnlyList<StyledRun> runs)
    {
        Bullet = bullet;
        Runs = runs;
    }

    public bool Bullet { get; }
    public IReadOnlyList<StyledRun> Runs { get; }

    public string Text
    {
        get
        {
            StringBuilder text = new StringBuilder();
            foreach (StyledRun run in Runs)
                text.Append(run.Text);
            return text.ToString();
        }
    }
}

public sealed class StyledEffect
{
    public StyledEffect(Trigger trigger, IReadOnlyList<StyledParagraph> paragraphs)
    {
        Trigger = trigger;
        Paragraphs = paragraphs;
    }

    public Trigger Trigger { get; }
    public IReadOnlyList<StyledParagraph> Paragraphs { get; }
}

public sealed class StyledCardText
{
    public StyledCardText(IReadOnlyList<string> requirements, IReadOnlyList<StyledEffect> effects)
    {
        Requirements = requirements;
        Effects = effects;
    }

    public IReadOnlyList<string> Requirements { get; }
    public IReadOnlyList<StyledEffect> Effects { get; }
}

/// <summary>
/// Lays a card's own text out for display.
///
/// The text is parsed in English, translated line by line into the card's language, and
/// each stretch of the translated text gets the ink its terms, flags, quotes and reminders
/// call for.
/// </summary>
public static class CardStyler
{
    /// <summary>
    /// Every word the card is allowed to talk about, and the ink each takes.
    /// Matched by ordinal comparison.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, CardInk> Terms = BuildTerms();

    /// <summary>
    /// Terms of several words whose spaces never wrap once they are claimed.
    /// </summary>
    private static readonly HashSet<string> Phrases = new HashSet<string>(StringComparer.Ordinal)
    {
        "Free Recruit",
        "Free Equip",
        "Spin all",
        "Max HP",
        "Ignite All Enemies",
        "Ignite All",
        "Legend Zone",
        "Main Deck",
        "Bounce all",
        "Poison All",
    };

    /// <summary>A card reads slightly different forms of each word.</summary>
    private static readonly string[] Inflections = { "", "s", "es", "d", "ed", "ing" };

    private const string Fast = "Fast";

    /// <summary>
    /// The quotation marks a printing may use, each with its closing mark.
    /// </summary>
    private static readonly (char Open, char Close)[] QuoteMarks =
    {
        ('"', '"'), ('“', '”'), ('«', '»'), ('„', '“'), ('「', '」'), ('『', '』'), ('‘', '’'),
    };

    private static readonly Dictionary<GameLanguage, Matcher> Matchers = new Dictionary<GameLanguage, Matcher>();

    /// <summary>
    /// The card words and their ink, together with the inflected forms a card prints,
    /// each taking the ink of the word it inflects.
    /// </summary>
    private static Dictionary<string, CardInk> BuildTerms()
    {
        Dictionary<string, CardInk> table = new Dictionary<string, CardInk>(StringComparer.Ordinal);
        foreach (string each in new[] { "Archive", "Reserve", "Legend Zone", "hand", "Main Deck" })
            table[each] = CardInk.Bold;
        foreach (string each in new[] { "Free Recruit", "Free Equip", "Spin all", "Max HP",
                                        "Ignite All Enemies", "Ignite All", "Bounce all", "Poison All" })
            table[each] = CardInk.Bold;
        foreach (string each in new[] { "Target", "Search", "Recruit", "Resurrect", "Reanimate",
                                        "Recycle", "Sacrifice", "Spin", "Equip", "Kill", "Deal", "Heal",
                                        "Attack", "Counter", "Bury", "Stack", "Discard", "Cleanse",
                                        "Burn", "Ignite", "Refund", "Bounce", "Steal", "Exile", "Mill",
                                        "Scry", "Clairvoyance", "Place", "Draw", "Freeze", "Frostbite",
                                        "Poison", "Dump", "Swap" })
            table[each] = CardInk.Bold;
        foreach (string each in new[] { "Golden", "Immune", "Immortal", "Lifesteal", "Fragile",
                                        "Discounted", "Damaged", "Status", "Statuses", "Overrun",
                                        "Overheal", "Cleave", "Alone", "negated", "Henceforth", "Muted" })
            table[each] = CardInk.Bold;
        foreach (string each in new[] { "ATK", "HP", "Beast", "Machine", "Warrior", "Draconic",
                                        "Mage", "Elemental", "Angel", "Demon", "Gold", "Mana",
                                        "Universal", "Fury", "Sparks", "Bounty", "Legend" })
            table[each] = CardInk.Bold;
        foreach (string each in new[] { "Equipment", "Spell", "Trap", "Arena", "Wish" })
            table[each] = CardInk.Italic;
        table[Fast] = CardInk.BoldItalic;
        // Inflected forms take the ink of the word they inflect.
        foreach (string each in new[] { "Recruited", "Sacrificed", "Ignited", "Beasts", "Machines",
                                        "Warriors", "Draconics", "Mages", "Elementals", "Angels",
                                        "Demons", "Spells", "Traps", "Arenas", "Wishes", "Legends",
                                        "Poisoned", "Dumped" })
            table[each] = table[Stem(each, table)];
        // "Frozen" has no regular ending, so it is given the ink of "Freeze" directly.
        table["Frozen"] = table["Freeze"];
        return table;
    }

    /// <summary>
    /// The word an inflection is of. Throws rather than guesses when no term underlies it.
    /// </summary>
    private static string Stem(string inflected, Dictionary<string, CardInk> terms)
    {
        // "es" is tried before "s" and "ed" before "d", so "Wishes" gives "Wish". Because the stem
        // must already be a term, "Beasts" gives "Beast" even though "Beast" ends with "es".
        foreach (string ending in new[] { "es", "ed", "s", "d" })
        {
            if (!inflected.EndsWith(ending, StringComparison.Ordinal))
                continue;
            string stem = inflected.Substring(0, inflected.Length - ending.Length);
            if (terms.ContainsKey(stem))
                return stem;
        }
        throw new InvalidOperationException(inflected + " inflects no term");
    }

    public static StyledCardText Style(string rulesText, GameLanguage language)
    {
        PrintedText printed = RulesMarkup.Parse(rulesText ?? string.Empty);
        IReadOnlyDictionary<string, string> words = Narration.CardWords(language);
        Matcher matcher = MatcherFor(language);
        List<string> requirements = new List<string>();
        foreach (string english in printed.Requirements)
            requirements.Add(Translated(english, words, language));
        List<StyledEffect> effects = new List<StyledEffect>();
        foreach (PrintedEffect effect in printed.Effects)
            effects.Add(new StyledEffect(effect.Trigger, Paragraphs(effect.Lines, words, language, matcher)));
        return new StyledCardText(requirements, effects);
    }

    /// <summary>
    /// The same text as HTML: bold as <b>, italic as <i>, and a break between paragraphs.
    /// </summary>
    public static string Html(StyledEffect effect)
    {
        StringBuilder html = new StringBuilder();
        for (int index = 0; index < effect.Paragraphs.Count; index += 1)
        {
            // The break goes between paragraphs only, never before the first or after the last.
            if (index > 0)
                html.Append("<br>");
            AppendRuns(html, effect.Paragraphs[index].Runs);
        }
        return html.ToString();
    }

    /// <summary>
    /// <see cref="Html"/>, escaped and glued, with bulleted paragraphs as the items of a
    /// <c>&lt;ul&gt;</c> list.
    /// </summary>
    public static string SiteHtml(StyledEffect effect, GameLanguage language)
    {
        StringBuilder html = new StringBuilder();
        bool inList = false;
        foreach (StyledParagraph paragraph in effect.Paragraphs)
        {
            // Consecutive bulleted paragraphs share one <ul>. A plain paragraph closes the list,
            // and the list is also closed at the end.
            if (paragraph.Bullet && !inList) { html.Append("<ul>"); inList = true; }
            else if (!paragraph.Bullet && inList) { html.Append("</ul>"); inList = false; }
            IReadOnlyList<StyledRun> runs = Glued(paragraph.Runs, language);
            if (paragraph.Bullet) { html.Append("<li>"); AppendRuns(html, runs, escaped: true); html.Append("</li>"); }
            else AppendRuns(html, runs, escaped: true);
        }
        if (inList) html.Append("</ul>");
        return html.ToString();
    }

    /// <summary>
    /// The runs with their unbreakable spaces made non-breaking: the spaces of an unbroken run
    /// and any space right after a digit. In a language written without spaces, a digit
    /// followed directly by a letter also gets a word joiner.
    /// </summary>
    public static IReadOnlyList<StyledRun> Glued(IReadOnlyList<StyledRun> runs, GameLanguage language)
    {
        StringBuilder whole = new StringBuilder();
        foreach (StyledRun run in runs) whole.Append(run.Text);
        string text = whole.ToString();
        bool unspaced = !CardStyler.Spaced(language);
        List<StyledRun> glued = new List<StyledRun>();
        // offset maps each run's local index to its position in the whole paragraph text.
        int offset = 0;
        foreach (StyledRun run in runs)
        {
            StringBuilder buffer = new StringBuilder();
            for (int index = 0; index < run.Text.Length; index += 1)
            {
                char each = run.Text[index];
                int at = offset + index;
                // DigitTokenBefore reads the whole paragraph's text, so a space that starts a run
                // after one ending in a digit is still glued.
                if (each == ' ' && (run.Unbroken || DigitTokenBefore(text, at)))
                {
                    buffer.Append('\u00A0');
                    continue;
                }
                buffer.Append(each);
                // The word joiner goes only inside text written without spaces, and only between a
                // digit and a following non-digit that is not a space. For "3枚", it goes between
                // "3" and "枚".
                if (unspaced && char.IsDigit(each) && at + 1 < text.Length
                    && !char.IsDigit(text[at + 1]) && text[at + 1] != ' ')
                    buffer.Append('\u2060');
            }
            glued.Add(new StyledRun(buffer.ToString(), run.Ink, run.Unbroken));
            // offset moves by the original run length, not the glued one, so it keeps matching
            // text after a word joiner is added.
            offset += run.Text.Length;
        }
        return glued;
    }

    /// <summary>
    /// <see cref="Glued"/> for a single plain text.
    /// </summary>
    public static string GluedText(string text, GameLanguage language)
    {
        return Glued(new[] { new StyledRun(text, CardInk.Regular, unbroken: false) }, language)[0].Text;
    }

    /// <summary>
    /// Whether the space at <paramref name="space"/> follows a digit, so a count never wraps
    /// away from what it counts.
    /// </summary>
    private static bool DigitTokenBefore(string text, int space)
    {
        return space > 0 && char.IsDigit(text[space - 1]);
    }

    private static void AppendRuns(StringBuilder html, IReadOnlyList<StyledRun> runs, bool escaped = false)
    {
        foreach (StyledRun run in runs)
        {
            string text = escaped ? Escaped(run.Text) : run.Text;
            switch (run.Ink)
            {
                case CardInk.Bold:
                    html.Append("<b>").Append(text).Append("</b>");
                    break;
                case CardInk.Italic:
                    html.Append("<i>").Append(text).Append("</i>");
                    break;
                case CardInk.BoldItalic:
                    html.Append("<b><i>").Append(text).Append("</i></b>");
                    break;
                default:
                    html.Append(text);
                    break;
            }
        }
    }

    private static string Escaped(string text)
    {
        // "&" is replaced first. Doing it later would turn the "&" of "&lt;" into "&amp;lt;".
        return text.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");
    }

    private static string Translated(string english, IReadOnlyDictionary<string, string> words, GameLanguage language)
    {
        string translation;
        return language == GameLanguage.English || !words.TryGetValue(english, out translation) ? english : translation;
    }

    /// <summary>An effect's lines as paragraphs: a quest, a choice with its options, or one reflowed paragraph.</summary>
    private static List<StyledParagraph> Paragraphs(
        IReadOnlyList<string> lines, IReadOnlyDictionary<string, string> words, GameLanguage language,
        Matcher matcher)
    {
        List<StyledParagraph> paragraphs = new List<StyledParagraph>();
        // Only a choice heading on the first line makes a choice. Otherwise the lines are checked
        // for a quest.
        bool choice = lines.Count > 0 && IsChoice(lines[0]);
        if (!choice)
        {
            QuestPart[] parts = QuestText.Parts(lines);
            if (Array.IndexOf(parts, QuestPart.Heading) >= 0)
                return Quest(lines, parts, words, language, matcher);
        }

        // One paragraph, reflowed from the printed lines.
        string text = lines.Count > 0 ? lines[0] : string.Empty;
        string said = lines.Count > 0 ? Translated(lines[0], words, language) : string.Empty;
        for (int index = 1; index < lines.Count; index += 1)
        {
            // A choice keeps only its heading in the first paragraph. Its options become separate
            // bulleted paragraphs below.
            if (choice) break;
            text = text + " " + lines[index];
            // The English is always joined with a space for matching, but the translation uses
            // Joiner. Japanese and Chinese lines are joined directly.
            said = said + Joiner(language) + Translated(lines[index], words, language);
        }
        paragraphs.Add(new StyledParagraph(false, Runs(text, said, language, matcher)));

        // A choice's options follow its heading, each on its own bulleted line.
        if (choice)
        {
            for (int index = 1; index < lines.Count; index += 1)
                paragraphs.Add(new StyledParagraph(
                    true, Runs(lines[index], Translated(lines[index], words, language), language, matcher)));
        }
        return paragraphs;
    }

    /// <summary>
    /// A quest's parts, which do not flow into one another the way an effect's lines do.
    ///
    /// An objective or a reward starts a new paragraph, closing whatever was running; the other
    /// lines run on into the paragraph before them. An objective's paragraph is bulleted, and a
    /// reward's leading word is passed on to be set bold.
    /// </summary>
    private static List<StyledParagraph> Quest(
        IReadOnlyList<string> lines, QuestPart[] parts, IReadOnlyDictionary<string, string> words,
        GameLanguage language, Matcher matcher)
    {
        List<StyledParagraph> paragraphs = new List<StyledParagraph>();
        string paragraph = null;
        string said = null;
        int lead = 0;
        bool bulleted = false;
        for (int index = 0; index < lines.Count; index += 1)
        {
            string each = Translated(lines[index], words, language);
            bool opens = parts[index] == QuestPart.Objective || parts[index] == QuestPart.Reward;
            // An objective or reward closes the running paragraph. A heading or other line only
            // starts one when nothing is running.
            if (paragraph != null && opens)
            {
                paragraphs.Add(new StyledParagraph(bulleted, Runs(paragraph, said, language, matcher, lead)));
                paragraph = null;
            }
            if (paragraph == null)
            {
                paragraph = lines[index];
                said = each;
                bulleted = parts[index] == QuestPart.Objective;
                // The reward word's length is taken from the translated line, since Runs measures
                // against the translated text.
                lead = parts[index] == QuestPart.Reward ? QuestText.RewardWord(each) : 0;
                continue;
            }
            paragraph = paragraph + " " + lines[index];
            said = said + Joiner(language) + each;
        }
        if (paragraph != null)
            paragraphs.Add(new StyledParagraph(bulleted, Runs(paragraph, said, language, matcher, lead)));
        return paragraphs;
    }

    private static string Joiner(GameLanguage language)
    {
        return language == GameLanguage.Japanese || language == GameLanguage.SimplifiedChinese
            ? string.Empty : " ";
    }

    /// <summary>
    /// Whether an English line is a choice's heading: "Choose", a count in digits, and a colon.
    /// </summary>
    private static bool IsChoice(string english)
    {
        if (!english.StartsWith("Choose ", StringComparison.Ordinal)
            || !english.EndsWith(":", StringComparison.Ordinal))
            return false;
        // Strips "Choose " and the trailing colon. "Choose 2:" leaves "2". "Choose :" leaves
        // nothing, so it is not a choice.
        string count = english.Substring("Choose ".Length, english.Length - "Choose ".Length - 1);
        return count.Length > 0 && IsDigits(count);
    }

    private static bool IsDigits(string text)
    {
        foreach (char each in text)
        {
            // Only ASCII digits count here, unlike char.IsDigit elsewhere.
            if (each < '0' || each > '9')
                return false;
        }
        return true;
    }

    private static List<StyledRun> Runs(string english, string said, GameLanguage language, Matcher matcher, int lead = 0)
    {
        List<Claim> claims = new List<Claim>();
        // Where the text after a flag or a lead begins.
        int from = 0;

        // A choice heading is one bold, unbroken run, with no flag, quote, term or reminder inside
        // it.
        if (IsChoice(english))
        {
            List<StyledRun> choice = new List<StyledRun>();
            choice.Add(new StyledRun(said, CardInk.Bold, unbroken: true));
            return choice;
        }

        // A leading flag claims its written text through its colon.
        CardInk flagInk;
        int flagLength = FlagLength(english, said, out flagInk);
        // Without a flag, a quest reward's leading word is bold.
        if (flagLength == 0 && lead > 0 && lead <= said.Length) { flagLength = lead; flagInk = CardInk.Bold; }
        if (flagLength > 0)
        {
            claims.Add(new Claim { Start = 0, End = flagLength, Ink = flagInk, Unbroken = true });
            from = flagLength;
        }

        // Quoted text.
        List<Claim> quotes = Quotes(said, from);
        claims.AddRange(quotes);

        // The card's terms, in the language the card speaks, outside the quotes.
        claims.AddRange(matcher.Claims(said, from, quotes));

        // Reminders are judged against the English where its parentheses line up.
        claims.Sort(delegate(Claim left, Claim right) { return left.Start.CompareTo(right.Start); });
        List<Claim> reminders = Reminders(english, said, from, language);

        SortedSet<int> cuts = new SortedSet<int>();
        cuts.Add(0);
        cuts.Add(said.Length);
        foreach (Claim claim in claims)
        {
            cuts.Add(claim.Start);
            cuts.Add(claim.End);
        }
        foreach (Claim claim in reminders)
        {
            cuts.Add(claim.Start);
            cuts.Add(claim.End);
        }

        List<StyledRun> runs = new List<StyledRun>();
        int cursor = -1;
        foreach (int cut in cuts)
        {
            // cursor starts at -1 so the first cut (always 0) only sets the start. Each later cut
            // closes the run between the two cuts.
            if (cursor >= 0 && cut > cursor)
            {
                CardInk ink = CardInk.Regular;
                bool unbroken = false;
                foreach (Claim claim in claims)
                {
                    // Claims were sorted by Start and never overlap, so at most one claim covers a
                    // run. The first claim found gives both its ink and its unbroken flag.
                    if (claim.Start <= cursor && claim.End >= cut)
                    {
                        ink = claim.Ink;
                        unbroken = claim.Unbroken;
                        break;
                    }
                }

                // A reminder is italic on top of whatever ink it would have had.
                foreach (Claim reminder in reminders)
                {
                    // Reminders come from a separate pass and can overlap claims. This is why they
                    // change the ink and are not claims themselves.
                    if (reminder.Start <= cursor && reminder.End >= cut)
                        ink = Italicised(ink);
                }

                runs.Add(new StyledRun(said.Substring(cursor, cut - cursor), ink, unbroken));
            }
            cursor = cut;
        }
        return runs;
    }

    private static CardInk Italicised(CardInk ink)
    {
        return ink == CardInk.Bold || ink == CardInk.BoldItalic ? CardInk.BoldItalic : CardInk.Italic;
    }

    /// <summary>The written length of a leading flag, 0 where there is none.</summary>
    private static int FlagLength(string english, string said, out CardInk ink)
    {
        ink = CardInk.Regular;
        foreach (string flag in new[] { "(Fast):", "(Mandatory):", "Mandatory:" })
        {
            if (!english.StartsWith(flag, StringComparison.Ordinal)) continue;
            ink = CardInk.BoldItalic;
            // The flag's own length only when the text is the English itself; otherwise
            // through the written colon.
            return ThroughColon(said, english == said ? flag.Length : -1);
        }
        if (english.StartsWith("(∞):", StringComparison.Ordinal))
        {
            ink = CardInk.Bold;
            return ThroughColon(said, english == said ? "(∞):".Length : -1);
        }
        return 0;
    }

    /// <summary>The known length when there is one, otherwise through the first colon
    /// (plain or full-width) within the first 40 characters, or 0.</summary>
    private static int ThroughColon(string said, int known)
    {
        if (known > 0) return known;
        // Only the first 40 characters are searched, so a colon later in a long line is not taken
        // for a flag's end. Returns 0 if none is found.
        for (int index = 0; index < said.Length && index < 40; index += 1)
            if (said[index] == ':' || said[index] == '\uFF1A') return index + 1;
        return 0;
    }

    private static List<Claim> Quotes(string said, int from)
    {
        List<Claim> spans = new List<Claim>();
        int cursor = from;
        while (cursor < said.Length)
        {
            int close = -1;
            char closing = '\0';
            foreach ((char Open, char ClosingChar) mark in QuoteMarks)
            {
                if (said[cursor] == mark.Open)
                {
                    closing = mark.ClosingChar;
                    close = said.IndexOf(closing, cursor + 1);
                    break;
                }
            }

            // An opening mark with no close in the rest of the text gives close = -1 and is
            // skipped, so a lone mark italicises nothing. For ('"','"') the search starts after
            // the opener, so the opener cannot close itself.
            if (close > cursor)
            {
                spans.Add(new Claim { Start = cursor, End = close + 1, Ink = CardInk.Italic });
                cursor = close + 1;
            }
            else
            {
                cursor += 1;
            }
        }
        return spans;
    }

    /// <summary>
    /// Every parenthesised span that reads as a reminder, italicised.
    ///
    /// Where the translated text has as many parentheses as the English, a reminder is one
    /// whose English opens with a capital. Otherwise the translated text decides: a capital
    /// after its opening parenthesis, or, in a language without capitals, a span longer than
    /// four characters.
    /// </summary>
    private static List<Claim> Reminders(string english, string said, int from, GameLanguage language)
    {
        List<System.ValueTuple<int, int>> written = Parentheses(said, from);
        // The English is scanned after its own flag, not after said's. A flag like "(Fast):" is
        // left out, so its parentheses are not counted as a reminder.
        List<System.ValueTuple<int, int>> judged = Parentheses(english, FlagSkip(english));
        List<Claim> spans = new List<Claim>();
        for (int index = 0; index < written.Count; index += 1)
        {
            bool reminder;
            // The English can only judge when both texts have the same number of parenthesised
            // spans, so they can be matched by index.
            if (written.Count == judged.Count)
                reminder = CapitalAfter(english, judged[index].Item1);
            else
                reminder = CapitalAfter(said, written[index].Item1)
                    || !Cased(language) && written[index].Item2 - written[index].Item1 > 4;
            if (reminder)
                spans.Add(new Claim { Start = written[index].Item1, End = written[index].Item2, Ink = CardInk.Italic });
        }
        return spans;
    }

    private static int FlagSkip(string english)
    {
        CardInk ink;
        return FlagLength(english, english, out ink);
    }

    private static bool CapitalAfter(string text, int open)
    {
        int cursor = open + 1;
        while (cursor < text.Length && char.IsWhiteSpace(text[cursor]))
            cursor += 1;
        return cursor < text.Length && char.IsUpper(text[cursor]);
    }

    private static List<System.ValueTuple<int, int>> Parentheses(string text, int from)
    {
        List<System.ValueTuple<int, int>> spans = new List<System.ValueTuple<int, int>>();
        for (int index = from; index < text.Length; index += 1)
        {
            // Full-width parentheses pair only with full-width ones, and ASCII only with ASCII.
            if (text[index] != '(' && text[index] != '\uFF08') continue;
            char close = text[index] == '(' ? ')' : '\uFF09';
            int stop = text.IndexOf(close, index + 1);
            // An unclosed parenthesis runs to the end of the text, and the scan stops there.
            if (stop < 0) stop = text.Length - 1;
            spans.Add(new System.ValueTuple<int, int>(index, stop + 1));
            index = stop;
        }
        return spans;
    }

    /// <summary>Whether a language writes capital letters at all.</summary>
    public static bool Cased(GameLanguage language)
    {
        return language != GameLanguage.Japanese && language != GameLanguage.Korean && language != GameLanguage.SimplifiedChinese;
    }

    /// <summary>Whether a language separates its words by spaces.</summary>
    public static bool Spaced(GameLanguage language)
    {
        return language != GameLanguage.Japanese && language != GameLanguage.SimplifiedChinese;
    }

    private static Matcher MatcherFor(GameLanguage language)
    {
        Matcher matcher;
        if (!Matchers.TryGetValue(language, out matcher))
        {
            // Each matcher is built once per language and then reused, so later changes to the
            // translations are not picked up. The cache is a plain Dictionary with no locking.
            matcher = new Matcher(language);
            Matchers[language] = matcher;
        }
        return matcher;
    }

    private struct Claim
    {
        public int Start;
        public int End;
        public CardInk Ink;
        public bool Unbroken;
    }

    /// <summary>
    /// Finds the card's terms in one language's rendering of its text, longest first.
    ///
    /// English matches a term's inflected forms and inks it only when it is capitalised.
    /// Other languages match the translated term exactly.
    /// </summary>
    private sealed class Matcher
    {
        private readonly bool english;
        private readonly bool spaced;
        private readonly List<(string Term, CardInk Ink, bool Phrase, bool Always)> terms
            = new List<(string, CardInk, bool, bool)>();

        public Matcher(GameLanguage language)
        {
            english = language == GameLanguage.English;
            // Korean counts as spaced in Spaced but not here. Korean term matching does not check
            // word edges, so a term inside a longer word is claimed.
            spaced = language != GameLanguage.Japanese && language != GameLanguage.Korean && language != GameLanguage.SimplifiedChinese;
            IReadOnlyDictionary<string, string> words = Narration.CardWords(language);
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (KeyValuePair<string, CardInk> term in CardStyler.Terms)
            {
                string word = term.Key;
                if (!english)
                {
                    // A term with no translation, or an empty one, is never matched in that
                    // language.
                    if (!words.TryGetValue(term.Key, out word) || string.IsNullOrEmpty(word))
                        continue;
                }
                // Two English terms can share one translation. Only the first one met keeps that
                // word, and the order follows the Terms dictionary.
                if (!seen.Add(word))
                    continue;
                // In a translation, any word with an inner space counts as a phrase, even when its
                // English term is a single word.
                bool phrase = CardStyler.Phrases.Contains(term.Key) || (!english && word.IndexOf(' ') > 0);
                bool always = english && term.Key == "hand";
                terms.Add((word, term.Value, phrase, always));
            }
            terms.Sort(delegate((string Term, CardInk Ink, bool Phrase, bool Always) left,
                                (string Term, CardInk Ink, bool Phrase, bool Always) right)
            {
                // Longest first, so "Ignite All Enemies" is tried before "Ignite All" and
                // "Ignite", and the first match in ClaimAt is the longest one.
                return right.Term.Length.CompareTo(left.Term.Length);
            });
        }

        public List<Claim> Claims(string said, int from, List<Claim> quotes)
        {
            List<Claim> claims = new List<Claim>();
            int start = from;
            while (start < said.Length)
            {
                // A position inside a quote is skipped one character at a time, so no term claim
                // can overlap a quote claim.
                if (Inside(quotes, start))
                {
                    start += 1;
                    continue;
                }
                // A term is read from its beginning, not from wherever one appears inside a word.
                if (spaced && start > 0)
                {
                    // English also treats an apostrophe as part of a word, so a term right after
                    // one is not read. JoinsBefore ignores apostrophes, so a term after an elision
                    // such as "l'" still matches.
                    bool joined = english ? IsWordChar(said[start - 1]) : JoinsBefore(said[start - 1]);
                    if (joined)
                    {
                        start += 1;
                        continue;
                    }
                }
                Claim? claim = ClaimAt(said, start);
                if (claim != null)
                {
                    claims.Add(claim.Value);
                    // Matching picks up at the claim's end, so claims never overlap each other.
                    start = claim.Value.End;
                    continue;
                }
                start += 1;
            }
            return claims;
        }

        private Claim? ClaimAt(string said, int at)
        {
            foreach ((string Term, CardInk Ink, bool Phrase, bool Always) term in terms)
            {
                if (english)
                {
                    // EnglishMatch compares the first letter without regard to case, so "target"
                    // matches "Target" and is then claimed as Regular below.
                    int length = EnglishMatch(said, at, term.Term);
                    if (length <= 0)
                        continue;
                    bool capital = char.IsUpper(said[at]) || term.Always;
                    return new Claim
                    {
                        Start = at,
                        End = at + length,
                        Ink = capital ? term.Ink : CardInk.Regular,
                        Unbroken = capital && term.Phrase
                    };
                }

                if (string.CompareOrdinal(said, at, term.Term, 0, term.Term.Length) != 0)
                    continue;
                int end = at + term.Term.Length;
                // In a spaced language, a term that runs on into a longer word is not claimed.
                if (spaced && end < said.Length && JoinsAfter(said[end]))
                {
                    continue;
                }
                return new Claim { Start = at, End = end, Ink = term.Ink, Unbroken = term.Phrase };
            }
            return null;
        }

        /// <summary>
        /// The length of the longest form of the term at <paramref name="at"/> -- the term itself
        /// or one of its inflections -- that is not followed by more of a word; 0 where none is.
        /// </summary>
        private static int EnglishMatch(string said, int at, string term)
        {
            if (at + term.Length > said.Length)
                return 0;
            if (char.ToLowerInvariant(said[at]) != char.ToLowerInvariant(term[0]))
                return 0;
            if (string.CompareOrdinal(said, at + 1, term, 1, term.Length - 1) != 0)
                return 0;
            // An acronym keeps its own case.
            if (term.Length > 1 && char.IsUpper(term[1]) && said[at] != term[0])
                return 0;
            int length = 0;
            foreach (string ending in Inflections)
            {
                // A doubled last letter only goes before an ending that does not start with 's'.
                foreach (string doubled in new[] { string.Empty, term.Substring(term.Length - 1) })
                {
                    // The ending is doubled only before "ed" or "ing", e.g. "Mill"+"l"+"ed" would
                    // need "Millled"; for a term ending in "t", "Target"+"t"+"ed" gives
                    // "Targetted". A doubled letter with no ending is skipped, since it would just
                    // repeat the bare term.
                    if (doubled.Length > 0 && (ending.Length == 0 || ending[0] == 's'))
                        continue;
                    string form = doubled + ending;
                    int next = at + term.Length + form.Length;
                    if (next > said.Length) continue;
                    if (string.CompareOrdinal(said, at + term.Length, form, 0, form.Length) != 0) continue;
                    // A form that runs on into more of a word does not count, so "Spin" is not
                    // read from "Spinner".
                    if (next < said.Length && IsWordChar(said[next]))
                        continue;
                    // Every ending is tried and the longest form that fits wins, so "Recruiting"
                    // (10) beats "Recruit" (7).
                    length = Math.Max(length, term.Length + form.Length);
                }
            }
            return length;
        }

        private static bool Inside(List<Claim> spans, int at)
        {
            foreach (Claim span in spans)
            {
                if (at >= span.Start && at < span.End)
                    return true;
            }
            return false;
        }
    }

    /// <summary>Text a word could continue.</summary>
    private static bool IsWordChar(char each)
    {
        return char.IsLetterOrDigit(each) || each == '-' || each == '\'' || each == '\u2019';
    }

    private static bool JoinsBefore(char each)
    {
        return char.IsLetterOrDigit(each) || each == '-';
    }

    private static bool JoinsAfter(char each)
    {
        return char.IsLetterOrDigit(each) || each == '\'' || each == '\u2019';
    }
}
