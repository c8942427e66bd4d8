using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Client;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus;

/// <summary>
/// The Log In screen: the player's global identity, set apart from a game.
/// </summary>
/// <remarks>
/// The menu and its two screens are still being worked out, so this is shaped for building and testing before
/// anyone has signed off: buttons go where buttons go, everything placeholder is labelled so, and nothing is
/// settled enough to love.
///
/// Logging in is practical, so unlike a screen for entering a game this one keeps a way out: Escape backs a player
/// up a level rather than walking them out of their session, because logging out is a button here and not a route
/// past the door.
/// </remarks>
public sealed class LoginScreen
{
    /// <summary>
    /// Both live under Resources rather than UI Toolkit's panel source, deliberately.
    ///
    /// Unity's XML importer writes an asset's screen dimensions into its data rather than into the artefact, so every
    /// panel-source image would make this file's hash differ between two people opening the one project. Resources
    /// imports PNGs as plain textures with nothing written in, and reads them through Resources.Load: the element
    /// names the resource by path instead, and the game finds the texture the way it already finds the screen's art.
    /// </summary>
    public const string KeyArtResource = "Menus/splash/midas";

    public const string LogoResource = "Menus/images/Simple Logo Alt";

    /// <summary>
    /// The screen's one sales line, placeholder in the same sense every word here is: clue enough to build the
    /// weight and the size and the place in the columns without inventing copy.
    /// </summary>
    /// <remarks>Said in the game's own voice, which stands up as its own casting: this is pitching the game to its own players. The voice is the product.</remarks>
    public const string Tagline =
        "Step into the Colosseum. Call your elementals, equip your dragonsteel, and burn brighter than the last challenger.";

    public const string SteamMarkResource = "Menus/brands/steam";

    public const string GoogleMarkResource = "Menus/brands/google";

    public const string DiscordMarkResource = "Menus/brands/discord";

    public const string MissingFieldsSentence = "Enter your username and password.";

    public const string InvalidCredentialsSentence =
        "That username and password don't match. Check both and try again.";

    public const string TooManyAttemptsSentence = "Too many attempts. Wait fifteen minutes, then try again.";

    public const string UnreachableSentence =
        "The web server at {0} didn't answer. Check that it is running, and the address under Settings.";

    public const string UnreadableSentence =
        "The web server answered something this client can't read. Try again, or check the address under Settings.";

    /// <summary>The scheme the provider comes back on, and the one a player who wanders into Log In on their own browser is handed to this client.</summary>
    public const string ReturnScheme = "badlandstcg";

    public const string ProviderWaitingSentence =
        "Finish signing in with {0} in your browser, then come back here.";

    public const string ProviderNotConfiguredSentence =
        "Signing in with {0} isn't set up on this server yet.";

    public const string ProviderFailedSentence = "That {0} sign-in didn't work. Try again.";

    public const string ProviderExpiredSentence = "That {0} sign-in timed out. Try again.";

    public const string SessionEndedSentence = "Your saved session has ended. Sign in again.";

    public const string NotThisDeviceSentence =
        "Your saved sign-in belongs to another device. Sign in again.";

    public const string EmailNotVerifiedSentence =
        "This account's email address hasn't been verified yet. Enter the code that was sent to it.";

    /// <summary>What Log In is showing right after a password reset, so that the page says the thing worth saying rather than being a blank form.</summary>
    public const string PasswordResetSentence = "Your password has been reset. Log in with your new password.";

    readonly MenuSession session;
    readonly Action signedIn;
    readonly Action createAccount;
    readonly Func<LegalDocumentName, Task> read;
    readonly Action<string, string> unverified;
    readonly Action<string, bool> chooseName;
    readonly Action<Func<Task>> offline;

    readonly VisualElement[] credentialsOrder;
    readonly ScrollView formScroll;

    /// <summary>
    /// Open in the system browser. Left as a seam for the same reason the links take a seam: a button that opened a
    /// page during a test would be the test suite's problem, and the tests that read this hand it a recorder.
    /// </summary>
    public Action<string> Browser { get; set; } = Application.OpenURL;

    /// <summary>
    /// The key art behind the form, painted from its resource.
    /// </summary>
    public VisualElement Art { get; }

    public VisualElement Logo { get; }

