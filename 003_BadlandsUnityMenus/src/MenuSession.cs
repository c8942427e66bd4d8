using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Unity.Presentation;
using Badlands.Unity.Player;
using Badlands.WebClient;
using UnityEngine;

namespace Badlands.Unity.Menus
{
    public sealed class MenuSession : IDisposable
    {
        private readonly SettingsStore settings;
        private readonly SessionVault vault;
        private readonly HttpMessageHandler web;
        private readonly DeckStore decks;

        private WebLink link;
        private string linkedTo;

        public MenuSession(SettingsStore settings, SessionVault vault, HttpMessageHandler web, DeckStore decks)
        {
            this.settings = settings ?? throw new ArgumentNullException(nameof(settings));
            this.vault = vault ?? throw new ArgumentNullException(nameof(vault));
            // The handler alone may be null; it is passed unchanged to every WebLink built.
            this.web = web;
            this.decks = decks ?? throw new ArgumentNullException(nameof(decks));
        }

        /// <summary>True while a session is held.</summary>
        public bool SignedIn => Web != null;

        /// <summary>
        /// The live session, or null when nobody is signed in. Set together with
        /// <see cref="Player"/> and <see cref="Account"/>.
        /// It can be carried across a duel; see <see cref="CarryAcrossTheDuel"/>.
        /// </summary>
        public WebSession Web { get; private set; }

        /// <summary>Whose avatar the menu wears and whose cosmetics it offers.</summary>
        public PlayerView Player { get; private set; }

        /// <summary>What they own, or null when the holdings could not be read.</summary>
        public InventoryView Inventory { get; private set; }

        /// <summary>The account endpoints under the held session.</summary>
        public AccountLink Account { get; private set; }

        /// <summary>Where the home server is - the profile's choice, never hardcoded.</summary>
        public string WebServer => settings.Profile.Text("webServer");

        /// <summary>
        /// Attempts a sign-in and turns the server's refusal codes into the
        /// menu's outcomes; unrecognised codes are logged and read as Unreadable.
        /// </summary>
        public async Task<SignInOutcome> SignInAsync(string username, string password, bool remember)
        {
            WebLink at;
            try
            {
                at = Link();
            }
            catch (ArgumentException)
            {
                // Without a home server the credentials were never checked, so the outcome is
                // Unreachable rather than a credential error.
                return SignInOutcome.Unreachable;    // no home named - the password was not at fault
            }

            try
            {
                WebSession issued = await at.SignInAsync(username, password);

                await AdoptAsync(at, issued, remember);

                return SignInOutcome.SignedIn;
            }
            catch (WebRefusedException refused)
            {
                switch (refused.Code)
                {
                    case "invalid_credentials":
                        return SignInOutcome.InvalidCredentials;

                    case "too_many_attempts":
                        return SignInOutcome.TooManyAttempts;

                    case "email_not_verified":
                        return SignInOutcome.EmailNotVerified;

                    default:
                        Debug.LogWarning($"the web server refused the sign-in with {refused.Code}");
                        return SignInOutcome.Unreadable;
                }
            }
            catch (WebUnreachableException)
            {
                return SignInOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return SignInOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Begins a provider sign-in and hands back its answer. A provider the
        /// server has not configured gets its own outcome; other refusals are
        /// logged and read as Unreadable.
        /// </summary>
        public async Task<ProviderAnswer> BeginProviderAsync(SignInProvider provider)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return new ProviderAnswer(ProviderOutcome.Unreachable); }

            try
            {
                ProviderSignIn begun = await at.BeginProviderSignInAsync(provider);
                return new ProviderAnswer(ProviderOutcome.Begun, begun);
            }
            catch (WebRefusedException refused)
            {
                if (refused.Code == "provider_not_configured")
                    return new ProviderAnswer(ProviderOutcome.NotConfigured);

                Debug.LogWarning($"the web server refused to begin a {provider} sign-in with {refused.Code}");
                return new ProviderAnswer(ProviderOutcome.Unreadable);
            }
            catch (WebUnreachableException)
            {
                return new ProviderAnswer(ProviderOutcome.Unreachable);
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return new ProviderAnswer(ProviderOutcome.Unreadable);
            }
        }

