
/*
 * Carries the open response window's step, the player holding priority, and a pass count.
 */
namespace Badlands.Client.Wire;

/// <summary>The open response window.</summary>
public sealed record ResponseWindowView
{
    public required WindowStep Step { get; init; }

    public required PlayerId Priority { get; init; }

    public required int Passes { get; init; }
}
