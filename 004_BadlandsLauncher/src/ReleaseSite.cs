using System.Reflection;

namespace Badlands.Launcher
{
    /// <summary>Where a release is announced from.</summary>
    internal static class ReleaseSite
    {
        public const string Origin = "https://origin.release.example";
        public const string CdnBaseUrl = "https://cdn.release.example";
        public const string ReleaseObject = "releases/windows/release.json";      // object keys under the origin – never an absolute path
        public const string PackageFolder = "releases/windows/";

        /// <summary>Where the feed is read; <see cref="Origin"/> unless the build named its own.</summary>
        /// <remarks>
        /// Both travel as assembly metadata, filled in at build time, so neither
        /// is a setting a machine can carry.
        /// </remarks>
        public static string BuiltOrigin => Metadata("ReleaseOrigin") ?? Origin;

        public static string BuiltCdnBaseUrl => Metadata("ReleaseCdn") ?? CdnBaseUrl;

        private static string Metadata(string key)
        {
            // The first attribute with this key and a non-empty value wins. An empty value counts
            // as absent, so the built-in constant applies.
            foreach (var attribute in typeof(ReleaseSite).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
                if (attribute.Key == key && !string.IsNullOrEmpty(attribute.Value))
                    return attribute.Value;
            return null;
        }
    }
}