    public TextField Username { get; }

    public TextField Password { get; }

    public Toggle Remember { get; }

    public Button Submit { get; }

    public Label Message { get; }

    public Button Forgot { get; }

    /// <summary>Both forgot-password phases, which run on this screen's own steps, sound and controls.</summary>
    public ForgotPassword Recovery { get; }

    /// <summary>Whose state is showing right now.</summary>
    public LoginStage Stage { get; private set; }

    /// <summary>
    /// The username-and-password form, which is the difference between this screen and a summary of a player: a
    /// player shows stats and progress, and this is asking someone to prove who they are.
    /// </summary>
    public VisualElement CredentialsState { get; }

    /// <summary>The second sign-in step wherever one is asked for, showing only while a screen's phase is underway.</summary>
    public VisualElement TwoFactorState { get; }

    /// <summary>Make one, rather than have one, which is the same screen either way until there is a separate participant flow.</summary>
    public Button Create { get; }

    /// <summary>Opens the terms of service to read.</summary>
    public Button Terms { get; }

    public Button Privacy { get; }

    public Button Steam { get; }

    public Button Google { get; }

    public Button Discord { get; }

    /// <summary>The new-player door into an AI duel, which needs no account.</summary>
    public Button VsAi { get; }

    /// <summary>Wired by whoever owns local play; null leaves the button dormant, which is how it was before this screen gained it.</summary>
    public Action PlayVsAi { get; set; }

    /// <summary>Whether a provider's browser has been opened and this client is still waiting for the answer.</summary>
    public bool Waiting => waiting != null;

    /// <summary>Whether a sign-in or an account check is in flight.</summary>
    public bool Busy { get; private set; }

