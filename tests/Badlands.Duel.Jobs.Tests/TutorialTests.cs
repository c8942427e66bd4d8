/*
 * Signs in, opens the tutorial list and plays the two shipped lessons back to back through the
 * duel screen. Along the way it collects each callout's text and counts the questions answered
 * from the tray. It checks that every shipped lesson finishes when run by the checker and that the
 * first lesson offers the next one at its end. Finally, both lessons must be recorded as finished
 * in the profile and marked finished on the list.
 */
using Badlands.Client.Wire;
using Badlands.Stubs;
using Badlands.Unity.Menus;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Duel.Jobs.Tests;

[Collection("game")]
public sealed class TutorialTests(ServersFixture fixture)
{
    /// <summary>
    /// Each id is also the name of its button on the tutorial list, which is how the list is waited
    /// on, clicked and read back.
    /// </summary>
    private const string First = "01-ending-your-turn";
    private const string Second = "02-playing-a-creature";

    [Fact]
    public void The_shipped_tutorials_are_listed_played_with_their_callouts_to_the_end_recorded_and_the_next_offered()
    {
        using var game = new Game(fixture.Servers);
        game.SignIn(fixture.Account("tia"));
        Game.Click("nav-tutorial");
        Game.Shows(First);
        var shell = UnityEngine.Object.FindFirstObjectByType<MenuShell>();
        Assert.Equal([First, Second], shell.Tutorials.Shown);
        Assert.All(shell.ShippedTutorials, shipped => Assert.Equal(TutorialOutcome.Finished, TutorialCheck.Run(shipped.Document).Outcome));

        UnityHost.Click(First);
        var (said, answered) = Play(First);
        Assert.Equal(3, said.Count);
        Assert.Equal(0, answered);
        Assert.True(Game.Visible("callout-next-tutorial"));
        UnityHost.Click("callout-next-tutorial");

        // The next lesson is played straight from the menus; the first is recorded as finished on the way.
        (said, answered) = Play(Second);
        Assert.Contains("Drag the Brave Squire from your hand onto your army.", said);
        Assert.Equal(1, answered);
        UnityHost.Click("callout-continue");
        Game.Click("nav-tutorial");
        var menus = UnityEngine.Object.FindFirstObjectByType<MenuShell>();
        Assert.Equal([First, Second], TutorialRecord.Finished(menus.Settings.Profile));
        Assert.All(menus.Tutorials.Shown, id => Assert.Equal(TutorialsScreen.FinishedWord, menus.Tutorials.List.Q<Button>(id).Q<Label>("state").text));
    }

    /// <summary>
    /// Plays the tutorial in the duel scene to its completion panel, reading each callout; gives what they said and
    /// how many questions were answered.
    /// </summary>
    private static (List<string> Said, int Answered) Play(string id)
    {
        var board = Game.InTheDuel();
        var teacher = UnityEngine.Object.FindFirstObjectByType<BadlandsTutorialBehaviour>();
        Assert.Equal(id, teacher.Playing.Id);
        teacher.Pace = TimeSpan.Zero;
        var said = new List<string>();
        var frames = 0;
        var answered = 0;
        Game.Until(() =>
        {
            // A callout's text is recorded on any frame, but only when it differs from the last
            // text recorded. A callout held over many frames therefore counts once, while the same
            // text returning after a different one counts again.
            if (teacher.Callout is { } callout && (said.Count == 0 || said[^1] != callout.Text)) said.Add(callout.Text);
            // Only one frame in ten acts, and it does at most one thing, in this order: advance a
            // callout, answer an open question from the tray, drag the first playable card to the
            // army, or end the phase.
            if (++frames % 10 != 0) return false;
            if (Game.Visible("callout-next")) UnityHost.Click("callout-next");
            else if (board.Question != null && Game.Visible("duel-tray-entry-0"))
            {
                // The slot question the play asks is answered from the tray: its one entry, then OK.
                UnityHost.Click("duel-tray-entry-0");
                if (Game.Visible("surface-ok")) UnityHost.Click("surface-ok");
                answered++;
            }
            else if (teacher.Choices?.Current() is { PersonMoves: true, Actions: { } actions }
                     && actions.Select(each => each.Action).OfType<DuelAction.PlayCard>().FirstOrDefault() is { } play)
                Game.Drag(board.EntityFor(play.Card), board.Group(PlayerId.One, ZoneKind.Army));
            else Game.EndThePhase();
            // The loop stops once the completion panel's continue button shows. The assertion
            // after it then requires the tutorial behaviour to report that it finished.
            return Game.Visible("callout-continue");
        }, 30, () => "callout " + teacher.Callout?.Text + " stopped " + teacher.Stopped + " at step " + teacher.Choices?.Next);
        Assert.True(teacher.Finished);
        return (said, answered);
    }
}
