using System;
using System.Threading.Tasks;
using Velopack;

namespace Badlands.Launcher
{
    /// <summary>Velopack's front end, behind the seam the update decision is told about.</summary>
    internal sealed class VelopackUpdates : IVelopackUpdates
    {
        private readonly UpdateManager manager;

        public VelopackUpdates(UpdateManager manager) => this.manager = manager;

        public bool IsInstalled => manager.IsInstalled;

        public Task<UpdateInfo> CheckForUpdatesAsync() => manager.CheckForUpdatesAsync();

        public Task DownloadUpdatesAsync(UpdateInfo update, Action<int> progress)
            => manager.DownloadUpdatesAsync(update, progress);

        public void ApplyUpdatesAndRestart(VelopackAsset release)
        {
            // The silent apply waits for this process to exit, and Exit(0) ends it at once so the
            // apply can proceed. The method therefore never returns to its caller.
            manager.WaitExitThenApplyUpdates(release, silent: true, restartArgs: null);
            Environment.Exit(0);
        }
    }
}
