using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Badlands.Launcher
{
    /// <summary>The game process already there - the very one, not a namesake.</summary>
    /// <remarks>
    /// "Already running" is an image, not a name: a second <c>BadlandsTCG.exe</c> in
    /// another folder while this install's game is starting is not this game, and
    /// raising it would send a relaunch the wrong way. Only a process whose image is
    /// this install's executable counts, and only then is the window raised.
    /// </remarks>
    internal sealed class RunningGame : IRunningGame
    {
        private readonly string game;

        /// <param name="folder">The install's folder - the game is the exe beside the launcher.</param>
        public RunningGame(string folder)
            => this.game = Path.GetFullPath(Path.Combine(folder, "BadlandsTCG.exe"));

        public bool BringToFront()
        {
            // The name search alone may return processes from other folders; those are filtered
            // out by image path below.
            var processes = Process.GetProcessesByName(
                Path.GetFileNameWithoutExtension("BadlandsTCG.exe"));

            foreach (var candidate in processes)
            using (candidate)
            {
                try
                {
                    // When the image cannot be read, ImageOf returns null, which never equals the
                    // path, so that process is skipped.
                    if (!string.Equals(ImageOf(candidate.Id), game, StringComparison.OrdinalIgnoreCase))
                        continue;                                   // a namesake elsewhere

                    var window = candidate.MainWindowHandle;
                    if (window == IntPtr.Zero)
                        continue;                                   // nothing of it to raise (yet)

                    // A minimized window is restored first, because raising it without that would
                    // leave it iconic.
                    if (IsIconic(window)) ShowWindow(window, SW_RESTORE);
                    SetForegroundWindow(window);
                    return true;
                }
                catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception)
                {
                    /* it ended between the snapshot and the look - not this game */
                }
            }
            return false;
        }

        private const int SW_RESTORE = 9;
        private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;

        /// <summary>The full image path of a process, or null when it has none to read.</summary>
        private static string ImageOf(int id)
        {
            var handle = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, id);
            if (handle == IntPtr.Zero) return null;               // gone, or not ours to ask
            try
            {
            // The buffer holds 1024 characters. The call also fails, returning null, when a longer
            // path does not fit.
            var path = new StringBuilder(1024);
            var length = path.Capacity;
                // On entry, length is the buffer's capacity. On success it becomes the number of
                // characters written.
                return QueryFullProcessImageName(handle, 0, path, ref length) ? path.ToString(0, length) : null;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        [DllImport("kernel32.dll", SetLastError = true)] private static extern IntPtr OpenProcess(uint access, bool inherit, int id);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)] private static extern bool QueryFullProcessImageName(IntPtr process, int flags, StringBuilder path, ref int length);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);

        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr window);
        [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr window, int command);
        [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr window);
    }
}
