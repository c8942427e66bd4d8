using System;
using System.Threading.Tasks;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Notifications while the app is closed.
    /// There is no Web Push on Android in Unity; a foreground service would mean the persistent status bar icon it exists to hide.
    /// So the phone hears its own match between polls; the server still writes the row.
    /// </summary>
    public sealed class AndroidMatchNotifications : IMatchNotifications
    {
        public AndroidMatchNotifications(IMatchWatch watch)
        {
            this.watch = watch ?? throw new ArgumentNullException(nameof(watch));
        }

        private readonly IMatchWatch watch;
        private bool running;

        /// <summary>
        /// Only asks when asking.
        /// </summary>
        public async Task<string> ReadyAsync(bool ask)
        {
            // Permission is requested only when the caller passes ask; otherwise the watcher is
            // left as it is. The result is always null.
            if (ask) await watch.AskAsync();
            return null;
        }

        /// <summary>
        /// Starting marks the search as running even if one already is, so a second start reaches
        /// the watcher again.
        /// </summary>
        public void SearchStarted(MatchWatchStart start) { running = true; watch.Start(start); }

        public void SearchEnded()
        {
            // Ending without a running search is ignored, so repeated or stray ends never stop the
            // watcher twice.
            if (!running) return;
            running = false;
            watch.Stop();
        }

        /// <summary>
        /// Pause and offer-end events are dropped unless a search is running.
        /// </summary>
        public void Paused(bool pausing) { if (running) watch.Background(pausing); }

        public void Offered(int offer, string title, string body) { }

        public void OfferEnded() { if (running) watch.OfferEnded(); }
    }
}
