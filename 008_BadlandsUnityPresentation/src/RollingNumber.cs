using System;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// A read-out that counts from what it shows to a new value when it is told one. Only the count
    /// lags, never the value it is heading for.
    ///
    /// Each new value retargets the count from wherever it has got to. Several values in quick
    /// succession therefore end on the last one, rather than each restarting the count.
    ///
    /// A read-out with nothing to turn from is set, not counted, so the first value is on screen at
    /// once.
    ///
    /// The length of a count grows with how far it has to travel, between a shortest and a longest
    /// length. It is eased towards its end and worked in seconds.
    /// </summary>
    public sealed class RollingNumber
    {
        /// <summary>How many seconds a count takes for each point it has to travel.</summary>
        public const double SecondsPerPoint = 0.09;
        /// <summary>The shortest a count is, so a change of one is still a count and not a jump.</summary>
        public const double ShortestCount = 0.45;
        /// <summary>The longest a count ever is, since anything slower is a wait rather than a count.</summary>
        public const double LongestCount = 1.2;
        /// <summary>How long the swell takes to rise when a count starts.</summary>
        public const double SwellSeconds = 0.12;
        /// <summary>How long the swell is held once the count is done.</summary>
        public const double HoldSeconds = 0.3;
        /// <summary>How long the swell takes to ease off once the numbers are at rest.</summary>
        public const double SettleSeconds = 0.25;

        private bool known;
        private double from;
        private int target;
        private double began;
        private double counting;
        private double now;

        /// <summary>The value on the read-out now.</summary>
        public int Shown { get; private set; }

        /// <summary>The value the read-out is on its way to.</summary>
        public int Target => target;

        /// <summary>How the count is going: turning up, running down, or settled.</summary>
        public NumberRoll Roll { get; private set; }

        /// <summary>How strongly the numbers are emphasised, from none to full. It rises as a count
        /// starts, holds a while after the count ends, and then eases off.</summary>
        public float Swell { get; private set; }

        /// <summary>Whether the read-out is still on its way to its value, so that it should be
        /// advanced every frame.</summary>
        public bool Moving => Roll != NumberRoll.Resting;

        /// <summary>Say what the value is. A new value turns the read-out from wherever the count has
        /// got to, so several in quick succession end on the last rather than each restarting from the
        /// count before.</summary>
        public void Set(int value, double at)
        {
            if (!known)
            {
                // Nothing on the read-out to turn from, so the first value is simply there.
                Snap(value);
                now = at;
                return;
            }
            // A value equal to the one being counted to changes nothing, and even the swell is not
            // restarted.
            if (value == target) return;
            // The count is brought up to this moment first, so the starting point is taken from
            // where it has really got to.
            Advance(at);
            // The count restarts from the exact, unrounded value reached so far, so a retarget
            // carries on from the value on screen without a jump.
            from = Exact(at);
            target = value;
            began = at;
            // The length is clamped between the shortest and longest count. A change of 2 gives
            // 0.18 s and so 0.45 s, a change of 5 gives 0.45 s, and a change of 40 gives 3.6 s and
            // so 1.2 s.
            counting = Math.Min(LongestCount, Math.Max(ShortestCount, Math.Abs(value - from) * SecondsPerPoint));
            Roll = value < from ? NumberRoll.Falling : NumberRoll.Rising;
            // Advancing at the same time turns the count to moving at once, so Swell and Roll are
            // set before the next frame.
            Advance(at);
        }

        /// <summary>Skip to a value without counting to it.</summary>
        public void Snap(int value)
        {
            known = true;
            from = value;
            target = value;
            Shown = value;
            Roll = NumberRoll.Resting;
            Swell = 0;
            counting = 0;
        }

        /// <summary>Put the read-out back the way it begins, with nothing to turn from, so the next
        /// value is set rather than counted.</summary>
        public void Forget()
        {
            Snap(0);
            // This must come after Snap, because Snap marks the read-out as known.
            known = false;
        }

        /// <summary>Bring the count to where it is at the given time, and say whether anything on the
        /// read-out changed.</summary>
        public bool Advance(double at)
        {
            // Time never runs backwards here, so a call with an earlier time does not rewind the
            // count.
            now = Math.Max(now, at);
            if (Roll == NumberRoll.Resting) return false;
            int shown = Shown;
            NumberRoll roll = Roll;
            float swell = Swell;
            double within = now - began;
            // Halves round away from zero, so 2.5 shows as 3 and -2.5 as -3.
            Shown = (int)Math.Round(Exact(now), MidpointRounding.AwayFromZero);
            if (within <= counting + HoldSeconds)
            {
                // The swell rises as the count starts and is held until the count is done.
                double lifting = Math.Min(1, within / SwellSeconds);
                Swell = (float)Ease(lifting);
            }
            else if (within <= counting + HoldSeconds + SettleSeconds)
            {
                double fading = Math.Min(1, (within - counting - HoldSeconds) / SettleSeconds);
                Swell = (float)Ease(1 - fading);
            }
            else
            {
                Swell = 0;
                Roll = NumberRoll.Resting;
                // From only catches up with the target once the swell has fully settled, not when
                // the count stops.
                from = target;
            }
            // The small tolerance stops a swell that changes by float noise alone from being
            // reported as a change every frame.
            return Shown != shown || Roll != roll || Math.Abs(Swell - swell) > 0.0001f;
        }

        private double Exact(double at)
        {
            // A zero length, as after Snap, goes straight to the target and so avoids a division
            // by zero.
            if (Roll == NumberRoll.Resting || counting <= 0) return target;
            double through = Math.Min(1, Math.Max(0, (at - began) / counting));
            // Sets off at the pace of the count and eases off the end, which is how a read-out is seen
            // to count rather than slide.
            double ease = 1 - (1 - through) * (1 - through);
            // Halfway through the time the count has covered three quarters of the distance, since
            // 1 - 0.5² = 0.75.
            return from + (target - from) * ease;
        }

        private static double Ease(double x)
        {
            x = Math.Min(1, Math.Max(0, x));
            // This is a smoothstep, so 0 gives 0, 0.5 gives 0.5 and 1 gives 1, and it is flat at
            // both ends.
            return x * x * (3 - 2 * x);
        }
    }
}
