using System.Diagnostics;
using Badlands.Client.InProcess;
using Badlands.Client.Session;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.Unity.Player;

namespace Badlands.Unity.Player.Tests;

/// <summary>What the tests open duels with: the engine's two bot decks, over its base set.</summary>
internal static class Duels
{
    internal const string CardSet = "baseset";

    internal static DecklistDocument Deck(int which)
    {
        var deck = InProcessBot.Decks()[which];
        return new DecklistDocument { MainDeck = [.. deck.Main], NexusDeck = [.. deck.Nexus] };
    }

    /// <summary>A game against the bot as the menus hand one over: the first bot deck for the person, the second for the bot.</summary>
    internal static HeldVsAi AgainstTheBot(long seed, long botSeed) =>
        new(BotTier.Hard, Deck(0), "first", InProcessBot.Decks()[1], seed, botSeed, "ada", null, "the bot");

    internal static CataloguedCardSet Described() => StagedBaseSet.Describe("{\"cardSet\":\"" + CardSet + "\"}");

    /// <summary>A person who only lets the duel go on: keeps the hand, ends each phase, lets attacks through, takes the first answer.</summary>
    internal static void Pass(HandedChoices handed)
    {
        var pending = handed.Pending();
        if (pending?.Offer is { } offer)
        {
            var actions = offer.Actions;
            handed.Take(actions.FirstOrDefault(each => each.Action is DuelAction.KeepHand or DuelAction.EndPhase or DuelAction.LetAttackThrough or DuelAction.Pass)
                ?? actions.First(each => each.Action is not DuelAction.Concede));
        }
        else if (pending?.Question is { } question)
        {
            if (question.TakesSeveral) handed.AnswerAll([question.Options[0]]);
            else handed.Answer(question.Options[0]);
        }
    }

    /// <summary>Waits for <paramref name="done"/>, doing <paramref name="meanwhile"/> between looks.</summary>
    internal static void Until(Func<bool> done, TimeSpan within, Action? meanwhile = null)
    {
        var clock = Stopwatch.StartNew();
        while (!done())
        {
            if (clock.Elapsed > within) throw new TimeoutException("waited " + within + " in vain");
            meanwhile?.Invoke();
            Thread.Sleep(5);
        }
    }
}
