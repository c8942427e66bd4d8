using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;
using Object = UnityEngine.Object;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// <summary>
    /// Paragraph layout: turns one text's spans into positioned, shaped glyphs and breaks them
    /// into lines.
    ///
    /// - Kerning (pair adjustment) and typographic ligatures (substitution) come from the faces'
    ///   own feature tables, cached per face.
    /// - Advances and kerning are scaled from each face's point size to the setting size.
    /// - Line breaking keeps no-start and no-end punctuation with their neighbours, breaks at
    ///   spaces and inside letter compounds at hyphens and slashes, and, for Japanese and
    ///   Simplified Chinese, between CJK characters unless a digit precedes.
    /// </summary>
    public sealed class TextSetter
    {
        private readonly GameLanguage language;
        /// <summary>
        /// Set only for Japanese and Simplified Chinese; it enables breaks beside CJK characters,
        /// the adjacent punctuation trim and the half-em trim of an opening bracket at a line
        /// start.
        /// </summary>
        private readonly bool cjkBreaks;

        /// <summary>
        /// Single UTF-16 units checked against one-character texts; the no-break space appears in
        /// both sets, so no break opens or closes on it.
        /// </summary>
        private const string NoStart = ")]}»”’.,:;!?%‰、。，．：；？！）」』】〕〉》〙〗々ゝゞヽヾ・…‥〜\u00A0";
        private const string NoEnd = "([{«„“‘「『（【〔〈《〘〖\u00A0";
        /// <summary>
        /// Opening, closing and middle marks are the punctuation whose half-em spacing is trimmed
        /// when CJK breaks are on.
        /// </summary>
        private const string Opening = "「『（【〔〈《〘〖｛［";
        private const string Closing = "」』）】〕〉》〙〗｝］、。，．";
        private const string Middle = "・：；";

        public TextSetter(GameLanguage language)
        {
            this.language = language;
            cjkBreaks = language == GameLanguage.Japanese || language == GameLanguage.SimplifiedChinese;
        }

        // Pair adjustments per face, keyed by ordered glyph pair and stamped with the record count
        // they were built from; faces without records set solid.
        private static readonly Dictionary<FontAsset, (int, Dictionary<ulong, float>)> Kerning =
            new Dictionary<FontAsset, (int, Dictionary<ulong, float>)>();

        /// <summary>
        /// Ligature records per face grouped by first component glyph, stamped with the record
        /// count so a table that grows is rebuilt.
        /// </summary>
        private static readonly Dictionary<FontAsset, (int, Dictionary<uint, List<(uint[] Components, uint Ligature)>>)>
            LigatureTables = new Dictionary<FontAsset, (int, Dictionary<uint, List<(uint[], uint)>>)>();

        private static readonly List<(uint[] Components, uint Ligature)> NoLigatures =
            new List<(uint[], uint)>();

        /// <summary>
        /// Non-public members are looked up by name; any of these may come back null, and every use
        /// checks before calling.
        /// </summary>
        private static readonly FieldInfo LigatureRecordsField = typeof(FontFeatureTable)
            .GetField("m_LigatureSubstitutionRecords",
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);

        private static readonly MethodInfo AddGlyphMethod = typeof(FontAsset).GetMethod("TryAddGlyphInternal",
            BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance, null,
            new Type[] { typeof(uint), typeof(Glyph).MakeByRefType(), typeof(bool) }, null);

        private static readonly PropertyInfo RecordsProperty = typeof(FontFeatureTable)
            .GetProperty("glyphPairAdjustmentRecords",
                BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance);

        /// <summary>
        /// Lays out the spans at the given size; firstWidth limits the first line and width every
        /// later one. Always returns at least one line, an empty one when there are no characters.
        /// </summary>
        public Setting Set(IReadOnlyList<Span> spans, float size, float firstWidth, float width)
        {
            var chars = new List<(string Text, uint Unicode, Span Span, int Index)>();
            for (var s = 0; s < spans.Count; s++)
            {
                var span = spans[s];
                for (var i = 0; i < span.Text.Length; i++)
                {
                    var unicode = (uint)span.Text[i];
                    var text = span.Text[i].ToString();
                    // A high surrogate followed by its low half becomes one character with its
                    // full code point; a lone high surrogate at the end stays a single unit.
                    if (char.IsHighSurrogate(span.Text[i]) && i + 1 < span.Text.Length)
                    {
                        unicode = (uint)char.ConvertToUtf32(span.Text[i], span.Text[i + 1]);
                        text = span.Text.Substring(i, 2);
                        i++;
                    }

                    chars.Add((text, unicode, span, s));
                }
            }

            // Line height comes from the first span's face, or the humanist face when there are no
            // spans, times the size.
            var height = CardFonts.MetricsOf(spans.Count > 0 ? spans[0].Face
                : CardTypeface.Text).Height * size;

            // A character missing from its own face takes a fallback face that carries it; only
            // characters no face carries are reported, with their text. U+2060 shapes no glyph.
            var fonts = new FontAsset[chars.Count];
            var glyphs = new Glyph[chars.Count];
            var missing = new List<string>();
            for (var i = 0; i < chars.Count; i++)
            {
                var (text, unicode, span, _) = chars[i];
                var font = CardFonts.Face(span.Face);
                Glyph glyph = null;
                // The word joiner gets no face and no glyph, so it takes no advance, is never
                // kerned and stays out of the missing list.
                if (unicode == 0x2060)
                    font = null;
                else if (CardFonts.Has(font, unicode))
                    glyph = font.characterLookupTable[unicode].glyph;
                else
                {
                    var missingFont = CardFonts.FallbackFor(span.Face, unicode);
                    if (missingFont != null)
                    {
                        font = missingFont;
                        glyph = missingFont.characterLookupTable[unicode].glyph;
                    }
                    else
                        missing.Add($"U+{unicode:X4} '{text}' in {span.Face}");
                }

                fonts[i] = font;
                glyphs[i] = glyph;
            }

            // Typographic ligatures from the faces' own substitution records, within one span:
            // the first component takes the ligature glyph, the others are hidden.
            Ligate(chars, fonts, glyphs);

            // Kerning is kept apart from the advances so Position can re-run from any index after
            // a trim and apply the same kerns again.
            var placed = new List<Setting.Placed>(chars.Count);
            var kerns = new float[chars.Count];
            Glyph previous = null;
            FontAsset previousFont = null;

            for (var i = 0; i < chars.Count; i++)
            {
                var (text, unicode, span, _) = chars[i];
                var font = fonts[i];
                var glyph = glyphs[i];

                // Raw advance scaled from the face's point size to the setting size.
                var advance = glyph != null
                    ? glyph.metrics.horizontalAdvance * size / font.faceInfo.pointSize
                    : 0f;

                // Pair adjustment between two glyphs of the same face; none otherwise.
                if (glyph != null && previous != null && previousFont == font)
                    kerns[i] = Kern(font, previous.index, glyph.index) * size / font.faceInfo.pointSize;

                // Glyphless characters, such as hidden ligature components and word joiners, leave
                // the previous glyph in place, so kerning spans over them.
                if (glyph != null)
                {
                    previous = glyph;
                    previousFont = font;
                }

                placed.Add(new Setting.Placed
                {
                    Index = i,
                    Character = text,
                    Unicode = unicode,
                    Font = font,
                    Glyph = glyph,
                    Advance = advance,
                    Ink = span.Ink,
                    // Raw ink measure, kerning excluded.
                    InkExtent = glyph != null
                        ? (glyph.metrics.horizontalBearingX + glyph.metrics.width) * size / font.faceInfo.pointSize
                        : 0f
                });
            }

            // Adjacent CJK punctuation shares half an em between them.
            var half = 0.5f * size;
            if (cjkBreaks)
                TrimAdjacent(placed, half);
            Position(placed, kerns, 0);

            // Break opportunities and line building: a line takes characters while they fit,
            // spaces always, and otherwise ends at its last break opportunity.
            var canBreak = new bool[chars.Count + 1];
            // canBreak[0] and canBreak[Count] stay false; a line never breaks before its first
            // character.
            for (var i = 1; i < chars.Count; i++)
                canBreak[i] = CanBreakBefore(chars, i);

            var lines = new List<(int From, int To, float Measure)>();
            var at = 0;
            while (at < chars.Count)
            {
                var limit = lines.Count == 0 ? firstWidth : width;
                var last = -1;
                var take = at;
                for (var i = at; i < chars.Count; i++)
                {
                    if (i > at && canBreak[i])
                        last = i;
                    // Measured from this line's start; e.g. a start at X 40 and a glyph at X 110
                    // with advance 12 give 82.
                    var measure = placed[i].X + placed[i].Advance - placed[at].X;
                    var space = IsSpace(chars[i].Text);
                    // A small tolerance keeps a line that fits exactly from breaking on float
                    // rounding.
                    var breaks = measure <= limit + 0.000001f;
                    // Spaces always hang on the line, and with no break opportunity yet the line
                    // overflows rather than end empty, so every pass takes at least one character
                    // and the loop ends.
                    if (space || breaks || last <= at)
                        take = i + 1;
                    else
                    {
                        take = last;
                        break;
                    }
                }

                lines.Add((at, take, Width(placed, chars, at, take)));
                at = take;
                // Ordinary spaces at the break are skipped; a no-break space stays.
                while (at < chars.Count && IsSpace(chars[at].Text) && chars[at].Text != "\u00A0")
                    at++;

                // An opening bracket that starts a line drops its leading half em.
                if (cjkBreaks && at < chars.Count && IsOpening(chars[at].Unicode))
                {
                    var trim = placed[at];
                    trim.Advance -= half;
                    trim.Shift -= half;
                    placed[at] = trim;
                    // Only positions from this index onward move; earlier lines keep their X.
                    Position(placed, kerns, at);
                }
            }

            if (lines.Count == 0)
                lines.Add((0, 0, 0f));

            return new Setting(placed, lines, height, missing);
        }

        // ---- GSUB: typographic ligatures ------------------------------------

        // For each candidate sequence the span's face offers, a run of the same face and span
        // whose glyphs match a substitution record is replaced by the ligature glyph, added to
        // the atlas when needed.
        private static void Ligate(
            List<(string Text, uint Unicode, Span Span, int Index)> chars,
            FontAsset[] fonts,
            Glyph[] glyphs)
        {
            for (var i = 0; i < chars.Count; i++)
            {
                var font = fonts[i];
                // Fallback faces and glyphless characters never start a ligature.
                if (font == null || glyphs[i] == null || CardFonts.IsFallback(font))
                    continue;

                (uint[] Components, uint Ligature) match = (null, 0);
                foreach (var sequence in CardFonts.LigaturesOf(chars[i].Span.Face))
                {
                    // A sequence that runs past the end, crosses a span, changes face or meets a
                    // hidden glyph does not match.
                    var fits = i + sequence.Length <= chars.Count;
                    for (var j = 0; fits && j < sequence.Length; j++)
                    {
                        var k = i + j;
                        fits = glyphs[k] != null && fonts[k] == font
                            && chars[k].Index == chars[i].Index
                            && chars[k].Text == sequence[j].ToString();
                    }

                    if (!fits)
                        continue;

                    foreach (var record in Ligatures(font, glyphs[i].index))
                    {
                        // Only records of the same length as the text sequence are compared, so
                        // components beyond the sequence are never read.
                        if (record.Components.Length != sequence.Length)
                            continue;
                        var same = true;
                        for (var j = 0; j < record.Components.Length && same; j++)
                            same = glyphs[i + j].index == record.Components[j];
                        if (same)
                        {
                            match = (record.Components, record.Ligature);
                            break;
                        }
                    }

                    if (match.Components != null)
                        break;
                }

                // When the ligature glyph cannot be added the components stay as they are.
                if (match.Components == null || !AddGlyph(font, match.Ligature, out var ligature))
                    continue;

                glyphs[i] = ligature;
                for (var j = 1; j < match.Components.Length; j++)
                    glyphs[i + j] = null;
                // Jumps over the hidden components so none of them starts a second ligature.
                i += match.Components.Length - 1;
            }
        }

        private static List<(uint[] Components, uint Ligature)> Ligatures(FontAsset font, uint first)
        {
            var lists = LigatureRecordsField == null
                ? null
                : LigatureRecordsField.GetValue(font.fontFeatureTable) as IList;
            var count = lists?.Count ?? 0;

            if (!LigatureTables.TryGetValue(font, out var cached) || cached.Item1 != count)
            {
                var byFirst = new Dictionary<uint, List<(uint[], uint)>>();
                for (var i = 0; i < count; i++)
                {
                    // The record type is not public; its members are read by name.
                    var record = lists[i];
                    var components = (uint[])record.GetType().GetProperty("componentGlyphIDs").GetValue(record);
                    var ligature = (uint)record.GetType().GetProperty("ligatureGlyphID").GetValue(record);
                    // Records with fewer than two components are dropped; a one-glyph record
                    // substitutes nothing here.
                    if (components == null || components.Length < 2)
                        continue;
                    if (!byFirst.TryGetValue(components[0], out var lig))
                        byFirst[components[0]] = lig = new List<(uint[], uint)>();
                    lig.Add((components, ligature));
                }

                cached = (count, byFirst);
                LigatureTables[font] = cached;
            }

            return cached.Item2.TryGetValue(first, out var list) ? list : NoLigatures;
        }

        // Adds a glyph by index to the font asset when it is not yet resident.
        private static bool AddGlyph(FontAsset font, uint index, out Glyph glyph)
        {
            if (font.glyphLookupTable.TryGetValue(index, out glyph))
                return true;
            if (AddGlyphMethod == null)
                return false;
            // Second slot is the out Glyph the call fills in.
            var args = new object[] { index, null, true };
            var added = (bool)AddGlyphMethod.Invoke(font, args);
            glyph = args[1] as Glyph;
            return added && glyph != null;
        }

        // ---- scripts ---------------------------------------------------------

        private static bool IsOpening(uint unicode) => unicode < 0x10000 && Opening.IndexOf((char)unicode) >= 0;
        private static bool IsClosing(uint unicode) => unicode < 0x10000 && Closing.IndexOf((char)unicode) >= 0;
        private static bool IsMiddle(uint unicode) => unicode < 0x10000 && Middle.IndexOf((char)unicode) >= 0;

        // Between two adjacent CJK punctuation marks one half em goes: two openings trim the
        // second's leading half, otherwise a first mark that is not an opening trims its advance.
        private static void TrimAdjacent(List<Setting.Placed> placed, float half)
        {
            for (var i = 0; i + 1 < placed.Count; i++)
            {
                var a = placed[i].Unicode;
                var b = placed[i + 1].Unicode;
                var aPunct = IsOpening(a) || IsClosing(a) || IsMiddle(a);
                var bPunct = IsOpening(b) || IsClosing(b) || IsMiddle(b);
                if (!aPunct || !bPunct)
                    continue;

                // Two openings: the second one loses its leading half em, moved left by its shift.
                // An opening followed by a closing or middle mark is not trimmed.
                if (IsOpening(a) && IsOpening(b))
                {
                    var trim = placed[i + 1];
                    trim.Advance -= half;
                    trim.Shift -= half;
                    placed[i + 1] = trim;
                }
                else if (!IsOpening(a))
                {
                    var trim = placed[i];
                    trim.Advance -= half;
                    placed[i] = trim;
                }
            }
        }

        // ---- layout ----------------------------------------------------------

        private static void Position(List<Setting.Placed> placed, float[] kerns, int from)
        {
            // Restarting mid-list continues from the previous glyph's right edge, so earlier items
            // keep their X.
            var x = from == 0 ? 0f : placed[from - 1].X + placed[from - 1].Advance;
            for (var i = from; i < placed.Count; i++)
            {
                var item = placed[i];
                // The first character never takes a kern.
                if (i > 0)
                    x += kerns[i];
                item.X = x;
                // InkRight includes the shift, so a trimmed opening reports its ink where it is
                // drawn.
                item.InkRight = x + item.Shift + item.InkExtent;
                placed[i] = item;
                x += item.Advance;
            }
        }

        private static float Width(
            List<Setting.Placed> placed,
            List<(string Text, uint Unicode, Span Span, int Index)> chars,
            int from,
            int to)
        {
            var last = to - 1;
            // Trailing spaces do not count toward the measure; a line of spaces only measures
            // zero.
            while (last >= from && IsSpace(chars[last].Text))
                last--;
            return last >= from ? placed[last].X + placed[last].Advance - placed[from].X : 0f;
        }

        private static bool IsSpace(string text) => text == " " || text == "\u00A0";

        // Break opportunity between chars[at-1] and chars[at]. An unbroken span never breaks
        // inside itself; no-start forms never open a line and no-end forms never close one; no
        // break before a space or around a word joiner; after a space unless a digit precedes it;
        // inside letter compounds after a hyphen or slash; and with CJK breaks, beside CJK
        // characters unless a digit precedes.
        private bool CanBreakBefore(List<(string Text, uint Unicode, Span Span, int Index)> chars, int at)
        {
            var before = chars[at - 1].Text;
            var after = chars[at].Text;
            if (chars[at - 1].Index == chars[at].Index && chars[at].Span.Unbroken)
                return false;

            if (after.Length == 1 && NoStart.IndexOf(after[0]) >= 0)
                return false;
            if (before.Length == 1 && NoEnd.IndexOf(before[0]) >= 0)
                return false;
            if (after == " " || after == "\u2060" || before == "\u2060")
                return false;
            // A space breaks unless a digit stands right before it, which keeps a number with the
            // word after it.
            if (before == " ")
                return !NumberBefore(chars, at - 1);
            // Splits compounds like "a-b" or "a/b" after the mark, only when letters stand on both
            // sides.
            if ((before == "-" || before == "/")
                && at >= 2 && char.IsLetter(chars[at - 2].Text[0]) && char.IsLetter(after[0]))
                return true;

            return cjkBreaks && (IsCjk(chars[at - 1].Unicode) || IsCjk(chars[at].Unicode))
                ? !NumberGlued(chars, at)
                : false;
        }

        // Whether a digit stands right before the space, so the number stays with what follows.
        private static bool NumberBefore(List<(string Text, uint Unicode, Span Span, int Index)> chars, int space)
        {
            var before = space > 0 ? chars[space - 1].Text : string.Empty;
            return before.Length == 1 && char.IsDigit(before[0]);
        }

        private static bool NumberGlued(List<(string Text, uint Unicode, Span Span, int Index)> chars, int at)
        {
            var before = chars[at - 1].Text;
            return before.Length == 1 && char.IsDigit(before[0]);
        }

        // CJK ideographs, kana, and the fullwidth forms.
        public static bool IsCjk(uint unicode) =>
            unicode >= 0x3000 && unicode <= 0x30FF
            || unicode >= 0x31F0 && unicode <= 0x31FF
            || unicode >= 0x3400 && unicode <= 0x4DBF
            || unicode >= 0x4E00 && unicode <= 0x9FFF
            || unicode >= 0xF900 && unicode <= 0xFAFF
            || unicode >= 0xFF00 && unicode <= 0xFFEF;

        // ---- GPOS: pair adjustment ------------------------------------------

        // The face's pair adjustment records, cached per face and rebuilt when the record count
        // changes; the first glyph's x-advance adjustment is the correction. No records, no
        // correction.
        private static float Kern(FontAsset font, uint first, uint second)
        {
            var records = PairRecords(font);
            var count = records?.Count ?? 0;
            if (!Kerning.TryGetValue(font, out var cached) || cached.Item1 != count)
            {
                var pairs = new Dictionary<ulong, float>();
                if (count > 0)
                    foreach (var record in records)
                    {
                        // Key packs first glyph in the high 32 bits and second in the low, so
                        // (a,b) and (b,a) differ.
                        var key = (ulong)record.firstAdjustmentRecord.glyphIndex << 32
                            | record.secondAdjustmentRecord.glyphIndex;
                        // Only the first glyph's x-advance counts; a repeated pair keeps the last
                        // record.
                        pairs[key] = record.firstAdjustmentRecord.glyphValueRecord.xAdvance;
                    }

                cached = (count, pairs);
                Kerning[font] = cached;
            }

            return cached.Item2.TryGetValue((ulong)first << 32 | second, out var value) ? value : 0f;
        }

        private static List<GlyphPairAdjustmentRecord> PairRecords(FontAsset font)
        {
            var table = font.fontFeatureTable;
            return table == null || RecordsProperty == null
                ? null
                : RecordsProperty.GetValue(table) as List<GlyphPairAdjustmentRecord>;
        }
    }
}
