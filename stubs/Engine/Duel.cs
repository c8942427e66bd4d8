// Stand-in for the native rules engine's duel (behind `badlands_duel_open`, `_respond` and `_close`): one duel from
// an opening document, under plain rules, answering every session call of the Duel protocol (version 19).
//
// Rules: two players with 20 HP each; player One starts; each side's first Legend leaves its Nexus Deck for the
// Legend zone; each draws five and the turn's player draws one at the start of each later turn (an empty deck deals
// rising deck-out damage instead). An opening's `start` (an authored board, as tutorials send) replaces all this.
// An opening's `toss` (the game server's, for a seated duel) flips the coin first: the duel waits on the caller while
// its call is out at the server, which then says where the coin landed, and the chooser goes first or second before
// anything is dealt.
// In its turn a player may play one card (a creature to an army slot, a spell that resolves at once, equipment onto
// one of its creatures, a trap set face down, an arena), attack the opposing player with each creature that did not
// arrive this turn, and end the turn. An attacked player blocks with a creature or lets the attack through; the
// first trap it has set springs on the attacker first. A creature whose damage reaches its HP goes to the discard.
// A player at 0 HP loses; either player may concede at any moment; a timed duel's seat that spends its clock loses.
using System.Diagnostics;
using System.Text.Json.Nodes;

namespace Badlands.Engine;

internal sealed class Card
{
    internal required int Id { get; init; }
    internal required CardDefinition Definition { get; init; }
    internal required int Owner { get; init; }
    internal string Finish { get; set; } = "nonfoil";
    internal int Damage { get; set; }
    internal List<Card> Equipment { get; } = [];
    internal bool FaceDown { get; set; }
    internal int? TurnSet { get; set; }
    internal int AttacksThisTurn { get; set; }
    internal bool Spent { get; set; }
    internal bool Revealed { get; set; }
    internal List<(string Name, int Value, bool Permanent)> Statuses { get; } = [];

    internal int Atk => Definition.Atk + Equipment.Sum(worn => worn.Definition.EquipAtk);
    internal int MaxHp => Definition.Hp + Equipment.Sum(worn => worn.Definition.EquipShield);
    internal bool IsCreature => Definition.Kind is "Creature" or "LegendaryCreature";
}

internal sealed class Side
{
    internal int Hp { get; set; } = 20;
    internal int MaxHp { get; set; } = 20;
    internal List<Card> Deck { get; } = [];
    internal List<Card> Hand { get; } = [];
    internal List<Card> Army { get; } = [];
    internal List<Card> Traps { get; } = [];
    internal List<Card> Discard { get; } = [];
    internal List<Card> Exile { get; } = [];
    internal List<Card> Reserve { get; } = [];
    internal List<Card> Nexus { get; } = [];
    internal Card? Legend { get; set; }
    internal int DeckOutDamage { get; set; }
    internal int WishesUsed { get; set; }
    internal int Plays { get; set; }
    internal JsonArray EffectUsages { get; set; } = [];
    internal JsonArray PaymentSubstitutions { get; set; } = [];
    internal JsonArray RestrictionFacts { get; set; } = [];
    internal List<(string Name, int Value, bool Permanent)> Statuses { get; } = [];
}

/// <summary>One thing a seat may do now, as the client's DuelAction reads it.</summary>
internal sealed record Move(string Type, Card? Card = null, bool GoFirst = false)
{
    internal JsonObject ToJson() => Type switch
    {
        "ChooseTurnOrder" => Json.Tagged(Type, ("goFirst", GoFirst)),
        "PlayCard" or "SetTrap" => Json.Tagged(Type, ("card", Card!.Id)),
        "Equip" => Json.Tagged(Type, ("equipment", Card!.Id)),
        "Attack" => Json.Tagged(Type, ("attacker", Card!.Id), ("target", null)),
        "Block" => Json.Tagged(Type, ("blocker", Card!.Id)),
        _ => Json.Tagged(Type),
    };
}

/// <summary>A question a move asks before it is made: its options and the value each option stands for.</summary>
internal sealed record Question(string Stage, string Asks, IReadOnlyList<JsonObject> Options, IReadOnlyList<int> Values)
{
    internal JsonObject ToJson() => new()
    {
        ["stage"] = Stage,
        ["asks"] = Json.Tagged(Asks),
        ["options"] = Json.Array(Options.Select(option => (JsonNode?)option.DeepClone())),
    };
}

internal sealed class Duel
{
    internal const int ProtocolVersion = 19;
    internal const int HandSize = 5;
    internal const int ArmySlots = 5;
    internal const int TrapSlots = 3;
    internal const long ClockBudgetMillis = 20 * 60 * 1000;

    private readonly Side[] sides = [new Side(), new Side()];
    private readonly List<(int Revision, JsonObject Event, int? PrivateTo, JsonObject? Hidden)> log = [];
    private readonly JsonArray submissions = [];
    private readonly long[] clock = [ClockBudgetMillis, ClockBudgetMillis];
    private readonly Stopwatch sinceTick = Stopwatch.StartNew();
    private readonly bool untimed;
    private int nextId = 1;
    private Card? arena;
    private int turn = 1;
    private int active;
    private string phase = "Action";
    private int revision = 1;
    private Card? attacker;
    private bool over;
    private int? winner;
    // A tossed opening's caller and chooser, until the chooser has chosen; the coin's event, and whether it has landed.
    private int? caller, chooser;
    private JsonObject? coin;
    private bool landed;

