using System;
using System.Threading;
using Badlands.ServerClient;

namespace Badlands.Unity.Player
{
    public sealed partial class SeatedPlay
    {
        /// <summary>
        /// Asks the game server who is sitting, once every interval, until both seats are taken.
        /// </summary>
        /// <remarks>
        /// Returns false when the seat is being left. A server that refuses to say who is sitting
        /// is not waited on. Nobody taking the other seat within <see cref="WaitingForAnOpponent"/>
        /// fails the seat.
        /// </remarks>
        bool WaitForTheOtherSeat()
        {
            DateTime until = DateTime.UtcNow + WaitingForAnOpponent;
            for (;;)
            {
                ServerResponse.Seating read;
                try
                {
                    read = kept.Link.Seats();
                }
                catch (ServerRefusedException)
                {
                    return true;
                }
                if (read.One != null && read.Two != null)
                {
                    return true;
                }
                if (DateTime.UtcNow >= until)
                {
                    throw new TimeoutException("nobody took the other seat of match " + Said(Match) + " within " + WaitingForAnOpponent);
                }
                lock (handOff)
                {
                    if (leaving)
                    {
                        return false;
                    }
                    // Woken early by the seat being left or its link going down.
                    Monitor.Wait(handOff, interval);
                    if (leaving)
                    {
                        return false;
                    }
                }
            }
        }
    }
}
