using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Badlands.WebClient;

/// <summary>Everything one answer is read with — the body the server sent, read against
/// the names <c>docs/WEB_SERVER.md</c> §10 announces it carries, and the bodies the Client
/// sends.</summary>
internal static class WebJson
{
    /// <summary>The only media type §10 states the server speaks.</summary>
    internal const string MediaType = "application/json";

    /// <summary>A bundle whose every entry is a string.</summary>
    internal static string Body(params (string Name, string Value)[] fields)
    {
        // Fields drops every entry whose value is null, so a call with ("name", null) sends an
        // object without that key rather than a JSON null.
        return Fields(fields).ToJsonString();
    }

    /// <summary>A bundle whose every entry is a string except one flag.</summary>
    internal static string Body((string Name, bool Value) flag, params (string Name, string Value)[] fields)
    {
        JsonObject body = Fields(fields);
        // The flag is set after the string fields, so a flag sharing a name with one of them
        // overwrites it.
        body[flag.Name] = flag.Value;
        return body.ToJsonString();
    }

    internal static string RankedEntry(string cardSetFingerprint, string deck, MatchNotify? notify)
    {
        JsonObject body = Fields([
            ("cardSetFingerprint", cardSetFingerprint), ("deck", deck),
        ]);
        // Always sent as true; no caller value reaches this field.
        body["acceptsMatchOffers"] = true;
        // Without a notify request the body has no "notify" key at all, not a null one.
        if (notify is { } request)
        {
            body["notify"] = new JsonObject
            {
                ["apnsToken"] = request.ApnsToken,
                ["title"] = request.Title,
                ["body"] = request.Body,
            };
        }
        return body.ToJsonString();
    }

    /// <summary>Only the fields the caller supplied — a field whose value is null is left out
    /// entirely, which the server reads as absent.</summary>
    private static JsonObject Fields((string Name, string Value)[] fields)
    {
        JsonObject body = new JsonObject();
        foreach ((string name, string value) in fields)
        {
            // A null value leaves the key out, so a later duplicate name with a value still lands,
            // and a duplicate with a value overwrites an earlier one.
            if (value is not null) body[name] = value;
        }
        return body;
    }

    internal static string Body(Deck deck)
    {
        JsonObject body = new JsonObject
        {
            ["id"] = deck.Id,
            ["name"] = deck.Name,
            ["mainDeck"] = Strings(deck.MainDeck),
            ["nexusDeck"] = Strings(deck.NexusDeck),
        };
        // Finishes are sent only when the deck has them; an absent list stays absent rather than
        // becoming an empty array.
        if (deck.MainFinishes is { } main) body["mainFinishes"] = Strings(main);
        if (deck.NexusFinishes is { } nexus) body["nexusFinishes"] = Strings(nexus);
        DeckPresentationView? presentation = deck.Presentation;
        if (presentation is not null)
        {
            body["presentation"] = new JsonObject
            {
                ["sleeve"] = presentation.Sleeve,
                ["playmat"] = presentation.Playmat,
                ["arena"] = presentation.Arena,
                ["featured"] = Strings(presentation.Featured),
            };
        }
        return body.ToJsonString();
    }

