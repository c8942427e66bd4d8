using System.Collections.Generic;
using Badlands.Client.Wire;
using ReplayEvents = System.Collections.Generic.IReadOnlyList<Badlands.Client.Wire.EventView>;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The play behind each replay row: the one reading of a resolution's events, so every place
    /// showing a play's kind agrees.
    /// </summary>
    public static class ReplayMoves
    {
        /// <summary>The decisive card move in a resolution's disclosed events: the highest-ranked
        /// move among them, where a countered card's move counts for nothing.</summary>
        public static ReplayMove Of(ReplayEvents events)
        {
            if (events is null || events.Count == 0) return ReplayMove.None;
            // The countered set is gathered in a first pass, so a counter is honoured even when it
            // comes after the card's move.
            HashSet<CardInstanceId> countered = null;
            foreach (EventView view in events)
            {
                if (!(view is EventView.Disclosed shown)) continue;
                if (shown.Event is DisclosedEvent.ActionCountered stopped)
                {
                    countered ??= new HashSet<CardInstanceId>();
                    countered.Add(stopped.Card);
                }
            }
            ReplayMove best = ReplayMove.None;
            foreach (EventView view in events)
            {
                if (!(view is EventView.Disclosed shown)) continue;
                ReplayMove move = ReplayMove.None;
                switch (shown.Event)
                {
                    case DisclosedEvent.CardMoved change:
                        move = Moved(change, countered != null && countered.Contains(change.Card));
                        break;
                    case DisclosedEvent.CreatureSacrificed slain:
                        if (countered is null || !countered.Contains(slain.Card)) move = ReplayMove.CreatureKill;
                        break;
                }
                // Moves compare by their enum order, so that order decides which move is decisive;
                // on a tie the first one found stays.
                if (move > best) best = move;
            }
            return best;
        }

        /// <summary>A discard of a legend or a creature — unless the card was countered — a
        /// legend entering from the nexus deck, or a creature entering the army from the hand or
        /// the reserve.</summary>
        private static ReplayMove Moved(DisclosedEvent.CardMoved move, bool countered)
        {
            // A countered card's discard counts for nothing, but its entry into play still counts.
            if (move.To is ZoneRef.Discard && !countered)
            {
                if (move.From is ZoneRef.Legend) return ReplayMove.LegendKill;
                if (move.From is ZoneRef.Army) return ReplayMove.CreatureKill;
            }
            if (move.To is ZoneRef.Legend && move.From is ZoneRef.NexusDeck) return ReplayMove.LegendPlay;
            if (move.To is ZoneRef.Army)
            {
                if (move.From is ZoneRef.Hand || move.From is ZoneRef.Reserve) return ReplayMove.CreaturePlay;
            }
            return ReplayMove.None;
        }
    }
}
