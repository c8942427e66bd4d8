namespace Badlands.WebClient;

/// <summary>
/// Deck collection summary.
/// </summary>
/// <param name="ActiveDeck">Current quick-play deck code.</param>
/// <param name="Decks">Server-selected decks.</param>
public sealed record DecksView
{
    /// <summary>
    /// Null when no quick-play deck is set; otherwise it should match one of the deck codes.
    /// </summary>
    public string? ActiveDeck { get; init; }

    /// <summary>
    /// Required; an empty list is valid and means no decks.
    /// </summary>
    public required IReadOnlyList<DeckView> Decks { get; init; }
}