    public LoginScreen(
        VisualElement root,
        PlaceholderRegistry placeholders,
        MenuSession session,
        Action signedIn,
        Action createAccount,
        Func<LegalDocumentName, Task> read,
        Action<string, string> unverified,
        Action<string, bool> chooseName,
        Action<Func<Task>> offline)
    {
        if (root == null)
        {
            throw new ArgumentNullException(nameof(root));
        }

        if (placeholders == null)
        {
            throw new ArgumentNullException(nameof(placeholders));
        }

        this.session = session ?? throw new ArgumentNullException(nameof(session));
        this.signedIn = signedIn ?? throw new ArgumentNullException(nameof(signedIn));
        this.createAccount = createAccount ?? throw new ArgumentNullException(nameof(createAccount));
        this.read = read ?? throw new ArgumentNullException(nameof(read));
        this.unverified = unverified ?? throw new ArgumentNullException(nameof(unverified));
        this.chooseName = chooseName ?? throw new ArgumentNullException(nameof(chooseName));
        this.offline = offline ?? throw new ArgumentNullException(nameof(offline));

        CredentialsState = Required<VisualElement>(root, "state-creds");
        TwoFactorState = Required<VisualElement>(root, "state-2fa");

        Username = Required<TextField>(CredentialsState, "username");
        Password = Required<TextField>(CredentialsState, "password");
        Remember = Required<Toggle>(CredentialsState, "remember");
        Submit = Required<Button>(CredentialsState, "submit");
        Message = Required<Label>(CredentialsState, "message");
        // Resolved from CredentialsState rather than root because it is a child of it, and so it is hidden along
        // with the credentials when Reset Password takes over the centre.
        Forgot = Required<Button>(CredentialsState, "forgot");
        Create = Required<Button>(root, "create");
        Terms = Required<Button>(root, "terms");
        Privacy = Required<Button>(root, "privacy");
        Steam = Required<Button>(root, "steam");
        Google = Required<Button>(root, "google");
        Discord = Required<Button>(root, "discord");

        VsAi = Required<Button>(CredentialsState, "vs-ai");

        // On a phone the "Don't have an account" door moves into the logo block and lands under the tagline
        // rather than down in the sections just under the borders: the cards are where Steam, Google and
        // Discord take their full height, and a prompt that should prompt took the shortest item's height
        // stretched up to the tallest instead — nowhere near the credentials it belongs with.
        if (TouchLayout.On(root))
        {
            // Moved before the scroll wrapper goes on, so the block is already in its phone place
            // when it is wrapped.
            Required<VisualElement>(root, "logo-col").Add(Required<VisualElement>(root, "new-here"));
        }

        formScroll = TouchScroll.Wrap(root.Q("form"));

        MenuWords.Placeholder(Username, "Username");
        MenuWords.Placeholder(Password, "Password");
        Password.isPasswordField = true;

        // Before the events below get their say on Done and Go: PhoneTyping registers the Submit for those
        // two keys only, and carries the keyboard type and the align-up in the same step.
        PhoneTyping.Form(() => SubmitAsync(), Submit, (Username, TouchScreenKeyboardType.Default), (Password, TouchScreenKeyboardType.Default));

        MenuWords.Put(Remember.labelElement, "REMEMBER ME");

        Say(null);

        Submit.clicked += () => SubmitAsync();
        Forgot.clicked += OpenForgot;
        Create.clicked += () => CreateAccountAsync();
        Terms.clicked += () => read(LegalDocumentName.Terms);
        Privacy.clicked += () => read(LegalDocumentName.Privacy);
        Steam.clicked += () => SignInWithAsync(SignInProvider.Steam);
        Google.clicked += () => SignInWithAsync(SignInProvider.Google);
        Discord.clicked += () => SignInWithAsync(SignInProvider.Discord);
        VsAi.clicked += () => PlayVsAiPressed();

        // Move, then look at what ended up focused: nothing else remembers which form is showing, and remembering
        // it here would only be a second copy that exists to be wrong.
        credentialsOrder = new VisualElement[] { Username, Password, Remember, Submit };

        // TrickleDown rather than the default, so the screen keeps the key before the field and the
        // dropdown see it: inside a field, Done means "commit" and Go means "move on", not enter.
        root.RegisterCallback<KeyDownEvent>(Typed, TrickleDown.TrickleDown);

        // Move and Submit navigation reach this screen as they do anywhere else and have to be headed off here.
        root.RegisterCallback<NavigationMoveEvent>(Moved, TrickleDown.TrickleDown);
        root.RegisterCallback<NavigationSubmitEvent>(Submitted, TrickleDown.TrickleDown);

        // One of the two centre visual states, by name in the placeholder registry.
        placeholders.Register(MenuScreen.Login, "state-2fa", TwoFactorState);
        // Hidden from the start; Show below only changes the credentials and recovery states,
        // never this one.
        TwoFactorState.style.display = DisplayStyle.None;

        // Both forgot-password phases, their step sound and their control wiring live on the recovery screen now;
        // what remains here is showing and hiding them, and routing what they said to Say().
        Recovery = new ForgotPassword(this, root, session);

        // Called after Recovery exists, because Show sets the display on its two states.
        Show(LoginStage.Credentials);

        // The same shade the selection screens give their hero, painted by resource path so the artwork keeps the
        // crisp sprite settings it was imported with.
        Art = root.Q("art");
        Logo = root.Q("logo");

        Paint(Art, Resources.Load<Texture2D>(KeyArtResource), KeyArtResource);
        Paint(Logo, Resources.Load<VectorImage>(LogoResource), LogoResource);

        Mark(Steam, SteamMarkResource);
        Mark(Google, GoogleMarkResource);
        Mark(Discord, DiscordMarkResource);

        var tagline = root.Q<Label>("tagline");
        if (tagline != null)
        {
            MenuWords.Put(tagline, Tagline);
        }
    }

    /// <summary>
    /// Whichever of the focus cycle's controls is actually showing, so Tab and the arrows follow the screen rather
    /// than fighting it.
    /// </summary>
    /// <remarks>Each stage's own cycle lives on its page — the recovery screen's steps among them — so this adds "which one is showing", not a second copy of any of them.</remarks>
    public IReadOnlyList<VisualElement> FocusOrder
    {
        get
        {
            if (Stage != LoginStage.Credentials)
            {
                return Recovery.FocusOrder;
            }

            return credentialsOrder;
        }
    }

    /// <summary>
    /// Take this screen to the password recovery flow. Refuses while a log-in is in flight.
    /// </summary>
    public void OpenForgot()
    {
        if (Busy)
        {
            return;
        }

        StopWaiting();

        Say(null);
        Recovery.Open();
    }

