using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Unity.Jobs;
using static Badlands.Unity.Presentation.LiveCard.LiveCardFoil;

namespace Badlands.Unity.Menus
{
    /// <summary>Shader warmup without the freeze.</summary>
    /// <remarks>
    /// Collections are baked per platform and graphics API, so one matching collection is enough
    /// for the whole menu session.
    /// 
    /// Compilation time is separate from frame time. The background job compiles on workers while
    /// the main thread only reads completion, returns resources, and dispatches dependent GPU
    /// work. To keep mobile frames under 8ms, the driving thread records the real cost of each
    /// ask and caps the next one by that cost.
    /// 
    /// An ask that costs more than the budget, or a frame longer than 50ms while a slice is
    /// running, drops the batch to 1 for the rest of the run. A slow machine can
    /// instead waste startup time taking one small batch per frame; that is the safe direction.
    /// </remarks>
    public sealed class CollectionWarmup : IWarmupSource
    {
        /// <summary>
        /// One row of the recorded run: the frame, the states asked for, what the ask cost on the
        /// main thread, and the warmed and in-flight counts after it.
        /// </summary>
        public readonly struct WarmupFrame
        {
            public WarmupFrame(int frame, int asked, double callMilliseconds, int warmed, int inFlight)
            {
                Frame = frame;
                Asked = asked;
                CallMilliseconds = callMilliseconds;
                Warmed = warmed;
                InFlight = inFlight;
            }

            public int Frame { get; }
            public int Asked { get; }
            public double CallMilliseconds { get; }
            public int Warmed { get; }
            public int InFlight { get; }
        }

        /// <summary>The Resources folder holding the shader collections.</summary>
        public const string Folder = "Warmup";
        /// <summary>
        /// Batches stay between one and 1024 states; Growth is the most one quick ask can multiply
        /// the next one by.
        /// </summary>
        public const int FirstBatch = 1;
        public const int MostBatch = 1024;
        public const int Growth = 4;
        /// <summary>What one ask is allowed to cost on the main thread.</summary>
        public const double BudgetMilliseconds = 8.0;
        /// <summary>An ask that takes longer than this to finish halves the batch.</summary>
        public const double LongestBatchSeconds = 1.0;
        /// <summary>Above this the device is slow enough that compiling more than one state per ask is spent work.</summary>
        public const double DearFrameMilliseconds = 50.0;

        /// <summary>
        /// Injected so a test can drive time and frame count without the engine.
        /// </summary>
        private readonly Func<double> clock;
        private readonly Func<int> frame;
        /// <summary>
        /// Null unless Record was called, so a real run allocates nothing per frame.
        /// </summary>
        private List<WarmupFrame> record;

        private IWarmable warmable;
        private IWarmupJob job;
        private bool running;
        private int askedAt;
        private double askedAtSeconds;
        private double askCost;
        private double steppedAt;
        private double longestFrame;
        private bool dear;
        private int inFlight;

        /// <summary>The collection in use, kept referenced for the menu's life.</summary>
        public GraphicsStateCollection Held { get; private set; }
        public int Batch { get; private set; } = FirstBatch;
        public string Collection { get; private set; }
        public int Warmed { get; private set; }
        public int Total { get; private set; }
        public bool Finished { get; private set; }

        /// <summary>The batches that ran, for a test that needs to prove the cap held.</summary>
        public IReadOnlyList<WarmupFrame> Frames => record;

        /// <summary>Starts keeping the batches that ran.</summary>
        /// <remarks>A real run keeps none.</remarks>
        public void Record() => record = record ?? new List<WarmupFrame>();

