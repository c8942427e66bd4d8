using System.Collections.Generic;


namespace Badlands.Client.Wire;

/// <summary>A player's own view, adding the private zones on top of the public board.</summary>
public sealed record OwnSideView
{
    /// <summary>
    /// The same public board the opponent receives, with private zones layered beside it.
    /// </summary>
    public required BoardView Board { get; init; }

    /// <summary>Your own hand — private in full.</summary>
    public required IReadOnlyList<CardView> Hand { get; init; }

    /// <summary>Your trap zones.</summary>
    public required IReadOnlyList<CardView> TrapZones { get; init; }

    /// <summary>Your reserve cards.</summary>
    public required IReadOnlyList<ReserveCardView> Reserve { get; init; }

    /// <summary>Your backstory (quest) deck.</summary>
    public required IReadOnlyList<CardView> NexusDeck { get; init; }
}
