namespace Badlands.Launcher
{
    /// <summary>How a start was asked, and what each asking is for.</summary>
    /// <remarks>
    /// Pure, so the three shapes the launcher serves - a bare start, its own
    /// <c>--splash</c> child, and a game's start link - are settled by tests rather
    /// than by the things they go on to do: opening a window, registering a
    /// protocol, raising a process.
    /// </remarks>
    internal static class Start
    {
        /// <summary>The game's link scheme - <c>badlandstcg:</c> followed by what the link carries.</summary>
        public const string LinkScheme = "badlandstcg";

        public static StartKind Classify(string[] arguments)
        {
            if (arguments.Length == 0)
                return StartKind.Plain;
            // A splash start carries exactly one value after the flag: the file to write.
            if (arguments.Length == 2 && arguments[0] == "--splash")
                return StartKind.Splash;
            // The scheme match ignores case; anything with extra arguments is Other.
            if (arguments.Length == 1 && arguments[0].StartsWith(LinkScheme + ":", System.StringComparison.OrdinalIgnoreCase))
                return StartKind.Link;
            return StartKind.Other;
        }

        /// <summary>
        /// A single start, whoever made it: the splash child only writes its splash,
        /// and a link raises the running game instead of opening the launcher's window.
        /// </summary>
        public static void Run(string[] arguments, ILaunch launch, IRunningGame game)
        {
            var kind = Classify(arguments);
            // The splash child returns before Register, so it never touches the registry.
            if (kind == StartKind.Splash) { launch.WriteSplash(arguments[1]); return; }

            // Registration runs for Plain, Link and Other alike, before any window decision.
            launch.Register();

            // If no matching game window is found, a link falls through to the launcher's window.
            if (kind == StartKind.Link && game.BringToFront())
                return;                                      /* one runner per client: the game is the window */

            launch.ShowWindow();
        }
    }

    internal enum StartKind { Plain, Splash, Link, Other }
}
