using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Client.Wire;
using UnityEngine;

namespace Badlands.Unity.Presentation
{
    // Card art ships in Resources in three sizes. Pictures that are not there can be downloaded separately. A downloaded
    // picture is prepared once into a file of DXT5 levels beside the player's library. That file is read on a worker
    // thread and turned into a texture on the main thread, a few each frame.
    public static class CardArt
    {
        public const string Folder = "Art";
        public const string Low = "low";
        public const string Medium = "medium";
        public const string High = "high";
        public const string LocalExtension = ".png";
        public const string PreparedExtension = ".face";
        private const int PreparedHeader = 16;

        // The shapes from smallest to largest, and how tall each is.
        private static readonly string[] Tiers = { "low", "medium", "high" };
        private static readonly int[] TierHeights = { 774, 1032, 2048 };

        // A prepared file as last seen: its length and modified time, and whether it still reads as a sound picture.
        private sealed class Prepared
        {
            internal Prepared(string name, DateTime written, long length)
            {
                Name = name;
                Written = written;
                Length = length;
                // A file no longer than its 16-byte header cannot hold any levels, so it counts as
                // unsound without being read.
                Sound = length > PreparedHeader;
            }

            internal string Name { get; }
            internal DateTime Written { get; }
            internal long Length { get; }
            internal bool Sound { get; set; }

            // The texture this picture became. Several cards of one printing share it, and Holds counts them.
            internal Texture2D Texture { get; set; }
            internal int Holds { get; set; }
            internal Arrival Arrival { get; set; }

            // The texture while it has not been destroyed.
            internal Texture2D Alive
            {
                get
                {
                    // Unity's == reports a destroyed texture as null. Returning a real null here
                    // means callers never hand out a destroyed texture.
                    if (Texture == null) { return null; }
                    return Texture;
                }
            }
        }

        // A prepared file read into memory: its DXT5 levels, or the RGBA pixels decoded from them when the hardware does
        // not draw DXT5.
        private sealed class Levels
        {
            internal bool Sound { get; }

            private Levels()
            {
            }

            private Levels(int width, int height, int count, bool rgba, byte[] data, int offset, int length, bool pooled)
            {
                Sound = true;
                Width = width;
                Height = height;
                Count = count;
                Rgba = rgba;
                Data = data;
                Offset = offset;
                Length = length;
                Pooled = pooled;
            }

            private int Width { get; }
            private int Height { get; }
            private int Count { get; }
            private bool Rgba { get; }
            private byte[] Data { get; }
            private int Offset { get; }
            private int Length { get; }
            private bool Pooled { get; }

            // Reads one of these on a worker thread, with a limited number of reads at a time. The read buffer is pooled.
            internal static async Task<Levels> ReadAhead(string path, Prepared known, bool decode)
            {
                // Each turn taken here is held until Done, not until the read finishes. The pooled
                // buffer stays in use until its texture is made, so at most ReadAhead files' worth
                // of buffers are in use at once.
                await reading.WaitAsync().ConfigureAwait(false);
                Levels began = null;
                try
                {
                    began = Read(path, known, decode, true);
                    return began;
                }
                finally
                {
                    // What did not produce a sound read returns its turn here. One that did gets it back once it has been used.
                    if (began == null || !began.Sound) { reading.Release(); }
                }
            }

            internal static Levels Read(string path, Prepared known, bool decode, bool pooled)
            {
                byte[] buffer = null;
                int total, width, height, levels;
                try
                {
                    // FileShare.Delete lets Prepare replace the file while a worker still has it
                    // open. A buffer size of 1 turns off FileStream's own buffer, since the whole
                    // file goes into one array anyway.
                    using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1, FileOptions.SequentialScan))
                    {
                        // A length that differs from the one Known recorded means the file changed
                        // after it was looked at. Returning null lets the next request see it
                        // afresh rather than trusting a stale Prepared.
                        if (file.Length != known.Length || file.Length > int.MaxValue) { return null; }
                        total = (int)file.Length;
                        // A pooled buffer can be longer than the file. Only the first total bytes
                        // are used, and Offset and Length say which part holds the levels.
                        buffer = pooled ? Take(total) : new byte[total];
                        int read = 0;
                        int reading;
                        while (read < total && (reading = file.Read(buffer, read, total - read)) > 0) { read += reading; }
                        if (read < total) { Back(buffer, pooled); return null; }
                    }
                }
                catch (Exception failure) when (failure is IOException || failure is UnauthorizedAccessException)
                {
                    // A picture that could not be opened is read again the next time it is needed.
                    Back(buffer, pooled);
                    return null;
                }

