// Stands in for the game's servers: the web side's matchmaking (ranked queue, offers, private codes, seat
// tickets), its view of live matches, and the finished duels the game server hands it, with their records.
using System.Text.Json.Nodes;
using Badlands.Client.Wire;
using Badlands.WebClient;

namespace Badlands.Servers;

/// <summary>One seat of a finished duel, as the game server reports it.</summary>
internal sealed record FinishedSeat(PlayerId Seat, string Account, bool Connected);

/// <summary>A finished duel, as the game server hands it to the web side.</summary>
internal sealed record FinishedDuel(
    long Match, IReadOnlyList<FinishedSeat> Seats, DuelEnding Ending, DuelOutcome Outcome, bool Rated,
    DateTimeOffset? StartedAt, DateTimeOffset EndedAt, string? Record);

internal sealed class Seeker
{
    public required Account Account { get; init; }
    public required string Deck { get; init; }
    public DateTimeOffset Since { get; init; } = DateTimeOffset.UtcNow;
    public string? Code { get; init; }
    public DateTimeOffset CodeExpiresAt { get; init; }
    public Offer? Offer { get; set; }
    public bool Accepted { get; set; }
    public bool OpponentDeclined { get; set; }
}

internal sealed class Offer
{
    public required Seeker One { get; init; }
    public required Seeker Two { get; init; }
    public required DateTimeOffset Until { get; init; }
    public Seeker Other(Seeker side) => side == One ? Two : One;
}

internal sealed partial class World
{
    private static readonly TimeSpan AcceptWithin = TimeSpan.FromSeconds(15);
    private static readonly TimeSpan DeclineLock = TimeSpan.FromMinutes(1);
    private static readonly TimeSpan CodeLifeTime = TimeSpan.FromMinutes(10);
    private const int EloK = 32;

    private readonly Dictionary<Account, Seeker> seeking = new();
    private readonly Dictionary<Account, DateTimeOffset> lockedUntil = new();
    private readonly List<(string Id, FinishedDuel Duel, Dictionary<PlayerId, (int Before, int After)> Ratings)> duels = [];

    // ----- queue and codes -----

    public void EnterRanked(Account account, string? fingerprint, string? deck)
    {
        lock (gate)
        {
            Tick();
            string chosen = Eligible(account, fingerprint, deck);
            if (lockedUntil.TryGetValue(account, out var until) && until > DateTimeOffset.UtcNow) throw new Refusal(WebRefusal.QueueLocked);
            if (seeking.TryGetValue(account, out var held) && held.Code == null) return;
            seeking[account] = new Seeker { Account = account, Deck = chosen };
            Tick();
        }
    }

    public void Leave(Account account)
    {
        lock (gate)
        {
            Tick();
            if (!seeking.TryGetValue(account, out var seeker) || seeker.Code != null) return;
            if (seeker.Offer is { } offer)
            {
                // Leaving an offer declines it: the other side goes back to the queue, and this one is locked out.
                var other = offer.Other(seeker);
                other.Offer = null;
                other.Accepted = false;
                other.OpponentDeclined = true;
                lockedUntil[account] = DateTimeOffset.UtcNow + DeclineLock;
            }
            seeking.Remove(account);
        }
    }

    public void Accept(Account account)
    {
        lock (gate)
        {
            Tick();
            if (!seeking.TryGetValue(account, out var seeker) || seeker.Offer is not { } offer) throw new Refusal(WebRefusal.NoMatchOffer);
            seeker.Accepted = true;
            if (offer.Other(seeker).Accepted) Pair(offer.One, offer.Two, rated: true);
        }
    }

