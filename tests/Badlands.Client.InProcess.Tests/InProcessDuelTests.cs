/*
 * Tests that play a real duel through the in-process session, which loads the native `badlands`
 * engine. Opening builds the JSON opening that InProcessDuelSession.Open reads, putting the first
 * two bot decks against each other under a seed. Move and PlayOut drive a duel to its end with a
 * fixed, simple policy. While they play, they append each submission to a JSON array in the form a
 * duel record uses. The replay test opens that record through InProcessReplay. Each session and
 * bot is disposed through `using`, and the recording session is closed before the replay opens.
 */
using System.Text.Json.Nodes;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Xunit;

namespace Badlands.Client.InProcess.Tests;

/// <summary>
/// A duel in this process, through the client's own session, bot and replay classes, over the engine loaded as
/// the native library `badlands`.
/// </summary>
public class InProcessDuelTests
{
    private const string CardSet = "baseset";

    /// <summary>An opening as 001 writes one: the first bot deck against the second.</summary>
    private static JsonObject Opening(long seed)
    {
        // Indexing assumes at least two bot decks: deck 0 plays seat One and deck 1 plays seat
        // Two.
        var decks = InProcessBot.Decks();
        JsonObject Deck(BotDeck deck) => new()
        {
            ["mainDeck"] = new JsonArray([.. deck.Main.Select(card => (JsonNode?)card)]),
            ["nexusDeck"] = new JsonArray([.. deck.Nexus.Select(card => (JsonNode?)card)]),
        };
        // The test below expects "untimed" to leave the duel with no running clock, so
        // Clock().Running is null.
        return new JsonObject
        {
            ["cards"] = new JsonArray(),
            ["cardSet"] = CardSet,
            ["playerOne"] = Deck(decks[0]),
            ["playerTwo"] = Deck(decks[1]),
            ["seed"] = seed,
            ["untimed"] = true,
        };
    }

    /// <summary>
    /// One plain move for <paramref name="seat"/>: attack when it may, else play a card, else end the turn; an
    /// attacked seat lets the attack through. Every question gets its first option. The accepted submission is
    /// added to <paramref name="record"/> as a duel record holds it.
    /// </summary>
    private static void Move(IDuelSession session, PlayerId seat, JsonArray record)
    {
        // The offer is read once, and its revision is written to the record. Choose on one of its
        // actions ties the submission to that offer.
        var offer = session.Actions(seat);
        // Preference order is an attack first, then a card or trap play, then ending the phase or
        // letting an attack through. The last step uses First, which throws if the offer holds
        // neither of those two, so the playout relies on one always being there.
        var chosen = offer.Actions.FirstOrDefault(each => each.Action is DuelAction.Attack)
            ?? offer.Actions.FirstOrDefault(each => each.Action is DuelAction.PlayCard or DuelAction.SetTrap)
            ?? offer.Actions.First(each => each.Action is DuelAction.EndPhase or DuelAction.LetAttackThrough);
        var submission = chosen.Choose();
        var answers = new JsonArray();
        // The loop goes on while the duel keeps asking and stops at the first outcome that is not
        // Asks. Every question is answered with its first option.
        while (session.Submit(submission) is Submitted.Asks asks)
        {
            // Each answer is a one-element array holding option index 0. For example, a play that
            // asks two questions records "answers": [[0],[0]].
            answers.Add(new JsonArray((JsonNode)0));
            submission = asks.Question.Answer(asks.Question.Options[0]);
        }
        record.Add(new JsonObject
        {
            ["revision"] = offer.Revision,
            ["player"] = seat.ToString(),
            ["action"] = offer.Actions.ToList().IndexOf(chosen),
            ["answers"] = answers,
        });
    }

    private static GameResult PlayOut(IDuelSession session, JsonArray record)
    {
        // The cap turns a duel that never ends into a failing test rather than a hang.
        for (var moves = 0; moves < 1000; moves++)
        {
            var acting = session.ToAct();
            if (acting.Result is not GameResult.Ongoing) return acting.Result;
            // While the result is Ongoing, ToAct is taken to name a seat, hence the null-forgiving
            // operator.
            Move(session, acting.ToAct!.Value, record);
        }
        throw new InvalidOperationException("the duel did not end in 1000 moves");
    }

