using Badlands.Client.Wire;


namespace Badlands.Client.Session;


/// <summary>
/// Whose move it is and the duel's result so far, read together at one revision.
/// </summary>
public sealed record Acting
{
    public required int Revision { get; init; }

    /// <summary>
    /// May be null. This and Result both belong to Revision.
    /// </summary>
    public required PlayerId? ToAct { get; init; }

    public required GameResult Result { get; init; }
}