    public JsonObject OpenCode(Account account, string? fingerprint, string? deck)
    {
        lock (gate)
        {
            Tick();
            string chosen = Eligible(account, fingerprint, deck);
            if (seeking.TryGetValue(account, out var held) && held.Code != null) throw new Refusal(WebRefusal.CodeAlreadyHeld);
            if (held != null) Leave(account);
            string code;
            do code = new string(Enumerable.Range(0, 6).Select(_ => (char)('A' + System.Security.Cryptography.RandomNumberGenerator.GetInt32(26))).ToArray());
            while (seeking.Values.Any(each => each.Code == code));
            var seeker = new Seeker { Account = account, Deck = chosen, Code = code, CodeExpiresAt = DateTimeOffset.UtcNow + CodeLifeTime };
            seeking[account] = seeker;
            return new JsonObject { ["code"] = code, ["expiresAt"] = Instant(seeker.CodeExpiresAt) };
        }
    }

    public void CancelCode(Account account)
    {
        lock (gate)
            if (seeking.TryGetValue(account, out var held) && held.Code != null) seeking.Remove(account);
    }

    public void RedeemCode(Account account, string code, string? fingerprint, string? deck)
    {
        lock (gate)
        {
            Tick();
            var holder = seeking.Values.FirstOrDefault(each => each.Code == code) ?? throw new Refusal(WebRefusal.CodeRefused);
            if (holder.Account == account) throw new Refusal(WebRefusal.CodeIsYourOwn);
            string chosen = Eligible(account, fingerprint, deck);
            if (seeking.ContainsKey(account)) Leave(account);
            Pair(holder, new Seeker { Account = account, Deck = chosen }, rated: false);
        }
    }

    public JsonObject Matchmaking(Account account)
    {
        lock (gate)
        {
            Tick();
            var now = DateTimeOffset.UtcNow;
            var answer = new JsonObject();
            if (GameServer.SeatOf(account.Username) is { } seat)
            {
                var ticket = GameServer.Ticket(seat.Match, seat.Seat);
                answer["state"] = seat.Taken ? nameof(MatchmakingState.Seated) : nameof(MatchmakingState.Ready);
                answer["server"] = GameServer.Address;
                answer["matchId"] = seat.Match;
                answer["seat"] = seat.Seat.ToString();
                answer["ticket"] = ticket.Ticket;
                answer["expiresAt"] = Instant(ticket.ExpiresAt);
                if (seat.Opponent != null) answer["opponent"] = seat.Opponent;
            }
            else if (seeking.TryGetValue(account, out var seeker))
            {
                if (seeker.Code != null)
                {
                    answer["state"] = nameof(MatchmakingState.Waiting);
                    answer["code"] = seeker.Code;
                }
                else if (seeker.Offer is { } offer)
                {
                    answer["state"] = seeker.Accepted ? nameof(MatchmakingState.Waiting) : nameof(MatchmakingState.Offered);
                    answer["opponent"] = offer.Other(seeker).Account.Username;
                    answer["acceptWithinMs"] = (long)Math.Max(0, (offer.Until - now).TotalMilliseconds);
                    answer["accepted"] = seeker.Accepted;
                }
                else
                {
                    answer["state"] = nameof(MatchmakingState.Queued);
                    answer["estimatedWaitMs"] = (long)(now - seeker.Since).TotalMilliseconds;
                    answer["playersInQueue"] = InQueue();
                    if (seeker.OpponentDeclined) answer["opponentDeclined"] = true;
                }
            }
            else
            {
                answer["state"] = nameof(MatchmakingState.Idle);
                if (lockedUntil.TryGetValue(account, out var until) && until > now)
                    answer["lockedForMs"] = (long)(until - now).TotalMilliseconds;
            }
            answer["pollAfterMs"] = PollAfterMs;
            return answer;
        }
    }

    public JsonObject Seat(Account account)
    {
        lock (gate)
        {
            var seat = GameServer.SeatOf(account.Username) ?? throw new Refusal(WebRefusal.NoSeat);
            var ticket = GameServer.Ticket(seat.Match, seat.Seat);
            return new JsonObject
            {
                ["server"] = GameServer.Address,
                ["ticket"] = ticket.Ticket,
                ["expiresAt"] = Instant(ticket.ExpiresAt),
                ["matchId"] = seat.Match,
                ["seat"] = seat.Seat.ToString(),
            };
        }
    }

    private int InQueue() => seeking.Values.Count(each => each.Code == null);

