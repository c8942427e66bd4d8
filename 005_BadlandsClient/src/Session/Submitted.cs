using Badlands.Client.Wire;


namespace Badlands.Client.Session;


/// <summary>
/// What submitting an action came to: a question the engine asks back, acceptance, a refusal or an illegal
/// move.
/// </summary>
public abstract record Submitted
{
    /// <summary>The duel's place now, whichever arm the answer took.</summary>
    public required int Revision { get; init; }

    /// <summary>
    /// The action needs an answer to a question before it can go on.
    /// </summary>
    public sealed record Asks : Submitted
    {
        /// <summary>
        /// Built by DuelProtocol.Submit with the answer's revision and the original submission.
        /// </summary>
        public required QuestionOffer Question { get; init; }
    }

    /// <summary>
    /// The engine accepted the submission.
    /// </summary>
    public sealed record Accepted : Submitted;

    /// <summary>
    /// The engine's protocol rules refused the request.
    /// </summary>
    public sealed record Refused : Submitted
    {
        /// <summary>
        /// Same rule type as Recount.Refused. Compare Illegal, whose rule is a plain string.
        /// </summary>
        public required ProtocolRule Rule { get; init; }

        public required string Detail { get; init; }
    }

    /// <summary>
    /// The engine read the request and found it not allowed in the duel's current situation.
    /// </summary>
    public sealed record Illegal : Submitted
    {
        /// <summary>
        /// A plain string rather than a ProtocolRule. The request was readable, and it was the
        /// duel's situation that disallowed it.
        /// </summary>
        public required string Rule { get; init; }

        public required string Detail { get; init; }
    }
}
