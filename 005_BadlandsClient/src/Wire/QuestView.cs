using System.Collections.Generic;


namespace Badlands.Client.Wire;

/// <summary>A quest card and its delivery progress. Public to every viewer.</summary>
public sealed record QuestView
{
    /// <summary>
    /// Identifies the quest card; Progress is read in the order this card declares.
    /// </summary>
    public required CardDefinitionId DefinitionId { get; init; }

    /// <summary>The delivery progress, in the card's declared counter order.</summary>
    public required IReadOnlyList<int> Progress { get; init; }
}
