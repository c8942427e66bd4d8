using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// One card in one duel. On the wire it is a plain number.
/// </summary>
public readonly record struct CardInstanceId(int Value)
{
    public override string ToString() => "#" + Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// A printing in the catalogue, such as a set code and serial. On the wire it is a plain string.
/// </summary>
public readonly record struct CardDefinitionId(string Value)
{
    public override string ToString() => Value;
}

/// <summary>
/// Reads and writes a <see cref="CardInstanceId"/> as a number, and as decimal text where it keys a
/// dictionary.
/// </summary>
public sealed class CardInstanceIdConverter : JsonConverter<CardInstanceId>
{
    public override CardInstanceId Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        new CardInstanceId(reader.GetInt32());

    public override void Write(Utf8JsonWriter writer, CardInstanceId value, JsonSerializerOptions options) =>
        writer.WriteNumberValue(value.Value);

    public override CardInstanceId ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        new CardInstanceId(int.Parse(reader.GetString()!, NumberStyles.Integer, CultureInfo.InvariantCulture));

    public override void WriteAsPropertyName(Utf8JsonWriter writer, CardInstanceId value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.Value.ToString(CultureInfo.InvariantCulture));
}

/// <summary>
/// Reads and writes a <see cref="CardDefinitionId"/> as a string, also where it keys a dictionary.
/// </summary>
public sealed class CardDefinitionIdConverter : JsonConverter<CardDefinitionId>
{
    public override CardDefinitionId Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        new CardDefinitionId(reader.GetString() ?? throw new JsonException("a card definition id is null"));

    public override void Write(Utf8JsonWriter writer, CardDefinitionId value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.Value);

    public override CardDefinitionId ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
        new CardDefinitionId(reader.GetString()!);

    public override void WriteAsPropertyName(Utf8JsonWriter writer, CardDefinitionId value, JsonSerializerOptions options) =>
        writer.WritePropertyName(value.Value);
}
