using System;
using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.TextCore;
using UnityEngine.TextCore.Text;

namespace Badlands.Unity.Presentation.LiveCard;

/// <summary>
/// A card's composed face: the printing laid out in one language, its picture, its frame, and its
/// lettering gathered into batches, one per glyph atlas, ready for the cache to draw.
/// </summary>
public sealed class LiveCardFace
{
    /// <summary>The most template layers one draw of the layers pass carries.</summary>
    public const int MostLayers = 32;

    private static readonly int ArtId = Shader.PropertyToID("_LiveArt");
    private static readonly int ArtRectId = Shader.PropertyToID("_LiveArtRect");
    private static readonly int FrameId = Shader.PropertyToID("_LiveFrame");
    private static readonly int IconsId = Shader.PropertyToID("_LiveIcons");
    private static readonly int BandId = Shader.PropertyToID("_LiveBand");
    private static readonly int DrawingId = Shader.PropertyToID("_LiveDrawing");
    private static readonly int AtlasId = Shader.PropertyToID("_LiveAtlas");
    private static readonly int LayerCountId = Shader.PropertyToID("_LiveLayerCount");
    private static readonly int LayerBoxesId = Shader.PropertyToID("_LiveLayerBoxes");
    private static readonly int LayerUvsId = Shader.PropertyToID("_LiveLayerUvs");
    private static readonly int LayerTintsId = Shader.PropertyToID("_LiveLayerTints");
    private static readonly int LayerSheetsId = Shader.PropertyToID("_LiveLayerSheets");

    /// <summary>The glyphs of one atlas, stroked by one material.</summary>
    public sealed class Batch
    {
        internal Batch(FontAsset font, Texture atlas)
        {
            Font = font;
            Atlas = atlas;
        }

        public FontAsset Font { get; }
        public Texture Atlas { get; }
        public List<LiveGlyphQuad> Quads { get; } = new List<LiveGlyphQuad>();
    }

    private readonly IReadOnlyList<Batch> batches;

    private LiveCardFace(CatalogueEntry printing, GameLanguage language, Texture2D art, CardDrawing drawing,
        IReadOnlyList<Batch> batches)
    {
        Printing = printing;
        Language = language;
        Art = art;
        Drawing = drawing;
        this.batches = batches;
        Rect board = LiveCardLayout.Artboard;
        ArtRect = new Vector4(board.x, board.y, board.width, board.height);
        FrameName = LiveCardTemplates.Pieces.TryGetValue(LiveCardLayout.Frame(printing), out var frame)
            ? frame.Texture
            : null;
        Band = Color.black;
        foreach (CardLayer layer in drawing.Layers)
        {
            if (layer.Kind == CardLayerKind.Band && layer.Fill.HasValue)
            {
                Band = layer.Fill.Value;
                break;
            }
        }
    }

    public CatalogueEntry Printing { get; }
    public GameLanguage Language { get; }

    /// <summary>The picture, or null while there is none and the artboard stays dark.</summary>
    public Texture2D Art { get; }

    /// <summary>The printing as laid out.</summary>
    public CardDrawing Drawing { get; }

    /// <summary>The artboard within the card, as x, y, width and height fractions from its top left.</summary>
    public Vector4 ArtRect { get; }

    /// <summary>The frame sheet the printing's colour takes.</summary>
    public string FrameName { get; }

    /// <summary>The colour of the bands behind the requirements.</summary>
    public Color Band { get; }

    public IReadOnlyList<Batch> Batches => batches;

    /// <summary>Lays the printing out in the language and puts the picture on it.</summary>
    public static LiveCardFace Of(CatalogueEntry printing, GameLanguage language, Texture2D art)
    {
        if (printing == null) throw new ArgumentNullException(nameof(printing));
        CardDrawing drawing = LiveCardLayout.Lay(printing, language);
        return new LiveCardFace(printing, language, art, drawing, Batched(drawing));
    }

