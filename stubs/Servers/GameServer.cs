// Stands in for the game's servers: the game server — a TCP listener speaking one JSON line each way
// (`ServerRequest` / `ServerResponse`), seating players from web tickets or CreateMatch/JoinMatch, and a clock that
// fills empty seats with the engine's bot, ends abandoned seats and hands finished duels to the web side.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Badlands.Client.Wire;
using Badlands.ServerClient;
using Badlands.WebClient;

namespace Badlands.Servers;

/// <summary>Where an account sits: its match, seat, whether the seat is taken yet, and who sits opposite.</summary>
internal sealed record SeatHeld(long Match, PlayerId Seat, bool Taken, string? Opponent);

/// <summary>A running match as the live dashboard lists it.</summary>
internal sealed record LiveMatch(long Match, DateTimeOffset StartedAt, IReadOnlyList<(PlayerId Seat, string Account, int Hp)> Seats);

/// <summary>A request envelope, as 002's ServerEnvelope writes it.</summary>
internal sealed record Envelope
{
    public required int Version { get; init; }
    public required ServerRequest Request { get; init; }
}

internal sealed class GameServer : IDisposable
{
    public const int Version = 19;
    private static readonly TimeSpan TicketLife = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(200);

    private readonly TcpListener listener;
    private readonly World world;
    private readonly EngineHost engine;
    private readonly Action<string> log;
    private readonly object gate = new();
    private readonly Dictionary<long, Match> matches = new();
    private readonly Dictionary<string, (Match Match, PlayerId Seat, DateTimeOffset ExpiresAt)> tickets = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource stopping = new();
    private long lastMatch;

    private GameServer(TcpListener listener, World world, EngineHost engine, TimeSpan botAfter, Action<string> log)
    {
        this.listener = listener;
        this.world = world;
        this.engine = engine;
        this.log = log;
        BotAfter = botAfter;
    }

    public TimeSpan BotAfter { get; }

    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public string Address => "127.0.0.1:" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);

    internal World World => world;

    internal EngineHost Engine => engine;

    internal Action<string> Log => log;

    public static GameServer Start(IPEndPoint endpoint, World world, EngineHost engine, TimeSpan botAfter, Action<string> log)
    {
        var listener = new TcpListener(endpoint);
        listener.Start();
        var server = new GameServer(listener, world, engine, botAfter, log);
        new Thread(server.Accepting) { IsBackground = true, Name = "game server" }.Start();
        new Thread(server.Clock) { IsBackground = true, Name = "game server clock" }.Start();
        log("[game] listening on " + server.Address);
        return server;
    }

    public void Dispose()
    {
        stopping.Cancel();
        listener.Stop();
        List<Match> all;
        lock (gate) all = matches.Values.ToList();
        foreach (var match in all) match.Dispose();
    }

    // ----- what the web side asks -----

    public long OpenTicketed(string one, string two, bool rated)
    {
        lock (gate)
        {
            var match = new Match(this, ++lastMatch, rated);
            match.Reserve(PlayerId.One, one);
            match.Reserve(PlayerId.Two, two);
            matches[match.Id] = match;
            return match.Id;
        }
    }

    /// <summary>A ticket for a seat: the one still held when it has most of its life left, else a fresh one.</summary>
    public (string Ticket, DateTimeOffset ExpiresAt) Ticket(long match, PlayerId seat)
    {
        lock (gate)
        {
            var now = DateTimeOffset.UtcNow;
            foreach (var (ticket, held) in tickets)
                if (held.Match.Id == match && held.Seat == seat && held.ExpiresAt - now > TicketLife / 2) return (ticket, held.ExpiresAt);
            string fresh = World.Token();
            tickets[fresh] = (matches[match], seat, now + TicketLife);
            return (fresh, now + TicketLife);
        }
    }

    public SeatHeld? SeatOf(string account)
    {
        List<Match> all;
        lock (gate) all = matches.Values.ToList();
        return all.Select(match => match.HeldBy(account)).FirstOrDefault(held => held != null);
    }

    public IReadOnlyList<LiveMatch> LiveMatches()
    {
        List<Match> all;
        lock (gate) all = matches.Values.ToList();
        return all.Select(match => match.Live()).Where(live => live != null).ToList()!;
    }

    // ----- connections -----

    private void Accepting()
    {
        while (!stopping.IsCancellationRequested)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) when (stopping.IsCancellationRequested) { return; }
            catch (SocketException) { continue; }
            new Thread(() => Serve(client)) { IsBackground = true, Name = "game connection" }.Start();
        }
    }

    private void Serve(TcpClient client)
    {
        var connection = new Connection(this);
        try
        {
            using (client)
            {
                var stream = client.GetStream();
                var encoding = new UTF8Encoding(false);
                using var input = new StreamReader(stream, encoding);
                using var output = new StreamWriter(stream, encoding) { NewLine = "\n" };
                string? line;
                while ((line = input.ReadLine()) != null)
                {
                    var answer = connection.Answer(line);
                    output.Write(JsonSerializer.Serialize(answer, EngineHost.Wire));
                    output.Write('\n');
                    output.Flush();
                }
            }
        }
        catch (IOException) { }
        catch (ObjectDisposedException) { }
        finally
        {
            connection.Closed();
        }
    }

    // ----- seats, asked for over a connection -----

    internal Match Create()
    {
        lock (gate)
        {
            var match = new Match(this, ++lastMatch, rated: false);
            matches[match.Id] = match;
            return match;
        }
    }

    internal Match? Find(long id)
    {
        lock (gate) return matches.GetValueOrDefault(id);
    }

    internal (Match Match, PlayerId Seat)? Redeem(string ticket)
    {
        lock (gate)
            return tickets.TryGetValue(ticket, out var held) && held.ExpiresAt > DateTimeOffset.UtcNow
                ? (held.Match, held.Seat)
                : null;
    }

    /// <summary>The server's clock: bots fill and play seats, dropped seats run out, finished duels are handed on.</summary>
    private void Clock()
    {
        while (!stopping.Token.WaitHandle.WaitOne(Tick))
        {
            List<Match> all;
            lock (gate)
            {
                all = matches.Values.ToList();
                foreach (var (ticket, held) in tickets.ToList())
                    if (held.ExpiresAt < DateTimeOffset.UtcNow) tickets.Remove(ticket);
            }
            foreach (var match in all)
            {
                try
                {
                    if (match.Beat()) lock (gate) matches.Remove(match.Id);
                }
                catch (Exception failure)
                {
                    log($"[game] match {match.Id}: {failure.Message}");
                }
            }
        }
    }

    internal static ServerResponse Refused(ServerRule rule, string detail) => new ServerResponse.Refused { Rule = rule, Detail = detail };
}

