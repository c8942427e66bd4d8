using System;
using System.Collections.Generic;
using System.Text;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Badlands.Unity.Presentation;
using Badlands.WebClient;
using static Badlands.Unity.Menus.MenuWords;

namespace Badlands.Unity.Menus
{
    /// <summary>Creating an account, and proving it is yours.</summary>
    /// <remarks>
    /// <para>
    /// A password longer than seventy-two bytes is refused here too. A byte is not a character once a
    /// player types anything but a plain letter, so the server counts again, and rejects it with
    /// <see cref="RegisterOutcome.PasswordTooLong"/>.
    /// </para>
    /// </remarks>
    public sealed class RegisterScreen
    {
        public const string AgreedLabel = "AGREED";

        /// <summary>Nothing was typed, which says nothing at all.</summary>
        public const string MissingFieldsSentence =
            "Fill in a username, a password, the same password again, and an email address.";

        /// <summary>The two passwords were not the same, which is worth saying before the network.</summary>
        public const string PasswordsDontMatchSentence =
            "The two passwords don't match. Type the same one twice.";

        /// <summary>What a username is allowed to look like, said before the network says no.</summary>
        public const string UsernameNotPermittedSentence =
            "A username is 3 to 24 characters of letters, digits, underscores and hyphens.";

        public const string PasswordTooShortSentence = "A password is at least 12 characters.";

        /// <summary>The byte rule, not the length rule, because they are not the same.</summary>
        public const string PasswordTooLongSentence =
            "That password is too long. It has to fit in 72 bytes, which is fewer than 72 characters once they are not all plain letters.";

        public const string EmailNotPermittedSentence = "That isn't an email address the server will accept.";
        public const string UsernameTakenSentence = "Somebody already has that username. Try another.";
        public const string EmailTakenSentence = "There is already an account on that email address.";

        public const string LegalNotPublishedSentence =
            "Registration isn't open yet: the terms of service haven't been published.";

        /// <summary>
        /// A document was published again after the player had read and agreed to an older version.
        /// </summary>
        public const string AgreementOutOfDateSentence =
            "The Terms of Service or the Privacy Policy changed while you were reading. Open them again and agree to the new ones.";

        /// <summary>
        /// Said before the network, because a refusal that needs no answer is worth a quicker one.
        /// </summary>
        public const string TermsNotAgreedSentence =
            "Read the Terms of Service and agree to them before you register.";

        public const string PrivacyNotAgreedSentence =
            "Read the Privacy Policy and agree to it before you register.";

        public const string MissingCodeSentence = "Enter the six-digit code that was sent to you.";

        /// <summary>Not too few characters, because a code does not have to be six, only to be one.</summary>
        public const string VerificationRefusedSentence =
            "That code didn't work. Check it, or send another.";

        public const string TooManyAttemptsSentence =
            "Too many attempts. Wait a while, then try again.";

        /// <summary>
        /// The address is written where the player can check it, because a code arrives by email and is
        /// useless to somebody who did not type the address it went to.
        /// </summary>
        public const string SentToSentence = "Enter the six-digit code we sent to {0}.";

        public const string SentToYourAddressSentence =
            "This account's email address hasn't been verified yet. Enter the six-digit code that was sent to it, or send another.";

        public const string CodeSentSentence = "Another code is on its way to {0}.";
        public const string CodeSentToYourAddressSentence = "Another code is on its way to the address on your account.";

        public const string UnreachableSentence =
            "The web server at {0} didn't answer. Check that it is running, and the address under Settings.";

        public const string UnreadableSentence =
            "The web server answered something this client can't read. Try again, or check the address under Settings.";

        public const string MissingNameSentence = "Enter the name other duelists will see.";

        public const string SignInExpiredSentence =
            "That sign-in has expired. Go back to Log In and sign in again.";

        /// <summary>The manifest's username bounds, checked before the network.</summary>
        public const int UsernameShortest = 3, UsernameLongest = 24;

        /// <summary>The manifest's password bounds: the shortest in characters, the longest in bytes.</summary>
        public const int PasswordShortest = 12, PasswordLongestBytes = 72;

