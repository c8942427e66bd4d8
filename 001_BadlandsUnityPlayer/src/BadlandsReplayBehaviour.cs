using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Badlands.Unity.Presentation;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Plays a recorded duel back. Every frame of the recording goes to the same <see cref="DuelPresenter"/> that draws
    /// a duel as it is played. The replay walks the frames at a chosen pace, forward or back.
    ///
    /// <para>A recording that cannot be walked opens nothing. What stopped it is kept in <see cref="Stopped"/>.</para>
    /// </summary>
    [AddComponentMenu("Badlands/Replay")]
    public sealed class BadlandsReplayBehaviour : MonoBehaviour
    {
        /// <summary>
        /// How long a frame stays showing at 1x. It is halved at 2x and quartered at 4x.
        /// </summary>
        public const double FrameSeconds = 1.5;

        /// <summary>
        /// The paces a replay is played at, slowest first: as recorded, twice as fast, four times as fast.
        /// </summary>
        public static readonly IReadOnlyList<int> Speeds = Array.AsReadOnly(new[] { 1, 2, 4 });

        /// <summary>
        /// Frames read so far, in order. An index here is the frame index used by Position and
        /// Seek.
        /// </summary>
        private readonly List<ReplayFrame> frames = new List<ReplayFrame>();
        /// <summary>
        /// Kept in step with frames: entry i is the play classified from frame i's events, so both
        /// lists always grow together.
        /// </summary>
        private readonly List<ReplayMove> moves = new List<ReplayMove>();
        private ReadOnlyCollection<ReplayMove> movesRead;
        /// <summary>
        /// Scratch list reused by Seek so a seek allocates nothing new. It is emptied after every
        /// use.
        /// </summary>
        private readonly List<EventView> sought = new List<EventView>();
        private DuelPresenter presenter;
        private DuelUi surface;
        private CardCatalogue printed;
        private Reader reader;
        /// <summary>
        /// Clock time at which the current frame went up. Advance compares it with Cadence to
        /// decide when to step.
        /// </summary>
        private double shownAt;
        /// <summary>
        /// Set while Pace pushes the speed to the screen, so the screen's Paced event coming back
        /// does not call Pace again.
        /// </summary>
        private bool keepingTheSwitch;
        private bool toldPaused;
        /// <summary>
        /// The told* fields hold what Transport last reported. int.MinValue can never equal
        /// Position, so the first Tell always reports.
        /// </summary>
        private int toldPosition = int.MinValue;
        private int toldFrames = -1;
        private int toldRead = -1;

        public Func<double> Clock { get; set; } = () => DuelPresenter.Now;

        /// <summary>Leaves for the scene that a name says to.</summary>
        public Action<string> LoadScene { get; set; } = scene => SceneCrossing.Route.Return(scene);

        /// <summary>
        /// How many times faster than 1x this plays. A pace that is not offered is not taken, so this is always one of
        /// <see cref="Speeds"/>. It starts at 1x every time.
        /// </summary>
        public int Speed { get; private set; } = 1;

        /// <summary>True when the replay is held on a frame with no more after it, or put on hold by the player (<see cref="Pause"/>).</summary>
        public bool Paused { get; private set; }

        /// <summary>
        /// The frame the board is showing, or -1 before the replay has shown one.
        /// </summary>
        public int Position { get; private set; } = -1;

        /// <summary>The view the board is showing, or null before the replay has shown one.</summary>
        public OmniscientView Showing { get; private set; }

        /// <summary>True while there is still a recording being read.</summary>
        public bool Open
        {
            get { return reader != null; }
        }

        /// <summary>
        /// What stopped the replay, if something stopped it before the end.
        /// It is null while the replay plays and after it ends cleanly.
        /// </summary>
        public Exception Stopped { get; private set; }

        /// <summary>How many frames there are in all, including the openings.</summary>
        public int FrameCount { get; private set; }

        /// <summary>
        /// The plays that make up the frames read so far, in their order, each classified from its frame's events
        /// (<see cref="ReplayMoves"/>).
        /// </summary>
        public IReadOnlyList<ReplayMove> Moves
        {
            // The read-only wrapper is made once and cached. It follows the list, so later frames
            // show through it.
            get { return movesRead = movesRead ?? moves.AsReadOnly(); }
        }

        /// <summary>How many seconds a frame stays showing at the current speed.</summary>
        public double Cadence
        {
            // At 1x this is 1.5 seconds, at 2x 0.75 and at 4x 0.375.
            get { return FrameSeconds / Speed; }
        }

        private int Last
        {
            // While the reader runs, the last frame is the one the recording declares, even if not
            // read yet. Afterwards it is the last frame actually read, which can be fewer when the
            // recording ended early or failed.
            get { return (reader != null ? FrameCount : frames.Count) - 1; }
        }

        /// <summary>
        /// Opens the replay's duel and puts its first frame on the board. From there, play carries on to the final frame,
        /// unless <see cref="Seek"/> moves it somewhere else.
        ///
        /// <para>Opening a replay again takes the place of the one before it. The events of the one before are
        /// unsubscribed first.</para>
        /// </summary>
        public void Play(DuelPresenter board, ChairNames names, DuelUi ui, HeldReplay held)
        {
            if (board == null) throw new ArgumentNullException("board");
            if (held == null) throw new ArgumentNullException("held");

            // The old reader is stopped and the old surface unhooked before any field is replaced.
            // Unwire uses the old surface, so it must run before surface is reassigned.
            Close();
            Unwire();
            presenter = board;
            surface = ui;
            printed = held.Printed;
            frames.Clear();
            moves.Clear();
            Showing = null;
            Position = -1;
            Paused = false;
            Stopped = null;
            var source = held.Replay;
            FrameCount = source.FrameCount;

            if (names != null)
            {
                Write(names, PlayerId.One, held.PlayerOne);
                Write(names, PlayerId.Two, held.PlayerTwo);
            }

            board.SetBadges(Badge(held.PlayerOne), Badge(held.PlayerTwo));
            DuelStakes.Hold(Staked(held.PlayerOne), Staked(held.PlayerTwo), held.Rated);

            if (surface != null)
            {
                surface.MatchmakingTab = DuelDestination.RecentMatches;
                surface.Leaving += Leave;
                surface.Screen.Paced += Paced;
                surface.Screen.Pausing += Pause;
                surface.Screen.Seeking += Seek;
            }
            // Forces the next Tell to report, even when the new replay lands on the same numbers
            // as the old one.
            toldPosition = int.MinValue;
            // Every replay starts at 1x. This also resets the travel scale and the screen's speed
            // switch.
            Pace(1);

            // Frame zero is read on the calling thread, because the first frame is what the scene opens on. Every frame
            // after it is read off the main thread.
            ReplayFrame openings;
            try { openings = source.Next(); }
            catch (Exception failure)
            {
                source.Dispose();
                Stopped = failure;
                Debug.LogException(failure, this);
                Tell();
                return;
            }
            // An empty recording shows nothing. Position stays -1 and the scene is never marked
            // ready.
            if (openings == null)
            {
                source.Dispose();
                Tell();
                return;
            }
            Took(openings);
            // Only the frames after the openings are left to the reader, from index 1 up to
            // FrameCount. The reader then owns the source and disposes it.
            if (frames.Count < FrameCount) reader = new Reader(source, frames.Count, FrameCount);
            else source.Dispose();
            Step(0, Clock());
            Tell();
        }

        private void Update()
        {
            Advance();
        }

        /// <summary>
        /// Takes the frames that have been read since the last call. It puts the next frame on the board once the
        /// current one has been held for its cadence, unless the replay is paused or the player is scrubbing.
        /// </summary>
        public void Advance()
        {
            Drain();
            // While the player drags the scrubber, play holds its frame without setting Paused.
            var held = surface != null && surface.Screen.Scrubbing;
            if (!Paused && Position >= 0 && Position + 1 < frames.Count && !held)
            {
                var now = Clock();
                // At most one frame is stepped per call, so after a long stall play catches up a
                // frame at a time and does not skip.
                if (now - shownAt >= Cadence) Step(Position + 1, now);
            }
            Tell();
        }

        /// <summary>
        /// Plays at this pace, which must be one of <see cref="Speeds"/>. Any other pace is refused.
        /// </summary>
        public void Pace(int speed)
        {
            // Nothing changes when the speed is refused: Speed, the travel scale and the screen
            // keep their old values.
            if (!Offered(speed)) throw new ArgumentOutOfRangeException("speed", speed, "a replay plays at 1x, 2x or 4x and was asked for " + speed + "x");
            Speed = speed;
            // Board animations shrink with the pace, for example to a quarter of their length at
            // 4x.
            DuelPreferences.ReplayTravelScale = 1f / speed;
            if (surface == null) return;
            surface.ReplaySpeed = speed;
            keepingTheSwitch = true;
            try { surface.Screen.Pace(speed); }
            finally { keepingTheSwitch = false; }
        }

        /// <summary>Puts the replay on hold or takes it off hold. Taken off hold at the last frame, it starts again from the first.</summary>
        public void Pause(bool paused)
        {
            if (paused)
            {
                Paused = true;
                Tell();
                return;
            }
            if (!Paused) { Tell(); return; }
            Paused = false;
            // Unpausing on the final frame replays from the start. Seek(0) is a full seek unless
            // the board shows no frame yet.
            if (Position >= 0 && Position == Last) { Seek(0); return; }
            // The hold timer restarts, so the frame gets a full cadence after unpausing, not what
            // was left before the pause.
            shownAt = Clock();
            Tell();
        }

        /// <summary>
        /// Puts the board on a frame that has been read. An index outside what has been read is clamped to it.
        ///
        /// <para>The frame after the one showing is stepped to as in play. Any other frame is shown with its state and
        /// with the events of every frame up to and including it, in order.</para>
        /// </summary>
        public void Seek(int frame)
        {
            Drain();
            if (presenter == null || frames.Count == 0) { Tell(); return; }
            // A negative index is clamped to 0 and one past the read frames to the last read
            // frame, for example Seek(50) with 12 frames read shows frame 11.
            var wanted = Math.Max(0, Math.Min(frame, frames.Count - 1));
            var now = Clock();

            // Only the frame straight after the current one is animated like normal play. Any
            // other jump, back or forward, rebuilds the board from that frame's view.
            if (wanted == Position + 1)
            {
                Step(wanted, now);
                Tell();
                return;
            }
            sought.Clear();
            // The events of frames 0 through the wanted frame are replayed in order, so the
            // board's history matches what normal play would have left.
            for (var played = 0; played <= wanted; played++) if (frames[played].Events != null) sought.AddRange(frames[played].Events);
            try { presenter.Seek(frames[wanted].View, printed, sought); }
            catch (Exception failure) { Fail(failure); Tell(); return; }
            finally { sought.Clear(); }
            Stood(wanted, now);
            Tell();
        }

        /// <summary>Puts the replay away: closes the duel and goes back to the replays menu.</summary>
        public void Leave()
        {
            Close();
            // The return target is set before loading, so the menus open on the replays tab.
            DuelReturn.To(DuelDestination.RecentMatches);
            LoadScene("Menus");
        }

        private void OnDestroy()
        {
            Close();
            Unwire();
            // The travel scale is shared, so it is set back to normal speed for the duels that
            // come after a replay.
            DuelPreferences.ReplayTravelScale = 1f;
            if (surface != null) surface.ReplaySpeed = 1;
            DuelStakes.Clear();
        }

        // A pace chosen on the screen is taken like one chosen by code, except while this is setting the screen itself.
        private void Paced(int speed) { if (!keepingTheSwitch) Pace(speed); }

        private void Tell()
        {
            if (surface == null) return;
            // The screen is only called when position, frame total, pause state or read count has
            // changed, not on every frame.
            if (toldPosition == Position && toldFrames == FrameCount && toldPaused == Paused && toldRead == moves.Count) return;
            toldPosition = Position;
            toldFrames = FrameCount;
            toldPaused = Paused;
            toldRead = moves.Count;
            surface.Screen.Transport(Position, FrameCount, Paused, Moves);
        }

        private void Step(int frame, double now)
        {
            var entry = frames[frame];
            try { presenter.Show(entry.View, printed, entry.Events); }
            catch (Exception failure) { Fail(failure); return; }
            Stood(frame, now);
        }

        private void Stood(int frame, double now)
        {
            var first = Position < 0;
            Position = frame;
            Showing = frames[frame].View;
            shownAt = now;
            // Reaching the last frame known so far pauses. If more frames arrive later, Drain
            // leaves the pause on and the player resumes.
            if (frame == Last) Paused = true;
            // The scene is marked ready once, when the first frame has been shown.
            if (first) SceneCrossing.Ready();
        }

        private void Fail(Exception failing)
        {
            // A failure to draw stops reading as well, so no more frames arrive after it.
            Close();
            Stopped = failing;
            Paused = true;
            Debug.LogException(failing, this);
        }

        private void Drain()
        {
            if (reader == null) return;
            Exception failure;
            if (!reader.Drain(frames, moves, out failure)) return;
            // Once the reader reports it is done, Stop joins its thread, which has already ended,
            // so this does not block.
            reader.Stop();
            reader = null;
            if (failure != null)
            {
                Stopped = failure;
                Debug.LogException(failure, this);
            }
            // When reading ends early, Last shrinks to the frames that were read. If the board
            // already shows that frame, play is paused there.
            if (Position >= 0 && Position == Last) Paused = true;
        }

        private void Took(ReplayFrame frame)
        {
            frames.Add(frame);
            moves.Add(ReplayMoves.Of(frame.Events));
        }

        private void Close()
        {
            if (reader != null) { reader.Stop(); reader = null; }
        }

        private void Unwire()
        {
            if (surface == null) return;
            surface.Leaving -= Leave;
            surface.Screen.Paced -= Paced;
            surface.Screen.Pausing -= Pause;
            surface.Screen.Seeking -= Seek;
        }

        private static bool Offered(int speed)
        {
            for (var offered = 0; offered < Speeds.Count; offered++) if (Speeds[offered] == speed) return true;
            return false;
        }

        private static void Write(ChairNames names, PlayerId chair, ReplayChair sat)
        {
            if (sat != null && sat.Name != null) names.Write(chair, sat.Name);
        }

        private static SeatBadge Badge(ReplayChair sat)
        {
            return sat != null && sat.Tier != null ? new SeatBadge(sat.Tier, sat.Division) : null;
        }

        // The seat's rating before the match and how far it moved, for the scoreboard.
        private static Duelist Staked(ReplayChair sat)
        {
            return sat == null ? null : new Duelist(sat.RatingBefore, 0, null, sat.RatingChange);
        }

        /// <summary>
        /// Reads a recording on a thread of its own, one frame after another, ahead of where the replay is.
        /// It is started only when the recording holds more than its openings.
        /// </summary>
        private sealed class Reader
        {
            private readonly InProcessReplay replay;
            private readonly int from;
            private readonly int count;
            private readonly Thread thread;
            private readonly object gate = new object();
            private readonly List<ReplayFrame> read = new List<ReplayFrame>();
            // Each frame's play is classified where the frame is read, rather than on the thread that shows it.
            private readonly List<ReplayMove> marked = new List<ReplayMove>();
            /// <summary>
            /// Volatile, because Stop sets it on the main thread and Run reads it on the reader
            /// thread.
            /// </summary>
            private volatile bool stopping;
            private Exception failed;
            private bool over;

            public Reader(InProcessReplay replay, int from, int count)
            {
                this.replay = replay;
                this.from = from;
                this.count = count;
                thread = new Thread(Run) { IsBackground = true, Name = "Badlands replay reader" };
                thread.Start();
            }

            /// <summary>Takes what has been read since the last call, and reports whether there is nothing left to read.</summary>
            public bool Drain(List<ReplayFrame> into, List<ReplayMove> movesInto, out Exception failure)
            {
                // Frames and their moves are moved over under one lock, so the two caller lists
                // never get out of step.
                lock (gate)
                {
                    into.AddRange(read);
                    movesInto.AddRange(marked);
                    read.Clear();
                    marked.Clear();
                    failure = failed;
                    return over;
                }
            }

            public void Stop()
            {
                stopping = true;
                // Joining first means the source is not disposed while Run is still calling Next
                // on it.
                thread.Join();
                // Run also disposes the source when it finishes, so the source is disposed twice
                // here.
                replay.Dispose();
            }

            private void Run()
            {
                Exception failure = null;
                try
                {
                    for (var frame = from; frame < count && !stopping; frame++)
                    {
                        var next = replay.Next();
                        // A recording that ends before its declared count ends reading without
                        // error. Position then stops at the last frame read.
                        if (next == null) break;
                        var action = ReplayMoves.Of(next.Events);
                        lock (gate)
                        {
                            read.Add(next);
                            marked.Add(action);
                        }
                    }
                }
                catch (Exception error) { failure = error; }
                finally
                {
                    try { replay.Dispose(); }
                    catch (Exception error) { failure = failure ?? error; }
                    // over is only set after the source is disposed, so a Drain that sees it true
                    // can rely on the thread having finished its work.
                    lock (gate) { failed = failure; over = true; }
                }
            }
        }
    }
}