    /// <summary>The opening the duel was made from, kept for its record.</summary>
    internal JsonObject Opening { get; }

    internal static string Seat(int seat) => seat == 0 ? "One" : "Two";

    internal static int SeatOf(string? name) => name switch
    {
        "One" => 0,
        "Two" => 1,
        _ => throw new FormatException("a player is \"One\" or \"Two\", not " + (name ?? "nothing")),
    };

    internal int Revision => revision;

    /// <summary>Opens a duel from an opening document; throws <see cref="FormatException"/> for one it cannot open.</summary>
    internal Duel(JsonObject opening, bool forceUntimed = false)
    {
        Opening = (JsonObject)opening.DeepClone();
        var cardSet = Json.Text(opening, "cardSet", "the opening");
        if (cardSet != BaseSet.Name) throw new FormatException("this engine holds no card set named `" + cardSet + "`; it holds `" + BaseSet.Name + "`");
        if (opening["cards"] is not null and not JsonArray) throw new FormatException("the opening's `cards` is a list");
        var seed = opening["seed"] is null ? 0 : Json.Long(opening, "seed", "the opening");
        untimed = forceUntimed || Json.Flag(opening, "untimed", false);
        if (opening["start"] is JsonObject start)
        {
            Authored(start);
        }
        else
        {
            var random = new SplitMix64(seed);
            for (var seat = 0; seat < 2; seat++)
            {
                var deck = opening[seat == 0 ? "playerOne" : "playerTwo"] as JsonObject
                    ?? throw new FormatException("the opening has neither `start` nor both `playerOne` and `playerTwo`");
                var side = sides[seat];
                foreach (var line in Json.List(deck, "mainDeck", "a decklist")) side.Deck.Add(NewCard(Id(line), seat));
                foreach (var line in Json.MaybeList(deck, "nexusDeck")) side.Nexus.Add(NewCard(Id(line), seat));
                random.Shuffle(side.Deck);
            }
            if (opening["toss"] is JsonObject toss)
            {
                caller = SeatOf(Json.Text(toss, "caller", "the toss"));
                chooser = SeatOf(Json.Text(toss, "chooser", "the toss"));
                // A record's toss says where the coin landed; until the server says it, the flip shows heads.
                landed = toss["landed"] is not null;
                Log(coin = Json.Tagged("CoinFlipped", ("result", landed ? Json.Text(toss, "landed", "the toss") : "Heads")));
            }
            else
            {
                Deal();
            }
        }
    }

    /// <summary>The first turn begins: each side's Legend takes its zone and five cards are drawn, the first player's first.</summary>
    private void Deal()
    {
        Log(Json.Tagged("TurnAdvanced", ("activePlayer", Seat(active))));
        Log(Json.Tagged("PhaseChanged", ("phase", phase)));
        for (var at = 0; at < 2; at++)
        {
            var seat = (active + at) % 2;
            var side = sides[seat];
            var legend = side.Nexus.FirstOrDefault(card => card.Definition.Kind == "LegendaryCreature");
            if (legend is not null)
            {
                side.Nexus.Remove(legend);
                side.Legend = legend;
                Log(Moved(legend, Zone("NexusDeck", seat), Zone("Legend", seat), null, false));
            }
            for (var drawn = 0; drawn < HandSize; drawn++) Draw(seat);
        }
    }

    /// <summary>The game server's word that a tossed opening's coin landed on <paramref name="face"/>, after the caller's
    /// call: the flip says it, the record keeps it, and the chooser is offered the turn order.</summary>
    internal void Land(string face)
    {
        if (chooser is null || landed) return;
        landed = true;
        coin!["result"] = face;
        Opening["toss"]!["landed"] = face;
    }

    private static string Id(JsonNode? line)
        => line is JsonValue value && value.TryGetValue(out string? id) ? id : throw new FormatException("a deck line is a card id");

    private Card NewCard(string id, int owner) => new()
    {
        Id = nextId++,
        Definition = BaseSet.Find(id) ?? throw new FormatException("the card set `" + BaseSet.Name + "` holds no card `" + id + "`"),
        Owner = owner,
    };

    // ---- an authored start, as 001's Tutorial writes it ----

