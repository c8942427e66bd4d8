/*
 * Describes text layout input and output. A Span is one run of text with its typeface, ink and an
 * unbroken flag that defaults to false. A Setting holds the result as a flat list of placed glyphs
 * plus lines, each naming a half-open index range [first, to) into that list with a stored width.
 * It keeps the lists it is given along with a line pitch and a list of missing names, and its
 * readers index lines directly, so a line number outside 0 to LineCount - 1 throws.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.Text;

namespace Badlands.Unity.Presentation.LiveCard
{
    public struct Span
    {
        public Span(string text, CardTypeface face, CardInk ink, bool unbroken = false)
        {
            Text = text;
            Face = face;
            Ink = ink;
            Unbroken = unbroken;
        }

        public string Text { get; }
        public CardTypeface Face { get; }
        public CardInk Ink { get; }
        public bool Unbroken { get; }
    }

    /// Laid-out text: the placed glyphs and the lines they break into.
    public sealed class Setting
    {
        private readonly List<Placed> placed;
        private readonly List<(int first, int to, float width)> lines;

        internal Setting(List<Placed> placed, List<(int first, int to, float width)> lines, float pitch, List<string> missing)
        {
            this.placed = placed;
            this.lines = lines;
            Pitch = pitch;
            Missing = missing;
        }

        public struct Placed
        {
            public int Index;
            public string Character;
            public uint Unicode;
            public FontAsset Font;
            public Glyph Glyph;
            public float X;
            public float Advance;
            public float InkRight;
            public CardInk Ink;
            public float InkExtent;
            public float Shift;
        }

        public int LineCount => lines.Count;
        public float Pitch { get; }

        public float LineWidth(int line) => lines[line].width;

        /// The width from the line's first pen position to the furthest right ink of its glyphs.
        public float InkWidth(int line)
        {
            // Measured from the first glyph's pen X: with that X at 10 and InkRight values 18 and
            // 25, the result is 15. An empty line returns 0 without reading placed.
            var (first, to, _) = lines[line];
            var width = 0f;
            for (var at = first; at < to; at++)
            {
                width = Math.Max(width, placed[at].InkRight - placed[first].X);
            }
            return width;
        }

        /// The line's glyphs, moved so that the line starts at x = 0.
        public IEnumerable<Placed> LineGlyphs(int line)
        {
            var (first, to, _) = lines[line];
            // Guarded so a line whose first index equals placed.Count yields nothing instead of
            // throwing. Each Placed is a struct copy, so the shift leaves the stored glyphs
            // unchanged, and as an iterator nothing runs until enumeration.
            var start = first < placed.Count ? placed[first].X : 0f;
            for (var at = first; at < to; at++)
            {
                var glyph = placed[at];
                glyph.X -= start;
                yield return glyph;
            }
        }

        public IReadOnlyList<string> Missing { get; }
    }
}
