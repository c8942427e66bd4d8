/*
 * Sends the signed-in account's requests and turns each JSON answer into a view object. Every
 * public call builds a path, and sometimes a JSON body, then sends it over the shared link with
 * the session fixed at construction. Most read calls go through Answered, which sends a GET and
 * hands the parsed element to a static reader. Calls whose answer is ignored go through Nothing.
 * The few that post a body and read a result call the link directly. Caller values placed in a
 * path pass through Segment first, and PollUntilAsync repeats MatchmakingStateAsync on the
 * server's own poll interval.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Badlands.WebClient;

/// <summary>
/// The signed-in account, where the requests about one account live:
/// <see cref="MeAsync"/>, <see cref="EnterRankedQueueAsync"/>,
/// <see cref="OpenPrivateCodeAsync"/>, <see cref="SeatAsync"/>,
/// <see cref="InventoryAsync"/>, <see cref="WearAvatarAsync"/>,
/// <see cref="DecksAsync"/>, <see cref="StoreDeckAsync"/> and the rest,
/// each sent over the <see cref="WebLink"/> with the account's
/// <see cref="Session"/>.
/// </summary>
public sealed class AccountLink
{
    /// <summary>
    /// The one transport every request goes through, assigned once in the constructor.
    /// </summary>
    private readonly WebLink link;

    /// <summary>
    /// Internal, so instances are made inside this assembly, paired with the session every request
    /// carries; neither argument is checked for null here.
    /// </summary>
    internal AccountLink(WebLink link, WebSession session)
    {
        this.link = link;
        Session = session;
    }

    /// <summary>
    /// The session every request of this account is sent with.
    /// </summary>
    public WebSession Session { get; }

    /// <summary>
    /// Sign the account out.
    /// </summary>
    [WebRoute("POST", "/v1/logout")]
    public Task SignOutAsync(
        CancellationToken cancellationToken = default
    ) => Nothing(HttpMethod.Post, "/v1/logout", null, cancellationToken);

    /// <summary>
    /// The server's account profile.
    /// </summary>
    [WebRoute("GET", "/v1/me")]
    public Task<PlayerView> MeAsync(
        CancellationToken cancellationToken = default
    ) => Answered("/v1/me", ReadPlayer, cancellationToken);

    /// <summary>
    /// Enter the ranked queue, optionally with <paramref name="deck"/>.
    /// </summary>
    [WebRoute("POST", "/v1/matchmaking/ranked")]
    public Task EnterRankedQueueAsync(
        string cardSetFingerprint,
        CancellationToken cancellationToken = default,
        string? deck = null,
        MatchNotify? notify = null
    ) => Nothing(
        HttpMethod.Post,
        "/v1/matchmaking/ranked",
        WebJson.RankedEntry(cardSetFingerprint, deck, notify),
        cancellationToken
    );

    /// <summary>
    /// Leave the ranked queue.
    /// </summary>
    [WebRoute("DELETE", "/v1/matchmaking/ranked")]
    public Task LeaveRankedQueueAsync(
        CancellationToken cancellationToken = default
    ) => Nothing(HttpMethod.Delete, "/v1/matchmaking/ranked", null, cancellationToken);

    /// <summary>
    /// Say yes to the offer in <see cref="MatchmakingState.Offered"/>.
    /// </summary>
    [WebRoute("POST", "/v1/matchmaking/ranked/accept")]
    public Task AcceptMatchOfferAsync(
        CancellationToken cancellationToken = default
    ) => Nothing(HttpMethod.Post, "/v1/matchmaking/ranked/accept", null, cancellationToken);

    /// <summary>
    /// Open a private match, waiting for the opponent.
    /// </summary>
    [WebRoute("POST", "/v1/matchmaking/private")]
    public async Task<PrivateCode> OpenPrivateCodeAsync(
        string cardSetFingerprint,
        CancellationToken cancellationToken = default,
        string? deck = null
    )
    {
        // The body fixes acceptsMatchOffers to true and passes deck as given, null included; how a
        // null pair is written is left to WebJson.Body.
        var body = await link.SendAsync(
            HttpMethod.Post,
            "/v1/matchmaking/private",
            WebJson.Body(
                ("acceptsMatchOffers", true),
                ("cardSetFingerprint", cardSetFingerprint),
                ("deck", deck)
            ),
            Session,
            cancellationToken
        ).ConfigureAwait(false);
        // Inside the lambda, body is the parsed JSON element, which shadows the raw answer of the
        // same name; the result carries the code to read out and the instant it expires.
        return WebJson.Read(
            body,
            body => new PrivateCode
            {
                Code = WebJson.Text(body, "code"),
                ExpiresAt = WebJson.Instant(body, "expiresAt"),
            }
        );
    }

    /// <summary>
    /// Take the waiting private code back.
    /// </summary>
    [WebRoute("DELETE", "/v1/matchmaking/private")]
    public Task CancelPrivateCodeAsync(
        CancellationToken cancellationToken = default
    ) => Nothing(HttpMethod.Delete, "/v1/matchmaking/private", null, cancellationToken);

    /// <summary>
    /// Redeem the code the other player read out.
    /// </summary>
    [WebRoute("POST", "/v1/matchmaking/private/redeem")]
    public Task RedeemPrivateCodeAsync(
        string code,
        string cardSetFingerprint,
        CancellationToken cancellationToken = default,
        string? deck = null
    ) => Nothing(
        HttpMethod.Post,
        "/v1/matchmaking/private/redeem",
        WebJson.Body(
            ("code", code),
            ("cardSetFingerprint", cardSetFingerprint),
            ("deck", deck)
        ),
        cancellationToken
    );

    /// <summary>
    /// The queue's current state.
    /// </summary>
    [WebRoute("GET", "/v1/matchmaking/state")]
    public Task<MatchmakingAnswer> MatchmakingStateAsync(
        CancellationToken cancellationToken = default
    ) => Answered("/v1/matchmaking/state", ReadMatchmaking, cancellationToken);

    /// <summary>
    /// The seat the account's duel is waiting at.
    /// </summary>
    [WebRoute("GET", "/v1/me/seat")]
    public Task<SeatAnswer> SeatAsync(
        CancellationToken cancellationToken = default
    ) => Answered("/v1/me/seat", ReadSeat, cancellationToken);

    /// <summary>
    /// Everything the account owns.
    /// </summary>
    [WebRoute("GET", "/v1/me/inventory")]
    public Task<InventoryView> InventoryAsync(
        CancellationToken cancellationToken = default
    ) => Answered("/v1/me/inventory", ReadInventory, cancellationToken);

    /// <summary>
    /// Wear an avatar the account owns.
    /// </summary>
    [WebRoute("PUT", "/v1/me/avatar")]
    public async Task<PlayerView> WearAvatarAsync(
        string avatar,
        CancellationToken cancellationToken = default
    )
    {
        // The answer to the avatar change is a full profile, read with the same ReadPlayer as
        // MeAsync and PlayerAsync.
        var body = await link.SendAsync(
            HttpMethod.Put,
            "/v1/me/avatar",
            WebJson.Body(("avatar", avatar)),
            Session,
            cancellationToken
        ).ConfigureAwait(false);
        return WebJson.Read(body, ReadPlayer);
    }

    /// <summary>
    /// The account's stored decks and its active deck.
    /// </summary>
    [WebRoute("GET", "/v1/me/decks")]
    public Task<DecksView> DecksAsync(CancellationToken cancellationToken = default) =>
        Answered(
            "/v1/me/decks",
            body => new DecksView
            {
                ActiveDeck = WebJson.OptionalText(body, "activeDeck"),
                Decks = WebJson.List(WebJson.Field(body, "decks"), ReadDeck),
            },
            cancellationToken
        );

    /// <summary>
    /// Store the deck under its id, returned as the server keeps it.
    /// </summary>
    [WebRoute("PUT", "/v1/me/decks/{id}")]
    public async Task<DeckView> StoreDeckAsync(
        Deck deck,
        CancellationToken cancellationToken = default
    )
    {
        // Checked before deck.Id is touched, so a null deck gives ArgumentNullException instead of
        // a NullReferenceException.
        if (deck is null)
            throw new ArgumentNullException(nameof(deck));

        // The id becomes one escaped path segment; for example, id "a b/c" becomes
        // "/v1/me/decks/a%20b%2Fc". A null or empty id throws naming the deck parameter, and the
        // whole deck is serialized as the body.
        var body = await link.SendAsync(
            HttpMethod.Put,
            "/v1/me/decks/" + Segment(deck.Id, nameof(deck)),
            WebJson.Body(deck),
            Session,
            cancellationToken
        ).ConfigureAwait(false);
        // The deck is read back from the answer, so server-set fields such as Legal come from the
        // server, not from the deck that was sent.
        return WebJson.Read(body, ReadDeck);
    }

    /// <summary>
    /// Delete a stored deck.
    /// </summary>
    [WebRoute("DELETE", "/v1/me/decks/{id}")]
    public Task DeleteDeckAsync(
        string id,
        CancellationToken cancellationToken = default
    ) => Nothing(
        HttpMethod.Delete,
        "/v1/me/decks/" + Segment(id, nameof(id)),
        null,
        cancellationToken
    );

    /// <summary>
    /// Choose the active deck.
    /// </summary>
    [WebRoute("PUT", "/v1/me/active-deck")]
    public Task ChooseActiveDeckAsync(
        string deck,
        CancellationToken cancellationToken = default
    ) => Nothing(
        HttpMethod.Put,
        "/v1/me/active-deck",
        WebJson.Body(("deck", deck)),
        cancellationToken
    );

    /// <summary>
    /// The live duels.
    /// </summary>
    [WebRoute("GET", "/v1/matches")]
    public Task<LiveMatchesView> MatchesAsync(
        CancellationToken cancellationToken = default
    ) => Answered("/v1/matches", ReadLiveMatches, cancellationToken);

    /// <summary>
    /// The addresses of the game servers.
    /// </summary>
    [WebRoute("GET", "/v1/servers")]
    public Task<GameServersView> ServersAsync(
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/servers",
        body => new GameServersView
        {
            Servers = WebJson.List(
                WebJson.Field(body, "servers"),
                server => WebJson.Text(server, "address")
            ),
        },
        cancellationToken
    );

    /// <summary>
    /// How many accounts are online and how many stand in the
    /// matchmaking queue, with when to ask again.
    /// </summary>
    [WebRoute("GET", "/v1/population")]
    public Task<PopulationView> PopulationAsync(
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/population",
        body => new PopulationView
        {
            Online = WebJson.Number(body, "online"),
            InQueue = WebJson.Number(body, "inQueue"),
            PollAfter = TimeSpan.FromMilliseconds(WebJson.Number(body, "pollAfterMs")),
        },
        cancellationToken
    );

    /// <summary>
    /// The account's own duels.
    /// </summary>
    [WebRoute("GET", "/v1/me/duels")]
    public Task<IReadOnlyList<DuelView>> DuelsAsync(
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/me/duels",
        body => WebJson.List(body, ReadDuel),
        cancellationToken
    );

    /// <summary>
    /// One duel by its duel id.
    /// </summary>
    [WebRoute("GET", "/v1/duels/{duel}")]
    public Task<DuelView> DuelAsync(
        string duel,
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/duels/" + Segment(duel, nameof(duel)),
        ReadDuel,
        cancellationToken
    );

    /// <summary>
    /// A player's public numbers.
    /// </summary>
    [WebRoute("GET", "/v1/players/{username}")]
    public Task<PlayerView> PlayerAsync(
        string username,
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/players/" + Segment(username, nameof(username)),
        ReadPlayer,
        cancellationToken
    );

    /// <summary>
    /// The leaderboard.
    /// </summary>
    [WebRoute("GET", "/v1/leaderboard")]
    public Task<IReadOnlyList<PlayerView>> LeaderboardAsync(
        int? limit = null,
        CancellationToken cancellationToken = default
    ) => Answered(
        "/v1/leaderboard" +
        (limit is { } bounded ? "?limit=" + bounded.ToString(CultureInfo.InvariantCulture) : ""),
        body => WebJson.List(body, ReadPlayer),
        cancellationToken
    );

    /// <summary>
    /// Poll the queue until it reaches <paramref name="reached"/>; returns
    /// <c>null</c> when the next poll would not fit within
    /// <paramref name="within"/>.
    /// </summary>
    public async Task<MatchmakingAnswer?> PollUntilAsync(
        MatchmakingState reached,
        TimeSpan within,
        CancellationToken cancellationToken = default
    )
    {
        // Timing starts before the first request, so time spent waiting on answers counts against
        // the budget as well as the delays.
        var waited = Stopwatch.StartNew();
        // The loop ends only by returning, by cancellation, or by an exception from a request.
        while (true)
        {
            // The state is checked before the budget, so a match on the first poll is returned
            // even when within is zero or negative.
            var answer = await MatchmakingStateAsync(cancellationToken).ConfigureAwait(false);
            if (answer.State == reached)
                return answer;

            // The next poll would not come before the budget runs out.
            if (within - waited.Elapsed <= answer.PollAfter)
                return null;

            // Reached only when more than PollAfter remains. With a 10 s budget, 8.5 s elapsed and
            // a 2 s interval, 1.5 s is left, so the loop has already returned null; with 3 s left
            // it sleeps 2 s and asks again.
            await Task.Delay(answer.PollAfter, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Shared path for the read-only endpoints: a GET with no body and the account's session, whose
    /// answer is parsed and passed to read, and read's result is returned.
    /// </summary>
    private async Task<T> Answered<T>(
        string path,
        Func<JsonElement, T> read,
        CancellationToken cancellationToken
    ) => WebJson.Read(
        await link.SendAsync(HttpMethod.Get, path, null, Session, cancellationToken).ConfigureAwait(false),
        read
    );

    /// <summary>
    /// Returns the link's task without awaiting it and ignores any answer body; errors surface
    /// where the caller awaits.
    /// </summary>
    private Task Nothing(
        HttpMethod method,
        string path,
        string? body,
        CancellationToken cancellationToken
    ) => link.SendAsync(method, path, body, Session, cancellationToken);

    /// <summary>
    /// Null throws ArgumentNullException and empty throws ArgumentException, both under the
    /// caller's parameter name. Escaping keeps a value from adding segments or a query: "x/y?z"
    /// becomes "x%2Fy%3Fz".
    /// </summary>
    private static string Segment(string value, string parameter)
    {
        if (value is null)
            throw new ArgumentNullException(parameter);
        if (value.Length == 0)
            throw new ArgumentException("a path segment is not empty", parameter);

        return Uri.EscapeDataString(value);
    }

    /// <summary>
    /// Shared by the profile, avatar, player and leaderboard calls. Progress is read only when
    /// WebJson.Optional returns an element, else it stays null; avatar is the other optional field.
    /// </summary>
    private static PlayerView ReadPlayer(JsonElement body) => new()
    {
        Username = WebJson.Text(body, "username"),
        DisplayName = WebJson.Text(body, "displayName"),
        Rating = WebJson.Number(body, "rating"),
        Rank = ReadRank(WebJson.Field(body, "rank")),
        Progress = WebJson.Optional(body, "progress") is { } progress
            ? ReadProgress(progress)
            : null,
        RatedDuels = WebJson.Number(body, "ratedDuels"),
        Wins = WebJson.Number(body, "wins"),
        Losses = WebJson.Number(body, "losses"),
        Draws = WebJson.Number(body, "draws"),
        Avatar = WebJson.OptionalText(body, "avatar"),
    };

    /// <summary>
    /// Tier text and division number, reused for player ranks, the next rank in progress, and the
    /// seats of live and finished duels.
    /// </summary>
    private static Rank ReadRank(JsonElement rank) => new()
    {
        Tier = WebJson.Text(rank, "tier"),
        Division = WebJson.Number(rank, "division"),
    };

    /// <summary>
    /// Next is null when the field is absent, and To comes from OptionalNumber; From is read as a
    /// plain number.
    /// </summary>
    private static RankProgress ReadProgress(JsonElement progress) => new()
    {
        Next = WebJson.Optional(progress, "next") is { } next ? ReadRank(next) : null,
        From = WebJson.Number(progress, "from"),
        To = WebJson.OptionalNumber(progress, "to"),
    };

    /// <summary>
    /// Cosmetic kinds are lists of names, and collection is read through WebJson.Counts.
    /// </summary>
    private static InventoryView ReadInventory(JsonElement body) => new()
    {
        Runestones = WebJson.Number(body, "runestones"),
        Sleeves = WebJson.Texts(body, "sleeves"),
        Playmats = WebJson.Texts(body, "playmats"),
        Arenas = WebJson.Texts(body, "arenas"),
        Avatars = WebJson.Texts(body, "avatars"),
        Collection = WebJson.Counts(body, "collection"),
    };

    /// <summary>
    /// Used for each entry of DecksAsync and for the answer of StoreDeckAsync. A featured slot that
    /// is JSON null stays a null entry, so later slots keep their positions. A missing presentation
    /// gives null.
    /// </summary>
    private static DeckView ReadDeck(JsonElement body) => new()
    {
        Id = WebJson.Text(body, "id"),
        Name = WebJson.Text(body, "name"),
        MainDeck = WebJson.Texts(body, "mainDeck"),
        NexusDeck = WebJson.Texts(body, "nexusDeck"),
        MainFinishes = WebJson.OptionalTexts(body, "mainFinishes"),
        NexusFinishes = WebJson.OptionalTexts(body, "nexusFinishes"),
        Presentation = WebJson.Optional(body, "presentation") is { } presentation
            ? new DeckPresentationView
            {
                Sleeve = WebJson.OptionalText(presentation, "sleeve"),
                Playmat = WebJson.OptionalText(presentation, "playmat"),
                Arena = WebJson.OptionalText(presentation, "arena"),
                Featured = WebJson.List(
                    WebJson.Field(presentation, "featured"),
                    slot => slot.ValueKind == JsonValueKind.Null ? null : slot.GetString()
                ),
            }
            : null,
        Legal = WebJson.Flag(body, "legal"),
    };

    /// <summary>
    /// One flat shape covers every queue state, so most fields are optional. Millisecond fields
    /// become TimeSpan, such as pollAfterMs 1500 to 1.5 s, and absent ones stay null. A missing
    /// opponentDeclined reads as false. TicketExpiresAt comes from the field named expiresAt.
    /// PollAfter is read as a plain number because PollUntilAsync sleeps by it.
    /// </summary>
    private static MatchmakingAnswer ReadMatchmaking(JsonElement body) =>
        new()
        {
            State = WebJson.Named<MatchmakingState>(body, "state"),
            EstimatedWait = WebJson.OptionalLong(body, "estimatedWaitMs") is { } estimated
                ? TimeSpan.FromMilliseconds(estimated)
                : null,
            PollAfter = TimeSpan.FromMilliseconds(WebJson.Number(body, "pollAfterMs")),
            Code = WebJson.OptionalText(body, "code"),
            Opponent = WebJson.OptionalText(body, "opponent"),
            Server = WebJson.OptionalText(body, "server"),
            MatchId = WebJson.OptionalLong(body, "matchId"),
            Seat = WebJson.OptionalNamed<DuelSeat>(body, "seat"),
            Ticket = WebJson.OptionalText(body, "ticket"),
            TicketExpiresAt = WebJson.OptionalInstant(body, "expiresAt"),
            AcceptWithin = WebJson.OptionalLong(body, "acceptWithinMs") is { } window
                ? TimeSpan.FromMilliseconds(window)
                : null,
            Accepted = WebJson.OptionalFlag(body, "accepted"),
            LockedFor = WebJson.OptionalLong(body, "lockedForMs") is { } locked
                ? TimeSpan.FromMilliseconds(locked)
                : null,
            OpponentDeclined = WebJson.OptionalFlag(body, "opponentDeclined") ?? false,
            PlayersInQueue = WebJson.OptionalNumber(body, "playersInQueue"),
        };

    /// <summary>
    /// Each match holds its seats, and each seat's rank is read only when present. AsOf and
    /// PollAfter describe the snapshot as a whole.
    /// </summary>
    private static LiveMatchesView ReadLiveMatches(JsonElement body) =>
        new()
        {
            PollAfter = TimeSpan.FromMilliseconds(WebJson.Number(body, "pollAfterMs")),
            AsOf = WebJson.Instant(body, "asOf"),
            Matches = WebJson.List(
                WebJson.Field(body, "matches"),
                match => new LiveMatchView
                {
                    Server = WebJson.Text(match, "server"),
                    MatchId = WebJson.Long(match, "matchId"),
                    StartedAt = WebJson.Instant(match, "startedAt"),
                    Seats = WebJson.List(
                        WebJson.Field(match, "seats"),
                        seat => new LiveSeatView
                        {
                            Seat = WebJson.Named<DuelSeat>(seat, "seat"),
                            Account = WebJson.Text(seat, "account"),
                            Rating = WebJson.OptionalNumber(seat, "rating"),
                            Rank = WebJson.Optional(seat, "rank") is { } rank
                                ? ReadRank(rank)
                                : null,
                            Hp = WebJson.Number(seat, "hp"),
                            DisplayName = WebJson.OptionalText(seat, "displayName"),
                            Avatar = WebJson.OptionalText(seat, "avatar"),
                        }
                    ),
                }
            ),
        };

    /// <summary>
    /// Server, ticket and expiry are read with the plain helpers, while match id and seat are
    /// optional.
    /// </summary>
    private static SeatAnswer ReadSeat(JsonElement body) => new()
    {
        Server = WebJson.Text(body, "server"),
        MatchId = WebJson.OptionalLong(body, "matchId"),
        Seat = WebJson.OptionalNamed<DuelSeat>(body, "seat"),
        Ticket = WebJson.Text(body, "ticket"),
        ExpiresAt = WebJson.Instant(body, "expiresAt"),
    };

    /// <summary>
    /// Seats, ending, outcome and record are mapped to their enums through WebJson.Named. StartedAt
    /// is optional while EndedAt is not, and Replay is taken with OpaqueText.
    /// </summary>
    private static DuelView ReadDuel(JsonElement body) => new()
    {
        Duel = WebJson.Text(body, "duel"),
        ServerId = WebJson.Text(body, "serverId"),
        MatchId = WebJson.OptionalLong(body, "matchId"),
        Seats = WebJson.List(
            WebJson.Field(body, "seats"),
            seat => new DuelSeatView
            {
                Seat = WebJson.Named<DuelSeat>(seat, "seat"),
                Account = WebJson.Text(seat, "account"),
                Connected = WebJson.Flag(seat, "connected"),
                DisplayName = WebJson.OptionalText(seat, "displayName"),
                Avatar = WebJson.OptionalText(seat, "avatar"),
                Rating = WebJson.OptionalNumber(seat, "rating"),
                Rank = WebJson.Optional(seat, "rank") is { } rank ? ReadRank(rank) : null,
                RatingBefore = WebJson.OptionalNumber(seat, "ratingBefore"),
                RatingAfter = WebJson.OptionalNumber(seat, "ratingAfter"),
            }
        ),
        Ending = WebJson.Named<DuelEnding>(body, "ending"),
        Outcome = WebJson.Named<DuelOutcome>(body, "outcome"),
        Rated = WebJson.Flag(body, "rated"),
        StartedAt = WebJson.OptionalInstant(body, "startedAt"),
        EndedAt = WebJson.Instant(body, "endedAt"),
        Yours = WebJson.Flag(body, "yours"),
        Record = WebJson.Named<ReplayRecord>(body, "record"),
        Replayable = WebJson.Flag(body, "replayable"),
        Replay = WebJson.OpaqueText(body, "replay"),
    };
}
