using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Unity.Duel;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// The choices of a duel against the engine's bot, held in this process. A hosted seat asks one
    /// chooser for both players: the person's seat is answered by what they hand over, and the other
    /// seat by an <see cref="InProcessBot"/> opened over the same duel, one move at a time, each move
    /// left for <see cref="MovePace"/> before it is made.
    ///
    /// The duel is handed over with the chooser: disposing this closes the bot and then the duel, the
    /// order the bot asks for.
    /// </summary>
    public sealed class VsAiChoices : IDuelChoices, IDuelSets, IDisposable
    {
        /// <summary>How long the bot's move is held back before it is made, so the person can follow it.</summary>
        public static readonly TimeSpan MovePace = TimeSpan.FromSeconds(1);

        readonly InProcessDuelSession duel;
        readonly HandedChoices handed;
        readonly PlayerId person;
        readonly InProcessBot bot;
        readonly TimeSpan pace;
        readonly object guard = new object();
        /// <summary>Held while the bot searches, so the bot and the duel are not closed under it.</summary>
        readonly object closing = new object();

        /// <summary>The answers the bot's last move gives to the questions its action asks, in order.</summary>
        readonly Queue<IReadOnlyList<int>> answers = new Queue<IReadOnlyList<int>>();

        volatile bool over;

        public VsAiChoices(InProcessDuelSession duel, HandedChoices handed, PlayerId person, BotTier tier, long botSeed, TimeSpan pace)
        {
            if (duel == null) throw new ArgumentNullException("duel");
            if (handed == null) throw new ArgumentNullException("handed");
            if (pace < TimeSpan.Zero) throw new ArgumentOutOfRangeException("pace", pace, "a pace is no time or some");
            this.duel = duel;
            this.handed = handed;
            this.person = person;
            this.pace = pace;
            // The bot takes whichever of the two seats the person does not.
            bot = InProcessBot.Open(duel, tier, person == PlayerId.One ? PlayerId.Two : PlayerId.One, botSeed);
        }

        /// <summary>The person's own choices.</summary>
        public HandedChoices Person { get { return handed; } }

        public int ChooseAction(PlayerId player, IReadOnlyList<OfferedAction> offered)
        {
            if (player == person) return handed.ChooseAction(player, offered);
            var wait = Stopwatch.StartNew();
            BotMove move;
            // The search runs outside the guard, so Dispose can wake the pace and cancel it meanwhile.
            lock (closing)
            {
                if (over) return DuelRunner.Abandon;
                move = bot.Move();
            }
            lock (guard)
            {
                answers.Clear();
                foreach (IReadOnlyList<int> answer in move.Answers) answers.Enqueue(answer);
                // The pace is counted from when the bot was asked, so a slow search is not paced twice.
                TimeSpan spare;
                while (!over && (spare = pace - wait.Elapsed) > TimeSpan.Zero) Monitor.Wait(guard, spare);
                return over ? DuelRunner.Abandon : move.Ordinal;
            }
        }

        public int Choose(PlayerId player, IReadOnlyList<OfferedAnswer> options)
        {
            if (player == person) return handed.Choose(player, options);
            return Answer()[0];
        }

        public IReadOnlyList<int> ChooseSeveral(PlayerId player, IReadOnlyList<OfferedAnswer> options)
        {
            if (player == person) return handed.ChooseSeveral(player, options);
            return Answer();
        }

        /// <summary>Wakes a paced move and closes the person's choices, the bot, and then the duel.</summary>
        public void Dispose()
        {
            lock (guard)
            {
                over = true;
                Monitor.PulseAll(guard);
            }
            // A search under way returns at once, so the bot is free to be closed.
            bot.Cancel();
            handed.Dispose();
            lock (closing)
            {
                bot.Dispose();
                duel.Dispose();
            }
        }

        /// <summary>The bot's next answer to the questions of its move; declined when the move gave no more.</summary>
        IReadOnlyList<int> Answer()
        {
            lock (guard)
            {
                return over || answers.Count == 0 ? Declined : answers.Dequeue();
            }
        }

        static readonly IReadOnlyList<int> Declined = new[] { DuelRunner.Abandon };
    }
}
