/*
 * Eight small enumerations. In each one, the first member is the zero default: Seat, Image, None
 * for glow and modifier, One, Matchmaking, Healthy for the duel link and Resting for rolls.
 */
namespace Badlands.Unity.Presentation
{
    public enum BoardSight { Seat, Spectator, Replay }

    public enum CardFaceKind { Image, Colour, Live }

    public enum CardGlow { None, Playable, Target }

    public enum CountForm { One, Few, Many }

    public enum DuelDestination
    {
        Matchmaking,
        LiveMatches,
        RecentMatches,
        Dashboard,
        DeckManager,
        VsAi
    }

    public enum DuelLink
    {
        Healthy,
        Slow,
        Reconnecting,
        Lost,
        EndedWhileAway,
        DidNotReturnInTime
    }

    public enum HotkeyModifier { None, Alt, Ctrl, Shift }

    public enum NumberRoll { Resting, Falling, Rising }
}
