using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// What a watcher sees: the shared game state plus each side's public board,
/// seen from outside both hands.
/// </summary>
public sealed record SpectatorView
{
    /// <summary>
    /// Seat is required even for a watcher, and with Near and Far it decides whose half is which.
    /// </summary>
    public required PlayerId Seat
    {
        get => field;
        init;
    }

    public required int TurnNumber
    {
        get => field;
        init;
    }

    public required TurnPhase Phase
    {
        get => field;
        init;
    }

    public required PlayerId ActivePlayer
    {
        get => field;
        init;
    }

    public required GameResult Result
    {
        get => field;
        init;
    }

    /// <summary>Who gets asked next; <see langword="null" /> once the game is over.</summary>
    public required PlayerId? ToAct
    {
        get => field;
        init;
    }

    public required PromptSort? Prompt
    {
        get => field;
        init;
    }

    public required ResponseWindowView Window
    {
        get => field;
        init;
    }

    /// <summary>The card in the Arena, if any.</summary>
    public required CardView? Arena
    {
        get => field;
        init;
    }

    /// <summary>The stack.</summary>
    public required IReadOnlyList<Resolvable> Stack
    {
        get => field;
        init;
    }

    public required BattleView? Battle
    {
        get => field;
        init;
    }

    /// <summary>
    /// Duel results still pending. Empty when none wait.
    /// </summary>
    public required IReadOnlyList<PendingDuelResult> PendingDuelResults
    {
        get => field;
        init;
    }

    /// <summary>The NEAR side.</summary>
    public required OpponentSideView Near
    {
        get => field;
        init;
    }

    /// <summary>The FAR side.</summary>
    public required OpponentSideView Far
    {
        get => field;
        init;
    }
}

/// <summary>
/// The whole game state with nothing held back: each side's own view plus
/// its revealed and shown cards.
/// </summary>
public sealed record OmniscientView
{
    public required PlayerId Seat
    {
        get => field;
        init;
    }

    public required int TurnNumber
    {
        get => field;
        init;
    }

    public required TurnPhase Phase
    {
        get => field;
        init;
    }

    public required PlayerId ActivePlayer
    {
        get => field;
        init;
    }

    public required GameResult Result
    {
        get => field;
        init;
    }

    public required PlayerId? ToAct
    {
        get => field;
        init;
    }

    public required PromptSort? Prompt
    {
        get => field;
        init;
    }

    public required ResponseWindowView Window
    {
        get => field;
        init;
    }

    public required CardView? Arena
    {
        get => field;
        init;
    }

    public required IReadOnlyList<Resolvable> Stack
    {
        get => field;
        init;
    }

    public required BattleView? Battle
    {
        get => field;
        init;
    }

    public required IReadOnlyList<PendingDuelResult> PendingDuelResults
    {
        get => field;
        init;
    }

    public required OmniscientSideView Near
    {
        get => field;
        init;
    }

    public required OmniscientSideView Far
    {
        get => field;
        init;
    }
}

/// <summary>One side of <see cref="OmniscientView" /> — its own half, in the open.</summary>
public sealed record OmniscientSideView
{
    /// <summary>
    /// Own is the side's own half as its player sees it, so together Near and Far expose both hands
    /// that SpectatorView keeps hidden.
    /// </summary>
    public required OwnSideView Own
    {
        get => field;
        init;
    }

    /// <summary>
    /// Revealed and Shown stay separate lists, so a card may appear in either or both, as the
    /// server reports it.
    /// </summary>
    public required IReadOnlyList<CardView> Revealed
    {
        get => field;
        init;
    }

    public required IReadOnlyList<CardView> Shown
    {
        get => field;
        init;
    }
}

/// <summary>One controller's revealed cards.</summary>
public sealed record ControllerReveal
{
    public required PlayerId Controller
    {
        get => field;
        init;
    }

    public required IReadOnlyList<CardView> Cards
    {
        get => field;
        init;
    }
}

/// <summary>
/// A variant's WHOLE name is one enum word on the wire —
/// <c>"nonfoil"</c> / <c>"foil"</c> / <c>"signature"</c>, never the printed
/// words <c>"non-foil"</c> or <c>"Non-Foil"</c>. A word outside the three is
/// a decode error, not a fourth variant.
/// </summary>
public sealed class FinishConverter : JsonConverter<Finish>
{
    public override Finish Read(
        ref Utf8JsonReader reader,
        Type type,
        JsonSerializerOptions options
    )
    {
        // GetString returns null for a JSON null token, and the null-forgiving operator only
        // silences the warning, so a null finish falls to the default branch and fails with an
        // empty word in the message.
        var word = reader.GetString()!;
        Finish finish;
        // The match is exact and case-sensitive; "Foil" or "FOIL" are rejected just like an
        // unknown word.
        switch (word)
        {
            case "nonfoil":
                finish = Finish.NonFoil;
                break;
            case "foil":
                finish = Finish.Foil;
                break;
            case "signature":
                finish = Finish.Signature;
                break;
            default:
                // Failing here keeps the set closed: an unknown or misspelled word such as
                // "non-foil" stops the whole decode instead of becoming a guessed variant.
                throw new JsonException("`" + word + "` is not one of C-FINISH's three words");
        }

        return finish;
    }

    public override void Write(
        Utf8JsonWriter writer,
        Finish value,
        JsonSerializerOptions options
    )
    {
        // Any value other than Foil or Signature, including an out-of-range cast, is written as
        // "nonfoil", so Write never throws and always emits one of the three words Read accepts.
        writer.WriteStringValue(
            value switch
            {
                Finish.Foil => "foil",
                Finish.Signature => "signature",
                _ => "nonfoil",
            }
        );
    }
}
