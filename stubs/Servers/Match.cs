// Stands in for the game's servers: one match on the game server — its two chairs, the coin toss, the engine duel
// it relays `Play` to, the bot that plays a chair nobody takes, dropped seats and their return, and the finished
// duel it hands to the web side with its record.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.WebClient;

namespace Badlands.Servers;

internal sealed class Match(GameServer server, long id, bool rated) : IDisposable
{
    /// <summary>How long a dropped seat has to come back before it is taken as abandoned.</summary>
    public static readonly TimeSpan ReturnWithin = TimeSpan.FromSeconds(60);

    /// <summary>How long the caller has to call the coin before heads is called for it (008's CoinToss).</summary>
    public static readonly TimeSpan CallWindow = TimeSpan.FromSeconds(10);

    /// <summary>How long a match may wait for its seats before it ends as never started.</summary>
    public static readonly TimeSpan NeverStartedAfter = TimeSpan.FromMinutes(5);

    private static readonly string[] SpectatorCalls = ["ToAct", "Clock", "Spectate", "SpectatorEventsSince"];

    private sealed class Chair
    {
        public string? Account;
        public DecklistDocument? Deck;
        public string? Sleeve, Playmat, Arena;
        public Connection? Holder;
        public DateTimeOffset? AwaySince;
        public long? Bot;
        public bool Taken => Deck != null;
    }

    private readonly object gate = new();
    private readonly Chair[] chairs = [new(), new()];
    private readonly DateTimeOffset created = DateTimeOffset.UtcNow;
    private DateTimeOffset? firstTakenAt, startedAt, calledAt;
    private long? duel;
    private bool ended;
    private int watchers;
    private PlayerId caller, chooser;
    private CoinFace? call;

    public long Id { get; } = id;

    public bool Ended { get { lock (gate) return ended; } }

    public void Reserve(PlayerId seat, string account) => chairs[(int)seat].Account = account;

    // ----- seats -----

    /// <summary>Seats a connection: at the named chair (a ticket's), at the chair its account already holds (a
    /// return), or at a free one.</summary>
    public (PlayerId? Seat, ServerResponse? Refusal) Take(Connection holder, string? account, PlayerId? wanted,
        DecklistDocument deck, string? sleeve, string? playmat, string? arena)
    {
        FinishedDuel? handOff = null;
        try
        {
            lock (gate)
            {
                if (ended) return (null, GameServer.Refused(ServerRule.SeatEnded, "match " + Id + " has ended"));
                int? at = wanted is { } seat ? (int)seat
                    : Array.FindIndex(chairs, chair => chair.Account == account && chair.Bot == null) is var mine and >= 0 ? mine
                    : Array.FindIndex(chairs, chair => chair.Account == null) is var free and >= 0 ? free
                    : null;
                if (at is not { } index || chairs[index].Bot != null)
                    return (null, GameServer.Refused(ServerRule.ServerFull, "both seats of match " + Id + " are taken"));
                var chair = chairs[index];
                if (!chair.Taken)
                {
                    chair.Account ??= account;
                    chair.Deck = deck;
                    chair.Sleeve = sleeve;
                    chair.Playmat = playmat;
                    chair.Arena = arena;
                    firstTakenAt ??= DateTimeOffset.UtcNow;
                }
                chair.Holder = holder;
                chair.AwaySince = null;
                server.Log($"[game] {chair.Account} took seat {(PlayerId)index} of match {Id}");
                if (duel == null && chairs.All(each => each.Taken)) handOff = Open();
                return ((PlayerId)index, null);
            }
        }
        finally
        {
            if (handOff != null) server.World.Finished(handOff);
        }
    }

    public void Left(Connection holder, PlayerId seat)
    {
        lock (gate)
        {
            var chair = chairs[(int)seat];
            if (chair.Holder != holder) return;
            chair.Holder = null;
            if (duel != null && !ended) chair.AwaySince = DateTimeOffset.UtcNow;
        }
    }

    public bool Watch()
    {
        lock (gate)
        {
            if (duel == null) return false;
            watchers++;
            return true;
        }
    }

    public void Unwatch()
    {
        lock (gate) watchers--;
    }