/// <summary>One connection's conversation: what it holds (a seat or a watch) and the answer to each line.</summary>
internal sealed class Connection(GameServer server)
{
    private Match? match;
    private PlayerId? seat;
    private bool watching;

    public ServerResponse Answer(string line)
    {
        Envelope envelope;
        try
        {
            envelope = JsonSerializer.Deserialize<Envelope>(line, EngineHost.Wire) ?? throw new JsonException("a bare null");
        }
        catch (JsonException unreadable)
        {
            return GameServer.Refused(ServerRule.UnsupportedVersion, "this server reads protocol version " + GameServer.Version + " requests, and this line is not one: " + unreadable.Message);
        }
        if (envelope.Version != GameServer.Version)
            return GameServer.Refused(ServerRule.UnsupportedVersion, "this server speaks version " + GameServer.Version + ", not " + envelope.Version);
        return envelope.Request switch
        {
            ServerRequest.Catalogue => new ServerResponse.Catalogued { Catalogue = server.Engine.Catalogue },
            ServerRequest.CreateMatch create => Sit(create.Seat.CardSetFingerprint, () => server.Create(), null, create.Seat),
            ServerRequest.JoinMatch join => Sit(join.Seat.CardSetFingerprint, () => server.Find(join.Match), null, join.Seat),
            ServerRequest.RedeemSeat redeem => Redeem(redeem),
            ServerRequest.WatchMatch watch => Watch(watch.Match),
            _ when match == null => GameServer.Refused(ServerRule.SeatEnded, "this connection holds no seat and watches no match"),
            ServerRequest.MatchSeats => match.Seating(),
            ServerRequest.CoinToss => match.Toss(),
            ServerRequest.CallCoin call => seat is { } mine ? match.Call(mine, call.Face) : GameServer.Refused(ServerRule.NotYourTurn, "a watcher does not call the coin"),
            ServerRequest.Play play => match.Play(seat, play.Request),
            _ => GameServer.Refused(ServerRule.UnsupportedVersion, "this server does not know that request"),
        };
    }

    private ServerResponse Sit(string fingerprint, Func<Match?> which, PlayerId? wanted, SeatRequest request)
    {
        if (fingerprint != server.Engine.Fingerprint)
            return GameServer.Refused(ServerRule.CardSetMismatch, "this server serves the card set with fingerprint " + server.Engine.Fingerprint);
        if (match != null) return GameServer.Refused(ServerRule.ServerFull, "this connection already holds match " + match.Id);
        var found = which();
        if (found == null) return GameServer.Refused(ServerRule.SeatEnded, "there is no such match on this server");
        var taken = found.Take(this, request.Account, wanted, request.Decklist, request.Sleeve, request.Playmat, request.Arena);
        return Seated(found, taken);
    }

    private ServerResponse Redeem(ServerRequest.RedeemSeat redeem)
    {
        if (redeem.CardSetFingerprint != server.Engine.Fingerprint)
            return GameServer.Refused(ServerRule.CardSetMismatch, "this server serves the card set with fingerprint " + server.Engine.Fingerprint);
        if (match != null) return GameServer.Refused(ServerRule.ServerFull, "this connection already holds match " + match.Id);
        if (server.Redeem(redeem.Ticket) is not { } held) return GameServer.Refused(ServerRule.SeatEnded, "that ticket is unknown or has expired");
        var taken = held.Match.Take(this, null, held.Seat, redeem.Decklist, redeem.Sleeve, null, null);
        return Seated(held.Match, taken);
    }

    private ServerResponse Seated(Match found, (PlayerId? Seat, ServerResponse? Refusal) taken)
    {
        if (taken.Seat is not { } sat) return taken.Refusal!;
        match = found;
        seat = sat;
        return new ServerResponse.Seated { Match = found.Id, Seat = sat };
    }

    private ServerResponse Watch(long id)
    {
        if (match != null) return GameServer.Refused(ServerRule.ServerFull, "this connection already holds match " + match.Id);
        var found = server.Find(id);
        if (found == null || found.Ended) return GameServer.Refused(ServerRule.SeatEnded, "there is no such match running on this server");
        if (!found.Watch()) return GameServer.Refused(ServerRule.ServerStarting, "that match has not started yet");
        match = found;
        watching = true;
        return new ServerResponse.Watching();
    }

    public void Closed()
    {
        if (match == null) return;
        if (watching) match.Unwatch();
        else if (seat is { } mine) match.Left(this, mine);
    }
}
