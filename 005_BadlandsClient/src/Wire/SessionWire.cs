using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// A move put to the engine: the action picked from an offer at a revision, with the answers given so far to
/// the questions it raised.
/// </summary>
public sealed record ProtocolRequest
{
    public required int Version { get; init; }
    public required int Revision { get; init; }
    public required PlayerId Player { get; init; }

    /// <summary>The ordinal of the action in the seat's offer.</summary>
    public required int Action { get; init; }

    /// <summary>One list of option ordinals per question already answered, in order.</summary>
    public required IReadOnlyList<IReadOnlyList<int>> Answers { get; init; }
}

/// <summary>
/// What a session call asks of the duel, discriminated on the wire by its branch name.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(ToAct), nameof(ToAct))]
[JsonDerivedType(typeof(Clock), nameof(Clock))]
[JsonDerivedType(typeof(View), nameof(View))]
[JsonDerivedType(typeof(Revealed), nameof(Revealed))]
[JsonDerivedType(typeof(Spectate), nameof(Spectate))]
[JsonDerivedType(typeof(Actions), nameof(Actions))]
[JsonDerivedType(typeof(EventsSince), nameof(EventsSince))]
[JsonDerivedType(typeof(SpectatorEventsSince), nameof(SpectatorEventsSince))]
[JsonDerivedType(typeof(Submit), nameof(Submit))]
public abstract record SessionCall
{
    public sealed record ToAct : SessionCall;

    public sealed record Clock : SessionCall;

    public sealed record View : SessionCall
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Revealed : SessionCall
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Spectate : SessionCall
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record Actions : SessionCall
    {
        public required PlayerId Player { get; init; }
    }

    public sealed record EventsSince : SessionCall
    {
        public required PlayerId Player { get; init; }
        public required int Revision { get; init; }
    }

    public sealed record SpectatorEventsSince : SessionCall
    {
        public required int Revision { get; init; }
    }

    public sealed record Submit : SessionCall
    {
        public required ProtocolRequest Request { get; init; }
    }
}

/// <summary>
/// What the duel answers to a session call. Each call has its own arms; any call may be answered
/// <see cref="Unreadable"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ProtocolJson.Discriminator)]
[JsonDerivedType(typeof(Acting), nameof(Acting))]
[JsonDerivedType(typeof(Clocked), nameof(Clocked))]
[JsonDerivedType(typeof(Viewed), nameof(Viewed))]
[JsonDerivedType(typeof(Shown), nameof(Shown))]
[JsonDerivedType(typeof(Spectated), nameof(Spectated))]
[JsonDerivedType(typeof(Offered), nameof(Offered))]
[JsonDerivedType(typeof(Recounted), nameof(Recounted))]
[JsonDerivedType(typeof(Refused), nameof(Refused))]
[JsonDerivedType(typeof(Asked), nameof(Asked))]
[JsonDerivedType(typeof(Accepted), nameof(Accepted))]
[JsonDerivedType(typeof(Illegal), nameof(Illegal))]
[JsonDerivedType(typeof(Unreadable), nameof(Unreadable))]
public abstract record SessionResponse
{
    public sealed record Acting : SessionResponse
    {
        public required int Revision { get; init; }
        public required PlayerId? ToAct { get; init; }
        public required GameResult Result { get; init; }
    }

    public sealed record Clocked : SessionResponse
    {
        public required DuelClock Clock { get; init; }
    }

    public sealed record Viewed : SessionResponse
    {
        public required PlayerView View { get; init; }
    }

    public sealed record Shown : SessionResponse
    {
        public required ControllerReveal Reveal { get; init; }
    }

    public sealed record Spectated : SessionResponse
    {
        public required SpectatorView View { get; init; }
    }

    public sealed record Offered : SessionResponse
    {
        public required int Revision { get; init; }
        public required IReadOnlyList<DuelAction> Actions { get; init; }
    }

    public sealed record Recounted : SessionResponse
    {
        public required int Revision { get; init; }
        public required IReadOnlyList<EventView> Events { get; init; }
    }

    public sealed record Refused : SessionResponse
    {
        public required int Revision { get; init; }
        public required ProtocolRule Rule { get; init; }
        public required string Detail { get; init; }
    }

    /// <summary>The submitted action needs one more answer; the revision does not move.</summary>
    public sealed record Asked : SessionResponse
    {
        public required int Revision { get; init; }
        public required OfferedQuestion Question { get; init; }
    }

    public sealed record Accepted : SessionResponse
    {
        public required int Revision { get; init; }
    }

    public sealed record Illegal : SessionResponse
    {
        public required int Revision { get; init; }
        public required string Rule { get; init; }
        public required string Detail { get; init; }
    }

    public sealed record Unreadable : SessionResponse
    {
        public required string Detail { get; init; }
    }
}
