using System;
using Velopack;

namespace Badlands.Launcher
{
    /// <summary>The launcher's start: Velopack's own hooks first, then the start it was asked for.</summary>
    internal static class Program
    {
        [STAThread]
        private static void Main(string[] arguments)
        {
            // An install, update or uninstall hook is handled here and exits; any other start returns.
            VelopackApp.Build().Run();

            var launcher = typeof(Program).Assembly.Location;
            Start.Run(arguments, new Launch(launcher), new RunningGame(AppDomain.CurrentDomain.BaseDirectory));
        }
    }
}
