using System;
using System.Collections.Generic;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// The glue between a state arriving and the cues it makes: cues a refresh made are heard one
    /// after another, each waiting a fraction of a second for the previous to have landed, with
    /// the same cue dropped rather than doubled up when it comes again too soon.
    /// </summary>
    public sealed class SoundSpacing
    {
        public const double Apart = 0.15;
        public const double Again = 0.3;

        readonly Action<SoundCue> play;
        readonly List<KeyValuePair<SoundCue, double>> waiting = new List<KeyValuePair<SoundCue, double>>();
        readonly Dictionary<SoundCue, double> lastAt = new Dictionary<SoundCue, double>();

        double clock = double.NaN;
        double free = double.NegativeInfinity;

        public SoundSpacing(Action<SoundCue> play)
        {
            this.play = play;
        }

        public void Hear(IEnumerable<SoundCue> update)
        {
            // A cue repeated inside one update is heard once.
            var heard = new HashSet<SoundCue>();
            foreach (SoundCue cue in update)
            {
                if (!heard.Add(cue)) continue;
                // Before the first Tick there is no time to space against, so cues play at once
                // and leave no mark for the repeat rule.
                if (double.IsNaN(clock)) { play(cue); continue; } // the clock has not started: play at once

                // A cue starts no earlier than now and no earlier than Apart after the last one
                // scheduled: three cues at time 1 land at 1, 1.15 and 1.3.
                double at = Math.Max(clock, free);
                // The repeat rule measures scheduled times, so the same cue within Again of its
                // last slot is dropped, not delayed.
                if (lastAt.TryGetValue(cue, out double last) && at - last < Again) continue;
                lastAt[cue] = at;
                free = at + Apart;
                if (at <= clock) play(cue);
                else waiting.Add(new KeyValuePair<SoundCue, double>(cue, at));
            }
        }

        /// <summary>
        /// Drops queued cues only; free and lastAt keep their values, so later cues still space
        /// against the hushed ones.
        /// </summary>
        public void Hush() => waiting.Clear();

        public void Tick(double now)
        {
            clock = now;
            for (int i = 0; i < waiting.Count; i++)
                if (waiting[i].Value <= now)
                {
                    play(waiting[i].Key);
                    // The index steps back after a removal so the next entry is not skipped.
                    waiting.RemoveAt(i--);
                }
        }
    }
}