    /// <summary>
    /// Put a player back on this screen with their username already filled in, asking them to sign in.
    /// </summary>
    public void Recovered(string username)
    {
        Username.value = username ?? string.Empty;
        Password.value = string.Empty;

        Show(LoginStage.Credentials);
        Say(MenuWords.Say(PasswordResetSentence), refusal: false);

        // Typing belongs to the player once the words are in.
        if (!PhoneTyping.On(Password))
        {
            Password.Focus();
        }
    }

    /// <summary>Step back one step, for Escape and BACK; a no-op from the start of the credentials.</summary>
    public void GoBack()
    {
        if (Stage != LoginStage.Credentials)
        {
            Recovery.GoBack();
        }
    }

    /// <summary>Show one stage's state and hide the others, without moving focus or touching what has been typed.</summary>
    public void Show(LoginStage stage)
    {
        Stage = stage;

        CredentialsState.style.display = stage == LoginStage.Credentials ? DisplayStyle.Flex : DisplayStyle.None;

        Recovery.ForgotState.style.display = stage == LoginStage.Forgot ? DisplayStyle.Flex : DisplayStyle.None;
        Recovery.ResetState.style.display = stage == LoginStage.Reset ? DisplayStyle.Flex : DisplayStyle.None;

        // Back to the top: one column fits a small window whole, so this only matters once a panel has scrolled.
        if (formScroll != null)
        {
            formScroll.scrollOffset = Vector2.zero;
        }
    }

    /// <summary>
    /// Place focus when the screen opens, so a keyboard persona can act without first having to reach into the
    /// screen, and Tab has somewhere to go from.
    /// </summary>
    public void Shown()
    {
        if (!PhoneTyping.On(Username))
        {
            FocusOrder[0].Focus();
        }
    }

    /// <summary>
    /// What pressing Enter on this screen does, whichever state is showing.
    /// </summary>
    public void SubmitShown()
    {
        switch (Stage)
        {
            case LoginStage.Forgot:
                Recovery.RequestAsync();
                break;
            case LoginStage.Reset:
                Recovery.ResetAsync();
                break;
            default:
                SubmitAsync();
                break;
        }
    }

    /// <summary>
    /// Sign in with what is on the form. Refuses while one is already running: the second attempt's answer arriving
    /// after the first would otherwise be a race.
    /// </summary>
    public async Task<SignInOutcome?> SubmitAsync()
    {
        // Outside Credentials the form is hidden, so Enter through SubmitShown goes to the
        // recovery steps instead.
        if (Busy || Stage != LoginStage.Credentials)
        {
            return null;
        }

        string username = Username.value?.Trim() ?? string.Empty;

        // A provider's browser still being waited on belongs to an earlier attempt, and this one replaces it.
        StopWaiting();

        // The password is not trimmed, unlike the username: its spaces are part of it.
        string password = Password.value ?? string.Empty;

        if (username.Length == 0 || password.Length == 0)
        {
            Say(MenuWords.Say(MissingFieldsSentence));
            return null;
        }

        Busy = true;
        Submit.SetEnabled(false);
        Say(null);

        SignInOutcome answer;

        // The finally gives the button back even when SignInAsync throws; the exception then skips
        // the routing below.
        try
        {
            answer = await session.SignInAsync(
                username,
                password,
                Remember.value);
        }
        finally
        {
            Busy = false;
            Submit.SetEnabled(true);
        }

        if (answer == SignInOutcome.SignedIn)
        {
            // The password leaves the screen once it has been used: the field is architecture, not state, so nothing
            // else will do this.
            Password.value = string.Empty;

            signedIn();
        }
        else if (answer == SignInOutcome.EmailNotVerified)
        {
            // Not a dead end: the account exists and the owner only needs to finish it, so the screen goes where the
            // finishing happens rather than saying no and leaving the player with nothing to do.
            Password.value = string.Empty;
            Say(MenuWords.Say(EmailNotVerifiedSentence));
            // Called after the field is cleared, because the password was already copied into a
            // local first.
            unverified(username, password);
        }
        else if (answer == SignInOutcome.Unreachable)
        {
            // The retry is handed over as a closure that reruns the whole submit, so it rereads
            // whatever is in the fields at that time.
            offline(() => SubmitAsync());
        }
        else
        {
            Say(Sentence(answer));
        }

        return answer;
    }

