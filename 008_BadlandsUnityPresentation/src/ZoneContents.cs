using System.Collections.Generic;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// What one zone slot holds in a view: its address, its cards in order, and — where the view
    /// only counts the zone — how many cards it holds.
    /// </summary>
    internal sealed class ZoneContents
    {
        readonly ZoneAddress address;
        readonly int? count;
        readonly List<PlacedCard> cards = new List<PlacedCard>();

        internal ZoneContents(ZoneAddress address, int? count)
        {
            this.address = address;
            this.count   = count;
        }

        internal ZoneAddress Address => address;

        internal List<PlacedCard> Cards => cards;

        internal int? Count => count;
    }

    /// <summary>
    /// One card in a zone: the card as the view names it (null for a face-down blank) and, for a
    /// reserve card, whether it is spent.
    /// </summary>
    internal readonly struct PlacedCard
    {
        readonly CardView card;
        readonly bool? spent;

        internal PlacedCard(CardView card, bool? spent)
        {
            this.card  = card;
            this.spent = spent;
        }

        internal CardView Card => card;

        internal bool? Spent => spent;
    }
}
