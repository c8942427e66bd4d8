using System.Collections.Generic;


namespace Badlands.Client.Wire;

/// <summary>Everything about one side's close-combat board that any viewer may see.</summary>
public sealed record BoardView
{
    /// <summary>
    /// Current life; read against MaxHp rather than a fixed starting value.
    /// </summary>
    public required int Hp { get; init; }

    public required IReadOnlyList<CardView> Army { get; init; }

    public required CardView LegendZone { get; init; }

    public required IReadOnlyList<CardView> Discard { get; init; }

    public required IReadOnlyList<CardView> Exile { get; init; }

    /// <summary>
    /// A count only, so even the owner's view carries no deck order or contents.
    /// </summary>
    public required int MainDeckSize { get; init; }

    /// <summary>
    /// Required like every other zone, so a side with nothing to show still sends an empty value.
    /// </summary>
    public required CountersView Counters { get; init; }

    /// <summary>The statuses currently on this side.</summary>
    public required IReadOnlyList<StatusInstance> Statuses { get; init; }

    /// <summary>Statuses this side holds for its next turn.</summary>
    public required IReadOnlyList<StatusInstance> HeldStatuses { get; init; }

    /// <summary>This side's starting life — a wire fact so a client never hard-codes it.</summary>
    public int MaxHp { get; init; } = 20;

    /// <summary>This side's quest, public to every viewer.</summary>
    public QuestView? Quest { get; init; }
}
