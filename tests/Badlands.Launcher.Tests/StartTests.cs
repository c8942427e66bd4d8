/*
 * Tests Start.Run, which chooses its steps from the command-line arguments and calls them on an
 * ILaunch and an IRunningGame. Recorded implements both interfaces and logs each call as a word.
 * BringToFront returns Raised to act as if a game were already running.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Badlands.Launcher;
using Xunit;

namespace Badlands.Launcher.Tests
{
    public class StartTests
    {
        private sealed class Recorded : ILaunch, IRunningGame
        {
            public readonly List<string> Calls = new List<string>();
            public bool Raised;
            public void WriteSplash(string file) => Calls.Add("splash " + file);
            public void Register() => Calls.Add("register");
            public void ShowWindow() => Calls.Add("window");
            public bool BringToFront() { Calls.Add("front"); return Raised; }
        }

        /// <summary>
        /// The cases are: "--splash" with a file writes only the splash; no arguments registers and
        /// shows the window; a link raises the running game; the scheme matches in any case; a link
        /// with no game running falls back to the window; and "--splash" without a file is an
        /// ordinary start.
        /// </summary>
        [Theory]
        [InlineData(new[] { "--splash", "s.png" }, false, "splash s.png")]
        [InlineData(new string[0], false, "register window")]
        [InlineData(new[] { "BadlandsTCG://signed-in" }, true, "register front")]
        [InlineData(new[] { "badlandstcg://signed-in" }, false, "register front window")]
        [InlineData(new[] { "--splash" }, false, "register window")]
        public void EachKindOfStartDoesItsOwnSteps(string[] arguments, bool gameRunning, string steps)
        {
            var launch = new Recorded { Raised = gameRunning };
            Start.Run(arguments, launch, launch);
            Assert.Equal(steps, string.Join(" ", launch.Calls));
        }

        [Fact]
        public void TheSplashStartWritesTheLogoImage()
        {
            var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".png");
            try
            {
                // The running game is null here because the splash start never calls it, as the
                // first case above shows.
                Start.Run(new[] { "--splash", file }, new Launch("unused"), null);
                using (var image = Image.FromFile(file))
                    Assert.Equal(Launch.SplashSize, image.Size);
            }
            finally { File.Delete(file); }
        }
    }
}