    private void Authored(JsonObject start)
    {
        turn = Json.Whole(start, "turn", "start");
        phase = Json.Text(start, "phase", "start");
        if (phase is not ("Setup" or "Action" or "Cleanup")) throw new FormatException("start.phase is Setup, Action or Cleanup, not " + phase);
        active = SeatOf(Json.Text(start, "activePlayer", "start"));
        if (start["arena"] is JsonNode arenaNode) arena = AuthoredCard(arenaNode, 0, "start.arena");
        for (var seat = 0; seat < 2; seat++)
        {
            var where = "start." + (seat == 0 ? "playerOne" : "playerTwo");
            var authored = start[seat == 0 ? "playerOne" : "playerTwo"] as JsonObject ?? throw new FormatException(where + " is an object");
            var side = sides[seat];
            side.Hp = Json.Whole(authored, "life", where);
            side.MaxHp = Json.MaybeWhole(authored, "maxHp", where) ?? 20;
            Cards(authored, "hand", seat, where, side.Hand);
            Cards(authored, "army", seat, where, side.Army);
            Cards(authored, "reserve", seat, where, side.Reserve);
            Cards(authored, "traps", seat, where, side.Traps);
            Cards(authored, "mainDeck", seat, where, side.Deck);
            Cards(authored, "nexusDeck", seat, where, side.Nexus);
            Cards(authored, "discard", seat, where, side.Discard);
            Cards(authored, "exile", seat, where, side.Exile);
            if (authored["legend"] is JsonNode legend) side.Legend = AuthoredCard(legend, seat, where + ".legend");
            side.DeckOutDamage = Json.MaybeWhole(authored, "deckOutDamage", where) ?? 0;
            side.WishesUsed = Json.MaybeWhole(authored, "wishesUsedThisTurn", where) ?? 0;
            side.EffectUsages = (JsonArray)Json.MaybeList(authored, "effectUsagesThisTurn").DeepClone();
            var order = 0;
            foreach (var grant in Json.MaybeList(authored, "paymentSubstitutions").OfType<JsonObject>())
            {
                side.PaymentSubstitutions.Add((JsonNode)new JsonObject
                {
                    ["hpPerIncrement"] = Json.Whole(grant, "hpPerIncrement", where),
                    ["maxIncrements"] = Json.Whole(grant, "maxIncrements", where),
                    ["order"] = order++,
                    ["spent"] = Json.Flag(grant, "spent", false),
                    ["henceforth"] = Json.Flag(grant, "henceforth", false),
                });
            }
            side.RestrictionFacts = (JsonArray)Json.MaybeList(authored, "restrictionFacts").DeepClone();
            Statuses(authored, where, side.Statuses);
        }
        if (sides.Any(side => side.Hp <= 0)) Decide();
    }

    private void Cards(JsonObject authored, string key, int seat, string where, List<Card> into)
    {
        var at = 0;
        foreach (var entry in Json.MaybeList(authored, key))
        {
            // A null in a slot list (army, traps) is an empty slot; the engine keeps the cards in order.
            if (entry is not null) into.Add(AuthoredCard(entry, seat, where + "." + key + "[" + at + "]", key == "traps"));
            at++;
        }
    }

    private Card AuthoredCard(JsonNode entry, int seat, string where, bool faceDown = false)
    {
        if (entry is JsonValue)
        {
            var bare = NewCard(Id(entry), seat);
            bare.FaceDown = faceDown;
            return bare;
        }
        var authored = entry as JsonObject ?? throw new FormatException(where + " is a card id or an object");
        var card = NewCard(Json.Text(authored, "card", where), seat);
        card.Finish = authored["finish"] is null ? "nonfoil" : Json.Text(authored, "finish", where);
        if (card.Finish is not ("nonfoil" or "foil" or "signature")) throw new FormatException(where + ".finish is nonfoil, foil or signature");
        card.Damage = Json.MaybeWhole(authored, "damage", where) ?? 0;
        foreach (var worn in Json.MaybeList(authored, "equipment"))
            card.Equipment.Add(AuthoredCard(worn ?? throw new FormatException(where + ".equipment holds no nulls"), seat, where + ".equipment"));
        Statuses(authored, where, card.Statuses);
        card.TurnSet = Json.Flag(authored, "arrivedThisTurn", false) || Json.Flag(authored, "setThisTurn", false) ? turn : turn - 1;
        card.AttacksThisTurn = Json.MaybeWhole(authored, "attacksThisTurn", where) ?? 0;
        card.Spent = Json.Flag(authored, "spent", false);
        card.FaceDown = Json.Flag(authored, "faceDown", faceDown);
        card.Revealed = Json.Flag(authored, "revealed", false);
        return card;
    }

    private static void Statuses(JsonObject owner, string where, List<(string, int, bool)> into)
    {
        foreach (var status in Json.MaybeList(owner, "statuses").OfType<JsonObject>())
        {
            var name = Json.Text(status, "name", where + ".statuses");
            if (name is not ("Ignite" or "Golden" or "Frozen" or "Frostbite" or "Poison")) throw new FormatException(where + " names no status `" + name + "`");
            into.Add((name, Json.Whole(status, "value", where + ".statuses"), Json.Flag(status, "permanent", false)));
        }
    }

    // ---- the session calls ----

