namespace Badlands.Unity.Presentation;

/// <summary>Where a card can stand during a duel, keyed to the duel module's mat names.</summary>
public enum ZoneKind
{
    /// <summary>
    /// Kept in the mat-name order of the duel module; adding a zone in the middle shifts every kind
    /// after it.
    /// </summary>
    Hand,
    Army,
    TrapZone,
    Legend,
    Discard,
    Exile,
    Reserve,
    MainDeck,
    NexusDeck,

    /// <summary>The arena beside the divide that the shared midfield card faces.</summary>
    Arena,

    /// <summary>The shared yard a revealed card is laid at mid table.</summary>
    Revealed,
}
