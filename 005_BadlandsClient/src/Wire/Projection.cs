using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

public sealed record OptionalWords
{
    public required string Ask { get; init; }
    public required string Take { get; init; }
    public required string Decline { get; init; }
}

public sealed record PendingTrigger
{
    public required PlayerId Controller { get; init; }
    public required CardInstanceId Card { get; init; }
    public required string CardName { get; init; }
    public required int EffectId { get; init; }
    public required Trigger Trigger { get; init; }
    public required bool Mandatory { get; init; }
    public required int? Component { get; init; }
    public required DeathCauseKind? DeathCause { get; init; }
    public bool Negated { get; init; }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Effect), "PendingEffectAction")]
[JsonDerivedType(typeof(Attack), "PendingAttack")]
[JsonDerivedType(typeof(Play), "PendingPlay")]
public abstract record PendingAction
{
    public sealed record Effect : PendingAction
    {
        public required Resolvable.PendingEffect Entry { get; init; }
    }

    public sealed record Attack : PendingAction
    {
        public required CardInstanceId Attacker { get; init; }
    }

    public sealed record Play : PendingAction
    {
        public required CardInstanceId Card { get; init; }
    }
}

[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Target), "OfferedTargetChoice")]
[JsonDerivedType(typeof(DiscardedCard), "OfferedDiscardChoice")]
public abstract record OfferedChoice
{
    public required bool Constrains { get; init; }

    public sealed record Target : OfferedChoice
    {
        public required TargetSpec.ChosenWithFilter Spec { get; init; }
        public required Zone From { get; init; }
    }

    public sealed record DiscardedCard : OfferedChoice
    {
        public required PlayerId Player { get; init; }
    }
}
