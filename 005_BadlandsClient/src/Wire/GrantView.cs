using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>Projection of a temporary grant on a card.</summary>
public sealed record GrantView
{
    /// <summary>
    /// Required init-only members: object initializers must set all five, and values cannot change
    /// after construction.
    /// </summary>
    public required string Name { get; init; }
    public required CardInstanceId Target { get; init; }
    public required PlayerId Controller { get; init; }
    public required int ExpiresAfterTurn { get; init; }
    public required bool EndsWithBattle { get; init; }
}
