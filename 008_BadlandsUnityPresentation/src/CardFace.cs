/*
 * An immutable value for what one side of a card shows. OfImage, OfLive and OfColour are the only
 * ways to build it, since the constructor is private. Each factory fills the fields its kind uses
 * and leaves the rest null or default.
 */
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>What a card shows on either side.</summary>
    public readonly struct CardFace
    {
        readonly CardFaceKind kind;
        readonly Texture2D texture;
        readonly string resourceName;
        readonly Color colour;
        readonly CatalogueEntry printing;
        readonly Finish finish;

        /// <summary>
        /// Finish defaults to NonFoil, which image and colour faces always keep.
        /// </summary>
        CardFace(CardFaceKind kind, Texture2D texture, string resourceName, Color colour,
            CatalogueEntry printing = null, Finish finish = Finish.NonFoil)
        {
            this.kind = kind;
            this.texture = texture;
            this.resourceName = resourceName;
            this.colour = colour;
            this.printing = printing;
            this.finish = finish;
        }

        public CardFaceKind Kind => kind;
        public Texture2D Texture => texture;
        public string ResourceName => resourceName;
        public Color Colour => colour;

        internal static CardFace OfImage(Texture2D found, string resource)
        {
            // An image face has no printing and a default colour, all zero.
            return new CardFace(CardFaceKind.Image, found, resource, default);
        }

        /// <summary>The printing a live face is of, for its name and cost.</summary>
        public CatalogueEntry Printing => printing;
        public Finish Finish => finish;

        public static CardFace OfLive(CatalogueEntry printed, Texture2D art, Finish finished)
        {
            // A live face carries no resource name. Its art is stored as given, with no null
            // check.
            return new CardFace(CardFaceKind.Live, art, null, default, printed, finished);
        }

        internal static CardFace OfColour(Color shown)
        {
            return new CardFace(CardFaceKind.Colour, null, null, shown);
        }
    }
}
