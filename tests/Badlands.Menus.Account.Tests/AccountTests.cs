/*
 * End-to-end tests that drive the game's menus through UnityHost, using clicks and typing, against
 * the servers the fixture starts. They cover making an account, signing in and out, remembered
 * sessions, the password reset, provider sign-in, and the dashboard. Codes that would be mailed
 * are read from the servers' log through Fixture.CodeFor. Registered creates a verified account
 * straight over the web API, so a test can begin from an existing name. Each Click and Type first
 * waits for its element to show, and Until fails with the visible screen text when its condition
 * does not hold in time.
 */
using System.Reflection;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.WebClient;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Menus.Account.Tests;

/// <summary>Making an account, signing in and out, and the password reset, from the Login screen.</summary>
public sealed class AccountTests : Game
{
    /// <summary>
    /// The same password that Registered and SignIn use, so accounts made here and there sign in
    /// alike.
    /// </summary>
    private const string Password = AccountPassword;

    public AccountTests(ServersFixture fixture) : base(fixture) { }

    [Fact]
    public void Creating_an_account_reads_and_agrees_the_documents_refuses_a_taken_name_and_a_short_password_and_verifies_and_a_second_follows()
    {
        // Registered beforehand so that the form can be refused with a taken name.
        var taken = Registered();
        var name = NewName();
        Start();

        Click("create");
        // The register form replaces the login fields: the form shows and the credentials block is
        // gone.
        Until(() => Shown("state-form") && !Shown("state-creds"));
        Type("username", taken);
        Type("password", Password);
        Type("confirm", Password);
        Type("email", name + "@mail.test");
        Click("submit");
        // Submitting before agreeing fails, so each document has to be read. Terms and then
        // privacy each open a dialog whose agree button must be clicked.
        Until(() => Says(RegisterScreen.TermsNotAgreedSentence));
        Click("read");
        Until(() => Shown("agree"));
        Assert.Contains("TERMS", Text("title"), StringComparison.OrdinalIgnoreCase);
        Click("agree");
        Click("privacy/read");
        Until(() => Shown("agree"));
        Click("agree");
        Until(() => !Shown("dialog"));
        Click("submit");
        Until(() => Says(RegisterScreen.UsernameTakenSentence));

        Type("username", name);
        Type("password", "short");
        Type("confirm", "short");
        Click("submit");
        Until(() => Says(RegisterScreen.PasswordTooShortSentence));

        Type("password", Password);
        Type("confirm", Password);
        Click("submit");
        Until(() => Shown("state-verify"));
        // Kept so that the resend below can be seen to produce a different code.
        var first = Fixture.CodeFor(name, "verification");
        Click("resend");
        Until(() => Fixture.CodeFor(name, "verification") != first && Says("Another code is on its way"));
        // Types a code that cannot be the right one: 000000, or 111111 when 000000 happens to be
        // the real code.
        Type("code", Fixture.CodeFor(name, "verification") == "000000" ? "111111" : "000000");
        Click("verify");
        Until(() => Says(RegisterScreen.VerificationRefusedSentence.Substring(0, 20)));
        Type("code", Fixture.CodeFor(name, "verification"));
        Click("verify");

        // The right code signs the new account straight in, ending on the dashboard under its
        // name.
        Until(() => Shell.Showing == MenuScreen.Dashboard && Text("player") == name);

        // Signed in from the code step, the next CREATE ACCOUNT starts at the form again.
        var second = NewName();
        Click("sign-out");
        Until(() => Shell.Showing == MenuScreen.Login && Shown("submit"));
        Click("create");
        Until(() => Shown("state-form") && !Shown("state-creds"));
        Type("username", second);
        Type("password", Password);
        Type("confirm", Password);
        Type("email", second + "@mail.test");
        Click("submit");
        // Waits for both the code step and the logged code before reading it, since CodeFor
        // returns null until the code is logged.
        Until(() => Shown("state-verify") && Fixture.CodeFor(second, "verification") != null);
        Type("code", Fixture.CodeFor(second, "verification"));
        Click("verify");
        Until(() => Shell.Showing == MenuScreen.Dashboard && Text("player") == second);
    }

