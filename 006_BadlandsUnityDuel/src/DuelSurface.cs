using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Unity.Duel
{
    /// <summary>
    /// Renders a duel as the text a watcher reads: a seat's view with the reveal beside it, the menus a seat is offered, and single
    /// actions and answers. The text exists to be watched and is never parsed.
    /// </summary>
    public static class DuelBoard
    {
        /// <summary>Renders <paramref name="view"/> as the text a watcher reads. Nothing here is read back.</summary>
        public static string Render(PlayerView view, ControllerReveal reveal)
        {
            // Builds the whole board as one string, so a watcher gets one screen per call rather
            // than a stream of fragments.
            var text = new StringBuilder();
            text.Append("turn ").Append(Number(view.TurnNumber))
                .Append("  phase ").Append(view.Phase)
                .Append("  active ").Append(view.ActivePlayer)
                .Append("  viewer ").Append(view.Viewer)
                .Append("  to act ").AppendLine(view.ToAct.HasValue ? view.ToAct.Value.ToString() : "nobody");
            // A result that is neither won nor drawn reads as "ongoing", so an unknown result arm
            // is shown as still in play.
            text.Append("result ").AppendLine(ResultOf(view.Result));
            if (view.Prompt.HasValue)
            {
                text.Append("prompt ").AppendLine(view.Prompt.Value.ToString());
            }
            if (view.Window != null)
            {
                text.Append("window ").Append(view.Window.Step).Append(", priority ").Append(view.Window.Priority)
                    .Append(", passes ").AppendLine(Number(view.Window.Passes));
            }
            if (view.Battle != null)
            {
                text.Append("battle ").Append(view.Battle.Step).Append(": ").Append(view.Battle.Attacker)
                    .Append(" attacking, blocked by ").AppendLine(view.Battle.Blocker.HasValue ? view.Battle.Blocker.Value.ToString() : "nobody");
            }
            if (view.Arena != null)
            {
                text.Append("arena ").AppendLine(Card(view.Arena));
            }
            // Stack entries are numbered from zero in list order, as the view holds them.
            for (var i = 0; i < view.Stack.Count; i++)
            {
                text.Append("stack ").Append(Number(i)).Append(' ').AppendLine(Entry(view.Stack[i]));
            }
            // The own side lists hand cards in full, while the opponent side shows only counts;
            // both go through the one view, so what is printed is only what this viewer may see.
            RenderOwn(text, view.Own);
            RenderOpponent(text, view.Opponent);
            // Reveal may be null; then the reveal line is left out entirely rather than printed
            // empty.
            if (reveal != null)
            {
                text.Append("revealed to ").Append(reveal.Controller).Append(':');
                foreach (var card in reveal.Cards)
                {
                    text.Append(' ').Append(Card(card));
                }
                text.AppendLine();
            }
            return text.ToString();
        }

        /// <summary>A menu someone can read: the choices a seat was offered, each with the number it is answered by.</summary>
        public static string Render(ActionOffer offer)
        {
            var text = new StringBuilder();
            // The revision is printed with the menu so that a watcher can match a menu to the
            // board it was offered against.
            text.Append(offer.Player).Append(" may, at revision ").Append(Number(offer.Revision)).AppendLine(":");
            for (var i = 0; i < offer.Actions.Count; i++)
            {
                // The printed number is the menu index that IDuelChoices.ChooseAction returns, so
                // index 0 is the first action.
                text.Append("  ").Append(Number(i)).Append(") ").AppendLine(Action(offer.Actions[i].Action));
            }
            return text.ToString();
        }

        /// <summary>A menu someone can read: the answers one question was offered.</summary>
        public static string Render(QuestionOffer question)
        {
            var text = new StringBuilder();
            text.Append(question.Question.Stage).Append(" asks ").Append(Name(question.Question.Asks)).AppendLine(":");
            for (var i = 0; i < question.Options.Count; i++)
            {
                // As with actions, the printed number is the index into Options that Choose
                // returns.
                text.Append("  ").Append(Number(i)).Append(") ").AppendLine(Option(question.Options[i].Option));
            }
            return text.ToString();
        }

        /// <summary>One of the duel's actions, written as a short description.</summary>
        public static string Render(DuelAction action)
        {
            return Action(action);
        }

        /// <summary>One answer, written as the value it carries.</summary>
        public static string Render(OfferedOption option)
        {
            return Option(option);
        }

        private static void RenderOwn(StringBuilder text, OwnSideView side)
        {
            text.Append("you: ").Append(Number(side.Board.Hp)).Append(" hp, ").Append(Number(side.Board.MainDeckSize))
                .Append(" in deck, ").Append(Number(side.Hand.Count)).Append(" in hand, ")
                .Append(Number(side.Reserve.Count)).Append(" in reserve, ").Append(Number(side.NexusDeck.Count))
                .AppendLine(" in the Nexus deck");
            text.Append("  legend ").AppendLine(side.Board.LegendZone == null ? "-" : Card(side.Board.LegendZone));
            text.Append("  army").AppendLine(Slots(side.Board.Army));
            text.Append("  traps").AppendLine(Slots(side.TrapZones));
            text.Append("  hand");
            foreach (var card in side.Hand)
            {
                text.Append(' ').Append(Card(card));
            }
            text.AppendLine();
            text.Append("  discard ").Append(Number(side.Board.Discard.Count)).Append(", exile ")
                .AppendLine(Number(side.Board.Exile.Count));
        }

        private static void RenderOpponent(StringBuilder text, OpponentSideView side)
        {
            text.Append("them: ").Append(Number(side.Board.Hp)).Append(" hp, ").Append(Number(side.Board.MainDeckSize))
                .Append(" in deck, ").Append(Number(side.HandCount)).Append(" in hand, ").Append(Number(side.ReserveCount))
                .Append(" in reserve, ").Append(Number(side.NexusDeckCount)).AppendLine(" in the Nexus deck");
            text.Append("  legend ").AppendLine(side.Board.LegendZone == null ? "-" : Card(side.Board.LegendZone));
            text.Append("  army").AppendLine(Slots(side.Board.Army));
            text.Append("  traps");
            foreach (var slot in side.TrapZones)
            {
                text.Append(' ').Append(Trap(slot));
            }
            text.AppendLine();
            text.Append("  discard ").Append(Number(side.Board.Discard.Count)).Append(", exile ")
                .AppendLine(Number(side.Board.Exile.Count));
        }

        private static string Slots(IReadOnlyList<CardView?> slots)
        {
            var text = new StringBuilder();
            foreach (var slot in slots)
            {
                // A null slot prints "-" so that each slot keeps its place and army positions stay
                // readable by column.
                text.Append(' ').Append(slot == null ? "-" : Card(slot));
            }
            return text.ToString();
        }

        private static string Trap(TrapSlotView slot)
        {
            // An empty trap slot prints "-"; a set trap the viewer may not see prints "set"
            // instead of a card.
            if (slot == null)
            {
                return "-";
            }
            if (slot is TrapSlotView.Known known)
            {
                return Card(known.Card);
            }
            return "set";
        }

        private static string Card(CardView card)
        {
            var text = new StringBuilder();
            text.Append('#').Append(card.Id);
            if (card.FaceDown)
            {
                text.Append(" face-down");
            }
            // Name and stats are printed only when Effective is present; the id and definition id
            // are always printed, so even a card with no face shown can be told apart.
            if (card.Effective != null)
            {
                text.Append(' ').Append(card.Effective.Name);
                if (card.Effective.Stats != null)
                {
                    text.Append(" [").Append(Number(card.Effective.Stats.Atk)).Append('/')
                        .Append(Number(card.Effective.Stats.CurrentHp)).Append(" of ")
                        .Append(Number(card.Effective.Stats.MaxHp)).Append(']');
                }
            }
            text.Append(" (").Append(card.DefinitionId).Append(')');
            foreach (var status in card.Statuses)
            {
                text.Append(' ').Append(status.Name).Append('=').Append(Number(status.Value));
            }
            foreach (var equipment in card.AttachedEquipment)
            {
                // Equipment is rendered through Card itself, so equipment carried by equipment
                // nests as "+#a +#b".
                text.Append(" +").Append(Card(equipment));
            }
            return text.ToString();
        }

        private static string Entry(Resolvable entry)
        {
            // Only pending effects get a full description; any other stack entry falls back to its
            // type name.
            return entry is Resolvable.PendingEffect pending ? Effect(pending) : Name(entry);
        }

        private static string Effect(Resolvable.PendingEffect pending)
        {
            var text = new StringBuilder();
            text.Append("effect ").Append(Number(pending.EffectId)).Append(" of #").Append(pending.Card);
            foreach (var target in pending.Targets)
            {
                text.Append(" -> ").Append(Unit(target));
            }
            return text.ToString();
        }

        private static string Action(DuelAction action)
        {
            switch (action)
            {
                case DuelAction.PlayCard play:
                    return "play #" + play.Card;
                case DuelAction.Attack attack:
                    return "attack with #" + attack.Attacker;
                case DuelAction.Block block:
                    return "block with #" + block.Blocker;
                case DuelAction.Equip equip:
                    return "equip #" + equip.Equipment;
                case DuelAction.SetTrap set:
                    return "set #" + set.Card;
                case DuelAction.FireTrigger fire:
                    return "fire " + fire.Trigger.CardName + " effect " + Number(fire.Trigger.EffectId);
                case DuelAction.DeclineTrigger decline:
                    return "decline " + decline.Trigger.CardName + " effect " + Number(decline.Trigger.EffectId);
                case DuelAction.UseQuickEffect quick:
                    return "use " + quick.Effect.CardName + " effect " + Number(quick.Effect.EffectId);
                case DuelAction.ChooseTurnOrder turnOrder:
                    return turnOrder.GoFirst ? "go first" : "go second";
                case DuelAction.ChooseBranch branch:
                    return "take branch " + Number(branch.Branch);
                // Any action arm not listed here, such as a concede, falls back to its type name
                // rather than failing.
                default:
                    return Name(action);
            }
        }

        private static string Option(OfferedOption option)
        {
            switch (option)
            {
                case OfferedOption.NamedCard named:
                    return "#" + named.Card;
                case OfferedOption.NamedPlayer named:
                    return named.Player.ToString();
                case OfferedOption.NamedPosition named:
                    return "position " + Number(named.Position);
                case OfferedOption.Counted counted:
                    return Number(counted.Value);
                case OfferedOption.NamedAction named:
                    return Name(named.Action);
                default:
                    return Name(option);
            }
        }

        private static string Unit(UnitRef unit)
        {
            switch (unit)
            {
                case UnitRef.OfCard card:
                    return "#" + card.Card;
                case UnitRef.OfPlayer player:
                    return player.Player.ToString();
                default:
                    return Name(unit);
            }
        }

        private static string ResultOf(GameResult result)
        {
            switch (result)
            {
                case GameResult.Won won:
                    return won.Player + " won";
                case GameResult.Draw _:
                    return "a draw";
                default:
                    return "ongoing";
            }
        }

        private static string Name(object arm)
        {
            // Prints the runtime type name, which is the only description arms not matched above
            // get; null prints "-".
            return arm == null ? "-" : arm.GetType().Name;
        }

        private static string Number(int value)
        {
            // Invariant culture keeps digits free of locale grouping, so the same duel prints the
            // same text on every machine.
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>What one play of the duel recorded.</summary>
    public sealed class DuelOutcome
    {
        internal DuelOutcome(
            int revision,
            GameResult result,
            int commands,
            IReadOnlyList<EventView> eventsForOne,
            IReadOnlyList<EventView> eventsForTwo)
        {
            Revision = revision;
            Result = result;
            Commands = commands;
            EventsForOne = eventsForOne;
            EventsForTwo = eventsForTwo;
        }

        /// <summary>The duel's revision when it ended.</summary>
        public int Revision { get; }

        /// <summary>The result as of <see cref="Revision"/>.</summary>
        public GameResult Result { get; }

        /// <summary>How many moves this play made.</summary>
        public int Commands { get; }

        /// <summary>Everything the duel recorded, as player one was allowed to read it.</summary>
        public IReadOnlyList<EventView> EventsForOne { get; }

        /// <summary>Everything the duel recorded, as player two was allowed to read it.</summary>
        public IReadOnlyList<EventView> EventsForTwo { get; }

        /// <summary>What <paramref name="viewer"/> was allowed to read of the log.</summary>
        public IReadOnlyList<EventView> EventsFor(PlayerId viewer)
        {
            // Any viewer other than One gets player two's log, since a duel has only those two
            // seats.
            return viewer == PlayerId.One ? EventsForOne : EventsForTwo;
        }
    }

    /// <summary>
    /// Carries a duel between two automated seats to a decided result, giving each seat the duel waits on one move at a time.
    ///
    /// A play ends at a decided <see cref="GameResult"/>, or is refused after <see cref="MoveLimit"/> moves.
    /// </summary>
    public static class DuelRunner
    {
        /// <summary>The most moves a play may take before it is refused.</summary>
        public const int MoveLimit = 100000;

        /// <summary>What a choices source answers to decline what it was offered.</summary>
        public const int Abandon = -1;

        /// <summary>How many times in a row a seat's move may fail to stand before the runner gives up on it.</summary>
        public const int StaleRereadLimit = 20;

        /// <summary>How many times a seat's view and reveal are read while looking for a pair taken at one revision.</summary>
        public const int SteadyReads = 8;

        /// <summary>
        /// Gives the seat the duel is waiting on its move: the action it chooses, and then the questions that action asks, answered and
        /// submitted. Returns <c>false</c> once the result is decided.
        /// </summary>
        public static bool Advance(IDuelSession session, IDuelChoices choices, Action<string>? screen)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (choices == null) throw new ArgumentNullException(nameof(choices));
            // One read of who acts and the result; the seat is then taken from that same reading,
            // so the result and the seat belong together.
            var acting = session.ToAct();
            if (acting.Result is not GameResult.Ongoing)
            {
                return false;
            }
            // An ongoing duel with nobody to act breaks the duel's own contract, so this throws
            // instead of looping without moves.
            if (acting.ToAct is not PlayerId requested)
            {
                throw new InvalidOperationException("an ongoing duel waits on somebody");
            }
            Command(session, requested, choices, screen);
            return true;
        }

        /// <summary>
        /// Gives <paramref name="seat"/> its move when <paramref name="acting"/> says the duel is waiting on that seat. Returns
        /// <c>false</c> for a decided result and for a duel waiting on another seat.
        /// </summary>
        public static bool Advance(
            IDuelSession session, IDuelChoices choices, Action<string>? screen, PlayerId seat, Acting acting)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (choices == null) throw new ArgumentNullException(nameof(choices));
            if (acting == null) throw new ArgumentNullException(nameof(acting));
            if (acting.Result is not GameResult.Ongoing)
            {
                return false;
            }
            if (acting.ToAct is not PlayerId requested)
            {
                throw new InvalidOperationException("an ongoing duel waits on somebody");
            }
            // This overload lets a caller that drives one seat skip turns that belong to the other
            // seat, without asking again who is to act.
            if (requested != seat)
            {
                return false;
            }
            Command(session, seat, choices, screen);
            return true;
        }

        /// <summary>
        /// Plays the duel to its end: every seat the engine waits on takes one move, until the result is decided.
        ///
        /// The move budget is <see cref="MoveLimit"/>; a play that uses it up throws rather than going on.
        /// </summary>
        public static DuelOutcome Play(IDuelSession session, IDuelChoices choices, Action<string>? screen)
        {
            var commands = 0;
            // Each true from Advance is one seat's command, made up of possibly several
            // submissions; the budget counts commands, not submissions.
            while (Advance(session, choices, screen))
            {
                // Pre-increment checks after counting, so a play may take exactly MoveLimit
                // commands and throws on the next one.
                if (++commands > MoveLimit)
                {
                    throw new InvalidOperationException(
                        "this duel has taken the whole budget of " + MoveLimit.ToString(CultureInfo.InvariantCulture)
                        + " commands without reaching a decided result. The bound is a detector and not a proof: "
                        + "it says this duel did not decide in far more moves than one needs, not that it could not have");
                }
            }
            // Read again after the loop so the recorded revision and result are those at which
            // Advance saw the duel decided.
            var acting = session.ToAct();
            return new DuelOutcome(
                acting.Revision,
                acting.Result,
                commands,
                EventsOf(session, PlayerId.One),
                EventsOf(session, PlayerId.Two));
        }

        /// <summary>
        /// <paramref name="seat"/>'s view of the duel together with the reveal beside it, taken again while the duel moved between the
        /// reads, so the two are readings of one revision.
        /// </summary>
        public static SeatBoard BoardAsOf(IDuelSession session, PlayerId seat, Acting acting)
        {
            if (session == null) throw new ArgumentNullException(nameof(session));
            if (acting == null) throw new ArgumentNullException(nameof(acting));
            var revision = acting.Revision;
            // The view and reveal are two reads; if the revision moved while they were taken they
            // may come from different states, so reread, up to SteadyReads times.
            for (var attempt = 0; attempt < SteadyReads; attempt++)
            {
                var read = session.View(seat);
                var beside = session.Revealed(seat);
                // The check runs after both reads, so an unchanged revision covers both of them.
                var now = session.ToAct().Revision;
                if (now == revision)
                {
                    return new SeatBoard(revision, read, beside);
                }
                // Taking the new revision as the target means the next attempt only has to stay
                // still once, instead of returning to the first revision.
                revision = now;
            }
            throw new InvalidOperationException(
                "this seat could not read a view and the reveal beside it from one revision in "
                + SteadyReads.ToString(CultureInfo.InvariantCulture) + " attempts: the duel moved under every one of them, and stands at revision "
                + revision.ToString(CultureInfo.InvariantCulture)
                + ". The bound is a detector and not a proof — it says this duel is moving faster than one seat can read a board, not that the "
                + "read could not have settled");
        }

        private static void Command(IDuelSession session, PlayerId player, IDuelChoices choices, Action<string>? screen)
        {
            // A false from TakeOne means the submission was refused because the duel moved on; the
            // seat retries on a fresh menu until its command stands.
            for (var moved = 0; !TakeOne(session, player, choices, screen); moved++)
            {
                if (moved >= StaleRereadLimit)
                {
                    throw new InvalidOperationException(
                        "this duel moved on under " + player + " more than "
                        + StaleRereadLimit.ToString(CultureInfo.InvariantCulture) + " times in a row without taking a command from them, "
                        + "which is a seat that cannot get a word in rather than a duel being played quickly");
                }
                var now = session.ToAct();
                // If the duel is decided, or now waits on the other seat, this seat's turn is over
                // and the refusal is no error.
                if (now.Result is not GameResult.Ongoing || now.ToAct != player)
                {
                    return;
                }
            }
        }

        /// <summary>One reading of what <paramref name="player"/> may do: asks, answers, submits, and reports whether the command stood.</summary>
        private static bool TakeOne(IDuelSession session, PlayerId player, IDuelChoices choices, Action<string>? screen)
        {
            // The board is rendered only when there is a screen, so headless play skips the two
            // extra session reads.
            var view = screen == null ? null : DuelBoard.Render(session.View(player), session.Revealed(player));
            var offer = session.Actions(player);
            // An empty menu for a seat that is no longer to act, or a decided duel, counts as
            // done; an empty menu while still waiting on this seat falls through to ChooseAction.
            if (offer.Actions.Count == 0)
            {
                var acting = session.ToAct();
                if (acting.Result is not GameResult.Ongoing || acting.ToAct != player)
                {
                    return true;
                }
            }
            Show(screen, view);
            Show(screen, DuelBoard.Render(offer));
            var index = choices.ChooseAction(player, offer.Actions);
            // Declining counts as a command that stood, so Command does not retry it.
            if (index == Abandon)
            {
                return true;
            }
            var answering = offer.Actions[index];
            var submission = answering.Choose();
            QuestionOffer? asked = null;
            // One action can ask several questions in turn; each answer is submitted again until
            // it is accepted or refused.
            while (true)
            {
                var outcome = session.Submit(submission);
                if (outcome is Submitted.Accepted)
                {
                    return true;
                }
                if (outcome is Submitted.Asks asks)
                {
                    asked = asks.Question;
                    Show(screen, DuelBoard.Render(asked));
                    submission = Answered(choices, player, asked);
                    if (submission == null)
                    {
                        break;
                    }
                    continue;
                }
                // An answer naming no offered option gets one more answer to the same question,
                // redrawn from choices, instead of a refused command; a second such refusal means
                // the question went stale, so the command is reported as not standing.
                if (outcome is Submitted.Refused refused && refused.Rule == ProtocolRule.NoSuchOption && asked != null)
                {
                    submission = Answered(choices, player, asked);
                    asked = null;
                    if (submission == null)
                    {
                        break;
                    }
                    continue;
                }
                // Any outcome other than accept, ask or refuse breaks the surface's offer, so it
                // throws rather than being retried.
                if (outcome is not Submitted.Refused)
                {
                    throw new InvalidOperationException(
                        "the surface offered this action and then answered " + outcome);
                }
                // A refusal of any other rule reports the command as not standing, so Command
                // rereads and tries again.
                return false;
            }
            return true;
        }

        /// <summary>One read from the question's arity; null when the controller declined before one was made.</summary>
        private static Submission? Answered(IDuelChoices choices, PlayerId player, QuestionOffer question)
        {
            // Several answers are asked for only when the controller also implements IDuelSets and
            // the question takes several; otherwise one choice is wrapped as a one-item list.
            var ordered = choices is IDuelSets sets && question.TakesSeveral
                ? sets.ChooseSeveral(player, question.Options)
                : new[] { choices.Choose(player, question.Options) };
            // Abandon is checked only in the first place, so a list such as {2, -1} would index
            // with -1 further down.
            if (ordered.Count == 0 || ordered[0] == Abandon)
            {
                return null;
            }
            // A single choice goes through Answer even for a question that takes several.
            if (ordered.Count == 1)
            {
                return question.Answer(question.Options[ordered[0]]);
            }
            var chosen = new List<OfferedAnswer>(ordered.Count);
            foreach (var index in ordered)
            {
                chosen.Add(question.Options[index]);
            }
            return question.AnswerAll(chosen);
        }

        private static void Show(Action<string>? screen, string? text)
        {
            if (screen != null)
            {
                // Only reached with a screen, and callers pass a null text only when screen is
                // null.
                screen(text!);
            }
        }
        private static IReadOnlyList<EventView> EventsOf(IDuelSession session, PlayerId viewer)
        {
            // Reading from revision 0 gets the full log as that viewer may see it; any other reply
            // is treated as a broken session.
            if (session.EventsSince(0, viewer) is not Recount.Since replay)
            {
                throw new InvalidOperationException("the whole log is always recountable from revision 0 for " + viewer);
            }
            return replay.Events;
        }
    }

    /// <summary>One seat's readings of the duel at one revision: its view of the battlefield and the reveal that stands beside it.</summary>
    public sealed class SeatBoard
    {
        internal SeatBoard(int revision, PlayerView view, ControllerReveal reveal)
        {
            Revision = revision;
            View = view;
            Reveal = reveal;
        }

        /// <summary>The revision both were taken at.</summary>
        public int Revision { get; }

        /// <summary>What the seat was allowed to see of the battlefield at that revision.</summary>
        public PlayerView View { get; }

        /// <summary>The reveal read beside the view at that revision.</summary>
        public ControllerReveal Reveal { get; }
    }
}