                // Returning Unsound instead of null marks the file itself as bad, so Pump and Read
                // set Sound to false and stop trying it until its length or modified time changes.
                // A null means only that this read failed.
                if (total < PreparedHeader || buffer[0] != 'B' || buffer[1] != 'L' || buffer[2] != 'F' || buffer[3] != '1')
                {
                    Back(buffer, pooled);
                    return Unsound;
                }
                width = ReadInt(buffer, 4);
                height = ReadInt(buffer, 8);
                levels = ReadInt(buffer, 12);
                // The size and level checks must pass before any bytes are copied into a texture:
                // the level count must match the chain for this size, and the body must be exactly
                // the DXT5 bytes for every level.
                if (width <= 0 || height <= 0 || width > 16384 || height > 16384 || levels != FaceCodec.MipCount(width, height) || total - PreparedHeader != Bc3Bytes(width, height, levels))
                {
                    Back(buffer, pooled);
                    return Unsound;
                }
                if (!decode) { return new Levels(width, height, levels, false, buffer, PreparedHeader, total - PreparedHeader, pooled); }

                int rgba = FaceCodec.RgbaSize(width, height);
                byte[] copy = pooled ? Take(rgba) : new byte[rgba];
                FaceCodec.FromBc3WithMips(buffer, PreparedHeader, width, height, copy);
                Back(buffer, pooled);
                return new Levels(width, height, levels, true, copy, 0, rgba, pooled);
            }

            internal Texture2D Make(string called)
            {
                Texture2D made = new Texture2D(Width, Height, Rgba ? TextureFormat.RGBA32 : TextureFormat.DXT5, Count, false);
                made.name = called;
                made.filterMode = FilterMode.Bilinear;
                Texture2D image = made;
                // Straight into the texture's own data, without an extra copy of the whole picture.
                global::Unity.Collections.NativeArray<byte> bytes = image.GetRawTextureData<byte>();
                if (bytes.Length != Length) { DuelPresenter.Retire(image); return null; }
                global::Unity.Collections.NativeArray<byte>.Copy(Data, Offset, bytes, 0, bytes.Length);
                // Mip levels are already in the data, so none are generated. Making the texture no
                // longer readable frees its copy in memory once it is uploaded.
                image.Apply(false, true);
                return image;
            }

            internal void Done()
            {
                // Only pooled reads from ReadAhead took a turn on the semaphore. A direct Read
                // from the main thread passes pooled as false and must not release one.
                if (!Pooled) { return; }
                Give(Data);
                reading.Release();
            }

            private static readonly Levels Unsound = new Levels();

            private static long Bc3Bytes(int width, int height, int levels)
            {
                long total = 0;
                int level = 0;
                int width_ = width, height_ = height;
                // Each level halves both sides, never below 1. For example, 4 × 2 goes to 2 × 1
                // and then 1 × 1.
                for (; level < levels; level++) { total += FaceCodec.Bc3Size(width_, height_); width_ = Math.Max(1, width_ / 2); height_ = Math.Max(1, height_ / 2); }
                return total;
            }

