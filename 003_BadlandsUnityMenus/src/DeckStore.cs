using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Badlands.WebClient;
using UnityEngine;
using Badlands.Client.Wire;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The writing side of C-DECK. It turns the documents of <see cref="DeckCopies"/> into one file per
    /// deck under <c>Decks</c> in the platform's per user data directory, one folder per account.
    /// </summary>
    /// <remarks>
    /// Reading never writes: <see cref="All"/> and <see cref="Get"/> open a file and parse it, and a file
    /// that does not parse is left exactly where it is even when <see cref="DeckDocument.Parse"/> returns
    /// <c>null</c>, so a build that defines a later schema cannot lose what this one wrote. Every decline
    /// is a log line that says which file and why.
    /// </remarks>
    public sealed class DeckStore
    {
        /// <summary>The folder under the data directory that holds the decks.</summary>
        public const string FolderName = "Decks";

        /// <summary>
        /// The folder under the data directory that holds one folder per account, so two accounts on
        /// one device keep their own decks between them rather than overwriting whichever signed in.
        /// </summary>
        public const string AccountsFolderName = "Accounts";

        /// <summary>
        /// The file at the root of a shelf that says which deck is the Active Deck, whether that choice
        /// is still to be sent, the identities of decks changed and not yet sent, each marked as stored or
        /// deleted, and whether this account has been asked about the decks this device held before the
        /// account did.
        /// </summary>
        public const string StateFileName = "sync.json";

        /// <summary>The extension of one deck's file.</summary>
        public const string Extension = ".json";

        /// <summary>The most characters a deck is called.</summary>
        public const int MostNameLength = 256;

        /// <summary>The most decks an account holds at once.</summary>
        public const int MostDecks = 100;

        private const string ActiveDeckKey = "activeDeck";
        private const string ActiveDeckPendingKey = "activeDeckPending";
        private const string ImportAnsweredKey = "importAnswered";
        private const string PendingKey = "pending";
        private const string StoreChange = "store";
        private const string DeleteChange = "delete";

        private Shelf shelf;
        private Task running;
        private Task queued;
        private readonly List<string> unreadable = new List<string>();
        private readonly Dictionary<string, Shelf> shelves = new Dictionary<string, Shelf>(StringComparer.Ordinal);

        /// <remarks>
        /// The directory is given rather than read from <see cref="Application.persistentDataPath"/> inside
        /// so the store is testable off an editor thread and so a caller states what it persists into.
        /// </remarks>
        public DeckStore(string directory)
        {
            if (string.IsNullOrEmpty(directory))
            {
                throw new ArgumentException("a deck store needs a directory", nameof(directory));
            }
            Root = directory;
        }

        /// <summary>The store at the platform's per user data directory.</summary>
        public static DeckStore AtPersistentDataPath()
        {
            return new DeckStore(Application.persistentDataPath);
        }

        /// <summary>
        /// The store at the platform's per user data directory with the starter decks as its source: the
        /// starters become this device's pending changes when an account signs in without them.
        /// </summary>
        public static DeckStore AtPersistentDataPath(StarterDecks starters)
        {
            DeckStore store = new DeckStore(Application.persistentDataPath);
            store.Starters = starters;
            return store;
        }

        /// <summary>The directory the shelves below it are kept in; the root before an account is known.</summary>
        public string Root { get; }

        /// <summary>The source of the starter decks this store is seeded with, or <c>null</c> when nothing seeds it.</summary>
        public StarterDecks Starters { get; set; }

        /// <summary>The username the open shelf belongs to, or <c>null</c> before one is opened.</summary>
        public string Account
        {
            get { return shelf?.Account; }
        }

        /// <summary>The folder of the open shelf's deck files, or <c>null</c> before one is opened.</summary>
        public string Directory
        {
            get { return shelf?.Decks; }
        }

        /// <summary>How many changes this account has stored on this device and not yet sent.</summary>
        public int Pending
        {
            get
            {
                return shelf == null
                    ? 0
                    : shelf.Changes.Count + (shelf.ActivePending ? 1 : 0);
            }
        }

        /// <summary>The files the most recent enumeration declined, so the caller knows which.</summary>
        public IReadOnlyList<string> Unreadable
        {
            get { return unreadable; }
        }

        /// <summary>
        /// Gives the store the shelf one account's decks live in, which keeps every account's own files,
        /// its own pending changes and its own Active Deck between the times that account is signed in.
        /// Opening is idempotent and switching between accounts never loses what either of them changed
        /// offline, because each shelf is read once, when the store first opens it, and written back on
        /// every change after that.
        /// </summary>
        public void Open(string account, AccountLink server)
        {
            if (string.IsNullOrEmpty(account))
            {
                throw new ArgumentException("a deck store opens for an account", nameof(account));
            }
            // Every account name maps to one lowercased key, so "Ann" and "ann" share a shelf and
            // its state in this store.
            string key = account.ToLowerInvariant();
            Shelf wanted;
            if (!shelves.TryGetValue(key, out wanted))
            {
                // Lowercased names the folder, since two accounts that differ only in case are one account
                // on a case insensitive system and two shelves ruining each other on a case sensitive one.
                wanted = new Shelf(key, Path.Combine(Path.Combine(Root, AccountsFolderName), key));
                shelves[key] = wanted;
            }
            // The server is replaced on every open, while the cached shelf keeps its changes and
            // version counts from earlier sign-ins.
            wanted.Server = server;
            shelf = wanted;
        }

        /// <summary>Closes the open shelf; its changes are already written down, so nothing is lost.</summary>
        public void Close()
        {
            shelf = null;
        }

        /// <summary>The decks on the shelf, ordered by name and then by identity.</summary>
        public IReadOnlyList<DeckDocument> All()
        {
            // Cleared on every call, so Unreadable reports only the most recent enumeration, and
            // stays empty when no shelf is open.
            unreadable.Clear();
            List<DeckDocument> decks = new List<DeckDocument>();
            if (shelf == null)
            {
                return decks;
            }

            foreach (string file in Files(shelf))
            {
                DeckDocument deck = Read(file);
                if (deck == null)
                {
                    unreadable.Add(file);
                    continue;
                }
                decks.Add(deck);
            }

            // Ordinal comparisons, so the order is the same in the Unity editor, in the standalone
            // player and on CI rather than the culture's opinion of them.
            decks.Sort(ByName);
            return decks;
        }

        /// <summary>The deck with this identity, or <c>null</c> when there is none or when its file will not read.</summary>
        public DeckDocument Get(string id)
        {
            if (shelf == null || string.IsNullOrEmpty(id))
            {
                return null;
            }
            string path = shelf.PathOf(id);
            if (!File.Exists(path))
            {
                return null;
            }
            return Read(path);
        }

        /// <summary>Writes a deck and records the change, which is the only way one is kept.</summary>
        /// <remarks>
        /// Stored as given, unless its name holds more characters than the shelf allows, in which case the
        /// most it holds is kept rather than refusing the save, so no path into the shelf can hold a name
        /// the shelf would not.
        /// </remarks>
        public void Save(DeckDocument deck)
        {
            if (deck == null)
            {
                throw new ArgumentNullException(nameof(deck));
            }
            Shelf on = Bound();
            // Fitted keeps at most MostNameLength characters, so a 300 character name is stored as
            // its first 256.
            deck.Name = Fitted(deck.Name);
            on.Write(deck);
            on.Change(deck.Id, StoreChange);
            Upload();
        }

        /// <summary>A new deck under a new identity.</summary>
        /// <remarks>
        /// The first deck the shelf holds becomes its Active Deck, since the game signs an account in on a
        /// deck rather than making it hunt for one. Every later one is chosen from the Deck Builder.
        /// </remarks>
        public DeckDocument Create(string name)
        {
            DeckDocument deck = new DeckDocument(NewId(), name ?? string.Empty);
            Save(deck);
            // Chosen after Save so the Active Deck never names a deck whose file does not exist
            // yet.
            if (string.IsNullOrEmpty(ActiveDeck))
            {
                ActiveDeck = deck.Id;
            }
            return deck;
        }

        /// <summary>A new deck holding the same cards under a new identity.</summary>
        public DeckDocument Duplicate(string id, string name)
        {
            DeckDocument source = Get(id);
            if (source == null)
            {
                return null;
            }
            DeckDocument copy = source.CopyAs(NewId(), name ?? source.Name);
            Save(copy);
            return copy;
        }

        /// <summary>
        /// A new deck of somebody else's holding under a new identity, for a deck received as a link and
        /// accepted. The cards are the sender's at the moment they were sent and the receiver's from here,
        /// exactly as <see cref="Duplicate"/> has it; the copy is chosen only when this is the account's
        /// only deck, the same rule <see cref="Create"/> follows, so accepting a link never changes the
        /// deck the account plays with.
        /// </summary>
        /// <remarks>
        /// Declined, returning <c>null</c>, when all <see cref="MostDecks"/> are held, and every deck already
        /// held is left exactly as it is.
        /// </remarks>
        public DeckDocument AddReceived(DeckDocument deck)
        {
            if (deck == null)
            {
                throw new ArgumentNullException(nameof(deck));
            }
            // Checked before copying so a full shelf declines without writing anything.
            if (Files(Bound()).Length >= MostDecks)
            {
                return null;
            }
            // Gets a unique name against the current decks, ignoring case: a name held twice
            // becomes "Name 2", then "Name 3" and so on.
            DeckDocument copy = deck.CopyAs(NewId(), UnusedName(All(), Fitted(deck.Name)));
            Save(copy);
            if (string.IsNullOrEmpty(ActiveDeck))
            {
                ActiveDeck = copy.Id;
            }
            return copy;
        }

        /// <summary>Renames a deck, changing nothing else about it.</summary>
        public DeckDocument Rename(string id, string name)
        {
            DeckDocument deck = Get(id);
            if (deck == null)
            {
                return null;
            }
            deck.Name = name ?? string.Empty;
            Save(deck);
            return deck;
        }

        /// <summary>Deleting the Active Deck passes the role on to the first deck that remains.</summary>
        public bool Delete(string id)
        {
            if (shelf == null || string.IsNullOrEmpty(id))
            {
                return false;
            }
            Shelf on = shelf;
            string path = on.PathOf(id);
            if (!File.Exists(path))
            {
                return false;
            }

            // The file goes before the change is recorded and before the new Active Deck is taken
            // from All, so the deleted deck cannot be chosen again.
            File.Delete(path);
            on.Change(id, DeleteChange);
            if (string.Equals(on.ActiveDeck, id, StringComparison.Ordinal))
            {
                // The first deck in the order All gives takes the role; there being none leaves no
                // Active Deck, which the game already signs in without.
                IReadOnlyList<DeckDocument> remaining = All();
                // An empty identity still goes through Choose, so clearing the Active Deck is
                // recorded as pending and settled in PassAsync without a send.
                on.Choose(remaining.Count == 0 ? string.Empty : remaining[0].Id);
            }
            Upload();
            return true;
        }

        /// <summary>The deck the game signs the account in on, or the empty string when there is none.</summary>
        public string ActiveDeck
        {
            get { return shelf?.ActiveDeck ?? string.Empty; }
            set
            {
                Bound().Choose(value ?? string.Empty);
                Upload();
            }
        }

        /// <summary>The Active Deck's document, or <c>null</c> when the account has none.</summary>
        public DeckDocument Active()
        {
            return Get(ActiveDeck);
        }

        /// <summary>
        /// Offers every change not yet received to the server, one at a time. A change refused stays
        /// recorded, because that is a verdict rather than a connection that failed.
        /// </summary>
        /// <remarks>
        /// These run one at a time. Two passes that both missed the same record would send a
        /// store and then the delete that followed it in the opposite order, leaving the deck on
        /// the server while this device believed it gone. A pass that finds the queue running waits
        /// its turn instead, starting only once the running one has finished, and the version that
        /// decides what a pass forgets is taken before each change is sent, so an edit made while a
        /// pass runs is never forgotten along with it.
        /// </remarks>
        public Task UploadAsync()
        {
            // A pass is already waiting behind the running one, and it reads the change list when
            // it starts, so any number of further requests share it rather than queueing more.
            if (queued != null)
            {
                return queued;
            }

            if (running == null || running.IsCompleted)
            {
                running = PassAsync(shelf);
                return running;
            }

            // At most one pass runs and at most one waits; the waiting pass starts only after the
            // running one has finished, faulted or not.
            queued = AfterAsync(running);
            return queued;
        }

        /// <summary>
        /// Brings this device's copy of the decks into step with the server: the held decks take the
        /// place of the shelf, so a deck edited on another device is this one's too, and a deck changed
        /// here and not yet sent is left standing for the sending to answer. A change made offline,
        /// including the Active Deck, stays pending and is what <see cref="UploadAsync"/> sends.
        /// </summary>
        public async Task RefreshAsync()
        {
            Shelf on = shelf;
            if (on == null || on.Server == null)
            {
                return;
            }

            DecksView view = await on.Server.DecksAsync();
            HashSet<string> held = new HashSet<string>(StringComparer.Ordinal);
            foreach (Badlands.WebClient.DeckView deck in view.Decks)
            {
                held.Add(deck.Id);
                // A deck with a change recorded here keeps its local file, so the unsent edit is
                // not overwritten by the server's older copy.
                if (!on.Changes.ContainsKey(deck.Id))
                {
                    on.Write(FromServer(deck));
                }
            }

            foreach (string file in Files(on))
            {
                string id = Path.GetFileNameWithoutExtension(file);
                // A local file the server does not hold is removed only when nothing about it is
                // pending, since a pending store is a deck the server has not received yet.
                if (!held.Contains(id) && !on.Changes.ContainsKey(id))
                {
                    DeckDocument document = Read(file);
                    // Deletes only a file that parses and whose identity matches its file name; an
                    // unreadable file or one stored under another name is left in place.
                    if (document != null && document.Id == id)
                    {
                        File.Delete(file);
                    }
                }
            }

            // A pending local choice wins over the server's; Take, unlike Choose, does not mark
            // the Active Deck as pending, so the server's choice is not sent back.
            if (!on.ActivePending)
            {
                on.Take(view.ActiveDeck ?? string.Empty);
            }
        }

        /// <summary>
        /// Opens this device's decks for this account: the decks the server holds are taken first, and
        /// what this device already knows goes up after them. Account by account the shelves are
        /// separate, so signing one account in never changes the decks another of them is signed in with.
        /// </summary>
        public async Task BeginAsync(string account, AccountLink server)
        {
            Open(account, server);
            Shelf on = shelf;
            try
            {
                await RefreshAsync();
                if (server != null)
                {
                    // The starters become pending changes on this device so the first upload carries
                    // them. No server, no seed: an offline deck list stays whatever this device held.
                    SeedStarters(on);
                }
            }
            catch (WebRefusedException refusal)
            {
                Debug.LogWarning("the web server refused the account's decks with " + refusal.Code);
            }
            catch (WebUnreachableException unreachable)
            {
                Debug.LogWarning(unreachable.Message + "; the decks are this device's until it answers");
            }
            catch (WebProtocolException mismatch)
            {
                Debug.LogWarning(mismatch.Message);
            }
            // Runs after any failure too, so changes made offline are still offered once the
            // server answers.
            Upload();
        }

        /// <summary>
        /// Gives a shelf that lacks any of the starter decks the missing ones as pending changes on this
        /// device, so the next upload carries them. A starter that does not fit because the shelf already
        /// holds <see cref="MostDecks"/> is declined with a log line that says so, and a file that cannot
        /// be written is logged rather than stopping the sign-in.
        /// </summary>
        private void SeedStarters(Shelf on)
        {
            if (Starters == null || on == null)
            {
                return;
            }
            bool missing = false;
            foreach (StarterDeck starter in StarterDecks.Contract)
            {
                // Any single missing starter is enough to seed; the loop below adds only the
                // missing ones, so a deck the player already holds under a starter's identity is
                // never overwritten.
                missing |= !File.Exists(on.PathOf(starter.Id));
            }
            if (!missing)
            {
                return;
            }
            try
            {
                foreach (DeckDocument starter in Starters.Decks())
                {
                    if (File.Exists(on.PathOf(starter.Id)))
                    {
                        continue;
                    }
                    if (Files(on).Length >= MostDecks)
                    {
                        Debug.LogWarning("the starter deck " + starter.Id + " is not seeded: the account already holds "
                                         + MostDecks + " decks, the most it may");
                        return;
                    }
                    on.Write(starter);
                    on.Change(starter.Id, StoreChange);
                    if (string.IsNullOrEmpty(on.ActiveDeck))
                    {
                        // The first starter written to a shelf with no Active Deck becomes it;
                        // later starters leave that choice alone.
                        on.Choose(starter.Id);
                    }
                }
            }
            catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException)
            {
                Debug.LogWarning("the starter decks could not all be seeded: " + exception.Message);
            }
        }

        /// <summary>True when the account has not been asked about this device's own decks and this device has some.</summary>
        public bool ImportWaiting
        {
            get { return shelf != null && !shelf.ImportAnswered && DeviceDecks().Count > 0; }
        }

        /// <summary>
        /// Takes the deck files kept on this device outside any account: each becomes one of the
        /// account's decks the next upload carries, and the one named as chosen becomes the account's
        /// Active Deck. A held deck that shares an identity with one of these is copied rather than
        /// overwritten.
        /// </summary>
        public int Import(string activeDeck)
        {
            Shelf on = Bound();
            // Room is counted once from the shelf before the loop; each imported deck uses one
            // slot, so at MostDecks held nothing is imported but the import is still marked
            // answered.
            int room = MostDecks - Files(on).Length;
            int taken = 0;
            string chosen = null;
            foreach (KeyValuePair<string, DeckDocument> held in DeviceDecks())
            {
                if (room <= 0)
                {
                    break;
                }
                DeckDocument deck = held.Value;
                string wanted = deck.Id;
                if (File.Exists(on.PathOf(wanted)))
                {
                    // Copied under a new identity because writing the device file's deck to that
                    // path would overwrite the account's own deck.
                    deck = deck.CopyAs(NewId(), deck.Name);
                }
                deck.Name = Fitted(deck.Name);
                on.Write(deck);
                on.Change(deck.Id, StoreChange);
                // The device file is deleted only after the shelf copy and its change are written,
                // so a failed write leaves it to be imported again.
                File.Delete(held.Key);
                room--;
                taken++;
                // Compared against the identity the device file had, so a chosen deck that was
                // copied under a new identity is still found.
                if (!string.IsNullOrEmpty(activeDeck) && string.Equals(wanted, activeDeck, StringComparison.Ordinal))
                {
                    chosen = deck.Id;
                }
            }
            if (chosen != null)
            {
                on.Choose(chosen);
            }
            on.AnswerImport();
            Upload();
            return taken;
        }

        /// <summary>Declines the import, leaving the device's files where they are and this account's decks alone.</summary>
        public void DeclineImport()
        {
            Bound().AnswerImport();
        }

        /// <summary>The readable deck files in the root's own <c>Decks</c> folder, outside any account, in ordinal file name order.</summary>
        private List<KeyValuePair<string, DeckDocument>> DeviceDecks()
        {
            List<KeyValuePair<string, DeckDocument>> decks = new List<KeyValuePair<string, DeckDocument>>();
            string folder = Path.Combine(Root, FolderName);
            if (!System.IO.Directory.Exists(folder))
            {
                return decks;
            }
            string[] files = System.IO.Directory.GetFiles(folder, "*" + Extension);
            Array.Sort(files, StringComparer.Ordinal);
            foreach (string file in files)
            {
                DeckDocument deck = Read(file);
                if (deck != null)
                {
                    decks.Add(new KeyValuePair<string, DeckDocument>(file, deck));
                }
            }
            return decks;
        }

        /// <summary>The name to give a copy of a deck that shares one with another.</summary>
        public static string UnusedName(IReadOnlyList<DeckDocument> decks, string wanted)
        {
            if (decks == null)
            {
                throw new ArgumentNullException(nameof(decks));
            }
            HashSet<string> taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (DeckDocument deck in decks)
            {
                taken.Add(deck.Name);
            }
            if (!taken.Contains(wanted))
            {
                return wanted;
            }
            for (int index = 2; ; index++)
            {
                string candidate = wanted + " " + index.ToString(CultureInfo.InvariantCulture);
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }

        /// <summary>The most a deck's name may hold, cut from the end: a code unit that begins a pair moves the cut one earlier rather than splitting it.</summary>
        private static string Fitted(string name)
        {
            if (name == null || name.Length <= MostNameLength)
            {
                return name ?? string.Empty;
            }
            // If character 256 opens a surrogate pair, the name is cut to 255 so the pair is not
            // split.
            int end = char.IsHighSurrogate(name[MostNameLength - 1]) ? MostNameLength - 1 : MostNameLength;
            return name.Substring(0, end);
        }

        private static string NewId()
        {
            return Guid.NewGuid().ToString("D");
        }

        /// <summary>The decks on a shelf's disk, sorted ordinally by file name.</summary>
        private static string[] Files(Shelf on)
        {
            if (!System.IO.Directory.Exists(on.Decks))
            {
                return new string[0];
            }
            string[] files = System.IO.Directory.GetFiles(on.Decks, "*" + Extension);
            Array.Sort(files, StringComparer.Ordinal);
            return files;
        }

        private Shelf Bound()
        {
            return shelf ?? throw new InvalidOperationException(
                "no account is signed in, so there is no account to keep a deck for");
        }

        /// <summary>
        /// Fire and forget: every exception is logged here, because an async void method that threw
        /// would reach Unity's synchronization context instead of a caller.
        /// </summary>
        private async void Upload()
        {
            try
            {
                await UploadAsync();
            }
            catch (WebUnreachableException unreachable)
            {
                Debug.LogWarning(unreachable.Message + "; the change stays on this device and goes with the next upload");
            }
            catch (WebProtocolException mismatch)
            {
                Debug.LogWarning(mismatch.Message);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        private async Task AfterAsync(Task before)
        {
            try
            {
                await before;
            }
            catch (Exception)
            {
            }
            // The waiting task becomes the running one before its pass starts, so an UploadAsync
            // called now queues behind it rather than starting a second pass alongside.
            running = queued;
            queued = null;
            // Reads the field when it starts, so the waiting pass serves whichever shelf is open
            // at that moment, not the one open when it was queued.
            await PassAsync(shelf);
        }

        /// <remarks>
        /// Each pass holds on to the shelf it was begun for rather than reading the field the store
        /// is opened on, so switching between accounts never loses an edit made while the other was
        /// signed in.
        /// </remarks>
        private static async Task PassAsync(Shelf on)
        {
            if (on == null || on.Server == null)
            {
                return;
            }
            // The change list is copied before iterating because Settle removes entries and a Save
            // during an await adds them; enumerating the live dictionary would throw once it
            // changed.
            foreach (KeyValuePair<string, string> change in new List<KeyValuePair<string, string>>(on.Changes))
            {
                string id = change.Key;
                // Taken before the send, so an edit recorded while the request is in flight raises
                // the version past this one and Settle leaves that change recorded for the next
                // pass.
                int version = on.Version(id);
                try
                {
                    if (change.Value == DeleteChange)
                    {
                        await on.Server.DeleteDeckAsync(id);
                    }
                    else
                    {
                        string path = on.PathOf(id);
                        DeckDocument deck = File.Exists(path)
                            ? DeckDocument.Parse(File.ReadAllText(path))
                            : null;
                        if (deck == null)
                        {
                            // The copy that was changed was lost rather than zero cards, which a store
                            // would have made the account's deck. The change stays recorded, because
                            // the copy may yet be recovered.
                            continue;
                        }
                        await on.Server.StoreDeckAsync(ToServer(deck));
                    }
                    // If an edit made while the offer flew was not the one offered, the
                    // version has moved on and the change stays recorded for the next pass.
                    on.Settle(id, version);
                }
                catch (WebRefusedException refused)
                {
                    Debug.LogWarning("the web server refused deck " + id + " with " + refused.Code
                                     + "; it stays pending");
                }
                catch (ArgumentException expectation)
                {
                    // Not cleared, and said rather than silent.
                    Debug.LogWarning("deck " + id + " cannot be sent: " + expectation.Message);
                }
            }

            if (!on.ActivePending)
            {
                return;
            }
            int chosen = on.ActiveVersion;
            // An empty choice has nothing to send and is only settled.
            if (on.ActiveDeck.Length == 0)
            {
                // A choice of no deck is settled without being sent.
                on.SettleActive(chosen);
                return;
            }
            try
            {
                await on.Server.ChooseActiveDeckAsync(on.ActiveDeck);
                on.SettleActive(chosen);
            }
            catch (WebRefusedException refused)
            {
                Debug.LogWarning("the web server refused the Active Deck " + on.ActiveDeck + " with " + refused.Code
                                 + "; it stays pending and is sent again");
            }
        }

        /// <summary>A deck as the server takes it, for the account's other devices.</summary>
        /// <remarks>
        /// The finishes of a part of the deck are sent only when some copy in it is not non-foil; otherwise
        /// they are left out.
        /// </remarks>
        private static global::Badlands.WebClient.Deck ToServer(DeckDocument deck)
        {
            global::Badlands.WebClient.DeckPresentationView presentation = null;
            if (deck.Presentation != null)
            {
                presentation = new global::Badlands.WebClient.DeckPresentationView
                {
                    Sleeve = deck.Presentation.Sleeve,
                    Playmat = deck.Presentation.Playmat,
                    Arena = deck.Presentation.Arena,
                    Featured = new List<string>(deck.Presentation.Featured)
                };
            }
            return new global::Badlands.WebClient.Deck
            {
                Id = deck.Id,
                Name = deck.Name ?? string.Empty,
                MainDeck = new List<string>(deck.MainDeck),
                NexusDeck = new List<string>(deck.NexusDeck),
                MainFinishes = Words(deck.MainDeck),
                NexusFinishes = Words(deck.NexusDeck),
                Presentation = presentation
            };
        }

        private static List<string> Words(DeckCopies copies)
        {
            // Null rather than an empty list when every copy is non-foil, so the server receives
            // no finishes for that part.
            if (copies.AllNonFoil)
            {
                return null;
            }
            List<string> words = new List<string>(copies.Count);
            foreach (Finish finish in copies.Finishes)
            {
                words.Add(DeckDocument.Word(finish));
            }
            return words;
        }

        /// <summary>A deck as the server holds it, under its own identity rather than a new one, for another of the account's devices.</summary>
        private static DeckDocument FromServer(global::Badlands.WebClient.DeckView held)
        {
            DeckDocument deck = new DeckDocument(held.Id, held.Name);
            Fill(deck.MainDeck, held.MainDeck, held.MainFinishes);
            Fill(deck.NexusDeck, held.NexusDeck, held.NexusFinishes);
            if (held.Presentation != null)
            {
                DeckPresentation dressed = deck.Dress();
                dressed.Sleeve = Word(held.Presentation.Sleeve);
                dressed.Playmat = Word(held.Presentation.Playmat);
                dressed.Arena = Word(held.Presentation.Arena);
                // At most three featured slots are taken; more from the server are ignored.
                for (int slot = 0; slot < 3 && slot < held.Presentation.Featured.Count; slot++)
                {
                    dressed.Feature(slot, Word(held.Presentation.Featured[slot]));
                }
            }
            return deck;
        }

        private static string Word(string key)
        {
            // Maps the empty string to null so an empty key from the server is treated the same as
            // an absent one.
            return string.IsNullOrEmpty(key) ? null : key;
        }

        private static void Fill(DeckCopies into, IReadOnlyList<string> cards, IReadOnlyList<string> finishes)
        {
            // Finishes are used only when there is one for each card; a list of any other length
            // makes every copy non-foil rather than pairing them at the wrong positions.
            bool all = finishes != null && finishes.Count == cards.Count;
            for (int copy = 0; copy < cards.Count; copy++)
            {
                // An unrecognised finish word also becomes non-foil rather than failing the
                // refresh.
                into.Add(cards[copy], all ? DeckDocument.FinishOf(finishes[copy]) ?? Finish.NonFoil : Finish.NonFoil);
            }
        }

        private DeckDocument Read(string path)
        {
            string text;
            try
            {
                text = File.ReadAllText(path);
            }
            catch (IOException unreadable)
            {
                Debug.LogWarning(path + " could not be read, so that deck is not listed: " + unreadable.Message);
                return null;
            }
            catch (UnauthorizedAccessException forbidden)
            {
                Debug.LogWarning(path + " could not be read, so that deck is not listed: " + forbidden.Message);
                return null;
            }

            DeckDocument deck = DeckDocument.Parse(text);
            // The file is not changed, and is never deleted: a file whose schema version is one this
            // build does not define is left where it is, so the build that wrote it reads it still.
            if (deck == null)
            {
                Debug.LogWarning(path + " is not a deck document in the shape C-DECK states, so that deck "
                                 + "is not listed. The file is left exactly where it is");
            }
            return deck;
        }

        /// <summary>Name first, ignoring case, then identity, both by ordinal comparison.</summary>
        private static int ByName(DeckDocument left, DeckDocument right)
        {
            // Names equal apart from case fall back to identity, so the order is total and stable
            // across runs.
            int name = string.Compare(left.Name, right.Name, StringComparison.OrdinalIgnoreCase);
            return name == 0 ? string.CompareOrdinal(left.Id, right.Id) : name;
        }

        /// <summary>
        /// One account's decks on this device and the changes recorded against them: a folder, the
        /// change list, and how many times each record has been made. Keeping these per account is what
        /// lets an account edit while offline without the decks of whoever signed in last standing in
        /// for hers.
        /// </summary>
        private sealed class Shelf
        {
            private static readonly JsonSerializerOptions Indented = new JsonSerializerOptions { WriteIndented = true };

            public Dictionary<string, string> Changes { get; } = new Dictionary<string, string>(StringComparer.Ordinal);
            public string ActiveDeck { get; private set; } = string.Empty;
            private readonly string stateFile;
            private readonly Dictionary<string, int> versions = new Dictionary<string, int>(StringComparer.Ordinal);

            public Shelf(string account, string folder)
            {
                Account = account;
                Decks = Path.Combine(folder, FolderName);
                stateFile = Path.Combine(folder, StateFileName);
                Load();
            }

            public string Account { get; }
            public string Decks { get; }
            public AccountLink Server { get; set; }
            public bool ActivePending { get; private set; }
            public int ActiveVersion { get; private set; }
            public bool ImportAnswered { get; private set; }

            public string PathOf(string id)
            {
                return Path.Combine(Decks, id + Extension);
            }

            public void Write(DeckDocument deck)
            {
                System.IO.Directory.CreateDirectory(Decks);
                File.WriteAllText(PathOf(deck.Id), deck.Write());
            }

            public int Version(string id)
            {
                return versions.TryGetValue(id, out int version) ? version : 0;
            }

            public void Change(string id, string change)
            {
                Changes[id] = change;
                // Each record bumps the identity's count, even when the change kind is the same,
                // so a pass holding an older count cannot clear a newer edit. The counts live only
                // in memory and start at zero for a shelf loaded from disk.
                versions[id] = Version(id) + 1;
                Persist();
            }

            public void Settle(string id, int version)
            {
                // Removes only when no change was recorded after the pass took its version; a
                // later store or delete keeps the entry.
                if (Version(id) == version && Changes.Remove(id))
                {
                    Persist();
                }
            }

            public void Choose(string id)
            {
                ActiveDeck = id;
                ActivePending = true;
                // Counts every choice, including the same deck chosen twice, so SettleActive from
                // an older pass leaves a newer choice pending.
                ActiveVersion++;
                Persist();
            }

            public void SettleActive(int version)
            {
                if (ActiveVersion == version && ActivePending)
                {
                    ActivePending = false;
                    Persist();
                }
            }

            public void AnswerImport()
            {
                ImportAnswered = true;
                Persist();
            }

            public void Take(string id)
            {
                if (ActiveDeck != id)
                {
                    ActiveDeck = id;
                    Persist();
                }
            }

            private void Load()
            {
                if (!File.Exists(stateFile))
                {
                    return;
                }
                JsonObject root;
                try
                {
                    // A state file that is not a JSON object yields null, the same as one that
                    // does not parse, and the shelf starts with defaults.
                    root = JsonNode.Parse(File.ReadAllText(stateFile)) as JsonObject;
                }
                catch (Exception exception) when (exception is JsonException || exception is IOException)
                {
                    root = null;
                }
                if (root == null)
                {
                    Debug.LogWarning(stateFile + " could not be read, so this account starts with no pending deck changes");
                    return;
                }
                ActiveDeck = Text(root[ActiveDeckKey]) ?? string.Empty;
                ActivePending = root[ActiveDeckPendingKey] is JsonValue pending && pending.TryGetValue<bool>(out bool wasPending) && wasPending;
                ImportAnswered = root[ImportAnsweredKey] is JsonValue answered && answered.TryGetValue<bool>(out bool wasAnswered) && wasAnswered;
                if (root[PendingKey] is JsonObject pendings)
                {
                    foreach (KeyValuePair<string, JsonNode> entry in pendings)
                    {
                        string change = Text(entry.Value);
                        // Entries holding neither change kind are dropped at load, so PassAsync
                        // only sees store and delete.
                        if (change == StoreChange || change == DeleteChange)
                        {
                            Changes[entry.Key] = change;
                        }
                    }
                }
            }

            private void Persist()
            {
                JsonObject pending = new JsonObject();
                foreach (KeyValuePair<string, string> change in Changes)
                {
                    pending[change.Key] = JsonValue.Create(change.Value);
                }
                JsonObject root = new JsonObject();
                root[ActiveDeckKey] = JsonValue.Create(ActiveDeck);
                root[ActiveDeckPendingKey] = JsonValue.Create(ActivePending);
                root[ImportAnsweredKey] = JsonValue.Create(ImportAnswered);
                root[PendingKey] = pending;
                // The account folder may not exist yet on the first change, so it is created
                // before writing.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(stateFile));
                File.WriteAllText(stateFile, root.ToJsonString(Indented));
            }

            private static string Text(JsonNode node)
            {
                return node is JsonValue value && value.TryGetValue<string>(out string text) ? text : null;
            }
        }
    }
}
