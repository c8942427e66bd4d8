using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Badlands.Client.Wire;

namespace Badlands.ServerClient;

/// <summary>
/// What one line to the game server asks, discriminated by its branch name.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ServerJson.Discriminator)]
[JsonDerivedType(typeof(Catalogue), nameof(Catalogue))]
[JsonDerivedType(typeof(CreateMatch), nameof(CreateMatch))]
[JsonDerivedType(typeof(JoinMatch), nameof(JoinMatch))]
[JsonDerivedType(typeof(RedeemSeat), nameof(RedeemSeat))]
[JsonDerivedType(typeof(MatchSeats), nameof(MatchSeats))]
[JsonDerivedType(typeof(CoinToss), nameof(CoinToss))]
[JsonDerivedType(typeof(CallCoin), nameof(CallCoin))]
[JsonDerivedType(typeof(WatchMatch), nameof(WatchMatch))]
[JsonDerivedType(typeof(Play), nameof(Play))]
public abstract record ServerRequest
{
    public sealed record Catalogue : ServerRequest;

    public sealed record CreateMatch : ServerRequest
    {
        public required SeatRequest Seat { get; init; }
    }

    public sealed record JoinMatch : ServerRequest
    {
        public required long Match { get; init; }
        public required SeatRequest Seat { get; init; }
    }

    public sealed record RedeemSeat : ServerRequest
    {
        public required string Ticket { get; init; }
        public required DecklistDocument Decklist { get; init; }
        public required string CardSetFingerprint { get; init; }
        public required string Sleeve { get; init; }
    }

    /// <summary>Who sits at the match this connection holds.</summary>
    public sealed record MatchSeats : ServerRequest;

    /// <summary>Where the coin toss of this connection's match stands.</summary>
    public sealed record CoinToss : ServerRequest;

    public sealed record CallCoin : ServerRequest
    {
        public required CoinFace Face { get; init; }
    }

    public sealed record WatchMatch : ServerRequest
    {
        public required long Match { get; init; }
    }

    /// <summary>A duel request, exactly as a local client would put it to the engine.</summary>
    public sealed record Play : ServerRequest
    {
        public required JsonNode Request { get; init; }
    }
}

/// <summary>
/// What the game server answers to one line. Any request may be <see cref="Refused"/>.
/// </summary>
[JsonPolymorphic(TypeDiscriminatorPropertyName = ServerJson.Discriminator)]
[JsonDerivedType(typeof(Catalogued), nameof(Catalogued))]
[JsonDerivedType(typeof(Seated), nameof(Seated))]
[JsonDerivedType(typeof(Seating), nameof(Seating))]
[JsonDerivedType(typeof(Tossed), nameof(Tossed))]
[JsonDerivedType(typeof(Watching), nameof(Watching))]
[JsonDerivedType(typeof(Played), nameof(Played))]
[JsonDerivedType(typeof(Refused), nameof(Refused))]
public abstract record ServerResponse
{
    public sealed record Catalogued : ServerResponse
    {
        public required CardCatalogue Catalogue { get; init; }
    }

    public sealed record Seated : ServerResponse
    {
        public required long Match { get; init; }
        public required PlayerId Seat { get; init; }
    }

    /// <summary>Who sits in each chair, and how each is dressed; a chair nobody has taken yet is null.</summary>
    public sealed record Seating : ServerResponse
    {
        public required string? One { get; init; }
        public required string? Two { get; init; }
        public required string? OneSleeve { get; init; }
        public required string? TwoSleeve { get; init; }
        public required SeatRank? OneRank { get; init; }
        public required SeatRank? TwoRank { get; init; }
        public required string? OneAvatar { get; init; }
        public required string? TwoAvatar { get; init; }
        public required string? OnePlaymat { get; init; }
        public required string? TwoPlaymat { get; init; }
        public required string? OneArena { get; init; }
        public required string? TwoArena { get; init; }

        /// <summary>How long a seat that dropped has left to come back, or null while it is connected.</summary>
        public required long? OneReconnectMillis { get; init; }

        public required long? TwoReconnectMillis { get; init; }
    }

    /// <summary>The coin toss: who calls, who then chooses, the call once made, and its timings.</summary>
    public sealed record Tossed : ServerResponse
    {
        public required PlayerId Caller { get; init; }
        public required PlayerId Chooser { get; init; }
        public required CoinFace? Call { get; init; }
        public required long? MillisToCall { get; init; }
        public required long? MillisSinceCall { get; init; }
    }

    public sealed record Watching : ServerResponse;

    public sealed record Played : ServerResponse
    {
        public required JsonNode Response { get; init; }
    }

    public sealed record Refused : ServerResponse
    {
        public required ServerRule Rule { get; init; }
        public required string Detail { get; init; }
    }
}

/// <summary>
/// What a seat asks for when it creates or joins a match.
/// </summary>
public sealed record SeatRequest
{
    public required string Account { get; init; }
    public required DecklistDocument Decklist { get; init; }
    public required string CardSetFingerprint { get; init; }
    public required string Sleeve { get; init; }
    public required string Playmat { get; init; }
    public required string Arena { get; init; }
}

/// <summary>A seated account's standing: its tier and the division within it.</summary>
public sealed record SeatRank
{
    public required string Tier { get; init; }
    public required int Division { get; init; }
}

/// <summary>
/// The rule a server cites when it refuses a request.
/// </summary>
public enum ServerRule
{
    UnsupportedVersion,
    CardSetMismatch,
    NotYourTurn,
    SeatEnded,
    ServerStarting,
    ServerFull,
    TargetFinned,
}
