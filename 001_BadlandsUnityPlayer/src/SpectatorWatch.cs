using System;
using System.Collections.Generic;
using System.Threading;
using Badlands.Client.Remote;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player {
    // Watching a duel off the server.
    //
    // The whole watch is one thread: it owns the link, the channel, and the `RemoteDuelSession` over the two, so
    // the `BadlandsSpectatorBehaviour` on the Unity thread never touches any of it; it reads what the thread published --
    // the dealt view, the heard events, the seating, the caller of the toss, the link's named state -- and it
    // hands the thread nothing but a wish: leave, or put the link back once more.
    internal sealed class SpectatorWatch : IDisposable {

        /// <summary>
        /// How long Dispose waits for the watch thread to finish after closing the link; past that,
        /// Dispose returns with the background thread still running.
        /// </summary>
        const int DepartingMilliseconds = 5000;

        readonly ServerAddress server;
        readonly long match;
        readonly PlayerId seat;
        readonly TimeSpan interval;
        readonly Thread reader;

        // What the thread has heard of the coin toss, since the window last took it.
        readonly TossWatch toss = new TossWatch();

        // The channel the watch is on now; a retake puts a new one in its place.
        WatchingDuelChannel channel;

        // Holds the link the channel rides -- its named lifetime and its restoration (see KeptLink).
        readonly KeptLink kept;

        /// <summary>
        /// The session over the current channel; only read or swapped under `handOff`, and null
        /// after a drop, after Close, or before Open finishes.
        /// </summary>
        IDuelSession duel;

        // What the thread has published and the UI has not taken.
        readonly object handOff = new object();
        SpectatorView arrived;

        // The events the thread has heard and the window has not taken, and the revision they were heard up to.
        readonly List<EventView> heard = new List<EventView>();
        /// <summary>
        /// The revision `Listen` asks from next; only the watch thread touches it, so it needs no
        /// lock.
        /// </summary>
        int heardUpTo;

        // The clock the thread read, until the window takes it.
        DuelClock clocked;

        /// <summary>
        /// The failure that ended the thread, kept until the window takes it; never set once
        /// leaving.
        /// </summary>
        Exception stopped;
        /// <summary>
        /// Set once by `LearnWhoIsSitting`, read by the window under the lock.
        /// </summary>
        ServerResponse.Seating seating;

        // Raised by Dispose: a failure after it comes from the link being closed on purpose, and is not reported.
        bool leaving;

        SpectatorWatch(ServerAddress server, long match, PlayerId seat, TimeSpan interval) {
            this.server = server;
            this.match = match;
            this.seat = seat;
            this.interval = interval;
            kept = new KeptLink(Wake);
            // Background, so a thread that outlives Dispose's join does not keep the process
            // alive.
            reader = new Thread(Follow) { IsBackground = true, Name = "Badlands spectator" };
        }

        // Starts the watch; connecting happens on the watch's own thread, and a failure there reaches `Stopped`.
        internal static SpectatorWatch On(ServerAddress server, long match, PlayerId seat, TimeSpan interval) {
            if (server == null) throw new ArgumentNullException(nameof(server));
            var watch = new SpectatorWatch(server, match, seat, interval);
            watch.reader.Start();
            return watch;
        }

        /// <summary>
        /// Take-once: the view is cleared as it is handed out, so the window sees each published
        /// view only once and null when nothing new came.
        /// </summary>
        internal SpectatorView Arrived() {
            lock (handOff) {
                var taken = arrived;
                arrived = null;
                return taken;
            }
        }

        /// <summary>
        /// Take-once as well: a second call after the failure returns null.
        /// </summary>
        internal Exception Stopped() {
            lock (handOff) {
                var taken = stopped;
                stopped = null;
                return taken;
            }
        }

        // The widget's faces -- read off the link before the channel is opened on it.
        internal CardCatalogue Printed { get { lock (handOff) { return printed; } } }
        CardCatalogue printed;

        // Who is sitting the seats the watch is sat between, or null while the server has not said -- an older
        // server never does, which leaves the widget unnamed.
        internal ServerResponse.Seating Seating {
            get {
                lock (handOff) return seating;
            }
        }

        // The link's named state, read by the window every render.
        internal LinkHealth Health { get { return kept.Health; } }

        // How long a seat has been away, as the kept link last heard it -- `null` while it has heard nothing.
        internal long? AwayMillis(PlayerId chair) {
            var named = kept.Seating;
            if (named == null) return null;
            return chair == PlayerId.One ? named.OneReconnectMillis : named.TwoReconnectMillis;
        }

        // The one act the window has for a link that gave out: go see whether it is back -- `KeptLink.Retry`.
        internal void Retry() {
            kept.Retry();
        }

        /// <summary>
        /// Leaving is raised and the waiting thread pulsed before the link is closed, so the
        /// failure the close causes is read as a leave and not reported.
        /// </summary>
        public void Dispose() {
            lock (handOff) {
                leaving = true;
                Monitor.PulseAll(handOff);
            }
            Close();
            // Closing here as well as on the thread makes sure the link drops even if the thread
            // is blocked on the wire.
            reader.Join(DepartingMilliseconds);
        }

        // ---- The watch's own thread ----

        void Follow() {
            try {
                Open();
                string answered = null;   // the answer the channel was showing when the view was last published
                bool asked = false;       // whether the read of who is seated has been tried
                var lastClock = DateTime.MinValue;
                for (;;) {
                    var duel = Following();
                    if (duel == null) break;
                    try {
                        var view = duel.Spectate(seat);
                        // Asked once, and only after the duel has answered -- after the server has seated the
                        // watch and so will say who those seats are.
                        if (!asked) {
                            asked = true;
                            LearnWhoIsSitting();
                        }
                        // A view is republished, and events heard, only when the channel's answer
                        // changed; an unchanged answer leaves the last published view in place.
                        var fresh = !string.Equals(answered, channel.Answered, StringComparison.Ordinal);
                        if (fresh) {
                            answered = channel.Answered;
                            Listen(duel);
                            Publish(view);
                        }
                        // Asked every pass until the toss is over, whether or not the answer is
                        // fresh.
                        if (!toss.Over) toss.Ask(kept.Link);
                        var now = DateTime.UtcNow;
                        // The clock is read on a fresh answer, and otherwise no more often than `SeatedPlay.ClockEvery`.
                        if (fresh || now - lastClock >= SeatedPlay.ClockEvery) {
                            lastClock = now;
                            ReadTheClock(duel);
                        }
                    } catch (Exception failure) when (Dropped(failure)) {
                        // A watch that lost its link is not a watch that has ended: put it back, or give up.
                        if (!Rewatched()) return;
                        // A retaken link goes straight back to spectating, with no wait first.
                        continue;
                    }
                    if (!Waited()) break;
                }
            } catch (Exception failure) {
                lock (handOff) {
                    if (!leaving) stopped = failure;
                }
            } finally {
                Close();
            }
        }

        void Open() {
            var link = ServerLink.Connect(server);
            IDuelSession duel;
            CardCatalogue read;
            try {
                read = link.Catalogue();
                channel = WatchingDuelChannel.Take(link, match);
                duel = RemoteDuelSession.Open(channel, channel.WatchDocument);
            } catch {
                // Open has not yet handed the link to the kept link, so a failure here must
                // dispose it or it would never be closed.
                link.Dispose();
                throw;
            }
            lock (handOff) {
                printed = read;
                if (leaving) {
                    // Disposed while the take was still on the wire: `Close` has already run, so there is
                    // nobody left to dispose the session.
                    duel.Dispose();
                    return;
                }
                this.duel = duel;
            }
            // Held only after the session is stored; on a leave the link is not held, and the
            // Close already run owns nothing of it.
            kept.Hold(link);
        }

        // Called by the kept link, so a loop parked in `Waited` wakes when the link's state changes.
        void Wake() {
            lock (handOff) Monitor.PulseAll(handOff);
        }

        // Whether a failure is a lost link to put back: not while the watch is leaving.
        bool Dropped(Exception failure) {
            // Only an unreachable server counts as a drop; any other failure ends the watch
            // through Follow's outer catch.
            if (!(failure is ServerUnreachableException)) return false;
            lock (handOff) return !leaving;
        }

        // Drops the session over the lost link and waits for the kept link to be retaken (`KeptLink.Reconnect`);
        // false when it gave up.
        bool Rewatched() {
            IDuelSession ended;
            lock (handOff) {
                ended = duel;
                duel = null;
            }
            ended?.Dispose();
            // Retake is handed to the kept link, which decides when to call it again; its false
            // means "not yet", not "give up".
            return kept.Reconnect(Retake);
        }

        bool Retake() {
            ServerLink link;
            try {
                link = ServerLink.Connect(server);
            } catch (ServerUnreachableException) {
                // An unreachable server is a retake that failed this time; other failures end the
                // watch.
                return false;
            }
            WatchingDuelChannel channel;
            IDuelSession duel;
            try {
                channel = WatchingDuelChannel.Take(link, match);
                duel = RemoteDuelSession.Open(channel, channel.WatchDocument);
            } catch (ServerUnreachableException) {
                link.Dispose();
                return false;
            } catch {
                link.Dispose();
                throw;
            }
            lock (handOff) {
                if (leaving) {
                    duel.Dispose();
                    // True so the reconnect loop stops; the leave itself ends Follow at
                    // `Following`.
                    return true;
                }
                this.channel = channel;
                this.duel = duel;
            }
            return kept.Hold(link);
        }

        // Once -- who is seated does not change while a match is watched, so this is not polled. A server that
        // refuses the question leaves the seating unnamed.
        void LearnWhoIsSitting() {
            ServerResponse.Seating named;
            try {
                named = kept.Link.Seats();
            } catch (ServerRefusedException) {
                return;
            }
            lock (handOff) seating = named;
        }

        IDuelSession Following() {
            lock (handOff) return leaving ? null : duel;
        }

        void ReadTheClock(IDuelSession following) {
            DuelClock read;
            try {
                read = following.Clock();
            } catch (ServerRefusedException) {
                return;
            }
            lock (handOff) clocked = read;
        }

        // The coin toss heard since the window last took it, and when it was heard.
        internal CoinToss Tossed(out double at) {
            return toss.Taken(out at);
        }

        // The clock read since the window last took it.
        internal DuelClock Clocked() {
            lock (handOff) {
                var read = clocked;
                clocked = null;
                return read;
            }
        }

        // The events heard since the window last took them.
        internal IReadOnlyList<EventView> Heard() {
            lock (handOff) {
                var taken = heard.ToArray();
                heard.Clear();
                return taken;
            }
        }

        void Listen(IDuelSession following) {
            // Anything other than a `Recount.Since` leaves the revision and the heard list
            // untouched.
            if (!(following.SpectatorEventsSince(heardUpTo) is Recount.Since since)) return;
            heardUpTo = since.Revision;
            lock (handOff) heard.AddRange(since.Events);
        }

        void Publish(SpectatorView view) {
            lock (handOff) arrived = view;
        }

        // One interval between checks, parked on the handoff, so a leave or a link change ends the wait early.
        bool Waited() {
            lock (handOff) {
                if (leaving) return false;
                // Pulsed by Dispose and by `Wake`, so either cuts the interval short.
                Monitor.Wait(handOff, interval);
                return !leaving;
            }
        }

        void Close() {
            IDuelSession ended;
            lock (handOff) {
                ended = duel;
                duel = null;
            }
            // The kept link goes first, so a thread still blocked on it is woken before the
            // session is dropped.
            kept.Dispose();
            ended?.Dispose();
        }
    }
}
