using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Startup-to-menu timing: logs long frames and steps between the first
    /// frame and the moment the menus can be used, then one summary line.
    /// </summary>
    public static class StartupClock
    {
        /// <summary>
        /// Frames and steps at least this long, in milliseconds, are logged.
        /// </summary>
        public const double LongMilliseconds = 1000d;

        /// <summary>
        /// -1 means not yet recorded; real times since startup are never negative.
        /// </summary>
        private static double firstFrame = -1d;
        private static double built = -1d;
        private static double longest;
        private static string longestStep = "none";
        private static string doing = "start";
        private static int countedFrame = -1;
        private static bool reported;

        /// True between the first frame and the report.
        public static bool Timing { get { return firstFrame >= 0d && !reported; } }

        /// What the next frames are charged to.
        public static void Doing(string step) { doing = step; }

        /// <summary>Record the first frame's time, once.</summary>
        public static void FirstFrame() { if (firstFrame < 0d) firstFrame = Time.realtimeSinceStartupAsDouble; }

        /// <summary>Charge the frame in progress to whatever <see cref="Doing"/> names — once per frame.</summary>
        public static void Frame(float seconds)
        {
            // Counts each frame at most once, even when called several times in it, and only
            // between the first frame and the report.
            if (!Timing || Time.frameCount == countedFrame) return;
            countedFrame = Time.frameCount;
            // LongMilliseconds doubles as the seconds-to-milliseconds factor, since it is 1000: a
            // 0.25 s frame becomes 250 ms.
            double milliseconds = seconds * LongMilliseconds;
            // Log a long frame as it lands, with what it was spent on.
            if (milliseconds >= LongMilliseconds)
                Debug.Log("Badlands startup: a frame of " + milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms (" + doing + ")");
            if (milliseconds > longest)
            {
                longest = milliseconds;
                longestStep = doing;
            }
        }

        /// <summary>Log one step that took long, timed from <paramref name="since"/>.</summary>
        public static void Took(string what, double since)
        {
            double milliseconds = (Time.realtimeSinceStartupAsDouble - since) * LongMilliseconds;
            if (Timing && milliseconds >= LongMilliseconds)
                Debug.Log("Badlands startup: " + what + " took " + milliseconds.ToString("0", CultureInfo.InvariantCulture) + " ms");
        }

        /// <summary>Record when the menus were built, once.</summary>
        public static void Built()
        {
            if (built < 0d) built = Time.realtimeSinceStartupAsDouble;
        }

        /// <summary>
        /// Log the summary line once; when the menus were never marked built,
        /// the current time stands in.
        /// </summary>
        public static void Report(Tier tier, GraphicsDeviceType api)
        {
            // Reports only once, and never before FirstFrame; afterwards Timing is false, so Frame
            // and Took stop logging.
            if (!Timing) return;
            reported = true;
            // When Built was never called, the time of the report is logged as the build time.
            Debug.Log(Line(firstFrame, built < 0d ? Time.realtimeSinceStartupAsDouble : built, longest, longestStep, tier, api));
        }

        public static string Line(double firstFrameSeconds, double builtSeconds, double longestMilliseconds, string step, Tier tier, GraphicsDeviceType api)
        {
            return "Badlands startup: first frame "
                + firstFrameSeconds.ToString("0.00", CultureInfo.InvariantCulture)
                + " s, menus built " + builtSeconds.ToString("0.00", CultureInfo.InvariantCulture)
                + " s, longest frame " + longestMilliseconds.ToString("0", CultureInfo.InvariantCulture)
                + " ms (" + step + "), tier " + DeviceTier.Named(tier) + ", api " + api
                ;
        }
    }
}
