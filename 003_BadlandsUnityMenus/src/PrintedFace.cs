using System;
using System.Collections.Generic;
using System.Text;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// What a printing says on its face in the menus, in the player's language: its name, its
    /// kind and tribes, what it requires, each of its effects with the catalogue's keywords set in
    /// bold, its resource and its figures. Every word is read again on each ask, so a face put
    /// through <see cref="MenuWords"/> follows a change of language.
    /// </summary>
    public sealed class PrintedFace
    {
        private readonly IReadOnlyList<string> keywords;

        public PrintedFace(CatalogueEntry printing, IReadOnlyList<string> keywords)
        {
            Printing = printing ?? throw new ArgumentNullException(nameof(printing));
            this.keywords = Ordered(keywords);
            EffectTriggers = Triggers(RulesMarkup.Parse(printing.RulesText ?? string.Empty));
        }

        /// <summary>The printing shown.</summary>
        public CatalogueEntry Printing { get; }

        /// <summary>Text set in capitals as the current language writes them; null is empty.</summary>
        public static string Caps(string text) =>
            (text ?? string.Empty).ToUpper(MenuWords.CultureOf(MenuWords.Language));

        /// <summary>Keywords longest first, so a long keyword is set before a shorter one inside it.</summary>
        public static IReadOnlyList<string> Ordered(IReadOnlyList<string> keywords)
        {
            var ordered = new List<string>();
            if (keywords != null)
                foreach (var keyword in keywords)
                    if (!string.IsNullOrEmpty(keyword) && !ordered.Contains(keyword)) ordered.Add(keyword);
            ordered.Sort((a, b) => b.Length != a.Length ? b.Length - a.Length : string.CompareOrdinal(a, b));
            return ordered;
        }

        /// <summary>A kind's word, in capitals.</summary>
        public static string KindWord(CardKind kind) => Caps(Narration.Word(kind));

        public string Name => Caps(MenuWords.CardName(Printing.Name));

        /// <summary>The kind, then each tribe the printing belongs to.</summary>
        public string Taxonomy
        {
            get
            {
                var words = new List<string> { KindWord(Printing.Kind) };
                if (Printing.Stats?.Subtypes != null)
                    foreach (var tribe in Printing.Stats.Subtypes) words.Add(Caps(Narration.Word(tribe)));
                return string.Join(" · ", words);
            }
        }

        /// <summary>The lines before any effect, one to a line; empty when it requires nothing.</summary>
        public string Requirements => string.Join("\n", Said().Requirements);

        public string Serial => Printing.Metadata?.Serial ?? string.Empty;

        public string Artist => Caps(Printing.Metadata?.Artist);

        public string SetCode => Printing.Metadata?.SetCode ?? string.Empty;

        /// <summary>The resource the printing costs, as a word.</summary>
        public string ResourceWord => Caps(Narration.Word(Printing.ResourceType));

        public int ResourceValue => Printing.ResourceValue;

        /// <summary>The colour its resource is drawn in; null for a resource with no colour of its own.</summary>
        public ResourceColour? Colour
        {
            get
            {
                switch (Printing.ResourceType)
                {
                    case ResourceType.Mana: return ResourceColour.Mana;
                    case ResourceType.Fury: return ResourceColour.Meat;
                    case ResourceType.Gold: return ResourceColour.Gold;
                    case ResourceType.Sparks: return ResourceColour.Cogs;
                    default: return null;
                }
            }
        }

        /// <summary>Whether the figure is a bounty rather than a cost; no kind in the catalogue carries one.</summary>
        public bool IsBounty => false;

        /// <summary>Attack, for the kinds that fight.</summary>
        public int? Atk => Fights ? Printing.Stats?.BaseAtk : null;

        /// <summary>Hit points, for the kinds that fight.</summary>
        public int? MaxHp => Fights ? Printing.Stats?.BaseMaxHp : null;

        /// <summary>The trigger of each effect, in the order printed.</summary>
        public IReadOnlyList<Trigger> EffectTriggers { get; }

        /// <summary>
        /// One effect's lines in the card language, each with the part it plays, keywords in bold;
        /// empty past the last effect.
        /// </summary>
        public WrittenLine[] EffectLines(int effect)
        {
            var said = Said().Effects;
            if (effect < 0 || effect >= said.Count) return new WrittenLine[0];
            var english = RulesMarkup.Parse(Printing.RulesText ?? string.Empty).Effects;
            return QuestText.Written(effect < english.Count ? english[effect].Lines : null, said[effect].Lines, Bold);
        }

        /// <summary>One effect's lines as one text.</summary>
        public string EffectText(int effect)
        {
            var lines = EffectLines(effect);
            var text = new StringBuilder();
            for (int line = 0; line < lines.Length; line++)
            {
                if (line > 0) text.Append('\n');
                text.Append(lines[line].Text);
            }
            return text.ToString();
        }

        private bool Fights => Printing.Kind == CardKind.Creature || Printing.Kind == CardKind.LegendaryCreature;

        private PrintedText Said() => RulesMarkup.Parse(Narration.CardText(Printing.RulesText ?? string.Empty));

        private static IReadOnlyList<Trigger> Triggers(PrintedText text)
        {
            var triggers = new List<Trigger>();
            foreach (var effect in text.Effects) triggers.Add(effect.Trigger);
            return triggers;
        }

        /// <summary>Sets each keyword, in the card language, in bold where it stands as a whole word.</summary>
        private string Bold(string line)
        {
            if (string.IsNullOrEmpty(line)) return line ?? string.Empty;
            var bold = new bool[line.Length];
            foreach (var keyword in keywords)
            {
                var word = MenuWords.CardName(keyword);
                if (string.IsNullOrEmpty(word)) continue;
                for (int at = line.IndexOf(word, StringComparison.OrdinalIgnoreCase); at >= 0;
                    at = line.IndexOf(word, at + word.Length, StringComparison.OrdinalIgnoreCase))
                {
                    bool whole = (at == 0 || !char.IsLetter(line[at - 1]))
                        && (at + word.Length == line.Length || !char.IsLetter(line[at + word.Length]));
                    if (!whole || Array.IndexOf(bold, true, at, word.Length) >= 0) continue;
                    for (int i = at; i < at + word.Length; i++) bold[i] = true;
                }
            }
            var written = new StringBuilder();
            for (int i = 0; i < line.Length; i++)
            {
                if (bold[i] && (i == 0 || !bold[i - 1])) written.Append("<b>");
                written.Append(line[i]);
                if (bold[i] && (i == line.Length - 1 || !bold[i + 1])) written.Append("</b>");
            }
            return written.ToString();
        }
    }
}
