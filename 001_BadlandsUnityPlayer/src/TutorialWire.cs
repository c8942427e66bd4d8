using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Badlands.Client.Wire;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// The engine's move wire form, for a tutorial's file.
    /// </summary>
    /// <remarks>
    /// Built on System.Text.Json: camel-cased names, enums as strings,
    /// card ids as their plain values, and unknown members refused.
    /// </remarks>
    public static class TutorialWire
    {
        /// <summary>
        /// Disallowing unmapped members makes a move carrying a field unknown to this client fail
        /// to decode, rather than lose that field without a trace.
        /// </summary>
        private static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            NumberHandling = JsonNumberHandling.Strict,
            WriteIndented = false,
        };

        static TutorialWire()
        {
            // Added in the static constructor, before Encode or Decode can run; the options become
            // immutable after their first use, so converters cannot be added later.
            Options.Converters.Add(new JsonStringEnumConverter());
            Options.Converters.Add(new InstanceIdConverter());
            Options.Converters.Add(new DefinitionIdConverter());
        }

        /// <summary>
        /// <paramref name="action"/> in its wire form.
        /// </summary>
        public static string Encode(DuelAction action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return JsonSerializer.Serialize(action, Options);
        }

        /// <summary>
        /// <paramref name="option"/> in its wire form.
        /// </summary>
        public static string Encode(OfferedOption option)
        {
            if (option == null)
            {
                throw new ArgumentNullException(nameof(option));
            }

            return JsonSerializer.Serialize(option, Options);
        }

        /// <summary>
        /// A move in its wire form, back into a move — not null. Throws
        /// where the text is not a move or carries a member it does not
        /// know.
        /// </summary>
        public static DuelAction DecodeAction(string json) => Decoded<DuelAction>(json);

        /// <summary>
        /// An option in its wire form, back into an option — not null.
        /// </summary>
        public static OfferedOption DecodeOption(string json) => Decoded<OfferedOption>(json);

        private static T Decoded<T>(string json) where T : class
        {
            if (json == null)
            {
                throw new ArgumentNullException(nameof(json));
            }

            var decoded = JsonSerializer.Deserialize<T>(json, Options);
            // Deserialize returns null for the JSON literal `null`; turning that into a
            // JsonException lets the caller's catch wrap it with a path like every other bad move.
            if (decoded == null)
            {
                throw new JsonException($"a {typeof(T).Name} is an object, and this is a null: {json}");
            }

            return decoded;
        }

        private sealed class InstanceIdConverter : JsonConverter<CardInstanceId>
        {
            public override CardInstanceId Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
                new CardInstanceId(reader.GetInt32());

            public override void Write(Utf8JsonWriter writer, CardInstanceId value, JsonSerializerOptions options) =>
                writer.WriteNumberValue(value.Value);

            /// <summary>
            /// Used when a CardInstanceId is a dictionary key: JSON keys are strings, so the id is
            /// written and parsed as invariant decimal text, for example key "42" for id 42.
            /// </summary>
            public override CardInstanceId ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
                new CardInstanceId(int.Parse(reader.GetString(), CultureInfo.InvariantCulture));

            public override void WriteAsPropertyName(Utf8JsonWriter writer, CardInstanceId value, JsonSerializerOptions options) =>
                writer.WritePropertyName(value.Value.ToString(CultureInfo.InvariantCulture));
        }

        private sealed class DefinitionIdConverter : JsonConverter<CardDefinitionId>
        {
            public override CardDefinitionId Read(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
                new CardDefinitionId(reader.GetString());

            public override void Write(Utf8JsonWriter writer, CardDefinitionId value, JsonSerializerOptions options) =>
                writer.WriteStringValue(value.Value);

            public override CardDefinitionId ReadAsPropertyName(ref Utf8JsonReader reader, Type type, JsonSerializerOptions options) =>
                new CardDefinitionId(reader.GetString());

            public override void WriteAsPropertyName(Utf8JsonWriter writer, CardDefinitionId value, JsonSerializerOptions options) =>
                writer.WritePropertyName(value.Value);
        }
    }
}
