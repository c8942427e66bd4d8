using System;
using System.Collections.Generic;
using System.Globalization;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Unity.Duel
{
    /// <summary>
    /// Lets a controller give several answers to a question that takes several.
    /// </summary>
    public interface IDuelSets
    {
        /// <summary>
        /// The answers a controller wants to a question that takes several, chosen under the same rules as
        /// <see cref="IDuelChoices.Choose"/>'s.
        /// </summary>
        /// <returns>The chosen options' indices, in the order they are to be given; empty or <c>{ -1 }</c> to decline them outright.</returns>
        IReadOnlyList<int> ChooseSeveral(PlayerId player, IReadOnlyList<OfferedAnswer> options);
    }
    /// <summary>
    /// A deterministic split-mix 64 generator: the same seed always yields the same draws.
    /// </summary>
    public readonly struct SplitMix64
    {
        public SplitMix64(long state)
        {
            this.state = state;
        }

        /// <summary>The next value in <c>[0, boundExclusive)</c>, and the generator advanced past it.</summary>
        public SplitMix64 NextInt(int boundExclusive, out int value)
        {
            // Zero or negative bounds have no value to return, and % by zero would throw, so they
            // are refused first.
            if (boundExclusive < 1)
            {
                throw new ArgumentOutOfRangeException(nameof(boundExclusive), boundExclusive, "a draw needs at least one candidate");
            }
            const ulong GoldenGamma = 0x9E3779B97F4A7C15UL;
            const ulong MixMultiplier1 = 0xBF58476D1CE4E5B9UL;
            const ulong MixMultiplier2 = 0x94D049BB133111EBUL;
            // The state steps by the fixed gamma with wraparound; the mixed z is the output, while
            // next becomes the new state.
            var next = unchecked((ulong)state + GoldenGamma);
            var z = (next ^ (next >> 30)) * MixMultiplier1;
            z = (z ^ (z >> 27)) * MixMultiplier2;
            z = z ^ (z >> 31);
            // A signed remainder can be negative; adding the bound moves it into [0, bound), e.g.
            // -3 % 5 = -3 gives 2.
            var remainder = unchecked((long)z) % boundExclusive;
            value = (int)(remainder < 0 ? remainder + boundExclusive : remainder);
            // The struct is immutable, so the caller has to keep the returned generator or the
            // same value is drawn again.
            return new SplitMix64(unchecked((long)next));
        }

        private readonly long state;
    }

    /// <summary>
    /// Chooses between the answers a duel offers a controller, per player.
    /// <see cref="SeededDuelChoices"/> is the seeded agent's.
    /// </summary>
    public interface IDuelChoices
    {
        /// <summary>The index, into <paramref name="options"/>, of the answer <paramref name="player"/> would give.</summary>
        /// <returns>An index of the question's options, or <see cref="DuelRunner.Abandon"/> to decline it.</returns>
        int Choose(PlayerId player, IReadOnlyList<OfferedAnswer> options);

        /// <summary>The choice <paramref name="player"/> would make among the actions the surface offers it.</summary>
        /// <returns>An index of the menu, or <see cref="DuelRunner.Abandon"/> to decline all of it.</returns>
        int ChooseAction(PlayerId player, IReadOnlyList<OfferedAction> offered);
    }

    /// <summary>
    /// A controller that draws every answer from the generator of the seat it is given.
    ///
    /// It selects among what it is offered and writes no answer of its own, so the same two seeds reproduce the same choices.
    /// </summary>
    public sealed class SeededDuelChoices : IDuelChoices
    {
        /// <summary>A seat's draws, named by the seat: one draw stream per player, in the order the player's menus are read.</summary>
        public SeededDuelChoices(long playerOneSeed, long playerTwoSeed)
        {
            // A separate stream for each seat means one seat's draws never shift the other's.
            draws = new Dictionary<PlayerId, SplitMix64>
            {
                [PlayerId.One] = new SplitMix64(playerOneSeed),
                [PlayerId.Two] = new SplitMix64(playerTwoSeed),
            };
        }

        /// <inheritdoc />
        public int Choose(PlayerId player, IReadOnlyList<OfferedAnswer> options)
        {
            if (options == null) throw new ArgumentNullException(nameof(options));
            return Draw(player, options.Count);
        }

        private int Draw(PlayerId player, int candidates)
        {
            if (!draws.TryGetValue(player, out var generator))
            {
                throw new ArgumentOutOfRangeException(nameof(player), player, "a duel has two players and each keeps its own draws");
            }
            // The advanced generator is written back so that the next draw for this seat continues
            // the sequence.
            draws[player] = generator.NextInt(candidates, out var value);
            return value;
        }
        /// <inheritdoc />
        public int ChooseAction(PlayerId player, IReadOnlyList<OfferedAction> offered)
        {
            if (offered == null) throw new ArgumentNullException(nameof(offered));
            // Conceding is never chosen: only the other actions on the menu are drawn from.
            var useful = new List<int>();
            for (var index = 0; index < offered.Count; index++)
            {
                if (offered[index].Action is not DuelAction.Concede)
                {
                    useful.Add(index);
                }
            }
            // A menu with nothing but concede, or nothing at all, throws instead of drawing from
            // zero candidates.
            if (useful.Count == 0)
            {
                throw new InvalidOperationException(
                    "an agent is asked to choose only where there is a play to make; " + player + " was offered "
                    + offered.Count.ToString(CultureInfo.InvariantCulture) + " action(s) and none of them is one "
                    + "— either nothing at all, or nothing but the concede ruling R135 offers at every moment, which this agent does not take");
            }
            // The draw picks among the non-concede indices and maps back to the index in the full
            // menu.
            return useful[Draw(player, useful.Count)];
        }

        private readonly Dictionary<PlayerId, SplitMix64> draws;
    }
}
