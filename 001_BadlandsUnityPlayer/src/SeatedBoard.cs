using System.Collections.Generic;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Unity.Duel;

namespace Badlands.Unity.Player
{
    /// <summary>The revision and the view together, so a window never renders one's view against the other's revision.</summary>
    public sealed class SeatedBoard
    {
        /// <summary>
        /// Immutable once built, so one board can be passed between threads whole.
        /// </summary>
        internal SeatedBoard(int revision, PlayerView view, ControllerReveal reveal, IReadOnlyList<EventView> events, ActionOffer idle = null, IReadOnlyList<EventView> earlier = null, int? since = null)
        {
            Revision = revision;
            View = view;
            Reveal = reveal;
            Events = events;
            Idle = idle;
            Earlier = earlier;
            Since = since;
        }

        /// <summary>The revision the previous board was at, or null for the first board.</summary>
        public int? Since { get; private set; }

        /// <summary>The events from the start of the duel, sent with the first board only; otherwise null.</summary>
        public IReadOnlyList<EventView> Earlier { get; private set; }

        /// <summary>The waiting seat's offer when it holds only concessions, or null.</summary>
        public ActionOffer Idle { get; private set; }

        /// <summary>
        /// The revision View was built at; Events run up to it.
        /// </summary>
        public int Revision { get; private set; }

        public PlayerView View { get; private set; }

        /// <summary>
        /// Passed through with the view from the same board, so both always belong to the same
        /// revision.
        /// </summary>
        public ControllerReveal Reveal { get; private set; }

        /// <summary>
        /// Null on the first board, whose history is in Earlier.
        /// </summary>
        public IReadOnlyList<EventView> Events { get; private set; }
    }
}
