using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// Turns the board's recent events into a single readable line about what happened last.
    /// </summary>
    internal static class EventWords
    {
        /// <summary>
        /// The newest event that can be said as a line. Events about the given cards are preferred when any are
        /// given. Returns null when nothing can be said, or when there is no board. An event whose card has no
        /// usable name is left out.
        /// </summary>
        internal static string Latest(DuelPresenter board, IReadOnlyList<CardInstanceId> about)
        {
            if (board == null)
            {
                return null;
            }

            IReadOnlyList<EventView> heard = board.Recent;

            // The preferred pass runs first; if none of the given cards has a sayable event, the
            // plain newest-first pass still runs.
            if (about != null && about.Count > 0)
            {
                // Walks from the end, so the list is taken to be in oldest-to-newest order.
                for (int i = heard.Count - 1; i >= 0; i--)
                {
                    if (Concerns(heard[i], about) && Happened(heard[i], board) is { } line)
                    {
                        return line;
                    }
                }
            }

            for (int i = heard.Count - 1; i >= 0; i--)
            {
                if (Happened(heard[i], board) is { } line)
                {
                    return line;
                }
            }

            return null;
        }

        /// <summary>True when a heard event's subject is one of these cards.</summary>
        private static bool Concerns(EventView heard, IReadOnlyList<CardInstanceId> about)
        {
            // Only disclosed events with an event and a subject can match; any other view never
            // counts as being about a card.
            if (heard is not EventView.Disclosed { Event: { } happened } || Subject(happened) is not { } card)
            {
                return false;
            }

            for (int i = 0; i < about.Count; i++)
            {
                if (about[i].Equals(card))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>The one card an event names as its subject (coin flips and phase changes name none).</summary>
        private static CardInstanceId? Subject(DisclosedEvent happened)
        {
            switch (happened)
            {
                case DisclosedEvent.CardMoved moved:
                    return moved.Card;
                case DisclosedEvent.TrapSet set:
                    return set.Card;
                case DisclosedEvent.CardRevealed revealed:
                    return revealed.Card;
                case DisclosedEvent.ReserveCardFlipped flipped:
                    return flipped.Card;
                case DisclosedEvent.CreatureSacrificed sacrificed:
                    return sacrificed.Card;
                // Equipment attaching is about the equipment, not the creature, so asking about
                // the creature does not match it.
                case DisclosedEvent.EquipmentAttached attached:
                    return attached.Equipment;
                case DisclosedEvent.DamageMarked damage:
                    return damage.Creature;
                case DisclosedEvent.ActionCountered countered:
                    return countered.Card;
                default:
                    return null;
            }
        }

        /// <summary>What one heard event says happened, or null when it is not a disclosed event that can be said.</summary>
        internal static string Happened(EventView heard, DuelPresenter board)
        {
            switch (heard)
            {
                case EventView.Disclosed { Event: var happened }:
                    return Disclosed(happened, board);

                default:
                    return null;
            }
        }

        /// <summary>One disclosed event as a sentence, or null when it has nothing to say.</summary>
        private static string Disclosed(DisclosedEvent happened, DuelPresenter board)
        {
            switch (happened)
            {
                case DisclosedEvent.CardMoved moved:
                    return Moved(moved, board);

                case DisclosedEvent.TrapSet set:
                    return About(Phrase.EventSet, Named(set.Card, board));

                case DisclosedEvent.CardRevealed revealed:
                    return About(Phrase.EventRevealed, Named(revealed.Card, board));

                case DisclosedEvent.ReserveCardFlipped flipped:
                    // Only a flip to face up is said; a flip face down names nothing new, so it
                    // yields no line.
                    if (flipped.Direction != FlipDirection.FaceUp)
                    {
                        return null;
                    }

                    return About(Phrase.EventFlipped, Named(flipped.Card, board));

                case DisclosedEvent.CreatureSacrificed sacrificed:
                    return About(Phrase.EventSacrificed, Named(sacrificed.Card, board));

                case DisclosedEvent.EquipmentAttached attached:
                    // Both names must be usable, or the whole line is dropped.
                    return Both(Named(attached.Equipment, board), Named(attached.Creature, board));

                case DisclosedEvent.DamageMarked damage:
                    return Damaged(damage, board);

                case DisclosedEvent.ActionCountered countered:
                    return About(Phrase.EventCountered, Named(countered.Card, board));

                case DisclosedEvent.CoinFlipped flipped:
                {
                    // When the board has a coin toss, its landed face is what is said; otherwise the event's result.
                    CoinFace? result = board != null && board.Toss != null
                        ? board.Toss.LandedFace
                        : flipped.Result;

                    if (result is not { } coin)
                    {
                        return null;
                    }

                    return Narration.Say(Phrase.EventCoin, "face", Upper(Narration.Word(coin)));
                }

                case DisclosedEvent.PhaseChanged { Phase: var phase }:
                    return Narration.Say(Phrase.EventPhaseBegan, "phase", Upper(Narration.Word(phase)));

                default:
                    return null;
            }
        }

        /// <summary>
        /// Only casts, plays from hand onto the table, sets from hand to a trap zone and draws are
        /// said; any other move yields null.
        /// </summary>
        private static string Moved(DisclosedEvent.CardMoved moved, DuelPresenter board)
        {
            string name = Named(moved.Card, board);

            if (name == null)
            {
                return null;
            }

            // A cast counts as played whatever its zones, and is checked before the set and draw
            // cases.
            if (moved.Cast
                || (moved.From is ZoneRef.Hand && Onto(moved.To)))
            {
                return About(Phrase.EventPlayed, name);
            }

            if (moved.From is ZoneRef.Hand && moved.To is ZoneRef.TrapZone)
            {
                return About(Phrase.EventSet, name);
            }

            if (moved.From is ZoneRef.MainDeck && moved.To is ZoneRef.Hand)
            {
                return About(Phrase.EventDrawn, name);
            }

            return null;
        }

        private static bool Onto(ZoneRef where)
        {
            return where is ZoneRef.Army or ZoneRef.Legend or ZoneRef.Arena or ZoneRef.AttachedTo;
        }

        private static string Damaged(DisclosedEvent.DamageMarked damage, DuelPresenter board)
        {
            string name = Named(damage.Creature, board);
            // The amount is written with the invariant culture so the number reads the same under
            // every locale.
            return name == null ? null : Narration.Say(Phrase.EventDamaged, "card", name, "n", damage.Amount.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The name an event line may use for a card, in upper case. Returns null when the card is unknown, blank
        /// or has no name, which leaves the line out.
        /// </summary>
        private static string Named(CardInstanceId id, DuelPresenter board)
        {
            // Board is used without a null check here; the public entry returns early on a null
            // board, but Happened can reach this with one.
            CardEntity entity = board.EntityFor(id);

            if (entity == null || entity.IsBlank)
            {
                return null;
            }

            string say = Narration.Card(entity.DisplayName);
            return string.IsNullOrEmpty(say) ? null : Upper(say);
        }

        private static string About(Phrase happened, string name) => name == null ? null : Narration.Say(happened, "card", name);

        private static string Both(string equipment, string creature) => equipment == null || creature == null ? null : Narration.Say(Phrase.EventAttached, "equipment", equipment, "creature", creature);

        /// <summary>
        /// Invariant casing keeps names from changing under locale rules such as the Turkish dotted
        /// i.
        /// </summary>
        private static string Upper(string word) => word.ToUpperInvariant();
    }
}