    /// <summary>Answers one Duel-protocol request (`{"Version":19,"Call":{...}}`) with one SessionResponse.</summary>
    internal JsonObject Respond(string text)
    {
        JsonObject call;
        try
        {
            var request = Json.Object(text, "the request");
            if (Json.Whole(request, "Version", "the request") != ProtocolVersion)
                return Json.Tagged("Refused", ("revision", revision), ("rule", "VersionMismatch"), ("detail", "this engine speaks protocol version " + ProtocolVersion));
            call = request["Call"] as JsonObject ?? throw new FormatException("the request has no `Call`");
            Tick();
            return Call(call);
        }
        catch (FormatException unreadable)
        {
            return Json.Tagged("Unreadable", ("detail", unreadable.Message));
        }
    }

    private JsonObject Call(JsonObject call)
    {
        var type = Json.Text(call, "type", "the call");
        int Player() => SeatOf(Json.Text(call, "player", "the call"));
        switch (type)
        {
            case "ToAct":
                return Json.Tagged("Acting", ("revision", revision), ("toAct", ToActName()), ("result", Result()));
            case "Clock":
                return Json.Tagged("Clocked", ("clock", new JsonObject
                {
                    ["playerOneMillis"] = clock[0],
                    ["playerTwoMillis"] = clock[1],
                    ["running"] = Running() is int running ? Seat(running) : null,
                }));
            case "View":
                return Json.Tagged("Viewed", ("view", PlayerView(Player())));
            case "Revealed":
            {
                var seat = Player();
                return Json.Tagged("Shown", ("reveal", new JsonObject
                {
                    ["controller"] = Seat(seat),
                    ["cards"] = Json.Array(sides[seat].Hand.Where(card => card.Revealed).Select(CardView)),
                }));
            }
            case "Spectate":
                return Json.Tagged("Spectated", ("view", SpectatorView(Player())));
            case "Actions":
                return Json.Tagged("Offered", ("revision", revision), ("actions", Json.Array(Offers(Player()).Select(move => (JsonNode?)move.ToJson()))));
            case "EventsSince":
                return Recount(Json.Whole(call, "revision", "the call"), Player());
            case "SpectatorEventsSince":
                return Recount(Json.Whole(call, "revision", "the call"), null);
            case "Submit":
                return Submit(call["request"] as JsonObject ?? throw new FormatException("a Submit carries a `request`"));
            default:
                throw new FormatException("no session call is named `" + type + "`");
        }
    }

    private JsonObject Recount(int since, int? viewer)
    {
        if (since < 0 || since > revision)
            return Json.Tagged("Refused", ("revision", revision), ("rule", "StaleRequest"),
                ("detail", "the duel stands at revision " + revision + " and has no place " + since));
        return Json.Tagged("Recounted", ("revision", revision), ("events", Events(since, viewer)));
    }

    /// <summary>The events after <paramref name="since"/> as <paramref name="viewer"/> saw them (null: a spectator).</summary>
    internal JsonArray Events(int since, int? viewer, int? upTo = null)
    {
        var events = new JsonArray();
        foreach (var (at, disclosed, privateTo, hidden) in log)
        {
            if (at <= since || at > (upTo ?? int.MaxValue)) continue;
            if (privateTo is null || privateTo == viewer) events.Add((JsonNode)Json.Tagged("Disclosed", ("event", disclosed.DeepClone())));
            else if (hidden is not null) events.Add(hidden.DeepClone());
        }
        return events;
    }

    // ---- submitting ----

    private JsonObject Submit(JsonObject request)
    {
        if (Json.Whole(request, "version", "the submission") != ProtocolVersion)
            return Refused("VersionMismatch", "this engine speaks protocol version " + ProtocolVersion);
        var asOf = Json.Whole(request, "revision", "the submission");
        var seat = SeatOf(Json.Text(request, "player", "the submission"));
        var ordinal = Json.Whole(request, "action", "the submission");
        var answers = new List<List<int>>();
        foreach (var answer in Json.List(request, "answers", "the submission"))
        {
            var list = answer as JsonArray ?? throw new FormatException("each answer is a list of ordinals");
            answers.Add(list.Select(each => each is JsonValue value && value.TryGetValue(out int number) ? number
                : throw new FormatException("an answer's ordinal is a whole number")).ToList());
        }
        if (asOf != revision) return Refused("StaleRequest", "the submission was made at revision " + asOf + " and the duel stands at " + revision);
        if (over) return Json.Tagged("Illegal", ("revision", revision), ("rule", "DuelDecided"), ("detail", "the duel is decided: no move is made any more"));
        var offers = Offers(seat);
        if (ordinal < 0 || ordinal >= offers.Count) return Refused("NoSuchAction", Seat(seat) + " was offered " + offers.Count + " action(s) and has no action " + ordinal);
        var move = offers[ordinal];
        var questions = Questions(move);
        if (answers.Count > questions.Count) return Refused("AnswersNothing", "this action asks " + questions.Count + " question(s), and " + answers.Count + " answer(s) came");
        var chosen = new List<int>();
        for (var at = 0; at < answers.Count; at++)
        {
            if (answers[at].Count != 1) return Refused("NotOneAnswer", "this question takes exactly one answer");
            var pick = answers[at][0];
            if (pick < 0 || pick >= questions[at].Options.Count) return Refused("NoSuchOption", "this question has " + questions[at].Options.Count + " option(s) and no option " + pick);
            chosen.Add(questions[at].Values[pick]);
        }
        if (answers.Count < questions.Count) return Json.Tagged("Asked", ("revision", revision), ("question", questions[answers.Count].ToJson()));
        submissions.Add((JsonNode)new JsonObject
        {
            ["revision"] = asOf,
            ["player"] = Seat(seat),
            ["action"] = ordinal,
            ["answers"] = Json.Array(answers.Select(answer => (JsonNode?)Json.Ints(answer))),
        });
        revision++;
        Apply(seat, move, chosen);
        return Json.Tagged("Accepted", ("revision", revision));
    }

