using System.Text.Json.Serialization;

namespace Badlands.Client.Wire;

/// <summary>
/// Where the game stands overall.
/// </summary>
/// <remarks>
/// <see cref="Won"/> names its subject rather than leaving a client to guess
/// which side it concerns.
///
/// <b>The wire format is this union's JSON shape, not its C# spelling.</b>
/// <c>[JsonDerivedType]</c> pins each case name; without it the names below
/// would still be chosen by C# and silently become part of the contract.
/// </remarks>
[JsonPolymorphic(TypeDiscriminatorPropertyName = "type")]
[JsonDerivedType(typeof(Ongoing), nameof(Ongoing))]
[JsonDerivedType(typeof(Won), nameof(Won))]
[JsonDerivedType(typeof(Draw), nameof(Draw))]
public abstract record GameResult
{
    public sealed record Ongoing : GameResult;

    /// <summary>
    /// The "Won" discriminator is pinned by the attribute above, so renaming this record leaves the
    /// JSON as it is.
    /// </summary>
    public sealed record Won : GameResult
    {
        /// <summary>
        /// Names the winner, so a client never has to infer it from whose view it holds.
        /// </summary>
        public required PlayerId Player { get; init; }
    }

    public sealed record Draw : GameResult;
}
