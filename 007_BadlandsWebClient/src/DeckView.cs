namespace Badlands.WebClient;

/// <summary>
/// Deck read model in the shape returned by the web API.
/// </summary>
/// <param name="Legal">Whether the deck is legal for quick play.</param>
public sealed record DeckView : Deck
{
    /// <summary>
    /// Required so the client never reads an omitted flag as false.
    /// </summary>
    public required bool Legal { get; init; }
}