    /// <summary>The deck a queue entry plays: the named one or the active one, stored and legal, for the card set
    /// this server serves.</summary>
    private string Eligible(Account account, string? fingerprint, string? deck)
    {
        if (fingerprint != engine.Fingerprint) throw new Refusal(WebRefusal.CardSetNotServed);
        if (GameServer.SeatOf(account.Username) != null) throw new Refusal(WebRefusal.AlreadySeated);
        string? id = deck ?? account.ActiveDeck;
        if (id == null || !account.Decks.TryGetValue(id, out var stored)
            || !engine.Legal(Strings(stored["mainDeck"]), Strings(stored["nexusDeck"])))
            throw new Refusal(WebRefusal.NoLegalDeck);
        return id;
    }

    /// <summary>Ends offers and codes whose time ran out, and offers a match to the two longest-waiting players.</summary>
    private void Tick()
    {
        var now = DateTimeOffset.UtcNow;
        foreach (var seeker in seeking.Values.ToList())
        {
            if (seeker.Code != null && now > seeker.CodeExpiresAt) seeking.Remove(seeker.Account);
            if (seeker.Offer is { } offer && now > offer.Until)
            {
                seeker.Offer = null;
                if (seeker.Accepted)
                {
                    seeker.Accepted = false;
                    seeker.OpponentDeclined = true;
                }
                else
                {
                    seeking.Remove(seeker.Account);
                    lockedUntil[seeker.Account] = now + DeclineLock;
                }
            }
        }
        var waiting = seeking.Values.Where(each => each.Code == null && each.Offer == null).OrderBy(each => each.Since).ToList();
        for (int at = 0; at + 1 < waiting.Count; at += 2)
        {
            var offer = new Offer { One = waiting[at], Two = waiting[at + 1], Until = now + AcceptWithin };
            waiting[at].Offer = offer;
            waiting[at + 1].Offer = offer;
            waiting[at].OpponentDeclined = waiting[at + 1].OpponentDeclined = false;
        }
    }

    private void Pair(Seeker one, Seeker two, bool rated)
    {
        seeking.Remove(one.Account);
        seeking.Remove(two.Account);
        long match = GameServer.OpenTicketed(one.Account.Username, two.Account.Username, rated);
        log($"[web] paired {one.Account.Username} and {two.Account.Username} in match {match}{(rated ? " (ranked)" : "")}");
    }

    // ----- what the game server reads and reports -----

