using System;
using System.Threading.Tasks;
using Velopack;

namespace Badlands.Launcher
{
    /// <summary>The update flow's decision, behind a seam Velopack cannot be met at.</summary>
    internal sealed class Updater
    {
        /// <summary>
        /// Passed to a restarted launcher to tell it that its update failed.
        /// </summary>
        public const string UpdateFailedFlag = "--update-failed";
        private readonly IVelopackUpdates updates;

        public Updater(IVelopackUpdates updates) => this.updates = updates;

        /// <summary>
        /// Check, then download; the caller applies the update silently once the
        /// window exists. Failures are reported, not fatal - launching is the whole
        /// point of this program.
        /// </summary>
        public async Task<(CheckOutcome outcome, VelopackAsset release, Exception failure)> CheckAsync(Action<int> progress)
        {
            if (!updates.IsInstalled)
                return (CheckOutcome.NotInstalled, null, null);

            try
            {
                var update = await updates.CheckForUpdatesAsync();
                if (update == null)
                    return (CheckOutcome.UpToDate, null, null);

                // Returns only after the download completes. Any exception here is mapped to an
                // outcome below.
                await updates.DownloadUpdatesAsync(update, progress);   /* verified + staged locally */
                return (CheckOutcome.Applying, update.TargetFullRelease, null);
            }
            catch (Exception ex)
            {
                // No exception escapes this method. A failure is classed as Unreachable only if
                // the cause chain holds a BucketUnreachableException.
                return (Unreachable(ex) ? CheckOutcome.Unreachable : CheckOutcome.Failed, null, ex);
            }
        }

        /// <summary>
        /// The argument a restarted launcher is to be given: <see cref="UpdateFailedFlag"/>
        /// tells it that its update failed, and anything else gets nothing.
        /// </summary>
        public static string ArgumentsFor(CheckOutcome outcome)
            => outcome == CheckOutcome.Failed ? UpdateFailedFlag : string.Empty;

        /// <summary>
        /// Whether anything in the failure is the network refusing - so the launcher
        /// can say that, with its own reasoning, instead of dumping a stack trace.
        /// Velopack wraps what it refuses, so the only route to the fact is the chain itself.
        /// </summary>
        private static bool Unreachable(Exception failure)
        {
            // Both the InnerException chain and each branch of every AggregateException found
            // along it are searched.
            for (var cause = failure; cause != null; cause = cause.InnerException)
            {
                if (cause is BucketUnreachableException) return true;
                if (cause is AggregateException several)
                    foreach (var inner in several.InnerExceptions)
                        if (Unreachable(inner)) return true;
            }
            return false;
        }
    }

    internal enum CheckOutcome { NotInstalled, UpToDate, Unreachable, Failed, Applying }
}
