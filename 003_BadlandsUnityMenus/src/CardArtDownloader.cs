using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Unity.Presentation;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// Brings one Badlands folder up to the manifest's version, and says how far along it is.
    /// </summary>
    /// <remarks>
    /// It reads <c>art/manifest.json</c> from the CDN, fetches only the faces whose bytes or tier
    /// version changed, and keeps the previous copy of every face that did not. An interrupted run
    /// is resumable by construction: a CDN object is fetched to a sibling <c>.part</c> and replaces
    /// its name only once all of its bytes have landed, so no reader ever sees a publishable-looking
    /// face that was cut off.
    ///
    /// A fetched face is not then drawn raw: once its PNG is in place it is prepared into the form
    /// the card window draws.
    ///
    /// A face that will not prepare is not drawn, and a PNG that fails its check against the manifest
    /// keeps its previous copy on disk, so a bad upload cannot turn cards into a placeholder.
    /// </remarks>
    public sealed class CardArtDownloader : ICardArtProgress
    {
        /// <summary>The Badlands Spaces bucket's public endpoint.</summary>
        public const string CdnBaseUrl = "https://art-cdn.example";

        /// <summary>The object concurrent readers see; never partially written.</summary>
        public const string ManifestObject = "art/manifest.json";

        /// <summary>The manifest format this client reads.</summary>
        public const int Format = 1;

        /// <summary>The folder, under persistent data, the player's faces are fetched into.</summary>
        public const string FolderName = "Art";

        /// <summary>
        /// Where the Low faces were written at build time. It is sibling to <see cref="FolderName"/>,
        /// not inside it, and is taken away when the downloader launches.
        /// </summary>
        public const string BakedFolderName = "CardArt";

        /// <summary>The Low resource shipped with the game, and the contract for its content.</summary>
        public const string ShippedResource = "ArtShipped";

        /// <summary>Which completed manifest version each tier was last finished at.</summary>
        public const string VersionsFile = "versions.json";

        /// <summary>What an in-flight download is written to until all of its bytes have landed.</summary>
        public const string PartialExtension = ".part";

        /// <summary>How many objects are fetched at once.</summary>
        public const int Parallel = 4;

        /// <summary>How often a running pass is reported, in milliseconds.</summary>
        public const int ProgressMilliseconds = 100;

        static CardArtDownloader player;
        /// <summary>
        /// At least one preparer even on a single core; for example 8 cores give 4, 1 core gives 1.
        /// </summary>
        static readonly int Preparers = Math.Max(1, Environment.ProcessorCount / 2);
        static readonly string[] Tiers = { "low", "medium", "high" };
        static readonly Dictionary<string, Task> Queued = new Dictionary<string, Task>(StringComparer.OrdinalIgnoreCase);

        readonly HttpClient web;
        readonly string baseUrl;
        readonly IReadOnlyDictionary<string, string> shipped;
        Task launch;
        long bytesDone;
        int facesDone;
        readonly Dictionary<string, bool> failed = new Dictionary<string, bool>();
        readonly Dictionary<string, bool> stale = new Dictionary<string, bool>();

        /// <param name="folder">Where the faces are kept.</param>
        /// <param name="transport">The transport every fetch uses.</param>
        /// <param name="shippedFaces">
        /// The Low faces already shipped with the game and their manifest hashes.
        /// A Low face whose hash matches is already on disk and is never downloaded.
        /// </param>
        /// <param name="cdn">The Badlands Spaces endpoint.</param>
        public CardArtDownloader(string folder, HttpMessageHandler transport, IReadOnlyDictionary<string, string> shippedFaces, string cdn = CdnBaseUrl)
        {
            if (string.IsNullOrEmpty(folder)) { throw new ArgumentException("a downloader needs a folder", "folder"); }
			if (transport == null) { throw new ArgumentNullException("transport", "the downloader has no transport of its own: hand it one, as ForThePlayer does"); }

			Folder = Path.GetFullPath(folder);
            // false leaves the handler undisposed when this client is, so the caller keeps
            // ownership of the transport.
            web = new HttpClient(transport, false);
            shipped = shippedFaces == null ? new Dictionary<string, string>() : shippedFaces;
            baseUrl = (cdn ?? CdnBaseUrl).TrimEnd('/');
        }

        /// <summary>The one downloader the player has.</summary>
        /// <remarks>
        /// The connection limit is raised before the first request is queued, so that the parallel
        /// fetches do not queue behind each other.
        /// </remarks>
        public static CardArtDownloader ForThePlayer()
        {
            if (player == null)
            {
                // This must run before the first request to the host, since the service point's
                // limit is read when connections are opened.
                OpenConnections(CdnBaseUrl);
                player = new CardArtDownloader(
                    Path.Combine(Application.persistentDataPath, FolderName),
                    new HttpClientHandler(),
                    Shipped(),
                    CdnBaseUrl);
            }
            return player;
        }

        /// <summary>Opens the service point <paramref name="baseUrl"/> reuses, wide enough to fetch in parallel.</summary>
        /// <remarks>
        /// The limit is only ever raised, and only for this host's service point.
        /// </remarks>
        public static void OpenConnections(string baseUrl)
        {
            var service = System.Net.ServicePointManager.FindServicePoint(new Uri(baseUrl));
            // Math.Max keeps a limit that is already higher than Parallel.
            service.ConnectionLimit = Math.Max(service.ConnectionLimit, Parallel);
        }

        /// <summary>The content hashes of the Low faces shipped with the game.</summary>
        /// <remarks>
        /// Reads the current <see cref="ShippedResource"/>; an empty list when there is none.
        /// </remarks>
        public static IReadOnlyDictionary<string, string> Shipped()
        {
            var resource = Resources.Load<TextAsset>(ShippedResource);
            return resource == null ? new Dictionary<string, string>() : ParseShipped(resource.text);
        }

        /// <summary>Parses a shipped-faces list written as a JSON object of face name to content hash.</summary>
        public static Dictionary<string, string> ParseShipped(string json)
        {
            var faces = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var document = JsonDocument.Parse(json))
            {
                foreach (var property in document.RootElement.EnumerateObject())
                {
                    faces[property.Name] = property.Value.GetString();
                }
            }
            return faces;
        }

        /// <summary>The content hash a face is published and manifested under: the SHA-256 of its PNG bytes.</summary>
        public static string Sha256(byte[] bytes)
        {
            using (var hasher = SHA256.Create())
            {
                var digest = hasher.ComputeHash(bytes);
                var text = new StringBuilder(digest.Length * 2);
                foreach (var each in digest) { text.Append(each.ToString("x2")); }
                return text.ToString();
            }
        }

        /// <summary>The folder every face this downloader is responsible for lives in.</summary>
        public string Folder { get; }

        /// <summary>
        /// The folder the build-time fetch wrote, beside <see cref="Folder"/>.
        /// </summary>
        public string BakedFolder { get { return Path.Combine(Path.GetDirectoryName(Folder) ?? Folder, BakedFolderName); } }

        /// <summary>The tier this downloader has set out to bring the folder to; null before a pass has begun.</summary>
        public string Tier { get; private set; }

        /// <summary>Where the current pass is; between passes this is the state the last one ended in.</summary>
        public CardArtPassState State { get; private set; }

        /// <summary>The faces of the current pass the folder is known to hold, whether fetched or already there.</summary>
        public int FacesDone { get { return Volatile.Read(ref facesDone); } }

        /// <summary>The faces the current pass has to download; zero until the manifest has been read.</summary>
        public int FacesToFetch { get; private set; }

        /// <summary>The bytes of the current pass fetched so far.</summary>
        public long BytesDone { get { return Interlocked.Read(ref bytesDone); } }

        /// <summary>The bytes the current pass has to download, manifest-declared.</summary>
        public long BytesToFetch { get; private set; }

        /// <summary>The version the CDN's manifest declared on its last read; zero before one has been read.</summary>
        public int ManifestVersion { get; private set; }

        /// <summary>
        /// Raised whenever the pass's state, faces or bytes change.
        /// </summary>
        public event Action Changed;

        /// <summary>The last pass queued for this folder; a completed task if there is none.</summary>
        public Task Latest
        {
            get
            {
                Task latest;
                return Queued.TryGetValue(Folder, out latest) ? latest : Task.CompletedTask;
            }
        }

        /// <summary>
        /// Takes away the faces the build baked and queues a Low pass after that, once per downloader.
        /// </summary>
        public Task Launch()
        {
            if (launch == null)
            {
                Task baked = RetireBakedFaces();
                Task before;
                // The baked-folder removal is chained into the queue for this folder, so the Low
                // pass queued next waits on it as well as on any pass already queued.
                Queued[Folder] = Queued.TryGetValue(Folder, out before) ? Task.WhenAll(before, baked) : baked;
                launch = Bring("low");
            }
            return launch;
        }

        /// <summary>
        /// Deletes the folder of faces fetched at build time, on a worker.
        /// </summary>
        Task RetireBakedFaces()
        {
            var baked = BakedFolder;
            return Task.Run(() =>
            {
                try
                {
                    if (Directory.Exists(baked)) { Directory.Delete(baked, true); }
                }
                catch (Exception problem) when (problem is IOException || problem is UnauthorizedAccessException)
                {
                    Debug.LogWarning("the baked card faces at " + baked + " could not be taken away: " + problem.Message);
                }
            });
        }

        /// <summary>
        /// Brings the folder to the manifest for a tier, replacing whatever the previous pass left.
        /// Successive calls are queued, so one pass never runs alongside another on the same folder;
        /// each returns the task for its own pass, so a caller that is about to draw the folder can
        /// wait on it and on nothing else.
        /// </summary>
        /// <remarks>
        /// Unity's main thread is never blocked: the folder walk, the hashing and the decode all run on
        /// a worker.
        /// </remarks>
        public Task Bring(string tier)
        {
            if (Array.IndexOf(Tiers, tier) < 0) { throw new ArgumentException(tier + " is not a card art tier", "tier"); }

            Task before;
            Queued.TryGetValue(Folder, out before);
            // Each pass waits on the one queued before it, so at most one pass touches a folder at
            // a time; the map is keyed by the full folder path, ignoring case, so two downloaders
            // on the same folder share one queue.
            Task queued = After(before, tier);
            Queued[Folder] = queued;
            return queued;
        }

        async Task After(Task before, string tier)
        {
            if (before != null)
            {
                // A failed or cancelled earlier pass must not stop this one, so its exception is
                // swallowed; that pass has already reported its own failure.
                try { await before; } catch (Exception) { }
            }
            await Pass(tier);
        }

        async Task Pass(string tier)
        {
            Tier = tier;
            State = CardArtPassState.FetchingManifest;
            // The counters are reset before the first Raise, so a listener never sees the previous
            // pass's numbers under the new tier.
            Interlocked.Exchange(ref facesDone, 0);
            FacesToFetch = 0;
            Interlocked.Exchange(ref bytesDone, 0);
            BytesToFetch = 0;
            Raise();

            try
            {
                Directory.CreateDirectory(Folder);
                // Partials are swept before any fetch starts; a leftover .part or .preparing file
                // from a crashed run is never read, only deleted.
                SweepPartials();

                var manifest = await ReadManifest();
                // A manifest in another format ends the pass as failed without touching the folder
                // or the recorded versions.
                if (manifest == null) { Fail(tier, "the CDN's manifest is not format " + Format + ", so art is unavailable"); return; }

                var wanted = Wanted(manifest, tier);
                var versions = CompletedVersions();

                // Nothing is fetched or prepared when the recorded version matches the manifest
                // and every wanted face has both its PNG and its prepared file; any one missing
                // file sends the pass through the full check.
                if (versions.TryGetValue(tier, out var held) && held == manifest.Version && wanted.TrueForAll(Present))
                {
                    Finish(tier);
                    return;
                }

                // The folder walk and hash of every wanted face are the same check; it runs on the
                // worker, and no CDN object behind a face that is already there is requested.
                var work = await Task.Run(() => wanted.ConvertAll(each => new Work(each, !Holds(each))));

                // A face whose PNG and decoded form are both on disk is not a fetch.
                work.RemoveAll(each => !each.Fetch && File.Exists(PreparedOf(each.Entry)));

                foreach (var each in work)
                {
                    if (each.Fetch) { FacesToFetch++; BytesToFetch += each.Entry.Bytes; }
                }
                State = CardArtPassState.Downloading;
                Raise();

                // Records the new version only once every wanted face is in place: a pass that is
                // cancelled or fails part-way leaves the recorded version as it was, so the next pass
                // cannot mistake it for finished.
                var transfer = Task.Run(() => Transfer(work));
                // The loop below raises Changed only when a counter has moved, checking at most
                // every ProgressMilliseconds, so listeners are not woken on every chunk written by
                // the workers.
                long bytesSeen = BytesDone;
                int facesSeen = FacesDone;

                while (!transfer.IsCompleted)
                {
                    // WhenAny returns on whichever comes first, so a transfer that finishes early
                    // is noticed at once rather than after the full delay.
                    await Task.WhenAny(transfer, Task.Delay(ProgressMilliseconds));
                    if (BytesDone != bytesSeen || FacesDone != facesSeen)
                    {
                        bytesSeen = BytesDone;
                        facesSeen = FacesDone;
                        Raise();
                    }
                }

                // Awaiting the completed task here rethrows any exception Transfer captured, which
                // lands in the catch below as a failed pass.
                if (!await transfer) { Fail(tier, "a face did not match its manifest entry or could not be prepared, and was not kept"); return; }

                versions[tier] = manifest.Version;
                WriteVersions(versions);
                Finish(tier);
            }
            catch (Exception problem)
            {
                Fail(tier, problem.GetType().Name + ": " + problem.Message);
            }
        }

        /// <summary>Fetches and reads the CDN's manifest, and works out which versions the folder holds.</summary>
        async Task<Manifest> ReadManifest()
        {
            var manifest = Manifest.Parse(await ManifestBody());
            if (manifest == null) { return null; }

            ManifestVersion = manifest.Version;
            var versions = CompletedVersions();
            foreach (var each in Tiers)
            {
                // A tier counts as stale unless the ledger holds this exact manifest version and
                // every wanted face is fully on disk.
                stale[each] = !versions.TryGetValue(each, out var held)
                           || held != manifest.Version
                           || !Wanted(manifest, each).TrueForAll(Present);
            }
            return manifest;
        }

        /// <summary>
        /// The faces a tier has, as the manifest declares them: those whose name ends in the tier.
        /// A Low face whose hash matches the one shipped with the game is not downloaded, and any
        /// copy of it in the folder is removed so that the shipped art is drawn.
        /// </summary>
        List<Entry> Wanted(Manifest manifest, string tier)
        {
            var faces = new List<Entry>();
            foreach (var each in manifest.Faces)
            {
                if (!each.Name.EndsWith("-" + tier, StringComparison.Ordinal)) { continue; }

                // Only Low faces are compared with the shipped list; a Medium or High face always
                // comes from the folder.
                if (tier == "low" && shipped.TryGetValue(each.Name, out var hash) && hash == each.Sha256)
                {
                    // The PNG's bytes match what shipped: the shipped PNG is authoritative again, so a
                    // fetched copy and its prepared sibling go.
                    if (File.Exists(FileOf(each))) { File.Delete(FileOf(each)); }
                    if (File.Exists(PreparedOf(each))) { File.Delete(PreparedOf(each)); }
                    continue;
                }

                faces.Add(each);
            }
            return faces;
        }

        /// <summary>Whether the face that would be published at this name is there byte for byte.</summary>
        bool Holds(Entry entry)
        {
            var file = FileOf(entry);
            // The size is compared first because it is cheap; only a file of the right length is
            // read and hashed.
            if (!File.Exists(file) || new FileInfo(file).Length != entry.Bytes) { return false; }
            return Sha256(File.ReadAllBytes(file)) == entry.Sha256;
        }

        /// <summary>Fetches the manifest from the configured endpoint.</summary>
        async Task<byte[]> ManifestBody()
        {
            using (var answer = await web.GetAsync(Url(ManifestObject)).ConfigureAwait(false))
            {
                if (!answer.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(ManifestObject + " answered " + (int)answer.StatusCode);
                }
                return await answer.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
        }

        /// <summary>Fetches every face of the pass, four at a time, preparing each as it lands.</summary>
        /// <remarks>
        /// Fetching and preparing are separate limits: four fetches at once keep the connection busy,
        /// and preparations run at most one for every two cores.
        /// </remarks>
        async Task<bool> Transfer(List<Work> work)
        {
            var allKept = true;
            Exception first = null;
            var preparing = new List<Task>();
            int next = -1;

            using (var stop = new CancellationTokenSource())
            using (var preparers = new SemaphoreSlim(Preparers))
            {
                // Cancels the rest the moment one worker fails, so the transfer does not go on to
                // fetch faces that will be discarded.
                void Stop(Exception problem)
                {
                    // Only the first exception is kept; later ones from workers cancelled because
                    // of it are dropped.
                    Interlocked.CompareExchange(ref first, problem, null);
                    stop.Cancel();
                }

                async Task Prepare(Work each)
                {
                    await preparers.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        // A face that will not prepare marks the pass as not fully kept but still
                        // counts as done, so the share can reach one.
                        if (!await Ready(each.Entry).ConfigureAwait(false)) { allKept = false; }
                        // Counted the moment it is prepared, not when its fetch finished, so the share
                        // does not run ahead of the faces that can be drawn.
                        if (each.Fetch) { Interlocked.Increment(ref facesDone); }
                    }
                    catch (Exception problem)
                    {
                        Stop(problem);
                    }
                    finally
                    {
                        preparers.Release();
                    }
                }

                async Task Drain()
                {
                    while (true)
                    {
                        // Each worker claims the next index atomically, so no face is handed to
                        // two workers and none is skipped; next starts at -1 so the first claim is
                        // 0.
                        var index = Interlocked.Increment(ref next);
                        // A cancelled transfer stops handing out work, but fetches and
                        // preparations already running are left to finish.
                        if (index >= work.Count || stop.IsCancellationRequested) { return; }
                        var each = work[index];
                        try
                        {
                            // A face whose checked download does not match is counted as done and
                            // not prepared; only fetched or already-present faces get a
                            // preparation.
                            if (each.Fetch && !await Fetch(each.Entry, stop.Token).ConfigureAwait(false))
                            {
                                allKept = false;
                                Interlocked.Increment(ref facesDone);
                                continue;
                            }
                            // The list is shared by up to Parallel workers, so additions are made
                            // under a lock.
                            lock (preparing) { preparing.Add(Prepare(each)); }
                        }
                        catch (Exception problem)
                        {
                            Stop(problem);
                            return;
                        }
                    }
                }

                // Never more workers than faces, and at least one so an empty list still
                // completes; for example 2 faces give 2 workers, 10 faces give 4.
                var workers = new Task[Math.Min(Parallel, Math.Max(1, work.Count))];
                for (int i = 0; i < workers.Length; i++) { workers[i] = Drain(); }
                await Task.WhenAll(workers).ConfigureAwait(false);
                // Preparations are awaited only after every worker has stopped adding to the list,
                // so none is missed.
                await Task.WhenAll(preparing).ConfigureAwait(false);
            }

            // The original stack trace is kept when the first failure is rethrown to the pass.
            if (first != null) { ExceptionDispatchInfo.Capture(first).Throw(); }
            return allKept;
        }

        /// <summary>
        /// Fetches one object to its final name, checked against its manifest entry before it is
        /// linked in. The hash and the size are compared with the entry before the file is written,
        /// so a CDN that rewrote the object is caught the same as one that cut it off, and no
        /// <c>.part</c> file outlives a fetch that did not finish with all of its bytes in it.
        /// </summary>
        async Task<bool> Fetch(Entry entry, CancellationToken stop)
        {
            // The whole object is buffered in memory so its size and hash can be checked before
            // anything is written to disk.
            var body = new MemoryStream();
            using (var answer = await web.GetAsync(Url(entry.Object), HttpCompletionOption.ResponseHeadersRead, stop).ConfigureAwait(false))
            {
                if (!answer.IsSuccessStatusCode)
                {
                    throw new HttpRequestException(entry.Object + " answered " + (int)answer.StatusCode);
                }

                using (var from = await answer.Content.ReadAsStreamAsync().ConfigureAwait(false))
                {
                    var buffer = new byte[81920];
                    int read;
                    while ((read = await from.ReadAsync(buffer, 0, buffer.Length, stop).ConfigureAwait(false)) > 0)
                    {
                        body.Write(buffer, 0, read);
                        // BytesDone counts bytes received, including those of an object that later
                        // fails its check, so it can exceed BytesToFetch.
                        Interlocked.Add(ref bytesDone, read);
                    }
                }
            }

            var all = body.ToArray();
            // A mismatch is reported by returning false rather than throwing, so one bad object
            // does not cancel the other fetches.
            if (all.Length != entry.Bytes || Sha256(all) != entry.Sha256)
            {
                Debug.LogWarning(entry.Object + " did not match its manifest entry (" + all.Length + " bytes against " + entry.Bytes + "), so it was not kept");
                return false;
            }

            var file = FileOf(entry);
            // The partial name starts with a dot and carries a fresh GUID, so it can never clash
            // with a face name, which the manifest forbids from starting with a dot, nor with
            // another fetch of the same face.
            var part = Path.Combine(Folder, "." + entry.Name + "." + Guid.NewGuid().ToString("N") + PartialExtension);
            try
            {
                File.WriteAllBytes(part, all);
                if (File.Exists(file))
                {
                    // The file exists already when its name held other bytes; either way the old bytes go.
                    File.Replace(part, file, null);
                }
                else
                {
                    File.Move(part, file);
                }
            }
            finally
            {
                // On any failure between write and rename, the partial is removed here; after a
                // successful move or replace it no longer exists.
                if (File.Exists(part)) { File.Delete(part); }
            }
            return true;
        }

        /// <summary>Where the named face's PNG is kept in the folder.</summary>
        string FileOf(Entry entry)
        {
            return CardArt.LocalFile(Folder, entry.Name);
        }

        /// <summary>The CDN object a manifest path names, on the configured endpoint.</summary>
        string Url(string relative)
        {
            return baseUrl + "/" + relative.TrimStart('/');
        }

        /// <summary>
        /// Removes the half-finished files a crashed or cancelled run left behind, including the
        /// <c>.preparing</c> files an interrupted decode can strand beside their faces.
        /// </summary>
        void SweepPartials()
        {
            foreach (var suffix in new[] { "*" + PartialExtension, "*.preparing" })
            {
                foreach (var strayed in Directory.GetFiles(Folder, suffix))
                {
                    File.Delete(strayed);
                }
            }
        }

        /// <summary>
        /// Whether the face is there with everything the card window will look for: its PNG and its
        /// decoded form.
        /// </summary>
        bool Present(Entry entry)
        {
            return File.Exists(FileOf(entry)) && File.Exists(PreparedOf(entry));
        }

        /// <summary>Where the face's decoded form is kept: the one file the card window draws.</summary>
        string PreparedOf(Entry entry)
        {
            return CardArt.PreparedFile(Folder, entry.Name);
        }

        /// <summary>
        /// Rewrites a fetched face for the card window on a worker, and says whether it will be drawn.
        /// </summary>
        async Task<bool> Ready(Entry entry)
        {
            var folder = Folder;
            var name = entry.Name;
            if (await Task.Run(() => CardArt.Prepare(folder, name)).ConfigureAwait(false))
            {
                return true;
            }

            Debug.LogWarning(entry.Object + " is not a PNG this client can prepare, so it is not drawn");
            return false;
        }

        /// <summary>Each tier's last finished manifest version, as the folder's <c>versions.json</c> holds it.</summary>
        Dictionary<string, int> CompletedVersions()
        {
            var versions = new Dictionary<string, int>(StringComparer.Ordinal);
            var file = Path.Combine(Folder, VersionsFile);
            if (!File.Exists(file)) { return versions; }

            try
            {
                using (var document = JsonDocument.Parse(File.ReadAllText(file)))
                {
                    foreach (var property in document.RootElement.EnumerateObject())
                    {
                        // Entries that are not 32-bit integers are skipped rather than failing the
                        // whole ledger, so that tier simply reads as never finished.
                        if (property.Value.ValueKind == JsonValueKind.Number && property.Value.TryGetInt32(out var value))
                        {
                            versions[property.Name] = value;
                        }
                    }
                }
            }
            catch (Exception problem) when (problem is JsonException || problem is InvalidOperationException)
            {
                // An unreadable ledger is as good as one that records nothing.
            }
            return versions;
        }

        void WriteVersions(Dictionary<string, int> versions)
        {
            var json = new StringBuilder("{");
            bool first = true;
            foreach (var each in versions)
            {
                // Keys are written unescaped; they come from the fixed tier names and from keys
                // already read back from this file.
                json.Append(first ? "" : ",").Append('\"').Append(each.Key).Append("\":").Append(each.Value);
                first = false;
            }
            json.Append('}');

            var file = Path.Combine(Folder, VersionsFile);
            // The ledger is written whole to a sibling and then swapped in, so a reader sees
            // either the old ledger or the new one, never a half-written file.
            var part = file + PartialExtension;
            File.WriteAllText(part, json.ToString());
            if (File.Exists(file))
            {
                File.Replace(part, file, null);
            }
            else
            {
                File.Move(part, file);
            }
        }

        void Finish(string tier)
        {
            failed[tier] = false;
            stale[tier] = false;
            State = CardArtPassState.Ready;
            Raise();
        }

        void Fail(string tier, string why)
        {
            Debug.LogWarning("the " + tier + " card art pass failed: " + why);
            failed[tier] = true;
            State = CardArtPassState.Failed;
            Raise();
        }

        void Raise()
        {
            var changed = Changed;
            if (changed != null) { changed(); }
        }

        /// <summary>Where a tier stands in this folder; Downloading while a pass for it is still fetching manifest or faces.</summary>
        public CardArtTierStatus StatusOf(string tier)
        {
            if (Tier == tier && (State == CardArtPassState.FetchingManifest || State == CardArtPassState.Downloading))
            {
                return CardArtTierStatus.Downloading;
            }
            if (failed.TryGetValue(tier, out var bad) && bad) { return CardArtTierStatus.Failed; }
            // Low is always reported current once not downloading or failed, because the shipped
            // faces cover it whether or not a pass has finished.
            if (tier == "low") { return CardArtTierStatus.Current; }
            if (stale.TryGetValue(tier, out var isStale))
            {
                return isStale ? CardArtTierStatus.UpdateAvailable : CardArtTierStatus.Ready;
            }
            // Before any manifest has been read this session, the ledger alone decides: a tier
            // never finished needs an update.
            if (!CompletedVersions().ContainsKey(tier)) { return CardArtTierStatus.UpdateAvailable; }
            return CardArtTierStatus.Ready;
        }

        /// <summary>How far along a pass is, from zero to one, by faces.</summary>
        public static float Share(ICardArtProgress progress)
        {
            // Zero faces to fetch reads as zero, not complete, and avoids dividing by zero; 3 of
            // 12 faces give 0.25.
            if (progress.FacesToFetch <= 0) { return 0f; }
            return Mathf.Clamp01((float)progress.FacesDone / progress.FacesToFetch);
        }

        /// <summary>One manifest face as the client means to publish it.</summary>
        sealed class Entry
        {
            internal string Name;
            internal string Object;
            internal string Sha256;
            internal long Bytes;
        }

        /// <summary>One face of the pass, and whether its bytes are to be fetched rather than kept.</summary>
        sealed class Work
        {
            internal readonly Entry Entry;
            internal readonly bool Fetch;

            internal Work(Entry entry, bool fetch)
            {
                Entry = entry;
                Fetch = fetch;
            }
        }

        /// <summary>
        /// The version-1 manifest, read with <see cref="JsonDocument"/>: there are no fields to
        /// default, and a missing one is a manifest this client does not make sense of.
        /// </summary>
        sealed class Manifest
        {
            internal int Version;
            internal readonly List<Entry> Faces = new List<Entry>();

            internal static Manifest Parse(byte[] body)
            {
                using (var document = JsonDocument.Parse(body))
                {
                    var root = document.RootElement;
                    if (root.ValueKind != JsonValueKind.Object ||
                        !root.TryGetProperty("format", out var format) ||
                        format.ValueKind != JsonValueKind.Number ||
                        !format.TryGetInt32(out var found) || found != Format)
                    {
                        return null;
                    }

                    var manifest = new Manifest();
                    if (!root.TryGetProperty("version", out var version) ||
                        version.ValueKind != JsonValueKind.Number ||
                        !version.TryGetInt32(out manifest.Version) || manifest.Version < 1 ||
                        !root.TryGetProperty("faces", out var faces) ||
                        faces.ValueKind != JsonValueKind.Array)
                    {
                        // A manifest of the right format but without a positive version or a faces
                        // array throws, so the pass fails with this message instead of treating it
                        // as empty.
                        throw new InvalidDataException("the manifest has no positive version or no faces");
                    }

                    foreach (var face in faces.EnumerateArray())
                    {
                        var entry = new Entry
                        {
                            Name = Text(face, "name"),
                            Object = Text(face, "object"),
                            Sha256 = Text(face, "sha256"),
                            Bytes = face.TryGetProperty("bytes", out var bytes) && bytes.ValueKind == JsonValueKind.Number && bytes.TryGetInt64(out var count) ? count : -1
                        };
                        // Names with path characters or a leading dot are refused, so a face name
                        // can neither leave the folder nor be taken for a partial file.
                        if (entry.Name == null || entry.Object == null || entry.Sha256 == null || entry.Bytes < 0 ||
                            entry.Name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                            entry.Name.StartsWith(".", StringComparison.Ordinal))
                        {
                            throw new InvalidDataException("a manifest face is malformed");
                        }
                        manifest.Faces.Add(entry);
                    }
                    return manifest;
                }
            }

            static string Text(JsonElement face, string field)
            {
                return face.ValueKind == JsonValueKind.Object && face.TryGetProperty(field, out var value) && value.ValueKind == JsonValueKind.String
                    ? value.GetString() : null;
            }
        }
    }
}
