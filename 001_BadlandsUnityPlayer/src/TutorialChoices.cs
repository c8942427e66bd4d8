using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Unity.Duel;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// The guided duel. Every question it is asked is answered from a line of the script, or stops the
    /// game at that line, so what is shown next is always what the script says.
    /// 
    /// With a person, <see cref="Person"/> holds their choices: the callouts of each step wait until they have
    /// been acknowledged, and the person's own questions are asked of them until they give the script's
    /// answer. Without one (<see cref="Unattended"/>), every step is taken straight from the script.
    /// </summary>
    public sealed class TutorialChoices : IDuelChoices, IDuelSets, IDisposable
    {
        /// <summary>
        /// How long a step taken for another seat stays on screen by default.
        /// </summary>
        public static readonly TimeSpan FramePace = TimeSpan.FromSeconds(1.5);

        readonly Tutorial tutorial;

        /// <summary>The person's own choices, or null for an unattended game.</summary>
        public HandedChoices Person { get { return person; } }
        readonly HandedChoices person;
        readonly TimeSpan pace;
        readonly object guard = new object();

        /// <summary>The script step to be asked about next.</summary>
        int cursor;

        /// <summary>Where the script was when the last action was offered; a withdrawn question goes back there.</summary>
        int walk;

        /// <summary>How many callouts of the current moment the person has acknowledged. The step is not
        /// taken until enough of them are (Acknowledge).</summary>
        int acknowledged;

        /// <summary>The moment shown now, or null.</summary>
        TutorialMoment published;

        /// <summary>Why the game stopped, and where in the script it was, for whatever called it.</summary>
        TutorialDivergedException diverged;

        bool over;

        /// <summary>
        /// A game with no person in it: every step is taken from the script, with no pace.
        /// </summary>
        public static TutorialChoices Unattended(Tutorial tutorial)
        {
            return new TutorialChoices(tutorial, TimeSpan.Zero);
        }

        /// <summary>A game with a person in it, at <see cref="FramePace"/>.</summary>
        public TutorialChoices(Tutorial tutorial, HandedChoices person) : this(tutorial, person, FramePace) { }

        /// <summary>A pace is how long a step taken for another seat is left on screen.</summary>
        public TutorialChoices(Tutorial tutorial, HandedChoices person, TimeSpan pace) : this(tutorial, pace) { if (person == null) throw new ArgumentNullException("person"); this.person = person; }

        TutorialChoices(Tutorial tutorial, TimeSpan pace)
        {
            if (tutorial == null) throw new ArgumentNullException("tutorial");
            if (pace < TimeSpan.Zero) throw new ArgumentOutOfRangeException("pace", pace, "a pace is no time or some");
            this.tutorial = tutorial;
            this.pace = pace;
        }

        /// <summary>What the directions panel is to present. The bots never read it: <see cref="ChooseAction"/>
        /// answers from the script, not from what is being shown.</summary>
        public TutorialMoment Current() { lock (guard) return published; }

        /// <summary>Which moment the script is at, or how far it got when the game stopped.</summary>
        public int Next { get { lock (guard) return cursor; } }

        /// <summary>Every moment was said and taken.</summary>
        public bool Finished { get { lock (guard) return cursor >= tutorial.Steps.Count; } }

        public TutorialDivergedException Diverged { get { lock (guard) return diverged; } }

        /// <summary>
        /// The shown callout has been read. Returns false for a moment that is no longer shown, that
        /// shows no callout, or where the person moves and the last callout is already shown.
        /// </summary>
        public bool Acknowledge(TutorialMoment shown)
        {
            if (shown == null) throw new ArgumentNullException("shown");
            lock (guard)
            {
                // Rejects a moment that has since been replaced, one with nothing shown, and the
                // last callout of the person's own move, since that one stays until they answer.
                if (shown != published || shown.Showing < 0
                    || (shown.PersonMoves && shown.Showing == shown.Callouts.Count - 1))
                {
                    return false;
                }
                // Showing is worked out from the updated count, so the increment has to come
                // first.
                acknowledged++;
                published = shown.At(Showing(shown.Callouts.Count, shown.PersonMoves));
                // Wakes Take, which is waiting for enough acknowledgements.
                Monitor.PulseAll(guard);
                return true;
            }
        }

        public int ChooseAction(PlayerId player, IReadOnlyList<OfferedAction> offered)
        {
            if (offered == null) throw new ArgumentNullException("offered");
            int at;
            lock (guard)
            {
                // Past the end of the script or after Dispose, the call blocks until the game is
                // over when a person is present. It then gives back -1.
                if (over || cursor >= tutorial.Steps.Count) return AfterTheEnd()[0];
                at = cursor;
                // Remembered so a withdrawn question later on can come back to this action.
                walk = cursor;
            }

            var words = new List<string>(offered.Count);
            foreach (OfferedAction o in offered) words.Add(TutorialWire.Encode(o.Action));
            TutorialStep step = tutorial.Steps[at];

            if (step.Seat != player)
            {
                // The game offered this seat something the script gives another seat, so the game
                // stops. The exception is both stored and thrown.
                throw Diverge(at, words, player + " was offered an action, and the step is " + step.Seat + "'s");
            }
            if (step.ActionWire == null)
            {
                throw Diverge(at, words, player + " was offered an action, and the step answers a question");
            }

            // Each script entry must match exactly one offered entry, by its encoded text.
            int[] taken = Matched(at, new[] { step.ActionWire }, words);
            var path = new[] { offered[taken[0]] };
            // Only the person's own question calls this. There, person is non-null, because
            // hasQuestion needs a person.
            return Take(at, taken, path, null, () => new[] { person.ChooseAction(player, offered) })[0];
        }

        /// <summary>
        /// The one option the script's step names. A step that answers with any other number of
        /// options is a script wrong, and said as one.
        /// </summary>
        public int Choose(PlayerId player, IReadOnlyList<OfferedAnswer> options)
        {
            return Answered(player, options, false)[0];
        }

        /// <summary>
        /// The options the step names, in the step's order.
        /// </summary>
        public IReadOnlyList<int> ChooseSeveral(PlayerId player, IReadOnlyList<OfferedAnswer> options)
        {
            return Answered(player, options, true);
        }

        public void Dispose()
        {
            lock (guard)
            {
                over = true;
                published = null;
                Monitor.PulseAll(guard);
            }
            // Disposed outside the lock, after waiters have been woken.
            if (person != null) person.Dispose();
        }

        IReadOnlyList<int> Answered(PlayerId player, IReadOnlyList<OfferedAnswer> options, bool several)
        {
            if (options == null) throw new ArgumentNullException("options");
            int at;
            lock (guard)
            {
                if (over || cursor >= tutorial.Steps.Count) return AfterTheEnd();
                at = cursor;
            }

            var words = new List<string>(options.Count);
            foreach (OfferedAnswer o in options) words.Add(TutorialWire.Encode(o.Option));
            TutorialStep step = tutorial.Steps[at];

            if (step.Seat != player)
            {
                throw Diverge(at, words, player + " was asked a question, and the step is " + step.Seat + "'s");
            }
            if (step.AnswerWire == null)
            {
                throw Diverge(at, words, player + " was asked a question, and the step takes an action");
            }
            // A single-option question needs a step with exactly one answer. ChooseSeveral takes
            // any number, zero included.
            if (!several && step.AnswerWire.Count != 1)
            {
                throw Diverge(at, words, "the question takes one option, and the step answers it with " + step.AnswerWire.Count.ToString(CultureInfo.InvariantCulture));
            }

            int[] taken = Matched(at, step.AnswerWire, words);
            var path = new OfferedAnswer[taken.Length];
            for (int n = 0; n < taken.Length; n++) path[n] = options[taken[n]];
            return Take(at, taken, null, path, delegate
            {
                return several ? person.ChooseSeveral(player, options) : (IReadOnlyList<int>)new[] { person.Choose(player, options) };
            });
        }

        /// <summary>
        /// Shows the step and waits until its callouts have been acknowledged (and, for another seat,
        /// until the pace has passed), then takes the script's answer. Where the person moves, they are
        /// asked until they give the script's answer. <see cref="Abandoned"/> comes back when the game
        /// is over or the question was withdrawn.
        /// </summary>
        IReadOnlyList<int> Take(int index, int[] scripted, IReadOnlyList<OfferedAction> actions,
                                IReadOnlyList<OfferedAnswer> answers, Func<IReadOnlyList<int>> ask)
        {
            TutorialStep step = tutorial.Steps[index];
            // A step is taken for another seat whenever it is not the person's. That includes
            // every step of an unattended game, though the pace is zero there.
            var taking = step.Seat != tutorial.Person;

            // The person's own question is shown with the last callout, so that one is not waited for.
            var hasQuestion = person != null && !taking && !step.Taken;
            int callouts = step.Say.Count;
            // Callouts the person must acknowledge before the step goes on. With no person, none
            // are waited for. Where the person moves, the last callout is shown beside their
            // question and is not waited on, so three callouts mean two acknowledgements. With no
            // callouts, Math.Max keeps the count at zero.
            int toShow = person == null ? 0 : (hasQuestion ? Math.Max(0, callouts - 1) : callouts);

            var wait = Stopwatch.StartNew();
            lock (guard)
            {
                // Unattended, every callout counts as acknowledged, so Showing gives -1 and
                // nothing is shown.
                acknowledged = person == null ? callouts : 0;
                published = new TutorialMoment(index, step.Seat, hasQuestion, actions, answers,
                                               step.Say, Showing(callouts, hasQuestion));
                Monitor.PulseAll(guard);

                while (!over && acknowledged < toShow) Monitor.Wait(guard);
                // The pace is counted from when the step was shown, so time spent reading callouts
                // counts toward it. With a 1.5 s pace and 1 s of reading, only 0.5 s more is
                // waited. Dispose wakes the wait early through over.
                if (taking) { TimeSpan spare; while (!over && (spare = pace - wait.Elapsed) > TimeSpan.Zero) Monitor.Wait(guard, spare); }
                if (over)
                {
                    published = null;
                    return Abandoned;
                }
                // Bots and unattended steps end here with the script's answer. Only the person's
                // own question goes on to be asked.
                if (!hasQuestion) return Taken(index, scripted);
            }

            while (true)
            {
                // Asked outside the lock, so Acknowledge and Dispose can run while the person
                // decides.
                IReadOnlyList<int> given = ask();
                lock (guard)
                {
                    if (over)
                    {
                        published = null;
                        return Abandoned;
                    }

                    // The question was withdrawn: the script goes back to where it was asked.
                    if (given.Count == 1 && given[0] == DuelRunner.Abandon)
                    {
                        // Both ChooseAction and Answered set cursor before a withdrawal. Only
                        // ChooseAction moves walk, so this returns to the step where the last
                        // action was offered, even when the withdrawn question came after it.
                        cursor = walk;
                        published = null;
                        Monitor.PulseAll(guard);
                        return Abandoned;
                    }
                    // Any other answer is ignored and the person is asked again, until they give
                    // the script's entries, in any order.
                    if (SameEntries(given, scripted)) return Taken(index, scripted);
                }
            }
        }

        IReadOnlyList<int> Taken(int index, int[] scripted)
        {
            cursor = index + 1;
            published = null;
            Monitor.PulseAll(guard);
            return scripted;
        }

        IReadOnlyList<int> AfterTheEnd()
        {
            while (!over && person != null) Monitor.Wait(guard);
            return Abandoned;
        }

        /// <summary>
        /// Which callout is shown for this many callouts, given how many have been acknowledged, or -1
        /// for none. Where the person moves, the last callout stays shown with their question.
        /// </summary>
        int Showing(int callouts, bool personMoves)
        {
            // Where the person moves, the index stops at the last callout and never goes to -1, so
            // that callout stays up with the question. With no callouts, -1 is returned.
            if (personMoves) return callouts == 0 ? -1 : Math.Min(acknowledged, callouts - 1);
            // For everyone else, the callouts run out to -1 once all are acknowledged. For three
            // callouts, the values are 0, 1, 2, then -1.
            return acknowledged >= callouts ? -1 : acknowledged;
        }

        /// <summary>
        /// Where the script's words are among what is offered, in its order: once each, so a choice
        /// cannot be taken twice under two names for one thing.
        /// </summary>
        int[] Matched(int index, IReadOnlyList<string> scripted, IReadOnlyList<string> offered)
        {
            var taken = new int[scripted.Count];
            for (int n = 0; n < scripted.Count; n++)
            {
                int found = -1;
                int seen = 0;
                for (int m = 0; m < offered.Count; m++)
                {
                    // Every occurrence is counted. A scripted entry offered twice is as much a
                    // divergence as one offered not at all.
                    if (offered[m] != scripted[n]) continue;
                    found = m;
                    seen++;
                }
                if (seen != 1) throw Diverge(index, offered, (seen == 0 ? "nothing offered is " : seen.ToString() + " offered entries are ") + scripted[n]);
                // Two script entries that match the same offer would take one choice twice.
                if (Array.IndexOf(taken, found, 0, n) >= 0) throw Diverge(index, offered, "the step names one offered entry twice: " + scripted[n]);
                taken[n] = found;
            }
            return taken;
        }

        TutorialDivergedException Diverge(int index, IReadOnlyList<string> offered, string why)
        {
            var stopped = new TutorialDivergedException(index, tutorial.Steps[index].Label, why, offered);
            lock (guard)
            {
                // Kept so callers can read the reason after the thrown exception has been handled
                // elsewhere. Clearing published removes the panel.
                diverged = stopped;
                published = null;
                Monitor.PulseAll(guard);
            }
            return stopped;
        }

        static bool SameEntries(IReadOnlyList<int> given, int[] scripted)
        {
            // A different count fails early. Otherwise both are sorted copies, so order does not
            // matter but duplicates do: {1,1,2} does not equal {1,2,2}.
            if (given.Count != scripted.Length) return false;
            var a = new List<int>(given);
            var b = new List<int>(scripted);
            a.Sort();
            b.Sort();
            for (int n = 0; n < a.Count; n++) if (a[n] != b[n]) return false;
            return true;
        }

        /// <summary>What is given back instead of an answer, when the question is gone.</summary>
        static readonly IReadOnlyList<int> Abandoned = new[] { DuelRunner.Abandon };
    }

    /// <summary>What the tutorial is showing at that moment, and whose move it means.</summary>
    public sealed class TutorialMoment
    {
        internal TutorialMoment(int step, PlayerId seat, bool personMoves,
                                IReadOnlyList<OfferedAction> actions, IReadOnlyList<OfferedAnswer> answers,
                                IReadOnlyList<TutorialCallout> callouts, int showing)
        {
            Step = step;
            Seat = seat;
            PersonMoves = personMoves;
            Actions = actions;
            Answers = answers;
            Callouts = callouts;
            Showing = showing;
        }

        public int Step { get; private set; }

        /// <summary>The seat the step is for.</summary>
        public PlayerId Seat { get; private set; }

        public bool PersonMoves { get; private set; }
        public IReadOnlyList<OfferedAction> Actions { get; private set; }
        public IReadOnlyList<OfferedAnswer> Answers { get; private set; }

        /// <summary>Everything the moment says; <see cref="Showing"/> is the one shown now.</summary>
        public IReadOnlyList<TutorialCallout> Callouts { get; private set; }

        /// <summary>
        /// The callout shown now, or -1 for none. Where the person moves, their question follows the
        /// last callout.
        /// </summary>
        public int Showing { get; private set; }

        /// <summary>
        /// The same moment, with another callout shown.
        /// </summary>
        internal TutorialMoment At(int showing)
        {
            return new TutorialMoment(Step, Seat, PersonMoves, Actions, Answers, Callouts, showing);
        }
    }

    /// <summary>
    /// The script and the game have parted. <see cref="Step"/> is the line that did not match, and what
    /// was offered is carried so the difference can be read off the exception.
    /// </summary>
    public sealed class TutorialDivergedException : Exception
    {
        public TutorialDivergedException(int step, string label, string why, IReadOnlyList<string> offered)
            : base(Described(step, label, why, offered))
        {
            Step = step;
            Label = label;
            Why = why;
            // Copied, so later changes to the list given in do not change the report.
            Offered = new List<string>(offered).AsReadOnly();
        }

        /// <summary>The line that broke.</summary>
        public int Step { get; private set; }
        public string Label { get; private set; }

        /// <summary>What the game was asked that the script did not expect.</summary>
        public string Why { get; private set; }

        /// <summary>What the game offered, in the script's words.</summary>
        public IReadOnlyList<string> Offered { get; private set; }

        static string Described(int step, string label, string why, IReadOnlyList<string> offered)
        {
            var what = new System.Text.StringBuilder();
            what.Append("the tutorial diverged at step ").Append(step.ToString(CultureInfo.InvariantCulture)).Append(" (").Append(label).Append("): ").Append(why).Append(". Offered:");
            // An empty offer is written as "nothing", so the message never ends with a bare
            // "Offered:".
            if (offered.Count == 0) what.Append(" nothing");
            foreach (string o in offered) what.Append("\n  ").Append(o);
            return what.ToString();
        }
    }
}