    public SeatHeld? HeldBy(string account)
    {
        lock (gate)
        {
            if (ended) return null;
            int at = Array.FindIndex(chairs, chair => chair.Account == account && chair.Bot == null);
            return at < 0 ? null : new SeatHeld(Id, (PlayerId)at, chairs[at].Holder != null, chairs[1 - at].Account);
        }
    }

    public LiveMatch? Live()
    {
        long handle;
        (PlayerId, string)[] seats;
        DateTimeOffset started;
        lock (gate)
        {
            if (duel is not { } open || ended || startedAt is not { } at) return null;
            handle = open;
            started = at;
            seats = chairs.Select((chair, index) => ((PlayerId)index, chair.Account!)).ToArray();
        }
        var view = server.Engine.Call(handle, new JsonObject { ["type"] = "Spectate", ["player"] = "One" })["view"];
        int Hp(string side) => view?[side]?["board"]?["hp"]?.GetValue<int>() ?? 0;
        return new LiveMatch(Id, started, [(seats[0].Item1, seats[0].Item2, Hp("near")), (seats[1].Item1, seats[1].Item2, Hp("far"))]);
    }

    public ServerResponse Seating()
    {
        string?[] accounts = new string?[2];
        Chair[] read = new Chair[2];
        long?[] away = new long?[2];
        lock (gate)
        {
            for (int at = 0; at < 2; at++)
            {
                var chair = chairs[at];
                read[at] = new Chair { Account = chair.Account, Sleeve = chair.Sleeve, Playmat = chair.Playmat, Arena = chair.Arena, Bot = chair.Bot };
                accounts[at] = chair.Taken ? chair.Account : null;
                if (chair.AwaySince is { } since && !ended)
                    away[at] = (long)Math.Max(0, (ReturnWithin - (DateTimeOffset.UtcNow - since)).TotalMilliseconds);
            }
        }
        // The web side is asked outside this match's lock: it asks matches things under its own.
        var dress = accounts.Select(account => account == null ? null : server.World.Dress(account)).ToArray();
        SeatRank? Rank(int at) => dress[at] is { } shown ? new SeatRank { Tier = shown.Rank.Tier, Division = shown.Rank.Division } : null;
        return new ServerResponse.Seating
        {
            One = accounts[0], Two = accounts[1],
            OneSleeve = read[0].Sleeve, TwoSleeve = read[1].Sleeve,
            OneRank = Rank(0), TwoRank = Rank(1),
            OneAvatar = dress[0]?.Avatar, TwoAvatar = dress[1]?.Avatar,
            OnePlaymat = read[0].Playmat, TwoPlaymat = read[1].Playmat,
            OneArena = read[0].Arena, TwoArena = read[1].Arena,
            OneReconnectMillis = away[0], TwoReconnectMillis = away[1],
        };
    }

    // ----- the coin toss -----

    public ServerResponse Toss()
    {
        lock (gate) return duel == null ? NotYet() : Tossed();
    }

    public ServerResponse Call(PlayerId seat, CoinFace face)
    {
        lock (gate)
        {
            if (duel == null) return NotYet();
            if (seat != caller) return GameServer.Refused(ServerRule.NotYourTurn, "seat " + caller + " calls this toss");
            Settle();
            if (call == null) Called(face, DateTimeOffset.UtcNow);
            return Tossed();
        }
    }

    private static ServerResponse NotYet() => GameServer.Refused(ServerRule.NotYourTurn, "the toss comes once both seats are taken");

    /// <summary>A caller who lets the window pass has heads called for it.</summary>
    private void Settle()
    {
        if (call == null && startedAt is { } opened && DateTimeOffset.UtcNow - opened >= CallWindow)
            Called(CoinFace.Heads, opened + CallWindow);
    }

    /// <summary>The call stands, and the duel hears where the coin landed: on the face that gives the chooser the
    /// choice (008's CoinToss.Landed), so the chooser is offered the turn order.</summary>
    private void Called(CoinFace face, DateTimeOffset at)
    {
        call = face;
        calledAt = at;
        server.Engine.Land(duel!.Value, caller == chooser ? face : face == CoinFace.Heads ? CoinFace.Tails : CoinFace.Heads);
    }

