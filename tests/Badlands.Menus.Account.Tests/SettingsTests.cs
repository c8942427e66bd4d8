/*
 * Drives the Settings screen and the rulebook through the menus as a signed-in player. The first
 * test visits every settings tab, flips the reduce-motion toggle, and submits malformed server
 * addresses. It then starts the game again to check that the toggle kept its value. The second
 * test reads the rulebook, switches the interface language to French, and reads the rulebook
 * again. Each test registers its own account, starts the game and signs in before touching any
 * screen.
 */
using Badlands.Stubs;
using Badlands.Unity.Menus;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Menus.Account.Tests;

/// <summary>The Settings screen and the rulebook, reached from the dashboard.</summary>
public sealed class SettingsTests : Game
{
    public SettingsTests(ServersFixture fixture) : base(fixture) { }

    [Fact]
    public void Every_settings_tab_shows_a_change_is_kept_across_a_restart_and_a_malformed_server_address_is_refused()
    {
        var name = Registered();
        Start();
        SignIn(name);
        Click("nav-settings");
        // The second condition waits until the dashboard's own button is no longer shown, not only
        // until the shell reports the Settings screen.
        Until(() => Shell.Showing == MenuScreen.Settings && !Shown("nav-settings"));

        // A set collapses repeated titles, so the count check after the loop passes only if every
        // tab shows a different title; for example, five tabs with one title repeated give 4, not
        // 5.
        var titles = new HashSet<string>();
        foreach (var tab in Enum.GetNames<SettingsTab>())
        {
            Click("chip-" + tab);
            // Find may return null before the rows exist, and the comparison with true treats that
            // as not ready yet.
            Until(() => UnityHost.Find("rows")?.Children().Any(row => row.resolvedStyle.display != DisplayStyle.None) == true);
            titles.Add(Text("tab-title"));
        }
        Assert.Equal(Enum.GetNames<SettingsTab>().Length, titles.Count);

        Click("chip-Accessibility");
        var before = Word("reduceMotion");
        Click("control-reduceMotion");
        Assert.NotEqual(before, Word("reduceMotion"));
        // ReduceMotion must end true exactly when the word before the click was not ON: OFF to ON
        // gives true, ON to OFF gives false.
        Assert.Equal(before != "ON", Shell.Settings.ReduceMotion);

        Click("chip-Gameplay");
        Commit("webServer", "not an address");
        Commit("gameServer", "127.0.0.1:port");
        Until(() => Says(SettingsScreen.NotAUrl) && Says(SettingsScreen.NotAnAddress));
        // The saved file still names the fixture's servers, so neither refused value reached disk.
        Assert.Equal(Fixture.Servers.WebUrl, SavedSettings()["webServer"]!.ToString());
        Assert.Equal(Fixture.Servers.GameAddress, SavedSettings()["gameServer"]!.ToString());

        // Starting again is the restart; the checks after sign-in repeat the earlier ones to prove
        // the toggle was persisted.
        Start();
        SignIn(name);
        Click("nav-settings");
        Until(() => Shell.Showing == MenuScreen.Settings && !Shown("nav-settings"));
        Click("chip-Accessibility");
        Assert.NotEqual(before, Word("reduceMotion"));
        Assert.Equal(before != "ON", Shell.Settings.ReduceMotion);
    }

    [Fact]
    public void The_rulebook_is_fetched_in_the_chosen_language_and_shown_and_the_dashboard_keeps_the_name()
    {
        var name = Registered();
        Start();
        SignIn(name);
        Click("rulebook");
        Until(() => Shell.Showing == MenuScreen.Rulebook && Shown("document") && Says("Each player starts at 20 HP"));
        Click("back");
        Until(() => Shell.Showing == MenuScreen.Dashboard && Shown("nav-settings"));

        Click("nav-settings");
        Until(() => Shell.Showing == MenuScreen.Settings && !Shown("nav-settings"));
        Click("chip-Language");
        Click("dropdown");
        Click("row-fr");
        // Waits on the saved file rather than on the screen, so the language is on disk before
        // leaving.
        Until(() => SavedSettings()["interfaceLanguage"]?.ToString() == "fr");
        Click("back");
        Until(() => Shell.Showing == MenuScreen.Dashboard && Shown("rulebook"));
        Assert.Equal(name, Text("player"));
        Click("rulebook");

        // The French sentence can only appear if the rulebook was fetched again in the new
        // language.
        Until(() => Shell.Showing == MenuScreen.Rulebook && Shown("document") && Says("Chaque joueur commence le duel"));
    }

    /// <summary>The word a settings toggle shows: ON or OFF.</summary>
    private static string Word(string key) => UnityHost.Find("control-" + key)?.Q<Label>("word")?.text;

    /// <summary>Types into a server address row's field and presses Enter.</summary>
    private static void Commit(string key, string text)
    {
        Type(key + "/field", text);
        // Enter is sent to the same field that was typed into, and the short run lets the game
        // handle it before the next step.
        UnityHost.Key(KeyCode.Return, key + "/field");
        UnityHost.Run(0.1f);
    }
}
