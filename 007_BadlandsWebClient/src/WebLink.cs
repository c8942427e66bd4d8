using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Badlands.WebClient
{
    /// <summary>
    /// A web server's `/v1/` surface (`docs/WEB_SERVER.md` §10): each method is a route.
    ///
    /// One method is one exchange, and which credential it carries is fixed by its route:
    /// none here. The `/me/` routes carry a bearer session, and `SignedIn` builds the link
    /// that carries it.
    ///
    /// A failed exchange throws, typed by whether it reached the server at all. The web
    /// server's own codes are `WebRefusal`'s; `ExchangeAsync` is the seam beneath both.
    /// </summary>
    public sealed class WebLink : IDisposable
    {
        private const string Bearer = "Bearer";

        /// <summary>Rooted, this server's authority for a request's `Uri`.</summary>
        public WebLink(string baseUrl) : this(baseUrl, null)
        {
        }

        /// <summary>
        /// Over a handler the link does not dispose on its own.
        /// </summary>
        public WebLink(string baseUrl, HttpMessageHandler? handler)
        {
            // A null is refused here before `Uri.TryCreate` is reached, so it surfaces as its own
            // argument error rather than as "not an absolute URL".
            if (baseUrl == null) throw new ArgumentNullException(nameof(baseUrl));
            if (!Uri.TryCreate(baseUrl, UriKind.Absolute, out var authority))
                throw new ArgumentException("a web server's base URL is an absolute URL, " +
                    $"and `{baseUrl}` is not one", nameof(baseUrl));
            BaseUrl = authority.ToString().TrimEnd('/');
            // Only a client built here is the link's to dispose; a caller's handler stays the
            // caller's, since `disposeHandler` is false.
            ownsHttp = handler == null;
            http = handler == null ? new HttpClient() : new HttpClient(handler, disposeHandler: false);
        }

        /// <summary>The base URL as parsed, with no trailing `/`; every route's path is appended to it.</summary>
        public string BaseUrl { get; }

        private readonly HttpClient http;
        private readonly bool ownsHttp;

        /// <summary>
        /// `POST /v1/register`: `docs/WEB_SERVER.md` §10. A rejection is a `WebRefusal`'s
        /// code on the exception, named rather than parsed from a string.
        ///
        /// Accepted agreements are the documents' versions (`LegalAsync`); an out-of-date
        /// one is `WebRefusal.AgreementOutOfDate`.
        /// </summary>
        [WebRoute("POST", "/v1/register")]
        public async Task<RegisteredAccount> RegisterAsync(
            string username, string password, string email,
            string acceptedTerms, string acceptedPrivacy, CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Post, "/v1/register",
                WebJson.Body(("username", username), ("password", password), ("email", email),
                             ("acceptedTerms", acceptedTerms), ("acceptedPrivacy", acceptedPrivacy)),
                null, cancellationToken).ConfigureAwait(false);
            return WebJson.Read(body, b => new RegisteredAccount
            {
                Username = WebJson.Text(b, "username"),
                DisplayName = WebJson.Text(b, "displayName"),
                VerificationRequired = WebJson.Flag(b, "verificationRequired"),
            });
        }

        /// <summary>
        /// `POST /v1/verify`: `docs/WEB_SERVER.md` §10, the code `RegisterAsync`'s
        /// account was mailed. A wrong or expired code is `WebRefusal.VerificationRefused`.
        /// </summary>
        [WebRoute("POST", "/v1/verify")]
        public Task VerifyAsync(string username, string code, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "/v1/verify", WebJson.Body(("username", username), ("code", code)),
                null, cancellationToken);

        /// <summary>
        /// `POST /v1/verify/resend`: a fresh code for the named account
        /// (`docs/WEB_SERVER.md` §10).
        /// </summary>
        [WebRoute("POST", "/v1/verify/resend")]
        public Task ResendVerificationAsync(string username, CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "/v1/verify/resend", WebJson.Body(("username", username)),
                null, cancellationToken);

        /// <summary>
        /// The server's current terms or privacy document, `GET /v1/legal/{document}`
        /// (`docs/WEB_SERVER.md` §10), read with no session. A document not yet published
        /// is `WebRefusal.LegalNotPublished`.
        /// </summary>
        [WebRoute("GET", "/v1/legal/{document}")]
        public async Task<LegalDocument> LegalAsync(
            LegalDocumentName document, CancellationToken cancellationToken = default)
        {
            // Only the enum's two wire names can reach the path, so nothing here needs escaping.
            var body = await SendAsync(HttpMethod.Get, $"/v1/legal/{WireNameOf(document)}",
                null, null, cancellationToken).ConfigureAwait(false);
            // The answer's `document` is read back rather than assumed to match the one asked for;
            // an unknown name is a protocol error, not a default.
            return WebJson.Read(body, b => new LegalDocument
            {
                Document = DocumentNamed(WebJson.Text(b, "document")),
                Version = WebJson.Text(b, "version"),
                Body = WebJson.Text(b, "body"),
            });
        }

        /// <summary>
        /// The structured rules reference, `GET /v1/rulebook` (`docs/WEB_SERVER.md` §11).
        ///
        /// The body is returned as an opaque string, never parsed. The argument is an
        /// ISO 639-1 language code; none is the server's default language. A rulebook not
        /// yet published is `WebRefusal.RulebookNotPublished`.
        /// </summary>
        [WebRoute("GET", "/v1/rulebook")]
        public async Task<string> RulebookAsync(string? language = null,
            CancellationToken cancellationToken = default)
        {
            // The language is escaped so a stray `&` or `=` cannot add a query parameter of its
            // own.
            var route = language == null ? "/v1/rulebook" : "/v1/rulebook?language=" + Uri.EscapeDataString(language);
            var body = await SendAsync(HttpMethod.Get, route, null, null, cancellationToken).ConfigureAwait(false);
            // Only the `body` field is taken out, as text; its contents are left to the caller.
            return WebJson.Read(body, b => WebJson.Text(b, "body"));
        }

        /// <summary>
        /// `POST /v1/login`: `docs/WEB_SERVER.md` §10. The answer is a bearer session.
        /// </summary>
        [WebRoute("POST", "/v1/login")]
        public async Task<WebSession> SignInAsync(string username, string password, CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Post, "/v1/login",
                WebJson.Body(("username", username), ("password", password)), null, cancellationToken)
                .ConfigureAwait(false);
            // Both fields are required here, unlike a provider attempt, where a session may be
            // absent.
            return WebJson.Read(body, b => new WebSession(
                WebJson.Text(b, "token"), WebJson.Instant(b, "expiresAt")));
        }

        /// <summary>
        /// `POST /v1/password/forgot`: a code to the named account's mail. Nothing
        /// is returned: a code goes by mail, never in an answer, or the mail would
        /// prove nothing.
        ///
        /// `language` is an ISO 639-1 code for the mail.
        /// </summary>
        [WebRoute("POST", "/v1/password/forgot")]
        public Task RequestPasswordResetAsync(string email, string language,
            CancellationToken cancellationToken = default) =>
            SendAsync(HttpMethod.Post, "/v1/password/forgot",
                WebJson.Body(("email", email), ("language", language)), null, cancellationToken);

        /// <summary>
        /// `POST /v1/password/reset`: the mailed code and a new password for the account
        /// at `email`. The answer is the account's name.
        ///
        /// A code that has had too many wrong tries is `WebRefusal.ResetCodeLocked`.
        /// </summary>
        [WebRoute("POST", "/v1/password/reset")]
        public async Task<string> ResetPasswordAsync(string email, string code, string password,
            CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Post, "/v1/password/reset",
                WebJson.Body(("email", email), ("code", code), ("password", password)), null, cancellationToken)
                .ConfigureAwait(false);
            return WebJson.Read(body, b => WebJson.Text(b, "username"));
        }

        /// <summary>
        /// `POST /v1/auth/{provider}/begin`: a sign-in with a provider
        /// (`docs/WEB_SERVER.md` §10). The answer names the attempt and the URL to open;
        /// `ProviderAttemptAsync` is asked after it has been opened.
        /// `WebRefusal.ProviderNotConfigured` is an operator's missing key, not a
        /// player's fault.
        /// </summary>
        [WebRoute("POST", "/v1/auth/{provider}/begin")]
        public async Task<ProviderSignIn> BeginProviderSignInAsync(
            SignInProvider provider, CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Post,
                $"/v1/auth/{WireNameOf(provider)}/begin", null, null, cancellationToken)
                .ConfigureAwait(false);
            return WebJson.Read(body, b => new ProviderSignIn
            {
                Attempt = WebJson.Text(b, "attempt"),
                Url = WebJson.Text(b, "url"),
                PollAfter = TimeSpan.FromMilliseconds(WebJson.Number(b, "pollAfterMs")),
                ExpiresAt = WebJson.Instant(b, "expiresAt"),
            });
        }

        /// <summary>
        /// `GET /v1/auth/attempts/{attempt}`: where a begun sign-in stands
        /// (`docs/WEB_SERVER.md` §10). `PollAttemptUntilAsync` is the loop a client runs; a
        /// caller that wants a different one calls this directly. An attempt in
        /// `ProviderAttemptState.NeedsUsername` is then finished with
        /// `ChooseUsernameAsync`.
        /// </summary>
        [WebRoute("GET", "/v1/auth/attempts/{attempt}")]
        public async Task<ProviderAttempt> ProviderAttemptAsync(string attempt,
            CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Get,
                $"/v1/auth/attempts/{Segment(attempt, nameof(attempt))}", null, null, cancellationToken)
                .ConfigureAwait(false);
            return WebJson.Read(body, b =>
            {
                // A token is optional because only some states carry a session; its absence leaves
                // `Session` null.
                var token = WebJson.OptionalText(b, "token");
                return new ProviderAttempt
                {
                    State = WebJson.Named<ProviderAttemptState>(b, "state"),
                    PollAfter = TimeSpan.FromMilliseconds(WebJson.Number(b, "pollAfterMs")),
                    Session = token == null ? null : new WebSession(
                        token, WebJson.OptionalInstant(b, "expiresAt")
                            ?? throw new WebProtocolException(
                                "the web server answered a provider attempt carrying a `token` and no " +
                                "`expiresAt`, which `docs/WEB_SERVER.md` §10 answers together")),
                };
            });
        }

        /// <summary>
        /// `POST /v1/auth/attempts/{attempt}/username`: the name a player chooses for a
        /// new account before its first provider sign-in (`docs/WEB_SERVER.md` §10). The
        /// answer is a session; a name in use is `WebRefusal.UsernameTaken`, and an
        /// attempt not yet waiting for a name is `WebRefusal.AttemptNotReady`.
        /// </summary>
        [WebRoute("POST", "/v1/auth/attempts/{attempt}/username")]
        public async Task<WebSession> ChooseUsernameAsync(
            string attempt, string username, CancellationToken cancellationToken = default)
        {
            var body = await SendAsync(HttpMethod.Post,
                $"/v1/auth/attempts/{Segment(attempt, nameof(attempt))}/username",
                WebJson.Body(("username", username)), null, cancellationToken).ConfigureAwait(false);
            return WebJson.Read(body, b => new WebSession(
                WebJson.Text(b, "token"), WebJson.Instant(b, "expiresAt")));
        }

        /// <summary>
        /// Polls a provider sign-in, sleeping each attempt's own
        /// `ProviderAttempt.PollAfter` (`docs/WEB_SERVER.md` §10), and returns the
        /// attempt at `reached`, or `null` when `within` would run out before the next
        /// poll. The deadline is this client's own clock.
        /// </summary>
        public async Task<ProviderAttempt?> PollAttemptUntilAsync(string attempt,
            ProviderAttemptState reached, TimeSpan within, CancellationToken cancellationToken = default)
        {
            // The budget counts from the first poll, and includes each exchange's own time as well
            // as the sleeps.
            var waited = Stopwatch.StartNew();
            while (true)
            {
                var answered = await ProviderAttemptAsync(attempt, cancellationToken).ConfigureAwait(false);
                // The state is checked before the budget, so an attempt already at `reached` is
                // returned even once `within` has run out.
                if (answered.State == reached) return answered;
                // The loop gives up when the time left is no more than the next wait. With
                // `within` at 10 s, 9 s elapsed and a `PollAfter` of 2 s, it returns null instead
                // of sleeping past the deadline. Any state other than `reached`, `Failed`
                // included, keeps it polling until then.
                if (within - waited.Elapsed <= answered.PollAfter) return null;
                // Cancellation during the sleep throws `TaskCanceledException` from here, not
                // null.
                await Task.Delay(answered.PollAfter, cancellationToken).ConfigureAwait(false);
            }
        }

        /// <summary>A link for the `/me/` routes, carrying `session`.</summary>
        public AccountLink SignedIn(WebSession session)
        {
            // A null session is refused here, not at the first `/me/` call.
            if (session == null) throw new ArgumentNullException(nameof(session));
            return new AccountLink(this, session);
        }

        /// <summary>Disposes the HTTP client only where the link made it.</summary>
        public void Dispose()
        {
            // An HTTP client over a caller's handler is left undisposed, as the handler is the
            // caller's.
            if (ownsHttp) http.Dispose();
        }

        /// <summary>`docs/WEB_SERVER.md` §10: `LegalDocumentName` on the wire, its lower-case wire name.</summary>
        private static string WireNameOf(LegalDocumentName document) => document switch
        {
            LegalDocumentName.Terms => "terms",
            LegalDocumentName.Privacy => "privacy",
            _ => throw new ArgumentOutOfRangeException(nameof(document)),
        };

        /// <summary>`docs/WEB_SERVER.md` §10: `SignInProvider` on the wire, its lower-case wire name.</summary>
        private static string WireNameOf(SignInProvider provider) => provider switch
        {
            SignInProvider.Google => "google",
            SignInProvider.Discord => "discord",
            SignInProvider.Steam => "steam",
            _ => throw new ArgumentOutOfRangeException(nameof(provider)),
        };

        /// <summary>
        /// One segment of a route's path: escaped, since an id or a token is an arbitrary
        /// string; an empty one is refused.
        /// </summary>
        private static string Segment(string value, string parameter)
        {
            if (value == null) throw new ArgumentNullException(parameter);
            // An empty segment would collapse the route, so `/v1/auth/attempts//username` never
            // goes out.
            if (value.Length == 0) throw new ArgumentException("a path segment is not empty", parameter);
            return Uri.EscapeDataString(value);
        }

        /// <summary>Which document the server named, off its own wire name for it.</summary>
        private static LegalDocumentName DocumentNamed(string written) => written switch
        {
            "terms" => LegalDocumentName.Terms,
            "privacy" => LegalDocumentName.Privacy,
            _ => throw new WebProtocolException(
                $"the web server answered `document` as `{written}`, which is neither of the two " +
                "`docs/WEB_SERVER.md` §10 documents"),
        };

        /// <summary>Which of two exceptions a non-2xx answer is, off whether its body is §10's refusal.</summary>
        private static Exception Refused(int status, string answered, TimeSpan? retryAfter) =>
            WebJson.Refusal(answered) is { } refusal
                ? new WebRefusedException(status, refusal, retryAfter)
                : new WebProtocolException(
                    $"the web server answered {status.ToString(System.Globalization.CultureInfo.InvariantCulture)} " +
                    $"({(System.Net.HttpStatusCode)status}) and a body that is not `docs/WEB_SERVER.md` §10's " +
                    "`{\"error\":\"<code>\"}`, so there is no code to report");

        /// <summary>One exchange: the body on a 2xx, an exception on anything else.</summary>
        internal async Task<string> SendAsync(HttpMethod method, string path, string? body,
            WebSession? session, CancellationToken cancellationToken)
        {
            var (status, answered, retryAfter) =
                await ExchangeAsync(method, path, body, session, cancellationToken).ConfigureAwait(false);
            // Any status outside 2xx throws, redirects included; only 200 to 299 returns a body.
            if (status is < 200 or >= 300) throw Refused(status, answered, retryAfter);
            return answered;
        }

        /// <summary>
        /// One exchange, with the answer's own status and `Retry-After`: the seam. A
        /// transport failure or a timeout throws `WebUnreachableException`.
        /// </summary>
        internal async Task<(int Status, string Answered, TimeSpan? RetryAfter)> ExchangeAsync(
            HttpMethod method, string path, string? body, WebSession? session, CancellationToken cancellationToken)
        {
            using var request = new HttpRequestMessage(method, BaseUrl + path);
            if (body != null)
                request.Content = new StringContent(body, new UTF8Encoding(false), "application/json");
            if (session != null)
                request.Headers.Authorization = new AuthenticationHeaderValue(Bearer, session.Token);

            HttpResponseMessage response;
            try
            {
                response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            }
            catch (HttpRequestException rejected)
            {
                throw new WebUnreachableException(
                    $"the web server at {BaseUrl} did not answer: {rejected.Message}", rejected);
            }
            catch (OperationCanceledException timedOut) when (!cancellationToken.IsCancellationRequested)
            {
                throw new WebUnreachableException(
                    $"the web server at {BaseUrl} did not answer in time", timedOut);
            }

            using (response)
            {
                // The body is read whatever the status, because a refusal's code is in the body.
                var answered = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // Only a `Retry-After` given as a delay is kept; one given as a date comes through
                // as null.
                return ((int)response.StatusCode, answered, response.Headers.RetryAfter?.Delta);
            }
        }
    }
}