    [Fact]
    public void An_opened_duel_is_read_and_played_to_a_winner_and_its_log_tells_each_seat_its_own()
    {
        using var session = InProcessDuelSession.Open(Opening(7).ToJsonString());

        // With seed 7, seat One acts first and both hands open at five cards. Seat Two, not
        // acting, is offered nothing but Concede.
        var view = session.View(PlayerId.One);
        Assert.Equal(PlayerId.One, view.ToAct);
        Assert.Equal(5, view.Own.Hand.Count);
        Assert.Equal(5, view.Opponent.HandCount);
        Assert.Equal(view.Own.Hand.Count, session.Spectate(PlayerId.One).Near.HandCount);
        Assert.Equal(PlayerId.Two, session.Revealed(PlayerId.Two).Controller);
        Assert.Null(session.Clock().Running);
        Assert.Equal([typeof(DuelAction.Concede)], session.Actions(PlayerId.Two).Actions.Select(each => each.Action.GetType()));

        // An empty array is passed because this test keeps no record of the moves.
        var won = Assert.IsType<GameResult.Won>(PlayOut(session, []));

        Assert.Null(session.ToAct().ToAct);
        // The loser is the seat that did not win, and its board's hp has fallen to zero or below.
        Assert.True(session.View(won.Player == PlayerId.One ? PlayerId.Two : PlayerId.One).Own.Board.Hp <= 0);
        // The log is read from seat Two's side. Seat One's draws from its main deck show up only
        // as HiddenCardMoved, never as a disclosed CardMoved with a known card.
        var log = Assert.IsType<Recount.Since>(session.EventsSince(0, PlayerId.Two));
        var ended = Assert.IsType<DisclosedEvent.GameEnded>(Assert.IsType<EventView.Disclosed>(log.Events[^1]).Event);
        Assert.Equal(won, ended.Result);
        Assert.Contains(log.Events, seen => seen is EventView.HiddenCardMoved { From: ZoneRef.MainDeck { Player: PlayerId.One } });
        Assert.DoesNotContain(log.Events, seen => seen is EventView.Disclosed { Event: DisclosedEvent.CardMoved { From: ZoneRef.MainDeck { Player: PlayerId.One } } });
        var watched = Assert.IsType<Recount.Since>(session.SpectatorEventsSince(0));
        Assert.Equal(log.Events.Count, watched.Events.Count);
        // Reading from the log's own revision gives nothing new, and asking past that revision is
        // refused rather than answered empty.
        Assert.Empty(Assert.IsType<Recount.Since>(session.EventsSince(log.Revision, PlayerId.One)).Events);
        Assert.IsType<Recount.Refused>(session.EventsSince(log.Revision + 1, PlayerId.One));
    }

    [Fact]
    public void A_played_creature_asks_for_its_army_slot_and_the_answer_places_it()
    {
        using var session = InProcessDuelSession.Open(Opening(7).ToJsonString());
        var creatures = session.View(PlayerId.One).Own.Hand.Where(card => card.Effective.Stats is not null).Select(card => card.Id).ToList();
        var offer = session.Actions(PlayerId.One);
        var play = offer.Actions.First(each => each.Action is DuelAction.PlayCard played && creatures.Contains(played.Card));

        // A creature play is not finished on submission: the engine first asks which army slot to
        // use.
        var asks = Assert.IsType<Submitted.Asks>(session.Submit(play.Choose()));
        Assert.IsType<Asking.ArmySlot>(asks.Question.Question.Asks);
        // The question carries the offer's revision, and only the accepted answer moves the duel
        // on by exactly one.
        Assert.Equal(offer.Revision, asks.Revision);
        var accepted = Assert.IsType<Submitted.Accepted>(session.Submit(asks.Question.Answer(asks.Question.Options[0])));

        Assert.Equal(offer.Revision + 1, accepted.Revision);
        var card = ((DuelAction.PlayCard)play.Action).Card;
        Assert.Equal(card, Assert.Single(session.View(PlayerId.One).Own.Board.Army).Id);
        // The placed creature shows in seat One's own army and in seat Two's view of its opponent.
        Assert.Equal(card, Assert.Single(session.View(PlayerId.Two).Opponent.Board.Army).Id);
    }

    [Fact]
    public void A_submission_from_an_offer_the_duel_has_moved_past_is_refused_as_stale()
    {
        using var session = InProcessDuelSession.Open(Opening(7).ToJsonString());
        var offer = session.Actions(PlayerId.One);
        Assert.IsType<Submitted.Accepted>(session.Submit(offer.Actions.First(each => each.Action is DuelAction.EndPhase).Choose()));

        // The EndPhase advanced the revision, so a second action from the same old offer is
        // refused as stale. The duel goes on with seat Two to act.
        var refused = Assert.IsType<Submitted.Refused>(session.Submit(offer.Actions.First(each => each.Action is DuelAction.Concede).Choose()));

        Assert.Equal(ProtocolRule.StaleRequest, refused.Rule);
        Assert.Equal(PlayerId.Two, session.ToAct().ToAct);
        Assert.IsType<GameResult.Ongoing>(session.ToAct().Result);
    }

