using System;
using System.Globalization;
using System.Text.Json;

namespace Badlands.WebClient;

/// <summary>An operation is a route (e.g. `GET /v1/news` is `[WebRoute("GET", "/v1/news")]`). The attribute lives
/// once, on the method that performs the operation.</summary>
[AttributeUsage(AttributeTargets.Method, Inherited = false)]
public sealed class WebRouteAttribute : Attribute
{
    /// <summary>
    /// Both strings are stored as given, with no check or normalization, so the route reads exactly
    /// as written on the method.
    /// </summary>
    public WebRouteAttribute(string method, string path)
    {
        Method = method;
        Path = path;
    }

    public string Method { get; }

    public string Path { get; }

    /// <summary>
    /// With method "GET" and path "/v1/news" this yields "GET /v1/news", the same form the
    /// summaries use.
    /// </summary>
    public override string ToString() => Method + " " + Path; // type-renders-as-label: the attribute carries the route verbatim, or nothing.
}

/// <summary>The web server answered, and said no — a refusal. The code is the refusal's stable code; the status is
/// the HTTP status the server answered (it maps each code to a status); the web app shows the status's message and
/// keeps the code for support.</summary>
public sealed class WebRefusedException : Exception
{
    public WebRefusedException(int status, string code)
        : this(status, code, null)
    {
    }

    /// <summary>
    /// The message embeds code and status, e.g. status 429 with code "rate_limited" reads "the web
    /// server refused with `rate_limited` (429)"; a null retryAfter means the answer gave no wait.
    /// </summary>
    public WebRefusedException(int status, string code, TimeSpan? retryAfter)
        : base("the web server refused with `" + code + "` (" + status + ")")
    {
        Status = status;
        Code = code;
        RetryAfter = retryAfter;
    }

    /// <summary>The HTTP status of the refusal — the server's own mapping of the code.</summary>
    public int Status { get; }

    /// <summary>The refusal's code, stable for support.</summary>
    public string Code { get; }

    /// <summary>How long before retrying — the `Retry-After` header a 503/rate-limited answer carries, when it did;
    /// for a transient refusal ("try again") the client says when instead of making the reader ask.</summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>The web server could not be reached at all — the transport failed before any answer came (no network,
/// a DNS failure, a timeout). Not a refusal (there was nothing to refuse with) and not a protocol fault (nothing was
/// decoded); the app must say so in its own language and message instead of printing an exception's text to the
/// reader.</summary>
public sealed class WebUnreachableException : Exception
{
    /// <summary>
    /// Kept apart from the refusal and protocol exceptions so a caller can tell "no answer" from
    /// "wrong answer" by type alone.
    /// </summary>
    public WebUnreachableException(string message) : base(message) { }

    public WebUnreachableException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>An answer that should have come didn't: no document after a sign-in completes, a sign-in that never
/// completes, a body that is not the advertised JSON — the boundary's own faults.</summary>
public sealed class WebProtocolException : Exception
{
    /// <summary>
    /// Raised for answers that arrived but cannot be used, so a caller catching only refusals still
    /// sees these as failures.
    /// </summary>
    public WebProtocolException(string message) : base(message) { }

    public WebProtocolException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A Badlands web session — the opaque token obtained via sign-in; it authenticates requests and never
/// identifies the account.</summary>
public sealed class WebSession
{
    public WebSession(string token, DateTimeOffset expiresAt)
    {
        // A null token is rejected here, so Token is never null afterwards; an empty token is not
        // rejected.
        if (token == null)
        {
            throw new ArgumentNullException(nameof(token));
        }

        Token = token;
        ExpiresAt = expiresAt;
    }

    /// <summary>The token — an opaque word sent on requests.</summary>
    public string Token { get; }

    /// <summary>When the session expires — the `expiresAt` the sign-in answer carried (the boundary's own clock).</summary>
    public DateTimeOffset ExpiresAt { get; }

    /// <summary>
    /// The label shows only the expiry and never the token, so logging a session does not print the
    /// word that authenticates requests.
    /// </summary>
    public override string ToString() => "a Badlands web session expiring at " // type-renders-as-label: the label is invariant by construction — the instant rendered with the invariant "O" format, so a user's culture changes none of it.
        + ExpiresAt.ToString("O", CultureInfo.InvariantCulture);
}

/// <summary>A registration the server took (<c>POST /v1/register</c>): the account's username and display
/// name and whether the world's operator has verification switched on — the client then says the account waits for
/// that before anything else.</summary>
public sealed record RegisteredAccount
{
    public required string Username { get; init; }

    public required string DisplayName { get; init; }

    public required bool VerificationRequired { get; init; }
}

/// <summary>A current legal document (`GET /v1/legal/{document}`): which document, its version, and the full text.</summary>
public sealed record LegalDocument
{
    public required LegalDocumentName Document { get; init; }

    public required string Version { get; init; }

    public required string Body { get; init; }
}

/// <summary>Provider sign-in begins (`POST /v1/auth/{provider}/begin`): the attempt to poll with, the URL for
/// the reader to open, when to poll next and when the attempt expires.</summary>
public sealed record ProviderSignIn
{
    public required string Attempt { get; init; }

    public required string Url { get; init; }

    public required TimeSpan PollAfter { get; init; }

    public required DateTimeOffset ExpiresAt { get; init; }
}

/// <summary>One poll of provider sign-in (`GET /v1/auth/attempts/{attempt}`): pending (keep asking after
/// <see cref="PollAfter"/>) or SignedIn — carrying the web session.</summary>
public sealed record ProviderAttempt
{
    /// <summary>
    /// Session is nullable: read it only when State is SignedIn, and read PollAfter to decide when to
    /// ask again while pending.
    /// </summary>
    public required ProviderAttemptState State { get; init; }

    /// <summary>The earliest sensible next poll — meaningful while <see cref="State"/> is `pending`.</summary>
    public required TimeSpan PollAfter { get; init; }

    /// <summary>The web session — present when <see cref="State"/> is `SignedIn`.</summary>
    public WebSession? Session { get; init; }
}
