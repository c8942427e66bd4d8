using Badlands.Client.Wire;

namespace Badlands.Unity.Menus
{
    /// <summary>One placed card and the copy chosen for it, foil or not.</summary>
    public sealed class BinderSlot
    {
        internal BinderSlot(CatalogueEntry card, Badlands.Client.Wire.Finish finish)
        {
            Card = card;
            Finish = finish;
        }

        public CatalogueEntry Card { get; }
        public Badlands.Client.Wire.Finish Finish { get; }
    }

    /// <summary>One face of a binder: its kind, and for a side, which side it is.</summary>
    public struct BinderFace
    {
        public BinderFace(BinderFaceKind kind, int side)
        {
            Kind = kind;
            Side = side;
        }

        public BinderFaceKind Kind { get; }

        /// <summary>The side this face shows, counted from zero.</summary>
        public int Side { get; }

        /// <summary>
        /// Side is kept counted from zero but shown counted from one, so Side 0 reads "Side 1";
        /// every other kind shows its enum name.
        /// </summary>
        public override string ToString() => Kind == BinderFaceKind.Side ? "Side " + (Side + 1) : Kind.ToString();
    }
}
