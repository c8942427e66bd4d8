/*
 * Holds the fixed results of laying out one card (its drawn layers, placed glyphs, text lines, the
 * boxes those lines take, and a list of strings for what it could not place) and supplies the
 * fonts that layout sets text in. CardFonts turns each typeface into a dynamic SDF font asset
 * loaded from Resources and caches it, keyed by resource alone for a face's own font and by
 * resource plus family for a CJK fallback. A lookup starts from Face; FallbackFor then tries the
 * Japanese, Korean and Simplified Chinese cuts in that order, by code point range and by whether
 * the cut's atlas can take the glyph. Fallback assets have their line metrics rewritten from
 * MetricsOf so they share the face's line box.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;
using UnityEngine.TextCore.Text;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// <summary>One drawn layer of a card: its asset, its box, and how it is blended.</summary>
    public sealed class CardLayer
    {
        /// <summary>
        /// With only kind, asset and box given, the layer blends Normal at full opacity with no
        /// fill, no outline, zero outline width and square corners.
        /// </summary>
        public CardLayer(CardLayerKind kind, string asset, Rect box, CardBlend blend = CardBlend.Normal,
            float opacity = 1f, Color? fill = null, Color? outline = null, float outlineWidth = 0f,
            float radius = 0f)
        {
            Kind = kind;
            Asset = asset;
            Box = box;
            Blend = blend;
            Opacity = opacity;
            Fill = fill;
            Outline = outline;
            OutlineWidth = outlineWidth;
            Radius = radius;
        }

        public CardLayerKind Kind { get; }
        public string Asset { get; }
        public Rect Box { get; }
        public CardBlend Blend { get; }
        public float Opacity { get; }
        public Color? Fill { get; }
        public Color? Outline { get; }
        public float OutlineWidth { get; }
        public float Radius { get; }
    }

    /// <summary>One placed glyph of a printed string.</summary>
    public sealed class CardGlyph
    {
        public CardGlyph(CardElement element, int index, int line, FontAsset font, uint unicode, uint glyph,
            Rect box, float baseline, CardInk ink, Color fill, Color? halo, float haloWidth, bool shadow)
        {
            Element = element;
            Index = index;
            Line = line;
            Font = font;
            Unicode = unicode;
            Glyph = glyph;
            Box = box;
            Baseline = baseline;
            Ink = ink;
            Fill = fill;
            Halo = halo;
            HaloWidth = haloWidth;
            Shadow = shadow;
        }

        public CardElement Element { get; }
        public int Index { get; }
        public int Line { get; }
        public FontAsset Font { get; }
        public uint Unicode { get; }
        public uint Glyph { get; }
        public Rect Box { get; }
        public float Baseline { get; }
        public CardInk Ink { get; }
        public Color Fill { get; }
        public Color? Halo { get; }
        public float HaloWidth { get; }
        public bool Shadow { get; }
    }

    /// <summary>One laid-out line of a printed string, with the inks it uses.</summary>
    public sealed class CardTextLine
    {
        public CardTextLine(CardElement element, int index, int line, string text, IReadOnlyList<CardInk> inks)
        {
            Element = element;
            Index = index;
            Line = line;
            Text = text;
            Inks = inks;
        }

        public CardElement Element { get; }
        public int Index { get; }
        public int Line { get; }
        public string Text { get; }
        public IReadOnlyList<CardInk> Inks { get; }
    }

    /// <summary>One card laid out: its layers, its glyphs, and what it could not place.</summary>
    public sealed class CardDrawing
    {
        /// <summary>
        /// A caller that leaves out typeLineXScale gets 1, an unscaled type line.
        /// </summary>
        public CardDrawing(IReadOnlyList<CardLayer> layers, IReadOnlyList<CardGlyph> glyphs,
            float nameXScale, IReadOnlyList<CardTextLine> lines, IReadOnlyList<string> missing,
            IReadOnlyDictionary<(CardElement Element, int Line), Rect> areas, float typeLineXScale = 1f)
        {
            TypeLineXScale = typeLineXScale;
            Layers = layers;
            Glyphs = glyphs;
            NameXScale = nameXScale;
            Lines = lines;
            Missing = missing;
            Areas = areas;
        }

        public IReadOnlyList<CardLayer> Layers { get; }
        public IReadOnlyList<CardGlyph> Glyphs { get; }
        public float NameXScale { get; }

        /// <summary>The type line's horizontal scale.</summary>
        public float TypeLineXScale { get; }
        public IReadOnlyList<CardTextLine> Lines { get; }
        public IReadOnlyList<string> Missing { get; }

        /// <summary>Every box a line occupies, keyed by element and line.</summary>
        public IReadOnlyDictionary<(CardElement Element, int Line), Rect> Areas { get; }
    }

    /// <summary>The card typefaces and their CJK fallbacks, each made once as a dynamic font asset.</summary>
    public static class CardFonts
    {
        /// <summary>The Resources folder every card font lives in.</summary>
        public const string Folder = "Fonts/";

        /// <summary>
        /// Passed to CreateFontAsset as the sampling point size, so each glyph is rendered into the
        /// atlas at this size.
        /// </summary>
        public const int SamplingSize = 90;

        /// <summary>
        /// Passed to CreateFontAsset as the atlas padding kept around each glyph.
        /// </summary>
        public const int Spread = 24;

        /// <summary>
        /// Indexing this map throws KeyNotFoundException for a typeface that has no entry, so a new
        /// typeface needs a row here before Face can serve it.
        /// </summary>
        private static readonly Dictionary<CardTypeface, string> Files = new Dictionary<CardTypeface, string>
        {
            { CardTypeface.Title, "Fonts/SofiaSansExtraCondensed-BlackItalic" },
            { CardTypeface.Text, "Fonts/SourceSans3-Medium" },
            { CardTypeface.TextItalic, "Fonts/SourceSans3-MediumItalic" },
            { CardTypeface.TextBold, "Fonts/SourceSans3-Bold" },
            { CardTypeface.TextBoldItalic, "Fonts/SourceSans3-BoldItalic" },
            { CardTypeface.Footer, "Fonts/SourceSans3-SemiBold" },
            { CardTypeface.Stats, "Fonts/SairaCondensed-Bold" },
            { CardTypeface.Regulation, "Fonts/SairaCondensed-SemiBold" },
        };

        // The three fallback cuts, one per script: Japanese, Korean, Simplified Chinese.
        private static readonly string[] CjkFiles =
        {
            "Fonts/NotoSerifJP-Medium", "Fonts/NotoSerifKR-Medium", "Fonts/NotoSerifSC-Medium",
        };

        // The code point ranges each cut in CjkFiles is tried for, in the same order.
        private static readonly (int, int)[][] CjkRanges =
        {
            new[]
            {
                (12288, 12543), (12784, 12799), (13312, 19903), (19968, 40959), (63744, 64255),
                (65280, 65519),
            },
            new[]
            {
                (4352, 4607), (12288, 12351), (12592, 12687), (13312, 19903), (19968, 40959),
                (44032, 55215), (63744, 64255), (65280, 65519),
            },
            new[]
            {
                (12288, 12351), (13312, 19903), (19968, 40959), (63744, 64255), (65280, 65519),
            },
        };

        /// <summary>
        /// The cache behind Dynamic, keyed by resource path alone for a face's own font and by
        /// path, a bar and the family for a fallback.
        /// </summary>
        private static readonly Dictionary<string, FontAsset> Made = new Dictionary<string, FontAsset>();

        /// <summary>
        /// Only assets made with a family land here, so a face's own font is never counted as a
        /// fallback.
        /// </summary>
        private static readonly HashSet<FontAsset> MadeFallbacks = new HashSet<FontAsset>();

        /// <summary>The line box a face's fallbacks are given, in ems.</summary>
        public static LineMetrics MetricsOf(CardTypeface face)
        {
            // Each pair is ascent then descent in ems; the line height is their sum, giving 1.2
            // for Title, 1.574 for Stats and Regulation, and 1.424 for every other face.
            switch (face)
            {
                case CardTypeface.Title: return new LineMetrics(0.9f, 0.3f);
                case CardTypeface.Stats:
                case CardTypeface.Regulation: return new LineMetrics(1.135f, 0.439f);
                default: return new LineMetrics(1.024f, 0.4f);
            }
        }

        /// <summary>The face's own font asset, made on first use.</summary>
        public static FontAsset Face(CardTypeface face)
        {
            // Passing no metrics keeps the asset's own face info, unlike the fallbacks.
            return Dynamic(Files[face], null);
        }

        /// <summary>
        /// A new array is returned on every call, and each list puts the longer sequences ahead of
        /// their own prefixes, as "ffi" before "ff".
        /// </summary>
        public static IReadOnlyList<string> LigaturesOf(CardTypeface face)
        {
            switch (face)
            {
                case CardTypeface.Title: return new[] { "ff", "fi", "fl" };

                case CardTypeface.Stats:
                case CardTypeface.Regulation: return new[] { "ffi", "ffl", "ff", "fi", "fl" };

                default: return new[] { "fft", "ff", "ft" };
            }
        }

        /// <summary>
        /// True only for assets this class made through Fallback; a null asset gives false.
        /// </summary>
        public static bool IsFallback(FontAsset asset)
        {
            return asset != null && MadeFallbacks.Contains(asset);
        }

        // Returns the first script cut whose ranges hold the code point and whose font has it, or
        // null when none does or the face takes no fallback.
        public static FontAsset FallbackFor(CardTypeface face, uint unicode)
        {
            // Stats and Regulation are never given a CJK fallback, so glyphs outside those fonts
            // stay unset for them.
            if (face == CardTypeface.Stats || face == CardTypeface.Regulation) { return null; }
            // Order matters where ranges overlap: code point 20000 lies in a range of all three
            // cuts, so the Japanese cut answers if it has the glyph, while 44032 lies only in the
            // Korean list.
            for (int index = 0; index < CjkFiles.Length; index++)
            {
                if (!InRange(CjkRanges[index], unicode)) { continue; }
                FontAsset fallback = Fallback(face, index);
                if (Has(fallback, unicode)) { return fallback; }
            }
            return null;
        }

        private static bool InRange((int, int)[] ranges, uint unicode)
        {
            foreach ((int low, int high) in ranges)
            {
                // Both bounds are inclusive, so a code point equal to either end of a range counts
                // as inside it.
                if (unicode >= (uint)low && unicode <= (uint)high) { return true; }
            }
            return false;
        }

        // The three script cuts for the face, in CjkFiles order.
        public static IReadOnlyList<FontAsset> FallbacksOf(CardTypeface face)
        {
            // Building the list makes every cut for the face on first call, loading each font from
            // Resources if it is not cached yet.
            var assets = new List<FontAsset>();
            for (int index = 0; index < CjkFiles.Length; index++)
            {
                assets.Add(Fallback(face, index));
            }
            return assets;
        }

        public static bool Has(FontAsset asset, uint unicode)
        {
            // A character already in the lookup table is answered at once, without touching the
            // atlas.
            if (asset.characterLookupTable.ContainsKey(unicode)) { return true; }
            // Otherwise the character is added to the dynamic atlas on demand, and the table is
            // checked again because a successful call alone does not prove this code point was
            // added.
            return asset.TryAddCharacters(new[] { unicode }, out _, true) && asset.characterLookupTable.ContainsKey(unicode);
        }

        private static FontAsset Fallback(CardTypeface face, int cut)
        {
            // The fallback is given the face's own line box, so CJK text sits on the same ascent
            // and descent as the Latin text around it.
            LineMetrics lines = MetricsOf(face);
            return Dynamic(CjkFiles[cut], lines, Family(face));
        }

        private static string Family(CardTypeface face)
        {
            // Only two families exist, so every non-Title face that reaches here shares one asset
            // per cut, keyed with "Text".
            return face == CardTypeface.Title ? "Title" : "Text";
        }

        // One dynamic SDF asset per resource and family, kept out of saved scenes and builds.
        private static FontAsset Dynamic(string resource, LineMetrics? lines, string family = null)
        {
            // The family in the key lets one CJK file be made twice, once with Title metrics and
            // once with Text metrics, without the two overwriting each other.
            string key = family == null ? resource : resource + "|" + family;
            // The null check catches a cached asset that Unity has since destroyed, which then
            // compares equal to null and is rebuilt.
            if (Made.TryGetValue(key, out FontAsset asset) && asset != null) { return asset; }

            // A missing font file throws rather than returning null, so text is never set in a
            // font that does not exist.
            Font font = Resources.Load<Font>(resource);
            if (font == null)
            {
                throw new InvalidOperationException(
                    "there is no font at Resources/" + resource + " to set a live card in");
            }

            // The atlas starts at 2048 by 2048, fills with glyphs as they are asked for, and the
            // final true lets it spread across more than one atlas texture when full.
            asset = FontAsset.CreateFontAsset(font, SamplingSize, Spread, GlyphRenderMode.SDFAA, 2048, 2048,
                AtlasPopulationMode.Dynamic, true);
            // The asset, its material and each atlas texture are flagged so they are not written
            // into saved scenes or assets.
            asset.hideFlags = HideFlags.DontSave;
            asset.name = key;

            if (lines.HasValue)
            {
                FaceInfo info = asset.faceInfo;
                float size = info.pointSize;
                // Ems become font units by multiplying by the asset's point size: at a point size
                // of 90, Title's ascent 0.9 becomes 81, its descent line -27 and its line height
                // 108.
                info.ascentLine = lines.Value.Ascent * size;
                // The descent is negated because the descent line lies below the baseline.
                info.descentLine = -lines.Value.Descent * size;
                info.lineHeight = lines.Value.Height * size;
                asset.faceInfo = info;
            }

            if (asset.material != null) { asset.material.hideFlags = HideFlags.DontSave; }
            foreach (Texture2D texture in asset.atlasTextures)
            {
                if (texture != null) { texture.hideFlags = HideFlags.DontSave; }
            }

            // Stored only after all set-up, so a throw above leaves nothing cached and the next
            // call tries again.
            Made[key] = asset;
            if (family != null) { MadeFallbacks.Add(asset); }
            return asset;
        }

        /// <summary>
        /// A line box in ems, with ascent and descent both given as positive distances from the
        /// baseline.
        /// </summary>
        public struct LineMetrics
        {
            public LineMetrics(float ascent, float descent)
            {
                Ascent = ascent;
                Descent = descent;
            }

            public float Ascent { get; }
            public float Descent { get; }
            public float Height => Ascent + Descent;
        }
    }
}
