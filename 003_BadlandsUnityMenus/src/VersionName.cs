using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>The version the player was built as, as people read it.</summary>
    public static class VersionName
    {
        public static string Current => Application.version;
    }

    /// <summary>
    /// The build's version code, where the platform numbers its builds: Android's package version
    /// code. Elsewhere there is none, and it is empty.
    /// </summary>
    public static class VersionCode
    {
        public static string Current
        {
            get
            {
                if (Application.platform != RuntimePlatform.Android) return string.Empty;
                try
                {
                    using var player = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                    using var activity = player.GetStatic<AndroidJavaObject>("currentActivity");
                    using var manager = activity.Call<AndroidJavaObject>("getPackageManager");
                    using var package = manager.Call<AndroidJavaObject>("getPackageInfo",
                        activity.Call<string>("getPackageName"), 0);
                    return package.Get<int>("versionCode").ToString(System.Globalization.CultureInfo.InvariantCulture);
                }
                catch (System.Exception)
                {
                    return string.Empty;
                }
            }
        }
    }
}
