/*
 * Plays a duel against the AI through the game's screens and checks four parts of the duel screen
 * in turn. The log lists drawn cards, and a creature dragged to the army shows its attack and
 * health. Clicking that creature fills the inspect panel, and the settings cog covers the table
 * until it is closed. The AI behaviour's pace is set to zero so that its moves are not held back.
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
public sealed class InTheDuelTests(ServersFixture fixture)
{
    [Fact]
    public void The_duel_screen_keeps_its_log_reads_out_and_inspects_cards_and_opens_its_settings_over_the_table()
    {
        using var game = new Game(fixture.Servers);
        Game.Click("vs-ai");
        game.Setup();
        Game.Click("find");
        var board = Game.InTheDuel();
        UnityEngine.Object.FindFirstObjectByType<BadlandsVsAiBehaviour>().Pace = TimeSpan.Zero;
        // Nothing is clicked until the first offer of actions arrives, so by then the log has
        // events to list.
        Game.Until(() => board.Offer != null);

        // The log: the duel's events, said as lines.
        Game.Click("log-button");
        Game.Shows("log-rows");
        Assert.Contains(UnityHost.Find("log-rows").Query<Label>().ToList(), line => line.text.EndsWith(" was drawn."));
        Game.Click("log-close");
        Game.Until(() => !Game.Visible("log-rows"));

        // A creature played shows its attack and health on the table, as its view has them.
        DuelAction.PlayCard play = null;
        var frames = 0;
        // Polls each frame for a creature card that the current offer lets the player play. Every
        // tenth frame without one ends the phase, so that a later phase or turn can offer one.
        Game.Until(() =>
        {
            play = board.Offer?.Actions.Select(each => each.Action).OfType<DuelAction.PlayCard>()
                .FirstOrDefault(each => board.EntityFor(each.Card).Printing?.Kind == CardKind.Creature);
            if (play == null && ++frames % 10 == 0) Game.EndThePhase();
            return play != null;
        });
        var card = board.EntityFor(play.Card);
        Game.Drag(card, board.Group(PlayerId.One, ZoneKind.Army));
        // Waits for the card to sit in an army zone and for its readout to carry health, which
        // shows the play has landed. Only then are the readout values compared with the card's
        // effective stats.
        Game.Until(() => card.GetComponentInParent<CardZone>().Address.Kind == ZoneKind.Army && card.GetComponent<CardReadout>().Hp != null);
        var readout = card.GetComponent<CardReadout>();
        Assert.Equal((card.Card.Effective.Stats.Atk, card.Card.Effective.Stats.CurrentHp), (readout.Atk.Value, readout.Hp.Value));

        // A card clicked on the table opens in the inspect panel.
        UnityHost.Pointer(Game.ScreenPoint(card.transform.position), true);
        Game.Shows("inspect-name");
        Assert.Equal(card.DisplayName, Game.Text("inspect-name"));
        Assert.Equal(readout.Atk.ToString(), Game.Text("inspect-atk-value"));
        Game.Click("inspect-close");

        // The cog opens the game's settings over the duel, which they cover until closed.
        Game.Click("settings-button");
        var settings = UnityEngine.Object.FindFirstObjectByType<DuelSettings>();
        Game.Until(() => settings.Covering);
        Game.Shows("control-vsync");
        Game.Click("back");
        Game.Until(() => !settings.Covering && !Game.Visible("control-vsync"));
    }
}
