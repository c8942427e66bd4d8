using System;
using System.Collections.Generic;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// How a deck looks to its owner and to whoever it is shown to: a sleeve, a playmat behind it,
    /// an arena, and the cards its showcase fans.
    /// </summary>
    public sealed class DeckPresentation
    {
        public const int FeaturedSlots = 3;

        public string? Sleeve { get; set; }
        public string? Playmat { get; set; }

        /// <summary>The arena the deck is shown in.</summary>
        public string? Arena { get; set; }

        /// <summary>
        /// The array's length is fixed at FeaturedSlots, so Featured always has three entries, with
        /// clear slots as null.
        /// </summary>
        private readonly string?[] featured = new string?[FeaturedSlots];

        /// <summary>The cards the showcase fans, by slot; a clear slot is null.</summary>
        public IReadOnlyList<string?> Featured
        {
            get
            {
                // This is the live array typed as read-only. Callers see later Feature calls, but
                // casting back to an array would let them write past Feature's normalising.
                return featured;
            }
        }

        public void Feature(int slot, string? definitionId)
        {
            if (slot < 0 || slot >= FeaturedSlots)
            {
                throw new ArgumentOutOfRangeException(nameof(slot), slot, "the display case fans " + FeaturedSlots.ToString() + " cards");
            }
            // An empty id is stored as null, so Empty and Copy treat a blank slot the same as a
            // clear one.
            featured[slot] = string.IsNullOrEmpty(definitionId) ? null : definitionId;
        }

        /// <summary>True while the player has chosen none of the dressing: a presentation that is
        /// only absent is the same as having none at all.</summary>
        public bool Empty
        {
            get
            {
                // Sleeve, Playmat and Arena are checked only for null, so an empty string counts
                // as a chosen dressing.
                if (this.Sleeve is not null || Playmat is not null || Arena is not null)
                {
                    return false;
                }
                foreach (string? each in featured)
                {
                    if (each is not null)
                    {
                        return false;
                    }
                }
                return true;
            }
        }

        public DeckPresentation Copy()
        {
            var copy = new DeckPresentation { Sleeve = Sleeve, Playmat = Playmat, Arena = Arena };
            for (int at = 0; at < FeaturedSlots; at++)
            {
                // Goes through Feature so the copy gets the same normalising; the copy's own array
                // means later changes to either one stay separate.
                copy.Feature(at, featured[at]);
            }
            return copy;
        }
    }
}
