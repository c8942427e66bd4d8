// Stand-in for the native rules engine: the small JSON helpers its answers are built with. Every answer is one of
// the client's wire records (005 Badlands.Client.Wire), tagged by "type" first, camelCase, enums as member names.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Badlands.Engine;

/// <summary>
/// Builds the engine's JSON answers and reads its requests: Object parses a document, and each
/// required-field reader turns a missing or mistyped member into a FormatException, which the
/// engine's calls catch and answer as a BoundaryFailure, while Flag, MaybeWhole and MaybeList fall
/// back instead. SplitMix64 gives the seeded draws and shuffles, so one seed repeats the same
/// choices.
/// </summary>
internal static class Json
{
    /// <summary>A tagged union case: the tag first, then the members in order.</summary>
    internal static JsonObject Tagged(string type, params (string Name, JsonNode? Value)[] members)
    {
        var tagged = new JsonObject { ["type"] = type };
        foreach (var (name, value) in members) tagged[name] = value;
        return tagged;
    }

    internal static JsonArray Strings(IEnumerable<string> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add((JsonNode?)value);
        return array;
    }

    internal static JsonArray Array(IEnumerable<JsonNode?> values)
    {
        var array = new JsonArray();
        foreach (var value in values) array.Add((JsonNode?)value);
        return array;
    }

    internal static JsonArray Ints(IEnumerable<int> values) => Array(values.Select(value => (JsonNode?)value));

    internal static string Failure(string detail) => Tagged("BoundaryFailure", ("detail", detail)).ToJsonString();

    /// <summary>Parses a document that must be a JSON object; throws <see cref="FormatException"/> otherwise.</summary>
    internal static JsonObject Object(string text, string what)
    {
        JsonNode? node;
        try { node = JsonNode.Parse(text); }
        catch (JsonException error) { throw new FormatException(what + " is not JSON: " + error.Message); }
        return node as JsonObject ?? throw new FormatException(what + " is not a JSON object");
    }

    internal static string Text(JsonObject owner, string name, string where)
        => owner[name] is JsonValue value && value.TryGetValue(out string? text)
            ? text
            : throw new FormatException(where + " has no string `" + name + "`");

    internal static int Whole(JsonObject owner, string name, string where)
        => owner[name] is JsonValue value && value.TryGetValue(out int number)
            ? number
            : throw new FormatException(where + " has no whole number `" + name + "`");

    internal static long Long(JsonObject owner, string name, string where)
        => owner[name] is JsonValue value && value.TryGetValue(out long number)
            ? number
            : throw new FormatException(where + " has no whole number `" + name + "`");

    internal static bool Flag(JsonObject owner, string name, bool otherwise)
        => owner[name] is JsonValue value && value.TryGetValue(out bool flag) ? flag : otherwise;

    internal static int? MaybeWhole(JsonObject owner, string name, string where)
        => owner[name] is null ? null : Whole(owner, name, where);

    internal static JsonArray List(JsonObject owner, string name, string where)
        => owner[name] as JsonArray ?? throw new FormatException(where + " has no list `" + name + "`");

    internal static JsonArray MaybeList(JsonObject owner, string name) => owner[name] as JsonArray ?? [];
}

/// <summary>The split-mix 64 generator: the same seed always gives the same draws.</summary>
internal sealed class SplitMix64(long seed)
{
    private ulong state = unchecked((ulong)seed);

    internal int Next(int bound)
    {
        state = unchecked(state + 0x9E3779B97F4A7C15UL);
        var z = (state ^ (state >> 30)) * 0xBF58476D1CE4E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
        z ^= z >> 31;
        return (int)(z % (ulong)bound);
    }

    internal void Shuffle<T>(IList<T> list)
    {
        for (var at = list.Count - 1; at > 0; at--)
        {
            var other = Next(at + 1);
            (list[at], list[other]) = (list[other], list[at]);
        }
    }
}