    CancellationTokenSource waiting;

    /// <summary>
    /// Sign in through a provider, which puts the player in their own browser rather than anything of ours.
    ///
    /// Refused while a credentials attempt is in flight, and a second press stops the wait of the first.
    /// </summary>
    /// <remarks>
    /// The return address names the play scheme the client registers, and nothing here opens it: that is each
    /// platform's business.
    /// </remarks>
    public async Task<ProviderOutcome?> SignInWithAsync(SignInProvider provider)
    {
        if (Busy)
        {
            return null;
        }

        // A press to start over stops the wait for whatever the previous one was doing, rather than raising the
        // outcome it was waiting for under whatever is on the screen now.
        StopWaiting();

        CancellationTokenSource mine = new CancellationTokenSource();
        waiting = mine;

        // Remembered before the browser opens: a sign-in that finishes minutes later needs the box as the player left
        // it, and the browser moving things meanwhile has nothing to say about what persists.
        bool remember = Remember.value;

        ProviderOutcome answer;
        Say(null);

        // The pending sign-in outlives the wait: it is handed on to Route after the wait, whatever ended it.
        PendingProviderSignIn pending = null;

        try
        {
            // The shared beginning and the shared wait: the Terms card drives this same pair, and a rule decided in
            // only one of them would be the one its screen got to miss.
            ProviderAnswer begun = await session.BeginProviderAsync(provider);

            answer = begun.Outcome;

            // A press made during BeginProviderAsync has already replaced this attempt, so this
            // one's answer is dropped before any browser opens.
            if (mine.IsCancellationRequested)
            {
                return ProviderOutcome.Cancelled;
            }

            if (answer == ProviderOutcome.Begun)
            {
                pending = session.Pend(provider, begun.Begun, remember);
                Browser(begun.Begun.Url);
                Say(MenuWords.Format(ProviderWaitingSentence, provider), refusal: false);

                answer = await session.AwaitProviderAsync(pending, mine.Token);
            }
        }
        finally
        {
            // Cleared only if still ours: a newer press may already have put its own source here,
            // and wiping it would stop Waiting from reporting it.
            if (waiting == mine)
            {
                waiting = null;
            }

            // Disposed whatever happened, since StopWaiting only cancels and never disposes.
            mine.Dispose();
        }

        // Reached with pending still null whenever the attempt never began; only NeedsUsername
        // reads pending's fields, and it follows a wait on a real pending sign-in.
        Route(answer, provider, pending);

        return answer;
    }

    /// <summary>
    /// Pick back up a sign-in the player walked away from: an attempt the session kept, whose browser came back,
    /// whose request died with the screen beneath it, or whose wait ran out with the topmost screen elsewhere. With
    /// none going, nothing changes; a credentials attempt has nothing to resume, going in a second time would
    /// collect the first attempt's answer again.
    /// </summary>
    public async Task<ProviderOutcome?> ResumePendingAsync()
    {
        if (Busy || Waiting)
        {
            return null;
        }

        PendingProviderSignIn pending = session.FindPending();

        if (pending == null)
        {
            return null;
        }

        CancellationTokenSource mine = new CancellationTokenSource();
        // Set before the first await, so Waiting is already true when control goes back to the
        // caller, and a second resume or a PollNow sees it.
        waiting = mine;

        Say(MenuWords.Format(ProviderWaitingSentence, pending.Provider), refusal: false);

        ProviderOutcome answer;

        try
        {
            answer = await session.AwaitProviderAsync(pending, mine.Token);
        }
        finally
        {
            if (waiting == mine)
            {
                waiting = null;
            }

            mine.Dispose();
        }

        Route(answer, pending.Provider, pending);

        return answer;
    }

    /// <summary>
    /// Go and fetch an answer now, on the strength of something the platform says rather than of a timer.
    ///
    /// The platform calls this when the player is back looking at this app: the return tab has closed, the activity
    /// is up, or the focus has returned. The wait polls on its schedule regardless, so this changes when the
    /// getting-back happens and never whether it does, and it is free except while a wait is running.
    /// </summary>
    public void PollNow()
    {
        if (Waiting)
        {
            session.PollProviderNow();
        }
    }

