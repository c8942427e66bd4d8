namespace Badlands.WebClient;

/// <summary>
/// Remote-notification request that wakes an opponent when a match is paired.
/// </summary>
/// <param name="ApnsToken">Opponent's device token.</param>
/// <param name="Title">Notification title.</param>
/// <param name="Body">Notification body.</param>
public sealed record MatchNotify(string ApnsToken, string Title, string Body);
