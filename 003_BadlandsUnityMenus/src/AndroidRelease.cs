namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One entry of the Android release feed, as the in-app update check reads it.
    /// </summary>
    public sealed class AndroidRelease
    {
        /// <summary>Initialises a release with its fields.</summary>
        /// <param name="build">The build tag.</param>
        /// <param name="versionCode">The integer Android reads as the version.</param>
        /// <param name="apkObject">The APK's own object key in the feed.</param>
        /// <param name="sha256">The APK's digest in hex, the updater's integrity check.</param>
        /// <param name="bytes">The APK's byte length, the updater's integrity check.</param>
        public AndroidRelease(string build, int versionCode, string apkObject, string sha256, long bytes)
        {
            // Stored as given, with no checks; null or malformed values pass through to the
            // updater.
            Build = build;
            VersionCode = versionCode;
            ApkObject = apkObject;
            Sha256 = sha256;
            // The length is compared along with the digest, so a truncated download can be told
            // apart before the hash is worked out.
            Bytes = bytes;
        }

        /// <summary>The build tag.</summary>
        public string Build { get; }

        /// <summary>The integer Android reads as the version.</summary>
        public int VersionCode { get; }

        /// <summary>The APK's own object key in the feed.</summary>
        public string ApkObject { get; }

        /// <summary>The APK's digest in hex, the updater's integrity check.</summary>
        public string Sha256 { get; }

        /// <summary>The APK's byte length, the updater's integrity check.</summary>
        public long Bytes { get; }
    }
}
