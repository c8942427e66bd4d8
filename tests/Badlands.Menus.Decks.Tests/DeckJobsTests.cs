/*
 * Drives the collection and deck screens end to end as a signed-in player. It covers turning the
 * binder's pages and inspecting a card, making, renaming, copying, deleting and dressing decks in
 * the deck manager, and the deck builder's lane rules, search, filter, sort and save. It also
 * covers deck codes through the clipboard, the saved deck picture, the table preview, and
 * importing decks kept on the device. Each test opens its own Game over the shared servers fixture
 * and signs in with a fresh account from servers.Account(). It clicks elements by name through
 * UnityHost and waits with game.Until where the work spans frames or the network. Results are
 * checked on screen, in deck files under the store's directory and, for syncing tests, in what the
 * web server returns once the store reports nothing pending.
 */
using Badlands.Client.Wire;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Menus.Decks.Tests;

/// <summary>
/// The collection and deck jobs as a player reaches them from the game's start: the example's scenes, signed in
/// through the Login screen against the servers' stand-in, each job driven through its own screen.
/// </summary>
[Collection("decks")]
public sealed class DeckJobsTests(ServersFixture servers)
{
    [Fact]
    public void The_binder_turns_its_pages_and_opens_a_card_with_its_printed_face_and_owned_counts()
    {
        // The game is disposed when the test ends; each test builds its own over the shared
        // servers.
        using var game = new Game(servers);
        game.SignIn(servers.Account());
        UnityHost.Click("nav-collection");
        game.Until(() => UnityHost.Find("binder-BS") != null, "the binder shelf");
        var collection = Game.Shell.CollectionScreen;

        UnityHost.Click("binder-BS");
        // A binder opens on its cover; the first turn shows a single page and the next a two-page
        // spread, whose counter starts with PAGES 2.
        game.Until(() => Text("page-count") == CollectionScreen.FrontCoverWord, "the binder's front cover");
        UnityHost.Click("turn-on");
        game.Until(() => Text("page-count").StartsWith("PAGE 1 OF "), "the first page");
        UnityHost.Click("turn-on");
        game.Until(() => Text("page-count").StartsWith("PAGES 2"), "the second spread");
        UnityHost.Click("turn-back");
        // Waiting for Turning to clear as well keeps the pocket click from landing on a page still
        // in motion.
        game.Until(() => Text("page-count").StartsWith("PAGE 1 OF ") && !collection.Turning, "the first page again");

        UnityHost.Click("pocket-0");

        var card = collection.Inspected.Card;
        Assert.NotNull(UnityHost.Find("inspect"));
        Assert.Equal(new PrintedFace(card, null).Name, Text("inspect-name"));
        Assert.Equal(card.Metadata.SetCode, Text("inspect-number"));
        // A fresh account is expected to own three non-foil copies of the card in the first
        // pocket.
        Assert.Equal("3", collection.OwnedCounts[Finish.NonFoil].text);
        UnityHost.Click("inspect-close");
        Assert.Null(UnityHost.Find("inspect"));
    }

