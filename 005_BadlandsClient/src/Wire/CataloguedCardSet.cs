using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// A card catalogue presented alongside its content fingerprint. The catalogue both peers echo
/// installed on board: the engine validates content addresses against exactly this catalogue at
/// admission and for every authored proposal, while the receiver validates without reading the
/// route (Engine.Multiplayer.Adapter's CataloguedCardSet, minus the typed CardId view, which does
/// not cross the wire and is rebuilt locally).
/// </summary>
public sealed record CataloguedCardSet
{
    /// <summary>
    /// Serialized as "catalogue"; both peers must use this exact key, and the fingerprint travels
    /// beside it rather than derived from it, so a receiver can compare the catalogue against its
    /// own self-computed fingerprint.
    /// </summary>
    [JsonPropertyName("catalogue")]
    public required CardCatalogue Catalogue { get; init; }

    /// <summary>
    /// The catalogue's published fingerprint, carried separately rather than recomputed from the
    /// catalogue record to preserve the independence between a commitment and its verification
    /// (Engine.Multiplayer.Adapter's doc). Matching an installed catalogue against one's own
    /// self-computed fingerprint remains stronger evidence than matching two instances of the
    /// same algorithm.
    /// </summary>
    [JsonPropertyName("fingerprint")]
    public required string Fingerprint { get; init; }
}