        /// <summary>
        /// Remembers an in-flight provider sign-in past a quit, sealed by the
        /// vault just as a remembered session is, so relaunching meets the
        /// attempt again.
        /// </summary>
        /// <returns>The pending sign-in to poll this run.</returns>
        public PendingProviderSignIn Pend(SignInProvider provider, ProviderSignIn begun, bool remember)
        {
            if (begun == null) throw new ArgumentNullException(nameof(begun));

            // The attempt id and its expiry are packed into a WebSession only so the vault seals
            // them exactly as it seals a session. FindPending reads the id back out of Token.
            var sealed_ = vault.Seal(new WebSession(begun.Attempt, begun.ExpiresAt));

            settings.Profile.Set("pendingSignIn", sealed_);
            settings.Profile.Set("pendingProvider", provider.ToString());
            settings.Profile.Set("pendingRemember", remember);
            // Settings are saved at once so a quit right after Pend still leaves the attempt to be
            // found on relaunch.
            settings.Save();

            return new PendingProviderSignIn(provider, begun.Attempt, begun.ExpiresAt, remember, begun.PollAfter, sealed_);
        }

        /// <summary>The provider sign-in a quit left behind, or null - cleared at read if it opens as nothing.</summary>
        public PendingProviderSignIn FindPending()
        {
            var sealed_ = settings.Profile.Text("pendingSignIn");
            var carried = string.IsNullOrEmpty(sealed_) ? null : vault.Open(sealed_);

            // A record is dropped as a whole when it cannot be opened, when its provider name is
            // unknown or not an enum member, or when it has expired. Enum.TryParse also accepts
            // numeric text, which is why IsDefined is checked as well.
            if (carried == null
                || !Enum.TryParse(settings.Profile.Text("pendingProvider"), out SignInProvider provider)
                || !Enum.IsDefined(typeof(SignInProvider), provider)
                || carried.ExpiresAt <= DateTimeOffset.UtcNow)
            {
                ForgetPending();
                return null;
            }

            // A resumed poll has no PollAfter from the server, so it waits the fixed
            // ResumedPollAfter before the first ask.
            return new PendingProviderSignIn(provider, carried.Token, carried.ExpiresAt,
                                             settings.Profile.Flag("pendingRemember"), ResumedPollAfter, sealed_);
        }

        /// <summary>How long a resumed poll waits before its first ask.</summary>
        public static readonly TimeSpan ResumedPollAfter = TimeSpan.FromSeconds(2);

        /// <summary>Provider transport failures accepted before the wait stops asking.</summary>
        public const int ProviderTransportRetries = 2;

        private CancellationTokenSource interval;
        private bool pollNow;
        private bool closed;

        /// <summary>
        /// Waits for a provider sign-in, polling until it finishes, the
        /// attempt expires, or the call is cancelled. A signed-in session is
        /// established here exactly as a form sign-in is. Afterwards the
        /// pending record is forgotten if it still names this attempt.
        /// </summary>
        public async Task<ProviderOutcome> AwaitProviderAsync(PendingProviderSignIn pending, CancellationToken cancellation)
        {
            if (pending == null) throw new ArgumentNullException(nameof(pending));

            // each wait starts counting fresh
            pollNow = false;

            try
            {
                return await PollProviderAsync(pending, cancellation);
            }
            finally
            {
                // The record is forgotten only while it still holds this attempt's sealed text, so
                // a newer Pend made during the wait survives. After Dispose nothing is touched,
                // because the settings may be in use elsewhere.
                if (!closed && settings.Profile.Text("pendingSignIn") == pending.SealedAttempt)
                    ForgetPending();
            }
        }

