using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Unity.Duel;
namespace Badlands.Unity.Player {
    // The scripted adversary of a tutorial: the tutorial's own prompts answered unattended, so its declared
    // steps are checked against the engine rather than against a clicking finger.
    //
    // The checker opens the tutorial the way the player does -- `Tutorial.Opening`, against the staged base
    // set -- and advances the one session with the unattended choices (`TutorialChoices`) through
    // `DuelRunner.Advance`, the same loop the game runs. A step the engine does not keep is a divergence; a
    // duel decided before the lesson ends is one too; a lesson walked to its end is finished.
    public sealed class TutorialVerdict {
        static readonly IReadOnlyList<string> Nothing = new string[0];

        /// <summary>
        /// Finished and Refused carry step -1 and no label; a missing offer list becomes an empty
        /// one.
        /// </summary>
        TutorialVerdict(TutorialOutcome outcome, int step, string label, string reason,
            IReadOnlyList<string> offered) {
            Outcome = outcome;
            Step = step;
            Label = label;
            Reason = reason;
            Offered = offered ?? Nothing;
        }

        internal static readonly TutorialVerdict Done = new TutorialVerdict(
            TutorialOutcome.Finished, -1, null, null, null);

        internal static TutorialVerdict DivergedAt(int step, string label, string why,
            IReadOnlyList<string> offered) {
            return new TutorialVerdict(TutorialOutcome.Diverged, step, label, why, offered);
        }

        internal static TutorialVerdict RefusedFor(string reason) {
            return new TutorialVerdict(TutorialOutcome.Refused, -1, null, reason, null);
        }

        public TutorialOutcome Outcome { get; private set; }

        // The step's place in the lesson, from zero.
        public int Step { get; private set; }

        // The lesson's own line for that place, so the report names the declaration rather than an index.
        public string Label { get; private set; }

        // The engine's own answer for the refusal, or why the step could not be taken.
        public string Reason { get; private set; }

        // What the prompt offered at the step, so the diagnostic shows the game's choice rather than the book's.
        public IReadOnlyList<string> Offered { get; private set; }

        public override string ToString() {
            switch (Outcome) {
                case TutorialOutcome.Finished:
                    return "finished";
                case TutorialOutcome.Refused:
                    return "refused: " + Reason;
                default:
                    var reply = new StringBuilder();
                    reply.Append("diverged at step ")
                        .Append(Step.ToString(CultureInfo.InvariantCulture))
                        .Append(" (").Append(Label).Append("): ").Append(Reason).Append(". Offered:");
                    // Divergences with no offer, such as a duel decided early, show "nothing".
                    if (Offered.Count == 0) reply.Append(" nothing");
                    foreach (var line in Offered) reply.Append("\n  ").Append(line);
                    return reply.ToString();
            }
        }
    }

    // Runs a tutorial unattended to a verdict, in whatever build carries it.
    public static class TutorialCheck {

        // Against the card set the game plays: the one staged.
        public static TutorialVerdict Run(Tutorial tutorial) {
            return Run(tutorial, StagedBaseSet.CardSet(BaseSetOpening.Document()));
        }

        public static TutorialVerdict Run(Tutorial tutorial, string cardSet) {
            if (tutorial == null) throw new ArgumentNullException(nameof(tutorial));
            // The tutorial's own opening, against the given card set, in process.
            IDuelSession session;
            try {
                session = InProcessDuelSession.Open(tutorial.Opening(cardSet));
            } catch (BadlandsBoundaryException refused) {
                return TutorialVerdict.RefusedFor(refused.Message);
            }
            using (session) {
                using (var unattended = TutorialChoices.Unattended(tutorial)) {
                    try {
                        // The same loop the game runs, driven by the unattended choices.
                        while (!unattended.Finished) {
                            // False from Advance means the duel ended while the lesson still had
                            // steps; `Next` is the step it did not reach.
                            if (!DuelRunner.Advance(session, unattended, null)) {
                                var at = unattended.Next;
                                return TutorialVerdict.DivergedAt(at, tutorial.Steps[at].Label,
                                    "the duel was decided (" + session.ToAct().Result + ") before this step", null);
                            }
                        }
                    } catch (TutorialDivergedException diverged) {
                        // A scripted step the game refused, with the script's own label and the engine's reason.
                        return TutorialVerdict.DivergedAt(diverged.Step, diverged.Label, diverged.Why, diverged.Offered);
                    }
                    // Reached only when the unattended choices report every step taken.
                    return TutorialVerdict.Done;
                }
            }
        }
    }
}
