/*
 * Names the `error` codes of the web server's refusals as string constants, so a caller catching a
 * `WebRefusedException` compares its code against a named value instead of a string written
 * inline.
 */
namespace Badlands.WebClient
{
    /// <summary>The web server's refusal codes, the `error` of a refused answer (`docs/WEB_SERVER.md` §10).</summary>
    public static class WebRefusal
    {
        /// <summary>
        /// Each value is the wire string exactly, in lower snake case, so changing a value stops it
        /// matching the server's `error`. Only a non-2xx answer whose body parses as a refusal
        /// carries one of these codes; any other non-2xx body becomes a `WebProtocolException`
        /// instead.
        /// </summary>
        public const string UsernameNotPermitted = "username_not_permitted";
        public const string PasswordTooShort = "password_too_short";
        public const string PasswordTooLong = "password_too_long";
        public const string UsernameTaken = "username_taken";
        public const string EmailNotPermitted = "email_not_permitted";
        public const string EmailTaken = "email_taken";
        public const string LegalNotPublished = "legal_not_published";
        /// <summary>
        /// The versions `LegalAsync` returns are what `RegisterAsync` must send as `acceptedTerms`
        /// and `acceptedPrivacy`; sending older ones is refused with this code.
        /// </summary>
        public const string AgreementOutOfDate = "agreement_out_of_date";
        public const string RulebookNotPublished = "rulebook_not_published";
        public const string VerificationRefused = "verification_refused";
        public const string EmailNotVerified = "email_not_verified";
        public const string InvalidCredentials = "invalid_credentials";
        public const string TooManyAttempts = "too_many_attempts";
        public const string ResetCodeWrong = "reset_code_wrong";
        public const string ResetCodeExpired = "reset_code_expired";
        public const string ResetCodeUsed = "reset_code_used";
        public const string ResetCodeLocked = "reset_code_locked";
        public const string Unauthenticated = "unauthenticated";
        public const string AlreadySeated = "already_seated";
        public const string CodeAlreadyHeld = "code_already_held";
        public const string CodeRefused = "code_refused";
        public const string CodeIsYourOwn = "code_is_your_own";
        public const string CardSetMismatch = "card_set_mismatch";
        public const string NoEligibleServer = "no_eligible_server";
        public const string NoSeat = "no_seat";
        public const string NoSuchDuel = "no_such_duel";
        public const string NoSuchPlayer = "no_such_player";
        public const string NoSuchProvider = "no_such_provider";
        /// <summary>
        /// Comes from `BeginProviderSignInAsync` and reflects the server operator's setup rather
        /// than anything the player entered.
        /// </summary>
        public const string ProviderNotConfigured = "provider_not_configured";
        public const string NoSuchAttempt = "no_such_attempt";
        /// <summary>
        /// `ChooseUsernameAsync` gets this when called before `ProviderAttemptAsync` reports
        /// `NeedsUsername`. `PollAttemptUntilAsync` with that state is one way to wait for it
        /// first.
        /// </summary>
        public const string AttemptNotReady = "attempt_not_ready";
        public const string LimitNotPermitted = "limit_not_permitted";
        public const string AvatarNotOwned = "avatar_not_owned";
        public const string DeckMalformed = "deck_malformed";
        public const string DeckLimitReached = "deck_limit_reached";
        public const string NoSuchDeck = "no_such_deck";
        public const string NoLegalDeck = "no_legal_deck";
        public const string CardSetNotServed = "card_set_not_served";
        public const string QueueLocked = "queue_locked";
        public const string NoMatchOffer = "no_match_offer";
    }
}
