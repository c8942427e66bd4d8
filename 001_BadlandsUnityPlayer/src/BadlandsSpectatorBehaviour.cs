using System;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Watches a match that a server hosts and draws it as the seats play it.
    ///
    /// <para>It makes no moves. It only follows what the server shows of the match (<see cref="SpectatorWatch"/>).</para>
    /// </summary>
    [AddComponentMenu("Badlands/Spectator")]
    public sealed class BadlandsSpectatorBehaviour : MonoBehaviour
    {
        /// <summary>How long a watch waits between asking for what changed, in milliseconds, when it is not given a time.</summary>
        public const int DefaultPollMilliseconds = 250;

        /// <summary>
        /// Set in the inspector for a watch started from Start. Watch overwrites these fields.
        /// </summary>
        [SerializeField] private string server = string.Empty;
        [SerializeField] private long match;
        [SerializeField] private PlayerId seat;
        [SerializeField] private int pollMilliseconds = DefaultPollMilliseconds;

        [SerializeField] private DuelPresenter presenter;
        [SerializeField] private ChairNames chairs;

        private SpectatorWatch watch;
        private bool named;
        private bool readied;
        /// <summary>
        /// Set once Watch has been called. Start then leaves the watch alone, so a watch set up by
        /// code before Start is not replaced by the inspector settings.
        /// </summary>
        private bool pointed;
        private DuelUi leavingBy;

        public SpectatorView Showing { get; private set; }

        public string PlayerOneAccount { get; private set; }
        public string PlayerTwoAccount { get; private set; }

        /// <summary>What stopped the watch, or null while it is running.</summary>
        public Exception Stopped { get; private set; }

        /// <summary>Leaves for the scene that a name says to.</summary>
        public Action<string> LoadScene { get; set; } = scene => SceneCrossing.Route.Return(scene);

        /// <summary>The state of the link to the server.</summary>
        public LinkHealth Health
        {
            // With no watch, the link reads as healthy, so nothing shows as lost before a watch
            // opens or after it is stopped.
            get { return watch == null ? LinkHealth.Healthy : watch.Health; }
        }

        /// <summary>How long a seat has been away from the duel, or null when there is no watch.</summary>
        public long? AwayMillis(PlayerId chair)
        {
            return watch == null ? null : watch.AwayMillis(chair);
        }

        /// <summary>
        /// Opens the connection again after the one the watch was opened on has been lost.
        /// </summary>
        public void Retry()
        {
            if (watch != null) watch.Retry();
        }

        /// <summary>Whether a watch is open.</summary>
        public bool Following
        {
            get { return watch != null; }
        }

        /// <summary>
        /// Sets the surface this watch leaves by. Leaving goes back to the list of matches to spectate.
        /// </summary>
        public void LeavesBy(DuelUi surface)
        {
            // Unhooks from the previous surface so one leave click does not call Leave twice.
            if (leavingBy != null) leavingBy.Leaving -= Leave;
            leavingBy = surface;
            if (surface != null)
            {
                surface.MatchmakingTab = DuelDestination.LiveMatches;
                surface.Leaving += Leave;
            }
        }

        /// <summary>Puts the spectator away and goes back to the spectate menu.</summary>
        public void Leave()
        {
            Stop();
            DuelReturn.To(DuelDestination.LiveMatches);
            LoadScene("Menus");
        }

        private void Start()
        {
            if (pointed) return;
            Watch(presenter, chairs, server, match, seat, pollMilliseconds);
        }

        /// <summary>Watches the given match from the given server, on the given side of the board.</summary>
        public void Watch(DuelPresenter board, ChairNames names, string address, long watched, PlayerId from, int poll)
        {
            Stop();
            presenter = board;
            chairs = names;
            server = address;
            match = watched;
            seat = from;
            pollMilliseconds = poll;
            Showing = null;
            Stopped = null;
            PlayerOneAccount = null;
            PlayerTwoAccount = null;
            named = false;
            readied = false;
            pointed = true;

            // A bad address or missing presenter is reported like a stopped watch. watch stays
            // null and Update does nothing.
            try { watch = SpectatorWatch.On(Server(), match, seat, Interval()); }
            catch (Exception failure) { Report(failure); }
        }

        private void Update()
        {
            ShowWhatArrived();
        }

        /// <summary>
        /// Draws whatever has reached the watch since the last call. It also names the seats, shows the coin toss
        /// and the clock when it learns them, and reports a watch that has stopped.
        /// </summary>
        public void ShowWhatArrived()
        {
            if (watch == null) return;

            WhoIsSitting();
            // The link's state and how long each seat has been away are shown while the watch has not stopped.
            if (Stopped == null)
                LinkShown.Watch(leavingBy == null ? null : leavingBy.Screen, watch.Health,
                    watch.AwayMillis(PlayerId.One), watch.AwayMillis(PlayerId.Two), DuelPresenter.Now);

            // What the watch heard is handed to the presenter to remember.
            presenter.Remember(watch.Heard());

            var view = watch.Arrived();
            // When drawing fails the watch is already stopped and reported, so the rest of this
            // pass is skipped.
            if (view != null && !Show(view)) return;

            // The scene is marked ready once, only after both the seats are named and a view has
            // been drawn.
            if (!readied && named && Showing != null)
            {
                readied = true;
                SceneCrossing.Ready();
            }

            double spinning;
            var toss = watch.Tossed(out spinning);
            if (toss != null) presenter.SetToss(toss, spinning);

            var clock = watch.Clocked();
            if (clock != null) presenter.Clocked(clock);

            var stopped = watch.Stopped();
            // A watch that stops is reported but not disposed here, so Update keeps calling it and
            // Report may run again on later frames.
            if (stopped != null) Report(stopped);
        }

        /// <summary>
        /// Once the watch knows who sits on which side, this names the seats and dresses the board for them.
        /// The seat the board is watched from gets the near side.
        /// </summary>
        private void WhoIsSitting()
        {
            if (named) return;
            var seats = watch.Seating;
            if (seats == null) return;

            named = true;
            PlayerOneAccount = seats.One;
            PlayerTwoAccount = seats.Two;
            if (chairs != null)
            {
                chairs.Write(PlayerId.One, seats.One);
                chairs.Write(PlayerId.Two, seats.Two);
            }
            // From seat One, One's sleeve goes on the near side, otherwise Two's does.
            var mine = seat == PlayerId.One;
            presenter.SetSleeves(mine ? seats.OneSleeve : seats.TwoSleeve, mine ? seats.TwoSleeve : seats.OneSleeve);
            BadlandsDuelBehaviour.Dress(presenter, seats, mine);
            presenter.SetBadges(BadlandsDuelBehaviour.Badge(seats.OneRank, seats.OneAvatar), BadlandsDuelBehaviour.Badge(seats.TwoRank, seats.TwoAvatar));
        }

        private void OnDestroy()
        {
            Stop();
            LeavesBy(null);
        }

        private bool Show(SpectatorView view)
        {
            try
            {
                presenter.Show(view, watch.Printed);
                Showing = view;
                return true;
            }
            catch (Exception failure)
            {
                Stop();
                Report(failure);
                return false;
            }
        }

        private void Report(Exception failure)
        {
            Stopped = failure;
            Debug.LogException(failure, this);
            var screen = leavingBy == null ? null : leavingBy.Screen;
            LinkShown.Stopped(screen, failure, DuelPresenter.Now);
            // A server that cannot be reached gets its own message. Every other failure gets the
            // kick message.
            if (screen != null) screen.Halt(failure is ServerUnreachableException ? Narration.Say(Phrase.LineConnectionLost) : Narration.Say(Phrase.SpectateKickOutro));
        }

        private void Stop()
        {
            if (watch != null) { watch.Dispose(); watch = null; }
        }

        private ServerAddress Server()
        {
            if (presenter == null) throw new InvalidOperationException("this spectator has no presenter to show the duel on, so there is nothing for a watch to draw. Point its `presenter` field at the DuelPresenter that draws the board");

            var address = ServerAddress.Parse(server ?? string.Empty);
            if (address == null) throw new InvalidOperationException("`" + server + "` is not a server address. It is a host and a port, as `127.0.0.1:9000`, and it is the same string `Badlands.Cli --server` takes");
            return address;
        }

        private TimeSpan Interval()
        {
            // A poll time of zero or less becomes 1 ms, so the watch always waits a positive time.
            return TimeSpan.FromMilliseconds(Mathf.Max(1, pollMilliseconds));
        }
    }
}
