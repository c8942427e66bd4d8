using System.Text.Json.Nodes;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.Stubs;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;
using Xunit;

// The stand-in engine is one process-wide player loop, so the tests take it in turn.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Badlands.Unity.Presentation.Tests;

/// <summary>
/// The duel table, its screen and the scene crossing, through 008's own classes as a scene joins them, on the
/// Unity stand-in, with a duel from the engine stand-in.
/// </summary>
public class PresentationTests
{
    private const string CardSet = "baseset";

    /// <summary>The folder this part ships beside its sources.</summary>
    private static readonly string Part = PartFolder();

    private static string PartFolder([System.Runtime.CompilerServices.CallerFilePath] string source = "")
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(source) ?? "" })
            for (var at = new DirectoryInfo(start); at != null; at = at.Parent)
            {
                var part = Path.Combine(at.FullName, "008_BadlandsUnityPresentation");
                if (Directory.Exists(part)) return part;
            }
        throw new DirectoryNotFoundException("no 008_BadlandsUnityPresentation above " + AppContext.BaseDirectory);
    }

    /// <summary>A scene the tests stand in: the one <paramref name="build"/> makes, entered at once.</summary>
    private static void Enter(string scene, Action build)
    {
        if (!UnityHost.ResourceFolders.Contains(Path.Combine(Part, "Resources")))
            UnityHost.ResourceFolders.Add(Path.Combine(Part, "Resources"));
        UnityHost.RegisterScene(scene, build);
        UnityHost.Start(scene, typeof(DuelPresenter).Assembly);
    }

    /// <summary>The first bot deck against the second, untimed.</summary>
    private static InProcessDuelSession Duel()
    {
        var decks = InProcessBot.Decks();
        JsonObject Deck(BotDeck deck) => new()
        {
            ["mainDeck"] = new JsonArray([.. deck.Main.Select(card => (JsonNode?)card)]),
            ["nexusDeck"] = new JsonArray([.. deck.Nexus.Select(card => (JsonNode?)card)]),
        };
        var opening = new JsonObject
        {
            ["cards"] = new JsonArray(),
            ["cardSet"] = CardSet,
            ["playerOne"] = Deck(decks[0]),
            ["playerTwo"] = Deck(decks[1]),
            ["seed"] = 7,
            ["untimed"] = true,
        };
        return InProcessDuelSession.Open(opening.ToJsonString());
    }

    private static CardCatalogue Catalogue() =>
        InProcessDuelSession.Catalogue(new JsonObject { ["cardSet"] = CardSet }.ToJsonString()).Catalogue;

    private static IEnumerable<CardEntity> CardsIn(DuelPresenter board, PlayerId owner, ZoneKind kind) =>
        board.Group(owner, kind)?.Zones.SelectMany(zone => zone.Cards) ?? [];

    /// <summary>Takes one of the standing offer's actions, answering any question with its first option.</summary>
    private static void Play(DuelPresenter board, OfferedAction action)
    {
        board.Take(action);
        while (board.Question is { } asked) board.Answer(asked.Options[0]);
    }

    [Fact]
    public void PresenterDrawsTheSeatsViewAndMovesCardsAsTheDuelGoesOn()
    {
        using var session = Duel();
        var catalogue = Catalogue();
        DuelPresenter board = null!;
        Enter("Table", () => board = new GameObject("table").AddComponent<DuelPresenter>());

        board.Refresh(session, PlayerId.One, catalogue);

        // Every card the seat holds in hand is a card object in its hand zone, drawn as the card it is.
        var view = session.View(PlayerId.One);
        var hand = CardsIn(board, PlayerId.One, ZoneKind.Hand).ToList();
        Assert.Equal(view.Own.Hand.Select(card => (CardInstanceId?)card.Id), hand.Select(card => card.Id));
        Assert.All(hand, card =>
        {
            Assert.NotNull(card.GetComponent<BoxCollider>());
            Assert.NotNull(card.GetComponent<CardModel>());
        });
        // The opponent's hand is there as blanks, one a card.
        Assert.Equal(view.Opponent.HandCount, CardsIn(board, PlayerId.Two, ZoneKind.Hand).Count());

        // A card played from the hand leaves it for the army, and the event log says so.
        var play = board.Offer!.Actions.First(offered => offered.Action is DuelAction.PlayCard played
            && hand.Any(card => card.Id == played.Card && card.Printing?.Kind == CardKind.Creature));
        var played = ((DuelAction.PlayCard)play.Action).Card;
        var heard = board.History.Count;
        Play(board, play);
        board.Refresh();

        Assert.DoesNotContain(CardsIn(board, PlayerId.One, ZoneKind.Hand), card => card.Id == played);
        Assert.Contains(CardsIn(board, PlayerId.One, ZoneKind.Army), card => card.Id == played);
        Assert.Contains(board.History.Skip(heard), happened => happened is EventView.Disclosed
        {
            Event: DisclosedEvent.CardMoved { Card: var moved, To: ZoneRef.Army }
        } && moved == played);
        // What the move's view was drawn with is the events that led to it, each heard once.
        Assert.Equal(board.History.Skip(heard), board.Since!);
    }

    [Fact]
    public void ThePhaseLabelIsFittedAnewToANewNameList()
    {
        var phase = new Label();
        var fitting = new PhaseTransition(null!, phase, new Label(), 100f);

        // At the stylesheet's 12px a glyph is 6.6px wide: thirty take 198px, shrunk to fit 100px.
        fitting.Fit([new string('a', 30)]);
        Assert.Equal(6f, phase.style.fontSize.value.value);

        // Twenty take 132px at the stylesheet size, whatever the earlier list shrank the font to.
        fitting.Fit([new string('b', 20)]);
        Assert.Equal(9f, phase.style.fontSize.value.value);
        Assert.Equal(102f, phase.style.minWidth.value.value);
    }

    [Fact]
    public void TheScreenOpensOverTheTableAndAClickedActionReachesThePresenter()
    {
        using var session = Duel();
        var catalogue = Catalogue();
        DuelPresenter board = null!;
        DuelUi ui = null!;
        var view = UnityHost.LoadUxml(Path.Combine(Part, "UI", "screens", "Duel.uxml"));
        var turn = UnityHost.LoadUxml(Path.Combine(Part, "UI", "components", "DuelTurnStrip.uxml"));
        Enter("Duel", () =>
        {
            board = new GameObject("table").AddComponent<DuelPresenter>();
            // The turn strip is the table's own chrome, a document under the board.
            var strip = new GameObject("turn strip");
            strip.transform.SetParent(board.transform, false);
            strip.AddComponent<UIDocument>().visualTreeAsset = turn;
            strip.AddComponent<DuelTurnLabel>();
            var surface = new GameObject("duel ui");
            surface.AddComponent<UIDocument>().visualTreeAsset = view;
            ui = surface.AddComponent<DuelUi>();
            ui.Read(board, null);
        });
        board.Refresh(session, PlayerId.One, catalogue);
        UnityHost.Step();

        Assert.NotNull(ui.Screen);
        Assert.NotNull(UnityHost.Find(DuelScreen.NearHitPointsName));

        // Ending the phase is offered on the strip's own button; clicking it hands the action to the presenter,
        // which submits it, so the duel moves on past the offer that was standing.
        var standing = board.Offer!;
        Assert.Contains(standing.Actions, offered => offered.Action is DuelAction.EndPhase);
        var revision = session.ToAct().Revision;
        UnityHost.Click(DuelScreen.EndPhaseName);
        board.Refresh();

        Assert.True(session.ToAct().Revision > revision);
        Assert.NotSame(standing, board.Offer);
    }

    [Fact]
    public void TheCrossingEntersASceneUnderItsPlateAndReturns()
    {
        var plate = UnityHost.LoadUxml(Path.Combine(Part, "UI", "components", "CrossingPlate.uxml"));
        UnityHost.RegisterScene("Menus", () => new GameObject("menus"));
        UnityHost.RegisterScene("Staged", () => new GameObject("staged"));
        // The cover lives across scene loads, as the crossing's own host does.
        Enter("Crossing", () => UnityEngine.Object.DontDestroyOnLoad(new GameObject("cover").AddComponent<UIDocument>().gameObject));
        var cover = UnityHost.Roots().First();
        Scene arrived = default;
        SceneCrossing.Arrived += scene => arrived = scene;
        using var scenes = new UnityScenes();
        using var crossing = new SceneCrossing(scenes, new CrossingPlate(cover, plate));

        crossing.Enter("Staged", new CrossingSide("near", null), new CrossingSide("far", null));
        Assert.True(crossing.Up);
        Assert.True(UnityHost.RunUntil(() => { crossing.Tick(1f / 60f); return arrived.name == "Staged"; }), string.Join("\n", UnityHost.Errors));
        Assert.Equal("Staged", SceneManager.GetActiveScene().name);
        // The scene was swapped under the plate, which stays over the screen until the scene is ready.
        Assert.True(crossing.Covering);
        // The scene says it is ready, and the cover comes off.
        SceneCrossing.Ready();
        Assert.True(UnityHost.RunUntil(() => { crossing.Tick(1f / 60f); return crossing.Idle; }));

        crossing.Return("Menus");
        Assert.True(UnityHost.RunUntil(() => { crossing.Tick(1f / 60f); return SceneManager.GetActiveScene().name == "Menus"; }));
        Assert.True(UnityHost.RunUntil(() => { crossing.Tick(1f / 60f); return crossing.Idle; }));
    }

    [Fact]
    public void AReturnAskedForWhenAnEntryFailsIsCarriedOut()
    {
        var plate = UnityHost.LoadUxml(Path.Combine(Part, "UI", "components", "CrossingPlate.uxml"));
        UnityHost.RegisterScene("Menus", () => new GameObject("menus"));
        Enter("Failing", () => UnityEngine.Object.DontDestroyOnLoad(new GameObject("cover").AddComponent<UIDocument>().gameObject));
        var cover = UnityHost.Roots().First();
        using var scenes = new UnityScenes();
        using var crossing = new SceneCrossing(scenes, new CrossingPlate(cover, plate));
        Action back = () => crossing.Return("Menus");
        SceneCrossing.Failed += back;
        try
        {
            // No scene is registered by this name, so the entry fails at once, and its handler goes back.
            crossing.Enter("Nowhere", new CrossingSide("near", null), new CrossingSide("far", null));
            Assert.True(UnityHost.RunUntil(() => { crossing.Tick(1f / 60f); return SceneManager.GetActiveScene().name == "Menus"; }));
        }
        finally
        {
            SceneCrossing.Failed -= back;
        }
    }
}
