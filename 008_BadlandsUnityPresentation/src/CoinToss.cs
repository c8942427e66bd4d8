using System.Collections.Generic;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The opening coin flip as the play is told it: a 10-second call, then a
    /// flip.
    /// </summary>
    /// <remarks>
    /// Presentation only: the outcome is the server's own and every rejection
    /// is its own to raise. When no call has been made, heads is the default
    /// call.
    /// </remarks>
    public sealed class CoinToss
    {
        /// <summary>Seconds the opening call stays open.</summary>
        public const double CallSeconds = 10d;

        /// <summary>The call in force when none has been made.</summary>
        public const CoinFace DefaultCall = CoinFace.Heads;

        // Who called the flip, who chose the opener, the call in force, and
        // the clock's two figures.
        public CoinToss(
            PlayerId caller, PlayerId chooser, CoinFace? call,
            double? secondsToCall, double? secondsSinceCall)
        {
            Caller = caller;
            Chooser = chooser;
            Call = call;
            SecondsToCall = secondsToCall;
            SecondsSinceCall = secondsSinceCall;
        }

        public PlayerId Caller { get; }

        public PlayerId Chooser { get; }

        public CoinFace? Call { get; }

        /// <summary>
        /// Seconds left to amend the current call before the flip may come;
        /// <c>null</c> where the clock cannot be read. The opening call's
        /// window is <see cref="CoinToss.CallSeconds"/>.
        /// </summary>
        public double? SecondsToCall { get; }

        /// <summary>
        /// Seconds since the call now standing was made; <c>null</c> where the
        /// clock cannot be read, as <see cref="SecondsToCall"/>.
        /// </summary>
        public double? SecondsSinceCall { get; }

        // The face that landed, once a call stands.
        public CoinFace? LandedFace =>
            Call is CoinFace call ? Landed(Caller, Chooser, call) : null;

        /// <summary>
        /// What landed: the caller's pick when the caller is the chooser,
        /// otherwise the other face.
        /// </summary>
        public static CoinFace Landed(PlayerId caller, PlayerId chooser, CoinFace call)
        {
            // A caller who is not the chooser gets the other face, so the chooser is always the
            // one whose call landed.
            if (caller != chooser) return Other(call);
            return call;
        }

        public static CoinFace Other(CoinFace face) =>
            face == CoinFace.Heads ? CoinFace.Tails : CoinFace.Heads;

        /// <summary>
        /// The opening ruling, read off a history: after the coin flip, the
        /// player whose hand first receives a card from a main deck.
        /// <c>false</c> where no flip has happened yet; <c>true</c> with a
        /// null opener where the flip has happened but no such draw has.
        /// </summary>
        public static bool Opening(IReadOnlyList<EventView> history, out PlayerId? first)
        {
            first = null;
            // A null history counts as no flip.
            if (history == null) return false;
            bool flipped = false;
            for (int index = 0; index < history.Count; index++)
            {
                var view = history[index];
                // Only moves after the first flip count; earlier draws are skipped.
                if (view is EventView.Disclosed shown
                    && shown.Event is DisclosedEvent.CoinFlipped)
                {
                    flipped = true;
                    continue;
                }
                // Later flips only set flipped again, so the first qualifying draw after any flip
                // decides.
                if (!flipped) continue;
                ZoneRef from = null, to = null;
                if (view is EventView.HiddenCardMoved vanished) { from = vanished.From; to = vanished.To; }
                else if (view is EventView.Disclosed spoken
                         && spoken.Event is DisclosedEvent.CardMoved mentioned) { from = mentioned.From; to = mentioned.To; }
                // Hidden and disclosed moves are treated alike; only the first draw from a main
                // deck into a hand counts.
                if (from is ZoneRef.MainDeck && to is ZoneRef.Hand hand)
                {
                    first = hand.Player;
                    return true;
                }
            }
            return flipped;
        }
    }
}
