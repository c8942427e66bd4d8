using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;

namespace Badlands.Unity.Menus
{
    /// <summary>
    /// The login screen's two surfaces for a lost password: the request, which asks for the email
    /// address on the account, and the reset, which takes the emailed code and a new password.
    /// </summary>
    public sealed class ForgotPassword
    {
        /// <summary>How the forgot your password screen opens, so the email on the account is asked for rather than guessed at.</summary>
        public const string ForgotCopy = "Enter the email address on your account and we'll send it a code to reset your password.";

        /// <summary>The sentence after a request answered Sent, the same whether or not an account uses the address, so which one it was cannot be read back.</summary>
        public const string SentSentence = "If an account uses that address, a code is on its way to it. The code lasts fifteen minutes.";

        /// <summary>The request's sentence for an empty email field (the screen's own check, before anything is sent).</summary>
        public const string MissingEmailSentence = "Enter the email address on your account.";

        /// <summary>The reset's sentence for an empty code or new password field (the screen's own check, before anything is sent).</summary>
        public const string MissingResetFieldsSentence = "Enter the code, then your new password twice.";

        // The ways a code can be refused, each worded in place so the caller knows what to do next.
        public const string CodeWrongSentence = "That code isn't right. Check the email and try again.";
        public const string CodeExpiredSentence = "That code has expired. Send another code.";
        public const string CodeUsedSentence = "That code has already been used. Send another code.";
        public const string CodeLockedSentence = "That code was entered wrongly too many times and no longer works. Send another code.";

        private readonly LoginScreen login;
        private readonly MenuSession session;
        private readonly VisualElement[] forgotOrder;
        private readonly VisualElement[] resetOrder;

        private string heldEmail;

        public ForgotPassword(LoginScreen login, VisualElement root, MenuSession session)
        {
            this.login = login ?? throw new ArgumentNullException(nameof(login));
            this.session = session ?? throw new ArgumentNullException(nameof(session));
            if (root == null) throw new ArgumentNullException(nameof(root));
            ForgotState = Required<VisualElement>(root, "state-forgot");
            ResetState = Required<VisualElement>(root, "state-reset");
            ForgotBack = Required<Button>(ForgotState, "back");
            Email = Required<TextField>(ForgotState, "email");
            ForgotMessage = Required<Label>(ForgotState, "message");
            Send = Required<Button>(ForgotState, "send");
            ResetBack = Required<Button>(ResetState, "back");
            Sent = Required<Label>(ResetState, "sent");
            Code = Required<TextField>(ResetState, "code");
            NewPassword = Required<TextField>(ResetState, "new-password");
            Repeat = Required<TextField>(ResetState, "repeat-password");
            ResetMessage = Required<Label>(ResetState, "message");
            Reset = Required<Button>(ResetState, "reset");
            Resend = Required<Button>(ResetState, "resend");
            MenuWords.Placeholder(Email, "Email address");
            MenuWords.Placeholder(NewPassword, "New password");
            MenuWords.Placeholder(Repeat, "Repeat new password");
            Code.textEdition.placeholder = "000000";
            NewPassword.isPasswordField = true;
            Repeat.isPasswordField = true;
            // The discards start the request without waiting on it; Busy is what stops overlapping
            // requests, not the handler.
            PhoneTyping.Field(Email, TouchScreenKeyboardType.EmailAddress, () => _ = RequestAsync(), Send);
            PhoneTyping.Form(() => _ = ResetAsync(), Reset, (Code, TouchScreenKeyboardType.NumberPad), (NewPassword, TouchScreenKeyboardType.Default), (Repeat, TouchScreenKeyboardType.Default));
            Send.clicked += () => _ = RequestAsync();
            Reset.clicked += () => _ = ResetAsync();
            Resend.clicked += () => _ = ResendAsync();
            ForgotBack.clicked += GoBack;
            ResetBack.clicked += GoBack;
            forgotOrder = new VisualElement[] { Email, Send, ForgotBack };
            resetOrder = new VisualElement[] { Code, NewPassword, Repeat, Reset, Resend, ResetBack };
            // Starts with both message labels cleared and hidden; no sound plays because the
            // sentence is null and returns before the refusal cue.
            Say(null, refusal: true);
        }

        /// <summary>The forgot your password request: its tree node, beside the login node on the LoginScreen's stack.</summary>
        public VisualElement ForgotState { get; }

        /// <summary>The code and new password: its tree node, beside the login node on the LoginScreen's stack.</summary>
        public VisualElement ResetState { get; }

        /// <summary>The email address the code goes to.</summary>
        public TextField Email { get; }

        /// <summary>Asks for a code to the entered email address.</summary>
        public Button Send { get; }

        /// <summary>Back from the request to the login.</summary>
        public Button ForgotBack { get; }

        /// <summary>Where the request's sentences are said.</summary>
        public Label ForgotMessage { get; }

        /// <summary>Where the reset screen says that a code was sent.</summary>
        public Label Sent { get; }

        /// <summary>The emailed code.</summary>
        public TextField Code { get; }

        /// <summary>The new password.</summary>
        public TextField NewPassword { get; }

