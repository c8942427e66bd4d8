// Stand-in for the native rules engine's bot (behind `badlands_bot_decks`, `_open`, `_move`, `_cancel`, `_close`):
// the decks it ships and a move chosen among the seat's offered actions, by its tier and seed.
using System.Text.Json.Nodes;

namespace Badlands.Engine;

internal sealed class Bot(Duel duel, string tier, int seat, long seed)
{
    private readonly SplitMix64 random = new(seed);

    /// <summary>Set from any thread; a move already chosen is not undone, and this bot's moves take no search time.</summary>
    internal volatile bool Cancelled;

    /// <summary>The decks the bot plays, as the client's BotDeckDocument reads them: one card id per copy.</summary>
    internal static JsonObject Decks() => Json.Tagged("BotDecks", ("decks", new JsonArray
    {
        (JsonNode)Deck("bot-gold-raiders", "Gold Raiders", "Aggro", "Floods the army early and attacks every turn.",
            ("baseset-brave-squire", 3), ("baseset-fire-dancer", 3), ("baseset-goldenclad-knight", 3), ("baseset-storm-elemental", 3),
            ("baseset-flame-elemental", 3), ("baseset-goldenclad-dragon", 2), ("baseset-damaged-sword", 2), ("baseset-soulbound-sword", 2),
            ("baseset-ignite", 3), ("baseset-incinerate", 2), ("baseset-dragons-hoard", 2), ("baseset-colosseum", 1), ("baseset-reinforcements", 1),
            ("|baseset-dragon-knight", 1), ("|baseset-midas-dragon", 1), ("|baseset-holy-grail", 1), ("|baseset-gluttony", 1), ("|baseset-double-down", 1)),
        (JsonNode)Deck("bot-phoenix-wardens", "Phoenix Wardens", "Control", "Holds the line with traps and tough creatures, then burns.",
            ("baseset-blacksmith", 3), ("baseset-studious-sorceress", 3), ("baseset-messenger-dragon", 3), ("baseset-martyr-of-the-phoenix", 2),
            ("baseset-goldenclad-dragon", 2), ("baseset-golden-idol", 2), ("baseset-staff-of-the-fireborn", 2), ("baseset-rune-of-flames", 3),
            ("baseset-boss-battle", 2), ("baseset-radiance", 2), ("baseset-cleanse", 2), ("baseset-rune-of-knowledge", 2), ("baseset-incinerate", 2),
            ("|baseset-the-immortal-phoenix", 1), ("|baseset-phoenix-envoy-hikara", 1), ("|baseset-immortality", 1), ("|baseset-one-more-chance", 1),
            ("|baseset-to-be-just-like-you", 1)),
    }));

    /// <summary>A deck from its lines; a line starting with '|' belongs to the Nexus Deck.</summary>
    private static JsonObject Deck(string id, string name, string archetype, string plan, params (string Card, int Copies)[] lines) => new()
    {
        ["id"] = id,
        ["name"] = name,
        ["archetype"] = archetype,
        ["plan"] = plan,
        ["main"] = Json.Strings(lines.Where(line => line.Card[0] != '|').SelectMany(line => Enumerable.Repeat(line.Card, line.Copies))),
        ["nexus"] = Json.Strings(lines.Where(line => line.Card[0] == '|').SelectMany(line => Enumerable.Repeat(line.Card[1..], line.Copies))),
    };

    /// <summary>The bot's move: an ordinal into its seat's offered actions, and an answer to each question it asks.</summary>
    internal string Move()
    {
        lock (duel) return Chosen();
    }

    private string Chosen()
    {
        if (duel.ToAct() != seat)
            return Json.Failure("the bot plays " + Duel.Seat(seat) + ", and the duel " + (duel.Over ? "is decided" : "waits on the other seat"));
        var offers = duel.Offers(seat);
        var (ordinal, fallback) = Choose(offers);
        var answers = new JsonArray();
        foreach (var question in duel.Questions(offers[ordinal]))
            answers.Add((JsonNode)Json.Ints([tier == "HARD" ? question.Options.Count - 1 : random.Next(question.Options.Count)]));
        return Json.Tagged("BotMove", ("ordinal", ordinal), ("answers", answers), ("fallback", fallback), ("deadline", false)).ToJsonString();
    }

    private (int Ordinal, bool Fallback) Choose(List<Move> offers)
    {
        var useful = Enumerable.Range(0, offers.Count).Where(at => offers[at].Type != "Concede").ToList();
        if (useful.Count == 0) return (offers.Count - 1, true);
        // Easy plays at random; Medium plays its preference half the time; Hard always.
        var prefers = tier == "HARD" || (tier == "MEDIUM" && random.Next(2) == 0);
        if (!prefers) return (useful[random.Next(useful.Count)], false);
        foreach (var wanted in new[] { "PlayCard", "Equip", "SetTrap", "Attack", "Block" })
        {
            var candidates = useful.Where(at => offers[at].Type == wanted).ToList();
            if (wanted == "Block")
                candidates = candidates.OrderByDescending(at => offers[at].Card!.MaxHp - offers[at].Card!.Damage).Take(1).ToList();
            if (candidates.Count > 0) return (candidates[random.Next(candidates.Count)], false);
        }
        // Nothing it prefers: end the turn or let the attack through, whichever is offered.
        return (useful[^1], true);
    }
}
