using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// Brings the player's window back on macOS, as a match offer's notification is clicked: the
    /// application is made active over whatever else is in front.
    /// </summary>
    public static class MacWindowAttention
    {
        const string ObjectiveC = "/usr/lib/libobjc.A.dylib";

        [DllImport(ObjectiveC, EntryPoint = "objc_getClass")]
        static extern IntPtr Class(string name);

        [DllImport(ObjectiveC, EntryPoint = "sel_registerName")]
        static extern IntPtr Selector(string name);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        static extern IntPtr Send(IntPtr receiver, IntPtr selector);

        [DllImport(ObjectiveC, EntryPoint = "objc_msgSend")]
        static extern void SendWithBool(IntPtr receiver, IntPtr selector, bool value);

        public static void Restore()
        {
            IntPtr application = Send(Class("NSApplication"), Selector("sharedApplication"));
            if (application != IntPtr.Zero) SendWithBool(application, Selector("activateIgnoringOtherApps:"), true);
        }
    }

    /// <summary>
    /// Asks for the player's attention on Windows, as a match offer's notification is clicked:
    /// the window's taskbar button flashes until the window comes to the front, since Windows does
    /// not let a background program take the foreground itself.
    /// </summary>
    public static class WindowsWindowAttention
    {
        const uint FlashAll = 0x3;
        const uint FlashUntilForeground = 0xC;

        [StructLayout(LayoutKind.Sequential)]
        struct FlashInfo
        {
            public uint Size;
            public IntPtr Window;
            public uint Flags;
            public uint Count;
            public uint Timeout;
        }

        [DllImport("user32.dll", EntryPoint = "FlashWindowEx")]
        static extern bool FlashWindowEx(ref FlashInfo info);

        public static void Ask()
        {
            IntPtr window = Process.GetCurrentProcess().MainWindowHandle;
            if (window == IntPtr.Zero) return;
            var info = new FlashInfo { Size = (uint)Marshal.SizeOf(typeof(FlashInfo)), Window = window, Flags = FlashAll | FlashUntilForeground };
            FlashWindowEx(ref info);
        }
    }
}
