using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Hands a downloaded APK to the Android package installer through a Java plug-in,
    /// which raises the install prompt the user must accept.
    ///
    /// Works only in the Android player.
    /// </summary>
    public sealed class AndroidApkInstaller : IApkInstaller
    {
        private const string PlugIn = "com.badlands.installer.ApkInstaller";

        /// <inheritdoc/>
        public void Install(string path)
        {
            // The current activity is passed in because the installer prompt is raised from it.
            using var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
            using var activity = player.GetStatic<AndroidJavaObject>("currentActivity");
            using var plugin = new AndroidJavaClass(PlugIn);
            // The string the call returns is not used; Status reads the plug-in's state
            // separately.
            plugin.CallStatic<string>("install", activity, path);
        }

        /// <summary>The plug-in's status.</summary>
        public string Status
        {
            get
            {
                using var plugin = new AndroidJavaClass(PlugIn);
                // A fresh class handle per read, disposed at once, so nothing is held across
                // frames.
                return plugin.CallStatic<string>("status");
            }
        }
    }
}
