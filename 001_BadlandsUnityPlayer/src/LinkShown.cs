using System;
using Badlands.Client.Wire;
using Badlands.Unity.Presentation;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Turns what the machine knows about a connection into what the duel
    /// screen is told about it.  All of it goes through the view's own
    /// mutators.
    /// </summary>
    public static class LinkShown
    {
        /// <summary>
        /// What the line says while <paramref name="health"/> is in force.
        /// </summary>
        public static DuelLink Said(LinkHealth health)
        {
            switch (health)
            {
                case LinkHealth.Slow: return DuelLink.Slow;
                case LinkHealth.Reconnecting: return DuelLink.Reconnecting;
                case LinkHealth.Lost: return DuelLink.Lost;
                default: return DuelLink.Healthy;
            }
        }

        /// <summary>
        /// Which words a failure that ended the seat should leave showing —
        /// the duel having ended, or the seat having abandoned it — and null
        /// for any other failure.
        /// </summary>
        public static DuelLink? Ended(Exception failure)
        {
            var ended = failure as SeatEndedException;
            if (ended == null) return null;
            // Any reason other than Ended is shown as abandoned.
            return ended.Reason == SeatEnd.DuelEndedWhileAway
                ? DuelLink.EndedWhileAway
                : DuelLink.DidNotReturnInTime;
        }

        /// <summary>
        /// Shows the connection line for a held seat and then the opponent's
        /// away allowance, unless the line already says something final.  A
        /// null seat shows only the line.
        /// </summary>
        public static void Seat(
            DuelScreen screen, LinkHealth health,
            long? opponentAway, PlayerId? seat, double now)
        {
            // Once the line reads ended or abandoned, later health updates must not overwrite it
            // with a live state.
            if (screen == null || Final(screen.Link)) return;
            screen.Linked(Said(health));
            // Two seats only: the opponent is whichever of One and Two this seat is not.
            if (seat != null) screen.Away(
                seat.Value == PlayerId.One ? PlayerId.Two : PlayerId.One,
                opponentAway, now);
        }

        /// <summary>
        /// Shows the connection line for watching a duel, together with the
        /// two seats' away windows.
        /// </summary>
        public static void Watch(
            DuelScreen screen, LinkHealth health,
            long? oneAway, long? twoAway, double now)
        {
            if (screen == null) return;
            screen.Linked(Said(health));
            screen.Away(PlayerId.One, oneAway, now);
            screen.Away(PlayerId.Two, twoAway, now);
        }

        /// <summary>
        /// Turns both away windows off and names the line for a finished
        /// session, returning whether the failure was one that ended the
        /// seat.
        /// </summary>
        public static bool Stopped(DuelScreen screen, Exception failure, double now)
        {
            if (screen == null) return false;
            // A null allowance turns the away window off for that seat.
            screen.Away(PlayerId.One, null, now);
            screen.Away(PlayerId.Two, null, now);
            var ended = Ended(failure);
            // A failure that did not end the seat leaves the line at normal rather than a stale
            // slow or reconnecting.
            screen.Linked(ended ?? DuelLink.Healthy);
            return ended != null;
        }

        /// <summary>Whether the line already says something final.</summary>
        private static bool Final(DuelLink link)
        {
            return link == DuelLink.EndedWhileAway || link == DuelLink.DidNotReturnInTime;
        }
    }

    /// <summary>
    /// What a seated client is handed: where the connection goes and what
    /// it says once it gets there.  The server is <c>host:port</c> exactly
    /// as the ticket carries it.
    /// </summary>
    public sealed class SeatTicket
    {
        public SeatTicket(string server, string ticket)
        {
            Server = server;
            Ticket = ticket;
        }

        public string Server { get; private set; }
        public string Ticket { get; private set; }
    }

    /// <summary>
    /// A seat that can no longer be taken back: the duel ended while it was
    /// away, or it did not come back within its reconnect allowance.
    /// </summary>
    public sealed class SeatEndedException : Exception
    {
        public SeatEndedException(SeatEnd reason, Exception inner)
            : base(Explain(reason), inner)
        {
            Reason = reason;
        }

        public SeatEnd Reason { get; private set; }

        private static string Explain(SeatEnd reason)
        {
            return reason == SeatEnd.DuelEndedWhileAway
                ? "the duel ended while this seat was away, so there is no seat to take back"
                : "this seat did not come back within its reconnect allowance and has abandoned the duel, so it cannot be taken back";
        }
    }
}
