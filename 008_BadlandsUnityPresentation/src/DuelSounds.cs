using System.Collections.Generic;
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation;

/// <summary>
/// Maps wire events to sound cues; a null result means the event plays no sound, and every unlisted
/// kind falls through to null.
/// </summary>
public static class DuelSounds
{
    /// <summary>The cue one event from the wire is heard as, if any.</summary>
    /// <param name="heard">The event exactly as the wire carried it.</param>
    /// <param name="viewer">The viewer's own side, which separates the player's own turn from turns
    /// passed to them.</param>
    public static SoundCue? For(EventView heard, PlayerId viewer) =>
        heard switch
        {
            EventView.HiddenCardTargeted => SoundCue.TargetLock,
            EventView.Disclosed d => For(d.Event, viewer),
            _ => null
        };

    /// <summary>
    /// Only the viewer's own turn and priority windows opened for the viewer get their own cue; a
    /// window opened for the other side stays silent here.
    /// </summary>
    private static SoundCue? For(DisclosedEvent happened, PlayerId viewer) =>
        happened switch
        {
            DisclosedEvent.CoinFlipped => SoundCue.CoinFlip,
            DisclosedEvent.CardMoved { Cast: true } cast => Cast(cast),
            DisclosedEvent.ReserveCardFlipped flipped => flipped.Direction == FlipDirection.FaceDown
                ? SoundCue.ReserveTurnDown
                : SoundCue.ReserveFlip,
            DisclosedEvent.CreatureSacrificed => SoundCue.Sacrifice,
            DisclosedEvent.StackPushed { Trigger: Trigger.Trap } => SoundCue.TrapSpring,
            DisclosedEvent.CardTargeted or DisclosedEvent.StackTargetSubstituted => SoundCue.TargetLock,
            DisclosedEvent.TurnAdvanced advanced =>
                advanced.ActivePlayer == viewer ? SoundCue.TurnStartMine : SoundCue.TurnStartTheirs,
            DisclosedEvent.WindowOpened { Priority: var priority } when priority == viewer =>
                SoundCue.PriorityMine,
            _ => null
        };

    /// <summary>Every status one projection now carries that the one before it had not.</summary>
    /// <param name="was">The boards before the update.</param>
    /// <param name="now">The boards after the update.</param>
    public static List<SoundCue> Applied(
        IReadOnlyList<BoardView> was,
        IReadOnlyList<BoardView> now)
    {
        // Keys name side or card, the status's order, its name and its source, so a status
        // re-applied to a new slot, or by a different source, counts as new.
        var stood = new HashSet<string>();
        // Every standing status goes into the set, cue or not, so only presence before the update
        // matters.
        Standing(was, (key, status) => stood.Add(key));

        var heard = new List<SoundCue>();
        // Cues come out in board order, and one is added per new status, so two new poisons on two
        // cards give two Poison cues.
        Standing(now, (key, status) =>
        {
            // The lookup runs first, so statuses without a cue are skipped before the set is
            // checked.
            if (Status(status.Name) is { } cue && !stood.Contains(key))
            {
                heard.Add(cue);
            }
        });

        return heard;
    }

    /// <summary>Every standing status, in the one order both lists are built in.</summary>
    private static void Standing(
        IReadOnlyList<BoardView>? boards,
        System.Action<string, StatusInstance> each)
    {
        // A null list is treated as empty: with no earlier boards, every standing status with a
        // cue is heard.
        if (boards is null)
        {
            return;
        }

        // Sides are keyed by list position, so both lists must put the same player at the same
        // index or every side status looks new.
        for (var index = 0; index < boards.Count; index++)
        {
            var board = boards[index];
            Standing("side " + index, board.Statuses, each);
            foreach (var card in board.Army)
            {
                // Army slots may be empty and are skipped.
                if (card is not null)
                {
                    Standing("card " + card.Id, card.Statuses, each);
                }
            }

            // The legend zone is keyed like an army card, by its id, so a card moving between army
            // and legend keeps its key.
            if (board.LegendZone is { } legend)
            {
                Standing("card " + legend.Id, legend.Statuses, each);
            }
        }
    }

    private static void Standing(
        string unit,
        IReadOnlyList<StatusInstance> statuses,
        System.Action<string, StatusInstance> each)
    {
        foreach (var status in statuses)
        {
            // For example, "card 7 #2 Poison by 3"; status values appear through their string
            // forms.
            each(unit + " #" + status.Order + " " + status.Name + " by " + status.Source, status);
        }
    }

    public static SoundCue? Status(StatusName name) =>
        name switch
        {
            StatusName.Ignite => SoundCue.StatusIgnite,
            StatusName.Golden => SoundCue.StatusGolden,
            StatusName.Frozen => SoundCue.StatusFrozen,
            StatusName.Frostbite => SoundCue.StatusFrostbite,
            StatusName.Poison => SoundCue.StatusPoison,
            _ => null
        };

    /// <summary>Whether a cue rides the turn's rhythm rather than only its own happening.</summary>
    public static bool Spaced(SoundCue cue) =>
        cue is SoundCue.PlaySpell or SoundCue.TrapSpring
            or SoundCue.PriorityMine or SoundCue.PriorityOther
            or SoundCue.TargetLock;

    /// <summary>
    /// Only moves that leave a card resting in an army, legend, arena or trap zone stay silent; any
    /// other cast destination sounds as a spell.
    /// </summary>
    private static SoundCue? Cast(DisclosedEvent.CardMoved moved)
    {
        ZoneRef from = moved.From;
        ZoneRef to = moved.To;

        // Nexus deck origin is checked first, so it plays the wish cue wherever the card goes.
        if (from is ZoneRef.NexusDeck)
        {
            return SoundCue.PlayWish;
        }
        // A card cast out of the trap zone is silent here; traps sound through the stack push
        // instead.
        if (from is ZoneRef.TrapZone)
        {
            return null;
        }

        if (to is ZoneRef.Army or ZoneRef.Legend or ZoneRef.Arena or ZoneRef.TrapZone)
        {
            return null;
        }

        return SoundCue.PlaySpell;
    }
}
