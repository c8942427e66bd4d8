/*
 * Turns the game's event history into the duel screen's log panel, its sounds and its short-lived
 * notices, and words why a duel ended. Chronicled drives the flow: it feeds new history from the
 * presenter into a lazily made DuelChronicle, plays or queues sounds, posts a notice for each new
 * entry that has one, then has Logged append rows. Chained wraps the rows of chains with two or
 * more links in a rail. Notices are kept newest first in both the Notices element and the notices
 * list, capped at MostNotices, and aged out by Aged. Lookups into the screen's tree throw at once
 * when an expected element is absent, and Glossing bolds card keywords and explains each one once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Badlands.Client.Wire;
using UnityEngine;
using UnityEngine.TextCore.Text;
using UnityEngine.UIElements;

namespace Badlands.Unity.Presentation
{
    public sealed partial class DuelScreen : IDisposable
    {
        private static readonly Vector2 TipOffset = new Vector2(18f, 20f);
        public static readonly Vector2 FromAbove = new Vector2(0f, -28f);
        public static readonly Vector2 FromTheRight = new Vector2(56f, 0f);
        private static readonly Color32 InkStrong = new Color32(255, 255, 255, 255);
        private static readonly Color32 Raised = new Color32(169, 232, 106, 255);
        private static readonly Color32 Lowered = new Color32(232, 119, 106, 255);
        private static readonly Color32 Untinted = new Color32(255, 255, 255, 255);
        /// <summary>
        /// Every value of Trigger, read once into an array for the whole type.
        /// </summary>
        private static readonly Trigger[] Triggers = (Trigger[])Enum.GetValues(typeof(Trigger));
        public static readonly Color32 CreaturePlayInk = new Color32(169, 232, 106, 255);
        public static readonly Color32 LegendPlayInk = new Color32(66, 150, 245, 255);
        public static readonly Color32 KillInk = new Color32(232, 72, 60, 255);
        /// <summary>
        /// The capture group holds the digits of the cost limit in a sentence such as "total cost
        /// is 3 or less".
        /// </summary>
        private static readonly Regex HandBudget = new Regex("total cost is (\\d+) or less");

        /// <summary>Why the duel ended, told from the viewer's side.</summary>
        private string Reason(GameResult.Won won, PlayerId near, PlayerId far)
        {
            // With no winner it is a draw: OutcomeDrawn while either side still has HP above zero,
            // and OutcomeBothHpReduced only when both are at zero or below.
            if (won is null)
            {
                if (presenter.OwnHp > 0 || presenter.OpponentHp > 0)
                {
                    return Narration.Say(Phrase.OutcomeDrawn);
                }
                return Narration.Say(Phrase.OutcomeBothHpReduced);
            }

            // The loser is whichever of near and far did not win, so a win by far makes near the
            // loser.
            PlayerId loser = won.Player == near ? far : near;
            IReadOnlyList<EventView> history = presenter.History;
            // Walks the history newest first, so the latest time-out, concession or abandonment by
            // the loser decides the reason, and the first match returns.
            for (int index = history.Count - 1; index >= 0; index--)
            {
                if (history[index] is EventView.Disclosed disclosed)
                {
                    if (disclosed.Event is DisclosedEvent.TimedOut timedOut && timedOut.Player == loser)
                    {
                        return Narration.Say(loser == near ? Phrase.OutcomeYouTimedOut : Phrase.OutcomeTheyTimedOut);
                    }
                    if (disclosed.Event is DisclosedEvent.Conceded conceded && conceded.Player == loser)
                    {
                        return Narration.Say(loser == near ? Phrase.OutcomeYouConceded : Phrase.OutcomeTheyConceded);
                    }
                    if (disclosed.Event is DisclosedEvent.Abandoned abandoned && abandoned.Player == loser)
                    {
                        // A spectator has no "you" or "they", so the abandoning duelist's account
                        // name is put into the phrase instead.
                        if (!presenter.Watching)
                        {
                            return Narration.Say(loser == near ? Phrase.OutcomeYouAbandoned : Phrase.OutcomeTheyAbandoned);
                        }
                        return Narration.Say(Phrase.OutcomePlayerAbandoned, OutcomeDuelistName, Account(loser));
                    }
                }
            }

            // With no such event, the loser's HP decides: at zero or below it was reduced,
            // otherwise an effect decided the duel.
            if ((loser == near ? presenter.OwnHp : presenter.OpponentHp) <= 0)
            {
                return Narration.Say(loser == near ? Phrase.OutcomeYourHpReduced : Phrase.OutcomeTheirHpReduced);
            }
            return Narration.Say(Phrase.OutcomeDecidedByEffect);
        }

        private static string Rating(int rating)
        {
            // The pattern groups thousands under the invariant culture, so 12345 becomes "12,345",
            // 0 becomes "0" and -1500 becomes "-1,500".
            return rating.ToString("#,##0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Invokes the action only when one is given, so a null handler is passed over without
        /// error.
        /// </summary>
        private static void Raise(Action raising)
        {
            if (raising != null)
            {
                raising.Invoke();
            }
        }

        /// <summary>Opens the log's panel.</summary>
        public void OpenLog()
        {
            // The fold sound plays only when the panel was shut, so opening it again is silent.
            if (!LogOpen)
            {
                Sounds.Play(SoundCue.PanelFold);
            }
            LogOpen = true;
            LogEntrance.Set(true);
            // Notices are hidden while the log is open and shown again by CloseLog.
            Notices.style.display = DisplayStyle.None;
            // Reopening starts at the present, not wherever it was last walked.
            if (presenter != null && presenter.Replaying)
            {
                Logged();
            }
            // Scrolls to the last row once layout has run, so an open log shows the newest line.
            ToTheEnd();
        }

        private void Looked(IReadOnlyList<EventView> history, int from)
        {
            // Only the last qualifying look from the start index onward is kept, because each
            // later match overwrites cards.
            IReadOnlyList<CardInstanceId> cards = null;
            for (int index = from; index < history.Count; index++)
            {
                // Only the viewer's own looks that name at least one card count.
                if (history[index] is EventView.ShownCardsLookedAt look && look.Player == presenter.Viewer && look.Cards.Count > 0)
                {
                    cards = look.Cards;
                }
            }
            if (cards is null)
            {
                return;
            }

            // The inspect sound plays only when no inspection is already open.
            if (!Looking)
            {
                Sounds.Play(SoundCue.InspectOpen);
            }
            // Whatever was being viewed, and its reserve, is dropped so the looked-at cards alone
            // are shown before Viewed runs.
            viewing = null;
            viewingReserve = null;
            lookedAt.Clear();
            lookedAt.AddRange(cards);
            Viewed();
        }

        /// <summary>Closes the log's panel and leaves the window to the table.</summary>
        public void CloseLog()
        {
            // Like OpenLog, the sound plays only when the state actually changes.
            if (LogOpen)
            {
                Sounds.Play(SoundCue.PanelFold);
            }
            LogOpen = false;
            LogEntrance.Set(false);
            Notices.style.display = DisplayStyle.Flex;
        }

        /// <summary>
        /// Reads what the game has said since the last read into the chronicle, plays its sounds, posts
        /// its notices and brings the log's rows up to date.
        /// </summary>
        private void Chronicled()
        {
            if (chronicle is null)
            {
                // Made on the first read with the viewer, the Known lookup and the Account naming;
                // the presenter's replay flag is taken at this moment only.
                chronicle = new DuelChronicle(presenter.Viewer, Known, Account, presenter.Replaying);
            }
            // Offer and Battle are passed on every read, before any history is heard.
            chronicle.Learn(presenter.Offer);
            chronicle.Learn(presenter.Battle);
            // True when the toss has now been learnt; it decides below whether the toss's row is
            // rewritten.
            bool taken = chronicle.Toss(presenter.Toss);

            // The entry count before this read, so only entries added now are posted as notices.
            int before = chronicle.Entries.Count;
            IReadOnlyList<EventView> history = presenter.History;
            List<SoundCue> heard = new List<SoundCue>();
            // chronicled is the index of the first unheard event: with chronicled at 5 and eight
            // events, events 5 to 7 are heard and chronicled becomes 8.
            if (chronicled < history.Count)
            {
                chronicle.Hear(history, chronicled);
                // Looks are opened only after the first read and never during a replay.
                if (chronicleRead && !presenter.Replaying)
                {
                    Looked(history, chronicled);
                }

                // The first read is only catching up, so it makes no sound; spaced cues wait their turn,
                // the rest play at once.
                if (chronicleRead)
                {
                    for (int at = chronicled; at < history.Count; at++)
                    {
                        SoundCue? cue = DuelSounds.For(history[at], presenter.Viewer);
                        if (cue.HasValue)
                        {
                            if (DuelSounds.Spaced(cue.Value))
                            {
                                heard.Add(cue.Value);
                            }
                            else
                            {
                                Sounds.Play(cue.Value);
                            }
                        }
                    }
                }

                // During a replay every heard event is also kept in chronicledEvents.
                if (presenter.Replaying)
                {
                    for (int at = chronicled; at < history.Count; at++)
                    {
                        chronicledEvents.Add(history[at]);
                    }
                }

                chronicled = history.Count;
            }
            IReadOnlyList<BoardView> boards = presenter.Boards;
            // statusesWere is null on the first read, so status cues start only from the second
            // read, as the difference between the last boards and these.
            if (statusesWere is not null)
            {
                heard.AddRange(DuelSounds.Applied(statusesWere, boards));
            }
            statusesWere = boards;
            // The spaced queue is handed over on every read, even when it is empty.
            soundSpacing.Hear(heard);

            // The first read posts no notices, since chronicleRead is only set once this loop is
            // done.
            if (chronicleRead)
            {
                // Every new entry that carries a notice is posted.
                for (int said = before; said < chronicle.Entries.Count; said++)
                {
                    if (chronicle.Entries[said].Notice is not null)
                    {
                        Notify(chronicle.Entries[said]);
                    }
                }
            }
            chronicleRead = true;

            // The rewrite happens only when the toss's row has already been written, meaning its
            // index is below logged and within the rows.
            if (taken && chronicle.CoinAt < logged && chronicle.CoinAt < LogRows.childCount)
            {
                // The toss's row, already written, is rewritten now that the toss is known.
                LogRows.RemoveAt(chronicle.CoinAt);
                LogRows.Insert(chronicle.CoinAt, Row(chronicle.Entries[chronicle.CoinAt]));
            }
            Logged();
            // The chronicle is hidden while an inspection is open or in a demo.
            ChronicleRoot.style.display = inspectOpen || demo ? DisplayStyle.None : DisplayStyle.Flex;
        }

        /// <summary>The card an entity stands for, or none if it is blank.</summary>
        private ChronicledCard? Known(CardInstanceId id)
        {
            // A missing or blank entity yields null, so no card is named for it.
            CardEntity entity = presenter.EntityFor(id);
            if (entity == null || entity.IsBlank)
            {
                return null;
            }
            CatalogueEntry printing = entity.Printing;
            // Printed name and rules text are null when there is no printing; the controller is
            // the entity's side, then the card's owner, and may be null.
            return new ChronicledCard
            {
                Name = Narration.Card(entity.DisplayName),
                PrintedName = printing is null ? null : printing.Name,
                RulesText = printing is null ? null : printing.RulesText,
                Controller = entity.Side ?? entity.Card?.Owner,
            };
        }

        private void Notify(ChronicleEntry entry)
        {
            // A notice interval of zero or less switches notices off entirely.
            if (DuelPreferences.NoticeSeconds <= 0)
            {
                return;
            }
            Label said = new Label(entry.Notice)
            {
                pickingMode = PickingMode.Ignore,
            };
            said.AddToClassList("t-body");
            said.AddToClassList(NoticeClass);
            said.AddToClassList(NoticeEnteringClass);
            // The near or far class, when Done finds one, lets styling tell the viewer's lines
            // from the other side's.
            if (Done(entry.Actor) is { } far)
            {
                said.AddToClassList(far);
            }
            // The entering class is removed only after the first layout, so the label is drawn in
            // its entering state before it transitions.
            said.RegisterCallback<GeometryChangedEvent>(Arrived);
            // The newest line sits at the top.
            Notices.Insert(0, said);
            // The list mirrors the element's children, with index 0 the newest in both.
            notices.Insert(0, new Notice(said));
            // Each overflow drops the last entry, the oldest, from both the list and the tree.
            while (notices.Count > MostNotices)
            {
                Drop(notices.Count - 1);
            }
        }

        /// <summary>The line has its place, so the entrance begins.</summary>
        private static void Arrived(GeometryChangedEvent laid)
        {
            // The target is the label, since the callback was registered on it alone.
            VisualElement said = (VisualElement)laid.target;
            // One pass only.
            said.UnregisterCallback<GeometryChangedEvent>(Arrived);
            said.RemoveFromClassList(NoticeEnteringClass);
        }

        private void Aged(double now)
        {
            // Read on every call, so setting the interval to zero clears every notice on the next
            // pass.
            double seconds = DuelPreferences.NoticeSeconds;
            // Walked from the oldest: a line whose fade is over is dropped, one over its own interval starts
            // to fade, and one mid-fade is left to it.
            for (int index = notices.Count - 1; index >= 0; index--)
            {
                Notice notice = notices[index];
                if (seconds <= 0)
                {
                    Drop(index);
                    continue;
                }

                // Timed from the frame the line is drawn, not from when the game said it: a line is on
                // screen for its interval.
                if (notice.ShownAt is null)
                {
                    // Example with a four-second interval: first aged at t=10, the line starts to
                    // leave at t=14 and is dropped on the first pass at t=15 or later.
                    notice.ShownAt = now;
                    continue;
                }

                if (notice.LeftAt is null)
                {
                    if (now - notice.ShownAt.Value >= seconds)
                    {
                        notice.Said.AddToClassList(NoticeLeavingClass);
                        notice.LeftAt = now;
                    }

                    continue;
                }

                // The fade is given one second after the leaving class is added.
                if (now - notice.LeftAt.Value >= 1)
                {
                    Drop(index);
                }
            }
        }

        private void Drop(int at)
        {
            // Removes the label from the tree and the list together, keeping the two aligned.
            notices[at].Said.RemoveFromHierarchy();
            notices.RemoveAt(at);
        }

        private void Logged()
        {
            int said = chronicle is null ? 0 : chronicle.Entries.Count;
            // With no entries, a single placeholder line is added; the child-count check keeps it
            // from repeating.
            if (said == 0)
            {
                if (LogRows.childCount == 0)
                {
                    Label empty = new Label(Narration.Say(Phrase.LogEmpty))
                    {
                        pickingMode = PickingMode.Ignore,
                    };
                    empty.AddToClassList("t-body");
                    empty.AddToClassList(LogLineClass);
                    LogRows.Add(empty);
                }
                return;
            }

            // While a replay is read with the log shut, the rows wait until it opens.
            if (!LogOpen && presenter != null && presenter.Replaying)
            {
                return;
            }

            // The first entries replace whatever the rows held before.
            if (logged == 0)
            {
                // This also clears the placeholder line.
                LogRows.Clear();
            }

            // Chained still runs, so chains that closed since the last call get their last row
            // marked.
            if (logged == said)
            {
                // Nothing new: only the chains may have changed.
                Chained();
                return;
            }

            // logged is the next entry to render, and row i always holds entry i; Chained and the
            // toss rewrite depend on that match.
            while (logged < said)
            {
                ChronicleEntry entry = chronicle.Entries[logged];
                LogRows.Add(Row(entry));
                // A chain's first row is remembered until the chain closes.
                if (entry.Chain is not null && !chainsBegun.ContainsKey(entry.Chain))
                {
                    chainsBegun[entry.Chain] = logged;
                }
                logged++;
            }

            Chained();

            // While the log is open it follows the newest line.
            if (LogOpen)
            {
                ToTheEnd();
            }
        }

        private void Chained()
        {
            // The keys are copied because closed chains are removed while the loop runs.
            foreach (ChronicleChain chain in new List<ChronicleChain>(chainsBegun.Keys))
            {
                int begun = chainsBegun[chain];
                // A rail over a single line is nothing.
                if (chain.Links >= 2)
                {
                    int at = begun;
                    // Walks from the chain's first row while the rows are rendered and their
                    // entries hold this same chain object.
                    for (; at < logged && ReferenceEquals(chronicle.Entries[at].Chain, chain); at++)
                    {
                        bool first = at == begun;
                        // A row that is not yet chained is replaced in place by its railed
                        // version, so indices stay unchanged.
                        VisualElement row = LogRows[at];
                        if (!row.ClassListContains(LogChainedClass))
                        {
                            // Rebuilt only when the row is not already a chained one.
                            row = Linked(chronicle.Entries[at]);
                            LogRows.RemoveAt(at);
                            LogRows.Insert(at, row);
                        }
                        // The last mark is cleared on every row and set again below only on the
                        // final row of a closed chain.
                        row.EnableInClassList(LogChainFirstClass, first);
                        row.EnableInClassList(LogChainLastClass, false);
                    }

                    // Example: a closed chain begun at row 3 with entries 3 to 5 rails rows 3, 4
                    // and 5, marks row 3 first and row 5 last, and is then forgotten.
                    if (chain.Closed && at > begun)
                    {
                        LogRows[at - 1].EnableInClassList(LogChainLastClass, true);
                    }
                }

                // Closed chains are forgotten even with fewer than two links, so a one-link chain
                // is never railed.
                if (chain.Closed)
                {
                    chainsBegun.Remove(chain);
                }
            }
        }

        /// <summary>
        /// The row of an entry in a chain: the row it always had, with a rail down its left and, where the
        /// entry has one, its link's number.
        /// </summary>
        private VisualElement Linked(ChronicleEntry entry)
        {
            // The wrapper carries the chained class, which Chained uses to tell the row was
            // already rebuilt.
            VisualElement made = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
            };
            made.AddToClassList(LogChainedClass);

            VisualElement track = new VisualElement
            {
                pickingMode = PickingMode.Ignore,
            };
            track.AddToClassList(LogRailClass);
            made.Add(track);

            if (entry.Link is { } link)
            {
                Label marker = new Label(Number(link))
                {
                    pickingMode = PickingMode.Ignore,
                };
                marker.AddToClassList("t-numeral");
                marker.AddToClassList(LogLinkClass);
                made.Add(marker);
            }

            // The entry's ordinary row goes in after the rail and any number.
            made.Add(Row(entry));
            return made;
        }

        /// <summary>
        /// One line of the log: a turn heading spelt with its duelist's name, or a plain line.
        /// </summary>
        private VisualElement Row(ChronicleEntry entry)
        {
            VisualElement row;
            // A heading is split into spans so the actor's account name can take the name face;
            // any other entry is a single body label.
            if (entry.Heading)
            {
                row = new VisualElement
                {
                    pickingMode = PickingMode.Ignore,
                };
                row.AddToClassList(LogTurnClass);
                Spell(row, entry.Text, entry.Actor is { } sayer ? Account(sayer) : null, LogPartClass);
            }
            else
            {
                row = new Label(entry.Text)
                {
                    pickingMode = PickingMode.Ignore,
                };
                row.AddToClassList("t-body");
                row.AddToClassList(LogLineClass);
            }
            if (Done(entry.Actor) is { } far)
            {
                // Near or far, as the notices are marked.
                row.AddToClassList(far);
            }
            return row;
        }

        /// <summary>
        /// Writes a saying into an element as spans, the speaker's name, where it appears, set in the name
        /// face and the rest in the display face. When the name is empty or is not in the saying, the
        /// saying is a single span.
        /// </summary>
        internal static void Spell(VisualElement into, string said, string name, string partClass)
        {
            // Cleared first, so spelling the same element again replaces its spans.
            into.Clear();
            into.AddToClassList(SpeltClass);
            // Uses the last, ordinal occurrence of the name, so an earlier matching substring is
            // ignored.
            int at = string.IsNullOrEmpty(name) ? -1 : said.LastIndexOf(name, StringComparison.Ordinal);
            if (at < 0)
            {
                into.Add(Part(said, "t-display", partClass, false));
                return;
            }

            string before = said.Substring(0, at);
            string after = said.Substring(at + name.Length);
            // Both sides are trimmed; the spaced flag records the whitespace lost at each seam.
            // For "Turn 3 — Duelist" named "Duelist", the spans are "Turn 3 —" and a spaced
            // "Duelist", and no after span.
            if (before.Trim().Length > 0)
            {
                into.Add(Part(before.Trim(), "t-display", partClass, false));
            }
            into.Add(Part(name, "t-name", partClass, before.Length > 0 && char.IsWhiteSpace(before[before.Length - 1])));
            if (after.Trim().Length > 0)
            {
                into.Add(Part(after.Trim(), "t-display", partClass, char.IsWhiteSpace(after[0])));
            }
        }

        private static Label Part(string text, string face, string partClass, bool spaced)
        {
            Label label = new Label(text)
            {
                pickingMode = PickingMode.Ignore,
            };
            label.AddToClassList(face);
            label.AddToClassList(partClass);
            if (spaced)
            {
                // A modifier class, partClass with "--spaced" appended, lets styling restore the
                // gap that trimming removed.
                label.AddToClassList(partClass + "--spaced");
            }
            return label;
        }

        /// <summary>The class marking a saying as the viewer's own or the other side's, if there is a view.</summary>
        private string Done(PlayerId? actor)
        {
            // No class is given when there is no actor, no presenter or no view; otherwise any
            // actor other than the viewer is far.
            if (!actor.HasValue || presenter == null || !presenter.HasView)
            {
                return null;
            }
            if (actor.Value != presenter.Viewer)
            {
                return FarDoneClass;
            }
            return NearDoneClass;
        }

        /// <summary>Scrolls the log to its last row once the layout has caught up.</summary>
        private void ToTheEnd()
        {
            // Scheduled so the scroll runs after the rows added this frame have layout, and the
            // row count is checked only when it runs.
            LogEntries.schedule.Execute(() =>
            {
                if (LogRows.childCount > 0)
                {
                    LogEntries.ScrollTo(LogRows[LogRows.childCount - 1]);
                }
            });
        }

        private static string[] PhaseNames()
        {
            // The phase words upper-cased invariantly, in the order Setup, Action, Cleanup.
            return new[]
            {
                Upper(Narration.Word(TurnPhase.Setup)),
                Upper(Narration.Word(TurnPhase.Action)),
                Upper(Narration.Word(TurnPhase.Cleanup)),
            };
        }

        public static string TurnWords(int turn)
        {
            // The phrase's "n" placeholder is filled with the turn in invariant digits.
            return Narration.Say(Phrase.StripTurn, "n", Number(turn));
        }

        private static string Number(int count)
        {
            return count.ToString(CultureInfo.InvariantCulture);
        }

        private static string Upper(string word)
        {
            return word.ToUpperInvariant();
        }

        private static string Seat(PlayerId chair)
        {
            // The default PlayerId is seat one, and any other chair is seat two.
            return Narration.Say(chair == default(PlayerId) ? Phrase.SeatOne : Phrase.SeatTwo);
        }

        private static void Labelled(Button control, string words)
        {
            // The words go into the label carrying the button-label class; a control without one
            // throws, so a mismatched layout fails at once.
            Label label = control.Q<Label>(null, ButtonLabelClass);
            if (label == null)
            {
                throw new InvalidOperationException("the control " + control.name + " of Assets/UI/screens/Duel.uxml carries no label styled btn__label to write its words into");
            }
            label.text = words;
        }

        private static TElement Found<TElement>(VisualElement root, string called) where TElement : VisualElement
        {
            // Queries by name only, with no class filter, and throws naming the type and name when
            // nothing matches.
            TElement found = root.Q<TElement>(called, (string)null);
            if (found == null)
            {
                throw new InvalidOperationException("the duel screen's tree has no " + typeof(TElement).Name + " named " + called + ", so Assets/UI/screens/Duel.uxml is not what was built over. The names this controller reads are the constants on DuelScreen");
            }
            return found;
        }

        private static RopeRing Roped(VisualElement root, string called)
        {
            VisualElement ring = Found<VisualElement>(root, called);
            // The seconds label is searched for inside the ring, not across the whole tree.
            return new RopeRing(ring, Found<Label>(ring, RopeSecondsName));
        }

        private static TElement InEntry<TElement>(VisualElement made, string called, string component) where TElement : VisualElement
        {
            // Same lookup as Found, but its message blames the template handed to the screen.
            TElement found = made.Q<TElement>(called, (string)null);
            if (found == null)
            {
                throw new InvalidOperationException("an instance of " + component + " has no " + typeof(TElement).Name + " named " + called + ", so the template handed to this screen is not that component. The names it reads are the constants on DuelScreen");
            }
            return found;
        }

        public sealed class Carried
        {
            /// <summary>
            /// Pairs a status instance with whether it is held.
            /// </summary>
            internal Carried(StatusInstance status, bool held)
            {
                Status = status;
                Held = held;
            }

            public StatusInstance Status { get; }

            public bool Held { get; }
        }

        private sealed class DeclareSite
        {
            internal CardEntity Card;
            internal CardZone Zone;
            internal Rect Seen;
            internal float Top;
            internal float ButtonTop;

            internal bool Same(DeclareSite other)
            {
                // Two sites are the same when they share card and zone; their rectangle and
                // offsets are ignored, and null is never the same.
                return other != null && other.Card == Card && other.Zone == Zone;
            }

            internal readonly List<(CardEntity Card, PlayAffordance Play, Trigger Trigger)> Entries = new List<(CardEntity Card, PlayAffordance Play, Trigger Trigger)>();
        }

        /// <summary>Finds the keywords in card text, explains them once each, and sets them in bold.</summary>
        private sealed class Glossing
        {
            private const string Negation = "non-";
            private const string Stops = ".!?。！？";
            private readonly GameLanguage language;
            private readonly IReadOnlyList<string> keywords;
            private readonly IReadOnlyList<string> terms;
            private readonly Dictionary<string, string> keywordOf = new Dictionary<string, string>(StringComparer.Ordinal);
            private readonly HashSet<KeywordGlossaryRow> defined = new HashSet<KeywordGlossaryRow>();

            internal Glossing(IReadOnlyList<string> catalogue, GameLanguage language)
            {
                // Keywords are kept in the order KeywordGlossary.LongestFirst gives; each is
                // mapped from its displayed term, and the first keyword to claim a term keeps it.
                this.language = language;
                keywords = KeywordGlossary.LongestFirst(catalogue);
                List<string> shown = new List<string>();
                foreach (string keyword in keywords)
                {
                    string term = Narration.Card(keyword);
                    // Empty terms and terms already claimed are skipped.
                    if (!string.IsNullOrEmpty(term) && !keywordOf.ContainsKey(term))
                    {
                        keywordOf.Add(term, keyword);
                        shown.Add(term);
                    }
                }
                // The displayed terms get the same ordering, for matching in shown text.
                terms = KeywordGlossary.LongestFirst(shown);
            }

            internal List<KeyValuePair<string, KeywordGlossaryRow>> Read(IReadOnlyList<string> english, HashSet<string> bold)
            {
                List<KeyValuePair<string, KeywordGlossaryRow>> explained = new List<KeyValuePair<string, KeywordGlossaryRow>>();
                foreach (string line in english)
                {
                    // Keywords are matched in the English lines, a null line read as empty; any
                    // keyword with a definition is bolded.
                    foreach (KeywordMatch match in KeywordGlossary.Matches(line ?? string.Empty, keywords))
                    {
                        KeywordGlossaryRow definition = Definition(match.Keyword);
                        if (definition != null)
                        {
                            bold.Add(match.Keyword);
                            // The defined set lasts as long as this Glossing, so each definition
                            // is explained once even across many reads.
                            if (defined.Add(definition))
                            {
                                explained.Add(new KeyValuePair<string, KeywordGlossaryRow>(match.Keyword, definition));
                            }
                        }
                    }
                }
                return explained;
            }

            internal string Bold(string shown, HashSet<string> bold)
            {
                if (string.IsNullOrEmpty(shown) || bold.Count == 0)
                {
                    return shown;
                }
                // The capacity allows seven extra characters per bolded keyword, the length of
                // "<b>" plus "</b>".
                StringBuilder bolded = new StringBuilder(shown.Length + bold.Count * 7);
                int from = 0;
                foreach (KeywordMatch match in KeywordGlossary.Matches(shown, terms))
                {
                    // Only terms whose keyword was bolded by Read are wrapped; the text between
                    // matches is copied unchanged.
                    if (keywordOf.TryGetValue(match.Keyword, out string keyword) && bold.Contains(keyword))
                    {
                        bolded.Append(shown, from, match.Start - from).Append("<b>").Append(match.Keyword).Append("</b>");
                        from = match.Start + match.Keyword.Length;
                    }
                }
                bolded.Append(shown, from, shown.Length - from);
                return bolded.ToString();
            }

            internal string Explained(string keyword, KeywordGlossaryRow definition)
            {
                // Gives the displayed term in bold, a dash, then the definition as a sentence.
                return "<b>" + Narration.Card(keyword) + "</b> — " + Sentence(definition.Text, language);
            }

            private KeywordGlossaryRow Definition(string keyword)
            {
                // Keywords starting with "non-", in any case, get no definition.
                if (keyword.StartsWith(Negation, StringComparison.OrdinalIgnoreCase))
                {
                    return null;
                }
                KeywordGlossaryRow row = KeywordGlossary.Shipped.Explain(keyword, language);
                // Only rows whose source is "glossary" count as definitions.
                if (row == null || row.Source != "glossary")
                {
                    return null;
                }
                return row;
            }

            internal static string Sentence(string text, GameLanguage language)
            {
                // Example: "deals damage" becomes "Deals damage."; text ending in any listed stop
                // is left as it is, and empty or null text becomes empty.
                string sentence = (text ?? string.Empty).Trim();
                if (sentence.Length == 0)
                {
                    return sentence;
                }
                sentence = char.ToUpperInvariant(sentence[0]).ToString() + sentence.Substring(1);
                if (Stops.IndexOf(sentence[sentence.Length - 1]) < 0)
                {
                    // Japanese and Simplified Chinese end with the full-width stop instead of a
                    // period.
                    bool fullWidth = language == GameLanguage.Japanese || language == GameLanguage.SimplifiedChinese;
                    sentence += fullWidth ? "。" : ".";
                }
                return sentence;
            }
        }

        private sealed class Notice
        {
            internal Notice(Label said)
            {
                Said = said;
            }

            internal Label Said { get; }

            /// <summary>
            /// Null until Aged first sees the line; the line's interval is timed from then.
            /// </summary>
            internal double? ShownAt { get; set; }

            /// <summary>
            /// Set when the leaving class is added; the line is dropped one second later.
            /// </summary>
            internal double? LeftAt { get; set; }
        }

        public sealed class ZoneMarker
        {
            /// <summary>
            /// Holds a zone group's marker element together with its circle, number label and word
            /// label.
            /// </summary>
            internal ZoneMarker(CardZoneGroup group, VisualElement element, VisualElement circle, Label number, Label word)
            {
                Group = group;
                Element = element;
                Circle = circle;
                Number = number;
                Word = word;
            }

            public CardZoneGroup Group { get; }

            public VisualElement Element { get; }

            public VisualElement Circle { get; }

            public Label Number { get; }

            public Label Word { get; }
        }
    }
}