        /// <summary>What one ask was allowed.</summary>
        /// <remarks>
        /// An ask over budget shrinks the batch in proportion; one that took longer than a second
        /// to finish halves it; one that finished within a frame grows it by up to four times,
        /// less as its cost nears the budget.
        /// </remarks>
        public static int NextBatch(int batch, double callMilliseconds, int frames, double seconds)
        {
            // Example: a batch of 40 whose ask cost 16ms gives 40 * 8 / 16 = 20; one that cost 4ms
            // within a frame gives 40 * min(4, 8 / 4) = 80.
            double next;
            // The budget check comes first, so an ask that was both over budget and slow shrinks
            // by its cost rather than being halved.
            if (callMilliseconds > BudgetMilliseconds)
                next = batch * BudgetMilliseconds / callMilliseconds;
            else if (seconds > LongestBatchSeconds)
                next = batch / 2.0;
            else if (frames <= 1)
                next = batch * Math.Min((double)Growth, BudgetMilliseconds / Math.Max(callMilliseconds, 2.0));
            else
                next = batch;
            // Floored, then kept within one and MostBatch, so a growth factor just under two never
            // rounds up past the budget.
            return Math.Max(FirstBatch, Math.Min(MostBatch, (int)Math.Floor(next)));
        }

        /// <summary>The unique states a collection will ask for at this tier.</summary>
        public static int States(GraphicsStateCollection collection)
            => collection.totalGraphicsStateCount > 0 ? collection.totalGraphicsStateCount : collection.variantCount;

        /// <summary>
        /// A real run: the collection is found in Begin, and time and frames come from the engine.
        /// </summary>
        public CollectionWarmup() : this(null, () => Time.realtimeSinceStartupAsDouble, () => Time.frameCount) { }

        public CollectionWarmup(IWarmable warmable, Func<double> seconds, Func<int> frames)
        {
            this.warmable = warmable;
            clock = seconds ?? throw new ArgumentNullException(nameof(seconds));
            frame = frames ?? throw new ArgumentNullException(nameof(frames));
        }

        /// <summary>The first collection recorded for this platform and graphics API, or null.</summary>
        public static GraphicsStateCollection Matching(IEnumerable<GraphicsStateCollection> collections, RuntimePlatform platform, GraphicsDeviceType api)
        {
            foreach (var c in collections)
            {
                if (c != null && c.runtimePlatform == platform && c.graphicsDeviceType == api)
                {
                    return c;
                }
            }
            return null;
        }

        /// <summary>Adds the per-instance foil signatures to a collection, except on the lowest tier.</summary>
        /// <param name="collection">The collection that applies on this platform.</param>
        /// <param name="tier">The device tier whose render path is in use.</param>
        /// <returns>The number of state keys added, so a caller can show the cut.</returns>
        public static int Prepare(GraphicsStateCollection collection, Tier tier)
        {
            if (collection == null) throw new ArgumentNullException(nameof(collection));
            // The lowest tier adds nothing and reports zero keys added.
            if (tier == Tier.Mobile) return 0;

            return AddSignatures(collection);
        }

        /// <summary>Finds and adopts the shader set to warm before the status screen appears.</summary>
        /// <remarks>
        /// The collections that do not match this device are unloaded; the matching one gets the
        /// foil signatures for this tier before the first ask.
        /// </remarks>
        public void Begin()
        {
            // A warmable passed in is used as it stands, so a test skips loading resources.
            if (warmable == null)
            {
                var sets = UnityEngine.Resources.LoadAll<GraphicsStateCollection>(Folder);
                Held = Matching(sets, Application.platform, UnityEngine.SystemInfo.graphicsDeviceType);
                // Only the matching set stays loaded; the others are released at once.
                foreach (var other in sets)
                    if (other != Held) UnityEngine.Resources.UnloadAsset(other);

                if (Held != null)
                {
                    // The signatures go in before the wrapper reads Total, so the count includes
                    // them.
                    Prepare(Held, DeviceTier.Current);
                    warmable = new Recorded(Held, UnityEngine.SystemInfo.graphicsDeviceType);
                }
            }

            // With no matching collection there is nothing to warm and the run is finished at
            // once.
            if (warmable == null) { Finished = true; return; }
            Collection = warmable.Name;
            Total = warmable.Total;
            Step();
        }