    private JsonObject Refused(string rule, string detail) => Json.Tagged("Refused", ("revision", revision), ("rule", rule), ("detail", detail));

    /// <summary>What <paramref name="seat"/> may do now, in the order the ordinals index.</summary>
    internal List<Move> Offers(int seat)
    {
        var moves = new List<Move>();
        if (over) return moves;
        if (chooser is not null)
        {
            // Until the turn order is chosen only the seat the duel waits on is offered anything.
            if (seat != ToAct()) return moves;
            if (landed)
            {
                moves.Add(new Move("ChooseTurnOrder", GoFirst: true));
                moves.Add(new Move("ChooseTurnOrder", GoFirst: false));
            }
            moves.Add(new Move("Concede"));
            return moves;
        }
        var side = sides[seat];
        if (attacker is not null && seat != active)
        {
            moves.AddRange(side.Army.Select(blocker => new Move("Block", blocker)));
            moves.Add(new Move("LetAttackThrough"));
        }
        else if (attacker is null && seat == active)
        {
            if (side.Plays == 0)
            {
                foreach (var card in side.Hand)
                {
                    switch (card.Definition.Kind)
                    {
                        case "Creature" when side.Army.Count < ArmySlots:
                        case "Spell":
                        case "Arena":
                            moves.Add(new Move("PlayCard", card));
                            break;
                        case "Equipment" when side.Army.Count > 0:
                            moves.Add(new Move("Equip", card));
                            break;
                        case "Trap" when side.Traps.Count < TrapSlots:
                            moves.Add(new Move("SetTrap", card));
                            break;
                    }
                }
            }
            moves.AddRange(side.Army.Where(creature => creature.TurnSet is null || creature.TurnSet < turn)
                .Where(creature => creature.AttacksThisTurn == 0).Select(creature => new Move("Attack", creature)));
            moves.Add(new Move("EndPhase"));
        }
        moves.Add(new Move("Concede"));
        return moves;
    }

    /// <summary>The questions a move asks before it is made.</summary>
    internal List<Question> Questions(Move move)
    {
        var side = move.Card is null ? null : sides[move.Card.Owner];
        if (move.Type == "PlayCard" && move.Card!.Definition.Kind == "Creature")
        {
            var positions = Enumerable.Range(0, side!.Army.Count + 1).ToList();
            return [new Question("Placement", "ArmySlot", positions.Select(at => Json.Tagged("OfferedPosition", ("position", at))).ToList(), positions)];
        }
        if (move.Type == "Equip")
            return [new Question("Selection", "EquipmentWearer", side!.Army.Select(wearer => Json.Tagged("OfferedCard", ("card", wearer.Id))).ToList(), side.Army.Select(wearer => wearer.Id).ToList())];
        return [];
    }

    // ---- the rules ----

    private void Apply(int seat, Move move, List<int> chosen)
    {
        var side = sides[seat];
        var card = move.Card;
        switch (move.Type)
        {
            case "PlayCard":
                side.Hand.Remove(card!);
                side.Plays++;
                Play(seat, card!, chosen);
                break;
            case "Equip":
            {
                side.Hand.Remove(card!);
                side.Plays++;
                var wearer = side.Army.First(creature => creature.Id == chosen[0]);
                wearer.Equipment.Add(card!);
                card!.TurnSet = turn;
                Log(Json.Tagged("EquipmentAttached", ("equipment", card.Id), ("creature", wearer.Id)));
                break;
            }
            case "SetTrap":
                side.Hand.Remove(card!);
                side.Plays++;
                card!.FaceDown = true;
                card.TurnSet = turn;
                side.Traps.Add(card);
                Log(Json.Tagged("TrapSet", ("card", card.Id)), seat, Json.Tagged("HiddenTrapSet"));
                break;
            case "Attack":
                Attack(seat, card!);
                break;
            case "Block":
            {
                var striker = attacker!;
                attacker = null;
                Log(Json.Tagged("CreatureBlocked", ("player", Seat(seat)), ("blocker", card!.Id), ("attacker", striker.Id)));
                var dealt = striker.Atk;
                var returned = card.Atk;
                Hurt(card, dealt, striker, "Battle");
                Hurt(striker, returned, card, "Battle");
                break;
            }
            case "LetAttackThrough":
            {
                var striker = attacker!;
                attacker = null;
                Log(Json.Tagged("AttackLetThrough", ("player", Seat(seat))));
                HitPlayer(seat, striker.Atk, striker, "Battle");
                break;
            }
            case "EndPhase":
                Log(Json.Tagged("TurnEndDeclared"));
                active = 1 - active;
                turn++;
                foreach (var each in sides)
                {
                    each.Plays = 0;
                    each.WishesUsed = 0;
                    each.EffectUsages = [];
                    foreach (var creature in each.Army) creature.AttacksThisTurn = 0;
                }
                Log(Json.Tagged("TurnAdvanced", ("activePlayer", Seat(active))));
                Log(Json.Tagged("PhaseChanged", ("phase", phase = "Action")));
                Draw(active);
                break;
            case "ChooseTurnOrder":
                active = move.GoFirst ? seat : 1 - seat;
                chooser = null;
                Deal();
                break;
            case "Concede":
                Log(Json.Tagged("Conceded", ("player", Seat(seat))));
                End(1 - seat);
                return;
        }
        Decide();
    }

