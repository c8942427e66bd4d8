namespace Badlands.Unity.Player
{
    /// <summary>How a kept link to the game server is doing, as <see cref="KeptLink"/> reads it.</summary>
    public enum LinkHealth
    {
        Healthy,
        Slow,
        Reconnecting,
        Lost,
    }

    /// <summary>Where the player's window stands, as the lifecycle reports it to the pacing.</summary>
    public enum WindowState
    {
        Focused,
        Unfocused,
        Hidden,
    }

    /// <summary>Where a seat is in its life, from taking it to stopping.</summary>
    public enum SeatStanding
    {
        WaitingForTheOtherPlayer,
        BothSeated,
        Playing,
        Stopped,
    }

    /// <summary>Why a seat can no longer be taken back.</summary>
    public enum SeatEnd
    {
        DuelEndedWhileAway,
        DidNotReturnInTime,
    }

    /// <summary>What <see cref="ResumeRule"/> does about a kept link after a pause.</summary>
    public enum ResumeStep
    {
        FreshRound,
        Retake,
        Probe,
    }

    /// <summary>How an unattended run of a tutorial ended.</summary>
    public enum TutorialOutcome
    {
        Finished,
        Diverged,
        Refused,
    }

    /// <summary>Which side of the table a tutorial callout points at; the near side is the viewer's.</summary>
    public enum TutorialSide
    {
        Near,
        Far,
    }
}