    /// <summary>One answer, read against the names it carries, or refused with the field that
    /// did not match the contract — <c>docs/WEB_SERVER.md</c> §10's conventions are its own, so
    /// an answer that cannot be read is a server the Client does not meet, not a failure of the
    /// caller.</summary>
    internal static T Read<T>(string text, System.Func<JsonElement, T> read)
    {
        // Only JsonException and InvalidOperationException are turned into protocol errors; a
        // WebProtocolException thrown inside the reader passes through unchanged.
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // The document is disposed when this block exits, so the reader must copy out every
            // value it keeps; a JsonElement returned from here would outlive its buffer.
            return read(document.RootElement);
        }
        catch (JsonException malformed)
        {
            throw new WebProtocolException(
                "the web server's answer was not JSON this library could read: " + malformed.Message, malformed);
        }
        catch (System.InvalidOperationException mismatch)
        {
            // InvalidOperationException is what JsonElement's getters throw when a value has a
            // different kind than asked, such as GetString on a number.
            throw new WebProtocolException(
                "the web server's answer carried a field as a type "
                    + "`docs/WEB_SERVER.md` §10 does not document for it: " + mismatch.Message, mismatch);
        }
    }

    /// <summary>Reads the reason a failing answer carries — §10.7's one named-field bundle. Only
    /// a refusal the server actually <em>named</em>: an answer that carried no reason, or was not
    /// a bundle at all, answers null, so the caller falls back to a generic and honest message
    /// rather than to the body.</summary>
    internal static string? Refusal(string text)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(text);
            // An array, string, or object without a string "error" all answer null, as does
            // unparsable text.
            if (document.RootElement.ValueKind is JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement reason)
                && reason.ValueKind is JsonValueKind.String)
            {
                return reason.GetString();
            }
            return null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static JsonElement Field(this JsonElement body, string name)
    {
        // A non-object body is reported as missing the field, and the message then names its kind
        // instead of listing fields.
        if (body.ValueKind is not JsonValueKind.Object || !body.TryGetProperty(name, out JsonElement field))
        {
            throw new WebProtocolException(
                "the web server's answer carries no `" + name + "`, which `docs/WEB_SERVER.md` §10 "
                    + "says one of these answers carries. What it did carry: " + Carried(body));
        }
        return field;
    }

    internal static JsonElement? Optional(this JsonElement body, string name)
    {
        // A present property whose value is JSON null counts the same as an absent one.
        return body.ValueKind is JsonValueKind.Object && body.TryGetProperty(name, out JsonElement field)
            && field.ValueKind is not JsonValueKind.Null
            ? field
            : (JsonElement?)null;
    }

    internal static string Text(this JsonElement body, string name)
    {
        // Field already refuses an absent property, so this throw covers only an explicit JSON
        // null; a number or other non-string makes GetString throw InvalidOperationException,
        // which Read reports.
        return body.Field(name).GetString()
            ?? throw new WebProtocolException("the web server answered a null `" + name + "`, where the contract carries a string");
    }

    internal static string? OptionalText(this JsonElement body, string name)
    {
        return body.Optional(name)?.GetString();
    }

    internal static int Number(this JsonElement body, string name)
    {
        // TryGetInt32 refuses fractions and values outside int range, so 3.0 may pass but 3.5 or
        // 3000000000 is refused.
        return body.Field(name).TryGetInt32(out int number)
            ? number
            : throw new WebProtocolException("the web server answered `" + name + "` as something that is not a whole number");
    }

    internal static int? OptionalNumber(this JsonElement body, string name)
    {
        return body.Optional(name) is { } field
            ? field.TryGetInt32(out int number)
                ? number
                : throw new WebProtocolException("the web server answered `" + name + "` as something that is not a whole number")
            : null;
    }

    internal static long Long(this JsonElement body, string name)
    {
        return body.Field(name).TryGetInt64(out long number)
            ? number
            : throw new WebProtocolException("the web server answered `" + name + "` as something that is not a whole number");
    }

    internal static long? OptionalLong(this JsonElement body, string name)
    {
        return body.Optional(name) is { } field
            ? field.TryGetInt64(out long number)
                ? number
                : throw new WebProtocolException("the web server answered `" + name + "` as something that is not a whole number")
            : null;
    }

    internal static bool Flag(this JsonElement body, string name)
    {
        return body.Field(name).ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            var kind => throw new WebProtocolException("the web server answered `" + name + "` as something that is not true or false"),
        };
    }

    internal static bool? OptionalFlag(this JsonElement body, string name)
    {
        // The switch on a nullable kind lets absent and JSON null both land in the null arm, while
        // any other present kind is refused.
        return body.Optional(name)?.ValueKind switch
        {
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            not null => throw new WebProtocolException("the web server answered `" + name + "` as something that is not true or false"),
            null => null,
        };
    }

    internal static System.DateTimeOffset Instant(this JsonElement body, string name)
    {
        return Instant(body.Text(name), name);
    }

    internal static System.DateTimeOffset? OptionalInstant(this JsonElement body, string name)
    {
        return body.OptionalText(name) is { } written ? Instant(written, name) : null;
    }

    /// <summary>A named contract value — refused, with the field and the value, when the server
    /// answers one this Client's build does not name.</summary>
    internal static T Named<T>(this JsonElement body, string name) where T : struct, System.Enum
    {
        return Named<T>(body.Text(name), name);
    }

    /// <summary>Counterpart to <see cref="Named{T}(JsonElement, string)"/> for optional
    /// enum fields, where the server omits the property or sends <c>null</c>.</summary>
    internal static T? OptionalNamed<T>(this JsonElement body, string name) where T : struct, System.Enum
    {
        return body.OptionalText(name) is { } written ? Named<T>(written, name) : null;
    }

    /// <summary>The raw text of an opaque value the client does not name the parts of, stored
    /// and re-carried as a whole.</summary>
    internal static string? OpaqueText(this JsonElement body, string name)
    {
        // Raw text keeps the value exactly as sent, including whitespace and number spelling, so
        // it can be carried back unchanged.
        return body.Optional(name)?.GetRawText();
    }

    internal static IReadOnlyList<T> List<T>(this JsonElement body, System.Func<JsonElement, T> read)
    {
        if (body.ValueKind is not JsonValueKind.Array)
        {
            throw new WebProtocolException(
                $"the web server answered {body.ValueKind}, where the contract carries a list");
        }
        // Capacity is taken from the array length so the list never grows while filling.
        List<T> items = new List<T>(body.GetArrayLength());
        foreach (JsonElement item in body.EnumerateArray())
        {
            items.Add(read(item));
        }
        return items;
    }

    internal static IReadOnlyList<string> Texts(this JsonElement body, string name)
    {
        return body.Field(name).List(element =>
            element.GetString() ?? throw new WebProtocolException(
                "the web server answered a null inside `" + name + "`, where the contract carries strings"));
    }

    internal static IReadOnlyList<string>? OptionalTexts(this JsonElement body, string name)
    {
        return body.Optional(name) is { } list ? list.List(element =>
            element.GetString() ?? throw new WebProtocolException(
                "the web server answered a null inside `" + name + "`, where the contract carries strings")) : null;
    }

    /// <summary>A name-to-count bundle.</summary>
    internal static IReadOnlyDictionary<string, int> Counts(this JsonElement body, string name)
    {
        JsonElement bundle = body.Field(name);
        if (bundle.ValueKind is not JsonValueKind.Object)
        {
            throw new WebProtocolException(
                $"the web server answered `{name}` as {bundle.ValueKind}, where the contract "
                + "carries an object of counts");
        }
        // Ordinal comparison keeps names that differ only by case as separate entries.
        Dictionary<string, int> counts = new Dictionary<string, int>(System.StringComparer.Ordinal);
        foreach (JsonProperty count in bundle.EnumerateObject())
        {
            // The indexer assignment means a name repeated in the object keeps its last count
            // rather than throwing.
            counts[count.Name] = count.Value.TryGetInt32(out int number)
                ? number
                : throw new WebProtocolException(
                    "the web server answered a count inside `" + name + "` as something that is not a whole number");
        }
        return counts;
    }

    private static JsonArray Strings(IEnumerable<string> values)
    {
        JsonArray array = new JsonArray();
        foreach (string value in values)
        {
            // A null entry is written as JSON null rather than skipped, so the array keeps the
            // deck's length and order.
            array.Add(value is null ? null : JsonValue.Create(value));
        }
        return array;
    }

    /// <summary>A written instant, carried on — §10's conventions keep it an ISO-8601 instant,
    /// so an offset-flexible read keeps the contract's own meaning.</summary>
    private static System.DateTimeOffset Instant(string written, string name)
    {
        // RoundtripKind keeps the written offset, so "2020-01-01T00:00:00Z" reads with offset zero
        // and a "+02:00" instant keeps +02:00.
        if (!System.DateTimeOffset.TryParse(
            written, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out System.DateTimeOffset instant))
        {
            throw new WebProtocolException(
                "the web server answered `" + name + "` as `" + written + "`, which is not the "
                    + "ISO-8601 instant §10's conventions state");
        }
        return instant;
    }

    /// <summary>A written contract value, carried on by its own name — refused, with a
    /// message that names the field, the value, and the values the Client builds against, when
    /// the server answers one this build does not use.</summary>
    private static T Named<T>(string written, string name) where T : struct, System.Enum
    {
        // Enum.TryParse alone accepts numeric strings such as "7" and comma-joined names;
        // IsDefined refuses values that are not a single declared member. The false argument makes
        // the match case-sensitive.
        if (!System.Enum.TryParse(written, false, out T value) || !System.Enum.IsDefined(typeof(T), value))
        {
            throw new WebProtocolException(
                "the web server answered `" + name + "` as `" + written + "`, which is not one of "
                    + "the " + typeof(T).Name + " values `docs/WEB_SERVER.md` §10 documents: "
                    + string.Join(", ", System.Enum.GetNames(typeof(T))));
        }
        return value;
    }

    /// <summary>What an answer declared, when the field a read wanted was not in it — so the
    /// message names what arrived rather than only what was missing.</summary>
    private static string Carried(JsonElement body)
    {
        if (body.ValueKind is not JsonValueKind.Object)
        {
            return body.ValueKind.ToString();
        }
        List<string> names = new List<string>();
        foreach (JsonProperty property in body.EnumerateObject())
        {
            names.Add(property.Name);
        }
        // An empty object is spelled out so the message never ends in nothing after the colon.
        return names.Count == 0 ? "an object with no fields at all" : string.Join(", ", names);
    }
}
