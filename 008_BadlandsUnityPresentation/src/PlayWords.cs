using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using static Badlands.Client.Wire.Resolvable;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The words a play reads aloud with: what each offered line of play names, how a question's
    /// arms and options are named, and what a card is. Every line is built from
    /// <see cref="Narration"/> and the cards on the table.
    /// </summary>
    internal static class PlayWords
    {
        #region Things a line of play does

        /// <summary>
        /// What one line of play reads aloud with. The card is named by its display name; its
        /// summary and printed text are the detail, so a player can skip them. A card the board
        /// does not hold reads as a face-down card.
        /// </summary>
        internal static Wording Action(DuelAction action, DuelPresenter board)
        {
            switch (action)
            {
                case DuelAction.PlayCard play:
                    return Carded(Phrase.ActionPlay, play.Card, board);
                // A frozen attack carries a target and so uses the five-argument Carded overload;
                // this guard must stay before the untargeted attack case, or that case would
                // swallow every attack.
                case DuelAction.Attack attack when attack.Target.HasValue:
                    return Carded(Phrase.ActionAttackFrozen, attack.Attacker, board, attack.Target.Value);
                case DuelAction.Attack attack:
                    return Carded(Phrase.ActionAttack, attack.Attacker, board);
                case DuelAction.Block block:
                    return Carded(Phrase.ActionBlock, block.Blocker, board);
                case DuelAction.Equip equip:
                    return Carded(Phrase.ActionEquip, equip.Equipment, board);
                case DuelAction.SetTrap set:
                    return Carded(Phrase.ActionSetTrap, set.Card, board);
                case DuelAction.FireTrigger fire:
                    return Triggered(Phrase.ActionFireTrigger, fire.Trigger, board);
                case DuelAction.DeclineTrigger decline:
                    return Triggered(Phrase.ActionDeclineTrigger, decline.Trigger, board);
                case DuelAction.UseQuickEffect use:
                    return Triggered(Phrase.ActionUseEffect, use.Effect, board);
                case DuelAction.EndPhase:
                    return Worded(Phrase.ActionEndPhase);
                case DuelAction.Pass:
                    return new Wording(Narration.Say(Phrase.ActionPass), Narration.Say(Phrase.ActionPassDetail));
                // Effect-written words replace the stock phrase, and the detail is left empty
                // because those words are the whole reading.
                case DuelAction.TakeOptionalStep take when take.Words != null:
                    return new Wording(Narration.Card(take.Words.Take), "");
                case DuelAction.TakeOptionalStep:
                    return Worded(Phrase.ActionTakeOptionalStep);
                case DuelAction.DeclineOptionalStep decline when decline.Words != null:
                    return new Wording(Narration.Card(decline.Words.Decline), "");
                case DuelAction.DeclineOptionalStep:
                    return Worded(Phrase.ActionDeclineOptionalStep);
                case DuelAction.TakeFoundCard:
                    return Worded(Phrase.ActionTakeFoundCard);
                case DuelAction.DeclineFoundCard decline when decline.UpTo:
                    return Worded(Phrase.ActionCancelUpTo);
                case DuelAction.DeclineFoundCard:
                    return Worded(Phrase.ActionDeclineFoundCard);
                case DuelAction.TakeScriedCard:
                    return Worded(Phrase.ActionTakeRevealedCard);
                case DuelAction.ReorderRevealedCards:
                    return new Wording(
                        Narration.Say(Phrase.ActionReorderRevealed),
                        Narration.Say(Phrase.ActionReorderRevealedDetail));
                case DuelAction.PickCardsInOrder:
                    return new Wording(
                        Narration.Say(Phrase.ActionPickCardsInOrder),
                        Narration.Say(Phrase.ActionPickCardsInOrderDetail));
                case DuelAction.Interrupt:
                    return Worded(Phrase.ActionInterrupt);
                case DuelAction.ChooseBranch branch when branch.Words != null:
                    return new Wording(Narration.Card(branch.Words), "");
                case DuelAction.ChooseBranch branch:
                    // Branches are zero-based on the action but one-based when read aloud, so
                    // branch 0 reads as number 1.
                    return new Wording(Narration.Say(Phrase.ActionUnnamedBranch, "n", Number(branch.Branch + 1)), "");
                case DuelAction.ChooseDiscard:
                    return Worded(Phrase.ActionChooseDiscard);
                case DuelAction.ChoosePassOn:
                    return Worded(Phrase.ActionChoosePassOn);
                // The empty hand set gets its own phrase, because joining no names would leave a
                // blank slot in the sentence.
                case DuelAction.ChooseHandPlays plays when plays.Cards.Count == 0:
                    return Worded(Phrase.ActionPlayNoneFromHand);
                case DuelAction.ChooseHandPlays plays:
                    return new Wording(Narration.Say(Phrase.ActionPlayHandSet, "cards", HandSet(plays.Cards, board)), "");
                case DuelAction.ChooseRefund:
                    return Worded(Phrase.ActionChooseRefund);
                case DuelAction.ReturnStolenCreature:
                    return Worded(Phrase.ActionReturnStolenCreature);
                case DuelAction.ChooseTurnOrder order:
                    return Worded(order.GoFirst ? Phrase.ActionGoFirst : Phrase.ActionGoSecond);
                case DuelAction.MulliganHand:
                    return new Wording(
                        Narration.Say(Phrase.ActionMulligan),
                        Narration.Say(Phrase.ActionMulliganDetail));
                case DuelAction.KeepHand:
                    return Worded(Phrase.ActionKeepHand);
                case DuelAction.DrawCompensation:
                    return Worded(Phrase.ActionDrawCompensation);
                case DuelAction.FinishSettingTraps:
                    return Worded(Phrase.ActionFinishSettingTraps);
                case DuelAction.LetAttackThrough:
                    return Worded(Phrase.ActionLetAttackThrough);
                case DuelAction.FinishEquipping:
                    return Worded(Phrase.ActionFinishEquipping);
                case DuelAction.Concede:
                    return Worded(Phrase.ActionConcede);
                // An action kind with no phrase of its own still reads, through its type name
                // split into words.
                default:
                    return new Wording(Spaced(action.GetType().Name), "");
            }
        }

        private static Wording Worded(Phrase label)
        {
            return new Wording(Narration.Say(label), "");
        }

        /// <summary>
        /// What the moves on offer promise between them, in a fixed order, each as its own clause.
        /// </summary>
        internal static string Expected(ActionOffer offer, DuelPresenter board)
        {
            List<DuelAction> actions = new List<DuelAction>(offer.Actions.Count);
            foreach (OfferedAction option in offer.Actions)
            {
                actions.Add(option.Action);
            }

            return Expected(actions, board);
        }

        /// <summary>
        /// What a set of arms promises between them: one clause per kind of arm, in a fixed order,
        /// joined as alternatives and sentence-cased; <c>null</c> when no clause applies.
        /// </summary>
        internal static string Expected(IReadOnlyList<DuelAction> arms, DuelPresenter board)
        {
            // The order of these calls is the order the clauses are read. Moving a call moves its
            // clause in the sentence, and Pass must stay last because its wording depends on how
            // many clauses come before it.
            var clauses = new List<string>();
            Single<DuelAction.ChooseTurnOrder>(arms, clauses, Phrase.ExpectTurnOrder);
            Paired<DuelAction.KeepHand, DuelAction.MulliganHand>(
                arms, clauses, Phrase.ExpectKeepOrMulligan, Phrase.ExpectKeep, Phrase.ExpectMulligan);
            Single<DuelAction.DrawCompensation>(arms, clauses, Phrase.ExpectCompensation);
            Single<DuelAction.ChooseBranch>(arms, clauses, Phrase.ExpectBranch);
            // The arms of an optional step carry whatever the effect wrote of it; arms that carry
            // none fall back to the plain clauses.
            OptionalWords optional = OptionalStepWords(arms);
            // When either optional-step arm carries its own words, the question from those words
            // replaces the paired take-or-decline clause entirely, so the step is never read
            // twice.
            if (optional != null)
            {
                clauses.Add(Narration.Card(optional.Ask));
            }
            else
            {
                Paired<DuelAction.TakeOptionalStep, DuelAction.DeclineOptionalStep>(
                    arms, clauses, Phrase.ExpectOptionalStepOrDecline, Phrase.ExpectOptionalStep,
                    Phrase.ExpectDeclineOptionalStep);
            }

            // An up-to decline on any arm changes the whole found-card clause. It reads as a
            // cancel, either beside taking a card or alone, instead of the plain take-or-none
            // pair.
            if (CancelsUpTo(arms))
            {
                clauses.Add(Narration.Say(Holds<DuelAction.TakeFoundCard>(arms)
                    ? Phrase.ExpectFoundCardOrCancel
                    : Phrase.ExpectCancelUpTo));
            }
            else
            {
                Paired<DuelAction.TakeFoundCard, DuelAction.DeclineFoundCard>(arms, clauses,
                    Phrase.ExpectFoundCardOrNone, Phrase.ExpectFoundCard, Phrase.ExpectNoFoundCard);
            }

            Single<DuelAction.TakeScriedCard>(arms, clauses, Phrase.ExpectRevealedCard);
            Single<DuelAction.ReorderRevealedCards>(arms, clauses, Phrase.ExpectReorderRevealed);
            Single<DuelAction.PickCardsInOrder>(arms, clauses, Phrase.ExpectPickCardsInOrder);
            Single<DuelAction.ChooseDiscard>(arms, clauses, Phrase.ExpectDiscard);
            Single<DuelAction.ChoosePassOn>(arms, clauses, Phrase.ExpectPassOn);
            Single<DuelAction.ChooseHandPlays>(arms, clauses, Phrase.ExpectHandSet);
            Single<DuelAction.ChooseRefund>(arms, clauses, Phrase.ExpectRefund);
            Single<DuelAction.ReturnStolenCreature>(arms, clauses, Phrase.ExpectStolenCreature);
            Paired<DuelAction.Block, DuelAction.LetAttackThrough>(arms, clauses,
                Phrase.ExpectBlockOrLetThrough, Phrase.ExpectBlock, Phrase.ExpectLetThrough,
                Attacked(board));
            Paired<DuelAction.SetTrap, DuelAction.FinishSettingTraps>(arms, clauses,
                Phrase.ExpectSetTrapOrStop, Phrase.ExpectSetTrap, Phrase.ExpectNoMoreTraps);
            Paired<DuelAction.Equip, DuelAction.FinishEquipping>(arms, clauses,
                Phrase.ExpectEquipOrStop, Phrase.ExpectEquip, Phrase.ExpectNoMoreEquipment);
            // Play reads as playing from the hand only when every play arm names a card in the
            // viewer's own hand. A single play from anywhere else turns it into the generic play
            // clause.
            if (Holds<DuelAction.PlayCard>(arms))
            {
                clauses.Add(Narration.Say(FromTheHand(arms, board)
                    ? Phrase.ExpectPlayFromHand
                    : Phrase.ExpectPlay));
            }

            Single<DuelAction.Attack>(arms, clauses, Phrase.ExpectAttack);
            // Fire and decline share one clause, so a trigger offered both ways is read only once.
            if (Holds<DuelAction.FireTrigger>(arms) || Holds<DuelAction.DeclineTrigger>(arms))
            {
                clauses.Add(Narration.Say(Phrase.ExpectTrigger));
            }

            Single<DuelAction.UseQuickEffect>(arms, clauses, Phrase.ExpectFastEffect);
            Single<DuelAction.Interrupt>(arms, clauses, Phrase.ExpectInterrupt);
            Single<DuelAction.EndPhase>(arms, clauses, Phrase.ExpectEndPhase);
            if (Holds<DuelAction.Pass>(arms))
            {
                // Pass is read last, so a clause count of zero here means Pass is the only move on
                // offer; it then reads as waiting or passing, and otherwise as the plain pass
                // clause that closes the list.
                clauses.Add(Narration.Say(clauses.Count == 0 ? Phrase.ExpectOnlyPass : Phrase.ExpectPass));
            }

            // An empty clause list returns null rather than an empty string, and callers can use
            // that null to mean the offer promises nothing.
            return clauses.Count == 0 ? null : Capitalized(Alternatives(clauses));
        }

        /// <summary>
        /// The words a step's two arms carry of it, whichever arm they ride on;
        /// <c>null</c> when no arm carries any.
        /// </summary>
        private static OptionalWords OptionalStepWords(IReadOnlyList<DuelAction> arms)
        {
            foreach (DuelAction arm in arms)
            {
                if (arm is DuelAction.TakeOptionalStep take && take.Words != null)
                {
                    return take.Words;
                }

                if (arm is DuelAction.DeclineOptionalStep decline && decline.Words != null)
                {
                    return decline.Words;
                }
            }

            return null;
        }

        private static bool CancelsUpTo(IReadOnlyList<DuelAction> arms)
        {
            foreach (DuelAction arm in arms)
            {
                if (arm is DuelAction.DeclineFoundCard decline && decline.UpTo)
                {
                    return true;
                }
            }

            return false;
        }

        private static bool Holds<TArm>(IReadOnlyList<DuelAction> arms) where TArm : DuelAction
        {
            foreach (DuelAction arm in arms)
            {
                if (arm is TArm)
                {
                    return true;
                }
            }

            return false;
        }

        private static void Single<TArm>(IReadOnlyList<DuelAction> arms, List<string> clauses, Phrase clause)
            where TArm : DuelAction
        {
            if (Holds<TArm>(arms))
            {
                clauses.Add(Narration.Say(clause));
            }
        }

        private static void Paired<TDo, TDecline>(
            IReadOnlyList<DuelAction> arms, List<string> clauses, Phrase both, Phrase doing, Phrase declining,
            string attack = null)
            where TDo : DuelAction
            where TDecline : DuelAction
        {
            bool doesIt = Holds<TDo>(arms);
            bool declines = Holds<TDecline>(arms);
            if (!doesIt && !declines)
            {
                return;
            }

            // Take alone reads as "doing", decline alone as "declining", and both together as the
            // combined phrase. Returning early when neither is held keeps a kind the offer lacks
            // from adding a clause.
            Phrase clause = doesIt ? (declines ? both : doing) : declining;
            // Only the block pair passes an attack, so only that phrase is filled with an "attack"
            // argument; every other pair is said with no arguments.
            clauses.Add(attack == null ? Narration.Say(clause) : Narration.Say(clause, "attack", attack));
        }

        private static string Attacked(DuelPresenter board)
        {
            BattleView battle = board == null ? null : board.Battle;
            return battle == null
                ? Narration.Say(Phrase.ExpectTheAttack)
                : Narration.Say(Phrase.ExpectTheAttackBy, "card", Named(battle.Attacker, board));
        }

        private static bool FromTheHand(IReadOnlyList<DuelAction> arms, DuelPresenter board)
        {
            // With no board nothing can be confirmed as in the hand, so the generic play clause is
            // used.
            if (board == null)
            {
                return false;
            }

            foreach (DuelAction arm in arms)
            {
                // A card the board does not hold counts as not in hand, because InHand returns
                // false for a missing entity.
                if (arm is DuelAction.PlayCard play && !InHand(play.Card, board))
                {
                    return false;
                }
            }

            return true;
        }

        private static bool InHand(CardInstanceId id, DuelPresenter board)
        {
            CardEntity entity = board.EntityFor(id);
            if (entity == null)
            {
                return false;
            }

            foreach (CardZone zone in board.Zones)
            {
                // Only the viewer's hand counts. A card in the opponent's hand zone does not make
                // a play read as from the hand.
                if (zone.Address.Kind == ZoneKind.Hand
                    && zone.Address.Owner == board.Viewer
                    && zone.Cards.Contains(entity))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A clause list as the player reads it to choose one of.
        /// </summary>
        private static string Alternatives(List<string> clauses)
        {
            // One clause reads as it is, and two are joined by the two-way phrase. With three or
            // more, every clause but the last is joined with the separator and the last is
            // attached by the many-way phrase. For example, clauses A, B, C become a leading part
            // "A" + separator + "B" with "C" as the last.
            if (clauses.Count == 1)
            {
                return clauses[0];
            }

            if (clauses.Count == 2)
            {
                return Narration.Say(Phrase.ChoiceOfTwo, "first", clauses[0], "second", clauses[1]);
            }

            string[] earlier = clauses.GetRange(0, clauses.Count - 1).ToArray();
            return Narration.Say(Phrase.ChoiceOfMany,
                "leading", string.Join(Narration.Say(Phrase.ChoiceSeparator), earlier),
                "last", clauses[clauses.Count - 1]);
        }

        #endregion

        #region Things a question asks

        /// <summary>
        /// What a question asks outright, before any of its arms is chosen.
        /// </summary>
        internal static string Asked(OfferedQuestion question)
        {
            // A payload choice is matched on the slot it fills, not on the question kind, so it is
            // handled before the switch over the rest.
            if (question.Asks is Asking.PayloadChoice payload)
            {
                return payload.Slot switch
                {
                    OfferedChoice.Target target => Narration.Say(Phrase.AskTarget, "filter", Filtered(target.Spec)),
                    OfferedChoice.DiscardedCard => Narration.Say(Phrase.AskDiscard),
                    _ => Narration.Say(Phrase.AskEffectChoice),
                };
            }

            switch (question.Asks)
            {
                case Asking.ResourcePayment resource:
                    return Narration.Say(Phrase.AskResourcePayment, "owed", Number(resource.Owed),
                        "resource", Narration.Word(resource.Resource));
                case Asking.PaymentSubstitution:
                    return Narration.Say(Phrase.AskHpSubstitution);
                case Asking.CostArm:
                    return Narration.Say(Phrase.AskCostArm);
                case Asking.VariableValue variable:
                    return Narration.Say(Phrase.AskVariable, "variable", variable.Variable.ToString());
                case Asking.CostCard costCard:
                    return Narration.Say(Phrase.AskCostCard, "cost", CostWords(costCard.Cost));
                case Asking.ArmySlot:
                    return Narration.Say(Phrase.AskArmySlot);
                case Asking.EquipmentWearer:
                    return Narration.Say(Phrase.AskEquipmentWearer);
                case Asking.TrapZone:
                    return Narration.Say(Phrase.AskTrapZone);
                case Asking.FoundCard:
                    return Narration.Say(Phrase.AskFoundCard);
                case Asking.RevealedCard:
                    return Narration.Say(Phrase.AskRevealedCard);
                case Asking.PickedCard picked:
                    return Narration.Say(Phrase.AskPickedCard, "position", Number(picked.Position),
                        "of", Number(picked.Of));
                case Asking.InterruptedAction:
                    return Narration.Say(Phrase.AskInterrupted);
                case Asking.RedirectedTarget:
                    return Narration.Say(Phrase.AskRedirectedTarget);
                case Asking.Substitute:
                    return Narration.Say(Phrase.AskSubstitute);
                case Asking.RefundedCard refunded:
                    // Exactly one refunded card takes the singular phrase; any other count, zero
                    // included, uses the counted phrase with the number.
                    return refunded.Count == 1
                        ? Narration.Say(Phrase.AskRefundedCard)
                        : Narration.Say(Phrase.AskRefundedCards, "count", Number(refunded.Count));
                case Asking.CompensationDraws:
                    return Narration.Say(Phrase.AskCompensationDraws);
                default:
                    // A question kind with no phrase reads as its type name split into words.
                    return Spaced(question.Asks.GetType().Name);
            }
        }

        /// <summary>
        /// What one arm of a question is: a card reads aloud as that card, a player as a seat, and
        /// the rest — slots, costs, counts — are the number or option in words.
        /// </summary>
        internal static Wording Option(OfferedOption option, Asking asks, DuelPresenter board)
        {
            switch (option)
            {
                case OfferedOption.NamedCard card:
                    return CardEntry(card.Card, board);
                case OfferedOption.NamedPlayer player:
                    // This dereferences board directly, so a named-player option needs a non-null
                    // board.
                    return new Wording(Seat(player.Player, board.Viewer), "");
                case OfferedOption.NamedPosition position:
                    return Targeted(position.Position, board);
                case OfferedOption.NamedAction pending:
                    return new Wording(Pending(pending.Action, board), "");
                case OfferedOption.Counted counted:
                    return Counted(counted.Value, asks, board);
                default:
                    return new Wording(Spaced(option.GetType().Name), "");
            }
        }

        /// <summary>
        /// A number the player names. What that number names depends on the question: a redirected
        /// target, one of the slots or trap zones, an arm of a cost, a number of draws, an HP
        /// substitution, or the bare number.
        /// </summary>
        private static Wording Counted(int value, Asking asks, DuelPresenter board)
        {
            // The order of these checks decides what a number means: the same bare value is a
            // target, a slot, a cost arm, a draw count, an HP payment or plain digits depending on
            // the question.
            if (asks is Asking.RedirectedTarget)
            {
                return Targeted(value, board);
            }

            if (asks is Asking.ArmySlot || asks is Asking.TrapZone)
            {
                // Slots and trap zones are zero-based on the wire but read one-based, so 0 reads
                // as slot 1.
                return new Wording(Narration.Say(Phrase.OptionSlot, "n", Number(value + 1)), "");
            }

            // An arm of a cost's acceptable alternatives reads as what it would COST, not as its
            // position.
            if (asks is Asking.CostArm costArm && value < costArm.Requirement.Alternatives.Count)
            {
                return new Wording(Capitalized(CostWords(costArm.Requirement.Alternatives[value])), "");
            }

            if (asks is Asking.CompensationDraws)
            {
                return new Wording(Counted(value, Phrase.OptionOneDraw, Phrase.OptionDraws), "");
            }

            // A substitution's answers read for what they do.
            if (asks is Asking.PaymentSubstitution)
            {
                return Substituted(value);
            }

            return new Wording(Number(value), "");
        }

        private static Wording Targeted(int position, DuelPresenter board)
        {
            PendingEffect effect = board == null ? null : board.Redirecting;
            string option = Narration.Say(Phrase.OptionTargetInPlace, "n", Number(position + 1));
            // Without a redirecting effect, or with a position outside its targets, only the
            // positional phrase is read, one-based, with no detail.
            if (effect == null || position < 0 || position >= effect.Targets.Count)
            {
                return new Wording(option, "");
            }

            string asks = Narration.Say(Phrase.OptionTargetOf, "card", Named(effect.Card, board));
            // A target that is neither a card nor a player keeps the positional phrase but still
            // gets the effect's card as its detail.
            return effect.Targets[position] switch
            {
                UnitRef.OfCard card => new Wording(Capitalized(Named(card.Card, board)), asks),
                UnitRef.OfPlayer player => new Wording(Seat(player.Player, board.Viewer), asks),
                _ => new Wording(option, asks),
            };
        }

        private static Wording Substituted(int value)
        {
            // Zero and one HP have their own phrases. Two or more go through Narration.Counted,
            // which receives the raw value so it can choose a plural form.
            return value switch
            {
                0 => new Wording(Narration.Say(Phrase.OptionPayNoHp), Narration.Say(Phrase.OptionPayNoHpDetail)),
                1 => new Wording(Narration.Say(Phrase.OptionPayHpForOne), Narration.Say(Phrase.OptionPayHpForOneDetail)),
                _ => new Wording(Narration.Counted(Phrase.OptionPayHpForMany, value, Number(value)),
                    Narration.Counted(Phrase.OptionPayHpForManyDetail, value, Number(value))),
            };
        }

        #endregion

        #region Things on the table

        /// <summary>
        /// The card an id names and what it is (detail). A card the board does not hold reads as
        /// a face-down card.
        /// </summary>
        private static Wording CardEntry(CardInstanceId id, DuelPresenter board)
        {
            // This dereferences board directly; only some helpers such as Named and the targeted
            // Carded accept a null board.
            CardEntity entity = board.EntityFor(id);
            return entity == null
                ? new Wording(Capitalized(Narration.Say(Phrase.FaceDownCard)), "")
                : new Wording(Narration.Card(entity.DisplayName), Summary(entity));
        }

        /// <summary>
        /// The doing line and the card it is done to; the detail is the card's summary and its
        /// printed text.
        /// </summary>
        private static Wording Carded(Phrase doing, CardInstanceId id, DuelPresenter board)
        {
            CardEntity entity = board.EntityFor(id);
            if (entity == null)
            {
                // A card the board does not hold reads face down with an empty detail, so its
                // summary and printed text are never revealed.
                return new Wording(Narration.Say(doing, "card", Narration.Say(Phrase.FaceDownCard)), "");
            }

            return new Wording(
                Narration.Say(doing, "card", Narration.Card(entity.DisplayName)),
                Narration.Say(Phrase.CardDetail, "summary", Summary(entity), "text", Says(entity.Printing)));
        }

        /// <summary>
        /// The targeting line and its target, the detail the same as in
        /// <see cref="Carded(Phrase, CardInstanceId, DuelPresenter)" />.
        /// </summary>
        private static Wording Carded(Phrase doing, CardInstanceId id, DuelPresenter board, CardInstanceId target)
        {
            // Unlike the untargeted overload, this one accepts a null board. In that case both the
            // attacker and its target read as face-down cards.
            CardEntity entity = board == null ? null : board.EntityFor(id);
            string appointed = Named(target, board);
            if (entity == null)
            {
                return new Wording(Narration.Say(doing, "card", Narration.Say(Phrase.FaceDownCard),
                    "target", appointed), "");
            }

            return new Wording(
                Narration.Say(doing, "card", Narration.Card(entity.DisplayName), "target", appointed),
                Narration.Say(Phrase.CardDetail, "summary", Summary(entity), "text", Says(entity.Printing)));
        }

        /// <summary>
        /// A triggered thing's card and the trigger's words; its detail is the printed effect of
        /// that trigger, or, when none is printed, whether the trigger is mandatory.
        /// </summary>
        private static Wording Triggered(Phrase doing, PendingTrigger trigger, DuelPresenter board)
        {
            CardEntity entity = board.EntityFor(trigger.Card);
            // When the board does not hold the trigger's card, the name the trigger carries is
            // used instead, so a trigger is never read as face down.
            string card = Narration.Card(entity == null ? trigger.CardName : entity.DisplayName);
            return new Wording(
                Narration.Say(doing, "card", card, "trigger", Narration.Word(trigger.Trigger)),
                Effect(entity, trigger));
        }

        /// <summary>
        /// The printed lines of the card's effect for the trigger it was offered with, joined by
        /// spaces; without them, the mandatory note when the trigger cannot be declined, else nothing.
        /// </summary>
        private static string Effect(CardEntity entity, PendingTrigger trigger)
        {
            if (entity != null && entity.Printing != null)
            {
                // A null rules text is parsed as an empty string, so a card with no text yields no
                // effect lines and falls through to the mandatory note.
                PrintedEffect choice = RulesMarkup.Parse(Narration.CardText(entity.Printing.RulesText ?? string.Empty))
                    .EffectOf(trigger.Trigger);
                if (choice != null && choice.Lines.Count > 0)
                {
                    return string.Join(" ", Said(choice.Lines));
                }
            }

            // An optional trigger with no printed lines gets an empty detail.
            return trigger.Mandatory ? Narration.Say(Phrase.TriggerMandatory) : "";
        }

        private static string[] Said(IReadOnlyList<string> lines)
        {
            string[] said = new string[lines.Count];
            for (int i = 0; i < lines.Count; i++)
            {
                said[i] = lines[i];
            }

            return said;
        }

        /// <summary>
        /// A pending action as the player names it: what it does and the card doing it.
        /// </summary>
        private static string Pending(PendingAction pending, DuelPresenter board)
        {
            switch (pending)
            {
                case PendingAction.Attack attack:
                    return Narration.Say(Phrase.OptionPendingAttack, "card", Named(attack.Attacker, board));
                case PendingAction.Play play:
                    return Narration.Say(Phrase.OptionPendingPlay, "card", Named(play.Card, board));
                case PendingAction.Effect effect:
                    return Narration.Say(Phrase.OptionPendingEffect, "card", Named(effect.Entry.Card, board));
                default:
                    return Spaced(pending.GetType().Name);
            }
        }

        /// <summary>
        /// The cards one tick names together, as the player reads them to choose among the ticks.
        /// </summary>
        internal static string HandSet(IReadOnlyList<CardInstanceId> cards, DuelPresenter board)
        {
            var named = new List<string>(cards.Count);
            foreach (CardInstanceId card in cards)
            {
                named.Add(Named(card, board));
            }

            return string.Join(Narration.Say(Phrase.ChoiceSeparator), named);
        }

        /// <summary>
        /// The card an id names as the table names it; a card the board does not hold reads as a
        /// face-down card.
        /// </summary>
        private static string Named(CardInstanceId id, DuelPresenter board)
        {
            CardEntity entity = board == null ? null : board.EntityFor(id);
            return entity == null ? Narration.Say(Phrase.FaceDownCard) : Narration.Card(entity.DisplayName);
        }

        /// <summary>
        /// Seat words: the viewer's own seat or the opposing one.
        /// </summary>
        private static string Seat(PlayerId player, PlayerId viewer)
        {
            return Narration.Say(player == viewer ? Phrase.OptionYou : Phrase.OptionYourOpponent);
        }

        #endregion

        #region What a card is

        /// <summary>
        /// What a card is — kind, printed economy, and, for a creature, its statline and tribes. The
        /// statline reads the card's current stats and falls back to the printed stats when the
        /// current state carries none.
        /// </summary>
        private static string Summary(CardEntity entity)
        {
            CatalogueEntry printing = entity.Printing;
            string kind = Joined(KindWords(printing.Kind), Economy(printing));
            // The current stats win. Printed base stats are read only when the current state has
            // none, and a card with neither reads as its kind and economy alone.
            CardStatsView stats = entity.Card.Effective.Stats;
            if (stats != null)
            {
                // Tribes already carries its own leading space, so it is appended directly with no
                // joining phrase.
                return Joined(kind, Statline(stats) + Tribes(printing));
            }

            if (printing.Stats == null)
            {
                return kind;
            }

            string printed = Narration.Say(Phrase.CardStatline, "atk", Number(printing.Stats.BaseAtk),
                "hp", Number(printing.Stats.BaseMaxHp));
            return Joined(kind, printed + Tribes(printing));
        }

        /// <summary>
        /// Two parts of a card's description joined as the table joins them.
        /// </summary>
        private static string Joined(string summary, string part)
        {
            return Narration.Say(Phrase.CardSummaryPart, "summary", summary, "part", part);
        }

        /// <summary>
        /// What a card spends or yields, from its printed fields: a legend's bounty, or any other
        /// card's cost and resource.
        /// </summary>
        internal static string Economy(CatalogueEntry printing)
        {
            // A legend's resource value is read as a bounty with no resource word. Every other
            // kind reads that same value as a cost in its resource.
            return printing.Kind == CardKind.LegendaryCreature
                ? Narration.Say(Phrase.CardEconomyBounty, "n", Number(printing.ResourceValue))
                : Narration.Say(Phrase.CardEconomyCost, "n", Number(printing.ResourceValue),
                    "resource", Narration.Word(printing.ResourceType));
        }

        private static string Tribes(CatalogueEntry printing)
        {
            // No stats or no subtypes yields an empty string, so nothing, not even a space, is
            // added after the statline.
            if (printing.Stats == null || printing.Stats.Subtypes.Count == 0)
            {
                return "";
            }

            // The card's tribes, prefixed with the space they follow the statline with.
            var tribes = new List<string>();
            foreach (Subtype tribe in printing.Stats.Subtypes)
            {
                tribes.Add(Narration.Word(tribe));
            }

            return " " + string.Join(" ", tribes.ToArray());
        }

        private static string Statline(CardStatsView stats)
        {
            // Attack and health at full health; a hurt creature also reads its maximum.
            return stats.CurrentHp != stats.MaxHp
                ? Narration.Say(Phrase.CardStatlineHurt, "atk", Number(stats.Atk),
                    "hp", Number(stats.CurrentHp), "max", Number(stats.MaxHp))
                : Narration.Say(Phrase.CardStatline, "atk", Number(stats.Atk), "hp", Number(stats.CurrentHp));
        }

        /// <summary>
        /// The printed text beneath the name: its only line, or its first line of several; a card
        /// with no text says so.
        /// </summary>
        private static string Says(CatalogueEntry printing)
        {
            IReadOnlyList<string> lines = RulesMarkup.Parse(Narration.CardText(printing.RulesText ?? string.Empty)).Lines;
            // An empty or null rules text reads as the no-text phrase instead of an empty detail.
            if (lines.Count == 0)
            {
                return Narration.Say(Phrase.NoPrintedText);
            }

            // Several lines are reduced to the first, wrapped in the phrase that says more
            // follows.
            return lines.Count == 1
                ? lines[0]
                : Narration.Say(Phrase.FirstLineOfMore, "line", lines[0]);
        }

        /// <summary>
        /// What a card filter targets, in the player's words: its controller, tribes, kinds and
        /// name, each only when the filter sets it.
        /// </summary>
        private static string Filtered(TargetSpec.ChosenWithFilter spec)
        {
            TargetFilter filter = spec.Filter;
            // Any-unit short-circuits the filter, and every other field is ignored.
            if (filter.AnyUnit)
            {
                return Narration.Say(Phrase.FilterAnyUnit);
            }

            string controller = "";
            if (filter.Controller != null)
            {
                switch (filter.Controller.Value)
                {
                    case PlayerRef.Controller:
                        controller = Narration.Say(Phrase.FilterYourOwn);
                        break;
                    case PlayerRef.Opponent:
                        controller = Narration.Say(Phrase.FilterOpposing);
                        break;
                    default:
                        controller = Narration.Say(Phrase.FilterOwners);
                        break;
                }
            }

            var tribes = new List<string>();
            foreach (Subtype subtype in Only(filter.Subtypes, filter.Subtype))
            {
                tribes.Add(Narration.Word(subtype));
            }

            var kinds = new List<string>();
            foreach (CardKind kind in Only(filter.Kinds, filter.Kind))
            {
                // Kind words are lowercased for every language except German, which keeps the
                // word's own casing.
                kinds.Add(Narration.Language == GameLanguage.German
                    ? Narration.Word(kind)
                    : Narration.Word(kind).ToLowerInvariant());
            }

            string named = filter.NameEquals == null
                ? ""
                : Narration.Say(Phrase.FilterNamed, "name", Narration.Card(filter.NameEquals));
            string joined = Narration.Say(Phrase.FilterPieces, "controller", controller,
                "tribe", string.Join(" ", tribes.ToArray()), "kind", string.Join(" ", kinds.ToArray()), "named", named);

            // Joined in its own language, then split on its own spaces: the empty pieces drop out.
            string said = string.Join(" ", joined.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            return said.Length != 0
                ? said
                : Narration.Say(Phrase.FilterAnyOffered);
        }

        private static IEnumerable<T> Only<T>(IReadOnlyList<T> several, T? one) where T : struct
        {
            // A list, when present, takes precedence over the single value, even if the list is
            // empty. Only a null list falls back to the one value, or to nothing.
            if (several != null)
            {
                return several;
            }

            var single = new List<T>();
            if (one.HasValue)
            {
                single.Add(one.Value);
            }

            return single;
        }

        /// <summary>
        /// One cost alternative, as the player pays it.
        /// </summary>
        private static string CostWords(Cost cost)
        {
            switch (cost)
            {
                case Cost.PayHp pay:
                    return Narration.Say(Phrase.CostPayHp, "n", Number(pay.Amount));
                case Cost.PayResources payment:
                    return Narration.Say(Phrase.CostPayResources, "amount", AmountWords(payment.Amount),
                        "resource", Narration.Word(payment.Resource));
                case Cost.DiscardCards discard:
                    return Counted(discard.Count, Phrase.CostDiscardOne, Phrase.CostDiscardMany);
                // This pattern must stay before the general sacrifice case, which would otherwise
                // match first and read a count.
                case Cost.SacrificeCreatures { All: true }:
                    return Narration.Say(Phrase.CostSacrificeAll);
                case Cost.SacrificeCreatures sacrifice:
                    return Counted(sacrifice.Count, Phrase.CostSacrificeOne, Phrase.CostSacrificeMany);
                case Cost.ExileFromDiscard exile:
                    return Counted(exile.Count, Phrase.CostExileOne, Phrase.CostExileMany);
                case Cost.ExileFromEach each:
                    return Narration.Say(Phrase.CostExileFromEach, "zones",
                        string.Join(", ", ExiledZones(each.Zones)));
                default:
                    return Spaced(cost.GetType().Name).ToLowerInvariant();
            }
        }

        private static IEnumerable<string> ExiledZones(IReadOnlyList<Zone> zones)
        {
            foreach (Zone zone in zones)
            {
                switch (zone)
                {
                    case Zone.Hand:
                        yield return Narration.Say(Phrase.CostFromHand);
                        break;
                    case Zone.Field:
                        yield return Narration.Say(Phrase.CostFromField);
                        break;
                    case Zone.Discard:
                        yield return Narration.Say(Phrase.CostFromArchive);
                        break;
                    default:
                        yield return Spaced(zone.ToString()).ToLowerInvariant();
                        break;
                }
            }
        }

        /// <summary>
        /// A count and its noun: the singular phrase for one, the counted phrase otherwise.
        /// </summary>
        private static string Counted(int count, Phrase one, Phrase many)
        {
            // Only exactly one takes the singular phrase. Zero and every other count go through
            // the counted phrase, which receives the raw count for plural selection.
            return count == 1 ? Narration.Say(one) : Narration.Counted(many, count, Number(count));
        }

        /// <summary>
        /// An amount that is a number spoken, or a variable answered by its name.
        /// </summary>
        private static string AmountWords(Amount amount)
        {
            switch (amount)
            {
                case Amount.Literal literal:
                    return Number(literal.Value);
                case Amount.Variable variable:
                    // A variable amount is read by its name rather than by a value.
                    return variable.Name.ToString();
                default:
                    return Narration.Say(Phrase.AmountCounted);
            }
        }

        /// <summary>
        /// What a card is by kind: a legend reads with the language's own legend word, every other
        /// kind with its word.
        /// </summary>
        internal static string KindWords(CardKind kind)
        {
            return kind switch
            {
                CardKind.LegendaryCreature => Narration.LegendKind(Narration.Language),
                _ => Narration.Word(kind),
            };
        }

        /// <summary>
        /// Splits Pascal case so a kind or subtype reads word by word.
        /// </summary>
        internal static string Spaced(string pascal)
        {
            var spaced = new StringBuilder(pascal.Length + 4);
            foreach (char c in pascal)
            {
                // A space goes before each uppercase letter except at the very start. For example,
                // "EndPhase" becomes "End Phase", and a run of capitals is split letter by letter,
                // so "HP" becomes "H P".
                if (char.IsUpper(c) && spaced.Length > 0)
                {
                    spaced.Append(' ');
                }

                spaced.Append(c);
            }

            return spaced.ToString();
        }

        private static string Capitalized(string text)
        {
            // An empty string is returned unchanged. Otherwise only the first character is raised,
            // invariantly, and the rest is left as it is.
            return text.Length == 0 ? text : char.ToUpperInvariant(text[0]) + text.Substring(1);
        }

        /// <summary>An integer exactly as a table places it in a sentence, whatever the culture running the voices.</summary>
        private static string Number(int value)
        {
            // The invariant culture keeps digits and signs the same whatever culture the voices
            // run under.
            return value.ToString(CultureInfo.InvariantCulture);
        }

        #endregion
    }
}
