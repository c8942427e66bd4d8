namespace Badlands.WebClient
{
    /// <summary>A seat on a two-seat duel.</summary>
    public enum DuelSeat
    {
        /// <summary>
        /// Seat one is the seat `DuelOutcome` is told from.
        /// </summary>
        One,
        Two,
    }

    /// <summary>
    /// How a `Duel` ended (`docs/WEB_SERVER.md` §14.1), beside its `DuelOutcome`.
    /// </summary>
    public enum DuelEnding
    {
        Decided,
        AbandonedByOne,
        AbandonedByBoth,
        Stalled,
        NeverStarted,
        MoveLimitReached,
        Wedged,
    }

    /// <summary>How a `Duel` ended, from seat one's point of view (`docs/WEB_SERVER.md` §14.1).</summary>
    public enum DuelOutcome
    {
        WonByOne,
        WonByTwo,
        Draw,
        /// <summary>
        /// Unlike `Draw`, no result was reached; `DuelEnding` says why.
        /// </summary>
        Undecided,
    }

    /// <summary>
    /// Whether a replay was kept (`docs/WEB_SERVER.md` §14.1), and why not.
    /// </summary>
    public enum ReplayRecord
    {
        Kept,
        TooLarge,
        /// <summary>
        /// Unlike `TooLarge`, nothing was kept and size was not the reason.
        /// </summary>
        None,
    }

    /// <summary>The server's two legal documents (`docs/WEB_SERVER.md` §10).</summary>
    public enum LegalDocumentName
    {
        /// <summary>
        /// On the wire as `terms`, through `WireNameOf` and `DocumentNamed`, not by the enum's own
        /// name.
        /// </summary>
        Terms,
        Privacy,
    }

    /// <summary>Where a provider sign-in stands (`docs/WEB_SERVER.md` §10).</summary>
    public enum ProviderAttemptState
    {
        Pending,
        NeedsUsername,
        SignedIn,
        Failed,
    }

    /// <summary>The providers a player can sign in with (`docs/WEB_SERVER.md` §10).</summary>
    public enum SignInProvider
    {
        /// <summary>
        /// The path's provider name is the lower-case form from `WireNameOf`; a new member needs an
        /// entry there too, or it throws.
        /// </summary>
        Google,
        Discord,
        Steam,
    }
}