    private void Play(int seat, Card card, List<int> chosen)
    {
        var side = sides[seat];
        card.TurnSet = turn;
        switch (card.Definition.Kind)
        {
            case "Creature":
                side.Army.Insert(chosen[0], card);
                Log(Moved(card, Zone("Hand", seat), Zone("Army", seat), chosen[0], true));
                if (card.Definition.Effect == Effect.Draw) Resolve(seat, card);
                break;
            case "Arena":
                if (arena is not null)
                {
                    sides[arena.Owner].Discard.Add(arena);
                    Log(Moved(arena, Json.Tagged("Arena"), Zone("Discard", arena.Owner), null, false));
                }
                arena = card;
                Log(Moved(card, Zone("Hand", seat), Json.Tagged("Arena"), null, true));
                break;
            default:
                side.Discard.Add(card);
                Log(Moved(card, Zone("Hand", seat), Zone("Discard", seat), null, true));
                Resolve(seat, card);
                break;
        }
    }

    private void Resolve(int seat, Card card)
    {
        var amount = card.Definition.Amount;
        switch (card.Definition.Effect)
        {
            case Effect.Damage:
                HitPlayer(1 - seat, amount, card, "Spell");
                break;
            case Effect.Draw:
                for (var drawn = 0; drawn < amount; drawn++) Draw(seat);
                break;
            case Effect.Heal:
            {
                var side = sides[seat];
                var healed = Math.Min(amount, Math.Max(0, side.MaxHp - side.Hp));
                side.Hp += healed;
                Log(HpChanged(seat, healed, "Healing", card, "Spell"));
                break;
            }
        }
    }

    private void Attack(int seat, Card striker)
    {
        striker.AttacksThisTurn++;
        Log(Json.Tagged("AttacksDeclaredChanged", ("player", Seat(seat)), ("creature", striker.Id), ("value", striker.AttacksThisTurn)));
        var defender = sides[1 - seat];
        if (defender.Traps.Count > 0)
        {
            var trap = defender.Traps[0];
            defender.Traps.RemoveAt(0);
            trap.FaceDown = false;
            Log(Json.Tagged("CardRevealed", ("card", trap.Id)));
            defender.Discard.Add(trap);
            Log(Moved(trap, Zone("TrapZone", 1 - seat), Zone("Discard", 1 - seat), null, false));
            Hurt(striker, trap.Definition.Amount, trap, "Trap");
            if (!sides[seat].Army.Contains(striker)) return;
        }
        if (defender.Army.Count == 0) HitPlayer(1 - seat, striker.Atk, striker, "Battle");
        else attacker = striker;
    }

    private void Hurt(Card creature, int amount, Card source, string damageType)
    {
        if (amount <= 0) return;
        creature.Damage += amount;
        Log(Json.Tagged("DamageMarked", ("creature", creature.Id), ("amount", amount), ("source", source.Id), ("statusType", null), ("damageType", damageType)));
        if (creature.Damage < creature.MaxHp) return;
        var side = sides[creature.Owner];
        side.Army.Remove(creature);
        side.Discard.Add(creature);
        side.Discard.AddRange(creature.Equipment);
        creature.Equipment.Clear();
        Log(Moved(creature, Zone("Army", creature.Owner), Zone("Discard", creature.Owner), null, false));
    }

    private void HitPlayer(int seat, int amount, Card source, string damageType)
    {
        if (amount <= 0) return;
        sides[seat].Hp -= amount;
        Log(HpChanged(seat, -amount, "Damage", source, damageType));
    }

    private void Draw(int seat)
    {
        var side = sides[seat];
        if (side.Deck.Count == 0)
        {
            side.DeckOutDamage++;
            side.Hp -= side.DeckOutDamage;
            Log(Json.Tagged("DeckOutDamageDealt", ("player", Seat(seat))));
            Log(Json.Tagged("PlayerHpSet", ("player", Seat(seat)), ("hp", side.Hp)));
            return;
        }
        var card = side.Deck[0];
        side.Deck.RemoveAt(0);
        side.Hand.Add(card);
        Log(Moved(card, Zone("MainDeck", seat), Zone("Hand", seat), null, false), seat,
            Json.Tagged("HiddenCardMoved", ("from", Zone("MainDeck", seat)), ("to", Zone("Hand", seat))));
    }

