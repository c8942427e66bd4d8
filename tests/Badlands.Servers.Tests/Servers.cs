using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.Engine;
using Badlands.Servers;
using Badlands.ServerClient;
using Badlands.WebClient;
using Xunit;

namespace Badlands.Servers.Tests;

/// <summary>The stand-in servers, started once on free loopback ports, and the accounts the tests make there
/// through the web client.</summary>
public sealed class Servers : IAsyncLifetime
{
    private readonly ConcurrentQueue<string> logged = new();
    private int made;

    public StandIn StandIn { get; private set; } = null!;

    public ServerAddress Game => ServerAddress.Parse(StandIn.GameAddress)!;

    public async Task InitializeAsync() =>
        StandIn = await StandIn.StartAsync(new StandInOptions { WebPort = 0, GamePort = 0, BotAfter = TimeSpan.FromMilliseconds(300) }, logged.Enqueue);

    public async Task DisposeAsync() => await StandIn.DisposeAsync();

    public WebLink Web() => new(StandIn.WebUrl);

    /// <summary>The card set's fingerprint, as the client reads it from its own engine.</summary>
    public static string Fingerprint =>
        JsonNode.Parse(BadlandsEngine.Catalogue("{\"cardSet\":\"baseset\"}"))!["fingerprint"]!.GetValue<string>();

    /// <summary>A legal deck: the first of the engine's bot decks.</summary>
    public static DecklistDocument Decklist()
    {
        var deck = JsonNode.Parse(BadlandsEngine.BotDecks())!["decks"]![0]!;
        return new DecklistDocument
        {
            MainDeck = deck["main"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
            NexusDeck = deck["nexus"]!.AsArray().Select(card => card!.GetValue<string>()).ToList(),
        };
    }

    /// <summary>The last code the stand-in logged for an account.</summary>
    public string CodeFor(string username, string kind) =>
        logged.Reverse().Select(line => Regex.Match(line, kind + " code for " + username + " <[^>]*>: (\\d{6})"))
            .First(found => found.Success).Groups[1].Value;

    /// <summary>A registered, verified, signed-in account.</summary>
    public async Task<(string Username, AccountLink Account)> SignedInAsync()
    {
        string username = "player" + Interlocked.Increment(ref made);
        var web = Web();
        var terms = await web.LegalAsync(LegalDocumentName.Terms);
        var privacy = await web.LegalAsync(LegalDocumentName.Privacy);
        await web.RegisterAsync(username, "correct horse", username + "@mail.test", terms.Version, privacy.Version);
        await web.VerifyAsync(username, CodeFor(username, "verification"));
        return (username, web.SignedIn(await web.SignInAsync(username, "correct horse")));
    }
}
