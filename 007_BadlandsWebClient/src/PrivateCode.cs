namespace Badlands.WebClient;

/// <summary>
/// Friend challenge code.
/// </summary>
/// <param name="Code">Code exchanged out of band.</param>
/// <param name="ExpiresAt">UTC expiry.</param>
public sealed record PrivateCode
{
    public required string Code { get; init; }

    /// <summary>
    /// Compare against the current UTC time; an offset keeps the value unambiguous across time
    /// zones.
    /// </summary>
    public required DateTimeOffset ExpiresAt { get; init; }
}