        /// <summary>The new password again, which must match it before anything is sent.</summary>
        public TextField Repeat { get; }

        /// <summary>Changes the password with the code.</summary>
        public Button Reset { get; }

        /// <summary>Sends a fresh code to the held email address.</summary>
        public Button Resend { get; }

        /// <summary>Back from the reset to the request.</summary>
        public Button ResetBack { get; }

        /// <summary>Where the reset's sentences are said.</summary>
        public Label ResetMessage { get; }

        /// <summary>Whether a request is on the wire.</summary>
        public bool Busy { get; private set; }

        /// <summary>The elements focus moves through on the screen showing: the email first on the request, the code first on the reset.</summary>
        public IReadOnlyList<VisualElement> FocusOrder => login.Stage == LoginStage.Reset ? resetOrder : forgotOrder;

        /// <summary>
        /// Opens the forgot your password request afresh, its fields and held email cleared, and
        /// puts the caret in the email field.
        /// </summary>
        public void Open()
        {
            // Dropping the held address disables Resend and Reset until a fresh request is
            // answered Sent.
            heldEmail = null;
            Email.value = string.Empty;
            Clear();
            login.Show(LoginStage.Forgot);
            Say(null);
            Caret();
        }

        /// <summary>Back one screen: to the request from the reset screen, to the login from the request; nothing while busy.</summary>
        public void GoBack()
        {
            // Leaving while a request is in flight would let its answer land on a screen it no
            // longer belongs to, so Back is ignored while busy.
            if (Busy) return;
            if (login.Stage == LoginStage.Reset)
            {
                Clear();
                login.Show(LoginStage.Forgot);
                Say(null);
                Caret();
                return;
            }
            if (login.Stage == LoginStage.Forgot)
            {
                Say(null);
                login.Show(LoginStage.Credentials);
                login.Shown();
            }
        }

        /// <summary>
        /// Sends the email and opens the code screen on a Sent, holding the address for the
        /// requests that follow; a refusal or an unreachable server is said here.
        /// </summary>
        public async Task<ResetRequestOutcome?> RequestAsync()
        {
            if (Busy || login.Stage != LoginStage.Forgot) return null;
            var email = Email.value?.Trim() ?? string.Empty;
            if (email.Length == 0)
            {
                Say(MenuWords.Say(MissingEmailSentence));
                return null;
            }
            // This only checks for an @; the server gives the final word through
            // EmailNotPermitted.
            if (email.IndexOf('@') < 0)
            {
                Say(MenuWords.Say("That isn't an email address the server will accept."));
                return null;
            }
            var outcome = await Ask(email, Send, ForgotBack);
            // Every outcome but Sent stays on the request screen, so the address is held only
            // after the server has taken it.
            if (outcome != ResetRequestOutcome.Sent)
            {
                Say(Sentence(outcome));
                return outcome;
            }
            // The trimmed address is held for Resend and Reset, which never reread the email
            // field.
            heldEmail = email;
            Clear();
            MenuWords.Put(Sent, () => MenuWords.Say(SentSentence));
            login.Show(LoginStage.Reset);
            Say(null);
            Caret();
            return outcome;
        }

        /// <summary>Asks for a fresh code to the held email, the code field blanked on a Sent.</summary>
        public async Task<ResetRequestOutcome?> ResendAsync()
        {
            if (Busy || login.Stage != LoginStage.Reset || heldEmail == null) return null;
            // Reset, Resend and Back are all disabled while the request runs, so no code can be
            // spent against an address whose code is being replaced.
            var outcome = await Ask(heldEmail, Reset, Resend, ResetBack);
            if (outcome != ResetRequestOutcome.Sent)
            {
                Say(Sentence(outcome));
                return outcome;
            }
            // The old code is blanked because a fresh code was sent, and the one in the field is
            // no longer the one to enter.
            Code.value = string.Empty;
            MenuWords.Put(Sent, () => MenuWords.Say(SentSentence));
            Say(null);
            return outcome;
        }

        /// <summary>
        /// Spends the code on the new password and hands the account's username back to the login
        /// on a Reset, holding nothing afterwards.
        /// </summary>
        public async Task<PasswordResetOutcome?> ResetAsync()
        {
            // Needs a held address, which exists only after a Sent request; the code and password
            // are never sent without one.
            if (Busy || login.Stage != LoginStage.Reset || heldEmail == null) return null;
            var code = Code.value?.Trim() ?? string.Empty;
            var password = NewPassword.value ?? string.Empty;
            var repeat = Repeat.value ?? string.Empty;
            if (code.Length == 0 || password.Length == 0 || repeat.Length == 0)
            {
                Say(MenuWords.Say(MissingResetFieldsSentence));
                return null;
            }
            // The length and match checks run locally first, so a mismatched repeat never spends a
            // request or an attempt on the code.
            var refusal = RegisterScreen.PasswordRefusal(password, repeat);
            if (refusal != null)
            {
                Say(refusal);
                return null;
            }
            Busy = true;
            Enable(false, Reset, Resend, ResetBack);
            Say(null);
            PasswordResetAnswer answer;
            try { answer = await session.ResetPasswordAsync(heldEmail, code, password); }
            finally { Busy = false; Enable(true, Reset, Resend, ResetBack); }
            if (answer.Outcome != PasswordResetOutcome.Reset)
            {
                Say(Sentence(answer.Outcome));
                return answer.Outcome;
            }
            // After a successful reset nothing is held and every field is blank, and the login
            // takes over with the username.
            heldEmail = null;
            Email.value = string.Empty;
            Clear();
            Say(null);
            login.Recovered(answer.Username);
            return answer.Outcome;
        }