    /// <summary>Ends the duel when a player's life has reached 0.</summary>
    private void Decide()
    {
        if (over) return;
        var down = sides.Select(side => side.Hp <= 0).ToArray();
        if (down[0] && down[1]) End(null);
        else if (down[0]) End(1);
        else if (down[1]) End(0);
    }

    private void End(int? won)
    {
        over = true;
        winner = won;
        attacker = null;
        Log(Json.Tagged("GameEnded", ("result", Result())));
    }

    /// <summary>Runs the clock of the seat to act; a seat whose budget is spent loses on time.</summary>
    private void Tick()
    {
        var elapsed = sinceTick.ElapsedMilliseconds;
        sinceTick.Restart();
        if (Running() is not int running) return;
        clock[running] -= elapsed;
        if (clock[running] >= 0) return;
        submissions.Add((JsonNode)new JsonObject { ["timedOut"] = Seat(running) });
        TimeOut(running);
    }

    /// <summary>A seat's clock ran out (also as a replay re-runs it).</summary>
    internal void TimeOut(int seat)
    {
        revision++;
        Log(Json.Tagged("TimedOut", ("player", Seat(seat))));
        End(1 - seat);
    }

    private int? Running() => untimed ? null : ToAct();

    internal bool Over => over;

    internal int? ToAct() => over ? null : chooser is int choosing ? (landed ? choosing : caller) : attacker is not null ? 1 - active : active;

    private string? ToActName() => ToAct() is int seat ? Seat(seat) : null;

    private JsonObject Result() => !over ? Json.Tagged("Ongoing")
        : winner is int won ? Json.Tagged("Won", ("player", Seat(won)))
        : Json.Tagged("Draw");

    /// <summary>The duel's record: its opening and the moves made, which a replay re-runs.</summary>
    internal JsonObject Record() => new()
    {
        ["cardSet"] = BaseSet.Name,
        ["fingerprint"] = BaseSet.Fingerprint,
        ["opening"] = Opening.DeepClone(),
        ["submissions"] = submissions.DeepClone(),
    };

    // ---- events ----

    private void Log(JsonObject disclosed, int? privateTo = null, JsonObject? hidden = null)
        => log.Add((revision, disclosed, privateTo, hidden));

    private static JsonObject Zone(string zone, int seat) => Json.Tagged(zone, ("player", Seat(seat)));

    private static JsonObject Moved(Card card, JsonObject from, JsonObject to, int? position, bool cast)
        => Json.Tagged("CardMoved", ("card", card.Id), ("from", from), ("to", to), ("position", position), ("cast", cast));

    private static JsonObject HpChanged(int seat, int delta, string cause, Card source, string damageType)
        => Json.Tagged("PlayerHpChanged", ("player", Seat(seat)), ("delta", delta), ("cause", cause), ("source", source.Id),
            ("statusType", null), ("damageType", damageType));

    // ---- views ----

    private static JsonNode? CardView(Card? card)
    {
        if (card is null) return null;
        JsonObject? stats = null;
        if (card.IsCreature)
        {
            var contributions = new JsonArray
            {
                (JsonNode)new JsonObject
                {
                    ["source"] = Json.Tagged("PrintedOn", ("card", card.Id)),
                    ["atkDelta"] = card.Definition.Atk,
                    ["maxHpDelta"] = card.Definition.Hp,
                    ["abilities"] = null,
                },
            };
            foreach (var worn in card.Equipment)
            {
                contributions.Add((JsonNode)new JsonObject
                {
                    ["source"] = Json.Tagged("PrintedOn", ("card", worn.Id)),
                    ["atkDelta"] = worn.Definition.EquipAtk,
                    ["maxHpDelta"] = worn.Definition.EquipShield,
                    ["abilities"] = null,
                });
            }
            stats = new JsonObject
            {
                ["atk"] = card.Atk,
                ["currentHp"] = card.MaxHp - card.Damage,
                ["maxHp"] = card.MaxHp,
                ["contributions"] = contributions,
                ["abilities"] = new JsonArray(),
            };
        }
        return new JsonObject
        {
            ["id"] = card.Id,
            ["definitionId"] = card.Definition.Id,
            ["finish"] = card.Finish,
            ["owner"] = Seat(card.Owner),
            ["damage"] = card.Damage,
            ["attachedEquipment"] = Json.Array(card.Equipment.Select(CardView)),
            ["faceDown"] = card.FaceDown,
            ["turnSet"] = card.TurnSet,
            ["statuses"] = StatusViews(card.Statuses, card.Id),
            ["effective"] = new JsonObject
            {
                ["name"] = card.Definition.Name,
                ["subtypes"] = Json.Strings(card.Definition.Subtypes),
                ["stats"] = stats,
                ["heldStatuses"] = new JsonArray(),
            },
        };
    }

    private static JsonArray StatusViews(List<(string Name, int Value, bool Permanent)> statuses, int source)
        => Json.Array(statuses.Select((status, order) => (JsonNode?)new JsonObject
        {
            ["name"] = status.Name,
            ["value"] = status.Value,
            ["source"] = source,
            ["permanent"] = status.Permanent,
            ["order"] = order,
        }));

