namespace Badlands.Launcher
{
    /// <summary>What a start goes on to do, behind a seam the tests can stand in for.</summary>
    internal interface ILaunch
    {
        /// <summary>
        /// Writes the splash to the given file. This is the splash child's only job.
        /// </summary>
        void WriteSplash(string file);
        /// <summary>
        /// Makes sure the link scheme is registered.
        /// </summary>
        void Register();
        void ShowWindow();
    }
}