    /// <summary>
    /// Whether a link came back on the scheme this client registered, and so means something here: the one way to
    /// find out it is what arrives when the application is already running.
    ///
    /// A file or a weblink could as easily have been handed to it, and ignoring those is the screen's business, not
    /// the caller's.
    /// </summary>
    public static bool IsReturnLink(string url)
    {
        // Only the scheme and its colon are compared, without regard to case; the rest of the link
        // is for the caller to read.
        return !string.IsNullOrEmpty(url) && url.StartsWith(ReturnScheme + ":", StringComparison.OrdinalIgnoreCase);
    }

    void Route(ProviderOutcome outcome, SignInProvider provider, PendingProviderSignIn pending)
    {
        switch (outcome)
        {
            case ProviderOutcome.SignedIn:
                Say(null);
                signedIn();
                break;

            case ProviderOutcome.NeedsUsername:
                // Carried across rather than re-linked on pick, which is why the returned username came back at all.
                Say(null);
                chooseName(pending.Attempt, pending.Remember);
                break;

            case ProviderOutcome.Unreachable:
                Say(null);
                offline(() => SignInWithAsync(provider));
                break;

            case ProviderOutcome.Cancelled:
                break;

            default:
                Say(Sentence(outcome, provider));
                break;
        }
    }

    /// <summary>
    /// No account, no server, and so no identity at all: hand over to whoever owns local play against the AI, so
    /// nothing the fight later needs — no token, no request, no network — is asked for here.
    ///
    /// Refuses while a sign-in is in flight for the same reason SubmitAsync does: a late answer to an abandoned
    /// attempt must not be able to overwrite this one.
    /// </summary>
    /// <returns>False when nothing was asked for because an attempt was already running or no handler is wired.</returns>
    public bool PlayVsAiPressed()
    {
        if (Busy || PlayVsAi == null)
        {
            return false;
        }

        // The same rule the other presses above follow: a wait belonging to a previous attempt must not be left
        // running behind a new thing the player is doing, and a press over a sign-in's own wait lands here and
        // means the menu, not the sign-in.
        StopWaiting();
        Say(null);

        PlayVsAi();
        return true;
    }

    /// <summary>Stop the wait in flight, if there is one: the player walked away from it.</summary>
    public void StopWaiting()
    {
        // Cleared before Cancel, so anything that runs on cancellation already sees Waiting as
        // false.
        var previous = waiting;
        waiting = null;
        previous?.Cancel();
    }

