namespace Badlands.Client.Wire;

public static class TargetSpec
{
    /// 'Choose up to N creatures'. CountOf names a slot's bound count instead of a literal N.
    public sealed record ChosenWithFilter
    {
        public required TargetFilter Filter { get; init; }
        /// <summary>
        /// An upper bound; fewer targets may be chosen.
        /// </summary>
        public required int Count { get; init; }
        public required bool ExcludingSelf { get; init; }
        /// <summary>
        /// When set, the count comes from that bound variable rather than from Count.
        /// </summary>
        public required VariableName? CountOf { get; init; }
    }
}
