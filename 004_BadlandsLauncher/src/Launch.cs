using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http;
using System.Windows.Forms;
using Microsoft.Win32;            // Registry
using Velopack;

namespace Badlands.Launcher
{
    /// <summary>What a start goes on to do, for real: the splash file, the registry, the window.</summary>
    internal sealed class Launch : ILaunch
    {
        /// <summary>The splash image's size in pixels; the logo is centred in it.</summary>
        public static readonly Size SplashSize = new Size(400, 400);

        private readonly string launcher;

        /// <param name="launcher">The launcher's own executable, which the link scheme starts.</param>
        public Launch(string launcher) => this.launcher = launcher;

        public void WriteSplash(string file)
        {
            // A transparent PNG: the logo is all the splash has.
            using (var image = new Bitmap(SplashSize.Width, SplashSize.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(image))
                    SvgLogo.Embedded().Draw(g, new RectangleF(PointF.Empty, SplashSize));
                image.Save(file, ImageFormat.Png);
            }
        }

        public void Register()
        {
            using (var classes = Registry.CurrentUser.CreateSubKey(ProtocolRegistration.CurrentUserClasses))
                ProtocolRegistration.Ensure(classes, launcher);
        }

        public void ShowWindow()
        {
            Application.EnableVisualStyles();
            Application.Run(new LauncherWindow(SvgLogo.Embedded(), Updates));
        }

        /// <summary>Velopack over the launcher's own signed feed, at the origin the build named.</summary>
        private static IVelopackUpdates Updates()
            => new VelopackUpdates(new UpdateManager(new SignedFeedSource(
                new HttpClient(), ReleaseSite.BuiltOrigin, ReleaseSite.BuiltCdnBaseUrl, ReleaseEnvelope.EmbeddedKey())));
    }
}
