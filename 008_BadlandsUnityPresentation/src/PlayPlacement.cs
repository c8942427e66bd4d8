/*
 * Places the actions or question answers the game currently offers onto the presented board. Each
 * admitted offer is wrapped in an affordance whose label and detail text come from PlayWords. The
 * affordance is attached to whatever it concerns: a card entity, a zone, a player side, or the
 * board's general list. Each distribute and each clear first wipes every existing entry, then
 * repaints every card model so its drawing matches the new entries.
 */
using System;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    internal static class PlayPlacement
    {
        /// <summary>
        /// Options the board does not admit are skipped. An action that names a card with an entity
        /// goes on that card; all others go on the board's own list.
        /// </summary>
        internal static void Distribute(DuelPresenter board, ActionOffer offered)
        {
            Wipe(board);

            foreach (OfferedAction option in offered.Actions)
            {
                if (!board.Admits(option)) continue;
                Wording wording = PlayWords.Action(option.Action, board);
                var entry       = new PlayAffordance(option, wording.Label, wording.Detail);

                CardEntity about = About(option.Action, board);
                if (about == null) board.PlayEntries.Add(entry);
                else about.PlayEntries.Add(entry);
            }

            Mark(board);
        }

        internal static void Distribute(DuelPresenter board, QuestionOffer offered)
        {
            Wipe(board);
            // The question's asking kind is read once and used both to word each option and to
            // place it.
            Asking asked = offered.Question.Asks;

            foreach (OfferedAnswer option in offered.Options)
            {
                if (!board.Admits(option)) continue;
                Wording wording = PlayWords.Option(option.Option, asked, board);
                var entry       = new AnswerAffordance(option, wording.Label, wording.Detail);
                Put(board, entry, option.Option, asked);
            }

            Mark(board);
        }

        internal static void Clear(DuelPresenter board)
        {
            Wipe(board);
            Mark(board);
        }

        /// <summary>
        /// Repaints each card in each zone, recursing into attached equipment; cards with no model
        /// are skipped.
        /// </summary>
        static void Mark(DuelPresenter board)
        {
            foreach (CardZone zone in board.Zones)
                foreach (CardEntity entity in zone.Cards)
                    Repaint(entity);
        }

        static void Repaint(CardEntity entity)
        {
            if (entity.Model != null) entity.Model.Repaint();
            foreach (CardEntity equipment in entity.AttachedEquipment)
                Repaint(equipment);
        }

        /// <summary>
        /// The board and cards hold both play and answer lists, while sides and zones hold only
        /// answer lists. Equipment is cleared recursively through ClearEntity.
        /// </summary>
        static void Wipe(DuelPresenter board)
        {
            board.PlayEntries.Clear();
            board.AnswerEntries.Clear();
            foreach (DuelSide side in board.Sides)
                side.AnswerEntries.Clear();
            foreach (CardZone zone in board.Zones)
            {
                zone.AnswerEntries.Clear();
                foreach (CardEntity entity in zone.Cards)
                    ClearEntity(entity);
            }
        }

        static void ClearEntity(CardEntity entity)
        {
            entity.PlayEntries.Clear();
            entity.AnswerEntries.Clear();
            foreach (CardEntity equipment in entity.AttachedEquipment)
                ClearEntity(equipment);
        }

        /// <summary>
        /// Placement order: a named card goes to its entity, or to the board if it has none. A
        /// named player goes to that player's side. A counted option goes to the zone SlotFor
        /// resolves. Anything else falls back to the board list.
        /// </summary>
        static void Put(DuelPresenter board, AnswerAffordance entry, OfferedOption option, Asking asks)
        {
            if (option is OfferedOption.NamedCard named)
            {
                CardEntity entity = board.EntityFor(named.Card);
                if (entity != null) entity.AnswerEntries.Add(entry);
                else board.AnswerEntries.Add(entry);
                return;
            }

            if (option is OfferedOption.NamedPlayer namedPlayer)
            {
                board.Side(namedPlayer.Player).AnswerEntries.Add(entry);
                return;
            }

            CardZone zone = option is OfferedOption.Counted count ? SlotFor(board, count.Value, asks) : null;
            if (zone != null) zone.AnswerEntries.Add(entry);
            else board.AnswerEntries.Add(entry);
        }

        /// <summary>
        /// Resolves a count to one of the viewer's own zones, e.g. Counted 2 under ArmySlot gives
        /// (viewer, Army, 2); any other asking kind yields null.
        /// </summary>
        static CardZone SlotFor(DuelPresenter board, int value, Asking asks)
        {
            if (asks is Asking.ArmySlot)
                return board.Zone(new ZoneAddress(board.Viewer, ZoneKind.Army, value));
            if (asks is Asking.TrapZone)
                return board.Zone(new ZoneAddress(board.Viewer, ZoneKind.TrapZone, value));
            return null;
        }

        static CardEntity About(DuelAction action, DuelPresenter board)
        {
            CardInstanceId? card = Names(action);
            return card == null ? null : board.EntityFor(card.Value);
        }

        /// <summary>
        /// Maps each action kind to the card it is about; triggers and quick effects use the card
        /// of their nested trigger or effect, and unlisted kinds return null.
        /// </summary>
        internal static CardInstanceId? Names(DuelAction action)
        {
            if (action is DuelAction.PlayCard play)    return play.Card;
            if (action is DuelAction.Attack attack)    return attack.Attacker;
            if (action is DuelAction.Block block)      return block.Blocker;
            if (action is DuelAction.Equip equip)      return equip.Equipment;
            if (action is DuelAction.SetTrap trap)     return trap.Card;
            if (action is DuelAction.FireTrigger fire) return fire.Trigger.Card;
            if (action is DuelAction.DeclineTrigger d) return d.Trigger.Card;
            if (action is DuelAction.UseQuickEffect q) return q.Effect.Card;
            return null;
        }
    }
}