        /// <summary>
        /// Cuts the current poll interval short, or the next one if none is
        /// running.
        /// </summary>
        public void PollProviderNow()
        {
            // The flag is set before the cancel so that a nudge arriving between intervals is
            // still consumed by the next IntervalAsync instead of being lost.
            pollNow = true;
            // The source is read and cleared first so that a second nudge never cancels a source
            // that IntervalAsync has already disposed.
            var interval = this.interval;
            this.interval = null;
            interval?.Cancel();
        }

        private async Task<ProviderOutcome> PollProviderAsync(PendingProviderSignIn pending, CancellationToken cancellation)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return ProviderOutcome.Unreachable; }

            var wait = pending.PollAfter;
            var failures = 0;

            try
            {
                while (true)
                {
                    cancellation.ThrowIfCancellationRequested();

                    ProviderAttempt attempt;
                    try
                    {
                        attempt = await at.ProviderAttemptAsync(pending.Attempt, cancellation);
                        // Only consecutive failures count: a successful read resets the count, so
                        // the wait gives up after three failures in a row, for example, and not
                        // three in total.
                        failures = 0;
                    }
                    catch (WebUnreachableException)
                    {
                        // A passing transport failure must not discard the
                        // attempt; keep the normal interval and ceiling and
                        // retry a few times.
                        if (++failures > ProviderTransportRetries)
                            return ProviderOutcome.Unreachable;
                        // A retry that would wake at or after the expiry is reported as Expired at
                        // once instead of spending one more request. For example, 1.5 s left with
                        // a 2 s wait ends now.
                        if (DateTimeOffset.UtcNow + wait >= pending.ExpiresAt)
                            return ProviderOutcome.Expired;

                        await IntervalAsync(wait, cancellation);
                        continue;
                    }

                    // Any other state, such as still pending, falls through and polls again after
                    // the interval.
                    switch (attempt.State)
                    {
                        case ProviderAttemptState.SignedIn:
                        {
                            // A success without a session is treated like a lost attempt, so the
                            // menu offers a fresh start.
                            if (attempt.Session == null)
                                return ProviderOutcome.Expired;

                            await AdoptAsync(at, attempt.Session, pending.Remember);
                            return ProviderOutcome.SignedIn;
                        }

                        case ProviderAttemptState.NeedsUsername:
                            return ProviderOutcome.NeedsUsername;

                        case ProviderAttemptState.Failed:
                            return ProviderOutcome.Failed;
                    }

                    // The server's latest PollAfter replaces the starting wait, so each interval
                    // follows the server's pacing.
                    wait = attempt.PollAfter;
                    if (DateTimeOffset.UtcNow + wait >= pending.ExpiresAt)
                        return ProviderOutcome.Expired;

                    await IntervalAsync(wait, cancellation);
                }
            }
            catch (OperationCanceledException)
            {
                return ProviderOutcome.Cancelled;
            }
            catch (WebRefusedException refused)
            {
                // Refusals arrive here only from outside the inner try, because that try catches
                // only transport failures; AdoptAsync's refusals land here as well.
                return Refused(refused);
            }
            catch (WebUnreachableException)
            {
                return ProviderOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return ProviderOutcome.Unreadable;
            }
        }

        /// <summary>Waits between polls, cancellable by the waiter and consumable by PollProviderNow.</summary>
        private async Task IntervalAsync(TimeSpan length, CancellationToken cancellation)
        {
            if (pollNow)
            {
                pollNow = false;
                return;
            }

            using (var mine = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                interval = mine;
                try { await Task.Delay(length, mine.Token); }
                catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) { /* nudged; the next read names it */ }
                finally
                {
                    // The flag is cleared even after a full, un-nudged delay, so a nudge that
                    // lands during an interval shortens that interval only and never the next.
                    pollNow = false;
                    // The field is cleared only if it still points to this source, so a newer
                    // interval's source is never overwritten.
                    if (interval == mine) interval = null;
                }
            }
        }

        private void ForgetPending()
        {
            var forgot = false;

            foreach (var key in new[] { "pendingSignIn", "pendingProvider", "pendingRemember" })
                if (settings.Profile.Has(key)) { settings.Profile.Remove(key); forgot = true; }

            if (forgot) settings.Save();
        }

        /// <summary>
        /// Hands a provider attempt the username the player chose. A signed-in
        /// session is established here, exactly as from PollProviderAsync.
        /// </summary>
        public async Task<ProviderOutcome> ChooseProviderUsernameAsync(string attempt, string username, bool remember)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return ProviderOutcome.Unreachable; }

            try
            {
                var issued = await at.ChooseUsernameAsync(attempt, username);
                await AdoptAsync(at, issued, remember);
                return ProviderOutcome.SignedIn;
            }
            catch (WebRefusedException refused)
            {
                return Refused(refused);
            }
            catch (WebUnreachableException)
            {
                return ProviderOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return ProviderOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Asks for an account. Nothing is signed in on success: the account
        /// still waits for its verification.
        /// </summary>
        public async Task<RegisterOutcome> RegisterAsync(
            string username, string password, string email, string acceptedTerms, string acceptedPrivacy)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return RegisterOutcome.Unreachable; }

            try
            {
                await at.RegisterAsync(username, password, email, acceptedTerms, acceptedPrivacy);
                return RegisterOutcome.Registered;
            }
            catch (WebRefusedException refused)
            {
                switch (refused.Code)
                {
                    case "username_not_permitted": return RegisterOutcome.UsernameNotPermitted;
                    case "password_too_short":     return RegisterOutcome.PasswordTooShort;
                    case "password_too_long":      return RegisterOutcome.PasswordTooLong;
                    case "username_taken":         return RegisterOutcome.UsernameTaken;
                    case "email_not_permitted":    return RegisterOutcome.EmailNotPermitted;
                    case "email_taken":            return RegisterOutcome.EmailTaken;
                    case "legal_not_published":    return RegisterOutcome.LegalNotPublished;
                    case "agreement_out_of_date": return RegisterOutcome.AgreementOutOfDate;

                    default:
                        Debug.LogWarning($"the web server refused the registration with {refused.Code}");
                        return RegisterOutcome.Unreadable;
                }
            }
            catch (WebUnreachableException)
            {
                return RegisterOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return RegisterOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Proves a typed verification code. A wrong code and too many wrong
        /// ones name their own outcomes; any other refusal is logged and read
        /// as Unreadable.
        /// </summary>
        public async Task<VerifyOutcome> VerifyAsync(string username, string code)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return VerifyOutcome.Unreachable; }

            try
            {
                await at.VerifyAsync(username, code);
                return VerifyOutcome.Verified;
            }
            catch (WebRefusedException refused)
            {
                switch (refused.Code)
                {
                    case "verification_refused": return VerifyOutcome.Refused;
                    case "too_many_attempts":    return VerifyOutcome.TooManyAttempts;
                    default:
                        Debug.LogWarning($"the web server refused the verification with {refused.Code}");
                        return VerifyOutcome.Unreadable;
                }
            }
            catch (WebUnreachableException)
            {
                return VerifyOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return VerifyOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Asks for a fresh verification code. Only the throttle gets its own
        /// outcome; other refusals are logged and read as Unreadable.
        /// </summary>
        public async Task<ResendOutcome> ResendVerificationAsync(string username)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return ResendOutcome.Unreachable; }

            try
            {
                await at.ResendVerificationAsync(username);
                return ResendOutcome.Sent;
            }
            catch (WebRefusedException refused)
            {
                if (refused.Code == "too_many_attempts") return ResendOutcome.TooManyAttempts;

                Debug.LogWarning($"the web server refused another code with {refused.Code}");
                return ResendOutcome.Unreadable;
            }
            catch (WebUnreachableException)
            {
                return ResendOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return ResendOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Asks for a reset code to be e-mailed, in the menu's language.
        /// "Sent" says nothing about whether an account waits behind the address.
        /// </summary>
        public async Task<ResetRequestOutcome> RequestPasswordResetAsync(string email)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return ResetRequestOutcome.Unreachable; }

            try
            {
                await at.RequestPasswordResetAsync(email, Badlands.Unity.Presentation.Narration.Code(MenuWords.Language));
                return ResetRequestOutcome.Sent;
            }
            catch (WebRefusedException refused)
            {
                switch (refused.Code)
                {
                    case "email_not_permitted": return ResetRequestOutcome.EmailNotPermitted;
                    case "too_many_attempts":   return ResetRequestOutcome.TooManyAttempts;
                    default:
                        Debug.LogWarning($"the web server refused a password reset request with {refused.Code}");
                        return ResetRequestOutcome.Unreadable;
                }
            }
            catch (WebUnreachableException)
            {
                return ResetRequestOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return ResetRequestOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Spends the code on a new password - no sign-in follows.
        /// </summary>
        public async Task<PasswordResetAnswer> ResetPasswordAsync(string email, string code, string password)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return new PasswordResetAnswer(PasswordResetOutcome.Unreachable); }

            try
            {
                var stepUp = await at.ResetPasswordAsync(email, code, password);
                return new PasswordResetAnswer(PasswordResetOutcome.Reset, stepUp);
            }
            catch (WebRefusedException refused)
            {
                // Reset refusals map through their own table; shared codes such as
                // "too_many_attempts" get reset-specific outcomes.
                return new PasswordResetAnswer(Refused(refused.Code));
            }
            catch (WebUnreachableException)
            {
                return new PasswordResetAnswer(PasswordResetOutcome.Unreachable);
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return new PasswordResetAnswer(PasswordResetOutcome.Unreadable);
            }
        }

        private static PasswordResetOutcome Refused(string code)
        {
            switch (code)
            {
                case "email_not_permitted":  return PasswordResetOutcome.EmailNotPermitted;
                case "too_many_attempts":    return PasswordResetOutcome.TooManyAttempts;
                case "password_too_short":   return PasswordResetOutcome.PasswordTooShort;
                case "password_too_long":    return PasswordResetOutcome.PasswordTooLong;
                case "reset_code_wrong":     return PasswordResetOutcome.CodeWrong;
                case "reset_code_expired":   return PasswordResetOutcome.CodeExpired;
                case "reset_code_used":      return PasswordResetOutcome.CodeUsed;
                case "reset_code_locked":    return PasswordResetOutcome.CodeLocked;
                default:
                    Debug.LogWarning($"the web server refused a password reset with {code}");
                    return PasswordResetOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Reads a legal document - no session involved. "legal_not_published"
        /// arrives as its own outcome; any other refusal is logged and read
        /// as Unreadable.
        /// </summary>
        public async Task<LegalAnswer> LegalAsync(LegalDocumentName document)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return new LegalAnswer(LegalOutcome.Unreachable); }

            try
            {
                var read = await at.LegalAsync(document);
                return new LegalAnswer(LegalOutcome.Published, read);
            }
            catch (WebRefusedException refused)
            {
                if (refused.Code == "legal_not_published")
                    return new LegalAnswer(LegalOutcome.NotPublished);

                Debug.LogWarning($"the web server refused the document with {refused.Code}");
                return new LegalAnswer(LegalOutcome.Unreadable);
            }
            catch (WebUnreachableException)
            {
                return new LegalAnswer(LegalOutcome.Unreachable);
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return new LegalAnswer(LegalOutcome.Unreadable);
            }
        }

        /// <summary>
        /// Reads the published rulebook; no session is needed.
        /// </summary>
        public async Task<RulebookAnswer> RulebookAsync()
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return new RulebookAnswer(LegalOutcome.Unreachable); }

            try
            {
                // English asks for the server's default; other languages name their code
                var language = Narration.Language;
                // A null code makes the server pick its default text.
                var read = await at.RulebookAsync(language == GameLanguage.English ? null : Narration.Code(language));
                return new RulebookAnswer(LegalOutcome.Published, read);
            }
            catch (WebRefusedException refused)
            {
                if (refused.Code == "rulebook_not_published")
                    return new RulebookAnswer(LegalOutcome.NotPublished);

                Debug.LogWarning($"the web server refused the rulebook with {refused.Code}");
                return new RulebookAnswer(LegalOutcome.Unreadable);
            }
            catch (WebUnreachableException)
            {
                return new RulebookAnswer(LegalOutcome.Unreachable);
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return new RulebookAnswer(LegalOutcome.Unreadable);
            }
        }

        /// <summary>
        /// A source of server-issued seat tickets for the signed-in account,
        /// or null when nobody is signed in. Each call opens its own link with
        /// the session's bearer and yields null when there is no seat.
        /// </summary>
        public System.Func<Badlands.Unity.Player.SeatTicket> SeatTickets()
        {
            // The session and server are captured now, so tickets keep using this session even
            // after a later sign-out or server change.
            var signedIn = Web;
            if (signedIn == null) return null;

            var at = WebServer;
            var through = web;

            return () =>
            {
                // Each ticket uses a throwaway link, so the source never shares or disposes this
                // session's cached link.
                using (var link = new Badlands.WebClient.WebLink(at, through))
                {
                    try
                    {
                        // The call blocks synchronously on the seat request; the source is meant
                        // to be called where waiting is acceptable.
                        var answer = link.SignedIn(signedIn).SeatAsync().GetAwaiter().GetResult();
                        return new Badlands.Unity.Player.SeatTicket(answer.Server, answer.Ticket);
                    }
                    catch (Badlands.WebClient.WebRefusedException refused) when (refused.Code == "no_seat")
                    {
                        return null;   // nothing to be seated in
                    }
                }
            };
        }

        /// <summary>Leaves the session parked for the duel this quit goes toward.</summary>
        public void CarryAcrossTheDuel()
        {
            // Calling this with nobody signed in clears anything carried earlier instead of
            // keeping a stale session.
            carried = Web == null ? null : new Held(Web, Player, Inventory);
        }

        /// <summary>Whose session is carried right now, or null when nothing is carried.</summary>
        public static string CarriedAccount { get { return carried?.Player?.Username; } }

        /// <summary>
        /// Takes the carried session back and adopts it. Only a return from a
        /// duel counts; otherwise the carried session is dropped.
        /// </summary>
        public bool TakeBack(bool backFromADuel)
        {
            // The carried session is consumed on every call, so a later TakeBack never adopts it a
            // second time.
            var held = carried;
            carried = null;

            if (!backFromADuel || held == null) return false;

            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return false; }

            // The session is adopted from what was carried, with no MeAsync round trip; the player
            // and inventory are the ones held when the duel began.
            Take(held.Web, held.Player, at.SignedIn(held.Web));
            Inventory = held.Inventory;

            // Open, unlike BeginAsync, is synchronous, which keeps TakeBack synchronous. Account
            // has just been set by Take.
            decks.Open(held.Player.Username, Account);
            return true;
        }

        /// <summary>
        /// A fresh account read for the session already held. A session the
        /// server no longer accepts is dropped.
        /// </summary>
        public async Task<ResumeOutcome> RereadAsync()
        {
            var session = Web;
            if (session == null) return ResumeOutcome.NothingRemembered;

            var outcome = await ConfirmAsync(session);

            if (outcome == ResumeOutcome.Ended)
            {
                // Forget has already run inside ConfirmAsync; clearing the held state here
                // completes the sign-out locally.
                Web = null;
                Player = null;
                Inventory = null;
                Account = null;
                decks.Close();
            }
            return outcome;
        }

        /// <summary>
        /// Resumes whatever was remembered, by asking the home once. A refused
        /// session forgets the record silently.
        /// </summary>
        public async Task<ResumeOutcome> ResumeAsync()
        {
            var sealed_ = settings.Profile.Text("sessionToken");
            if (string.IsNullOrEmpty(sealed_))
                return ResumeOutcome.NothingRemembered;

            var token = vault.Open(sealed_);
            if (token == null)
            {
                // sealed where this install cannot open it
                Forget();
                return ResumeOutcome.NotThisDevice;
            }

            return await ConfirmAsync(token);
        }

        /// <summary>Confirms a bearer by reading the account, and on acceptance establishes the session.</summary>
        private async Task<ResumeOutcome> ConfirmAsync(WebSession session)
        {
            WebLink at;
            try { at = Link(); }
            catch (ArgumentException) { return ResumeOutcome.Unreachable; }   // no home named

            var account = at.SignedIn(session);

            try
            {
                var me = await account.MeAsync();
                // The session is set before the inventory and decks are read, so a failure in
                // those later steps still leaves the player signed in.
                Take(session, me, account);
                await TakeInventoryAsync(account);

                await decks.BeginAsync(me.Username, account);

                return ResumeOutcome.Resumed;
            }
            catch (WebRefusedException refused)
            {
                // the home itself turned us away, so this record is dead
                if (refused.Code == "unauthenticated") { Forget(); return ResumeOutcome.Ended; }

                Debug.LogWarning($"the web server refused the remembered session with {refused.Code}");
                return ResumeOutcome.Unreadable;
            }
            catch (WebUnreachableException)
            {
                return ResumeOutcome.Unreachable;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return ResumeOutcome.Unreadable;
            }
        }

        /// <summary>
        /// Tells the home to revoke the session - best-effort - and clears the
        /// held session and its remembered record whatever the answer.
        /// </summary>
        public async Task SignOutAsync()
        {
            var account = Account;
            if (account == null)
                return;

            try
            {
                await account.SignOutAsync();
            }
            catch (WebRefusedException refused)
            {
                if (refused.Code != "unauthenticated")
                    Debug.LogWarning($"the web server refused the sign-out with {refused.Code}");
            }
            catch (WebUnreachableException refused)
            {
                Debug.LogWarning($"{refused.Message}; the session is cleared here and stays live at the server until it expires");
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
            }
            finally
            {
                // Local state is cleared even when revocation failed, so the menu never shows a
                // session the player asked to end.
                Web = null;
                Player = null;
                Inventory = null;
                Account = null;
                decks.Close();
                Forget();
            }
        }

        /// <summary>
        /// Asks the server to change the worn avatar; the answer is the new
        /// view. Returns whether the change took.
        /// </summary>
        public async Task<bool> WearAvatarAsync(string avatar)
        {
            var account = Account;
            if (account == null) return false;

            try
            {
                // The server's answer replaces Player only on success. On failure the old view
                // stays as it was.
                Player = await account.WearAvatarAsync(avatar);    // the answer, never the working copy
                return true;
            }
            catch (WebRefusedException refused)
            {
                Debug.LogWarning($"the web server refused the avatar {avatar} with {refused.Code}");
                return false;
            }
            catch (WebUnreachableException refused)
            {
                Debug.LogWarning($"{refused.Message}; the avatar was not changed");
                return false;
            }
            catch (WebProtocolException invalidReply)
            {
                Debug.LogWarning(invalidReply.Message);
                return false;
            }
        }

        /// <summary>Stops pending-record cleanup and releases the link.</summary>
        public void Dispose()
        {
            // The pending-record cleanup in AwaitProviderAsync checks this flag, so a wait
            // finishing after disposal leaves the settings alone.
            closed = true;
            link?.Dispose();
            link = null;
        }

        /// <summary>
        /// Establishes a signed-in session from an issued one: reads the
        /// account, fetches the holdings, opens the deck store, and remembers
        /// the sealed session only when remembering was chosen.
        /// </summary>
        private async Task AdoptAsync(WebLink at, WebSession issued, bool remember)
        {
            var account = at.SignedIn(issued);
            var me = await account.MeAsync();
            // Take runs before the inventory read, whose failures are logged and then swallowed. A
            // failing MeAsync, however, propagates to the caller before anything is set.
            Take(issued, me, account);
            await TakeInventoryAsync(account);

            await decks.BeginAsync(me.Username, account);

            // Without remember, no record is written, and one already saved from before is
            // removed so a later launch never resumes it.
            if (remember)
            {
                settings.Profile.Set("sessionToken", vault.Seal(issued));
                settings.Save();
            }
            else
            {
                Forget();
            }
        }

        private static ProviderOutcome Refused(WebRefusedException refused)
        {
            switch (refused.Code)
            {
                // A vanished attempt and one that cannot yet take a username are both shown as
                // Expired, which sends the player back to start over.
                case "no_such_attempt":
                case "attempt_not_ready":
                    return ProviderOutcome.Expired;
                case "username_taken":
                    return ProviderOutcome.UsernameTaken;
                case "username_not_permitted":
                    return ProviderOutcome.UsernameNotPermitted;
                default:
                    Debug.LogWarning($"the web server refused the provider sign-in with {refused.Code}");
                    return ProviderOutcome.Unreadable;
            }
        }

        private void Take(WebSession issued, PlayerView me, AccountLink account)
        {
            Web = issued;
            Player = me;
            Account = account;
        }

        /// <summary>
        /// Reads the holdings of the account that just signed in. A failure is
        /// logged and leaves no inventory.
        /// </summary>
        private async Task TakeInventoryAsync(AccountLink account)
        {
            try
            {
                Inventory = await account.InventoryAsync();
            }
            catch (WebRefusedException refused)
            {
                Inventory = null;
                Debug.LogWarning($"the web server refused the holdings with {refused.Code}");
            }
            catch (WebUnreachableException refused)
            {
                Inventory = null;
                Debug.LogWarning($"{refused.Message}; this session holds no inventory until the next one");
            }
            catch (WebProtocolException invalidReply)
            {
                Inventory = null;
                Debug.LogWarning(invalidReply.Message);
            }
        }

        /// <summary>Drops any remembered session record, and nothing else.</summary>
        private void Forget()
        {
            if (settings.Profile.Has("sessionToken"))
            {
                settings.Profile.Remove("sessionToken");
                settings.Save();
            }
        }

        /// <summary>
        /// A link aimed at the home currently named in settings - rebuilt
        /// only when that name changes.
        /// </summary>
        private WebLink Link()
        {
            // An ArgumentException from building the link means no usable home is named; every
            // caller maps that to Unreachable, or to false in TakeBack, rather than blaming the
            // player's input.
            var server = WebServer;
            if (link != null && linkedTo == server) return link;

            var fresh = new WebLink(server, web);
            link?.Dispose();
            // The old link is disposed only after the new one is built, so a throwing constructor
            // leaves the previous link and its recorded server in place.
            link = fresh;
            linkedTo = server;
            return link;
        }

        /// <summary>
        /// The session, its player and what they own, parked by a duel's quit
        /// and taken back by the next menu. Static because it outlives the
        /// MenuSession that parked it.
        /// </summary>
        private static Held carried;

        private sealed class Held
        {
            internal Held(WebSession web, PlayerView player, InventoryView inventory)
            {
                Web = web;
                Player = player;
                Inventory = inventory;
            }

            internal WebSession Web { get; }
            internal PlayerView Player { get; }
            internal InventoryView Inventory { get; }
        }
    }
}
