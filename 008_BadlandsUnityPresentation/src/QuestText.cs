using System;
using System.Collections.Generic;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>One written line of a quest, with the part it plays.</summary>
    public readonly struct WrittenLine
    {
        public WrittenLine(QuestPart part, string text)
        {
            Part = part;
            Text = text ?? string.Empty;
        }

        public QuestPart Part { get; }

        public string Text { get; }

        /// <summary>Whether the line is drawn with a bullet in front of it: objectives are.</summary>
        public bool Bullet => Part == QuestPart.Objective;
    }

    /// <summary>
    /// A quest cut down to its objectives, their targets and its reward. <see cref="Objectives"/>
    /// reads the said (translated) side and <see cref="Targets"/> reads the English.
    /// </summary>
    public sealed class QuestText
    {
        private QuestText(string[] objectives, int[] targets, string reward, bool rewardsReserve)
        {
            Objectives = objectives;
            Targets = targets;
            Reward = reward;
            RewardsReserve = rewardsReserve;
        }

        /// <summary>What each objective says, in the quest's own order, with a trailing full stop
        /// dropped; one entry per row the caller holds, empty for a row past the quest's
        /// objectives.</summary>
        public string[] Objectives { get; }

        /// <summary>What each objective asks, in the same order as <see cref="Objectives"/>: the
        /// first number in its English line, or one when it names no number.</summary>
        public int[] Targets { get; }

        /// <summary>The said reward line's words after its heading colon, with a trailing full
        /// stop dropped; empty when the quest has no reward line.</summary>
        public string Reward { get; }

        /// <summary>Whether the English reward line includes the word Reserve.</summary>
        public bool RewardsReserve { get; }

        /// <summary>
        /// Reads a quest once: which lines are objectives and which is the reward, what each
        /// objective wants, what it says, and what the reward grants. <paramref name="count"/> is
        /// the number of rows the caller holds.
        /// </summary>
        public static QuestText Of(string english, string said, int count)
        {
            string[] asked = Lines(english);
            string[] told = Lines(said);
            // When the translated text has a different line count, its lines cannot be matched to
            // the English roles, so the English is used for both.
            if (told.Length != asked.Length) told = asked; // a text that does not line up falls back to the English
            // Roles come from the English lines alone; translated headings and reward words are
            // never matched.
            QuestPart[] parts = Parts(asked);

            var shapes = new List<int>();
            int reward = -1;
            for (int line = 0; line < parts.Length; line++)
            {
                if (parts[line] == QuestPart.Objective) shapes.Add(line);
                else if (parts[line] == QuestPart.Reward) reward = line;
            }

            // Arrays are sized to the caller's rows, not to the quest's objectives; extra
            // objectives beyond count are dropped.
            string[] objectives = new string[count];
            int[] targets = new int[count];
            for (int objective = 0; objective < count; objective++)
            {
                bool listed = objective < shapes.Count;
                int at = listed ? shapes[objective] : -1;
                // Missing rows get empty text and a target of one.
                objectives[objective] = listed ? Stopped(told[at]) : string.Empty; // a row past the objectives says nothing
                targets[objective] = listed ? FirstNumber(asked[at]) : 1;
            }

            string chips = string.Empty;
            bool reserve = false;
            if (reward >= 0)
            {
                string rewardLine = told[reward];
                int word = RewardWord(rewardLine);
                // The reward text is taken from the translated line, while the Reserve check below
                // reads the English.
                chips = Stopped(rewardLine.Substring(word));
                reserve = asked[reward].IndexOf("Reserve", StringComparison.Ordinal) >= 0;
            }

            return new QuestText(objectives, targets, chips, reserve);
        }

        /// <summary>Which lines of an English quest are the heading, the objectives and the reward
        /// line. The heading is the first line ending "Quest:"; every line past it is an objective
        /// until the first line starting "Reward:". Without a heading no line is marked.</summary>
        public static QuestPart[] Parts(IReadOnlyList<string> english)
        {
            var parts = new QuestPart[english == null ? 0 : english.Count];
            int heading = -1;
            for (int line = 0; line < parts.Length; line++)
            {
                // Only the first heading line counts; lines above it stay unmarked.
                if ((english[line] ?? string.Empty).Trim().EndsWith(Heading, StringComparison.Ordinal)) { heading = line; break; }
            }
            if (heading < 0) return parts; // no heading line
            parts[heading] = QuestPart.Heading;
            for (int line = heading + 1; line < parts.Length; line++)
            {
                // Only the first reward line ends the objectives; later lines stay unmarked.
                if ((english[line] ?? string.Empty).Trim().StartsWith(RewardHead, StringComparison.Ordinal))
                {
                    parts[line] = QuestPart.Reward;
                    break;
                }
                parts[line] = QuestPart.Objective;
            }
            return parts;
        }

        /// <summary>Where the words of a reward's said line start: just past its first colon,
        /// half-width (:) or full-width (：). 0 when the line has no colon.</summary>
        public static int RewardWord(string said)
        {
            // The first colon of either width wins, so a colon inside the reward's own words is
            // not treated as its heading.
            int colon = string.IsNullOrEmpty(said) ? -1 : said.IndexOfAny(new[] { ':', '：' });
            return colon >= 0 ? colon + 1 : 0;
        }

        public static WrittenLine[] Written(IReadOnlyList<string> english, IReadOnlyList<string> said, Func<string, string> emphasised)
        {
            int count = said?.Count ?? 0;
            // Roles apply only when the English has exactly as many lines as the translated text;
            // otherwise every line stays unmarked and none is bulleted.
            QuestPart[] parts = english != null && english.Count == count ? Parts(english) : new QuestPart[count];
            var lines = new WrittenLine[count];
            for (int line = 0; line < count; line++)
            {
                string text = said[line] ?? string.Empty;
                // A reward line's heading is set in bold around the emphasised words, not through
                // the emphasis itself.
                int word = parts[line] == QuestPart.Reward ? RewardWord(text) : 0;
                // With word 0 the whole line is emphasised; this covers lines with no colon as
                // well as every line that is not the reward.
                lines[line] = new WrittenLine(parts[line],
                    word == 0
                        ? emphasised(text)
                        : "<b>" + text.Substring(0, word) + "</b>" + emphasised(text.Substring(word)));
            }
            return lines;
        }

        /// <summary>Whether any of the lines is drawn as a list, that is, whether at least one of
        /// them carries a bullet.</summary>
        public static bool Lists(IReadOnlyList<WrittenLine> lines)
        {
            if (lines != null)
            {
                foreach (WrittenLine line in lines) if (line.Bullet) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the element a row adds to its stack for a line: the words themselves, or for an
        /// objective a row holding a bullet label, styled with the words' own classes, and then the
        /// words.
        /// </summary>
        public static VisualElement Set(QuestPart part, Label words)
        {
            if (words == null) throw new ArgumentNullException(nameof(words));
            if (part != QuestPart.Objective) return words;
            var row = new VisualElement { pickingMode = PickingMode.Ignore };
            row.AddToClassList(ObjectiveClass);
            var bullet = new Label("\u2022") { pickingMode = PickingMode.Ignore };
            // The bullet copies the words' classes before the words get their own class, so it
            // matches their font and colour without taking the words' class.
            foreach (string look in words.GetClasses()) bullet.AddToClassList(look);
            bullet.AddToClassList(BulletClass);
            words.AddToClassList(WordsClass);
            row.Add(bullet);
            row.Add(words);
            return row;
        }

        /// <summary>The classes of an objective's row, its bullet and its words.</summary>
        public const string ObjectiveClass = "quest-objective";
        public const string BulletClass = "quest-objective__bullet";
        public const string WordsClass = "quest-objective__words";

        /// <summary>The ending of an English quest's heading line.</summary>
        private const string Heading = "Quest:";
        /// <summary>The opening of a quest's reward line.</summary>
        private const string RewardHead = "Reward:";

        /// <summary>An objective's bullet glyph.</summary>
        public const string Bullet = "•";

        /// <summary>The lines of a quest text, split at line feeds, trimmed, and with a leading
        /// markup tag dropped, so what is left is what would be drawn.</summary>
        private static string[] Lines(string text)
        {
            if (string.IsNullOrEmpty(text)) return new string[0];
            var lines = text.Split('\n');
            for (int line = 0; line < lines.Length; line++)
            {
                // A carriage return is removed first, so text with CRLF line ends splits the same
                // way as text with LF.
                string kept = lines[line].Trim('\r').Trim();
                if (kept.StartsWith("<", StringComparison.Ordinal))
                {
                    int close = kept.IndexOf('>');
                    // Only one leading tag is dropped; a closing tag later in the line stays.
                    if (close > 0) kept = kept.Substring(close + 1).Trim();
                }
                lines[line] = kept;
            }
            return lines;
        }

        /// <summary>The words trimmed, with one trailing full stop (. or 。) dropped.</summary>
        private static string Stopped(string words)
        {
            string kept = words.Trim();
            return kept.EndsWith(".", StringComparison.Ordinal) || kept.EndsWith("。", StringComparison.Ordinal)
                ? kept.Substring(0, kept.Length - 1) : kept;
        }

        /// <summary>The first run of digits in a line as a number, or one when there is none or
        /// it is zero.</summary>
        private static int FirstNumber(string line)
        {
            int start = 0;
            while (start < line.Length && !char.IsDigit(line[start])) start++;
            int value = 0;
            bool read = false;
            // Only ASCII digits are read, and a long run of digits can overflow int.
            while (start < line.Length && char.IsDigit(line[start])) { value = value * 10 + (line[start] - '0'); read = true; start++; }
            // A zero or absent number counts as one, so every target is at least one.
            return read && value > 0 ? value : 1;
        }
    }
}
