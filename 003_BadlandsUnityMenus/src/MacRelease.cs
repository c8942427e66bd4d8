namespace Badlands.Unity.Menus
{
    /// <summary>
    /// One release the service hands a Mac build, with the archive's SHA-256 and size to verify it by.
    /// </summary>
    public sealed class MacRelease
    {
        /// <summary>
        /// No check is made here; the values are kept as the service gives them.
        /// </summary>
        public MacRelease(string build, int versionCode, string zipObject, string sha256, long bytes)
        {
            Build = build; VersionCode = versionCode; ZipObject = zipObject; Sha256 = sha256; Bytes = bytes;
        }
        public string Build { get; }
        public int VersionCode { get; }
        public string ZipObject { get; }
        public string Sha256 { get; }
        public long Bytes { get; }
    }
}