    [Fact]
    public void The_catalogue_holds_every_card_the_bot_decks_name_under_one_fingerprint()
    {
        var catalogued = InProcessDuelSession.Catalogue("""{"cardSet":"baseset"}""");

        var printed = catalogued.Catalogue.Printings.Select(printing => printing.Id.Value).ToHashSet();
        Assert.All(InProcessBot.Decks().SelectMany(deck => deck.Main.Concat(deck.Nexus)), card => Assert.Contains(card, printed));
        Assert.NotEmpty(catalogued.Fingerprint);
        // Opening the same card set twice yields the same fingerprint. An unknown set name throws
        // rather than returning an empty catalogue.
        Assert.Equal(catalogued.Fingerprint, InProcessDuelSession.Catalogue("""{"cardSet":"baseset"}""").Fingerprint);
        Assert.Throws<BadlandsBoundaryException>(() => InProcessDuelSession.Catalogue("""{"cardSet":"no-such-set"}"""));
    }

    [Fact]
    public void A_bot_move_is_one_its_seat_was_offered_and_the_duel_takes_it()
    {
        using var session = InProcessDuelSession.Open(Opening(3).ToJsonString());
        using var bot = InProcessBot.Open(session, BotTier.Hard, PlayerId.One, 11);
        using var idle = InProcessBot.Open(session, BotTier.Easy, PlayerId.Two, 12);

        // The bot gives its move as an ordinal into its seat's offer plus one answer array per
        // question. The test replays it by hand, taking the first element of each answer as the
        // option index.
        var move = bot.Move();
        var offer = session.Actions(PlayerId.One);
        var submission = offer.Actions[move.Ordinal].Choose();
        var outcome = session.Submit(submission);
        foreach (var answer in move.Answers)
        {
            var asks = Assert.IsType<Submitted.Asks>(outcome);
            outcome = session.Submit(asks.Question.Answer(asks.Question.Options[answer[0]]));
        }

        Assert.IsType<Submitted.Accepted>(outcome);
        Assert.IsNotType<DuelAction.Concede>(offer.Actions[move.Ordinal].Action);
        // The idle bot's seat is not to act at this point, so asking it for a move throws.
        Assert.Throws<BadlandsBoundaryException>(() => idle.Move());
    }

    [Fact]
    public void A_recorded_duel_replays_frame_by_frame_to_its_result()
    {
        var opening = Opening(5);
        var submissions = new JsonArray();
        GameResult result;
        using (var session = InProcessDuelSession.Open(opening.ToJsonString())) result = PlayOut(session, submissions);
        // DeepClone is needed because a System.Text.Json node already attached to a parent cannot
        // be added under another.
        var record = new JsonObject { ["cardSet"] = CardSet, ["opening"] = opening.DeepClone(), ["submissions"] = submissions.DeepClone() };

        var opened = Assert.IsType<ReplayOpening.Opened>(InProcessReplay.Open(CardSet, record.ToJsonString(), PlayerId.One));
        using var replay = opened.Replay;
        var frames = new List<ReplayFrame>();
        while (replay.Next() is ReplayFrame frame) frames.Add(frame);

        // There is one frame for the opening plus one per recorded submission. For example, 40
        // submissions give 41 frames.
        Assert.Equal(submissions.Count + 1, replay.FrameCount);
        Assert.Equal(replay.FrameCount, frames.Count);
        Assert.Equal(5, frames[0].View.Near.Own.Hand.Count);
        Assert.Equal(result, frames[^1].View.Result);
        Assert.IsType<DisclosedEvent.GameEnded>(Assert.IsType<EventView.Disclosed>(frames[^1].Events[^1]).Event);
        // After every frame has been read, Progress reports the frames read and the frames in
        // total as equal.
        Assert.Equal((replay.FrameCount, replay.FrameCount), InProcessReplay.Progress());

        // Pointing the first submission at action ordinal 99 makes the record unreplayable.
        // Opening it then reports OutOfDate with DoesNotReplay instead of throwing.
        submissions[0]!["action"] = 99;
        record["submissions"] = submissions.DeepClone();
        var stale = Assert.IsType<ReplayOpening.OutOfDate>(InProcessReplay.Open(CardSet, record.ToJsonString(), PlayerId.One));
        Assert.Equal(ReplayStaleness.DoesNotReplay, stale.Reason);
    }
}
