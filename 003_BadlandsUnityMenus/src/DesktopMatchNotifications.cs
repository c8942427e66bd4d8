using System.Threading.Tasks;

namespace Badlands.Unity.Menus
{
    // Matchmaking's window onto the device's notification surface. `IMatchToast` is the surface;
    // this decides *when* it is asked: a match is announced only while the window is not
    // focused, so a toast never lands on top of the game the player is sitting in. It is asked
    // once per offer — the same offer may be posed again until it is spoken for.
    public sealed class DesktopMatchNotifications : IMatchNotifications
    {
        private readonly IMatchToast toast;
        private readonly System.Func<Player.WindowState> window;
        /// <summary>
        /// The offer last posted; null while no toast is up.
        /// </summary>
        private int? posted;

        public DesktopMatchNotifications(IMatchToast toast, System.Func<Player.WindowState> window = null)
        {
            this.toast = toast ?? throw new System.ArgumentNullException(nameof(toast));
            this.window = window ?? (() => Player.BackgroundPacing.Window);
        }

        public async Task<string> ReadyAsync(bool ask)
        {
            // Only asks the toast surface when told to; the result is always null.
            if (ask)
                await toast.AskAsync();
            return null;
        }
        public void SearchStarted(MatchWatchStart start) { }
        public void SearchEnded() => OfferEnded();
        public void Paused(bool pausing) { }

        public void Offered(int offer, string title, string body)
        {
            // Repeats of the same offer are ignored, and nothing is posted while focused.
            if (posted == offer || window() == Player.WindowState.Focused)
                return;
            // Claimed only once the window is away: an offer seen while the player is still
            // focused is still the offer they are later sent an alert for.
            posted = offer;
            toast.Post(title, body);
        }

        // Lapsed or answered elsewhere: the posted toast is cleared. Nothing happens where
        // nothing is posted.
        public void OfferEnded()
        {
            // Removal is skipped when nothing is posted, so ending a search without a toast never
            // touches the surface.
            if (posted == null)
                return;
            posted = null;
            toast.Remove();
        }
    }
}
