// Stands in for the Unity engine: fonts and TextCore font assets with fixed glyph metrics (no rasterising).
using System;
using System.Collections.Generic;
using UnityEngine.TextCore;
using UnityEngine.TextCore.LowLevel;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
        public int fontSize { get; set; } = 16;
        /// <summary>
        /// Line height is a fixed 1.2 times the font size, and every character is reported present,
        /// while Unity reads both from the font file.
        /// </summary>
        public int lineHeight => (int)(fontSize * 1.2f);
        public bool dynamic => true;
        public bool HasCharacter(char c) => true;
    }
}

namespace UnityEngine.TextCore
{
    public struct FaceInfo
    {
        public string familyName { get; set; }
        public string styleName { get; set; }
        public float pointSize { get; set; }
        public float scale { get; set; }
        public float lineHeight { get; set; }
        public float ascentLine { get; set; }
        public float capLine { get; set; }
        public float meanLine { get; set; }
        public float baseline { get; set; }
        public float descentLine { get; set; }
        public float underlineOffset { get; set; }
        public float underlineThickness { get; set; }
        public float tabWidth { get; set; }
    }
    public struct GlyphMetrics
    {
        public GlyphMetrics(float width, float height, float bearingX, float bearingY, float advance) { this.width = width; this.height = height; horizontalBearingX = bearingX; horizontalBearingY = bearingY; horizontalAdvance = advance; }
        public float width { get; set; }
        public float height { get; set; }
        public float horizontalBearingX { get; set; }
        public float horizontalBearingY { get; set; }
        public float horizontalAdvance { get; set; }
    }
    public struct GlyphRect
    {
        public GlyphRect(int x, int y, int width, int height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public int x { get; set; }
        public int y { get; set; }
        public int width { get; set; }
        public int height { get; set; }
    }
    public class Glyph
    {
        public Glyph() { }
        public Glyph(uint index, GlyphMetrics metrics, GlyphRect rect, float scale = 1, int atlasIndex = 0) { this.index = index; this.metrics = metrics; glyphRect = rect; this.scale = scale; this.atlasIndex = atlasIndex; }
        public uint index { get; set; }
        public GlyphMetrics metrics { get; set; }
        public GlyphRect glyphRect { get; set; }
        public float scale { get; set; } = 1;
        public int atlasIndex { get; set; }
    }
}

namespace UnityEngine.TextCore.LowLevel
{
    public enum GlyphRenderMode { SMOOTH_HINTED = 4121, SMOOTH = 4117, RASTER_HINTED = 4122, RASTER = 4118, SDF = 4134, SDF8 = 8230, SDF16 = 16422, SDF32 = 32806, SDFAA_HINTED = 4169, SDFAA = 4165 }
    public struct GlyphValueRecord
    {
        public float xAdvance { get; set; }
    }
    public struct GlyphAdjustmentRecord
    {
        public uint glyphIndex { get; set; }
        public GlyphValueRecord glyphValueRecord { get; set; }
    }
    public struct GlyphPairAdjustmentRecord
    {
        public GlyphAdjustmentRecord firstAdjustmentRecord { get; set; }
        public GlyphAdjustmentRecord secondAdjustmentRecord { get; set; }
    }
}

namespace UnityEngine.TextCore.Text
{
    public enum AtlasPopulationMode { Static, Dynamic, DynamicOS }
    public class Character
    {
        public uint unicode { get; set; }
        public Glyph glyph { get; set; }
        public uint glyphIndex => glyph?.index ?? 0;
        public float scale { get; set; } = 1;
    }
    public class FontFeatureTable
    {
        internal List<GlyphPairAdjustmentRecord> glyphPairAdjustmentRecords { get; } = new List<GlyphPairAdjustmentRecord>();
        internal List<object> m_LigatureSubstitutionRecords = new List<object>();
    }