    [Fact]
    public void The_deck_manager_makes_renames_copies_deletes_and_dresses_decks_on_disk_and_at_the_web_server()
    {
        var account = servers.Account();
        using var game = new Game(servers);
        game.SignIn(account);
        UnityHost.Click("nav-decks");
        var manager = Game.Shell.DeckManager;
        var store = Game.Shell.Decks;
        game.Until(() => UnityHost.Find("deck-" + StarterDecks.Contract[0].Id) != null, "the seeded starter decks");
        // Compared sorted, so the list must hold exactly the starter ids in any order.
        Assert.Equal(StarterDecks.Contract.Select(starter => starter.Id).Order(), manager.Decks.Select(deck => deck.Id).Order());

        UnityHost.Click("new-deck");
        UnityHost.Type("prompt-name", "Dragons");
        UnityHost.Click("prompt-confirm");
        var made = manager.Selected;
        Assert.Equal("Dragons", made.Name);
        // Called on the manager directly rather than through a click; it opens the same name
        // prompt.
        manager.AskRename(made.Id);
        UnityHost.Type("prompt-name", "Wyrms");
        UnityHost.Click("prompt-confirm");
        manager.Duplicate(made.Id);
        var copy = manager.Selected;
        // The copy's name is built from the renamed name, so it also proves the rename took
        // effect.
        Assert.Equal("Wyrms COPY", copy.Name);
        // The player looks at the copy a moment before deleting it, long enough for it to reach the server.
        game.Until(() => store.Pending == 0, "the copy to reach the web server");
        manager.AskDelete(copy.Id);
        // The delete prompt has no name field; confirming it is all that is asked.
        Assert.Null(UnityHost.Find("prompt-name"));
        UnityHost.Click("prompt-confirm");
        Assert.DoesNotContain(manager.Decks, deck => deck.Id == copy.Id);

        // A starter other than the active one is picked, so clicking set-active changes something
        // the store and server must record.
        var starter = StarterDecks.Contract.Select(each => each.Id).First(id => id != store.ActiveDeck);
        UnityHost.Click("deck-" + starter);
        UnityHost.Click("set-active");
        UnityHost.Click("next");
        UnityHost.Click("mat-the-colosseum");
        UnityHost.Click("arena-sky-palace");
        // The first printing of the selected deck is the one clicked in the pool to become
        // featured.
        var featured = manager.Selected.Printings()[0];
        UnityHost.Click("pool-" + featured);
        game.Until(() => store.Pending == 0, "the decks to reach the web server");

        Assert.Equal(starter, store.ActiveDeck);
        var kept = DeckDocument.Parse(File.ReadAllText(Path.Combine(store.Directory, starter + DeckStore.Extension)));
        Assert.Equal(("gilded", "the-colosseum", "sky-palace", featured),
            (kept.Presentation.Sleeve, kept.Presentation.Playmat, kept.Presentation.Arena, kept.Presentation.Featured[0]));
        Assert.Equal("Wyrms", DeckDocument.Parse(File.ReadAllText(Path.Combine(store.Directory, made.Id + DeckStore.Extension))).Name);
        Assert.False(File.Exists(Path.Combine(store.Directory, copy.Id + DeckStore.Extension)));
        // Task.Run moves the async call off the test thread before blocking on its result.
        var held = Task.Run(() => servers.Link(account).DecksAsync()).GetAwaiter().GetResult();
        Assert.Equal(starter, held.ActiveDeck);
        // The server holds the made deck and the starters; the deleted copy is gone.
        Assert.Equal(new[] { made.Id }.Concat(StarterDecks.Contract.Select(each => each.Id)).Order(), held.Decks.Select(deck => deck.Id).Order());
        Assert.Equal("Wyrms", held.Decks.Single(deck => deck.Id == made.Id).Name);
        Assert.Equal("gilded", held.Decks.Single(deck => deck.Id == starter).Presentation?.Sleeve);
    }

