using System;
using Badlands.Client.Wire;


namespace Badlands.Client.Session;


/// <summary>
/// Finds the one thing a forced choice is made of: when the engine offers exactly one action besides
/// conceding, or exactly one way of answering a question, that is the only answer there is.
/// </summary>
/// <remarks>
/// Selecting and sending the choice is left to the caller.
/// </remarks>
public static class ForcedChoice
{
    /// <summary>
    /// The only action the player may take other than <see cref="DuelAction.Concede"/>, or <c>null</c> when
    /// there is more than one or none.
    /// </summary>
    public static OfferedAction? Of(ActionOffer offer)
    {
        if (offer is null)
        {
            throw new ArgumentNullException(nameof(offer));
        }

        OfferedAction? choice = null;

        foreach (OfferedAction action in offer.Actions)
        {
            // Concede is passed over, so it never counts toward the forced choice and is never
            // returned as one.
            if (action.Action is DuelAction.Concede)
            {
                continue;
            }

            // A second non-concede action means there is no single forced choice, so there is no
            // need to look further.
            if (choice is not null)
            {
                return null;
            }

            choice = action;
        }

        return choice;
    }

    /// <summary>
    /// Whether the forced action is a <see cref="DuelAction.Pass"/> in a priority window.
    /// </summary>
    public static bool IsWindowPass(ActionOffer offer, PromptSort? prompt)
    {
        OfferedAction? choice = Of(offer);

        // Both must hold. A lone Pass outside a window gives false, and so does no forced choice.
        return choice?.Action is DuelAction.Pass && prompt == PromptSort.Window;
    }

    /// <summary>
    /// The one way a question came with, or <c>null</c> when there is not exactly one.
    /// </summary>
    public static OfferedAnswer? Of(QuestionOffer question)
    {
        if (question is null)
        {
            throw new ArgumentNullException(nameof(question));
        }

        // Zero options gives null, just as several do.
        return question.Options.Count == 1 ? question.Options[0] : null;
    }
}
