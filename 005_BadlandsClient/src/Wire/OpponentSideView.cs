using System.Collections.Generic;


namespace Badlands.Client.Wire;

/// <summary>An opponent's view: their public board plus only the counts the rules allow.</summary>
public sealed record OpponentSideView
{
    public required BoardView Board { get; init; }

    /// <summary>A count only.</summary>
    public required int HandCount { get; init; }

    /// <summary>
    /// Per-slot views rather than cards, so the opponent's trap contents stay out of the wire.
    /// </summary>
    public required IReadOnlyList<TrapSlotView> TrapZones { get; init; }

    /// <summary>
    /// Counts every reserve card, face-down too, so it can exceed FaceUpReserve's length.
    /// </summary>
    public required int ReserveCount { get; init; }

    /// <summary>Only face-up reserve cards are shown.</summary>
    public required IReadOnlyList<CardView> FaceUpReserve { get; init; }

    /// <summary>A count only.</summary>
    public required int NexusDeckCount { get; init; }

    /// <summary>Cards currently revealed to this viewer.</summary>
    public required IReadOnlyList<CardView> Revealed { get; init; }
}
