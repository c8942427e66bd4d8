using System;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Badlands.Client.Wire;

namespace Badlands.ServerClient;

/// <summary>
/// The serialization of the server's protocol envelopes — the models and converters on one side, the
/// socket supplying its own framing at the other (<c>spec/PROTOCOL.md</c> "What about framing, version
/// headers, and security?").
/// </summary>
internal static class ServerJson
{
    /// <summary>
    /// The discriminator property every message carries, so both sides always know which kind a line is.
    /// </summary>
    internal const string Discriminator = "type";

    /// <summary>
    /// Serializes one request envelope (not including the line terminator — the caller supplies that).
    /// </summary>
    internal static string Encode(ServerRequest request) => JsonSerializer.Serialize(new ServerEnvelope { Version = 19, Request = request }, Options);

    /// <summary>
    /// Decodes one response line.
    /// </summary>
    /// <exception cref="ServerProtocolException">The line is not a response this client understands.</exception>
    internal static ServerResponse Decode(string line)
    {
        try
        {
            // A line reading just "null" deserializes to null and is reported as a protocol fault
            // rather than returned.
            return JsonSerializer.Deserialize<ServerResponse>(line, Options) ?? throw new ServerProtocolException("the server answered a bare null: " + line);
        }
        catch (JsonException exception)
        {
            throw new ServerProtocolException("this program and the server disagree about the shape of an answer. That is a version disagreement or a field this program does not model, and either way it is not something a player can act on: " + exception.Message + ". The line was: " + line, exception);
        }
    }

    /// <summary>The serialization options for both directions. Unknown members are refused, so a field this
    /// client does not model is reported rather than silently dropped.</summary>
    internal static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        WriteIndented = false,
        Converters =
        {
            new FinishConverter(),
            new JsonStringEnumConverter(),
            new CardDefinitionIdConverter(),
        },
    };
}

/// <summary>
/// The document wrapper every request travels in.
/// </summary>
internal sealed record ServerEnvelope
{
    /// <summary>The server-session protocol version.</summary>
    public required int Version { get; init; }

    /// <summary>What is being asked of the server.</summary>
    public required ServerRequest Request { get; init; }
}

/// <summary>The server rejected the request by the protocol's own rules — a condition to tell the player
/// about, not a bug to investigate.</summary>
public sealed class ServerRefusedException : Exception
{
    /// <summary>Which rule the server cited.</summary>
    public ServerRule Rule { get; }

    /// <inheritdoc />
    public ServerRefusedException(ServerRule rule, string detail)
        : base(Explain(rule, detail))
    {
        // Keeping the rule lets a caller act on it, apart from the explained message.
        Rule = rule;
    }

    /// <summary>The refusal in plain language, pointing at the actual fix where there is one.</summary>
    private static string Explain(ServerRule rule, string detail) => rule switch
    {
        ServerRule.CardSetMismatch => "This build's cards are not that server's cards, so it will not seat you. Both were built from card files, and the two sets of files are not the same ones — rebuild this program against the server's cards, or play against a server built from yours. The server's own words: " + detail,
        ServerRule.UnsupportedVersion => "This program speaks a protocol version that server does not: " + detail,
        _ => "The server refused that: " + detail,
    };
}

/// <summary>
/// A message that does not have the shape the protocol requires — an answer this client cannot read, or a
/// request that cannot be put to a duel.
/// </summary>
public sealed class ServerProtocolException : Exception
{
    /// <inheritdoc />
    public ServerProtocolException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public ServerProtocolException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
