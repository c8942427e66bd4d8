namespace Badlands.Client.Wire;

public static class Requirement
{
    /// One cost chosen from a set — 'PAY ONE:' between costs.
    public sealed record AlternativeCosts
    {
        /// <summary>
        /// One entry in this list is to be paid, not all of them.
        /// </summary>
        public required IReadOnlyList<Cost> Alternatives { get; init; }
    }
}
