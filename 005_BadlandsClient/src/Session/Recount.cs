using System.Collections.Generic;

using Badlands.Client.Wire;


namespace Badlands.Client.Session;


/// <summary>
/// What came back from asking for the duel's events since a place the caller holds. It is either the events
/// after that place or a refusal carrying the engine's rule and detail.
/// </summary>
public abstract record Recount
{
    /// <summary>
    /// Everything since the caller's place, in order. The caller advances the place it asks from to the one
    /// <see cref="Revision"/> names.
    /// </summary>
    public sealed record Since : Recount
    {
        /// <summary>
        /// The place to ask from next, replacing the one the caller asked with.
        /// </summary>
        public required int Revision { get; init; }

        public required IReadOnlyList<EventView> Events { get; init; }
    }

    /// <summary>
    /// The engine refused to recount from the caller's place. Its rule and detail are carried unchanged.
    /// </summary>
    public sealed record Refused : Recount
    {
        /// <summary>
        /// Carries a ProtocolRule, like Submitted.Refused, because this refusal comes from the
        /// protocol.
        /// </summary>
        public required ProtocolRule Rule { get; init; }

        public required string Detail { get; init; }
    }
}
