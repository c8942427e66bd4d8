// Stands in for the game's servers: the web side's state — accounts, codes, sessions, provider sign-ins, profiles,
// inventories, avatars and decks — kept in memory for as long as the program runs.
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Badlands.WebClient;

namespace Badlands.Servers;

/// <summary>A refusal the web API answers with its code (`WebRefusal`).</summary>
public sealed class Refusal(string code) : Exception(code)
{
    public string Code { get; } = code;
}

/// <summary>One account, as the web side keeps it.</summary>
internal sealed class Account
{
    public required string Username { get; init; }
    public string? Email { get; init; }
    public byte[] Salt { get; set; } = [];
    public byte[] PasswordHash { get; set; } = [];
    public bool Verified { get; set; }
    public string? VerifyCode { get; set; }
    public ResetCode? Reset { get; set; }
    public int Rating { get; set; } = World.StartingRating;
    public int RatedDuels { get; set; }
    public int Wins { get; set; }
    public int Losses { get; set; }
    public int Draws { get; set; }
    /// <summary>Null wears the game's default portrait.</summary>
    public string? Avatar { get; set; }
    public required Starter Owned { get; init; }
    public Dictionary<string, JsonObject> Decks { get; } = new(StringComparer.Ordinal);
    public string? ActiveDeck { get; set; }
    public DateTimeOffset SeenAt { get; set; }
}

internal sealed class ResetCode
{
    public required string Code { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public int WrongTries { get; set; }
    public bool Used { get; set; }
}

/// <summary>A provider sign-in begun with `POST /v1/auth/{provider}/begin`, answered by the stand-in's own page.</summary>
internal sealed class Attempt
{
    public required string Id { get; init; }
    public required string Provider { get; init; }
    public required DateTimeOffset ExpiresAt { get; init; }
    public string? Subject { get; set; }
    public string? Token { get; set; }
}

internal sealed record Session(string Token, Account Account, DateTimeOffset ExpiresAt);

internal sealed partial class World
{
    public const int StartingRating = 1000;
    public const int PollAfterMs = 1000;
    public const int MostDecks = 100;
    private static readonly TimeSpan SessionLife = TimeSpan.FromDays(30);
    private static readonly TimeSpan CodeLife = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan AttemptLife = TimeSpan.FromMinutes(10);
    private const int ResetTries = 5;
    private static readonly string[] Providers = ["google", "discord", "steam"];
    /// <summary>The tiers the game draws badges for (008 RankBadges).</summary>
    private static readonly string[] Tiers = ["Rookie", "Bronze", "Silver", "Gold", "Diamond", "Master"];

    private readonly object gate = new();
    private readonly Content content;
    private readonly EngineHost engine;
    private readonly Action<string> log;
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Session> sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Attempt> attempts = new(StringComparer.Ordinal);
    private readonly Dictionary<(string Provider, string Subject), Account> linked = new();

    public World(Content content, EngineHost engine, Action<string> log)
    {
        this.content = content;
        this.engine = engine;
        this.log = log;
    }

    public string WebUrl { get; set; } = "";

    public Content Content => content;

    public GameServer GameServer { get; set; } = null!;

    // ----- registration, verification, sign-in, reset -----

    public JsonObject Register(string username, string password, string email, string terms, string privacy)
    {
        lock (gate)
        {
            Permitted(username);
            PasswordFits(password);
            if (!Regex.IsMatch(email, @"\A[^@\s]+@[^@\s]+\.[^@\s]+\z")) throw new Refusal(WebRefusal.EmailNotPermitted);
            if (accounts.ContainsKey(username)) throw new Refusal(WebRefusal.UsernameTaken);
            if (accounts.Values.Any(each => string.Equals(each.Email, email, StringComparison.OrdinalIgnoreCase)))
                throw new Refusal(WebRefusal.EmailTaken);
            if (terms != content.Legal("terms").Version || privacy != content.Legal("privacy").Version)
                throw new Refusal(WebRefusal.AgreementOutOfDate);
            var account = NewAccount(username, email);
            SetPassword(account, password);
            account.VerifyCode = Code();
            accounts[username] = account;
            log($"[web] verification code for {username} <{email}>: {account.VerifyCode}");
            return new JsonObject { ["username"] = username, ["displayName"] = username, ["verificationRequired"] = true };
        }
    }

