/*
 * Signs in and starts a duel against the AI from the play screen. It drives the duel by dragging
 * the first playable creature to the army once and otherwise ending phases until turn three. It
 * then checks that the creature stayed in the army and the second player got a turn. Conceding
 * must yield a won result, and returning must land on the menus with the AI format still selected.
 */
using Badlands.Client.Wire;
using Badlands.Stubs;
using Badlands.Unity.Player;
using Badlands.Unity.Presentation;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace Badlands.Duel.Jobs.Tests;

[Collection("game")]
public sealed class VsAiTests(ServersFixture fixture)
{
    [Fact]
    public void A_duel_against_the_AI_is_played_through_the_duel_screen_to_a_result_and_back_to_matchmaking()
    {
        using var game = new Game(fixture.Servers);
        game.SignIn(fixture.Account("ada"));
        Game.Click("nav-play");
        Game.Click("find");
        var board = Game.InTheDuel();
        UnityEngine.Object.FindFirstObjectByType<BadlandsVsAiBehaviour>().Pace = TimeSpan.Zero;

        CardInstanceId? played = null;
        var steps = 0;
        Game.Until(() =>
        {
            if (++steps % 10 != 0) return false;
            var offer = board.Offer;
            if (offer == null) return false;
            // Because played must still be null, only one creature is dragged; every later offer
            // just ends the phase.
            if (played == null && offer.Actions.Select(each => each.Action).OfType<DuelAction.PlayCard>()
                    .FirstOrDefault(each => board.EntityFor(each.Card).Printing?.Kind == CardKind.Creature) is { } play)
            {
                Game.Drag(board.EntityFor(play.Card), board.Group(PlayerId.One, ZoneKind.Army));
                played = play.Card;
                return false;
            }
            Game.EndThePhase();
            return board.HasView && board.TurnNumber >= 3;
        }, 60);
        // The creature was dragged onto the army, its slot answered where it landed; the bot has had its turn.
        Assert.Equal(ZoneKind.Army, board.EntityFor(played!.Value).GetComponentInParent<CardZone>().Address.Kind);
        // A disclosed turn advance whose active player is the second player shows the bot's turn
        // began.
        Assert.Contains(board.History, happened => happened is EventView.Disclosed { Event: DisclosedEvent.TurnAdvanced { ActivePlayer: PlayerId.Two } });

        Game.Concede(board);
        Assert.IsType<GameResult.Won>(board.Result);
        Game.Click("outcome-return");
        Game.Until(() => Game.Scene == "Menus");
        Game.Shows("find");
        Assert.Contains("mm-format--selected", UnityHost.Find("format-ai").GetClasses());
    }
}