    [Fact]
    public void The_deck_builder_adds_and_removes_in_each_lane_under_the_rules_searches_filters_sorts_and_saves()
    {
        using var game = new Game(servers);
        game.SignIn(servers.Account());
        UnityHost.Click("nav-decks");
        game.Until(() => UnityHost.Find("edit-cards") != null, "the Deck Manager");
        var opened = Game.Shell.DeckManager.Selected.Id;
        UnityHost.Click("edit-cards");
        var builder = Game.Shell.DeckBuilder;
        game.Until(() => UnityHost.Find("vault") != null && builder.Editing?.Id == opened, "the Deck Builder on the deck");
        Assert.Equal(DeckGuidance.MainDeckRule, Rule("head-main"));
        Assert.Equal("LEGAL", builder.Status.text);

        // For each lane, adding one card the deck lacks raises the count by one, and removing the
        // lane's first tile brings it back.
        foreach (var lane in new[] { DeckLane.Main, DeckLane.Legends })
        {
            var held = builder.Held(lane);
            var card = Outside(builder, lane);
            UnityHost.Click("vault-" + card + "-nonfoil");
            UnityHost.Click("add");
            Assert.Equal(held + 1, builder.Held(lane));
            UnityHost.Click(Tile(lane) + "-0");
            UnityHost.Click("remove");
            Assert.Equal(held, builder.Held(lane));
        }
        // Removing a wish drops that lane from 3 to 2, and the status shows the wish-count problem
        // formatted with 3 and 2, in capitals.
        UnityHost.Click("wish-0");
        UnityHost.Click("remove");
        Assert.Equal(2, builder.Held(DeckLane.Wishes));
        Assert.Equal(PrintedFace.Caps(string.Format(DeckGuidance.WishCountProblem, 3, 2)), builder.Status.text);
        var wish = Outside(builder, DeckLane.Wishes);
        UnityHost.Click("vault-" + wish + "-nonfoil");
        UnityHost.Click("add");
        Assert.Equal("LEGAL", builder.Status.text);
        var main = Outside(builder, DeckLane.Main);
        UnityHost.Click("vault-" + main + "-nonfoil");
        UnityHost.Click("add");
        // The main deck started at 30: the loop added and removed one card, and this add makes 31
        // of 50.
        Assert.Equal("31 / 50", Count("head-main"));

        UnityHost.Type("search", "dragon");
        Assert.NotEmpty(builder.Vault);
        // The search matches either the name or the rules text, case-insensitively.
        Assert.All(builder.Vault, card => Assert.Contains("dragon", card.Name + " " + card.RulesText, StringComparison.OrdinalIgnoreCase));
        UnityHost.Type("search", "");
        UnityHost.Click("trigger");
        UnityHost.Click("row-SPELL");
        Assert.NotEmpty(builder.Vault);
        Assert.All(builder.Vault, card => Assert.Equal(CardKind.Spell, card.Kind));
        // Clicking SPELL again and closing the dropdown clears the filter, so after sorting the
        // vault lists every printing again.
        UnityHost.Click("row-SPELL");
        UnityHost.Click("trigger");
        UnityHost.Click("sort-cost");
        // Sorting by cost is ascending by ResourceValue.
        Assert.Equal(builder.Vault.Select(card => card.ResourceValue).Order(), builder.Vault.Select(card => card.ResourceValue));
        Assert.Equal(builder.Guidance.Printings.Count, builder.Vault.Count);

        UnityHost.Click("save");

        // Saving clears Dirty and writes the deck file, which must hold the 31 main cards and the
        // added wish in NexusDeck.
        Assert.False(builder.Dirty);
        var kept = DeckDocument.Parse(File.ReadAllText(Path.Combine(Game.Shell.Decks.Directory, opened + DeckStore.Extension)));
        Assert.Equal(31, kept.MainDeck.Count);
        Assert.Contains(main, kept.MainDeck);
        Assert.Contains(wish, kept.NexusDeck);
    }