    /// <summary>The same face with another picture; the layout is kept.</summary>
    public LiveCardFace Over(Texture2D art)
    {
        return new LiveCardFace(Printing, Language, art, Drawing, batches);
    }

    /// <summary>
    /// Writes what the material draws: batch -1 is the layers (picture, frame, template pieces
    /// and bands), any other index that batch's glyphs.
    /// </summary>
    public void Apply(Material material, int batch, LiveCardDrawing drawing)
    {
        material.SetFloat(DrawingId, (float)drawing);
        if (batch >= 0)
        {
            material.SetTexture(AtlasId, batches[batch].Atlas);
            return;
        }
        material.SetTexture(ArtId, Art);
        material.SetVector(ArtRectId, ArtRect);
        material.SetColor(BandId, Band);
        material.SetTexture(FrameId, FrameName == null ? null : Resources.Load<Texture2D>(FrameName));
        material.SetTexture(IconsId, Resources.Load<Texture2D>("LiveCardIcons"));

        var boxes = new Vector4[MostLayers];
        var uvs = new Vector4[MostLayers];
        var tints = new Vector4[MostLayers];
        var sheets = new Vector4[MostLayers];
        int count = 0;
        foreach (CardLayer layer in Drawing.Layers)
        {
            if (count == MostLayers) break;
            Rect box = layer.Box;
            boxes[count] = new Vector4(box.x, box.y, box.width, box.height);
            Color tint = layer.Fill ?? Color.white;
            tint.a *= layer.Opacity;
            tints[count] = tint;
            // The sheet: 0 none (a plain fill), 1 the picture, 2 the frame, 3 the icon sheet.
            float sheet = 0f;
            Rect uv = new Rect(0f, 0f, 1f, 1f);
            if (layer.Kind == CardLayerKind.Art) sheet = 1f;
            else if (layer.Asset != null && LiveCardTemplates.Pieces.TryGetValue(layer.Asset, out var piece))
            {
                sheet = piece.Texture == FrameName ? 2f : 3f;
                uv = piece.Uv;
            }
            uvs[count] = new Vector4(uv.x, uv.y, uv.width, uv.height);
            sheets[count] = new Vector4(sheet, (float)layer.Blend, (float)layer.Kind, 0f);
            count++;
        }
        material.SetFloat(LayerCountId, count);
        material.SetVectorArray(LayerBoxesId, boxes);
        material.SetVectorArray(LayerUvsId, uvs);
        material.SetVectorArray(LayerTintsId, tints);
        material.SetVectorArray(LayerSheetsId, sheets);
    }

    // The glyphs in the order they were laid, gathered by the atlas each sits in.
    private static IReadOnlyList<Batch> Batched(CardDrawing drawing)
    {
        var batches = new List<Batch>();
        var byAtlas = new Dictionary<Texture, Batch>();
        foreach (CardGlyph placed in drawing.Glyphs)
        {
            FontAsset font = placed.Font;
            if (font == null || !font.glyphLookupTable.TryGetValue(placed.Glyph, out Glyph glyph)) continue;
            Texture2D[] atlases = font.atlasTextures;
            if (atlases == null || glyph.atlasIndex >= atlases.Length) continue;
            Texture2D atlas = atlases[glyph.atlasIndex];
            if (atlas == null) continue;
            if (!byAtlas.TryGetValue(atlas, out Batch batch))
            {
                batch = new Batch(font, atlas);
                byAtlas.Add(atlas, batch);
                batches.Add(batch);
            }
            GlyphRect cut = glyph.glyphRect;
            float wide = Mathf.Max(1, atlas.width);
            float tall = Mathf.Max(1, atlas.height);
            batch.Quads.Add(new LiveGlyphQuad
            {
                Card = placed.Box,
                Atlas = new Rect(cut.x / wide, cut.y / tall, cut.width / wide, cut.height / tall),
                SkewTop = 0f,
                SkewBottom = 0f,
                Code = new Color32((byte)placed.Element, (byte)placed.Line, (byte)placed.Index, (byte)placed.Ink),
            });
        }
        return batches;
    }
}