            private static void Back(byte[] buffer, bool pooled) { if (pooled && buffer != null) { Give(buffer); } }
        }

        // A file whose reading has begun, with the callers waiting for it.
        private sealed class Arrival
        {
            internal Arrival(Prepared known, Task<Levels> read) { Known = known; Read = read; }
            internal Prepared Known { get; }
            internal Task<Levels> Read { get; }
            internal List<KeyValuePair<string, Action<CardFace>>> Waiting { get; } = new List<KeyValuePair<string, Action<CardFace>>>();
        }

        // The size the play space works in. An unknown size falls back to the largest.
        public static string Tier
        {
            get { return tier; }
            // Any name other than the three sizes sets the tier to high.
            set { tier = Array.IndexOf(Tiers, value) >= 0 ? value : High; }
        }

        private static string tier = High;

        // The folder downloaded art is kept in, and whether a printing by the placeholder artist shows its art or the
        // hidden image. Set by the host.
        private static string artFolder;
        public const string PlaceholderArtist = "Placeholder";
        private static bool placeholderArt = true;

        // Only ever from the thread the game runs on.
        private static readonly Dictionary<string, Prepared> read = new Dictionary<string, Prepared>(StringComparer.Ordinal);
        private static readonly Dictionary<Texture2D, Prepared> made = new Dictionary<Texture2D, Prepared>();

        // Textures nothing holds any more, destroyed on the next pump.
        private static readonly List<Texture2D> letGo = new List<Texture2D>();

        private static readonly List<Arrival> arriving = new List<Arrival>();
        // Files read at the same time.
        private const int ReadAhead = 2;
        private static readonly SemaphoreSlim reading = new SemaphoreSlim(ReadAhead);
        private static readonly List<byte[]> spare = new List<byte[]>();

        public static string ArtFolder
        {
            get { return artFolder; }
            // An empty folder counts as no folder, which turns off downloaded art in PreparedPath.
            set { artFolder = string.IsNullOrEmpty(value) ? null : value; }
        }

        public static bool PlaceholderArt
        {
            get { return placeholderArt; }
            set { placeholderArt = value; }
        }

        // Whether a printing by the placeholder artist is hidden because placeholder art is turned off.
        public static bool Hides(CatalogueEntry printing)
        {
            return !placeholderArt && printing?.Metadata?.Artist == PlaceholderArtist;
        }

        // The resource holding the hidden card image for a printing.
        public static string HiddenResource(string serial)
        {
            return TierResource(serial, "hidden");
        }

        public static string ArtName(string serial, string at)
        {
            return serial + "-" + at;
        }

        public static string LocalFile(string folder, string artName)
        {
            return Path.Combine(folder, artName + LocalExtension);
        }

        // The resource holding a printing's art at the chosen size, settling for whichever of the sizes it has.
        public static string ArtResource(CatalogueEntry printing)
        {
            return Hides(printing) ? HiddenResource(printing.Metadata.Serial) : ArtResource(printing.Metadata.Serial);
        }

        public static string ArtResource(CatalogueEntry printing, string at)
        {
            return Hides(printing) ? HiddenResource(printing.Metadata.Serial) : ArtResource(printing.Metadata.Serial, at);
        }

        // The smallest size below the chosen tier that is at least as tall as asked for, otherwise the chosen tier.
        public static string TierFor(int tall)
        {
            int level = Array.IndexOf(Tiers, tier);
            // With the high tier chosen, a card 800 tall gets medium, since 774 is too short and
            // 1032 is tall enough. A card 2000 tall gets high.
            for (int smaller = 0; smaller < level; smaller++) { if (TierHeights[smaller] >= tall) { return Tiers[smaller]; } }
            return tier;
        }

        // The size for a card that already shows one: a smaller size is only taken once the card has shrunk past the slack,
        // so a small change in size does not cost a new picture.
        public const float TierSlack = 1.25f;
        public static string TierFor(int tall, string was)
        {
            string wanted = TierFor(tall);
            int known = Array.IndexOf(Tiers, was);
            // An unknown previous size, or a wanted size no smaller than the current one, is taken
            // at once. Slack only ever holds off a downgrade.
            if (known < 0 || Array.IndexOf(Tiers, wanted) >= known) { return wanted; }
            // Was medium and now 700 tall: low would do, but 700 × 1.25 = 875 still needs medium,
            // so medium is kept. At 600 tall, 600 × 1.25 = 750 fits low, and low is taken.
            string second = TierFor(Mathf.CeilToInt(tall * TierSlack));
            return Array.IndexOf(Tiers, second) >= known ? was : second;
        }

        // The resource holding a printing's picture at the chosen size, falling back to the smaller sizes and then the
        // larger ones when one is missing.
        public static string ArtResource(string serial) { return ArtResource(serial, tier); }
        public static string ArtResource(string serial, string at)
        {
            string chosen = Array.IndexOf(Tiers, at) >= 0 ? at : tier;
            int wanted = Array.IndexOf(Tiers, chosen);
            for (int number = 0; number < Tiers.Length; number++)
            {
                // The asked-for size first, then the smaller ones, then the larger ones.
                int step = number <= wanted ? wanted - number : number;
                string address = TierResource(serial, Tiers[step]);
                if (IsDownloaded(address)) { return address; }
                if (Resources.Load<Texture2D>(address) != null) { return address; }
            }

            return TierResource(serial, chosen);
        }

        public static string TierResource(string serial, string at)
        {
            return Folder + "/" + ArtName(serial, at);
        }

        // The sleeves drawn on the back of cards.
        public const string SleeveFolder = "Sleeves";
        public static string SleeveResource(string key) { return SleeveFolder + "/" + key; }
        public static CardFace LoadSleeve(string key)
        {
            // Nothing given, or one the game does not have, is the plain card back.
            if (string.IsNullOrEmpty(key)) { return Load(BackResource); }
            CardFace face = Load(SleeveResource(key));
            // A key with no matching sleeve resource falls back to the card back, not to an empty
            // face.
            return face.Texture == null ? Load(BackResource) : face;
        }

        // The bundled card back.
        public const string BackResource = "CardBack";

        // Loads a card image at once: a downloaded picture read on this thread, or the bundled resource.
        public static CardFace Load(string resource)
        {
            string path = PreparedPath(resource);
            Texture2D texture = path == null ? null : Read(path);
            return CardFace.OfImage(texture != null ? Hand(texture) : Resources.Load<Texture2D>(resource), resource);
        }

        // Loads a card image without waiting for a downloaded picture to be read. Until it arrives, the face shows a
        // stand-in, and arrived is called with the picture once it has been made.
        public static CardFace Load(string resource, Action<CardFace> arrived)
        {
            if (arrived == null) { throw new ArgumentNullException(nameof(arrived)); }
            string path = PreparedPath(resource);
            Prepared known = path == null ? null : Known(path);
            if (known == null || !known.Sound) { return CardFace.OfImage(Resources.Load<Texture2D>(resource), resource); }
            Texture2D shown = known.Alive;
            if (shown != null) { return CardFace.OfImage(Hand(shown), resource); }
            if (known.Arrival == null)
            {
                // Read on a worker thread. When the hardware does not draw DXT5, the worker decodes it too.
                bool decode = !GpuDrawsBc3;
                Prepared known_ = known;
                // The copy in known_ fixes the captured Prepared for this read. The lambda does
                // not depend on the local known after this point.
                known.Arrival = new Arrival(known, Task.Run(() => Levels.ReadAhead(path, known_, decode)));
                arriving.Add(known.Arrival);
            }
            known.Arrival.Waiting.Add(new KeyValuePair<string, Action<CardFace>>(resource, arrived));
            CardArtArrivals.Run();
            return CardFace.OfImage(Hand(StandIn(resource)), resource);
        }

        // Whether a picture for the resource was found, downloaded or bundled.
        public static bool Has(string resource) { return IsDownloaded(resource) || Resources.Load<Texture2D>(resource) != null; }

        // Whether anything is still waiting for a picture to arrive.
        public static bool Arriving { get { return arriving.Count > 0; } }

        // How long one pump may spend making textures once it has made one.
        public const double ArrivalMilliseconds = 4.0;

        // Frees textures nothing holds, then turns finished reads into textures and hands them to whoever was waiting.
        // Returns how many textures were made.
        public static int Pump()
        {
            FreeWhatNothingTookAgain();
            int shown = 0;
            double begun = Time.realtimeSinceStartupAsDouble;
            // Only reads that have finished are considered.
            for (int number = 0; number < arriving.Count;)
            {
                Arrival arrival = arriving[number];
                if (!arrival.Read.IsCompleted) { number++; continue; }
                // At least one texture is always made per pump, however slow it is. After that,
                // the pump stops once 4 ms have passed, and the rest waits for later frames.
                // Unfinished reads are skipped without counting toward the budget.
                if (shown > 0 && (Time.realtimeSinceStartupAsDouble - begun) * 1000.0 >= ArrivalMilliseconds) { break; }
                arriving.RemoveAt(number);
                Prepared known = arrival.Known;
                // The arrival is cleared before the result is looked at, so a failed or unsound
                // read leaves nothing behind. The next Load starts a fresh read if the file still
                // counts as sound.
                known.Arrival = null;
                if (arrival.Read.IsFaulted) { Debug.LogException(arrival.Read.Exception.GetBaseException()); }
                Levels levels = arrival.Read.IsFaulted ? null : arrival.Read.Result;
                Texture2D made = known.Alive;
                if (levels != null && !levels.Sound) { known.Sound = false; }
                else if (levels != null)
                {
                    try
                    {
                        // Another path, such as a synchronous Load, may have made this texture
                        // while the read was under way. In that case the read bytes are dropped
                        // and the existing texture is handed out.
                        if (made == null)
                        {
                            made = levels.Make(known.Name);
                            shown++;
                            // A picture that will not load now will not load later either.
                            known.Sound = made != null;
                        }
                    }
                    finally
                    {
                        // The buffer and the read turn are given back even when Make throws.
                        // Otherwise one failure would permanently cut the number of parallel
                        // reads.
                        levels.Done();
                    }
                }
                if (made == null) { continue; }
                Keep(known, made);
                foreach (KeyValuePair<string, Action<CardFace>> waiting in arrival.Waiting)
                {
                    try { waiting.Value(CardFace.OfImage(Hand(made), waiting.Key)); }
                    catch (Exception failure) { Debug.LogException(failure); }
                }
            }
            // Spare buffers are only worth keeping while reads are pending. Once none are, the
            // picture-sized arrays are left to the garbage collector.
            if (arriving.Count == 0) { lock (spare) { spare.Clear(); } }
            return shown;
        }

        // The buffers files are read into, kept for the next read. The smallest one that is large enough is taken.
        private static byte[] Take(int length)
        {
            lock (spare)
            {
                int best = -1;
                for (int number = 0; number < spare.Count; number++)
                {
                    if (spare[number].Length < length) { continue; }
                    if (best < 0 || spare[number].Length < spare[best].Length) { best = number; }
                }
                if (best >= 0)
                {
                    byte[] found = spare[best];
                    spare.RemoveAt(best);
                    return found;
                }
            }
            return new byte[length];
        }

        private static void Give(byte[] buffer)
        {
            lock (spare)
            {
                // Only a few are kept. Extras are left to the garbage collector.
                if (spare.Count < 4) { spare.Add(buffer); }
            }
        }

        // The prepared file for a downloaded picture.
        public static string PreparedFile(string folder, string artName) { return Path.Combine(folder, artName + PreparedExtension); }

        // Turns a downloaded PNG into a prepared file of DXT5 levels. Returns false, and removes any old prepared file,
        // when there is no PNG to prepare from.
        public static bool Prepare(string folder, string artName)
        {
            string exact = LocalFile(folder, artName);
            string finished = PreparedFile(folder, artName);

            int width, height;
            byte[] pixels;
            if (!File.Exists(exact) || !FaceCodec.TryDecodePng(File.ReadAllBytes(exact), out width, out height, out pixels))
            {
                // Nothing to prepare from, so whatever used to answer for it does not any more either.
                if (File.Exists(finished)) { File.Delete(finished); }
                return false;
            }
            pixels = FaceCodec.ToBlockSize(pixels, width, height, out width, out height);
            byte[] levels = FaceCodec.ToBc3WithMips(pixels, width, height);

            byte[] built = new byte[PreparedHeader + levels.Length];
            built[0] = (byte)'B';
            built[1] = (byte)'L';
            built[2] = (byte)'F';
            built[3] = (byte)'1';
            WriteInt(built, 4, width);
            WriteInt(built, 8, height);
            WriteInt(built, 12, FaceCodec.MipCount(width, height));
            Buffer.BlockCopy(levels, 0, built, PreparedHeader, levels.Length);

            // Written under a unique name first, then moved into place, so a reader never sees a half-written file.
            string spare = Path.Combine(folder, "." + artName + "." + Guid.NewGuid().ToString("N") + ".preparing");
            try
            {
                File.WriteAllBytes(spare, built);
                if (File.Exists(finished)) { File.Replace(spare, finished, null); }
                else { File.Move(spare, finished); }
            }
            finally
            {
                // If Replace or Move throws, the temporary file would otherwise stay in the art
                // folder. After a successful move it no longer exists, and this does nothing.
                if (File.Exists(spare)) { File.Delete(spare); }
            }
            return true;
        }

        // Whether a sound downloaded picture answers for the resource.
        private static bool IsDownloaded(string resource)
        {
            string path = PreparedPath(resource);
            Prepared known = path == null ? null : Known(path);
            return known != null && known.Sound;
        }

        // The prepared file a card image resource names, kept inside the art folder. Null for anything that ships with the
        // game.
        private static string PreparedPath(string resource)
        {
            const string prefix = Folder + "/";
            if (artFolder == null || !resource.StartsWith(prefix, StringComparison.Ordinal)) { return null; }
            string artName = resource.Substring(prefix.Length);
            if (artName.Length == 0 || artName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) { return null; }
            bool sized = false;
            // Only names ending in -low, -medium or -high can be downloaded. The hidden image and
            // sleeves always come from Resources.
            foreach (string size in Tiers) { sized |= artName.EndsWith("-" + size, StringComparison.Ordinal); }
            return sized ? PreparedFile(artFolder, artName) : null;
        }

        // What is known about a prepared file. It is known afresh whenever its length or modified time changes.
        private static Prepared Known(string path)
        {
            FileInfo there = new FileInfo(path);
            if (!there.Exists) { read.Remove(path); return null; }
            Prepared known;
            // Prepared entries are kept by path and replaced whenever the length or modified time
            // changes. This drops the old Sound verdict and texture link for a rewritten file.
            if (read.TryGetValue(path, out known) && known.Written == there.LastWriteTimeUtc && known.Length == there.Length) { return known; }
            known = new Prepared(Path.GetFileNameWithoutExtension(path), there.LastWriteTimeUtc, there.Length);
            read[path] = known;
            return known;
        }

        // The texture for a prepared file, read on this thread when it is not already made.
        private static Texture2D Read(string path)
        {
            Prepared known = Known(path);
            if (known == null || !known.Sound) { return null; }
            Texture2D shared = known.Alive;
            if (shared != null) { return shared; }
            Levels pixels = Levels.Read(path, known, !GpuDrawsBc3, false);
            if (pixels == null) { return null; }
            Texture2D texture = pixels.Sound ? pixels.Make(known.Name) : null;
            if (texture == null) { known.Sound = false; return null; }
            Keep(known, texture);
            return texture;
        }

        // Gives up one hold on a texture made here. When nothing holds it any more it is destroyed on the next pump.
        public static void Release(Texture2D texture)
        {
            Prepared known;
            if (ReferenceEquals(texture, null) || !made.TryGetValue(texture, out known)) { return; }
            int remaining = --known.Holds;
            // Contains stops a texture that drops to zero twice before a pump from being listed
            // twice. A texture whose count goes to zero is only destroyed later, so a Hand in the
            // meantime keeps it.
            if (remaining > 0 || letGo.Contains(texture)) { return; }
            letGo.Add(texture);
            CardArtArrivals.Run();
        }

        // Destroys each let-go texture that nothing has taken again since.
        private static void FreeWhatNothingTookAgain()
        {
            foreach (Texture2D texture in letGo)
            {
                Prepared known;
                // ReferenceEquals tests for a true null. The texture != null below uses Unity's
                // check, which also treats an already destroyed texture as null, and such a
                // texture is only unlisted, not destroyed again.
                if (ReferenceEquals(texture, null) || !made.TryGetValue(texture, out known) || known.Holds > 0) { continue; }
                made.Remove(texture);
                // The Prepared may already point to a newer texture made from the same file. Only
                // a link to this very texture is cleared.
                if (ReferenceEquals(known.Texture, texture)) { known.Texture = null; }
                if (texture != null)
                {
                    if (Application.isPlaying) { UnityEngine.Object.Destroy(texture); }
                    else { UnityEngine.Object.DestroyImmediate(texture); }
                }
            }
            letGo.Clear();
        }

        // How many things hold a texture made here; zero for any other texture.
        public static int Holders(Texture2D texture)
        {
            Prepared known;
            return !ReferenceEquals(texture, null) && made.TryGetValue(texture, out known) ? known.Holds : 0;
        }

        // Remembers which prepared file a texture was made from.
        private static void Keep(Prepared known, Texture2D texture)
        {
            known.Texture = texture;
            made[texture] = known;
        }

        // Counts one more hold on a texture made here. A texture that was not made here is passed through.
        private static Texture2D Hand(Texture2D texture)
        {
            Prepared known;
            if (!ReferenceEquals(texture, null) && made.TryGetValue(texture, out known)) { known.Holds++; }
            return texture;
        }

        // What to show while a downloaded picture is still being read: another size of it that is already made, or a
        // bundled one, in the same order ArtResource(string, string) tries them.
        private static Texture2D StandIn(string resource)
        {
            // This relies on the resource having passed PreparedPath, so it starts with the art
            // folder and contains a dash before the size.
            string artName = resource.Substring(Folder.Length + 1);
            int mark = artName.LastIndexOf('-');
            string serial = artName.Substring(0, mark);
            int asked = Array.IndexOf(Tiers, artName.Substring(mark + 1));
            for (int number = 0; number < Tiers.Length; number++)
            {
                int step = number <= asked ? asked - number : number;
                string address = TierResource(serial, Tiers[step]);
                string downloaded = step == asked ? null : PreparedPath(address);
                Prepared known;
                if (downloaded != null && read.TryGetValue(downloaded, out known) && known.Alive != null) { return known.Alive; }
                Texture2D level = Resources.Load<Texture2D>(address);
                if (level != null) { return level; }
            }
            return null;
        }

        private static bool? bc3Drawn;

        // Whether prepared pictures are drawn as DXT5 rather than decoded first. DecodeOnWorker decides when set,
        // otherwise whether the hardware supports DXT5.
        private static bool GpuDrawsBc3
        {
            get
            {
                if (DecodeOnWorker.HasValue) { return !DecodeOnWorker.Value; }
                // The hardware check is made once and cached. DecodeOnWorker is read on every
                // call, so changing it takes effect for the next read.
                if (!bc3Drawn.HasValue) { bc3Drawn = SystemInfo.SupportsTextureFormat(TextureFormat.DXT5); }
                return bc3Drawn.Value;
            }
        }

        // When set, forces decoding on the worker thread (true) or drawing DXT5 as it is (false).
        public static bool? DecodeOnWorker { get; set; }

        private static void WriteInt(byte[] bytes, int at, int value)
        {
            // Little-endian. For example, 1032 is stored as the bytes 08 04 00 00, which ReadInt
            // puts back together in the same order.
            bytes[at] = unchecked((byte)value);
            bytes[at + 1] = unchecked((byte)(value >> 8));
            bytes[at + 2] = unchecked((byte)(value >> 16));
            bytes[at + 3] = unchecked((byte)(value >> 24));
        }

        private static int ReadInt(byte[] bytes, int at)
        {
            return bytes[at] | (bytes[at + 1] << 8) | (bytes[at + 2] << 16) | (bytes[at + 3] << 24);
        }
    }

    // Pumps the arrivals every frame from a hidden object that survives scene loads.
    internal sealed class CardArtArrivals : MonoBehaviour
    {
        private static CardArtArrivals running;

        internal static void Run()
        {
            // One hidden object pumps for the whole session and survives scene loads. Outside play
            // mode nothing is created, and Pump does not run by itself.
            if (running != null || !Application.isPlaying) { return; }
            GameObject holder = new GameObject("card art arrivals");
            holder.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(holder);
            running = holder.AddComponent<CardArtArrivals>();
        }

        private void Update() { CardArt.Pump(); }
    }
}