    [Fact]
    public void A_deck_goes_out_as_a_code_on_the_clipboard_and_back_in_and_bad_codes_are_refused()
    {
        using var game = new Game(servers);
        game.SignIn(servers.Account());
        UnityHost.Click("nav-decks");
        game.Until(() => UnityHost.Find("edit-cards") != null, "the Deck Manager");
        var manager = Game.Shell.DeckManager;
        var exported = manager.Selected;
        UnityHost.Click("edit-cards");
        game.Until(() => Game.Shell.Showing == MenuScreen.DeckBuilder && Settled(), "the Deck Builder");
        UnityHost.Click("share");
        UnityHost.Click("share-copy-code");
        var code = GUIUtility.systemCopyBuffer;
        Assert.StartsWith(DeckCode.Prefix, code);
        Assert.Equal(Game.Shell.DeckBuilder.Share.Code, code);
        UnityHost.Click("share-close");
        UnityHost.Click("back");
        game.Until(() => Game.Shell.Showing == MenuScreen.DeckManager && Settled(), "the Deck Manager again");

        // Import reads the code straight from the clipboard that the share overlay filled.
        UnityHost.Click("import");

        var imported = manager.Selected;
        // One more deck than before, three in all; the import has a new id but the same cards,
        // compared sorted.
        Assert.Equal(3, manager.Decks.Count);
        Assert.NotEqual(exported.Id, imported.Id);
        Assert.Equal(exported.MainDeck.Order(), imported.MainDeck.Order());
        Assert.Equal(exported.NexusDeck.Order(), imported.NexusDeck.Order());
        var foreign = new DeckDocument("foreign", "Foreign");
        foreign.MainDeck.Add("baseset-no-such-card");
        // Three refused pastes: empty, a code with its last 40 characters replaced by z, and a
        // valid encoding of a deck with one unknown card.
        foreach (var (pasted, refusal) in new[]
        {
            ("", DeckCode.EmptyMessage),
            (code.Substring(0, code.Length - 40) + new string('z', 40), DeckCode.DamagedMessage),
            (DeckCode.Encode(foreign, manager.Guidance), DeckCode.Say(DeckCodeOutcome.UnknownCards, 1)),
        })
        {
            GUIUtility.systemCopyBuffer = pasted;
            UnityHost.Click("import");
            Assert.Equal(refusal, Game.Shell.Screens[MenuScreen.DeckManager].Q<Label>("share-message").text);
            UnityHost.Click("share-close");
        }
        // None of the refused codes added a deck.
        Assert.Equal(3, manager.Decks.Count);
    }

