namespace Badlands.WebClient
{
    /// <summary>The matchmaking queue's states (`docs/WEB_SERVER.md` §11.2).</summary>
    public enum MatchmakingState
    {
        /// <summary>
        /// The server names these states on the wire.
        /// </summary>
        Idle,
        Queued,
        Offered,
        Waiting,
        Ready,
        Seated,
    }
}
