using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Where a deck picture goes on a desktop: saved as a PNG in the player's Pictures folder (the
    /// game's own data folder where there is none), and on Windows also copied to the clipboard
    /// as a PNG.
    /// </summary>
    public sealed class WindowsImageDestination : IImageDestination
    {
        /// <summary>The folder pictures are saved in; the player's Pictures folder unless set.</summary>
        public string Folder { get; set; }

        /// <summary>Where the last picture was saved.</summary>
        public string Saved { get; private set; }

        public ImageHandoff Save(byte[] png, string suggestedName)
        {
            if (png == null || png.Length == 0) return ImageHandoff.Failed;
            try
            {
                var folder = Folder;
                if (string.IsNullOrEmpty(folder)) folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
                if (string.IsNullOrEmpty(folder)) folder = Application.persistentDataPath;
                Directory.CreateDirectory(folder);
                var name = Clean(string.IsNullOrEmpty(suggestedName) ? "deck" : suggestedName);
                var path = Path.Combine(folder, name + ".png");
                // An earlier picture of the same name is kept; the new one takes the next number.
                for (int n = 2; File.Exists(path); n++) path = Path.Combine(folder, name + " (" + n + ").png");
                File.WriteAllBytes(path, png);
                Saved = path;
                return ImageHandoff.Saved;
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("the deck picture could not be saved: " + exception.Message);
                return ImageHandoff.Failed;
            }
        }

        public ImageHandoff Copy(byte[] png)
        {
            if (Application.platform != RuntimePlatform.WindowsPlayer && Application.platform != RuntimePlatform.WindowsEditor)
                return ImageHandoff.Unavailable;
            if (png == null || png.Length == 0) return ImageHandoff.Failed;
            try { return Clipboard.Put(png) ? ImageHandoff.Copied : ImageHandoff.Failed; }
            catch (Exception exception) when (exception is DllNotFoundException || exception is EntryPointNotFoundException)
            {
                return ImageHandoff.Unavailable;
            }
        }

        private static string Clean(string name)
        {
            foreach (var bad in Path.GetInvalidFileNameChars()) name = name.Replace(bad, '_');
            return name.Trim();
        }

        /// <summary>The Windows clipboard, holding a PNG under the registered "PNG" format.</summary>
        private static class Clipboard
        {
            private const uint Moveable = 0x0002;

            internal static bool Put(byte[] png)
            {
                uint format = RegisterClipboardFormat("PNG");
                if (format == 0 || !OpenClipboard(IntPtr.Zero)) return false;
                try
                {
                    EmptyClipboard();
                    var memory = GlobalAlloc(Moveable, (UIntPtr)png.Length);
                    if (memory == IntPtr.Zero) return false;
                    var at = GlobalLock(memory);
                    Marshal.Copy(png, 0, at, png.Length);
                    GlobalUnlock(memory);
                    // Once set, the clipboard owns the memory.
                    return SetClipboardData(format, memory) != IntPtr.Zero;
                }
                finally
                {
                    CloseClipboard();
                }
            }

            [DllImport("user32.dll", SetLastError = true)] private static extern bool OpenClipboard(IntPtr owner);
            [DllImport("user32.dll")] private static extern bool CloseClipboard();
            [DllImport("user32.dll")] private static extern bool EmptyClipboard();
            [DllImport("user32.dll")] private static extern IntPtr SetClipboardData(uint format, IntPtr memory);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterClipboardFormat(string name);
            [DllImport("kernel32.dll")] private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
            [DllImport("kernel32.dll")] private static extern IntPtr GlobalLock(IntPtr memory);
            [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(IntPtr memory);
        }
    }
}
