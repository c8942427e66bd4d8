/*
 * Draws the logo above a status label and, once the window is shown, runs the update check,
 * reporting its progress and outcome in that label. The updates are made only in OnShown, through
 * the connect factory. If making them throws, the message is shown and the check stops. If the
 * check ends in Applying, the window hands the found release back to the same updates object to
 * apply and restart.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Badlands.Launcher
{
    /// <summary>The launcher's window: the logo, and what the update check found.</summary>
    internal sealed class LauncherWindow : Form
    {
        private readonly SvgLogo logo;
        private readonly Func<IVelopackUpdates> connect;
        /// <summary>
        /// Docked to the bottom at 48 pixels; OnPaint takes this height off the area the logo is
        /// drawn in.
        /// </summary>
        private readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 48, TextAlign = ContentAlignment.MiddleCenter };

        /// <param name="connect">Makes the updates to check; called once the window is shown.</param>
        public LauncherWindow(SvgLogo logo, Func<IVelopackUpdates> connect)
        {
            this.logo = logo;
            this.connect = connect;
            Text = "Badlands TCG";
            ClientSize = new Size(480, 400);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            DoubleBuffered = true;
            Controls.Add(status);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // With the starting 480 by 400 client size, the logo gets the 480 by 352 area above
            // the label.
            logo.Draw(e.Graphics, new RectangleF(0, 0, ClientSize.Width, ClientSize.Height - status.Height));
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // Repaints the whole window so the logo is scaled to the new size.
            Invalidate();
        }

        protected override async void OnShown(EventArgs e)
        {
            base.OnShown(e);
            status.Text = "Checking for updates…";

            IVelopackUpdates updates;
            // A launcher that cannot check still launches: the failure is said, not thrown.
            try { updates = connect(); }
            catch (Exception ex) { status.Text = "Updates cannot be checked: " + ex.Message; return; }

            // BeginInvoke queues each progress change onto the window's thread, so the callback
            // itself does not touch the label.
            var (outcome, release, failure) = await new Updater(updates).CheckAsync(
                percent => BeginInvoke((Action)(() => status.Text = "Downloading the update… " + percent + "%")));
            status.Text = Describe(outcome, failure);

            // The download is verified and staged: now that the window exists, apply it silently.
            if (outcome == CheckOutcome.Applying)
                updates.ApplyUpdatesAndRestart(release);
        }

        private static string Describe(CheckOutcome outcome, Exception failure)
        {
            switch (outcome)
            {
                case CheckOutcome.NotInstalled: return "Not an installed copy: updates are not checked.";
                case CheckOutcome.UpToDate: return "Up to date.";
                case CheckOutcome.Unreachable: return "The release site could not be reached.";
                case CheckOutcome.Applying: return "Applying the update…";
                // Any other outcome is shown with the message of the failure the check returned.
                default: return "The update check failed: " + failure.Message;
            }
        }
    }
}