    private JsonObject Board(int seat)
    {
        var side = sides[seat];
        var attacks = new JsonObject();
        foreach (var creature in side.Army.Where(creature => creature.AttacksThisTurn > 0))
            attacks[creature.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)] = creature.AttacksThisTurn;
        return new JsonObject
        {
            ["hp"] = side.Hp,
            ["army"] = Json.Array(side.Army.Select(CardView)),
            ["legendZone"] = CardView(side.Legend),
            ["discard"] = Json.Array(side.Discard.Select(CardView)),
            ["exile"] = Json.Array(side.Exile.Select(CardView)),
            ["mainDeckSize"] = side.Deck.Count,
            ["counters"] = new JsonObject
            {
                ["deckOutDamage"] = side.DeckOutDamage,
                ["wishesUsedThisTurn"] = side.WishesUsed,
                ["attacksDeclaredThisTurn"] = attacks,
                ["effectUsagesThisTurn"] = side.EffectUsages.DeepClone(),
                ["paymentSubstitutions"] = side.PaymentSubstitutions.DeepClone(),
                ["restrictionFacts"] = side.RestrictionFacts.DeepClone(),
            },
            ["statuses"] = StatusViews(side.Statuses, 0),
            ["heldStatuses"] = new JsonArray(),
            ["maxHp"] = side.MaxHp,
            ["quest"] = null,
        };
    }

    private JsonObject Own(int seat)
    {
        var side = sides[seat];
        return new JsonObject
        {
            ["board"] = Board(seat),
            ["hand"] = Json.Array(side.Hand.Select(CardView)),
            ["trapZones"] = Json.Array(side.Traps.Select(CardView)),
            ["reserve"] = Json.Array(side.Reserve.Select(card => (JsonNode?)new JsonObject { ["card"] = CardView(card), ["spent"] = card.Spent })),
            ["nexusDeck"] = Json.Array(side.Nexus.Select(CardView)),
        };
    }

    private JsonObject Opponent(int seat)
    {
        var side = sides[seat];
        return new JsonObject
        {
            ["board"] = Board(seat),
            ["handCount"] = side.Hand.Count,
            ["trapZones"] = Json.Array(side.Traps.Select(trap => (JsonNode?)(trap.FaceDown
                ? Json.Tagged("HiddenTrap")
                : Json.Tagged("KnownTrap", ("card", CardView(trap)))))),
            ["reserveCount"] = side.Reserve.Count,
            ["faceUpReserve"] = Json.Array(side.Reserve.Where(card => !card.FaceDown).Select(CardView)),
            ["nexusDeckCount"] = side.Nexus.Count,
            ["revealed"] = Json.Array(side.Hand.Where(card => card.Revealed).Select(CardView)),
        };
    }

    private JsonObject? Battle() => attacker is null ? null : new JsonObject
    {
        ["attackingPlayer"] = Seat(active),
        ["attacker"] = attacker.Id,
        ["blocker"] = null,
        ["step"] = "Blocking",
        ["finishedEquipping"] = new JsonArray(),
        ["eligible"] = Json.Ints(sides[1 - active].Army.Select(blocker => blocker.Id)),
        ["delayed"] = new JsonArray(),
        ["target"] = null,
    };

    private string? Prompt() => over ? null : attacker is not null ? "Combat" : "Turn";

    /// <summary>The members every view opens with, under the name its seat goes by.</summary>
    private JsonObject Shared(string seatName, int seat, bool window)
    {
        var shared = new JsonObject
        {
            [seatName] = Seat(seat),
            ["turnNumber"] = turn,
            ["phase"] = phase,
            ["activePlayer"] = Seat(active),
            ["result"] = Result(),
            ["toAct"] = ToActName(),
            ["prompt"] = Prompt(),
            ["window"] = window
                ? new JsonObject { ["step"] = "QuickEffects", ["priority"] = Seat(ToAct() ?? active), ["passes"] = 0 }
                : null,
            ["arena"] = CardView(arena),
            ["stack"] = new JsonArray(),
            ["battle"] = Battle(),
            ["pendingDuelResults"] = new JsonArray(),
        };
        return shared;
    }

    internal JsonObject PlayerView(int seat)
    {
        var view = Shared("viewer", seat, false);
        view["own"] = Own(seat);
        view["opponent"] = Opponent(1 - seat);
        return view;
    }

    internal JsonObject SpectatorView(int seat)
    {
        var view = Shared("seat", seat, true);
        view["near"] = Opponent(seat);
        view["far"] = Opponent(1 - seat);
        return view;
    }

    internal JsonObject OmniscientView(int seat)
    {
        var view = Shared("seat", seat, true);
        view["near"] = new JsonObject { ["own"] = Own(seat), ["revealed"] = new JsonArray(), ["shown"] = new JsonArray() };
        view["far"] = new JsonObject { ["own"] = Own(1 - seat), ["revealed"] = new JsonArray(), ["shown"] = new JsonArray() };
        return view;
    }
}
