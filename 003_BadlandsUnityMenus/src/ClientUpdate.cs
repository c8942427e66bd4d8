using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The client's own offer of updates. On Windows the launcher beside the game applies an update, so
    /// the client asks for a restart and reports an update that failed. On Android the client checks and
    /// fetches in its own folder and hands the verified package to the installer. On macOS the client
    /// reads a signed release, fetches and prepares the package, and places it on restart or at quit.
    /// </summary>
    public sealed class ClientUpdate
    {
        public const string Origin = "https://origin.example";
        public const string CdnBaseUrl = "https://cdn.example";
        public const string AndroidReleaseObject = "releases/android/release.json";
        public const int Format = 1;

        /// <summary>The launcher beside the game, started to bring it up to date on Windows.</summary>
        public const string LauncherExecutable = "BadlandsLauncher.exe";

        /// <summary>The argument the game is started with when its update failed.</summary>
        public const string UpdateFailedFlag = "--update-failed";
        public const string AvailableTitle = "UPDATE AVAILABLE";
        public const string AvailableSentence = "A new version of Badlands TCG is ready. Download and install it now?";
        public const string UpdateWord = "UPDATE";
        public const string UpdatingTitle = "UPDATING";
        public const string DownloadingSentence = "Downloading the update: {0}%";
        public const string InstallingSentence = "Opening Android's installer. If Android asks, allow Badlands TCG to install apps.";
        public const string NotDownloadedSentence = "The update didn't download correctly. Try again later.";
        public const string NotInstalledSentence = "Android didn't install the update. Try again later.";
        public const string FailedTitle = "UPDATE FAILED";
        public const string FailedSentence = "Badlands TCG couldn't update itself. You can play on, and it will try again the next time it starts.";
        public const string OutOfDateTitle = "OUT OF DATE";
        public const string RestartSentence = "Restart Badlands TCG to bring it up to date.";
        public const string RestartWord = "RESTART";

        // --- Android ---

        /// <summary>Under the temporary cache, so the working files go when the OS asks for the space.</summary>
        public const string UpdateFolder = "Update";

        /// <summary>What the fetched package is downloaded as, in the Update folder.</summary>
        public const string ApkFile = "BadlandsTCG.apk";

        // --- macOS ---

        /// <summary>The release object the app reads from the object origin.</summary>
        public const string MacReleaseObject = "releases/macos/release.json";

        /// <summary>Where the release's zips are kept, each named by its hash.</summary>
        public const string MacZipFolder = "releases/macos/";

        /// <summary>What a player who can't update in place downloads to replace the app by hand.</summary>
        public const string MacDownloadObject = "downloads/BadlandsTCG-macOS.zip";

        /// <summary>The zip inside the working folder.</summary>
        public const string MacZipFile = "BadlandsTCG-macOS.zip";

        /// <summary>The mark of a player who was asked and said no, so she is not asked again every start.</summary>
        public const string DeclinedFile = "applications-offer-declined";
        public const string ReadyTitle = "UPDATE READY";
        public const string ReadySentence = "The update is ready. Restart Badlands TCG to finish installing it, or it will be installed when you quit.";
        public const string LaterWord = "LATER";
        public const string CheckingSentence = "Unpacking and checking the update.";
        public const string RefusedSentence = "The update didn't pass its checks, so nothing was changed. You can play on, and it will be offered again the next time Badlands TCG starts.";
        public const string PlacingSentence = "Installing the update.";
        public const string NotPlacedSentence = "The update couldn't be installed, so nothing was changed. You can play on, and it will be offered again the next time Badlands TCG starts.";
        public const string MoveTitle = "MOVE TO APPLICATIONS";
        public const string MoveSentence = "Badlands TCG isn't in your Applications folder. Move it there so it can keep itself up to date?";
        public const string MoveWord = "MOVE";
        public const string MovingSentence = "Moving Badlands TCG to your Applications folder.";
        public const string NotMovedSentence = "Badlands TCG couldn't be moved to your Applications folder. You can play on from here.";
        public const string AlreadyTitle = "ALREADY IN APPLICATIONS";
        public const string AlreadySentence = "Your Applications folder already holds this version of Badlands TCG or a newer one. Open that one instead?";
        public const string OpenWord = "OPEN";
        public const string NotOpenedSentence = "The copy in your Applications folder couldn't be opened. You can play on from here.";
        public const string CantUpdateTitle = "CAN'T UPDATE HERE";
        public const string CantUpdateSentence = "This account can't change the folder Badlands TCG is in. Download the new version to replace it by hand.";
        public const string DownloadWord = "DOWNLOAD";
        public const string AdministratorPrompt = "Badlands TCG wants to install its update.";
        public const string CloseWord = "CLOSE";

        // --- Every platform ---

        /// <summary>How often the installer's status is read.</summary>
        private const int PollMilliseconds = 500;

        /// <summary>An hour of polling before the watch gives up.</summary>
        private const int PollLimit = 7200;

        /// <summary>How often the download is shown, so a large file moves without flooding the menu.</summary>
        public const int ProgressMilliseconds = 100;

        private const long Megabyte = 1000000L;
        private const string NotNowWord = "NOT NOW";

        private readonly RuntimePlatform platform;
        private readonly string version;
        private readonly IReadOnlyList<string> arguments;
        private readonly HttpClient web;
        private readonly string folder;
        private readonly IApkInstaller installer;
        private readonly string launcher;
        private readonly Action<string> startProcess;
        private readonly Action quit;
        private readonly string origin;
        private readonly string cdn;
        private readonly IMacInstaller mac;
        private readonly Action<string> openUrl;
        private readonly string declined;
        private readonly ReleaseKey releaseKey;
        private UpdatePlate plate;
        private long downloaded;
        private Prepared ready;

        public Task Checked { get; private set; } = Task.CompletedTask;
        public Task Installing { get; private set; } = Task.CompletedTask;

        public ClientUpdate(RuntimePlatform platform, string version, IReadOnlyList<string> arguments, HttpMessageHandler transport,
            string folder, IApkInstaller installer, string launcher, Action<string> startProcess, Action quit,
            string origin = Origin, string cdn = CdnBaseUrl, IMacInstaller mac = null, Action<string> openUrl = null, string declinedFile = null,
            ReleaseKey releaseKey = null)
        {
            this.platform = platform;
            this.version = version ?? string.Empty;
            this.arguments = arguments ?? Array.Empty<string>();
            if (transport == null) throw new ArgumentNullException(nameof(transport),
                "the update has no transport of its own: hand it one, as ForThePlayer does");
            // The false leaves the handler undisposed with this client, so whoever handed over the
            // transport keeps it.
            web = new HttpClient(transport, false);
            this.folder = folder;
            this.installer = installer;
            this.launcher = launcher;
            this.startProcess = startProcess ?? throw new ArgumentNullException(nameof(startProcess));
            this.quit = quit ?? throw new ArgumentNullException(nameof(quit));
            this.origin = (origin ?? Origin).TrimEnd('/');
            this.cdn = (cdn ?? CdnBaseUrl).TrimEnd('/');
            this.mac = mac;
            this.openUrl = openUrl ?? Application.OpenURL;
            declined = declinedFile;
            this.releaseKey = releaseKey ?? ReleaseKey.Embedded;
        }

        /// <summary>The Android release this client last read.</summary>
        public AndroidRelease Release { get; private set; }

        /// <summary>The macOS release this client last read.</summary>
        public MacRelease MacRelease { get; private set; }

        public UpdatePlate Plate => plate;

        public static ClientUpdate ForThePlayer()
        {
            IMacInstaller mac = Application.platform == RuntimePlatform.OSXPlayer
                ? MacInstaller.ForThePlayer("com.badlands.duel")
                : null;
            string origin = Origin;
            string cdn = CdnBaseUrl;
            // The launcher is looked for in the folder that holds the data folder. The started
            // process is disposed at once, so the game never waits on it.
            var update = new ClientUpdate(Application.platform, Application.version, Environment.GetCommandLineArgs(), new HttpClientHandler(),
                Path.Combine(Application.temporaryCachePath, UpdateFolder), new AndroidApkInstaller(),
                Path.Combine(Path.GetDirectoryName(Application.dataPath) ?? string.Empty, LauncherExecutable),
                path => Process.Start(path)?.Dispose(), Application.Quit, origin, cdn, mac: mac, null,
                Path.Combine(Application.persistentDataPath, DeclinedFile));
            // Hooked to quitting so a prepared macOS package is still installed when the game
            // closes by a route other than the offered restart.
            Application.quitting += update.AtQuit;
            return update;
        }

        /// <summary>
        /// Starts the check. Android reads its release and offers it; Windows reports an update that failed
        /// on the way in; macOS reads its release and offers the next step.
        /// </summary>
        public void Start(UpdatePlate over, Task startup)
        {
            plate = over ?? throw new ArgumentNullException(nameof(over));
            // Android reads its release on every start, whatever the arguments; the return keeps
            // the Windows and macOS branches from running.
            if (platform == RuntimePlatform.Android)
            {
                Checked = CheckAsync(startup);
                return;
            }
            // On Windows nothing is fetched: the flag alone decides. Any other platform leaves
            // Checked already completed.
            if (platform == RuntimePlatform.WindowsPlayer && Has(UpdateFailedFlag))
                Checked = SayFailedAsync(startup);
            else if (platform == RuntimePlatform.OSXPlayer && mac != null)
                Checked = CheckMacAsync(startup, true);
        }

        /// <summary>
        /// The client was found out of date while the menu is open. Android offers at once or starts
        /// reading; Windows offers the restart; macOS offers its next step or reads the release first.
        /// </summary>
        public void OutOfDate()
        {
            // Before Start there is no plate to draw on, so being found out of date does nothing.
            if (plate == null) return;
            if (platform == RuntimePlatform.Android)
            {
                if (Release != null) Offer();
                else Checked = CheckAsync(Task.CompletedTask);
            }
            else if (platform == RuntimePlatform.WindowsPlayer)
                plate.Offering(MenuWords.Say(OutOfDateTitle), MenuWords.Say(RestartSentence), RestartWord,
                    NotNowWord, Restart, () => { });
            else if (platform == RuntimePlatform.OSXPlayer && mac != null)
            {
                // A prepared package, or a newer release already read, is offered without a fresh
                // read. Otherwise the release is read with atStart false, so neither the clean nor
                // the Applications offer runs.
                if (ready != null || Newer(MacRelease)) OfferMac();
                else Checked = CheckMacAsync(Task.CompletedTask, false);
            }
        }

        private bool Has(string flag)
        {
            // Each argument must equal the flag exactly; "--update-failed=1" or another casing
            // does not count.
            foreach (string argument in arguments) if (argument == flag) return true;
            return false;
        }

        private async Task SayFailedAsync(Task startup)
        {
            await Settled(startup);
            plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(FailedSentence));
        }

        private async Task CheckAsync(Task startup)
        {
            // The read starts before startup is awaited, so the fetch overlaps startup while the
            // offer waits for it.
            AndroidRelease read = await ReadAsync();
            await Settled(startup);
            // A failed fetch or an unusable release keeps whatever Release was read before.
            if (read == null) return;
            Release = read;
            // Any build that differs from this one is offered, not only a later one.
            if (read.Build != version) Offer();
        }

        private static async Task Settled(Task startup)
        {
            // A faulted or cancelled startup is swallowed, and a null one counts as done: only its
            // end is awaited.
            try { await (startup ?? Task.CompletedTask); }
            catch (Exception) { /* settled is all this needs of it */ }
        }

        private void Offer()
        {
            // While an install runs, no second offer is made; the plate showing the running one is
            // expanded.
            if (!Installing.IsCompleted)
            {
                plate.Expand();
                return;
            }
            plate.Offering(MenuWords.Say(AvailableTitle), MenuWords.Say(AvailableSentence), UpdateWord, NotNowWord,
                () => Installing = InstallAsync(Release), () => { });
        }

        private void Restart()
        {
            // The launcher is started before quitting, so it is already running when the game
            // goes.
            startProcess(launcher);
            quit();
        }

        /// <summary>
        /// Installs a package the player agreed to but never restarted over, so closing the game by any
        /// other route still brings it up to date.
        /// </summary>
        public void AtQuit()
        {
            // Taken and cleared first, so a second AtQuit, or a PlaceAsync that already took it,
            // never installs the same package twice.
            Prepared left = ready;
            ready = null;
            if (left == null) return;
            try
            {
                switch (left.Route)
                {
                    case MacRoute.Destination:
                        // Nothing to install when Applications already holds this release or a newer one.
                        if (!AtDestination(left.Release)) mac.Install(left.Update, MacPlacement.Destination, false);
                        break;
                    case MacRoute.Administrator:
                        mac.InstallAsAdministrator(left.Update, MenuWords.Say(AdministratorPrompt), false);
                        break;
                    default:
                        mac.Install(left.Update, MacPlacement.InPlace, false);
                        break;
                }
            }
            catch (Exception) { /* she chose the way out; an exit must not wait on a failed exchange */ }
        }

        // ----- macOS -----

        private async Task CheckMacAsync(Task startup, bool atStart)
        {
            // The clean runs only on the first check of a session, off the main thread.
            if (atStart)
                try
                {
                    await Task.Run(() => mac.Clean());
                }
                catch (Exception)
                {
                    /* a delivery left behind costs a little disk and is tried again next start */
                }
            MacRelease read = await ReadMacAsync();
            await Settled(startup);
            if (read != null) MacRelease = read;
            // At start the Applications offer comes first; when it is made, the update offer waits
            // until she declines it, since DeclineApplications goes on to OfferMac.
            if (atStart && OfferApplications()) return;
            OfferMac();
        }

        /// <summary>
        /// The player started a bundle outside /Applications. Offers to move it there — or, when
        /// Applications already holds the version she started as or a newer one, to open that copy
        /// instead. True when the offer was made; once she has declined, it is not made again.
        /// </summary>
        private bool OfferApplications()
        {
            bool inApplications;
            int held;
            int? destination;
            try
            {
                inApplications = mac.InApplications;
                held = mac.VersionCode;
                destination = mac.DestinationVersionCode;
            }
            catch (Exception)
            {
                // If the bundle can't say where it is or which counts it and Applications hold, no
                // Applications offer is made and the update offer goes ahead.
                return false;
            }
            if (inApplications || WasDeclined()) return false;
            // A move is offered when Applications holds no copy or an older count; an equal or
            // higher count is opened instead. With held 12, a destination of 11 offers the move
            // and 12 offers to open.
            if (destination == null || destination.Value < held)
                plate.Offering(MenuWords.Say(MoveTitle), MenuWords.Say(MoveSentence), MoveWord, NotNowWord,
                    () => Installing = MoveAsync(), DeclineApplications);
            else
                plate.Offering(MenuWords.Say(AlreadyTitle), MenuWords.Say(AlreadySentence), OpenWord, NotNowWord,
                    OpenDestination, DeclineApplications);
            return true;
        }

        private void DeclineApplications()
        {
            if (declined != null)
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(declined) ?? ".");
                    // Only the file's existence is read back, never its text.
                    File.WriteAllText(declined, "declined\n");
                }
                catch (Exception)
                {
                    /* unrecorded, she is asked again next start and the answer is hers again */
                }
            // Declining the move still leads on to the update offer.
            OfferMac();
        }

        /// <summary>
        /// With no path given, the player counts as never having declined and is asked every start.
        /// </summary>
        private bool WasDeclined() => declined != null && File.Exists(declined);

        private void OfferMac()
        {
            // A prepared package is offered ahead of any newer release read since.
            if (ready != null)
            {
                OfferReady();
                return;
            }
            MacRelease release = MacRelease;
            if (!Newer(release)) return;
            if (!Installing.IsCompleted)
            {
                plate.Expand();
                return;
            }
            MacRoute? route = Route();
            // No route means the bundle could not be read, so nothing is offered; the destination
            // route has nothing to place once Applications holds this count or a newer one.
            if (route == null || (route == MacRoute.Destination && AtDestination(release))) return;
            plate.Offering(MenuWords.Say(AvailableTitle), MenuWords.Say(AvailableSentence), UpdateWord, NotNowWord,
                () => Installing = InstallMacAsync(release, route.Value), () => { });
        }

        private void OfferReady() =>
            plate.Offering(MenuWords.Say(ReadyTitle), MenuWords.Say(ReadySentence), RestartWord, LaterWord,
                () => Installing = PlaceAsync(), () => { });

        private bool Newer(MacRelease release)
        {
            // A count that can't be read counts as not newer, so a failed read never leads to an
            // offer.
            try { return release != null && release.VersionCode > mac.VersionCode; }
            catch (Exception) { return false; }
        }

        /// <summary>True once Applications holds this release or a newer one, so there is no placing to do.</summary>
        private bool AtDestination(MacRelease release)
        {
            try
            {
                int? destination = mac.DestinationVersionCode;
                return destination != null && destination.Value >= release.VersionCode;
            }
            catch (Exception)
            {
                // A destination that can't be read is taken as already up to date, so nothing is
                // written over it.
                return true;
            }
        }

        /// <summary>Where this client's files may be exchanged from: in place, as administrator, or writing over the copy in Applications.</summary>
        private MacRoute? Route()
        {
            // A bundle that can be replaced is updated in place; one inside Applications that
            // can't needs administrator rights; one outside is placed over the copy in
            // Applications.
            try { return mac.CanReplace ? MacRoute.InPlace : (mac.InApplications ? MacRoute.Administrator : MacRoute.Destination); }
            catch (Exception) { return null; }
        }

        private async Task InstallMacAsync(MacRelease release, MacRoute route)
        {
            string zip = await DownloadedAsync(release.ZipObject, release.Sha256, release.Bytes, MacZipFile);
            if (zip == null)
            {
                plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(NotDownloadedSentence));
                return;
            }
            plate.Reading(MenuWords.Say(UpdatingTitle), MenuWords.Say(CheckingSentence));
            // The administrator route is prepared as in place; only the destination route is
            // prepared for Applications.
            MacPlacement placement = route == MacRoute.Destination ? MacPlacement.Destination : MacPlacement.InPlace;
            MacPrepared prepared;
            // A Prepare that throws is handled as a refusal carrying the exception's message.
            try { prepared = await Task.Run(() => mac.Prepare(zip, release, placement)); }
            catch (Exception refused) { prepared = MacPrepared.Refused(refused.Message); }
            finally
            {
                // The zip is not needed once the package has been prepared or refused.
                try { File.Delete(zip); }
                catch (Exception) { }
            }
            if (prepared == null || !prepared.IsReady)
            {
                Debug.LogWarning("The macOS update was refused: " + (prepared == null ? "no answer" : prepared.Refusal));
                plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(RefusedSentence));
                return;
            }
            // The prepared package waits here until PlaceAsync or AtQuit takes it.
            ready = new Prepared(prepared, release, route);
            OfferReady();
        }

        private async Task PlaceAsync()
        {
            // Taken and cleared first for the same reason as in AtQuit; if AtQuit already took it,
            // nothing is placed.
            Prepared placing = ready;
            ready = null;
            if (placing == null) return;
            plate.Reading(MenuWords.Say(UpdatingTitle), MenuWords.Say(PlacingSentence));
            if (placing.Route == MacRoute.Administrator)
            {
                string prompt = MenuWords.Say(AdministratorPrompt);
                MacAdministratorInstall placed;
                try { placed = await Task.Run(() => mac.InstallAsAdministrator(placing.Update, prompt, true)); }
                catch (Exception) { placed = MacAdministratorInstall.Failed; }
                // Anything but Installed, a throw included, leads to the offer to download the app
                // from the CDN and replace it by hand.
                if (placed == MacAdministratorInstall.Installed)
                    quit();
                else
                    plate.Offering(MenuWords.Say(CantUpdateTitle), MenuWords.Say(CantUpdateSentence), DownloadWord,
                        CloseWord, () => openUrl(cdn + "/" + MacDownloadObject), () => { });
                return;
            }
            MacPlacement placement = MacPlacement.InPlace;
            if (placing.Route == MacRoute.Destination)
            {
                // Another bundle of this count has reached Applications in the meantime: open that copy.
                if (AtDestination(placing.Release))
                {
                    OpenDestination();
                    return;
                }
                placement = MacPlacement.Destination;
            }
            bool installed;
            try { installed = await Task.Run(() => mac.Install(placing.Update, placement, true)); }
            catch (Exception) { installed = false; }
            // The game quits only after the install reported success. On failure the prepared
            // package has already been let go, so it is not offered as ready again.
            if (installed) quit();
            else plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(NotPlacedSentence));
        }

        private async Task MoveAsync()
        {
            plate.Reading(MenuWords.Say(MoveTitle), MenuWords.Say(MovingSentence));
            bool moved;
            // A move that throws is reported the same as one that returned false.
            try { moved = await Task.Run(() => mac.Move()); }
            catch (Exception) { moved = false; }
            if (moved) quit();
            else plate.Reading(MenuWords.Say(MoveTitle), MenuWords.Say(NotMovedSentence));
        }

        private void OpenDestination()
        {
            bool opened;
            try { opened = mac.Open(); }
            catch (Exception) { opened = false; }
            if (opened) quit();
            else plate.Reading(MenuWords.Say(AlreadyTitle), MenuWords.Say(NotOpenedSentence));
        }

        private async Task<MacRelease> ReadMacAsync()
        {
            byte[] envelope = await FetchAsync(MacReleaseObject);
            return envelope == null ? null : ParseMac(envelope, releaseKey);
        }

        // ----- Android -----

        private async Task<AndroidRelease> ReadAsync()
        {
            byte[] envelope = await FetchAsync(AndroidReleaseObject);
            return envelope == null ? null : Parse(envelope);
        }

        private async Task<byte[]> FetchAsync(string originObject)
        {
            try
            {
                using HttpResponseMessage response = await web.GetAsync(origin + "/" + originObject);
                // Any status but 200, other 2xx codes included, counts as no release, as does any
                // exception.
                if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
                return await response.Content.ReadAsByteArrayAsync();
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>Reads the release object and what is asserted in it; null when it is not one we can act on.</summary>
        public static AndroidRelease Parse(byte[] envelope)
        {
            try
            {
                byte[] payload;
                // The envelope is JSON whose "payload" holds the release JSON in base64; the outer
                // document is disposed before the inner is parsed.
                using (var document = JsonDocument.Parse(envelope))
                    payload = Convert.FromBase64String(document.RootElement.GetProperty("payload").GetString());
                using JsonDocument release = JsonDocument.Parse(payload);
                JsonElement root = release.RootElement;
                // A missing or mistyped property throws and lands in the catch, so the result is
                // null rather than an exception.
                if (root.GetProperty("format").GetInt32() != Format) return null;
                JsonElement apk = root.GetProperty("apk");
                string build = root.GetProperty("build").GetString();
                string apkObject = apk.GetProperty("object").GetString();
                string sha256 = apk.GetProperty("sha256").GetString();
                if (string.IsNullOrEmpty(build) || string.IsNullOrEmpty(apkObject) || string.IsNullOrEmpty(sha256))
                    return null;
                return new AndroidRelease(build, root.GetProperty("versionCode").GetInt32(), apkObject,
                    sha256.ToLowerInvariant(), apk.GetProperty("bytes").GetInt64());
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Reads the macOS release object and what is asserted in it, from under the key this client
        /// checks it with; null when it was not signed with that key or is not one we can act on.
        /// </summary>
        public static MacRelease ParseMac(byte[] envelope, ReleaseKey key)
        {
            byte[] payload = (key ?? ReleaseKey.Embedded).Open(envelope);
            // A null from Open ends the read before any JSON is looked at.
            if (payload == null) return null;
            try
            {
                using JsonDocument release = JsonDocument.Parse(payload);
                JsonElement root = release.RootElement;
                if (root.GetProperty("format").GetInt32() != Format) return null;
                JsonElement zip = root.GetProperty("zip");
                string build = root.GetProperty("build").GetString();
                int versionCode = root.GetProperty("versionCode").GetInt32();
                string zipObject = zip.GetProperty("object").GetString();
                string sha256 = zip.GetProperty("sha256").GetString();
                long bytes = zip.GetProperty("bytes").GetInt64();
                // The hash must already be 64 lowercase hex digits, one SHA-256 digest, and the
                // object must be exactly the zip folder, then that hash, then ".zip"; uppercase
                // hex is refused here rather than lowercased.
                if (string.IsNullOrEmpty(build) || versionCode < 1 || bytes < 1 || sha256 == null ||
                    !Regex.IsMatch(sha256, "\\A[0-9a-f]{64}\\z") || zipObject != MacZipFolder + sha256 + ".zip")
                    return null;
                return new MacRelease(build, versionCode, zipObject, sha256, bytes);
            }
            catch (Exception)
            {
                return null;
            }
        }

        private async Task InstallAsync(AndroidRelease release)
        {
            string file = await DownloadedAsync(release.ApkObject, release.Sha256, release.Bytes, ApkFile);
            if (file == null)
            {
                plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(NotDownloadedSentence));
                return;
            }
            plate.Reading(MenuWords.Say(UpdatingTitle), MenuWords.Say(InstallingSentence));

            /* The installer's verdict is read from its status, polled until it is final or until
               PollLimit polls, five hundred milliseconds apart, have passed. */
            string status;
            try
            {
                // Install only hands the file over; the verdict comes from polling Status.
                installer.Install(file);
                status = await Watched();
            }
            catch (Exception)
            {
                status = "failed";
            }
            // Only denied and failed are shown. "installed" and a status still pending when the
            // watch gives up leave the plate as it is; a throw from Install or the watch counts as
            // "failed".
            if (status == "denied" || status.StartsWith("failed", StringComparison.Ordinal))
                plate.Reading(MenuWords.Say(FailedTitle), MenuWords.Say(NotInstalledSentence));
        }

        /// <summary>
        /// Fetches the object named by the release, verifies the file and its length, and keeps the
        /// complete one under its own name in the Update folder; null when it could not be kept.
        /// </summary>
        private async Task<string> DownloadedAsync(string cdnObject, string sha256, long bytes, string file)
        {
            plate.Downloading(MenuWords.Say(UpdatingTitle));
            // Reset so the bar does not start at the count of an earlier download.
            Interlocked.Exchange(ref downloaded, 0);

            /* The download happens off the main thread, and the menu learns how far it has got by being
               asked, a tenth of a second at a time, until the fetch returns. */
            Progressed(bytes);
            Task<string> download = Task.Run(() => DownloadAsync(cdnObject, sha256, bytes, file));
            while (!download.IsCompleted)
            {
                // WhenAny never throws, so a faulted download ends the loop and its result is
                // taken by the await below. The loop shows progress once more after the download
                // ends, so the final count is drawn.
                await Task.WhenAny(download, Task.Delay(ProgressMilliseconds));
                Progressed(bytes);
            }
            return await download;
        }

        /// <summary>How much of the file has been fetched so far.</summary>
        public long Downloaded => Interlocked.Read(ref downloaded);

        private void Progressed(long bytes) => ShowProgress(plate, Downloaded, bytes);

        /// <summary>Shows how much of the file has come, as a percentage and in megabytes.</summary>
        public static void ShowProgress(UpdatePlate plate, long done, long bytes)
        {
            // More bytes than declared are clamped, so the bar stops at 100%. A declared size of
            // zero shows 0%.
            done = Math.Min(done, bytes);
            int percent = bytes > 0 ? (int)(done * 100 / bytes) : 0;
            // Done rounds down and the total rounds up, so with bytes 250,400,000 and done
            // 125,200,000 the plate reads 50% and "125 / 251 MB".
            plate.Progress(done, bytes, MenuWords.Format(DownloadingSentence, percent),
                MenuWords.Number(done / Megabyte) + " / " + MenuWords.Number((bytes + Megabyte - 1) / Megabyte) + " MB");
        }

        /// <summary>The install stops being watched on a final verdict, or gives up after an hour of it.</summary>
        private async Task<string> Watched()
        {
            int polled = 0;
            while (true)
            {
                // A null status is read as empty, which is not final, so polling goes on.
                string status = installer.Status ?? string.Empty;
                if (status == "installed" || status == "denied" || status.StartsWith("failed", StringComparison.Ordinal)
                    || polled >= PollLimit) return status;
                await Task.Delay(PollMilliseconds);
                polled++;
            }
        }

        /// <summary>Fetches the object, verifies the file and its length, and keeps the complete one; null when it could not be kept.</summary>
        private async Task<string> DownloadAsync(string cdnObject, string sha256, long bytes, string name)
        {
            string path = Path.Combine(folder, name);
            // Bytes are written to the .part file and moved under the final name only after length
            // and hash both match, so a file under that name is always complete.
            string partial = path + ".part";
            try
            {
                Directory.CreateDirectory(folder);
                using HttpResponseMessage response = await web.GetAsync(cdn + "/" + cdnObject, HttpCompletionOption.ResponseHeadersRead)
                    .ConfigureAwait(false);
                if (response.StatusCode != System.Net.HttpStatusCode.OK) return null;
                using Stream body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false);
                using var file = new FileStream(partial, FileMode.Create, FileAccess.Write);
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                byte[] buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await body.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false)) > 0)
                {
                    file.Write(buffer, 0, read);
                    hash.AppendData(buffer, 0, read);
                    done += read;
                    // Published for the progress loop, which reads it from another thread.
                    Interlocked.Exchange(ref downloaded, done);
                    // Once more than the declared size has come, reading stops; the length check
                    // below then refuses the file.
                    if (done > bytes) break;
                }
                if (done != bytes || Hex(hash.GetHashAndReset()) != sha256) return null;
                // The stream is closed before its file is moved.
                file.Dispose();
                // The old file is deleted first because File.Move won't overwrite an existing
                // file.
                File.Delete(path);
                File.Move(partial, path);
                return path;
            }
            catch (Exception)
            {
                return null;
            }
            finally
            {
                // Removes the .part on every failure; after a successful move it no longer exists
                // and the delete does nothing.
                try { File.Delete(partial); }
                catch (Exception) { }
            }
        }

        private static string Hex(byte[] digest)
        {
            var text = new StringBuilder(digest.Length * 2);
            // "x2" gives two lowercase digits a byte, so a 32-byte digest becomes 64 characters.
            foreach (byte value in digest) text.Append(value.ToString("x2"));
            return text.ToString();
        }

        /// <summary>How the fetched macOS package will be exchanged into place on restart.</summary>
        private enum MacRoute { InPlace, Destination, Administrator }

        /// <summary>
        /// A prepared macOS package with the release and route it was prepared for.
        /// </summary>
        private sealed class Prepared
        {
            internal Prepared(MacPrepared update, MacRelease release, MacRoute route)
            {
                Update = update;
                Release = release;
                Route = route;
            }

            internal MacPrepared Update { get; }

            internal MacRelease Release { get; }

            internal MacRoute Route { get; }
        }
    }

    /// <summary>Every printing of a card and how many of each the player holds.</summary>
    public sealed class Collection
    {
        /// <summary>
        /// Always true: every card and printing in the game is placeable in a binder, regardless of whether the
        /// player owns a copy. Keeps the collection view browsable from day one instead of an empty wall.
        /// </summary>
        public const bool FullCollectionForEveryone = true;

        private static readonly IReadOnlyDictionary<string, int> Nothing = new Dictionary<string, int>();

        private readonly IReadOnlyDictionary<string, int> holdings;

        /// <summary>
        /// A null dictionary stands for holding nothing.
        /// </summary>
        public Collection(IReadOnlyDictionary<string, int> holdings) => this.holdings = holdings ?? Nothing;

        public static Collection Empty => new Collection(null);

        /// <summary>The key a holding is recorded under, which the printing alone determines.</summary>
        public static string KeyOf(Badlands.Client.Wire.CatalogueEntry printing)
        {
            if (printing == null) throw new ArgumentNullException(nameof(printing));
            // The finish is not part of the key, so every finish of a printing shares one count.
            return printing.Metadata.Serial + "-" + printing.Metadata.Rarity;
        }

        /// <summary>How many of this printing a deck may hold at most.</summary>
        public static int DeckLegalMost(Badlands.Client.Wire.CatalogueEntry printing)
        {
            if (printing == null) throw new ArgumentNullException(nameof(printing));
            // Three for a main-deck kind, one for a Nexus kind, none for any other.
            if (DeckGuidance.MainDeckKind(printing.Kind)) return 3;
            return DeckGuidance.NexusDeckKind(printing.Kind) ? 1 : 0;
        }

        /// <summary>Whether this printing exists in that finish at all; false means neither binder nor player may hold it that way.</summary>
        public static bool Printed(Badlands.Client.Wire.CatalogueEntry printing, Badlands.Client.Wire.Finish finish)
        {
            if (printing == null) throw new ArgumentNullException(nameof(printing));
            // Only the Signature finish depends on the serial; every other finish counts as
            // printed.
            return finish != Badlands.Client.Wire.Finish.Signature || Badlands.Unity.Presentation.LiveCard.LiveCardFoil.HasSignature(printing.Metadata.Serial);
        }

        /// <summary>The most that may be placed: none for a finish that was never printed, as many as a deck may hold in any other case.</summary>
        public int Owned(Badlands.Client.Wire.CatalogueEntry printing, Badlands.Client.Wire.Finish finish)
        {
            // The count comes from the deck rule, never from holdings, in line with
            // FullCollectionForEveryone.
            return Printed(printing, finish) ? DeckLegalMost(printing) : 0;
        }

        /// <summary>Every copy the player holds, both finishes together.</summary>
        public int Entitled(Badlands.Client.Wire.CatalogueEntry printing)
        {
            // A printing with no recorded holding counts as none.
            return holdings.TryGetValue(KeyOf(printing), out int count) ? count : 0;
        }
    }
}
