namespace Badlands.WebClient;

/// <summary>
/// Visual presentation with references into catalog.
/// </summary>
/// <param name="Sleeve">Catalog sleeve reference, for example "holofoil/grand-manor".</param>
/// <param name="Playmat">Catalog playmat reference.</param>
/// <param name="Arena">Catalog arena reference.</param>
/// <param name="Featured">Catalog card references that are featured with the deck.</param>
public sealed record DeckPresentationView
{
    /// <summary>
    /// Null means no sleeve is chosen, so callers must handle a missing reference and not assume a
    /// catalog entry.
    /// </summary>
    public string? Sleeve { get; init; }

    public string? Playmat { get; init; }

    public string? Arena { get; init; }

    /// <summary>
    /// Required, so deserialization fails when the list is absent; an empty list means nothing is
    /// featured.
    /// </summary>
    public required IReadOnlyList<string> Featured { get; init; }
}
