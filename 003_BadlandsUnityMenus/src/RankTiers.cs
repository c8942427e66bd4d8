using System;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>A player's rank as the menus write and dress it: the tier's words in the tier's ink, and its badge.</summary>
    public static class RankTiers
    {
        /// <summary>
        /// The rank as a line: the tier and its division, then the rating where one is given;
        /// empty for no rank.
        /// </summary>
        public static string Line(Rank rank, int? rating = null)
        {
            if (rank == null || string.IsNullOrEmpty(rank.Tier)) return string.Empty;
            var line = PrintedFace.Caps(MenuWords.Say(rank.Tier));
            if (rank.Division > 0) line += " " + MenuWords.Number(rank.Division);
            if (rating != null) line += " · " + MenuWords.Number(rating.Value);
            return line;
        }

        /// <summary>Writes the line on the label in the tier's ink; no rank leaves the stylesheet's ink.</summary>
        public static void Ink(Label label, Func<string> line, Rank rank)
        {
            if (label == null) return;
            MenuWords.Put(label, line);
            var tier = RankBadges.Of(rank?.Tier);
            label.style.color = tier == null ? new StyleColor(StyleKeyword.Null) : new StyleColor(tier.Colour);
        }

        /// <summary>Dresses a badge's ring and pips for the rank; no rank dresses it unranked.</summary>
        public static void Dress(VisualElement badge, Rank rank)
        {
            if (badge == null) return;
            RankBadges.Dress(badge, rank?.Tier, rank?.Division ?? 0);
        }
    }
}
