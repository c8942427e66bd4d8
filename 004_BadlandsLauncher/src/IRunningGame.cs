namespace Badlands.Launcher
{
    /// <summary>The game already running, if any: raised rather than started twice.</summary>
    internal interface IRunningGame
    {
        /// <summary>
        /// True only when a matching window was raised; then no launcher window is shown.
        /// </summary>
        bool BringToFront();
    }
}
