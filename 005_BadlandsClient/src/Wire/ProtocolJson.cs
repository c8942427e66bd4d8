using System.Text.Json;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;
 
/// <summary>
/// The one definition of how a wire type becomes JSON and back, and the single definition of the
/// protocol version. Every place that touches the wire goes through this, so the serialiser
/// options cannot drift apart between two places.
/// </summary>
internal static class ProtocolJson
{
    /// The protocol version this client supports.
    internal const int Version = 19;

    /// The key the polymorphic wire types discriminate on.
    internal const string Discriminator = "type";

    internal static string Encode<T>( T value )
    {
        // Encoding shares Options with Decode so that names, enum strings and ids round-trip the
        // same way.
        return JsonSerializer.Serialize( value, Options );
    }

    /// <summary>
    /// Decodes a message, treating a bare null and any JSON the client cannot map onto T as a
    /// protocol break.
    /// </summary>
    internal static T Decode<T>( string json )
    {
        try
        {
            // With Disallow, an unknown member throws JsonException here, as does a missing
            // required property.
            T? decoded = JsonSerializer.Deserialize<T>( json, Options );
            // The literal JSON "null" deserialises without error, so it has to be rejected by
            // hand.
            if ( decoded is null )
            {
                throw new BadlandsProtocolException( "the engine answered a bare null: " + json );
            }

            return decoded;
        }
        catch ( JsonException error )
        {
            // The raw message is appended so the failing payload can be compared against the
            // engine's side.
            string english = "this client and the engine disagree about the shape of a " + typeof( T ).Name
                + ". That is a version disagreement or a field this client does not model, and either way it is"
                + " not something a caller can act on: " + error.Message + ". The message was: " + json;
            throw new BadlandsProtocolException( english, error );
        }
    }

    /// <summary>
    /// The discriminator of a tagged union message, without committing to which branch it is yet.
    /// An empty string when the message carries none.
    /// </summary>
    internal static string DiscriminatorOf( string json )
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse( json );
            // A missing tag and a JSON null tag both yield an empty string, so callers must handle
            // it as an unknown branch.
            return document.RootElement.TryGetProperty( Discriminator, out JsonElement tag )
                ? tag.GetString() ?? string.Empty
                : string.Empty;
        }
        catch ( JsonException error )
        {
            // Only malformed text lands here; well-formed JSON without the tag still returns
            // normally.
            throw new BadlandsProtocolException(
                "the engine answered something that is not JSON at all: " + json, error );
        }
    }

    /// <summary>
    /// camelCase on writes and reads: PascalCase in C#, camelCase in the protocol. Unknown
    /// members are rejected and numbers must be numbers.
    /// </summary>
    internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        NumberHandling = JsonNumberHandling.Strict,
        WriteIndented = false,
        Converters =
        {
            new FinishConverter(),
            new JsonStringEnumConverter(),
            new CardInstanceIdConverter(),
            new CardDefinitionIdConverter()
        }
    };
}
