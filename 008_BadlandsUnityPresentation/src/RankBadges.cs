using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// One rank tier: its name, its ink and the class that draws its ring, owned here so the
    /// badge and the seat-card builder cannot draw two tiers off one guessed string.
    /// </summary>
    public sealed class RankTier
    {
        internal RankTier(string name, string ink, string ringClass)
        {
            Name = name;
            Ink = ink;
            RingClass = ringClass;
            // An unparseable ink fails here, once, as an argument exception, rather than as nothing on screen.
            if (!ColorUtility.TryParseHtmlString(ink, out Color parsed))
                throw new System.ArgumentException(name + "'s ink is not a hex colour: " + ink, nameof(ink));
            Colour = parsed;
        }

        public string Name { get; }
        /// <summary>The tier's ink as a <c>#rrggbb</c> string, for readers that style rather than draw.</summary>
        public string Ink { get; }
        /// <summary>The class whose style draws this tier's ring; the colour stays in the stylesheet.</summary>
        public string RingClass { get; }
        public Color Colour { get; }
    }

    /// <summary>A seat's rank, read off a payload by the file that builds its player chip.</summary>
    public sealed class SeatBadge
    {
        public SeatBadge(string tier, int division, string avatar = null) { Tier = tier; Division = division; Avatar = avatar; }

        /// <summary>The rank's tier name, unvalidated — it is read through <see cref="RankBadges.Of"/> — or null for an unranked seat.</summary>
        public string Tier { get; }
        /// <summary>The division the rank is in; 0 for a tier without them or for an unranked seat.</summary>
        public int Division { get; }
        /// <summary>The seat's avatar as the payload carried it, or null.</summary>
        public string Avatar { get; }
    }

    /// <summary>
    /// Dresses a rank badge's elements: the ring carries the tier's class, the pips carry an
    /// off-or-on class and the tier's colour.
    /// </summary>
    public static class RankBadges
    {
        public static readonly System.Collections.Generic.IReadOnlyList<RankTier> All = new[]
        {
            new RankTier("Rookie", "#228b22", "rank-ring--rookie"),
            new RankTier("Bronze", "#cd7f32", "rank-ring--bronze"),
            new RankTier("Silver", "#9aa1a6", "rank-ring--silver"),
            new RankTier("Gold", "#ffd166", "rank-ring--gold"),
            new RankTier("Diamond", "#a9e6f5", "rank-ring--diamond"),
            new RankTier("Master", "#4169e1", "rank-ring--master"),
        };

        public const string PipOffClass = "rank-pip--off";
        public const string RingElement = "ring";
        public const string PipsElement = "pips";

        /// <summary>
        /// The tier by name, compared ordinally ignoring case; a tier that is not among the six
        /// resolves as null.
        /// </summary>
        public static RankTier Of(string tier)
        {
            if (string.IsNullOrEmpty(tier)) return null;
            foreach (RankTier known in All)
                if (string.Equals(known.Name, tier, System.StringComparison.OrdinalIgnoreCase)) return known;
            return null;
        }

        /// <summary>
        /// Points a badge's ring and pips at the one tier's look, finding them by the element names
        /// this file owns.
        /// </summary>
        public static void Dress(VisualElement badge, string tier, int division)
        {
            if (badge == null) throw new System.ArgumentNullException(nameof(badge));
            var ring = badge.Q(RingElement);
            // A badge missing its ring or pips element skips that part instead of throwing.
            if (ring != null) Ring(ring, tier);
            var row = badge.Q(PipsElement);
            if (row != null) Pips(row, tier, division);
        }

        /// <summary>
        /// Points the badge's own ring at a tier; every tier's class but `tier`'s own is removed, so
        /// one element never wears two rings at once.
        /// </summary>
        public static void Ring(VisualElement ring, string tier)
        {
            if (ring == null) throw new System.ArgumentNullException(RingElement);
            RankTier wears = Of(tier);
            // An unknown tier removes every ring class, since no tier is reference-equal to null.
            foreach (RankTier look in All) ring.EnableInClassList(look.RingClass, ReferenceEquals(look, wears));
        }

        /// <summary>
        /// Lights as many pips as the division names, in the tier's colour; the rest are marked off.
        /// </summary>
        public static void Pips(VisualElement pips, string tier, int division)
        {
            if (pips == null) throw new System.ArgumentNullException(PipsElement);
            RankTier wears = Of(tier);
            // An unranked seat lights no pip.
            int lit = tier == null ? 0 : division;
            int shown = 0;
            foreach (var pip in pips.Children())
            {
                shown++;
                // Pips light in child order, so the first division children are on. A division
                // above the child count lights them all, and a negative one lights none.
                bool on = shown <= lit;
                pip.EnableInClassList(PipOffClass, !on);
                if (on && wears != null) pip.style.backgroundColor = wears.Colour;
                else pip.style.backgroundColor = StyleKeyword.Null; // the stylesheet's own rule stands
            }
        }
    }
}