    /// <summary>The rank and avatar a seated account shows; null for a name the web side does not hold.</summary>
    public (SeatRankShown Rank, string? Avatar)? Dress(string username)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(username, out var account)) return null;
            var rank = Standing(account.Rating).Rank;
            return (new SeatRankShown(rank["tier"]!.GetValue<string>(), rank["division"]!.GetValue<int>()), account.Avatar);
        }
    }

    public void Finished(FinishedDuel duel)
    {
        lock (gate)
        {
            var ratings = new Dictionary<PlayerId, (int, int)>();
            var one = duel.Seats.FirstOrDefault(each => each.Seat == PlayerId.One);
            var two = duel.Seats.FirstOrDefault(each => each.Seat == PlayerId.Two);
            if (duel.Rated && duel.Outcome != DuelOutcome.Undecided && one != null && two != null
                && accounts.TryGetValue(one.Account, out var first) && accounts.TryGetValue(two.Account, out var second))
            {
                double scored = duel.Outcome switch { DuelOutcome.WonByOne => 1, DuelOutcome.WonByTwo => 0, _ => 0.5 };
                double expected = 1 / (1 + Math.Pow(10, (second.Rating - first.Rating) / 400.0));
                int change = (int)Math.Round(EloK * (scored - expected));
                ratings[PlayerId.One] = (first.Rating, first.Rating + change);
                ratings[PlayerId.Two] = (second.Rating, second.Rating - change);
                first.Rating += change;
                second.Rating -= change;
                foreach (var (account, score) in new[] { (first, scored), (second, 1 - scored) })
                {
                    account.RatedDuels++;
                    if (score == 1) account.Wins++;
                    else if (score == 0) account.Losses++;
                    else account.Draws++;
                }
            }
            string id = "duel-" + (duels.Count + 1).ToString(System.Globalization.CultureInfo.InvariantCulture);
            duels.Add((id, duel, ratings));
            log($"[web] duel {id} (match {duel.Match}) ended {duel.Ending}, {duel.Outcome}");
        }
    }

    public JsonArray DuelsOf(Account account)
    {
        lock (gate)
            return new JsonArray(Enumerable.Reverse(duels)
                .Where(each => each.Duel.Seats.Any(seat => seat.Account == account.Username))
                .Select(each => (JsonNode)DuelShape(each, account)).ToArray());
    }

    public JsonObject Duel(Account account, string id)
    {
        lock (gate)
        {
            var found = duels.FirstOrDefault(each => each.Id == id);
            return found.Id == null ? throw new Refusal(WebRefusal.NoSuchDuel) : DuelShape(found, account);
        }
    }

    public JsonObject Matches()
    {
        var live = GameServer.LiveMatches();
        lock (gate)
        {
            var matches = new JsonArray();
            foreach (var match in live)
            {
                var seats = new JsonArray();
                foreach (var (seat, name, hp) in match.Seats)
                {
                    var shown = new JsonObject { ["seat"] = seat.ToString(), ["account"] = name, ["hp"] = hp };
                    if (accounts.TryGetValue(name, out var account))
                    {
                        shown["rating"] = account.Rating;
                        shown["rank"] = Standing(account.Rating).Rank;
                        shown["displayName"] = account.Username;
                        shown["avatar"] = account.Avatar;
                    }
                    seats.Add(shown);
                }
                matches.Add(new JsonObject
                {
                    ["server"] = GameServer.Address,
                    ["matchId"] = match.Match,
                    ["startedAt"] = Instant(match.StartedAt),
                    ["seats"] = seats,
                });
            }
            return new JsonObject { ["pollAfterMs"] = 5000, ["asOf"] = Instant(DateTimeOffset.UtcNow), ["matches"] = matches };
        }
    }

    private JsonObject DuelShape((string Id, FinishedDuel Duel, Dictionary<PlayerId, (int Before, int After)> Ratings) kept, Account asking)
    {
        var (id, duel, ratings) = kept;
        var seats = new JsonArray();
        foreach (var seat in duel.Seats)
        {
            var shown = new JsonObject { ["seat"] = seat.Seat.ToString(), ["account"] = seat.Account, ["connected"] = seat.Connected };
            if (accounts.TryGetValue(seat.Account, out var account))
            {
                shown["displayName"] = account.Username;
                shown["avatar"] = account.Avatar;
                shown["rating"] = account.Rating;
                shown["rank"] = Standing(account.Rating).Rank;
            }
            if (ratings.TryGetValue(seat.Seat, out var rated))
            {
                shown["ratingBefore"] = rated.Before;
                shown["ratingAfter"] = rated.After;
            }
            seats.Add(shown);
        }
        var shape = new JsonObject
        {
            ["duel"] = id,
            ["serverId"] = GameServer.Address,
            ["matchId"] = duel.Match,
            ["seats"] = seats,
            ["ending"] = duel.Ending.ToString(),
            ["outcome"] = duel.Outcome.ToString(),
            ["rated"] = duel.Rated,
            ["endedAt"] = Instant(duel.EndedAt),
            ["yours"] = duel.Seats.Any(seat => seat.Account == asking.Username),
            ["record"] = (duel.Record == null ? ReplayRecord.None : ReplayRecord.Kept).ToString(),
            ["replayable"] = duel.Record != null,
        };
        if (duel.StartedAt is { } started) shape["startedAt"] = Instant(started);
        if (duel.Record != null) shape["replay"] = JsonNode.Parse(duel.Record);
        return shape;
    }
}

/// <summary>A seated account's rank, as the game server shows it beside the seat.</summary>
internal sealed record SeatRankShown(string Tier, int Division);