    [Fact]
    public void Signing_in_refuses_a_wrong_password_and_a_remembered_sign_in_resumes_at_the_next_start()
    {
        var name = Registered();
        Start();

        Type("username", name);
        Type("password", "not the password at all");
        Click("submit");
        Until(() => Says(LoginScreen.InvalidCredentialsSentence.Substring(0, 20)));

        Type("password", Password);
        Click("submit");
        Until(() => Shell.Showing == MenuScreen.Dashboard);
        // Without remember, no session token is written to the settings file.
        Assert.False(SavedSettings().ContainsKey("sessionToken"));

        // Not remembered: the next start asks again.
        Start();
        // After a second of running, the screen is still Login, so nothing was resumed.
        UnityHost.Run(1f);
        Assert.Equal(MenuScreen.Login, Shell.Showing);
        Type("username", name);
        Type("password", Password);
        Click("remember");
        Click("submit");
        Until(() => Shell.Showing == MenuScreen.Dashboard);

        // Remembered: the sealed session in the settings file resumes at the next start.
        Assert.False(string.IsNullOrEmpty(SavedSettings()["sessionToken"]?.ToString()));
        // Waits for the Dashboard instead of the login button. Shell is read with ?. because it
        // may not exist yet while the scene loads.
        Start(ready: () => Shell?.Showing == MenuScreen.Dashboard);
        Assert.Equal(name, Shell.Session.Player.Username);
    }

    [Fact]
    public void A_forgotten_password_is_reset_with_a_mailed_code_after_a_wrong_and_a_locked_code()
    {
        var name = Registered();
        Start();

        Click("forgot");
        Until(() => Shown("state-forgot"));
        Type("email", name + "@mail.test");
        Click("send");
        Until(() => Shown("state-reset") && Fixture.CodeFor(name, "password reset") != null);
        var code = Fixture.CodeFor(name, "password reset");
        // Types a code that cannot be the right one, as in the verification step.
        Type("code", code == "000000" ? "111111" : "000000");
        Type("new-password", "another long password");
        Type("repeat-password", "another long password");
        Click("reset");
        Until(() => Says(ForgotPassword.CodeWrongSentence));
        // Keeps resubmitting the wrong code until the locked sentence shows, with at most nine
        // more tries. The Until after the loop fails if the lock never comes.
        for (var tries = 1; tries < 10 && !Says(ForgotPassword.CodeLockedSentence); tries++)
        {
            Click("reset");
            UnityHost.Run(0.5f);
        }
        Until(() => Says(ForgotPassword.CodeLockedSentence));
        Click("resend");
        // After the resend, the newest logged reset code differs from the locked one.
        Until(() => Fixture.CodeFor(name, "password reset") != code);
        code = Fixture.CodeFor(name, "password reset");
        Type("code", code);
        Type("new-password", "another long password");
        Type("repeat-password", "another long password");
        Click("reset");
        // A successful reset returns to the login fields with the password-reset sentence shown.
        Until(() => Shown("state-creds") && Says(LoginScreen.PasswordResetSentence));

        Type("username", name);
        Type("password", "another long password");
        Click("submit");
        Until(() => Shell.Showing == MenuScreen.Dashboard);
    }