    public void Verify(string username, string code)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(username, out var account) || account.Verified || account.VerifyCode != code)
                throw new Refusal(WebRefusal.VerificationRefused);
            account.Verified = true;
            account.VerifyCode = null;
        }
    }

    public void ResendVerification(string username)
    {
        lock (gate)
        {
            // Nothing tells an unknown name from a known one, as a mailed code would not.
            if (!accounts.TryGetValue(username, out var account) || account.Verified) return;
            account.VerifyCode = Code();
            log($"[web] verification code for {account.Username} <{account.Email}>: {account.VerifyCode}");
        }
    }

    public JsonObject SignIn(string username, string password)
    {
        lock (gate)
        {
            if (!accounts.TryGetValue(username, out var account) || account.PasswordHash.Length == 0
                || !CryptographicOperations.FixedTimeEquals(Hash(password, account.Salt), account.PasswordHash))
                throw new Refusal(WebRefusal.InvalidCredentials);
            if (!account.Verified) throw new Refusal(WebRefusal.EmailNotVerified);
            return SessionFor(account);
        }
    }

    public void SignOut(string token)
    {
        lock (gate) sessions.Remove(token);
    }

    public void RequestReset(string email)
    {
        lock (gate)
        {
            var account = ByEmail(email);
            if (account == null) return;
            account.Reset = new ResetCode { Code = Code(), ExpiresAt = DateTimeOffset.UtcNow + CodeLife };
            log($"[web] password reset code for {account.Username} <{account.Email}>: {account.Reset.Code}");
        }
    }

    public JsonObject Reset(string email, string code, string password)
    {
        lock (gate)
        {
            var account = ByEmail(email);
            var reset = account?.Reset ?? throw new Refusal(WebRefusal.ResetCodeWrong);
            if (reset.Used) throw new Refusal(WebRefusal.ResetCodeUsed);
            if (reset.WrongTries >= ResetTries) throw new Refusal(WebRefusal.ResetCodeLocked);
            if (DateTimeOffset.UtcNow > reset.ExpiresAt) throw new Refusal(WebRefusal.ResetCodeExpired);
            if (reset.Code != code)
            {
                reset.WrongTries++;
                throw new Refusal(reset.WrongTries >= ResetTries ? WebRefusal.ResetCodeLocked : WebRefusal.ResetCodeWrong);
            }
            PasswordFits(password);
            reset.Used = true;
            SetPassword(account!, password);
            // A reset proves the mailbox, so an account still waiting for its code is verified by it.
            account!.Verified = true;
            return new JsonObject { ["username"] = account.Username };
        }
    }

    // ----- provider sign-in, answered by the stand-in itself -----

    public JsonObject BeginProvider(string provider)
    {
        lock (gate)
        {
            if (!Providers.Contains(provider)) throw new Refusal(WebRefusal.NoSuchProvider);
            var attempt = new Attempt { Id = Token(), Provider = provider, ExpiresAt = DateTimeOffset.UtcNow + AttemptLife };
            attempts[attempt.Id] = attempt;
            return new JsonObject
            {
                ["attempt"] = attempt.Id,
                ["url"] = $"{WebUrl}/auth/{provider}/authorize?attempt={Uri.EscapeDataString(attempt.Id)}",
                ["pollAfterMs"] = PollAfterMs,
                ["expiresAt"] = Instant(attempt.ExpiresAt),
            };
        }
    }

    /// <summary>The provider's own page has confirmed who is signing in: the account linked to that identity signs in,
    /// or the attempt waits for a username.</summary>
    public string ConfirmProvider(string provider, string attemptId, string subject)
    {
        lock (gate)
        {
            if (!attempts.TryGetValue(attemptId, out var attempt) || attempt.Provider != provider
                || DateTimeOffset.UtcNow > attempt.ExpiresAt)
                return "This sign-in has expired or is unknown. Start it again from the game.";
            attempt.Subject = subject;
            if (linked.TryGetValue((provider, subject), out var account))
                attempt.Token = SessionFor(account)["token"]!.GetValue<string>();
            log($"[web] {provider} confirmed `{subject}` for sign-in attempt {attemptId}");
            return $"Signed in with {provider} as {subject}. You can return to the game.";
        }
    }

    public JsonObject AttemptState(string attemptId)
    {
        lock (gate)
        {
            var attempt = attempts.GetValueOrDefault(attemptId) ?? throw new Refusal(WebRefusal.NoSuchAttempt);
            var answer = new JsonObject { ["pollAfterMs"] = PollAfterMs };
            if (attempt.Token != null && sessions.TryGetValue(attempt.Token, out var session))
            {
                answer["state"] = nameof(ProviderAttemptState.SignedIn);
                answer["token"] = session.Token;
                answer["expiresAt"] = Instant(session.ExpiresAt);
            }
            else if (attempt.Subject != null) answer["state"] = nameof(ProviderAttemptState.NeedsUsername);
            else if (DateTimeOffset.UtcNow > attempt.ExpiresAt) answer["state"] = nameof(ProviderAttemptState.Failed);
            else answer["state"] = nameof(ProviderAttemptState.Pending);
            return answer;
        }
    }

    public JsonObject ChooseUsername(string attemptId, string username)
    {
        lock (gate)
        {
            var attempt = attempts.GetValueOrDefault(attemptId) ?? throw new Refusal(WebRefusal.NoSuchAttempt);
            if (attempt.Subject == null || attempt.Token != null) throw new Refusal(WebRefusal.AttemptNotReady);
            Permitted(username);
            if (accounts.ContainsKey(username)) throw new Refusal(WebRefusal.UsernameTaken);
            var account = NewAccount(username, null);
            account.Verified = true;
            accounts[username] = account;
            linked[(attempt.Provider, attempt.Subject)] = account;
            var session = SessionFor(account);
            attempt.Token = session["token"]!.GetValue<string>();
            return session;
        }
    }

    // ----- the signed-in account -----

    /// <summary>The account a bearer token names, or the refusal every `AccountLink` route shares.</summary>
    public Account Signed(string? authorization)
    {
        lock (gate)
        {
            const string bearer = "Bearer ";
            if (authorization == null || !authorization.StartsWith(bearer, StringComparison.Ordinal)
                || !sessions.TryGetValue(authorization[bearer.Length..], out var session))
                throw new Refusal(WebRefusal.Unauthenticated);
            if (DateTimeOffset.UtcNow > session.ExpiresAt)
            {
                sessions.Remove(session.Token);
                throw new Refusal(WebRefusal.Unauthenticated);
            }
            session.Account.SeenAt = DateTimeOffset.UtcNow;
            return session.Account;
        }
    }

    public JsonObject Me(Account account)
    {
        lock (gate) return Player(account);
    }

    public JsonObject PlayerNamed(string username)
    {
        lock (gate)
            return accounts.TryGetValue(username, out var account) && account.Verified
                ? Player(account)
                : throw new Refusal(WebRefusal.NoSuchPlayer);
    }

    public JsonArray Leaderboard(int? limit)
    {
        if (limit is < 1 or > 100) throw new Refusal(WebRefusal.LimitNotPermitted);
        lock (gate)
            return new JsonArray(accounts.Values.Where(each => each.RatedDuels > 0)
                .OrderByDescending(each => each.Rating).ThenBy(each => each.Username, StringComparer.Ordinal)
                .Take(limit ?? 50).Select(each => (JsonNode)Player(each)).ToArray());
    }

    public JsonObject Inventory(Account account)
    {
        lock (gate)
        {
            var collection = new JsonObject();
            foreach (var (key, count) in engine.Collection()) collection[key] = count;
            return new JsonObject
            {
                ["runestones"] = account.Owned.Runestones,
                ["sleeves"] = Strings(account.Owned.Sleeves),
                ["playmats"] = Strings(account.Owned.Playmats),
                ["arenas"] = Strings(account.Owned.Arenas),
                ["avatars"] = Strings(account.Owned.Avatars),
                ["collection"] = collection,
            };
        }
    }

    public JsonObject WearAvatar(Account account, string avatar)
    {
        lock (gate)
        {
            if (!account.Owned.Avatars.Contains(avatar)) throw new Refusal(WebRefusal.AvatarNotOwned);
            account.Avatar = avatar;
            return Player(account);
        }
    }

    public JsonObject Decks(Account account)
    {
        lock (gate)
        {
            var answer = new JsonObject { ["decks"] = new JsonArray(account.Decks.Values.Select(deck => (JsonNode)DeckView(deck)).ToArray()) };
            if (account.ActiveDeck != null) answer["activeDeck"] = account.ActiveDeck;
            return answer;
        }
    }

    public JsonObject StoreDeck(Account account, string id, JsonObject? deck)
    {
        lock (gate)
        {
            if (deck == null || deck["id"]?.GetValueKind() != System.Text.Json.JsonValueKind.String
                || deck["id"]!.GetValue<string>() != id || !Wellformed(deck))
                throw new Refusal(WebRefusal.DeckMalformed);
            if (!account.Decks.ContainsKey(id) && account.Decks.Count >= MostDecks) throw new Refusal(WebRefusal.DeckLimitReached);
            var kept = new JsonObject
            {
                ["id"] = id,
                ["name"] = deck["name"]!.DeepClone(),
                ["mainDeck"] = deck["mainDeck"]!.DeepClone(),
                ["nexusDeck"] = deck["nexusDeck"]!.DeepClone(),
            };
            foreach (var optional in new[] { "mainFinishes", "nexusFinishes", "presentation" })
                if (deck[optional] != null) kept[optional] = deck[optional]!.DeepClone();
            account.Decks[id] = kept;
            return DeckView(kept);
        }
    }

    public void DeleteDeck(Account account, string id)
    {
        lock (gate)
        {
            if (!account.Decks.Remove(id)) throw new Refusal(WebRefusal.NoSuchDeck);
            if (account.ActiveDeck == id) account.ActiveDeck = null;
        }
    }

    public void ChooseActiveDeck(Account account, string id)
    {
        lock (gate)
        {
            if (!account.Decks.ContainsKey(id)) throw new Refusal(WebRefusal.NoSuchDeck);
            account.ActiveDeck = id;
        }
    }

    public JsonObject Population()
    {
        lock (gate)
        {
            var recently = DateTimeOffset.UtcNow - TimeSpan.FromMinutes(5);
            return new JsonObject
            {
                ["online"] = accounts.Values.Count(each => each.SeenAt > recently),
                ["inQueue"] = InQueue(),
                ["pollAfterMs"] = 5000,
            };
        }
    }

    public JsonObject Servers() =>
        new() { ["servers"] = new JsonArray(new JsonObject { ["address"] = GameServer.Address }) };

    // ----- shapes -----

    internal JsonObject Player(Account account)
    {
        var (rank, progress) = Standing(account.Rating);
        var player = new JsonObject
        {
            ["username"] = account.Username,
            ["displayName"] = account.Username,
            ["rating"] = account.Rating,
            ["rank"] = rank,
            ["progress"] = progress,
            ["ratedDuels"] = account.RatedDuels,
            ["wins"] = account.Wins,
            ["losses"] = account.Losses,
            ["draws"] = account.Draws,
        };
        if (account.Avatar != null) player["avatar"] = account.Avatar;
        return player;
    }

    /// <summary>The rank a rating stands at — each tier four divisions of fifty points, from 800 — and the way to
    /// the next one.</summary>
    internal static (JsonObject Rank, JsonObject Progress) Standing(int rating)
    {
        const int floor = 800, step = 50;
        int steps = Tiers.Length * 4;
        int at = Math.Clamp((rating - floor) / step, 0, steps - 1);
        var progress = new JsonObject { ["from"] = floor + at * step };
        if (at + 1 < steps)
        {
            progress["next"] = RankAt(at + 1);
            progress["to"] = floor + (at + 1) * step;
        }
        return (RankAt(at), progress);
    }

    private static JsonObject RankAt(int step) => new() { ["tier"] = Tiers[step / 4], ["division"] = 4 - step % 4 };

    private JsonObject DeckView(JsonObject deck)
    {
        var view = (JsonObject)deck.DeepClone();
        view["legal"] = engine.Legal(Strings(deck["mainDeck"]), Strings(deck["nexusDeck"]));
        return view;
    }

    private static bool Wellformed(JsonObject deck) =>
        deck["name"]?.GetValueKind() == System.Text.Json.JsonValueKind.String
        && deck["mainDeck"] is JsonArray main && main.All(card => card?.GetValueKind() == System.Text.Json.JsonValueKind.String)
        && deck["nexusDeck"] is JsonArray nexus && nexus.All(card => card?.GetValueKind() == System.Text.Json.JsonValueKind.String);

    internal static List<string> Strings(JsonNode? list) =>
        list is JsonArray array ? array.Select(each => each!.GetValue<string>()).ToList() : [];

    private static JsonArray Strings(IEnumerable<string> values) => new(values.Select(value => (JsonNode)value).ToArray());

    internal static string Instant(DateTimeOffset at) => at.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture);

    private Account NewAccount(string username, string? email)
    {
        var starter = content.Starter();
        return new Account { Username = username, Email = email, Owned = starter };
    }

    private Account? ByEmail(string email) =>
        accounts.Values.FirstOrDefault(each => string.Equals(each.Email, email, StringComparison.OrdinalIgnoreCase));

    private JsonObject SessionFor(Account account)
    {
        var session = new Session(Token(), account, DateTimeOffset.UtcNow + SessionLife);
        sessions[session.Token] = session;
        account.SeenAt = DateTimeOffset.UtcNow;
        return new JsonObject { ["token"] = session.Token, ["expiresAt"] = Instant(session.ExpiresAt) };
    }

    private static void Permitted(string username)
    {
        if (!Regex.IsMatch(username, @"\A[A-Za-z0-9_]{3,20}\z")) throw new Refusal(WebRefusal.UsernameNotPermitted);
    }

    private static void PasswordFits(string password)
    {
        if (password.Length < 8) throw new Refusal(WebRefusal.PasswordTooShort);
        if (password.Length > 128) throw new Refusal(WebRefusal.PasswordTooLong);
    }

    private static void SetPassword(Account account, string password)
    {
        account.Salt = RandomNumberGenerator.GetBytes(16);
        account.PasswordHash = Hash(password, account.Salt);
    }

    private static byte[] Hash(string password, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(password, salt, 10_000, HashAlgorithmName.SHA256, 32);

    internal static string Code() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", System.Globalization.CultureInfo.InvariantCulture);

    internal static string Token() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(24)).Replace('+', '-').Replace('/', '_');
}
