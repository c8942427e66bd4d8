namespace Badlands.Unity.Presentation;

/// <summary>Where the coin toss stands.</summary>
public enum TossStage
{
    /// <summary>No toss is shown.</summary>
    Hidden,
    /// <summary>Your call is being asked.</summary>
    Calling,
    /// <summary>The coin is up and down.</summary>
    Flipping,
    /// <summary>Your turn to choose what begins.</summary>
    Choosing,
    /// <summary>The loser tiles stand and the result reads out.</summary>
    Decided,
}
