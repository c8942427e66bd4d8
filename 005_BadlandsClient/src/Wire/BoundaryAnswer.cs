// A desktop UI must never see the exceptions its host threw. Every UI question
// therefore returns an answer, and every failure comes back as a `Failed`
// answer carrying a sentence instead of an exception.
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(DuelOpened), "DuelOpened")]
[JsonDerivedType(typeof(Failed), "BoundaryFailure")]
[JsonDerivedType(typeof(Catalogued), "CardCatalogue")]
[JsonDerivedType(typeof(ReplayOpened), "ReplayOpened")]
[JsonDerivedType(typeof(ReplayOutOfDate), "ReplayOutOfDate")]
[JsonDerivedType(typeof(Frame), "ReplayFrame")]
[JsonDerivedType(typeof(ReplayEnded), "ReplayEnded")]
[JsonDerivedType(typeof(BotDecksListed), "BotDecks")]
[JsonDerivedType(typeof(BotOpened), "BotOpened")]
[JsonDerivedType(typeof(BotMoved), "BotMove")]
internal abstract record BoundaryAnswer
{
    internal const string DuelOpenedToken = "DuelOpened";
    internal const string FailedToken = "BoundaryFailure";
    internal const string CataloguedToken = "CardCatalogue";

    internal sealed record DuelOpened : BoundaryAnswer
    {
        public required long Duel { get; init; }
    }

    internal sealed record Failed : BoundaryAnswer
    {
        public required string Detail { get; init; }
    }

    internal sealed record Catalogued : BoundaryAnswer
    {
        public required CardCatalogue Catalogue { get; init; }
        public required string Fingerprint { get; init; }
    }

    internal sealed record ReplayOpened : BoundaryAnswer
    {
        public required long Replay { get; init; }
        public required int Frames { get; init; }
    }

    internal sealed record ReplayOutOfDate : BoundaryAnswer
    {
        public required ReplayStaleness Staleness { get; init; }
        public required string Detail { get; init; }
    }

    // Each frame's omniscient read model together with the events that led to it.
    internal sealed record Frame : BoundaryAnswer
    {
        public required OmniscientView View { get; init; }
        public required IReadOnlyList<EventView> Events { get; init; }
    }

    internal sealed record ReplayEnded : BoundaryAnswer;

    internal sealed record BotDecksListed : BoundaryAnswer
    {
        public required IReadOnlyList<BotDeckDocument> Decks { get; init; }
    }

    internal sealed record BotOpened : BoundaryAnswer
    {
        public required long Bot { get; init; }
    }

    // One ordinal's resolution by a bot.
    internal sealed record BotMoved : BoundaryAnswer
    {
        public required int Ordinal { get; init; }
        public required IReadOnlyList<IReadOnlyList<int>> Answers { get; init; }
        public required bool Fallback { get; init; }
        public required bool Deadline { get; init; }
    }
}
