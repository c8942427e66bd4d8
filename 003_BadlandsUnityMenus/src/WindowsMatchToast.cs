using System;
using System.Threading.Tasks;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A found match announced on Windows: the game window asks for the player's attention in the
    /// taskbar until it is brought back. Windows asks no leave for that, and the request ends by
    /// itself once the window is in front again.
    /// </summary>
    public sealed class WindowsMatchToast : IMatchToast
    {
        private readonly Action ask;

        /// <param name="ask">Asks the taskbar to draw the player's eye to the game window.</param>
        public WindowsMatchToast(Action ask)
        {
            this.ask = ask ?? throw new ArgumentNullException(nameof(ask));
        }

        /// <summary>Whether an announcement is up.</summary>
        public bool Posted { get; private set; }

        public Task AskAsync() => Task.CompletedTask;

        public void Post(string title, string body)
        {
            Posted = true;
            ask();
        }

        public void Remove() => Posted = false;
    }
}