    [Fact]
    public void The_deck_picture_is_drawn_and_saved_as_a_png_the_player_can_open()
    {
        using var game = new Game(servers);
        game.SignIn(servers.Account());
        UnityHost.Click("nav-decks");
        game.Until(() => UnityHost.Find("edit-cards") != null, "the Deck Manager");
        UnityHost.Click("edit-cards");
        game.Until(() => Game.Shell.Showing == MenuScreen.DeckBuilder && Settled(), "the Deck Builder");
        var builder = Game.Shell.DeckBuilder;
        // Holding the destination gives the test the saved path to read and delete.
        var pictures = Assert.IsType<WindowsImageDestination>(builder.Share.Destination);
        Assert.IsType<DeckPictureRenderer>(builder.Share.Renderer);
        UnityHost.Click("share");

        UnityHost.Click("share-save-picture");

        var message = Game.Shell.Screens[MenuScreen.DeckBuilder].Q<Label>("share-message");
        // Waits until the drawing sentence is replaced, then requires the saved sentence rather
        // than any other outcome.
        game.Until(() => message.text != DeckShareOverlay.DrawingSentence, "the deck picture");
        Assert.Equal(DeckShareOverlay.SavedSentence, message.text);
        try
        {
            var png = File.ReadAllBytes(pictures.Saved);
            // The first eight bytes must be the PNG signature.
            Assert.Equal(new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G', 13, 10, 26, 10 }, png[..8]);
            var lanes = builder.Guidance.Lanes(builder.Editing);
            var layout = DeckPicture.Lay(lanes.Main.Count, lanes.Legends.Count, lanes.Wishes.Count);
            // Width and height sit big-endian at bytes 16 and 20 of the header chunk and must
            // match the layout for the deck's lane counts.
            Assert.Equal((layout.Width, layout.Height), (Big(png, 16), Big(png, 20)));
        }
        finally
        {
            // Runs even if an assertion fails, so no picture is left behind.
            if (pictures.Saved != null) File.Delete(pictures.Saved);
        }
    }

    [Fact]
    public void The_deck_preview_crosses_to_the_table_dressed_as_the_deck_and_comes_back_to_the_deck_manager()
    {
        using var game = new Game(servers);
        game.SignIn(servers.Account());
        UnityHost.Click("nav-decks");
        game.Until(() => UnityHost.Find("preview") != null, "the Deck Manager");
        var previewed = Game.Shell.DeckManager.Selected.Id;
        // The deck is dressed before the preview so the table can be checked for its playmat and
        // scenery.
        UnityHost.Click("mat-the-colosseum");
        UnityHost.Click("arena-sky-palace");

        UnityHost.Click("preview");

        game.Until(() => Table() != null && Table().Demo, "the demo table");
        var dressing = TableDressing.Of(UnityEngine.Object.FindObjectsByType<DuelPresenter>(FindObjectsSortMode.None).Single());
        // An enabled divider is taken as the deck's own playmat being laid.
        Assert.True(dressing.Divider.enabled, "the deck's own playmat is not laid");
        Assert.NotNull(dressing.NearScenery);
        UnityHost.Click("surface-leave");
        // Checking Shell for null first lets the wait pass over frames where no menu shell exists.
        game.Until(() => Game.Shell != null && Game.Shell.Showing == MenuScreen.DeckManager, "the Deck Manager after the preview");
        Assert.Equal(previewed, Game.Shell.DeckManager.Selected.Id);
    }

    [Fact]
    public void Decks_this_device_kept_before_accounts_are_offered_after_sign_in_and_imported()
    {
        var account = servers.Account();
        var old = new DeckDocument("kept-on-this-device", "Old Favourite");
        foreach (var card in new[] { "baseset-brave-squire", "baseset-blacksmith" }) old.MainDeck.Add(card);
        // The callback writes a deck file into the data folder's deck folder before the game
        // starts, as a device would have kept it.
        using var game = new Game(servers, data =>
        {
            Directory.CreateDirectory(Path.Combine(data, DeckStore.FolderName));
            File.WriteAllText(Path.Combine(data, DeckStore.FolderName, old.Id + DeckStore.Extension), old.Write());
        });
        game.SignIn(account);
        game.Until(() => UnityHost.Find("agree") != null, "the offer to import");
        Assert.Equal(MenuShell.ImportTitle, Text("title"));

        UnityHost.Click("agree");

        var store = Game.Shell.Decks;
        Assert.Equal("Old Favourite", store.Get(old.Id)?.Name);
        // After agreeing, the loose deck file is gone and the deck lives in the store.
        Assert.Empty(Directory.GetFiles(Path.Combine(game.Data, DeckStore.FolderName)));
        game.Until(() => store.Pending == 0, "the imported deck to reach the web server");
        var held = Task.Run(() => servers.Link(account).DecksAsync()).GetAwaiter().GetResult();
        Assert.Contains(held.Decks, deck => deck.Id == old.Id && deck.Name == "Old Favourite");
    }

    // The shown screen alone is on view: the transition to it has finished.
    private static bool Settled() =>
        Game.Shell.Screens.All(pair => (pair.Key == Game.Shell.Showing) == (pair.Value.resolvedStyle.display == DisplayStyle.Flex));

    /// <summary>
    /// Null while no duel table exists.
    /// </summary>
    private static DuelUi Table() => UnityEngine.Object.FindObjectsByType<DuelUi>(FindObjectsSortMode.None).FirstOrDefault();

    /// <summary>A card of the lane's kind that the deck being built does not hold.</summary>
    private static string Outside(DeckBuilderScreen builder, DeckLane lane) => builder.Guidance.Printings
        .Where(card => DeckBuilderScreen.LaneOf(card.Kind) == lane)
        .Select(card => card.Id.Value)
        .First(card => !builder.Editing.MainDeck.Contains(card) && !builder.Editing.NexusDeck.Contains(card));

    /// <summary>
    /// Wishes, and any lane other than Main or Legends, use the wish tile prefix.
    /// </summary>
    private static string Tile(DeckLane lane) => lane switch { DeckLane.Main => "main", DeckLane.Legends => "legend", _ => "wish" };

    private static string Rule(string header) => UnityHost.Find(header).Q<Label>("rule").text;

    private static string Count(string header) => UnityHost.Find(header).Q<Label>("count").text;

    /// <summary>
    /// Null when the element is missing or is not a text element.
    /// </summary>
    private static string Text(string name) => (UnityHost.Find(name) as TextElement)?.text;

    /// <summary>
    /// Reads four bytes as a big-endian integer; for example, 00 00 05 40 gives 1344.
    /// </summary>
    private static int Big(byte[] bytes, int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
}
