/*
 * Tests that check RemoteDuelSession against a scripted channel. The channel hands back queued
 * JSON answers in order and keeps every message the session sends. Each session call is one
 * Exchange, so a test's calls must follow its script exactly. The first answer is always
 * DuelOpened, which RemoteDuelSession.Open takes, so Sent[1] is the first call made after opening.
 * The assertions cover both sides: answers decoded into wire records, and calls encoded into the
 * exact JSON text the engine reads.
 */
using Badlands.Client;
using Badlands.Client.Remote;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Xunit;

namespace Badlands.Client.Tests;

/// <summary>
/// The duel protocol as a remote session speaks it: each call encoded as the engine reads it, each answer
/// decoded into the wire records.
/// </summary>
public class DuelProtocolTests
{
    /// <summary>A channel that answers from a script and keeps what it was sent.</summary>
    private sealed class ScriptedChannel(params string[] answers) : IDuelChannel
    {
        /// <summary>
        /// Answers come back first in, first out. A call beyond the end of the script makes Dequeue
        /// throw InvalidOperationException.
        /// </summary>
        private readonly Queue<string> answers = new(answers);

        public List<string> Sent { get; } = [];

        public bool Disposed { get; private set; }

        public string Exchange(string message)
        {
            // The message is recorded before dequeuing, so Sent holds it even when the script has
            // run out.
            Sent.Add(message);
            return answers.Dequeue();
        }

        public void Dispose() => Disposed = true;
    }

    private const string Opened = """{"type":"DuelOpened","duel":7}""";

    [Fact]
    public void An_offered_action_and_its_question_are_submitted_at_the_offer_revision()
    {
        var channel = new ScriptedChannel(
            Opened,
            """{"type":"Offered","revision":4,"actions":[{"type":"Concede"},{"type":"PlayCard","card":12},{"type":"Attack","attacker":3,"target":null}]}""",
            """{"type":"Asked","revision":4,"question":{"stage":"Placement","asks":{"type":"ArmySlot"},"options":[{"type":"OfferedPosition","position":0},{"type":"OfferedPosition","position":1}]}}""",
            """{"type":"Accepted","revision":5}""");
        using var session = RemoteDuelSession.Open(channel, "{}");

        ActionOffer offer = session.Actions(PlayerId.Two);
        Assert.Equal(4, offer.Revision);
        Assert.Equal(new CardInstanceId(12), Assert.IsType<DuelAction.PlayCard>(offer.Actions[1].Action).Card);
        Assert.Null(Assert.IsType<DuelAction.Attack>(offer.Actions[2].Action).Target);

        var asks = Assert.IsType<Submitted.Asks>(session.Submit(offer.Actions[1].Choose()));
        Assert.IsType<Asking.ArmySlot>(asks.Question.Question.Asks);
        var accepted = session.Submit(asks.Question.Answer(asks.Question.Options[1]));

        Assert.Equal(5, Assert.IsType<Submitted.Accepted>(accepted).Revision);
        // The envelope and the submit request both carry version 19. Player Two is written as the
        // name "Two", not as a number.
        Assert.Equal("""{"Version":19,"Call":{"type":"Actions","player":"Two"}}""", channel.Sent[1]);
        // "action" is the ordinal in the offer, so 1 picks PlayCard. The first submission has no
        // answers yet.
        Assert.Equal("""{"Version":19,"Call":{"type":"Submit","request":{"version":19,"revision":4,"player":"Two","action":1,"answers":[]}}}""", channel.Sent[2]);
        // The answer resubmits the same action at the offer's revision 4, even though a question
        // came in between. [[1]] selects Options[1], the second army position.
        Assert.Equal("""{"Version":19,"Call":{"type":"Submit","request":{"version":19,"revision":4,"player":"Two","action":1,"answers":[[1]]}}}""", channel.Sent[3]);
    }

    [Fact]
    public void A_forced_choice_is_the_one_action_besides_conceding()
    {
        var channel = new ScriptedChannel(
            Opened,
            """{"type":"Offered","revision":2,"actions":[{"type":"Concede"},{"type":"Pass"}]}""",
            """{"type":"Offered","revision":2,"actions":[{"type":"Concede"},{"type":"Pass"},{"type":"EndPhase"}]}""");
        using var session = RemoteDuelSession.Open(channel, "{}");

        ActionOffer forced = session.Actions(PlayerId.One);
        // When Concede and Pass are the only actions, Pass is forced and returned as the very
        // instance from the offer. Once a third action such as EndPhase appears, no choice is
        // forced.
        Assert.Same(forced.Actions[1], ForcedChoice.Of(forced));
        Assert.True(ForcedChoice.IsWindowPass(forced, PromptSort.Window));
        Assert.Null(ForcedChoice.Of(session.Actions(PlayerId.One)));
    }