        /// <summary>Completes an outstanding ask if it is finished, then asks again.</summary>
        /// <remarks>
        /// A heartbeat, not a loop. Each call picks its own ask size from the batch the previous
        /// one proved affordable, so the cap applies on every path.
        /// </remarks>
        public void Step()
        {
            if (warmable == null || Finished) return;

            int asked = 0;
            double callCost = 0;
            // Time each frame from the previous call; the longest frame since the last ask is
            // what says how dear the next one is.
            double now = clock();
            // Frame time is only measured while an ask is out; between asks nothing is running for
            // it to hold up.
            if (running)
                longestFrame = Math.Max(longestFrame, (now - steppedAt) * 1000.0);
            steppedAt = now;

            // An unfinished ask is left running; only this frame is noted.
            if (running && !job.IsCompleted)
            {
                // The call still records the frame with nothing asked, so a test sees the waiting
                // frames too.
                Note(asked, callCost);
                return;
            }

            if (running)
            {
                // Completed on the main thread before counts are read, so Warmed reflects the
                // finished ask.
                job.Complete();
                running = false;
                // Clamped so a collection reporting more than its total cannot push progress past
                // one hundred percent.
                Warmed = Math.Min(Total, warmable.Warmed);
                inFlight = 0;

                // Once dear, always dear for this run: the batch is never grown back.
                dear = dear || askCost > BudgetMilliseconds || longestFrame > DearFrameMilliseconds;
                // Elapsed frames and seconds are taken from when the ask went out, so NextBatch
                // sees the whole time the job ran.
                Batch = dear ? FirstBatch : NextBatch(Batch, askCost, frame() - askedAt, clock() - askedAtSeconds);
            }

            // Either count can end the run; Warmed is then set to Total so progress reads
            // complete.
            if (Warmed >= Total || warmable.Done)
            {
                Warmed = Total;
                Finished = true;
                Note(asked, callCost);
                return;
            }

            // Never asks past the remainder, so the last ask may be smaller than the batch.
            int states = Math.Min(Batch, Total - Warmed);
            double seconds = clock();
            job = warmable.Ask(states);
            // Only the call itself is timed in milliseconds; the job's own work on workers is not
            // counted here.
            callCost = (clock() - seconds) * 1000.0;
            askCost = callCost;
            // Reset so the next completion judges only frames spent on this ask.
            longestFrame = 0;
            asked = states;
            inFlight = states;
            running = true;
            askedAt = frame();
            askedAtSeconds = seconds;
            Note(asked, callCost);
        }

        /// <summary>
        /// A no-op unless recording; in-flight reads zero once nothing is running.
        /// </summary>
        private void Note(int asked, double cost)
            => record?.Add(new WarmupFrame(frame(), asked, cost, Warmed, running ? inFlight : 0));

        /// <summary>
        /// What the recorded collection offers, separated from the engine for a test that can
        /// then prove the cap against one that cannot keep up.
        /// </summary>
        public interface IWarmable
        {
            string Name { get; }
            int Total { get; }
            int Warmed { get; }
            bool Done { get; }
            IWarmupJob Ask(int states);
        }

        /// <summary>The recorded collection behind a real run.</summary>
        private sealed class Recorded : IWarmable
        {
            private readonly GraphicsStateCollection collection;

            internal Recorded(GraphicsStateCollection collection, GraphicsDeviceType api)
            {
                this.collection = collection;
                Name = collection.name + " on " + api;
            }

            public string Name { get; }
            /// <summary>
            /// Recounted on every read, so signatures added after construction are included.
            /// </summary>
            public int Total => States(collection);
            public int Warmed => collection.completedWarmupCount;
            public bool Done => collection.isWarmedUp;

            /// <summary>
            /// The default argument leaves the job without a dependency.
            /// </summary>
            public IWarmupJob Ask(int states) => new Job(collection.WarmUpProgressively(states, default));
        }

        /// <summary>A <see cref="JobHandle"/> adapted to <see cref="IWarmupJob"/>.</summary>
        private sealed class Job : IWarmupJob
        {
            private JobHandle handle;

            internal Job(JobHandle handle)
            {
                this.handle = handle;
            }

            public bool IsCompleted => handle.IsCompleted;

            public void Complete() => handle.Complete();
        }

        public interface IWarmupJob { bool IsCompleted { get; } void Complete(); }
    }
}
