/*
 * Flattens the three wire views (a seated player's, a spectator's and an omniscient replay's) into
 * one record, so board rendering reads the same fields whatever sight the connection has. Each Of
 * overload copies the shared turn, prompt, battle and stack facts unchanged and differs only in
 * where it takes the seat and the two boards from. Fields are set only in the constructor.
 */
using Badlands.Client.Wire;

namespace Badlands.Unity.Presentation
{
    /// <summary>
    /// What a board renders: the same facts whichever sight a connection has. The three wire views
    /// share these names by shape, not by type, so the duel's conversation reads one record
    /// wherever it came from.
    /// </summary>
    internal sealed class ShownDuel
    {
        /// <summary>
        /// For a seated view this is the viewer; for spectator and replay views it is the view's
        /// own seat.
        /// </summary>
        readonly PlayerId seat;
        readonly BoardSight sight;
        readonly int turnNumber;
        readonly TurnPhase phase;
        readonly PlayerId activePlayer;
        readonly GameResult result;
        readonly PlayerId? toAct;
        readonly PromptSort? prompt;
        readonly ResponseWindowView window;
        readonly BattleView battle;
        /// <summary>
        /// The list reference is kept as handed in, not copied.
        /// </summary>
        readonly System.Collections.Generic.IReadOnlyList<Resolvable> stack;
        /// <summary>
        /// Near is drawn on the connection's side: a seated player's own board, or the view's near
        /// side otherwise.
        /// </summary>
        readonly BoardView near;
        readonly BoardView far;

        ShownDuel(
            PlayerId seat, BoardSight sight,
            int turnNumber, TurnPhase phase, PlayerId activePlayer, GameResult result,
            PlayerId? toAct, PromptSort? prompt, ResponseWindowView window, BattleView battle,
            System.Collections.Generic.IReadOnlyList<Resolvable> stack,
            BoardView near, BoardView far)
        {
            this.seat = seat;
            this.sight = sight;
            this.turnNumber = turnNumber;
            this.phase = phase;
            this.activePlayer = activePlayer;
            this.result = result;
            this.toAct = toAct;
            this.prompt = prompt;
            this.window = window;
            this.battle = battle;
            this.stack = stack;
            this.near = near;
            this.far = far;
        }

        // What a board needs and the three views share by shape, so the rendering reads one
        // shape rather than three wire records.
        internal PlayerId Seat => seat;
        internal BoardSight Sight => sight;
        /// <summary>
        /// Only the Seat sight counts as not spectated, so a replay is spectated too.
        /// </summary>
        internal bool Spectated => sight != BoardSight.Seat;
        internal int TurnNumber => turnNumber;
        internal TurnPhase Phase => phase;
        internal PlayerId ActivePlayer => activePlayer;
        internal GameResult Result => result;
        internal PlayerId? ToAct => toAct;
        internal PromptSort? Prompt => prompt;
        internal ResponseWindowView Window => window;
        internal BattleView Battle => battle;
        internal System.Collections.Generic.IReadOnlyList<Resolvable> Stack => stack;
        internal BoardView Near => near;
        internal BoardView Far => far;

        /// <summary>
        /// Seated sight: the viewer takes the seat, its own board is near and the opponent's is
        /// far.
        /// </summary>
        internal static ShownDuel Of(PlayerView view) =>
            new ShownDuel(
                view.Viewer, BoardSight.Seat,
                view.TurnNumber, view.Phase, view.ActivePlayer, view.Result,
                view.ToAct, view.Prompt, view.Window, view.Battle, view.Stack,
                view.Own.Board, view.Opponent.Board);

        /// <summary>
        /// Spectator sight: the view's seat and its near and far boards are taken as they stand.
        /// </summary>
        internal static ShownDuel Of(SpectatorView view) =>
            new ShownDuel(
                view.Seat, BoardSight.Spectator,
                view.TurnNumber, view.Phase, view.ActivePlayer, view.Result,
                view.ToAct, view.Prompt, view.Window, view.Battle, view.Stack,
                view.Near.Board, view.Far.Board);

        /// <summary>
        /// Replay sight reads Own.Board from each of Near and Far.
        /// </summary>
        internal static ShownDuel Of(OmniscientView view) =>
            new ShownDuel(
                view.Seat, BoardSight.Replay,
                view.TurnNumber, view.Phase, view.ActivePlayer, view.Result,
                view.ToAct, view.Prompt, view.Window, view.Battle, view.Stack,
                view.Near.Own.Board, view.Far.Own.Board);
    }
}