        private readonly MenuSession session;
        private readonly Action<string, string, Action> dialog;
        private readonly Action back;
        private readonly Action signedIn;
        private readonly Action<Func<Task>> offline;

        // What the form held, kept while the code is asked for so signing in afterwards needs no
        // retyping. Not saved anywhere.
        private string heldPassword;
        private string heldEmail;

        // The provider's second step is asked further on, so what was typed for the first one is held
        // until then. Gone when the attempt is abandoned, expires or a name is taken.
        private string heldAttempt;
        private bool heldRemember;

        // The fixed reading order of each state: every control the user can act on, top to bottom.
        private readonly VisualElement[] formOrder, verifyOrder, nameOrder;

        public RegisterScreen(VisualElement root, PlaceholderRegistry placeholders, MenuSession session, Action<string, string, Action> dialog, Action back, Action signedIn, Action<Func<Task>> offline)
        {
            if (root == null) throw new ArgumentNullException(nameof(root));
            if (placeholders == null) throw new ArgumentNullException(nameof(placeholders));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            this.dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
            this.back = back ?? throw new ArgumentNullException(nameof(back));
            this.signedIn = signedIn ?? throw new ArgumentNullException(nameof(signedIn));
            this.offline = offline ?? throw new ArgumentNullException(nameof(offline));

            // Every named element is required, and a missing one throws naming the element, so a
            // broken layout fails here and not on the first click.
            FormState = Required<VisualElement>(root, "state-form");
            VerifyState = Required<VisualElement>(root, "state-verify");
            UsernameState = Required<VisualElement>(root, "state-username");
            TouchScroll.Wrap(root.Q("form"));
            Username = Required<TextField>(FormState, "username");
            Password = Required<TextField>(FormState, "password");
            Confirm = Required<TextField>(FormState, "confirm");
            Email = Required<TextField>(FormState, "email");
            Submit = Required<Button>(FormState, "submit");
            Back = Required<Button>(FormState, "back");
            FormMessage = Required<Label>(FormState, "message");
            Terms = Required<VisualElement>(FormState, "terms");
            Privacy = Required<VisualElement>(FormState, "privacy");
            ReadTerms = Required<Button>(Terms, "read");
            ReadPrivacy = Required<Button>(Privacy, "read");
            Code = Required<TextField>(VerifyState, "code");
            Verify = Required<Button>(VerifyState, "verify");
            Resend = Required<Button>(VerifyState, "resend");
            SentTo = Required<Label>(VerifyState, "sent-to");
            VerifyMessage = Required<Label>(VerifyState, "message");
            Chosen = Required<TextField>(UsernameState, "chosen");
            Choose = Required<Button>(UsernameState, "choose");
            NameBack = Required<Button>(UsernameState, "back");
            NameMessage = Required<Label>(UsernameState, "message");

            MenuWords.Placeholder(Username, "Username");
            MenuWords.Placeholder(Password, "Password");
            MenuWords.Placeholder(Confirm, "Confirm password");
            MenuWords.Placeholder(Email, "Email address");
            MenuWords.Placeholder(Chosen, "Username");
            Code.textEdition.placeholder = "000000";
            Password.isPasswordField = Confirm.isPasswordField = true;

            // Each field brings up the keyboard that types what it takes: the email layout on the
            // email address, the number pad on the code, and the default on the rest. A password stays
            // on the default: its field masks as it is typed.
            PhoneTyping.Form(() => SubmitAsync(),
                Submit,
                (Username, TouchScreenKeyboardType.Default),
                (Password, TouchScreenKeyboardType.Default),
                (Confirm, TouchScreenKeyboardType.Default),
                (Email, TouchScreenKeyboardType.EmailAddress));
            PhoneTyping.Field(Code, TouchScreenKeyboardType.NumberPad, () => VerifyAsync(), Verify);
            PhoneTyping.Field(Chosen, TouchScreenKeyboardType.Default, () => ChooseAsync(), Choose);

            Submit.clicked += () => SubmitAsync();
            Back.clicked += GoBack;
            ReadTerms.clicked += () => ReadAsync(LegalDocumentName.Terms);
            ReadPrivacy.clicked += () => ReadAsync(LegalDocumentName.Privacy);
            Verify.clicked += () => VerifyAsync();
            Resend.clicked += () => ResendAsync();
            Choose.clicked += () => ChooseAsync();
            NameBack.clicked += GoBack;

            formOrder = new VisualElement[] { Username, Password, Confirm, Email, ReadTerms, ReadPrivacy, Submit, Back };
            verifyOrder = new VisualElement[] { Code, Verify, Resend };
            nameOrder = new VisualElement[] { Chosen, Choose, NameBack };

            // The screen owns its keys: Tab, Enter and navigation are handled here, not by the panel.
            root.RegisterCallback<KeyDownEvent>(Typed, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationMoveEvent>(Moved, TrickleDown.TrickleDown);
            root.RegisterCallback<NavigationSubmitEvent>(Submitted, TrickleDown.TrickleDown);

            Art = root.Q("art");
            Logo = root.Q("logo");
            Paint(Art, Resources.Load<Texture2D>(KeyArtResource), KeyArtResource);
            Paint(Logo, Resources.Load<VectorImage>(LogoResource), LogoResource);

            // The form is shown and both agreements are cleared, so a new screen starts with
            // nothing agreed and no sentence.
            Show(RegisterStage.Form);
            Agreement(Terms, null);
            Agreement(Privacy, null);
            Say(null);
        }

        public VisualElement Art { get; }
        public VisualElement Logo { get; }
        public VisualElement FormState { get; }
        public VisualElement VerifyState { get; }
        public VisualElement UsernameState { get; }
        public TextField Chosen { get; }
        public Button Choose { get; }
        public Button NameBack { get; }
        public Label NameMessage { get; }

        public TextField Username { get; }
        public TextField Password { get; }
        public TextField Confirm { get; }
        public TextField Email { get; }
        public VisualElement Terms { get; }
        public VisualElement Privacy { get; }
        public Button ReadTerms { get; }
        public Button ReadPrivacy { get; }
        public Button Submit { get; }
        public Button Back { get; }
        public TextField Code { get; }
        public Button Verify { get; }
        public Button Resend { get; }
        public Label SentTo { get; }
        public Label FormMessage { get; }
        public Label VerifyMessage { get; }

        public RegisterStage Stage { get; private set; } = RegisterStage.Form;

        /// <summary>True while an answer is pending, so a double submit cannot open two accounts.</summary>
        public bool Busy { get; private set; }

        /// <summary>The versions that were on the documents when the player agreed, or null.</summary>
        public string AcceptedTerms { get; private set; }
        public string AcceptedPrivacy { get; private set; }

        /// <summary>Whichever answer belongs to the screen being shown.</summary>
        public Label Message => Stage switch
        {
            RegisterStage.Verify => VerifyMessage,
            RegisterStage.Username => NameMessage,
            _ => FormMessage,
        };

        /// <summary>The reading order of the screen being shown.</summary>
        public IReadOnlyList<VisualElement> FocusOrder => Stage switch
        {
            RegisterStage.Verify => verifyOrder,
            RegisterStage.Username => nameOrder,
            _ => formOrder,
        };

        public void Shown()
        {
            // Focus goes to the first control of the shown state, unless PhoneTyping.On reports
            // otherwise for the username field.
            if (!PhoneTyping.On(Username)) FocusOrder[0].Focus();
        }

        /// <summary>
        /// Fetches a legal document and shows it, so the player can agree to it.
        /// </summary>
        /// <remarks>
        /// Closing the dialog is agreeing. What makes that meaningful is that the Create account form
        /// carries <b>the exact document that was shown</b>, by version; the server refuses with
        /// <see cref="RegisterOutcome.AgreementOutOfDate"/> if it has been published again since, so
        /// agreeing never endorses a document the player did not read.
        /// </remarks>
        public async Task<LegalOutcome> ReadAsync(LegalDocumentName document)
        {
            // A second read while any request is pending sends nothing and says nothing. The
            // caller still sees Unreadable.
            if (Busy) return LegalOutcome.Unreadable;
            Busy = true;
            Say(null);
            LegalAnswer answer;
            // The finally clears Busy even when the request throws, so the screen can never stay
            // locked.
            try { answer = await session.LegalAsync(document); } finally { Busy = false; }

            if (answer.Outcome != LegalOutcome.Published)
            {
                Say(Sentence(answer.Outcome));
                return answer.Outcome;
            }

            // The version is taken from this answer before the dialog opens, so closing the dialog
            // records the document that was actually shown, even if another read starts
            // afterwards.
            var version = answer.Document!.Version;
            dialog(MenuDialog.TitleOf(document), answer.Document!.Body, () => Agreed(document, version));
            return LegalOutcome.Published;
        }

        /// <summary>What the player just agreed to, by the version it was shown under.</summary>
        public void Agreed(LegalDocumentName document, string version)
        {
            if (document == LegalDocumentName.Privacy)
            {
                AcceptedPrivacy = version;
                Agreement(Privacy, version);
            }
            else
            {
                AcceptedTerms = version;
                Agreement(Terms, version);
            }
            Say(null);
        }

        /// <returns>null when nothing was sent, because a refusal outcome is still an answer.</returns>
        public async Task<RegisterOutcome?> SubmitAsync()
        {
            if (Busy || Stage != RegisterStage.Form) return null;
            var username = Username.value?.Trim() ?? string.Empty;
            var password = Password.value ?? string.Empty;
            var confirm = Confirm.value ?? string.Empty;
            var email = Email.value?.Trim() ?? string.Empty;

            var refusal = Refusal(username, password, confirm, email);
            if (refusal != null) { Say(refusal); return null; }

            Busy = true;
            Submit.SetEnabled(false);
            Say(null);
            RegisterOutcome outcome;
            try { outcome = await session.RegisterAsync(username, password, email, AcceptedTerms, AcceptedPrivacy); }
            finally { Busy = false; Submit.SetEnabled(true); }

            // Nothing is said here. The offline callback gets a retry that runs the whole submit
            // again, re-reading the fields and repeating the checks.
            if (outcome == RegisterOutcome.Unreachable)
            {
                Say(null);
                offline(() => SubmitAsync());
                return outcome;
            }
            if (outcome != RegisterOutcome.Registered)
            {
                Say(Sentence(outcome));
                return outcome;
            }

            // Only Registered moves on to the code. Every other outcome keeps the form and its typed
            // values, so the player can correct them.
            Verifying(username, password, email);
            return outcome;
        }

        /// <summary>
        /// The player has an account whose address is not verified yet, which the sign-in that refused
        /// said (<see cref="SignInOutcome.EmailNotVerified"/>).
        /// </summary>
        public void Unverified(string username, string password) => Verifying(username, password, email: null);

        /// <summary>Another step, so a second press is ignored until this one has answered.</summary>
        public async Task<VerifyOutcome?> VerifyAsync()
        {
            // Each of the three requests is accepted only in its own stage, so an Enter that
            // arrives after the stage changes cannot send the wrong request.
            if (Busy || Stage != RegisterStage.Verify) return null;
            var code = Code.value?.Trim() ?? string.Empty;
            // Only emptiness is refused here. A code of the wrong length is left for the server to
            // refuse.
            if (code.Length == 0) { Say(MenuWords.Say(MissingCodeSentence)); return null; }

            Busy = true;
            Verify.SetEnabled(false);
            Say(null);
            VerifyOutcome outcome;
            try { outcome = await session.VerifyAsync(heldUsername, code); }
            finally { Busy = false; Verify.SetEnabled(true); }

            if (outcome == VerifyOutcome.Unreachable)
            {
                Say(null);
                offline(() => VerifyAsync());
                return outcome;
            }
            if (outcome != VerifyOutcome.Verified) { Say(Sentence(outcome)); return outcome; }

            await SignInAsync();
            return outcome;
        }

        public async Task<ResendOutcome?> ResendAsync()
        {
            if (Busy || Stage != RegisterStage.Verify) return null;
            Busy = true;
            Resend.SetEnabled(false);
            Say(null);
            ResendOutcome outcome;
            try { outcome = await session.ResendVerificationAsync(heldUsername); }
            finally { Busy = false; Resend.SetEnabled(true); }

            if (outcome == ResendOutcome.Unreachable)
            {
                Say(null);
                offline(() => ResendAsync());
                return outcome;
            }
            // A sent code is news, not a refusal, so it plays no refusal sound. Without an email
            // held, which is the case for a player arriving from Unverified, the account's own
            // address is spoken of instead.
            Say(outcome == ResendOutcome.Sent
                ? (heldEmail == null ? MenuWords.Say(CodeSentToYourAddressSentence) : Format(CodeSentSentence, heldEmail))
                : Sentence(outcome), refusal: outcome != ResendOutcome.Sent);
            return outcome;
        }

        /// <summary>
        /// Asks for a username, carrying the sign-in attempt that has no account yet.
        /// </summary>
        /// <remarks>
        /// The attempt is held only to send back with the name, and is gone once it is used or the
        /// screen is left.
        /// </remarks>
        public void ChoosingName(string attempt, bool remember)
        {
            heldAttempt = attempt ?? throw new ArgumentNullException(nameof(attempt));
            heldRemember = remember;
            Chosen.value = string.Empty;
            Show(RegisterStage.Username);
            Say(null);
        }

        public async Task<ProviderOutcome?> ChooseAsync()
        {
            // The attempt check matters once the attempt has expired or been used: the stage can
            // still be Username while nothing is left to send.
            if (Busy || Stage != RegisterStage.Username || heldAttempt == null) return null;
            var name = Chosen.value?.Trim() ?? string.Empty;
            if (name.Length == 0) { Say(MenuWords.Say(MissingNameSentence)); return null; }
            // The length is counted in UTF-16 characters after trimming. The characters allowed
            // are left to the server.
            if (name.Length < UsernameShortest || name.Length > UsernameLongest)
            {
                Say(MenuWords.Say(UsernameNotPermittedSentence));
                return null;
            }

            Busy = true;
            Choose.SetEnabled(false);
            Say(null);
            ProviderOutcome outcome;
            try { outcome = await session.ChooseProviderUsernameAsync(heldAttempt, name, heldRemember); }
            finally { Busy = false; Choose.SetEnabled(true); }

            // A name that was taken, or a refused one, keeps the attempt, so another name can be
            // tried without signing in again.
            if (outcome == ProviderOutcome.SignedIn) { heldAttempt = null; Show(RegisterStage.Form); signedIn(); return outcome; }
            // An expired attempt is dropped, so any further ChooseAsync returns null until
            // ChoosingName supplies a new one.
            if (outcome == ProviderOutcome.Expired) heldAttempt = null;

            if (outcome == ProviderOutcome.Unreachable)
            {
                Say(null);
                offline(() => ChooseAsync());
                return outcome;
            }
            Say(Sentence(outcome));
            return outcome;
        }

        /// <summary>
        /// Leaves the screen. A name that was being chosen is dropped first, and the form is put back
        /// for the next visit.
        /// </summary>
        public void GoBack()
        {
            if (Stage == RegisterStage.Username)
            {
                heldAttempt = null;
                Show(RegisterStage.Form);
                Say(null);
            }
            back();
        }

        public void Show(RegisterStage stage)
        {
            Stage = stage;
            // Exactly one state is shown at a time. Stage is set first, because Message and
            // FocusOrder both read it.
            FormState.style.display = stage == RegisterStage.Form ? DisplayStyle.Flex : DisplayStyle.None;
            VerifyState.style.display = stage == RegisterStage.Verify ? DisplayStyle.Flex : DisplayStyle.None;
            UsernameState.style.display = stage == RegisterStage.Username ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>Puts a sentence under the state being shown, or clears them all when there is none.</summary>
        public void Say(string sentence, bool refusal = true)
        {
            var any = !string.IsNullOrEmpty(sentence);
            // All three messages are cleared first, so a sentence never stays under a state that
            // is no longer shown. Only the message of the current Stage is then filled in.
            foreach (var other in new[] { FormMessage, VerifyMessage, NameMessage })
            {
                MenuWords.Put(other, () => string.Empty);
                other.style.display = DisplayStyle.None;
            }
            if (!any) return;

            var target = Message;
            MenuWords.Put(target, () => sentence);
            target.style.display = DisplayStyle.Flex;
            // Refusals are the default, and only a caller that passes false stays silent.
            if (refusal) Sounds.Play(SoundCue.Error);
        }

        public string Sentence(RegisterOutcome outcome) => outcome switch
        {
            RegisterOutcome.UsernameNotPermitted => MenuWords.Say(UsernameNotPermittedSentence),
            RegisterOutcome.PasswordTooShort => MenuWords.Say(PasswordTooShortSentence),
            RegisterOutcome.PasswordTooLong => MenuWords.Say(PasswordTooLongSentence),
            RegisterOutcome.UsernameTaken => MenuWords.Say(UsernameTakenSentence),
            RegisterOutcome.EmailNotPermitted => MenuWords.Say(EmailNotPermittedSentence),
            RegisterOutcome.EmailTaken => MenuWords.Say(EmailTakenSentence),
            RegisterOutcome.LegalNotPublished => MenuWords.Say(LegalNotPublishedSentence),
            RegisterOutcome.AgreementOutOfDate => MenuWords.Say(AgreementOutOfDateSentence),
            RegisterOutcome.Unreachable => string.Empty, // the dialog carries it
            RegisterOutcome.Unreadable => MenuWords.Say(UnreadableSentence),
            _ => string.Empty,
        };

        /// <summary>A code that was wrong, or tried too often.</summary>
        public string Sentence(VerifyOutcome outcome) => outcome switch
        {
            VerifyOutcome.Refused => MenuWords.Say(VerificationRefusedSentence),
            VerifyOutcome.TooManyAttempts => MenuWords.Say(TooManyAttemptsSentence),
            VerifyOutcome.Unreachable => string.Empty,
            VerifyOutcome.Unreadable => MenuWords.Say(UnreadableSentence),
            _ => string.Empty,
        };

        public string Sentence(ProviderOutcome outcome) => outcome switch
        {
            ProviderOutcome.UsernameTaken => MenuWords.Say(UsernameTakenSentence),
            ProviderOutcome.UsernameNotPermitted => MenuWords.Say(UsernameNotPermittedSentence),
            ProviderOutcome.Expired => MenuWords.Say(SignInExpiredSentence),
            ProviderOutcome.Unreachable => string.Empty,
            ProviderOutcome.SignedIn => string.Empty,
            _ => MenuWords.Say(UnreadableSentence),
        };

        /// <summary>Refusals only.</summary>
        public string Sentence(ResendOutcome outcome) => outcome switch
        {
            ResendOutcome.TooManyAttempts => MenuWords.Say(TooManyAttemptsSentence),
            ResendOutcome.Unreachable => string.Empty,
            ResendOutcome.Unreadable => MenuWords.Say(UnreadableSentence),
            _ => string.Empty,
        };

        public string Sentence(LegalOutcome outcome) => outcome switch
        {
            LegalOutcome.NotPublished => MenuWords.Say(LegalNotPublishedSentence),
            LegalOutcome.Unreachable => Format(UnreachableSentence, session.WebServer),
            LegalOutcome.Unreadable => MenuWords.Say(UnreadableSentence),
            _ => string.Empty,
        };

        /// <summary>One control down if <paramref name="step"/> is positive, up if negative.</summary>
        public void Move(int step)
        {
            var order = FocusOrder;
            var count = order.Count;
            var held = Holding();
            // With nothing in the order focused (held is -1), going down lands on the first
            // control and going up on the last. Otherwise the step wraps both ways. The inner %
            // can be negative in C#, so count is added before taking % again: held 0, step -1,
            // count 8 gives -1 % 8 = -1, then (-1 + 8) % 8 = 7, the last control.
            var next = held < 0
                ? (step > 0 ? 0 : count - 1)
                : (((held + step) % count) + count) % count;
            order[next].Focus();
        }

        /// <summary>The same key, by whichever route it arrived.</summary>
        public void SubmitShown()
        {
            if (Stage == RegisterStage.Verify) _ = VerifyAsync();
            else if (Stage == RegisterStage.Username) _ = ChooseAsync();
            else if (Stage == RegisterStage.Form) _ = SubmitAsync();
        }

        /// <summary>A password that was short, too long, or repeated wrongly.</summary>
        public static string PasswordRefusal(string password, string repeated)
        {
            if (password != repeated) return MenuWords.Say(PasswordsDontMatchSentence);
            if (password.Length < PasswordShortest) return MenuWords.Say(PasswordTooShortSentence);
            // A BYTE limit, not a character one: a character that is not a plain letter takes more
            // than one byte.
            if (Encoding.UTF8.GetByteCount(password) > PasswordLongestBytes) return MenuWords.Say(PasswordTooLongSentence);

            return null;
        }

        /// <returns>What should be said, or null when the fields are worth sending</returns>
        private string Refusal(string username, string password, string confirm, string email)
        {
            // Lengths are taken after the username and email are trimmed. Passwords are never
            // trimmed, so surrounding spaces count toward both the 12-character and the 72-byte
            // limits.
            if (username.Length == 0 || password.Length == 0 || confirm.Length == 0 || email.Length == 0)
                return MenuWords.Say(MissingFieldsSentence);
            if (username.Length < UsernameShortest || username.Length > UsernameLongest)
                return MenuWords.Say(UsernameNotPermittedSentence);

            // A mismatch is reported before length, so two different passwords are never judged by
            // either one alone.
            var byPassword = PasswordRefusal(password, confirm);
            if (byPassword != null) return byPassword;

            // Only the presence of an '@' is checked here. Anything further is the server's to
            // refuse with EmailNotPermitted.
            if (email.IndexOf('@') < 0) return MenuWords.Say(EmailNotPermittedSentence);

            // Both documents have to be agreed to before the form is sent.
            if (AcceptedTerms == null) return MenuWords.Say(TermsNotAgreedSentence);
            if (AcceptedPrivacy == null) return MenuWords.Say(PrivacyNotAgreedSentence);

            return null;
        }

        /// <summary>Held while the code is asked for, and never saved.</summary>
        private string heldUsername;

        private void Verifying(string username, string password, string email)
        {
            heldUsername = username;
            heldPassword = password;
            heldEmail = email;
            // The passwords are cleared from the fields, not only held, so they are not on screen
            // while the code is asked for. The code field is also emptied, so a code from an
            // earlier visit is not sent again.
            Password.value = Confirm.value = Code.value = string.Empty;
            // A null email means the player came from a refused sign-in, and this screen never saw
            // their address.
            MenuWords.Put(SentTo, () => email == null ? MenuWords.Say(SentToYourAddressSentence) : Format(SentToSentence, email));
            Show(RegisterStage.Verify);
            Say(null);
        }

        /// <summary>The account exists and its address is verified, so signing in is one request away.</summary>
        private async Task SignInAsync()
        {
            var username = heldUsername;
            var password = heldPassword;
            var outcome = await session.SignInAsync(username, password, remember: false);
            // On Unreachable the held username and password are kept, so the retry can sign in
            // again. They are cleared only once the server has answered.
            if (outcome == SignInOutcome.Unreachable)
            {
                Say(null);
                offline(() => SignInAsync());
                return;
            }

            // This runs for every answered outcome, failure included, so a refused sign-in leaves
            // no password held.
            heldPassword = null; // dropped as soon as it is used
            // Signed in, the next visit starts at the form again.
            if (outcome == SignInOutcome.SignedIn) { Show(RegisterStage.Form); signedIn(); return; }
            Say(Sentence(outcome));
        }

        public string Sentence(SignInOutcome outcome) => outcome switch
        {
            SignInOutcome.SignedIn => string.Empty,
            SignInOutcome.InvalidCredentials => MenuWords.Say("That username and password don't match. Check both and try again."),
            SignInOutcome.TooManyAttempts => MenuWords.Say("Too many attempts. Wait fifteen minutes, then try again."),
            SignInOutcome.EmailNotVerified => MenuWords.Say(VerificationRefusedSentence),
            SignInOutcome.Unreachable => string.Empty,
            _ => MenuWords.Say(UnreadableSentence),
        };

        private static void Agreement(VisualElement row, string version)
        {
            var check = row.Q("check"); // element name, not stylesheet class
            var agreed = row.Q<Label>("agreed");
            var yes = version != null;
            // The tick and the gold label both follow whether a version is held. Passing null
            // clears them.
            check.EnableInClassList("dropdown__check--on", yes);
            MenuWords.Put(agreed, () => yes ? MenuWords.Say(AgreedLabel) : string.Empty);
            agreed.EnableInClassList("t-gold", yes);
        }

        /// <summary>Which control the focus is on, found by walking up to one of them.</summary>
        private int Holding()
        {
            var focused = Username.panel?.focusController?.focusedElement as VisualElement;
            var order = FocusOrder;
            // The focused element is often a child of the control listed in the order, such as the
            // text input inside a TextField, so parents are walked until one of them matches.
            // Returns -1 when nothing focused belongs to the shown state.
            for (var element = focused; element != null; element = element.parent)
            {
                for (var i = 0; i < order.Count; i++)
                    if (ReferenceEquals(order[i], element)) return i;
            }
            return -1;
        }

        /// <summary>Tab and shift-tab move, Enter submits; anything else is left to the field.</summary>
        private void Typed(KeyDownEvent pressed)
        {
            switch (pressed.keyCode)
            {
                case KeyCode.Tab:
                    Move(pressed.shiftKey ? -1 : 1);
                    break;
                case KeyCode.Return:
                case KeyCode.KeypadEnter:
                    SubmitShown();
                    break;
                default:
                    // Keys that arrive with only a tab or newline character and no matching key
                    // code are swallowed too, so a field never types them. Every other key returns
                    // here and reaches the field untouched.
                    if (pressed.character != '\t' && pressed.character != '\n' && pressed.character != '\r') return;
                    break;
            }
            Mine(pressed);
        }

        private void Mine(EventBase key)
        {
            // Both calls are needed. IgnoreEvent keeps the focus controller from running its own
            // navigation, and StopPropagation keeps the field from seeing the key. Without them
            // Tab or Enter would act twice.
            Username.panel?.focusController?.IgnoreEvent(key);
            key.StopPropagation();
        }

        /// <summary>
        /// Panel navigation is swallowed whole, so only Typed moves focus or submits and the order
        /// in FocusOrder is the one the user gets.
        /// </summary>
        private void Moved(NavigationMoveEvent moved) => Mine(moved);

        private void Submitted(NavigationSubmitEvent submitted) => Mine(submitted);

        private static T Required<T>(VisualElement root, string name) where T : VisualElement
        {
            var element = root.Q<T>(name);
            if (element == null)
                throw new InvalidOperationException(
                    $"screens/Register.uxml has no {typeof(T).Name} named {name}");
            return element;
        }

        public const string KeyArtResource = "Menus/splash/midas";
        public const string LogoResource = "Menus/images/Simple Logo Alt";

        private static void Paint(VisualElement element, Texture2D texture, string resource)
        {
            if (element == null) return;
            // A missing resource is logged and the element is left bare, because the screen still
            // works without its art.
            if (texture == null)
            {
                Debug.LogError($"Register's key art is not at Resources/{resource}");
                return;
            }

            element.style.backgroundImage = new StyleBackground(texture);
        }

        private static void Paint(VisualElement element, VectorImage image, string resource)
        {
            if (element == null) return;
            if (image == null)
            {
                Debug.LogError($"Register's logo is not at Resources/{resource}");
                return;
            }

            element.style.backgroundImage = new StyleBackground(Background.FromVectorImage(image));
        }

    }
}