    [Fact]
    public void An_event_log_decodes_into_disclosed_and_hidden_events()
    {
        var channel = new ScriptedChannel(
            Opened,
            """
            {"type":"Recounted","revision":9,"events":[
              {"type":"Disclosed","event":{"type":"CardMoved","card":5,"from":{"type":"Hand","player":"One"},"to":{"type":"Army","player":"One"},"position":0,"cast":true}},
              {"type":"Disclosed","event":{"type":"PlayerHpChanged","player":"Two","delta":-3,"cause":"Damage","source":5,"statusType":null,"damageType":"Battle"}},
              {"type":"HiddenCardMoved","from":{"type":"MainDeck","player":"Two"},"to":{"type":"Hand","player":"Two"}},
              {"type":"Disclosed","event":{"type":"GameEnded","result":{"type":"Won","player":"One"}}}
            ]}
            """,
            """{"type":"Refused","revision":9,"rule":"StaleRequest","detail":"the log starts at 0"}""");
        using var session = RemoteDuelSession.Open(channel, "{}");

        var since = Assert.IsType<Recount.Since>(session.EventsSince(0, PlayerId.One));
        var moved = Assert.IsType<DisclosedEvent.CardMoved>(Assert.IsType<EventView.Disclosed>(since.Events[0]).Event);
        // The zone is compared with a freshly built ZoneRef, so zones compare by value.
        Assert.Equal(new ZoneRef.Army { Player = PlayerId.One }, moved.To);
        var hurt = Assert.IsType<DisclosedEvent.PlayerHpChanged>(Assert.IsType<EventView.Disclosed>(since.Events[1]).Event);
        // The tuple checks the delta, cause and nullable source card in one equality.
        Assert.Equal((-3, HpChangeCause.Damage, (CardInstanceId?)new CardInstanceId(5)), (hurt.Delta, hurt.Cause, hurt.Source));
        Assert.IsType<EventView.HiddenCardMoved>(since.Events[2]);
        var ended = Assert.IsType<DisclosedEvent.GameEnded>(Assert.IsType<EventView.Disclosed>(since.Events[3]).Event);
        Assert.Equal(PlayerId.One, Assert.IsType<GameResult.Won>(ended.Result).Player);

        // A Refused answer is decoded into Recount.Refused and returned, not thrown. Sent[2] shows
        // the revision -1 passed through unchanged.
        var refused = Assert.IsType<Recount.Refused>(session.SpectatorEventsSince(-1));
        Assert.Equal(ProtocolRule.StaleRequest, refused.Rule);
        Assert.Equal("""{"Version":19,"Call":{"type":"SpectatorEventsSince","revision":-1}}""", channel.Sent[2]);
    }

    [Fact]
    public void Answers_outside_a_call_arms_are_protocol_faults()
    {
        var channel = new ScriptedChannel(
            Opened,
            """{"type":"Unreadable","detail":"no such call"}""",
            """{"type":"Accepted","revision":1}""",
            """{"type":"Acting","revision":1,"toAct":"One","result":{"type":"Ongoing"},"extra":1}""",
            """{"type":"BoundaryFailure","detail":"the duel is closed"}""",
            "not json");
        using var session = RemoteDuelSession.Open(channel, "{}");

        // Each call below consumes the next scripted answer in turn. An Unreadable answer becomes
        // a protocol exception that carries its detail.
        Assert.Contains("no such call", Assert.Throws<BadlandsProtocolException>(() => session.ToAct()).Message);
        // Accepted is a real answer, but not one that Clock can receive, so it counts as a
        // protocol fault.
        Assert.Throws<BadlandsProtocolException>(() => session.Clock());
        // An Acting answer with an unexpected "extra" field is rejected rather than read with the
        // field ignored.
        Assert.Throws<BadlandsProtocolException>(() => session.ToAct());
        // BoundaryFailure gets its own exception type, distinct from protocol faults, and keeps
        // its detail.
        Assert.Contains("the duel is closed", Assert.Throws<BadlandsBoundaryException>(() => session.ToAct()).Message);
        // Text that is not JSON at all is a protocol fault.
        Assert.Throws<BadlandsProtocolException>(() => session.ToAct());
    }

    [Fact]
    public void A_refused_opening_disposes_the_channel()
    {
        var channel = new ScriptedChannel("""{"type":"BoundaryFailure","detail":"no such card set"}""");

        Assert.Throws<BadlandsBoundaryException>(() => RemoteDuelSession.Open(channel, "{}"));
        // When opening fails, the session never exists to own the channel, so Open disposes the
        // channel itself before throwing.
        Assert.True(channel.Disposed);
    }
}
