using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using Badlands.ServerClient;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// The one live connection a client keeps to its server, together with
    /// whatever has to survive that connection falling over: the liveness
    /// watch and the count of exchanges it has carried.
    ///
    /// <para>The clock here is only for the pauses between the tries inside
    /// one reconnect round, and it is started when the round starts.</para>
    /// </summary>
    internal sealed class KeptLink : IDisposable
    {
        /// <summary>
        /// The caller's note that this connection is no longer serviceable,
        /// the one thing this type reports back.  It runs at most once for
        /// each connection, after the connection has been marked as failing.
        /// </summary>
        private readonly Action down;

        private readonly object gate = new object();

        private ServerLink link;
        private LinkPulse pulse;
        private int carried;
        private bool failing;
        private bool reconnecting;
        private bool lost;
        private bool again;
        private bool over;

        /// <summary>
        /// Holds a connection with nothing behind it yet.  The caller wires
        /// the first one through <see cref="M:Hold"/> once it has one.
        /// </summary>
        internal KeptLink(Action down)
        {
            this.down = down;
            lock (Everyone) Everyone.Add(this);
        }

        /// <summary>
        /// A snapshot of every connection nobody has disposed, taken at the
        /// instant of the call.
        ///
        /// <para>It is a snapshot rather than a live view so that the
        /// registry's lock is not held while <see cref="M:Dispose"/> is
        /// called on what it returns.</para>
        /// </summary>
        internal static KeptLink[] Live()
        {
            lock (Everyone)
            {
                var held = new KeptLink[Everyone.Count];
                Everyone.CopyTo(held);
                return held;
            }
        }

        /// <summary>
        /// The connection in hand right now, or null while there is none: a
        /// reconnect round that is in progress or has failed.
        /// </summary>
        internal ServerLink Link
        {
            get { lock (gate) return link; }
        }

        /// <summary>Whether the connection is gone and not yet replaced.</summary>
        internal bool Failing
        {
            get { lock (gate) return failing; }
        }

        /// <summary>
        /// The server's word about the seating as the current pulse has it,
        /// or null while there is no pulse.
        /// </summary>
        internal ServerResponse.Seating Seating
        {
            get
            {
                LinkPulse held;
                // Only the reference is taken under the lock; Seating is read outside it.
                lock (gate) held = pulse;
                return held == null ? null : held.Seating;
            }
        }

        /// <summary>
        /// The exchanges this connection has carried, across every connection
        /// that has sat on it: the one already in hand and each one a
        /// reconnect round replaced it with.
        /// </summary>
        internal int Exchanges
        {
            get { lock (gate) return carried + (link == null ? 0 : link.Exchanges); }
        }

        /// <summary>
        /// The latest guess about how this connection is doing: lost once a
        /// reconnect round has given up, reconnecting while a round runs or
        /// the connection has failed, slow while an exchange has been
        /// outstanding for longer than <see cref="SlowAfter"/>, and healthy
        /// otherwise.
        /// </summary>
        internal LinkHealth Health
        {
            get
            {
                ServerLink down;
                lock (gate)
                {
                    if (lost) return LinkHealth.Lost;
                    if (reconnecting || failing) return LinkHealth.Reconnecting;
                    down = link;
                }
                // Read outside the lock; Outstanding on a connection Reconnect has let go of is
                // still safe to read since only the reference is taken.
                return down == null || down.Outstanding <= SlowAfter
                    ? LinkHealth.Healthy
                    : LinkHealth.Slow;
            }
        }

        /// <summary>
        /// Takes the connection a reconnect round produced and starts watching
        /// it with a pulse.  The exchanges of the connection in hand, when
        /// there was one, are added to the count carried over.
        ///
        /// <para>Refuses, disposing the connection and returning false, when
        /// <see cref="M:Dispose"/> landed first.</para>
        /// </summary>
        internal bool Hold(ServerLink taken)
        {
            lock (gate)
            {
                if (over)
                {
                    taken.Dispose();
                    return false;
                }
                // Folded in before replacement so Exchanges does not drop when a new connection
                // takes over.
                if (link != null) carried += link.Exchanges;
                link = taken;
                failing = false;
                // The pulse closes over this particular connection, so its failure only counts
                // while that connection is still the one in hand.
                pulse = LinkPulse.Start(taken, failure => Lost(taken));
                return true;
            }
        }

        /// <summary>What <see cref="LinkPulse.Probe"/> does, against the
        /// connection in hand right now.</summary>
        internal void Probe()
        {
            LinkPulse watch;
            lock (gate) watch = pulse;
            if (watch != null) watch.Probe();
        }

        /// <summary>
        /// Closes whatever is in hand.  The close runs the same path the
        /// pulse runs: the caller's note that the link is down, once.
        /// </summary>
        internal void DropNow()
        {
            ServerLink down;
            lock (gate) down = link;
            if (down != null)
            {
                down.Dispose();
                // Lost ignores this if a reconnect has already replaced or cleared the connection.
                Lost(down);
            }
        }

        /// <summary>
        /// Gives up on the connection in hand and retries
        /// <paramref name="attempt"/> with growing pauses until it reports
        /// success.
        ///
        /// <para>The old connection's pulse and link are retired under this
        /// type's lock, together with setting the reconnecting state, so a
        /// status read never sees the discarded connection again.</para>
        ///
        /// <para>One round runs for at most <see cref="Round"/>; when it runs
        /// out the type waits for <see cref="M:Retry"/> and starts a new
        /// round.  Returns true when an attempt succeeded and the type was
        /// not disposed meanwhile, and false once it has been disposed.</para>
        /// </summary>
        internal bool Reconnect(Func<bool> attempt)
        {
            LinkPulse watch;
            lock (gate)
            {
                watch = pulse;
                pulse = null;
                if (link != null)
                {
                    // The old connection's count is banked before the reference goes, so Exchanges
                    // keeps counting across reconnects.
                    carried += link.Exchanges;
                    link = null;
                }
                failing = false;
                reconnecting = true;
            }
            // Disposed outside the lock so a pulse that reports failure while shutting down cannot
            // block on it.
            if (watch != null) watch.Dispose();

            try
            {
                do
                {
                    // The stopwatch restarts with each round, so the offsets below are measured
                    // from this round's start, not from the first failure.
                    var round = Stopwatch.StartNew();
                    var waited = TimeSpan.Zero;
                    var stumbling = 0;
                    while (waited < Round)
                    {
                        // Until returns false only once Dispose has landed, which ends the whole
                        // reconnect.
                        if (!Until(round, waited)) return false;
                        // A success that lands after Dispose still reports false, so the caller
                        // never treats a disposed link as back.
                        if (attempt()) return !Over();
                        // Offsets add up as 1, 3, 7, 15, 23 and 31 seconds; the pause stays at 8
                        // seconds once the table runs out, so a round of 30 seconds makes six
                        // attempts, at 0, 1, 3, 7, 15 and 23 seconds.
                        waited += Backoff[Math.Min(stumbling, Backoff.Length - 1)];
                        stumbling++;
                    }
                }
                while (Lose());
                return false;
            }
            finally
            {
                // Runs on every exit, including a throwing attempt, so Health never stays stuck at
                // reconnecting or lost.
                lock (gate)
                {
                    reconnecting = false;
                    lost = false;
                }
            }
        }

        /// <summary>
        /// Ends the idle pause a failed round left waiting.  Has no effect
        /// while no round is waiting, which is what makes a click that lands
        /// mid-round harmless: the round is already trying.
        /// </summary>
        internal void Retry()
        {
            lock (gate)
            {
                if (!lost) return;
                again = true;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Stops everything <see cref="M:Hold"/> started and wakes any round
        /// still waiting, which then ends.  The pulse and the connection in
        /// hand are closed too.
        /// </summary>
        public void Dispose()
        {
            // Removed from the registry first, so a Live snapshot taken from here on no longer
            // offers this instance.
            lock (Everyone) Everyone.Remove(this);
            LinkPulse watch;
            ServerLink down;
            lock (gate)
            {
                over = true;
                watch = pulse;
                down = link;
                // Wakes both a round pausing in Until and one idling in Lose; each rechecks over
                // and ends.
                Monitor.PulseAll(gate);
            }
            if (watch != null) watch.Dispose();
            if (down != null) down.Dispose();
        }

        /// <summary>
        /// The watch saw its connection fail.  Only the connection in hand
        /// counts, and only the first time, so the caller's note runs once
        /// for each connection.
        /// </summary>
        private void Lost(ServerLink which)
        {
            lock (gate)
            {
                // A late report from a connection already replaced, or a second report for the
                // same one, is dropped here, which is what keeps the caller's note to once per
                // connection.
                if (over || which != link || failing) return;
                failing = true;
            }
            // Called outside the lock so the caller's note may read this type's properties without
            // deadlocking.
            down();
        }

        /// <summary>
        /// Waits out one offset inside a reconnect round, ending early when
        /// <see cref="M:Dispose"/> lands.  Returns whether the round is
        /// still going to want its next attempt.
        /// </summary>
        private bool Until(Stopwatch round, TimeSpan offset)
        {
            lock (gate)
            {
                while (!over)
                {
                    // Recomputed after each wake, because a pulse from Retry or Dispose or a
                    // spurious wake can end the wait early.
                    var left = offset - round.Elapsed;
                    if (left <= TimeSpan.Zero) return true;
                    Monitor.Wait(gate, left);
                }
                return false;
            }
        }

        /// <summary>
        /// The wait after a failed round, until <see cref="M:Retry"/> or
        /// <see cref="M:Dispose"/>.  Returns whether another round should
        /// start.
        /// </summary>
        private bool Lose()
        {
            lock (gate)
            {
                lost = true;
                // Cleared on entry so a Retry from before this wait cannot skip it; Retry only
                // sets it while lost is true anyway.
                again = false;
                while (!over && !again) Monitor.Wait(gate);
                lost = false;
                again = false;
                return !over;
            }
        }

        private bool Over()
        {
            lock (gate) return over;
        }

        /// <summary>
        /// How long a call may be unanswered before the connection counts as
        /// slow — see <see cref="Health"/>.
        /// </summary>
        internal static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(2);

        /// <summary>
        /// How long one reconnect round may run for — see
        /// <see cref="M:Reconnect"/>.
        /// </summary>
        internal static readonly TimeSpan Round = TimeSpan.FromSeconds(30);

        private static readonly TimeSpan[] Backoff =
        {
            TimeSpan.FromSeconds(1),
            TimeSpan.FromSeconds(2),
            TimeSpan.FromSeconds(4),
            TimeSpan.FromSeconds(8),
        };

        private static readonly HashSet<KeptLink> Everyone = new HashSet<KeptLink>();
    }
}
