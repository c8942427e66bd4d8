/*
 * Covers the first start. With setupDone false and no settings file yet, the setup overlay pages
 * through LANGUAGE, SOUND, READABILITY and PLACEHOLDER ART, and it saves the choices made there.
 * After the first sign-in, the dashboard guide opens, and skipping it marks it as seen. A later
 * start over the same data folder shows neither the setup nor the guide.
 */
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Xunit;

namespace Badlands.Menus.Account.Tests;

/// <summary>The first start: the setup overlay, then each screen's guide, each shown once.</summary>
public sealed class FirstStartTests : Game
{
    public FirstStartTests(ServersFixture fixture) : base(fixture) { }

    [Fact]
    public void The_first_start_opens_the_setup_and_the_dashboard_guide_once()
    {
        var name = Registered();
        // Waits for both the overlay and the login button beneath it.
        Start(setupDone: false, ready: () => Shown("setup") && Shown("submit"));

        Assert.Equal("LANGUAGE", Text("title"));
        Click("next");
        Until(() => Text("title") == "SOUND");
        Click("next");
        Until(() => Text("title") == "READABILITY");
        // Turns on reduce motion, which is checked afterwards in the shell's settings and in the
        // saved file.
        Click("control-reduceMotion");
        Click("next");
        Until(() => Text("title") == "PLACEHOLDER ART");
        Click("next");
        Until(() => !Shown("setup"));
        Assert.True(Shell.Settings.ReduceMotion);

        SignIn(name);
        Until(() => Shell.Guide.Showing && Shell.Guide.Screen == MenuScreen.Dashboard);
        Until(() => Shown("callout"));
        Assert.Equal("PLAY", Shell.Guide.Title.text);
        Click("next");
        // Guide steps count from zero, so the first next moves to step 1.
        Assert.Equal(1, Shell.Guide.Step);
        Assert.NotEqual("PLAY", Shell.Guide.Title.text);
        Click("skip");
        Until(() => !Shell.Guide.Showing);
        Assert.True(SavedSettings()["setupDone"]!.GetValue<bool>());
        Assert.Contains("Dashboard", SavedSettings()["guidesSeen"]!.ToString());
        Assert.True(SavedSettings()["reduceMotion"]!.GetValue<bool>());

        // The settings file exists now, so Start keeps its saved setupDone instead of writing
        // false, and the setup does not open.
        Start(setupDone: false);
        Assert.False(Shown("setup"));
        SignIn(name);
        UnityHost.Run(1f);
        Assert.False(Shell.Guide.Showing);
    }
}
