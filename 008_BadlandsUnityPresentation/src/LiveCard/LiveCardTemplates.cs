/*
 * Holds one static lookup from an artwork file name to the Piece that names its sheet texture, the
 * normalized rectangle read from its source, and where that rectangle lands in the assembled
 * sheet. The table is a Dictionary filled by a collection initializer when the class is first
 * used, so a repeated key would throw there and fail the type's initialization rather than
 * overwrite an entry. Callers see it only as IReadOnlyDictionary; indexing a name not listed
 * throws KeyNotFoundException, while TryGetValue lets a caller test first. The seven fullbleed
 * entries each name their own frame texture and share one crop; every other entry names
 * LiveCardIcons.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Badlands.Unity.Presentation.LiveCard
{
    /// Every artwork the renderer and its UI Toolkit twin draw: each piece of the composite
    /// frame cut from the sheet it shipped on. One table, so the search, the reader and the
    /// drawn sets cannot disagree about where a piece lives.
    public static class LiveCardTemplates
    {
        /// crop: the piece read out of its sheet, normalized. uv: where that crop sits in the
        /// assembled sheet.
        public readonly struct Piece
        {
            /// <summary>
            /// Stores the three values as given, with no checks. A Rect here is x, y, width and
            /// height, so each far edge is the start plus the size.
            /// </summary>
            public Piece(string texture, Rect crop, Rect uv)
            {
                Texture = texture;
                Crop = crop;
                Uv = uv;
            }

            /// <summary>
            /// Sheet name for this piece: one per fullbleed frame entry, and the shared
            /// LiveCardIcons name for the rest.
            /// </summary>
            public string Texture { get; }
            /// <summary>
            /// Normalized source rectangle, not confined to 0..1: the trigger:reveal.svg entry
            /// starts at x = -0.109375 with width 1.2148438, so it reaches 1.1054688. Several
            /// entries share one crop, such as arena.png, creature.png and spell.png, and differ
            /// only in Uv.
            /// </summary>
            public Rect Crop { get; }
            /// <summary>
            /// Normalized target rectangle in the assembled sheet. For atk.png, x 0.45703125 plus
            /// width 0.18603516 gives a right edge of 0.64306641, and y 0.51342773 plus 0.052001953
            /// gives a far edge of 0.56542968.
            /// </summary>
            public Rect Uv { get; }
        }

        /// <summary>
        /// Crop shared by all seven fullbleed entries, each paired with a Uv of (0, 0, 1, 1)
        /// covering the whole target. Static initializers run in textual order, so this field must
        /// stay above Pieces; declared below it, those entries would copy a zero Rect. Rect is a
        /// value type, so each Piece keeps its own copy.
        /// </summary>
        static readonly Rect WholeFrame = new Rect(0.07272727f, 0.06072027f, 0.8545455f, 0.87855947f);

        /// One entry per file the frame images are composed from.
        public static readonly IReadOnlyDictionary<string, Piece> Pieces = new Dictionary<string, Piece>
        {
            { "Fury BG fullbleed.png",        new Piece("LiveCardFrame-Fury",     WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Gold BG fullbleed.png",        new Piece("LiveCardFrame-Gold",     WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Legend BG fullbleed.png",      new Piece("LiveCardFrame-Legend",   WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Mana BG fullbleed.png",        new Piece("LiveCardFrame-Mana",     WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Sparks BG fullbleed.png",      new Piece("LiveCardFrame-Sparks",   WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Universal BG fullbleed.png",   new Piece("LiveCardFrame-Universal",WholeFrame, new Rect(0, 0, 1, 1)) },
            { "Wish BG fullbleed.png",        new Piece("LiveCardFrame-Wish",     WholeFrame, new Rect(0, 0, 1, 1)) },
            { "arena.png",                    new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.7963867f, 0.45507812f, 0.083984375f, 0.036132812f)) },
            { "atk.png",                      new Piece("LiveCardIcons", new Rect(0f, 0.118139535f, 0.24438743f, 0.09906977f), new Rect(0.45703125f, 0.51342773f, 0.18603516f, 0.052001953f)) },
            { "cost:bounty.svg",              new Piece("LiveCardIcons", new Rect(0.00390625f, 0f, 0.99609375f, 1f), new Rect(0.7163086f, 0.7915039f, 0.12451172f, 0.0625f)) },
            { "cost:fury.svg",                new Piece("LiveCardIcons", new Rect(0.00390625f, 0f, 0.99609375f, 1f), new Rect(0.01171875f, 0.6513672f, 0.12451172f, 0.0625f)) },
            { "cost:gold.svg",                new Piece("LiveCardIcons", new Rect(0f, 0f, 0.99609375f, 1f), new Rect(0.15966797f, 0.6513672f, 0.12451172f, 0.0625f)) },
            { "cost:mana.svg",                new Piece("LiveCardIcons", new Rect(0.00390625f, 0f, 0.9921875f, 1f), new Rect(0.3076172f, 0.6513672f, 0.12402344f, 0.0625f)) },
            { "cost:sparks.svg",              new Piece("LiveCardIcons", new Rect(0.00390625f, 0f, 0.99609375f, 1f), new Rect(0.45507812f, 0.6513672f, 0.12451172f, 0.0625f)) },
            { "cost:universal.svg",           new Piece("LiveCardIcons", new Rect(0.00390625f, 0f, 0.9921875f, 1f), new Rect(0.60302734f, 0.6513672f, 0.12402344f, 0.0625f)) },
            { "creature.png",                 new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.9038086f, 0.45507812f, 0.083984375f, 0.036132812f)) },
            { "equipment.png",                new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.01171875f, 0.39135742f, 0.083984375f, 0.036132812f)) },
            { "fury.png",                     new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.119140625f, 0.39135742f, 0.1352539f, 0.036132812f)) },
            { "gold.png",                     new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.27783203f, 0.39135742f, 0.1352539f, 0.036132812f)) },
            { "legendary.png",                new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.43652344f, 0.39135742f, 0.083984375f, 0.036132812f)) },
            { "legendarycreature.png",        new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.5439453f, 0.39135742f, 0.1352539f, 0.036132812f)) },
            { "mana.png",                     new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.7026367f, 0.39135742f, 0.1352539f, 0.036132812f)) },
            { "shield.png",                   new Piece("LiveCardIcons", new Rect(0.7536883f, 0.118139535f, 0.24631174f, 0.09906977f), new Rect(0.6665039f, 0.51342773f, 0.1875f, 0.052001953f)) },
            { "sparks.png",                   new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.01171875f, 0.34350586f, 0.1352539f, 0.036132812f)) },
            { "spell.png",                    new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.17041016f, 0.34350586f, 0.083984375f, 0.036132812f)) },
            { "statsribbon.png",              new Piece("LiveCardIcons", new Rect(0f, 0.118139535f, 1f, 0.09906977f), new Rect(0.01171875f, 0.43920898f, 0.76123047f, 0.052001953f)) },
            { "textbox.png",                  new Piece("LiveCardIcons", new Rect(0.053239256f, 0.7060465f, 0.89480436f, 0.24465117f), new Rect(0.01171875f, 0.86572266f, 0.68115234f, 0.12841797f)) },
            { "textmask.png",                 new Piece("LiveCardIcons", new Rect(0.053239256f, 0.7060465f, 0.89480436f, 0.24465117f), new Rect(0.01171875f, 0.72558594f, 0.68115234f, 0.12841797f)) },
            { "trap.png",                     new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.27783203f, 0.34350586f, 0.083984375f, 0.036132812f)) },
            { "trigger:active.svg",           new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.7504883f, 0.6513672f, 0.125f, 0.0625f)) },
            { "trigger:curse.svg",            new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.01171875f, 0.57714844f, 0.125f, 0.0625f)) },
            { "trigger:entrance.svg",         new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.16015625f, 0.57714844f, 0.125f, 0.0625f)) },
            { "trigger:hand.svg",             new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.30859375f, 0.57714844f, 0.125f, 0.0625f)) },
            { "trigger:haunt.svg",            new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.45703125f, 0.57714844f, 0.125f, 0.0625f)) },
            { "trigger:passive.svg",          new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.60546875f, 0.57714844f, 0.125f, 0.0625f)) },
            { "trigger:reveal.svg",           new Piece("LiveCardIcons", new Rect(-0.109375f, 0f, 1.2148438f, 1f), new Rect(0.75390625f, 0.57714844f, 0.15185547f, 0.0625f)) },
            { "trigger:sword.svg",            new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.01171875f, 0.5029297f, 0.125f, 0.0625f)) },
            { "trigger:trap.svg",             new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.16015625f, 0.5029297f, 0.125f, 0.0625f)) },
            { "trigger:wish.svg",             new Piece("LiveCardIcons", new Rect(0f, 0f, 1f, 1f), new Rect(0.30859375f, 0.5029297f, 0.125f, 0.0625f)) },
            { "universal.png",                new Piece("LiveCardIcons", new Rect(0.7543297f, 0.049302325f, 0.177678f, 0.06883721f), new Rect(0.3852539f, 0.34350586f, 0.1352539f, 0.036132812f)) },
            { "wish.png",                     new Piece("LiveCardIcons", new Rect(0.67158437f, 0.049302325f, 0.11032713f, 0.06883721f), new Rect(0.5439453f, 0.34350586f, 0.083984375f, 0.036132812f)) },
        };
    }
}