    /// <summary>
    /// A dynamic font asset whose every glyph has the same fixed metrics, scaled by the sampling size:
    /// advance 0.55, width 0.5, height 0.7 of the point size; the glyph index is the code point.
    /// </summary>
    public class FontAsset : ScriptableObject
    {
        public Font sourceFontFile { get; private set; }
        public FaceInfo faceInfo { get; set; }
        public AtlasPopulationMode atlasPopulationMode { get; set; } = AtlasPopulationMode.Dynamic;
        public Dictionary<uint, Character> characterLookupTable { get; } = new Dictionary<uint, Character>();
        public Dictionary<uint, Glyph> glyphLookupTable { get; } = new Dictionary<uint, Glyph>();
        public List<Glyph> glyphTable { get; } = new List<Glyph>();
        public List<Character> characterTable { get; } = new List<Character>();
        public FontFeatureTable fontFeatureTable { get; } = new FontFeatureTable();
        public Texture2D[] atlasTextures { get; set; } = new Texture2D[0];
        public int atlasWidth { get; private set; }
        public int atlasHeight { get; private set; }
        public int atlasPadding { get; private set; }
        public GlyphRenderMode atlasRenderMode { get; private set; }
        public Material material { get; set; }
        public bool isMultiAtlasTexturesEnabled { get; set; }
        public static FontAsset CreateFontAsset(Font font) => CreateFontAsset(font, 90, 9, GlyphRenderMode.SDFAA, 1024, 1024, AtlasPopulationMode.Dynamic, true);
        public static FontAsset CreateFontAsset(Font font, int samplingPointSize, int atlasPadding, GlyphRenderMode renderMode, int atlasWidth, int atlasHeight, AtlasPopulationMode mode = AtlasPopulationMode.Dynamic, bool enableMultiAtlasSupport = true)
        {
            if (font == null) return null;
            var a = CreateInstance<FontAsset>();
            a.name = font.name; a.sourceFontFile = font; a.atlasWidth = atlasWidth; a.atlasHeight = atlasHeight; a.atlasPadding = atlasPadding;
            a.atlasRenderMode = renderMode; a.atlasPopulationMode = mode; a.isMultiAtlasTexturesEnabled = enableMultiAtlasSupport;
            float p = samplingPointSize;
            // Face metrics are fixed fractions of the sampling size rather than values read from
            // the font file. With a size of 90, the ascent is 72, the line height 108 and the
            // descent -18.
            a.faceInfo = new FaceInfo { familyName = font.name, styleName = "Regular", pointSize = p, scale = 1, lineHeight = p * 1.2f, ascentLine = p * 0.8f, capLine = p * 0.7f, meanLine = p * 0.5f, baseline = 0, descentLine = -p * 0.2f, underlineOffset = -p * 0.1f, underlineThickness = p * 0.05f, tabWidth = p * 2 };
            a.atlasTextures = new[] { new Texture2D(Math.Min(atlasWidth, 16), Math.Min(atlasHeight, 16), TextureFormat.Alpha8, false) };
            a.material = new Material(Shader.Find("TextCore/Distance Field"));
            return a;
        }
        /// <summary>
        /// Every index gets a glyph and the call always returns true, unlike Unity, which fails for
        /// glyphs the font file lacks; populateLigatures is ignored. Glyphs sit in a grid of
        /// point-size cells, so at 90 points in a 1024-wide atlas each row holds 11 cells.
        /// </summary>
        internal bool TryAddGlyphInternal(uint index, out Glyph glyph, bool populateLigatures)
        {
            if (!glyphLookupTable.TryGetValue(index, out glyph))
            {
                var p = faceInfo.pointSize; var cell = (int)Math.Max(1, p);
                var slot = glyphTable.Count; var perRow = Math.Max(1, atlasWidth / cell);
                glyph = new Glyph(index, new GlyphMetrics(p * 0.5f, p * 0.7f, p * 0.025f, p * 0.7f, p * 0.55f), new GlyphRect(slot % perRow * cell, slot / perRow * cell, (int)(p * 0.5f), (int)(p * 0.7f)));
                glyphLookupTable[index] = glyph; glyphTable.Add(glyph);
            }
            return true;
        }
        public bool TryAddCharacters(uint[] unicodes, bool includeFontFeatures = false) => TryAddCharacters(unicodes, out _, includeFontFeatures);
        /// <summary>
        /// Outside static mode nothing is ever reported missing, and includeFontFeatures adds no
        /// pair adjustments. Unity instead lists the code points the font cannot supply.
        /// </summary>
        public bool TryAddCharacters(uint[] unicodes, out uint[] missing, bool includeFontFeatures = false)
        {
            missing = new uint[0];
            if (atlasPopulationMode == AtlasPopulationMode.Static) { missing = unicodes; return false; }
            foreach (var u in unicodes)
            {
                if (characterLookupTable.ContainsKey(u)) continue;
                TryAddGlyphInternal(u, out var g, includeFontFeatures);
                var c = new Character { unicode = u, glyph = g };
                characterLookupTable[u] = c; characterTable.Add(c);
            }
            return true;
        }
        public bool TryAddCharacters(string text, bool includeFontFeatures = false) => TryAddCharacters(text, out _, includeFontFeatures);
        public bool TryAddCharacters(string text, out string missing, bool includeFontFeatures = false)
        {
            missing = ""; var list = new List<uint>();
            for (int i = 0; i < text.Length; i++) { if (char.IsHighSurrogate(text, i) && i + 1 < text.Length) { list.Add((uint)char.ConvertToUtf32(text, i)); i++; } else list.Add(text[i]); }
            return TryAddCharacters(list.ToArray(), includeFontFeatures);
        }
        /// <summary>
        /// searchFallbacks is ignored, so no fallback font assets are consulted, unlike Unity.
        /// </summary>
        public bool HasCharacter(uint unicode, bool searchFallbacks = false, bool tryAddCharacter = false) => characterLookupTable.ContainsKey(unicode) || (tryAddCharacter && TryAddCharacters(new[] { unicode }));
        public bool HasCharacter(char c, bool searchFallbacks = false, bool tryAddCharacter = false) => HasCharacter((uint)c, searchFallbacks, tryAddCharacter);
    }
}
