// Stands in for the game's servers: the game server's hold on the engine stand-in (stubs/Engine), reached through
// its managed calls — the card set it serves, deck legality, duels, bots and records.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Badlands.Client.Wire;
using Badlands.Engine;

namespace Badlands.Servers;

internal sealed class EngineHost
{
    /// <summary>The wire options of the client's own records (005 ProtocolJson, 002 ServerJson).</summary>
    public static readonly JsonSerializerOptions Wire = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        WriteIndented = false,
        Converters = { new FinishConverter(), new JsonStringEnumConverter(), new CardInstanceIdConverter(), new CardDefinitionIdConverter() },
    };

    private static readonly string[] MainKinds = ["Creature", "Spell", "Trap", "Equipment", "Arena"];
    private static readonly string[] NexusKinds = ["LegendaryCreature", "Wish"];
    private const int FewestMain = 30, MostMain = 50, MostCopies = 3, Wishes = 3;

    private readonly Dictionary<string, JsonObject> printings = new(StringComparer.Ordinal);

    public EngineHost()
    {
        var answer = JsonNode.Parse(BadlandsEngine.Catalogue(new JsonObject { ["cardSet"] = CardSet }.ToJsonString()))!.AsObject();
        if (answer["type"]?.GetValue<string>() != "CardCatalogue") throw new InvalidOperationException("the engine has no card set: " + answer.ToJsonString());
        Fingerprint = answer["fingerprint"]!.GetValue<string>();
        CatalogueNode = answer["catalogue"]!.AsObject();
        Catalogue = CatalogueNode.Deserialize<CardCatalogue>(Wire)!;
        foreach (var printing in CatalogueNode["printings"]!.AsArray()) printings[printing!["id"]!.GetValue<string>()] = printing.AsObject();
    }

    public string CardSet => BadlandsEngine.CardSet;

    public string Fingerprint { get; }

    public JsonObject CatalogueNode { get; }

    public CardCatalogue Catalogue { get; }

    /// <summary>What every account holds: each printing as many times as a deck may carry it, keyed serial-rarity.</summary>
    public IEnumerable<(string Key, int Count)> Collection() =>
        printings.Values.Select(printing => (
            printing["metadata"]!["serial"]!.GetValue<string>() + "-" + printing["metadata"]!["rarity"]!.GetValue<string>(),
            MainKinds.Contains(printing["kind"]!.GetValue<string>()) ? MostCopies : 1));

    /// <summary>A Main Deck of 30 to 50 main-deck cards, at most 3 of each; a Nexus Deck of Legends and Wishes, one
    /// of each, with exactly three Wishes.</summary>
    public bool Legal(IReadOnlyList<string> main, IReadOnlyList<string> nexus)
    {
        string? Kind(string id) => printings.TryGetValue(id, out var printing) ? printing["kind"]!.GetValue<string>() : null;
        return main.Count is >= FewestMain and <= MostMain
            && main.All(id => MainKinds.Contains(Kind(id))) && main.GroupBy(id => id).All(copies => copies.Count() <= MostCopies)
            && nexus.All(id => NexusKinds.Contains(Kind(id))) && nexus.Distinct().Count() == nexus.Count
            && nexus.Count(id => Kind(id) == "Wish") == Wishes;
    }

    /// <summary>Opens a duel; the engine's refusal is thrown.</summary>
    public long Open(JsonObject opening)
    {
        var answer = JsonNode.Parse(BadlandsEngine.Open(opening.ToJsonString()))!;
        return answer["type"]?.GetValue<string>() == "DuelOpened"
            ? answer["duel"]!.GetValue<long>()
            : throw new InvalidOperationException(answer["detail"]?.GetValue<string>() ?? answer.ToJsonString());
    }

    public string Respond(long duel, string request) => BadlandsEngine.Respond(duel, request);

    public JsonObject Call(long duel, JsonObject call) =>
        JsonNode.Parse(Respond(duel, new JsonObject { ["Version"] = RemoteVersion, ["Call"] = call }.ToJsonString()))!.AsObject();

    public string? Record(long duel) => BadlandsEngine.Record(duel);

    /// <summary>Tells a tossed duel where its coin landed.</summary>
    public void Land(long duel, CoinFace face) => BadlandsEngine.Land(duel, face.ToString());

    public void Close(long duel) => BadlandsEngine.Close(duel);

    public IReadOnlyList<JsonObject> BotDecks() =>
        JsonNode.Parse(BadlandsEngine.BotDecks())!["decks"]!.AsArray().Select(deck => deck!.AsObject()).ToList();

    public long BotOpen(long duel, PlayerId seat, long seed)
    {
        var answer = JsonNode.Parse(BadlandsEngine.BotOpen(duel,
            new JsonObject { ["tier"] = "MEDIUM", ["seat"] = seat.ToString(), ["seed"] = seed }.ToJsonString()))!;
        return answer["type"]?.GetValue<string>() == "BotOpened"
            ? answer["bot"]!.GetValue<long>()
            : throw new InvalidOperationException(answer.ToJsonString());
    }

    public JsonObject BotMove(long bot) => JsonNode.Parse(BadlandsEngine.BotMove(bot))!.AsObject();

    public void BotClose(long bot) => BadlandsEngine.BotClose(bot);

    public const int RemoteVersion = Badlands.Client.Remote.RemoteDuelSession.ProtocolVersion;
}