    /// <summary>The coin lands for the chooser: on the caller's face when the caller chooses, on the other face when
    /// not.</summary>
    private ServerResponse.Tossed Tossed()
    {
        Settle();
        var now = DateTimeOffset.UtcNow;
        return new ServerResponse.Tossed
        {
            Caller = caller,
            Chooser = chooser,
            Call = call,
            MillisToCall = call == null ? (long)Math.Max(0, (CallWindow - (now - startedAt!.Value)).TotalMilliseconds) : 0,
            MillisSinceCall = calledAt is { } at ? (long)(now - at).TotalMilliseconds : null,
        };
    }

    // ----- the duel -----

    public ServerResponse Play(PlayerId? seat, JsonNode request)
    {
        long handle;
        lock (gate)
        {
            if (duel is not { } open) return GameServer.Refused(ServerRule.ServerStarting, "match " + Id + " has not started yet");
            handle = open;
        }
        var asked = request["Call"];
        string? type = asked?["type"]?.GetValue<string>();
        string? player = (asked?["player"] ?? asked?["request"]?["player"])?.GetValue<string>();
        if (seat == null ? !SpectatorCalls.Contains(type) : player != null && player != seat.ToString())
            return GameServer.Refused(ServerRule.NotYourTurn, seat == null ? "a watcher only watches" : "this connection plays seat " + seat);
        return new ServerResponse.Played { Response = JsonNode.Parse(server.Engine.Respond(handle, request.ToJsonString()))! };
    }

    /// <summary>Opens the engine duel once both chairs are taken; the toss opens with it. Seat One calls the coin, and
    /// the coin (at random) makes either seat the chooser, which the duel waits on for the turn order.</summary>
    private FinishedDuel? Open()
    {
        caller = PlayerId.One;
        chooser = (PlayerId)RandomNumberGenerator.GetInt32(2);
        var opening = new JsonObject
        {
            ["cards"] = new JsonArray(),
            ["cardSet"] = server.Engine.CardSet,
            ["playerOne"] = Decklist(chairs[0].Deck!),
            ["playerTwo"] = Decklist(chairs[1].Deck!),
            ["seed"] = RandomNumberGenerator.GetInt32(int.MaxValue),
            ["untimed"] = true,
            ["toss"] = new JsonObject { ["caller"] = caller.ToString(), ["chooser"] = chooser.ToString() },
        };
        try
        {
            duel = server.Engine.Open(opening);
        }
        catch (InvalidOperationException refused)
        {
            server.Log($"[game] match {Id} could not open its duel: {refused.Message}");
            return Finish(DuelEnding.NeverStarted);
        }
        startedAt = DateTimeOffset.UtcNow;
        foreach (var chair in chairs)
        {
            if (chair.Holder == null && chair.Bot == null) chair.AwaySince = startedAt;
        }
        for (int at = 0; at < 2; at++)
            if (chairs[at].Bot is not null) chairs[at].Bot = server.Engine.BotOpen(duel.Value, (PlayerId)at, RandomNumberGenerator.GetInt32(int.MaxValue));
        server.Log($"[game] match {Id} began: {chairs[0].Account} against {chairs[1].Account}; {caller} calls the coin");
        return null;
    }

    private static JsonObject Decklist(DecklistDocument deck) => new()
    {
        ["mainDeck"] = new JsonArray(deck.MainDeck.Select(card => (JsonNode)card).ToArray()),
        ["nexusDeck"] = new JsonArray(deck.NexusDeck.Select(card => (JsonNode)card).ToArray()),
    };

    private JsonObject Acting() => server.Engine.Call(duel!.Value, new JsonObject { ["type"] = "ToAct" });

