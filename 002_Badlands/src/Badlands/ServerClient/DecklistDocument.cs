/*
 * Holds a decklist as two required string lists, main and nexus, with optional finish lists that
 * JSON serialization leaves out when null.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

using Badlands.Client.Wire;

namespace Badlands.ServerClient;

public sealed record DecklistDocument
{
    /// <summary>
    /// Both deck lists must be set in every object initializer, unlike the finish lists, which may
    /// stay null.
    /// </summary>
    public required IReadOnlyList<string> MainDeck { get; init; }

    public required IReadOnlyList<string> NexusDeck { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Finish> MainFinishes { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public IReadOnlyList<Finish> NexusFinishes { get; init; }
}
