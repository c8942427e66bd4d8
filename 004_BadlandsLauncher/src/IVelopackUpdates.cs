using System;
using System.Threading.Tasks;
using Velopack;

namespace Badlands.Launcher
{
    /// <summary>The part of Velopack the update decision talks to.</summary>
    internal interface IVelopackUpdates
    {
        bool IsInstalled { get; }
        Task<UpdateInfo> CheckForUpdatesAsync();
        Task DownloadUpdatesAsync(UpdateInfo update, Action<int> progress);
        /// <summary>
        /// Does not return to its caller: it hands off the release and exits the process.
        /// </summary>
        void ApplyUpdatesAndRestart(VelopackAsset release);
    }
}
