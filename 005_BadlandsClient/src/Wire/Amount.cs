using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Literal), "Literal")]
[JsonDerivedType(typeof(Variable), "Variable")]
[JsonDerivedType(typeof(CardCount), "CardCount")]
[JsonDerivedType(typeof(Difference), "Difference")]
[JsonDerivedType(typeof(ChosenUnitStat), "ChosenUnitStat")]
public abstract record Amount
{
    public sealed record Literal : Amount
    {
        public required int Value { get; init; }
    }

    public sealed record Variable : Amount
    {
        public required VariableName Name { get; init; }
    }

    public sealed record CardCount : Amount
    {
        public required Zone Zone { get; init; }
        public required PlayerRef Owner { get; init; }
        public required TargetFilter Filter { get; init; }
    }

    public sealed record Difference : Amount
    {
        public required Amount From { get; init; }
        public required Amount Minus { get; init; }
    }

    public sealed record ChosenUnitStat : Amount
    {
        public required Stat Stat { get; init; }
    }
}
