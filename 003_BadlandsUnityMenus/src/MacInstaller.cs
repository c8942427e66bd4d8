/*
 * Replaces the Mac game bundle with an update by driving ditto, open and osascript as child
 * processes. Prepare must come first: it clears the work folder, unpacks the archive there and
 * accepts it only if it holds exactly one application whose CFBundleIdentifier and numeric
 * CFBundleVersion match this game and the release. Install then copies that unpacked bundle over
 * either the Applications copy or the running bundle. InstallAsAdministrator does the same
 * replacement of the running bundle through a system password prompt, and CanReplace tests whether
 * that is needed. Move and Open deal with the copy in Applications.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// A Mac update put in place with the system's own tools: the archive is unpacked with
    /// <c>ditto</c>, checked to be this game at the release's version, copied over the bundle it
    /// replaces (through an administrator prompt where the player may not write there), and
    /// opened with <c>open</c>.
    /// </summary>
    public sealed class MacInstaller : IMacInstaller
    {
        public const string Applications = "/Applications";

        private readonly string bundleId;
        private readonly string bundle;
        private readonly string work;

        public MacInstaller(string bundleId, string bundle, string work)
        {
            this.bundleId = bundleId ?? throw new ArgumentNullException(nameof(bundleId));
            this.bundle = bundle ?? throw new ArgumentNullException(nameof(bundle));
            this.work = work ?? throw new ArgumentNullException(nameof(work));
            // For a bundle path such as /Games/Foo.app/, the trailing slash is trimmed, so the
            // file name is Foo.app and Destination becomes /Applications/Foo.app.
            Destination = Path.Combine(Applications, Path.GetFileName(bundle.TrimEnd('/')));
        }

        /// <summary>The installer for the running game: its bundle holds the player's data folder.</summary>
        public static MacInstaller ForThePlayer(string bundleId) =>
            new MacInstaller(bundleId, Path.GetDirectoryName(Application.dataPath.TrimEnd('/')),
                Path.Combine(Application.temporaryCachePath, "Update", "Mac"));

        /// <summary>Where the game goes in the Applications folder.</summary>
        public string Destination { get; }

        public void Clean()
        {
            // Clean also removes a prepared update, since the unpacked bundle lives inside the
            // work folder.
            if (Directory.Exists(work)) Directory.Delete(work, true);
        }

        /// <summary>
        /// Only a bundle whose parent folder is exactly /Applications counts; a bundle in a
        /// subfolder of it does not.
        /// </summary>
        public bool InApplications =>
            string.Equals(Path.GetDirectoryName(bundle.TrimEnd('/')), Applications, StringComparison.Ordinal);

        /// <summary>
        /// Reads 0 when the bundle has no numeric CFBundleVersion.
        /// </summary>
        public int VersionCode => Version(bundle) ?? 0;

        /// <summary>
        /// Null covers both a missing Destination and one whose version is not a number.
        /// </summary>
        public int? DestinationVersionCode => Directory.Exists(Destination) ? Version(Destination) : null;

        public bool CanReplace
        {
            get
            {
                // A randomly named empty file is written and deleted in the bundle's parent
                // folder, with / used when there is no parent, to test whether the bundle could be
                // replaced there without an administrator.
                var probe = Path.Combine(Path.GetDirectoryName(bundle.TrimEnd('/')) ?? "/", ".badlands-write-" + Guid.NewGuid().ToString("N"));
                try
                {
                    File.WriteAllBytes(probe, new byte[0]);
                    File.Delete(probe);
                    return true;
                }
                catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
                {
                    // Only IO and access errors mean the folder is not writable; any other
                    // exception propagates.
                    return false;
                }
            }
        }

        public MacPrepared Prepare(string zip, MacRelease release, MacPlacement placement)
        {
            if (release == null) return MacPrepared.Refused("no release");
            // Clearing first means leftovers of an earlier unpack cannot add a second .app and
            // make the count below fail.
            Clean();
            Directory.CreateDirectory(work);
            if (!Run("/usr/bin/ditto", "-x", "-k", zip, work)) return MacPrepared.Refused("the archive did not unpack");
            var apps = Directory.GetDirectories(work, "*.app");
            // Zero or several applications are both refused, and the count goes into the reason.
            if (apps.Length != 1) return MacPrepared.Refused("the archive holds " + apps.Length + " applications");
            var found = Info(apps[0], "CFBundleIdentifier");
            if (!string.Equals(found, bundleId, StringComparison.Ordinal))
                return MacPrepared.Refused("the archive holds " + (found ?? "an unnamed bundle") + ", not " + bundleId);
            var version = Version(apps[0]);
            // A version that is not a number reads as null, which never equals the release's code,
            // so such an archive is refused.
            if (version != release.VersionCode)
                return MacPrepared.Refused("the archive is version " + version + ", not " + release.VersionCode);
            // The ready bundle is the path inside the work folder, so Clean between Prepare and
            // Install would delete it.
            return MacPrepared.Ready(apps[0]);
        }

        public bool Install(MacPrepared update, MacPlacement placement, bool relaunch)
        {
            if (update == null || !update.IsReady) return false;
            var target = placement == MacPlacement.Destination ? Destination : bundle;
            // The target is removed first so that no file of the old bundle is left beside the new
            // one after ditto copies.
            if (Directory.Exists(target)) Directory.Delete(target, true);
            if (!Run("/usr/bin/ditto", update.Bundle, target)) return false;
            // Without relaunch, a successful copy is enough; otherwise the result is that of open,
            // whose -n flag starts a new instance even while one is running.
            return !relaunch || Run("/usr/bin/open", "-n", target);
        }

        public MacAdministratorInstall InstallAsAdministrator(MacPrepared update, string prompt, bool relaunch)
        {
            if (update == null || !update.IsReady) return MacAdministratorInstall.Failed;
            // The paths are single-quoted for the shell, and && runs the copy only after the
            // removal succeeds; this always replaces the running bundle, never Destination.
            var command = "rm -rf " + Quoted(bundle) + " && /usr/bin/ditto " + Quoted(update.Bundle) + " " + Quoted(bundle);
            // The shell command sits inside an AppleScript string, so its backslashes and double
            // quotes, and those of the prompt, are escaped before running with administrator
            // privileges.
            var script = "do shell script \"" + Escaped(command) + "\" with prompt \"" + Escaped(prompt ?? string.Empty)
                + "\" with administrator privileges";
            if (!Run("/usr/bin/osascript", "-e", script)) return MacAdministratorInstall.Failed;
            // The relaunch's result is ignored; Installed is returned once the copy succeeded.
            if (relaunch) Run("/usr/bin/open", "-n", bundle);
            return MacAdministratorInstall.Installed;
        }

        public bool Move()
        {
            // The running bundle is copied, not moved, into Applications and opened there, and the
            // original is left where it was.
            if (Directory.Exists(Destination)) Directory.Delete(Destination, true);
            return Run("/usr/bin/ditto", bundle, Destination) && Run("/usr/bin/open", "-n", Destination);
        }

        public bool Open() => Directory.Exists(Destination) && Run("/usr/bin/open", "-n", Destination);

        /// <summary>A bundle's version code, its CFBundleVersion; null where it has none that is a number.</summary>
        private static int? Version(string app) =>
            int.TryParse(Info(app, "CFBundleVersion"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var code)
                ? code : (int?)null;

        /// <summary>One string of a bundle's Info.plist, read from its XML; null where it is missing.</summary>
        private static string Info(string app, string key)
        {
            // The plist is read as XML text, so a key missing from it gives null: for example,
            // <key>CFBundleVersion</key> followed by <string> 42 </string> yields 42.
            var plist = Path.Combine(app, "Contents", "Info.plist");
            if (!File.Exists(plist)) return null;
            var match = Regex.Match(File.ReadAllText(plist),
                "<key>" + Regex.Escape(key) + "</key>\\s*<string>([^<]*)</string>");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static bool Run(string tool, params string[] arguments)
        {
            var line = new System.Text.StringBuilder();
            foreach (var argument in arguments)
                line.Append(line.Length == 0 ? "" : " ").Append('"').Append(Escaped(argument)).Append('"');
            var start = new ProcessStartInfo(tool, line.ToString()) { UseShellExecute = false, CreateNoWindow = true };
            using var process = Process.Start(start);
            if (process == null) return false;
            // Waits with no timeout, and only an exit code of 0 counts as success.
            process.WaitForExit();
            return process.ExitCode == 0;
        }

        /// <summary>
        /// Each single quote becomes '\'' (close, escaped quote, reopen), so it's becomes
        /// 'it'\''s'.
        /// </summary>
        private static string Quoted(string path) => "'" + path.Replace("'", "'\\''") + "'";

        /// <summary>
        /// Backslashes are doubled first so the backslashes added before quotes are not doubled
        /// again.
        /// </summary>
        private static string Escaped(string text) => text.Replace("\\", "\\\\").Replace("\"", "\\\"");
    }
}
