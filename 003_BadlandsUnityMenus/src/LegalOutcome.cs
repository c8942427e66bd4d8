using System;
using Badlands.WebClient;

namespace Badlands.Unity.Menus;

/// <summary>
/// What a password reset leaves behind: how it ended, and for whom.
/// </summary>
public sealed class PasswordResetAnswer
{
    /// <summary>
    /// Nothing is checked here; the username is kept just as it was given.
    /// </summary>
    public PasswordResetAnswer(PasswordResetOutcome outcome, string username = null)
    {
        Outcome = outcome;
        Username = username;
    }

    public PasswordResetOutcome Outcome { get; }

    /// <summary>
    /// Whom the request was for.
    /// </summary>
    public string Username { get; }
}

/// <summary>
/// Whatever agreeing to a document hosted by the web server leaves behind for the
/// scene that opened it to carry on with.
/// </summary>
public sealed class LegalAnswer
{
    /// <summary>
    /// The document is kept as given, even when the outcome reports that it could not be fetched.
    /// </summary>
    public LegalAnswer(LegalOutcome outcome, LegalDocument document = null)
    {
        Outcome = outcome;
        Document = document;
    }

    public LegalOutcome Outcome { get; }

    /// <summary>
    /// The document that was asked for.
    /// </summary>
    public LegalDocument Document { get; }
}

/// <summary>
/// Whatever fetching a hosted rulebook leaves behind for its scene.
/// </summary>
public sealed class RulebookAnswer
{
    /// <summary>
    /// The markdown is kept as given, whatever the outcome reports.
    /// </summary>
    public RulebookAnswer(LegalOutcome outcome, string markdown = null)
    {
        Outcome = outcome;
        Markdown = markdown;
    }

    public LegalOutcome Outcome { get; }

    /// <summary>
    /// The book itself, in the web server's own words.
    /// </summary>
    public string Markdown { get; }
}

/// <summary>
/// What beginning a sign-in with an outside provider leaves behind.
/// </summary>
public sealed class ProviderAnswer
{
    /// <summary>
    /// Begun is kept as given, whatever the outcome reports.
    /// </summary>
    public ProviderAnswer(ProviderOutcome outcome, ProviderSignIn begun = null)
    {
        Outcome = outcome;
        Begun = begun;
    }

    public ProviderOutcome Outcome { get; }

    /// <summary>
    /// The sign-in the web server began.
    /// </summary>
    public ProviderSignIn Begun { get; }
}

/// <summary>
/// One provider sign-in the web server started, kept while it is waited on: the
/// attempt, the moment it expires, how long to wait before asking again, and whether
/// to remember the account once the sign-in has finished.
/// </summary>
public sealed class PendingProviderSignIn
{
    /// <summary>
    /// Only code in the same assembly can create one, so outside code receives these rather than
    /// building them.
    /// </summary>
    internal PendingProviderSignIn(SignInProvider provider, string attempt, DateTimeOffset expiresAt,
        bool remember, TimeSpan pollAfter, string sealedAttempt)
    {
        Provider = provider;
        Attempt = attempt;
        ExpiresAt = expiresAt;
        Remember = remember;
        PollAfter = pollAfter;
        SealedAttempt = sealedAttempt;
    }

    public SignInProvider Provider { get; }

    public string Attempt { get; }

    public DateTimeOffset ExpiresAt { get; }

    public bool Remember { get; }

    /// <summary>
    /// The wait before the next poll, kept as given here and not checked against ExpiresAt.
    /// </summary>
    public TimeSpan PollAfter { get; }

    /// <summary>
    /// Internal, so it is readable only within its own assembly, unlike Attempt.
    /// </summary>
    internal string SealedAttempt { get; }
}

/// <summary>How fetching a document hosted by the web server ended.</summary>
public enum LegalOutcome { Published, NotPublished, Unreachable, Unreadable }

/// <summary>How a sign-in with an outside provider, or a step of it, ended.</summary>
public enum ProviderOutcome
{
    Begun, SignedIn, NotConfigured, NeedsUsername, Failed, Expired, Cancelled, UsernameTaken,
    UsernameNotPermitted, Unreachable, Unreadable,
}

/// <summary>How signing in with a username and password ended.</summary>
public enum SignInOutcome { SignedIn, InvalidCredentials, TooManyAttempts, EmailNotVerified, Unreachable, Unreadable }

/// <summary>How registering an account ended.</summary>
public enum RegisterOutcome
{
    Registered, UsernameNotPermitted, PasswordTooShort, PasswordTooLong, UsernameTaken, EmailNotPermitted,
    EmailTaken, LegalNotPublished, AgreementOutOfDate, Unreachable, Unreadable,
}

/// <summary>How verifying an email address ended.</summary>
public enum VerifyOutcome { Verified, Refused, TooManyAttempts, Unreachable, Unreadable }

/// <summary>How asking for the verification code again ended.</summary>
public enum ResendOutcome { Sent, TooManyAttempts, Unreachable, Unreadable }

/// <summary>How asking for a password reset ended.</summary>
public enum ResetRequestOutcome { Sent, EmailNotPermitted, TooManyAttempts, Unreachable, Unreadable }

/// <summary>How resetting a password ended.</summary>
public enum PasswordResetOutcome
{
    Reset, EmailNotPermitted, TooManyAttempts, PasswordTooShort, PasswordTooLong, CodeWrong, CodeExpired,
    CodeUsed, CodeLocked, Unreachable, Unreadable,
}

/// <summary>How resuming a remembered sign-in ended.</summary>
public enum ResumeOutcome { Resumed, NothingRemembered, NotThisDevice, Ended, Unreachable, Unreadable }