    [Theory]
    [InlineData("steam")]
    [InlineData("google")]
    [InlineData("discord")]
    public void A_provider_sign_in_asks_for_a_username_the_first_time_and_signs_straight_in_the_next(string provider)
    {
        // who is the account at the provider and name is the username chosen in the game, so the
        // two are different values.
        var who = NewName();
        var name = NewName();
        Start();

        Click(provider);
        // Completes the provider's page as the player's browser would, confirming the account who.
        Confirm(who);
        Until(() => Shown("state-username") && !Shown("state-creds"));
        // A registered name is tried first, so the username step must refuse it as taken.
        Type("chosen", Registered());
        Click("choose");
        Until(() => Says(RegisterScreen.UsernameTakenSentence));
        Type("chosen", name);
        Click("choose");
        Until(() => Shell.Showing == MenuScreen.Dashboard);
        Assert.Equal(name, Text("player"));

        Click("sign-out");
        Until(() => Shell.Showing == MenuScreen.Login && Shown("submit"));
        // Signed in through the username step, the next CREATE ACCOUNT starts at the form.
        Click("create");
        Until(() => Shell.Showing == MenuScreen.Register && Shown("state-form"));
        Click("back");
        Until(() => Shell.Showing == MenuScreen.Login && Shown("submit"));
        // The same provider account now signs straight in under the name it chose, with no
        // username step.
        Click(provider);
        Confirm(who);
        Until(() => Shell.Showing == MenuScreen.Dashboard);
        Assert.Equal(name, Shell.Session.Player.Username);
    }

    [Fact]
    public void The_dashboard_shows_the_player_the_news_and_who_is_online_changes_the_avatar_to_its_picture_signs_out_and_quits()
    {
        var name = Registered();
        // The website's news, when the site answers: here the servers' stand-in, which serves the same route.
        var website = typeof(MenuShell).GetField("website", BindingFlags.Static | BindingFlags.NonPublic)!;
        website.SetValue(null, new NewsLink(null, Fixture.Servers.WebUrl));
        try
        {
            Start();
            SignIn(name);

            Assert.Equal(name, Text("player"));
            Assert.True(Says("BRONZE 4 · 1,000"), "no rank and rating:\n" + UnityHost.Look());
            // Waits for a non-empty online count other than "0".
            Until(() => Text("online-count") is { Length: > 0 } count && count != "0");
            // Unread news opens by itself once; closing it leaves its headline on the dashboard.
            Until(() => Shown("dialog") && Says("Servers on this machine"));
            Click("close");
            Until(() => !Shown("dialog") && Says("Servers on this machine"));

            Click("ring");
            // Clicking the ring opens the avatar picker, whose tiles include p2-avatar.
            Until(() => Shell.Dashboard.Picking && Shown("p2-avatar"));
            Assert.NotNull(Picture(Shell.Dashboard.AvatarTiles["p2-avatar"].Children().First()));
            Click("p2-avatar");
            Until(() => Shell.Session.Player.Avatar == "p2-avatar" && !Shell.Dashboard.Picking);
            // The dashboard badge's face now shows the chosen avatar's texture.
            Assert.Equal("p2-avatar", Picture(Shell.Dashboard.Badge.Q(Avatars.FaceName))?.name);

            Click("sign-out");
            Until(() => Shell.Showing == MenuScreen.Login && Shown("submit"));
            SignIn(name);
            // Signing in again still shows the chosen avatar, which shows that the choice was kept
            // past sign-out.
            Assert.Equal("p2-avatar", Shell.Session.Player.Avatar);

            Click("nav-quit");
            Until(() => Shown("agree") && Says(MenuShell.QuitSentence));
            Click("agree");
            // Confirming quit sets the host's exit code.
            Until(() => UnityHost.ExitCode != null);
        }
        finally
        {
            website.SetValue(null, null);
        }
    }

    /// <summary>The picture an element shows, set inline as the menus set it.</summary>
    private static Texture2D Picture(VisualElement element) => element.style.backgroundImage.value.texture;

    /// <summary>The player's browser, at the page the game opened: the provider's account confirmed.</summary>
    private static void Confirm(string account)
    {
        // Waits for the game to open a URL, then adds the account to confirm to the last one. The
        // list is cleared, so a later Confirm waits for a fresh URL.
        Until(() => UnityHost.OpenedUrls.Count > 0);
        var page = UnityHost.OpenedUrls[^1] + "&as=" + account;
        UnityHost.OpenedUrls.Clear();
        using var browser = new HttpClient();
        // Fetches the page synchronously and expects "Signed in" in the answer.
        Assert.Contains("Signed in", browser.GetStringAsync(page).GetAwaiter().GetResult());
    }
}