    /// <summary>What one pressing means there, in the client's own voice, or nothing where no line is written.</summary>
    public string Sentence(ProviderOutcome outcome, SignInProvider provider)
    {
        switch (outcome)
        {
            case ProviderOutcome.NotConfigured:
                return MenuWords.Format(ProviderNotConfiguredSentence, provider);

            case ProviderOutcome.Failed:
                return MenuWords.Format(ProviderFailedSentence, provider);

            case ProviderOutcome.Expired:
                return MenuWords.Format(ProviderExpiredSentence, provider);

            case ProviderOutcome.Unreachable:
                return string.Empty;

            case ProviderOutcome.Unreadable:
                return MenuWords.Say(UnreadableSentence);

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Go to the form for making an account, once the terms of service have been found to be published.
    /// </summary>
    /// <returns>Whether the form for making an account was opened.</returns>
    /// <remarks>
    /// The terms are asked for again each time rather than remembered, so what the player goes on with is what is
    /// published at the moment they went on.
    /// </remarks>
    public async Task<bool> CreateAccountAsync()
    {
        if (Busy)
        {
            return false;
        }

        Busy = true;
        Create.SetEnabled(false);
        Say(null);

        LegalAnswer answer;

        try
        {
            // Asked fresh on every press, with Busy held to stop a double press from opening two
            // forms.
            answer = await session.LegalAsync(LegalDocumentName.Terms);
        }
        finally
        {
            Busy = false;
            Create.SetEnabled(true);
        }

        if (answer.Outcome != LegalOutcome.Published)
        {
            Say(Sentence(answer.Outcome));
            return false;
        }

        createAccount();
        return true;
    }

    /// <summary>What a stored session's attempt to pick up again has ended in.</summary>
    public void Resumed(ResumeOutcome outcome)
    {
        switch (outcome)
        {
            case ResumeOutcome.Ended:
                Say(MenuWords.Say(SessionEndedSentence));
                break;

            case ResumeOutcome.NotThisDevice:
                Say(MenuWords.Say(NotThisDeviceSentence));
                break;

            case ResumeOutcome.Unreachable:
                Say(null);
                break;

            case ResumeOutcome.Unreadable:
                Say(MenuWords.Say(UnreadableSentence));
                break;

            default:
                Say(null);
                break;
        }
    }

    /// <summary>What one pressing means there, in the client's own voice, or nothing where no line is written.</summary>
    /// <remarks>Unreachable returns empty: the offline prompt holds the page's own wording for it.</remarks>
    public string Sentence(SignInOutcome outcome)
    {
        switch (outcome)
        {
            case SignInOutcome.InvalidCredentials:
                return MenuWords.Say(InvalidCredentialsSentence);

            case SignInOutcome.TooManyAttempts:
                return MenuWords.Say(TooManyAttemptsSentence);

            case SignInOutcome.EmailNotVerified:
                return MenuWords.Say(EmailNotVerifiedSentence);

            case SignInOutcome.Unreachable:
                return string.Empty;

            case SignInOutcome.Unreadable:
                return MenuWords.Say(UnreadableSentence);

            default:
                return string.Empty;
        }
    }

    /// <summary>What one terms request means there, or nothing where a matched outcome ends with no line at all.</summary>
    public string Sentence(LegalOutcome outcome)
    {
        switch (outcome)
        {
            case LegalOutcome.NotPublished:
                return MenuWords.Say("Registration isn't open yet: the terms of service haven't been published.");

            case LegalOutcome.Unreachable:
                return MenuWords.Format(UnreachableSentence, session.WebServer);

            case LegalOutcome.Unreadable:
                return MenuWords.Say(UnreadableSentence);

            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Show a message, or take it away: the label is hidden while there is nothing for it to say, so the empty
    /// state gives the height back.
    ///
    /// A message that is a refusal plays the menu's sound for refused answers; one that is not, such as a wait
    /// or a confirmation, is shown in silence.
    /// </summary>
    public void Say(string sentence, bool refusal = true)
    {
        bool something = !string.IsNullOrEmpty(sentence);
        // Handed over as a function rather than a string, so MenuWords can read the text again
        // later.
        MenuWords.Put(Message, () => something ? sentence : string.Empty);
        Message.style.display = something ? DisplayStyle.Flex : DisplayStyle.None;

        // An empty sentence both hides the label and stays silent, whatever refusal says.
        if (something && refusal)
        {
            Sounds.Play(SoundCue.Error);
        }
    }

    /// <summary>
    /// One step through the fields the screen is actually showing, wrapping at the ends, because Tab past the last
    /// field is expected to come back rather than to leave.
    /// </summary>
    public void Move(int step)
    {
        // A count of zero would make the modulo divide by zero; both cycles this reads from are
        // expected to hold at least one control.
        int count = FocusOrder.Count;
        int current = Holding();

        // The double modulo keeps the index in range for a negative step: from 0 with step -1 in a
        // four-item cycle, (-1 % 4 + 4) % 4 = 3. With nothing focused, forward starts at the first
        // control and backward at the last.
        int next = current < 0
            ? (step > 0 ? 0 : count - 1)
            : ((current + step) % count + count) % count;

        FocusOrder[next].Focus();
    }

    /// <summary>Whether one of the screen's controls has the focus, which is what an Enter next to it can mean.</summary>
    bool Holds(VisualElement element)
    {
        int at = Holding();
        return at >= 0 && FocusOrder[at] == element;
    }

    /// <summary>Which of the screen's controls has the focus, or negative when none of them does.</summary>
    int Holding()
    {
        // The focused element may be a child of a listed control, so the walk climbs parents until
        // it meets one; a panel or focus controller that is not there yet counts as no focus.
        var element = Username.panel?.focusController?.focusedElement as VisualElement;

        // The control in hand may be a child of one of these (a toggle's label carries its words, theirs is the
        // default), so it counts when it is one of ours.
        while (element != null)
        {
            for (int i = 0; i < FocusOrder.Count; i++)
            {
                if (FocusOrder[i] == element)
                {
                    return i;
                }
            }

            element = element.parent;
        }

        return -1;
    }

    /// <summary>Tab moves between the fields, Enter submits whatever is showing, and Space flips Remember.</summary>
    void Typed(KeyDownEvent pressed)
    {
        switch (pressed.keyCode)
        {
            case KeyCode.Tab:
                Move(pressed.shiftKey ? -1 : 1);
                Mine(pressed);
                return;

            case KeyCode.Return:
            case KeyCode.KeypadEnter:
                // Enter means "do the thing on this screen", whichever state is showing. It reaches here as a
                // keydown rather than a submit navigation because the field in hand receives submit events too.
                SubmitShown();
                Mine(pressed);
                return;

            // Other keys are not claimed here, so a focused field still receives them.
            case KeyCode.Space:
                // Over Remember, Space flips it here, and the event is claimed so the toggle does not flip it a
                // second time.
                if (Holds(Remember))
                {
                    Remember.value = !Remember.value;
                    Mine(pressed);
                    return;
                }

                break;
        }

        // A TextElement field types and backspaces itself, and a character it still claimed would be inserted twice
        // or swallow the field's own edit positioning. Only the cases under the screen's own key handling are
        // claimed.
        if (pressed.character == '\t' || pressed.character == '\n' || pressed.character == '\r')
        {
            Mine(pressed);
        }
    }

    /// <summary>
    /// Head the key off before the focus system sees it, since "handled" only marks an event claimed for whoever asks
    /// and leaves the focus system free to move on: without this the form loses its place walking out, and Enter in a
    /// multiline field inserts a break while it does.
    /// </summary>
    void Mine(EventBase key)
    {
        // The event is both ignored by the focus controller and stopped, because stopping it alone
        // would still let the focus system move.
        Username.panel?.focusController?.IgnoreEvent(key);
        key.StopPropagation();
    }

    void Moved(NavigationMoveEvent moved)
    {
        Mine(moved);
    }

    void Submitted(NavigationSubmitEvent submitted)
    {
        Mine(submitted);
    }

    /// <summary>
    /// The markup names every one of these, so a miss is the markup disagreeing with this file rather than anything
    /// a test would usefully arrange.
    /// </summary>
    static T Required<T>(VisualElement root, string name) where T : VisualElement
    {
        T element = root.Q<T>(name);

        if (element == null)
        {
            // Thrown from the constructor, so a screen missing a named element never finishes
            // being built.
            throw new InvalidOperationException(
                $"screens/Login.uxml has no {typeof(T).Name} named {name}");
        }

        return element;
    }

    static void Paint(VisualElement element, Texture2D texture, string resource)
    {
        if (element == null)
        {
            return;
        }

        // Missing art is logged and left unpainted rather than thrown, so the rest of the screen
        // still works.
        if (texture == null)
        {
            Debug.LogError($"Log In's key art is not at Resources/{resource}");
            return;
        }

        element.style.backgroundImage = new StyleBackground(texture);
    }

    static void Paint(VisualElement element, VectorImage image, string resource)
    {
        if (element == null)
        {
            return;
        }

        if (image == null)
        {
            Debug.LogError($"Log In's logo is not at Resources/{resource}");
            return;
        }

        element.style.backgroundImage = new StyleBackground(Background.FromVectorImage(image));
    }

    /// <summary>
    /// The provider's own mark on its button, behind the label: a vector there so it is crisp where it is drawn, a
    /// texture only as a fallback. A missing resource leaves the button saying its own name, which is not silence —
    /// an absent mark is the design's rather than a fault, and an error here would be the wrong place to hear it.
    /// </summary>
    static void Mark(Button provider, string resource)
    {
        var mark = provider?.Q("mark");

        if (mark == null)
        {
            return;
        }

        // The vector is tried first, then a texture at the same path; if both are missing the mark
        // is left blank without logging.
        var image = Resources.Load<VectorImage>(resource);

        if (image != null)
        {
            mark.style.backgroundImage = new StyleBackground(Background.FromVectorImage(image));
            return;
        }

        var texture = Resources.Load<Texture2D>(resource);

        if (texture != null)
        {
            mark.style.backgroundImage = new StyleBackground(texture);
        }
    }
}