    /// <summary>One beat of the server's clock; true once the match is over and nothing holds it any more.</summary>
    public bool Beat()
    {
        FinishedDuel? handOff = null;
        try
        {
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                if (ended)
                {
                    if (chairs.Any(chair => chair.Holder != null) || watchers > 0) return false;
                    Dispose();
                    return true;
                }
                if (duel == null)
                {
                    int free = Array.FindIndex(chairs, chair => chair.Account == null);
                    if (firstTakenAt is { } first && now - first >= server.BotAfter && free >= 0) handOff = BotSits(free);
                    else if (now - created >= NeverStartedAfter) handOff = Finish(DuelEnding.NeverStarted);
                    return false;
                }
                var acting = Acting();
                if (acting["result"]?["type"]?.GetValue<string>() != "Ongoing")
                {
                    handOff = Finish(DuelEnding.Decided);
                    return false;
                }
                var gone = Enumerable.Range(0, 2).Where(at => chairs[at].AwaySince is { } since && now - since >= ReturnWithin).ToList();
                if (gone.Count == 2)
                {
                    handOff = Finish(DuelEnding.AbandonedByBoth);
                    return false;
                }
                if (gone.Count == 1)
                {
                    Concede((PlayerId)gone[0]);
                    handOff = Finish(DuelEnding.AbandonedByOne);
                    return false;
                }
                Settle();
                if (call == null && chairs[(int)caller].Bot != null && now - startedAt!.Value >= TimeSpan.FromSeconds(1))
                    Called(RandomNumberGenerator.GetInt32(2) == 0 ? CoinFace.Heads : CoinFace.Tails, now);
                if (call != null && acting["toAct"] is JsonValue toAct && chairs[(int)Enum.Parse<PlayerId>(toAct.GetValue<string>())].Bot is { } bot)
                    BotMoves(bot, toAct.GetValue<string>(), acting["revision"]!.GetValue<int>());
                return false;
            }
        }
        finally
        {
            if (handOff != null) server.World.Finished(handOff);
        }
    }

    private FinishedDuel? BotSits(int at)
    {
        var decks = server.Engine.BotDecks();
        var deck = decks[RandomNumberGenerator.GetInt32(decks.Count)];
        var chair = chairs[at];
        chair.Account = deck["name"]!.GetValue<string>() + " (bot)";
        chair.Deck = new DecklistDocument { MainDeck = World.Strings(deck["main"]), NexusDeck = World.Strings(deck["nexus"]) };
        chair.Bot = 0;
        server.Log($"[game] the engine's bot takes seat {(PlayerId)at} of match {Id} with {deck["name"]}");
        return Open();
    }

    private void BotMoves(long bot, string seat, int revision)
    {
        var move = server.Engine.BotMove(bot);
        if (move["type"]?.GetValue<string>() != "BotMove") return;
        Submit(seat, revision, move["ordinal"]!.GetValue<int>(), move["answers"]?.DeepClone() ?? new JsonArray());
    }

    /// <summary>A seat that did not come back concedes, so the seat that stayed sees the duel decided.</summary>
    private void Concede(PlayerId seat)
    {
        var offered = server.Engine.Call(duel!.Value, new JsonObject { ["type"] = "Actions", ["player"] = seat.ToString() });
        if (offered["actions"] is not JsonArray actions) return;
        int concede = actions.Select(action => action?["type"]?.GetValue<string>()).ToList().IndexOf("Concede");
        if (concede >= 0) Submit(seat.ToString(), offered["revision"]!.GetValue<int>(), concede, new JsonArray());
    }

    private void Submit(string seat, int revision, int action, JsonNode answers) =>
        server.Engine.Call(duel!.Value, new JsonObject
        {
            ["type"] = "Submit",
            ["request"] = new JsonObject
            {
                ["version"] = EngineHost.RemoteVersion, ["revision"] = revision, ["player"] = seat, ["action"] = action, ["answers"] = answers,
            },
        });

    private FinishedDuel Finish(DuelEnding ending)
    {
        ended = true;
        var result = duel == null ? null : Acting()["result"];
        var outcome = result?["type"]?.GetValue<string>() switch
        {
            "Won" => result!["player"]!.GetValue<string>() == "One" ? DuelOutcome.WonByOne : DuelOutcome.WonByTwo,
            "Draw" => DuelOutcome.Draw,
            _ => DuelOutcome.Undecided,
        };
        var seats = chairs.Select((chair, at) => (chair, at)).Where(each => each.chair.Taken)
            .Select(each => new FinishedSeat((PlayerId)each.at, each.chair.Account!, each.chair.Holder != null || each.chair.Bot != null)).ToList();
        bool bots = chairs.Any(chair => chair.Bot != null);
        return new FinishedDuel(Id, seats, ending, outcome, rated && !bots, startedAt, DateTimeOffset.UtcNow,
            duel == null ? null : server.Engine.Record(duel.Value));
    }

    public void Dispose()
    {
        lock (gate)
        {
            foreach (var chair in chairs)
                if (chair.Bot is { } bot and > 0) server.Engine.BotClose(bot);
            if (duel is { } open) server.Engine.Close(open);
            duel = null;
        }
    }
}