        /// <summary>
        /// Clears and hides both screens' messages, then says the sentence, if any, on the current
        /// screen's, with the refusal sound when asked.
        /// </summary>
        public void Say(string sentence, bool refusal = true)
        {
            // Both labels are cleared every time, so a sentence from the other screen never
            // lingers after a switch.
            foreach (var label in new[] { ForgotMessage, ResetMessage })
            {
                MenuWords.Put(label, () => string.Empty);
                label.style.display = DisplayStyle.None;
            }
            if (string.IsNullOrEmpty(sentence)) return;
            // The label is chosen from the stage at the moment of saying, so call this after
            // login.Show when the screen changes.
            var target = login.Stage == LoginStage.Reset ? ResetMessage : ForgotMessage;
            MenuWords.Put(target, () => sentence);
            target.style.display = DisplayStyle.Flex;
            if (refusal) Sounds.Play(SoundCue.Error);
        }

        /// <summary>
        /// What each request outcome says at this screen. A network failure names the web server's
        /// address from the session, so a wrong address is findable.
        /// </summary>
        public string Sentence(ResetRequestOutcome outcome)
        {
            switch (outcome)
            {
                case ResetRequestOutcome.Sent: return MenuWords.Say(SentSentence);
                case ResetRequestOutcome.EmailNotPermitted: return MenuWords.Say("That isn't an email address the server will accept.");
                case ResetRequestOutcome.TooManyAttempts: return MenuWords.Say("Too many attempts. Wait fifteen minutes, then try again.");
                // Naming the session's server address lets a player see when the address under
                // Settings is the thing that is wrong.
                case ResetRequestOutcome.Unreachable: return MenuWords.Format("The web server at {0} didn't answer. Check that it is running, and the address under Settings.", session.WebServer);
                default: return MenuWords.Say("The web server answered something this client can't read. Try again, or check the address under Settings.");
            }
        }

        /// <summary>
        /// What each reset outcome says at this screen, each way a code can be refused with its own
        /// sentence rather than one generic refusal.
        /// </summary>
        public string Sentence(PasswordResetOutcome outcome)
        {
            switch (outcome)
            {
                case PasswordResetOutcome.Reset: return MenuWords.Say("Your password has been reset. Log in with your new password.");
                case PasswordResetOutcome.EmailNotPermitted: return MenuWords.Say("That isn't an email address the server will accept.");
                case PasswordResetOutcome.TooManyAttempts: return MenuWords.Say("Too many attempts. Wait fifteen minutes, then try again.");
                case PasswordResetOutcome.PasswordTooShort: return MenuWords.Say("A password is at least 12 characters.");
                case PasswordResetOutcome.PasswordTooLong: return MenuWords.Say("That password is too long. It has to fit in 72 bytes, which is fewer than 72 characters once they are not all plain letters.");
                case PasswordResetOutcome.CodeWrong: return MenuWords.Say(CodeWrongSentence);
                case PasswordResetOutcome.CodeExpired: return MenuWords.Say(CodeExpiredSentence);
                case PasswordResetOutcome.CodeUsed: return MenuWords.Say(CodeUsedSentence);
                case PasswordResetOutcome.CodeLocked: return MenuWords.Say(CodeLockedSentence);
                case PasswordResetOutcome.Unreachable: return MenuWords.Format("The web server at {0} didn't answer. Check that it is running, and the address under Settings.", session.WebServer);
                default: return MenuWords.Say("The web server answered something this client can't read. Try again, or check the address under Settings.");
            }
        }

        private async Task<ResetRequestOutcome> Ask(string email, params Button[] buttons)
        {
            Busy = true;
            Enable(false, buttons);
            Say(null);
            try { return await session.RequestPasswordResetAsync(email); }
            finally { Busy = false; Enable(true, buttons); }
        }

        private void Clear()
        {
            Code.value = string.Empty;
            NewPassword.value = string.Empty;
            Repeat.value = string.Empty;
        }

        private void Caret()
        {
            var focus = FocusOrder[0];
            // Focus is set here only when PhoneTyping.On reports false for the field.
            if (!PhoneTyping.On(focus)) focus.Focus();
        }

        private static void Enable(bool enabled, params Button[] buttons)
        {
            foreach (var button in buttons) button.SetEnabled(enabled);
        }

        /// <summary>
        /// A missing element throws at construction, naming the type and the name, rather than
        /// failing later on a null.
        /// </summary>
        private static T Required<T>(VisualElement root, string name) where T : VisualElement => root.Q<T>(name) ?? throw new InvalidOperationException("screens/Login.uxml has no " + typeof(T).Name + " named " + name);
    }
}
