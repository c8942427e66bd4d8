using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Badlands.Client.Wire;

namespace Badlands.ServerClient;

/// <summary>
/// One connection to a Badlands server: send an envelope, receive a response, over and over, on one connection
/// (see <c>spec/PROTOCOL.md</c> — "One channel, one request at a time").
/// </summary>
/// <remarks>
/// <b>Any failure of an exchange</b> — a request that timed out, a stream that broke, a server that closed the
/// connection — fails the connection for good: it cannot say whether the server received the request, so
/// every later request reports that same failure.
/// </remarks>
public sealed class ServerLink : IDisposable
{
    /// <summary>How long a connection attempt is given before saying the server is not there.</summary>
    /// <remarks>Connecting to a closed port fails within a second, so this is for an address that neither
    /// answers nor refuses — a dead machine, a firewall that drops rather than rejects.</remarks>
    public static readonly TimeSpan ConnectTimeout = System.TimeSpan.FromSeconds(10);

    /// <summary>
    /// How long one exchange may take — generous, but not forever, because a question that never comes back
    /// is a window that hangs.
    /// </summary>
    public static readonly TimeSpan ExchangeTimeout = System.TimeSpan.FromSeconds(20);

    /// <summary>
    /// How long an exchange that is <i>taking</i> a seat may take (<c>spec/variants/turn-order-win.md</c>).
    /// </summary>
    public static readonly TimeSpan SeatTakingTimeout = System.TimeSpan.FromSeconds(30);

    private const string Closed = "this connection to the server has been closed";

    private readonly TcpClient socket;
    private readonly StreamReader input;
    private readonly StreamWriter output;
    private readonly object exchange = new();
    private volatile bool closed;

    /// <summary>When the exchange now in flight was put on the wire, in <see cref="Stopwatch"/> ticks — or zero
    /// when nothing is in flight.</summary>
    private long askedAt;

    private string? failed;

    private ServerLink(TcpClient socket)
    {
        this.socket = socket;
        NetworkStream stream = socket.GetStream();
        UTF8Encoding encoding = new(false);
        input = new StreamReader(stream, encoding);
        output = new StreamWriter(stream, encoding);
    }

    /// <summary>How many bytes the server has said over this connection, framing included.</summary>
    public long BytesIn { get; private set; }

    /// <summary>How many bytes this client has said over this connection, framing included.</summary>
    public long BytesOut { get; private set; }

    /// <summary>How many request/response exchanges have crossed this connection.</summary>
    public int Exchanges { get; private set; }

    /// <summary>How long the exchange now in flight has gone without an answer — <see cref="TimeSpan.Zero"/>
    /// when nothing is in flight.</summary>
    public TimeSpan Outstanding
    {
        get
        {
            long since = Volatile.Read(ref askedAt);
            return since == 0 ? TimeSpan.Zero : TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - since) / (double)Stopwatch.Frequency);
        }
    }

    /// <summary>Opens a connection to the server at an address.</summary>
    public static ServerLink Connect(ServerAddress address)
    {
        if (address is null) throw new ArgumentNullException(nameof(address));
        TcpClient client = new();
        Task pending = client.ConnectAsync(address.Host, address.Port);
        // WaitAny returns -1 on timeout; the pending connect keeps running after the client is
        // disposed.
        if (Task.WaitAny([pending], ConnectTimeout) < 0)
        {
            // The continuation only reads the abandoned task's exception, so a connect that fails
            // after being given up on is not reported as an unobserved task exception.
            _ = pending.ContinueWith(
                static (Task abandoned) => abandoned.Exception,
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnRanToCompletion,
                TaskScheduler.Default);
            client.Dispose();
            throw new ServerUnreachableException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "nothing at {0} accepted a connection within {1}", address, Seconds(ConnectTimeout)));
        }
        try
        {
            // GetResult rethrows the original SocketException, not an AggregateException, so the
            // catch below can match it.
            pending.GetAwaiter().GetResult();
        }
        catch (SocketException exception)
        {
            client.Dispose();
            throw new ServerUnreachableException(string.Format(System.Globalization.CultureInfo.InvariantCulture, "nothing answered at {0}: {1}", address, exception.Message), exception);
        }
        return new ServerLink(client);
    }

    /// <summary>
    /// Sends one request and returns the response — allowing more time when the request takes a seat.
    /// </summary>
    public ServerResponse Ask(ServerRequest request)
    {
        string line = ServerJson.Encode(request);
        // The patience is set on the socket as milliseconds: 20 s becomes 20000, 30 s becomes
        // 30000.
        int patience = (int)(TakesASeat(request) ? SeatTakingTimeout : ExchangeTimeout).TotalMilliseconds;
        string received;
        // One lock covers write and read, so two callers cannot interleave their lines or take
        // each other's answers.
        lock (exchange)
        {
            // A link that already failed repeats its first reason and does not touch the disposed
            // socket again.
            string? reason = failed;
            if (reason is not null) throw new ServerUnreachableException(reason);
            if (closed) throw Fail(Closed, null);
            Volatile.Write(ref askedAt, Stopwatch.GetTimestamp());
            try
            {
                socket.SendTimeout = patience;
                socket.ReceiveTimeout = patience;
                output.Write(line);
                output.Write('\n');
                output.Flush();
                received = input.ReadLine() ?? throw Fail("the server closed the connection without answering", null);
            }
            catch (Exception exception) when (closed && exception is not ServerUnreachableException)
            {
                throw Fail(Closed, exception);
            }
            catch (IOException exception)
            {
                // The socket's own timeout surfaces as an IOException whose cause is a timed-out
                // SocketException.
                SocketException? cause = exception.InnerException as SocketException;
                throw Fail(cause is { SocketErrorCode: SocketError.TimedOut } ? "the server did not answer within " + Seconds(System.TimeSpan.FromMilliseconds(patience)) : "the connection to the server failed: " + exception.Message, exception);
            }
            catch (ObjectDisposedException exception)
            {
                throw Fail(Closed, exception);
            }
            finally
            {
                // Reset even on failure, so Outstanding reads zero once no exchange is in flight.
                Volatile.Write(ref askedAt, 0);
            }

            // The +1 counts the '\n' framing byte on each side; a 40-byte line is counted as 41.
            BytesOut += Encoding.UTF8.GetByteCount(line) + 1;
            BytesIn += Encoding.UTF8.GetByteCount(received) + 1;
            Exchanges++;
        }

        // Decoding happens outside the lock. A malformed answer raises ServerProtocolException
        // without failing the connection, since the line has already been fully read.
        return ServerJson.Decode(received);
    }

    /// <summary>Records that this connection is gone for good, and why, and closes it.</summary>
    /// <remarks>
    /// Every later exchange reports this same reason rather than a fresh failure of its own.
    /// </remarks>
    private ServerUnreachableException Fail(string reason, Exception? cause)
    {
        // Set before the socket is disposed, so the next Ask reports this reason rather than a
        // disposal error.
        failed = reason;
        socket.Dispose();
        return cause is null ? new ServerUnreachableException(reason) : new ServerUnreachableException(reason, cause);
    }

    /// <summary>Whether a request is one of those that take a seat at a match, and so must be allowed the
    /// patience one needs (<c>spec/PROTOCOL.md</c> "Filling its seats").</summary>
    private static bool TakesASeat(ServerRequest request) => request is ServerRequest.RedeemSeat or ServerRequest.CreateMatch or ServerRequest.JoinMatch;

    /// <summary>A duration written the way a player would say it — seconds, to one place.</summary>
    private static string Seconds(TimeSpan span) => span.TotalSeconds.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " s";

    /// <summary>
    /// Reads the whole card catalogue over this connection.
    /// </summary>
    public CardCatalogue Catalogue()
    {
        ServerResponse reply = Ask(new ServerRequest.Catalogue());
        return reply switch
        {
            ServerResponse.Catalogued catalogued => catalogued.Catalogue,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "a catalogue"),
        };
    }

    /// <summary>
    /// Takes a seat at a new match (<paramref name="match"/> is null) or at one that already exists, returning
    /// what was taken (<c>spec/PROTOCOL.md</c> "Filling its seats").
    /// </summary>
    public ServerResponse.Seated Seat(long? match, SeatRequest seat)
    {
        ServerResponse reply = Ask(match is null ? new ServerRequest.CreateMatch { Seat = seat } : new ServerRequest.JoinMatch { Match = match.Value, Seat = seat });
        return reply switch
        {
            ServerResponse.Seated seated => seated,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "a seat"),
        };
    }

    /// <summary>
    /// Redeems a seat ticket over this connection.
    /// </summary>
    /// <param name="ticket">The seat's ticket, as it was sent.</param>
    /// <param name="decklist">The seat's decklist.</param>
    /// <param name="cardSetFingerprint">The fingerprint of the card set this program was built from.</param>
    /// <param name="sleeve">The sleeve the card backs bear.</param>
    public ServerResponse.Seated RedeemSeat(string ticket, DecklistDocument decklist, string cardSetFingerprint, string sleeve)
    {
        ServerResponse reply = Ask(new ServerRequest.RedeemSeat { Ticket = ticket, Decklist = decklist, CardSetFingerprint = cardSetFingerprint, Sleeve = sleeve });
        return reply switch
        {
            ServerResponse.Seated seated => seated,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "a seat"),
        };
    }

    /// <summary>
    /// Asks who holds each of the match's seats (<c>spec/PROTOCOL.md</c> "Getting up").
    /// </summary>
    public ServerResponse.Seating Seats()
    {
        ServerResponse reply = Ask(new ServerRequest.MatchSeats());
        return reply switch
        {
            ServerResponse.Seating seating => seating,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "who is sitting at this match"),
        };
    }

    /// <summary>Rolls the coin that decides who acts first (<c>spec/variants/turn-order-win.md</c>).</summary>
    public ServerResponse.Tossed Toss() => Tossing(new ServerRequest.CoinToss());

    /// <summary>Calls the toss — heads or tails (<c>spec/variants/call-the-toss.md</c>).</summary>
    public ServerResponse.Tossed CallCoin(CoinFace face) => Tossing(new ServerRequest.CallCoin { Face = face });

    private ServerResponse.Tossed Tossing(ServerRequest request)
    {
        ServerResponse reply = Ask(request);
        return reply switch
        {
            ServerResponse.Tossed tossed => tossed,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "the coin toss"),
        };
    }

    /// <summary>Watches a running match under a spectator seat rather than a player one — the whole table,
    /// observable, never steerable (<c>spec/PROTOCOL.md</c> "Matchmaking").</summary>
    /// <param name="match">The running match's own number.</param>
    /// <returns>What the server granted.</returns>
    public ServerResponse.Watching Watch(long match)
    {
        ServerResponse reply = Ask(new ServerRequest.WatchMatch { Match = match });
        return reply switch
        {
            ServerResponse.Watching watching => watching,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, "a watch"),
        };
    }

    /// <summary>
    /// Asks the server for a watched match's view, as the spectator seat this connection holds.
    /// </summary>
    /// <param name="request">The request's own body, built by the caller.</param>
    /// <returns>The response's own body.</returns>
    public JsonNode Spectate(JsonNode request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        return Played(request, "a spectator view");
    }

    /// <summary>Sends one request to the duel this carrier is seated at (<c>spec/PROTOCOL.md</c>) — its body is
    /// exactly what a local client would say, and the answer is exactly what it would get back.</summary>
    public string Play(string request)
    {
        if (request is null) throw new ArgumentNullException(nameof(request));
        JsonNode inner = JsonNode.Parse(request) ?? throw new ServerProtocolException("a request put to a duel is a JSON document, and this one is not: " + request);
        JsonNode answer = Played(inner, "a duel's answer");
        return answer.ToJsonString();
    }

    /// <summary>
    /// The body of one <see cref="ServerRequest.Play"/> exchange and what it answered with — shared by a
    /// player's duel messages and a watcher's view requests.
    /// </summary>
    private JsonNode Played(JsonNode request, string asked)
    {
        ServerResponse reply = Ask(new ServerRequest.Play { Request = request });
        return reply switch
        {
            ServerResponse.Played played => played.Response,
            ServerResponse.Refused refused => throw new ServerRefusedException(refused.Rule, refused.Detail),
            _ => throw Unexpected(reply, asked),
        };
    }

    /// <summary>
    /// Closes the connection, breaking off any exchange in flight.
    /// </summary>
    public void Dispose()
    {
        // closed is set before the socket is disposed, so a read that breaks as a result sees
        // closed already true and reports Closed.
        closed = true;
        socket.Dispose();
    }

    /// <summary>The exception for an answer the protocol does not permit for the request that asked — the
    /// server failing its own contract, which a caller cannot fix by asking again.</summary>
    public static ServerProtocolException Unexpected(ServerResponse answered, string asked) => new("this program asked for " + asked + " and the server answered " + answered.GetType().Name);
}

/// <summary>An address a server is reachable at — there is no default address or port
/// (<c>spec/PROTOCOL.md</c>), so a caller must say where to.</summary>
public sealed record ServerAddress(string Host, int Port)
{
    private const int MaximumPort = 65535;

    /// <summary>Reads <c>host:port</c>, or refuses with <see langword="null"/> when there is no host or no
    /// valid port.</summary>
    public static ServerAddress? Parse(string text)
    {
        if (text is null) throw new ArgumentNullException(nameof(text));
        int colon = text.LastIndexOf(':');
        // LastIndexOf takes the final colon, so only the text after it is read as the port. A
        // colon at the start (no host) or at the end (no port) is refused.
        if (colon <= 0 || colon == text.Length - 1) return null;
        // Ports are 1 to 65535; zero and negative numbers are refused.
        return int.TryParse(text.AsSpan(colon + 1), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out int port) && port is > 0 and <= MaximumPort
            ? new ServerAddress(text[..colon], port)
            : null;
    }

    /// <inheritdoc />
    public override string ToString() => Host + ":" + Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

/// <summary>
/// Nothing was reachable at the address — which for an offline desktop app is the normal case of a server
/// that is not running, not an exceptional one, and is worth saying plainly rather than as a stack trace.
/// </summary>
public sealed class ServerUnreachableException : Exception
{
    /// <inheritdoc />
    public ServerUnreachableException(string message)
        : base(message)
    {
    }

    /// <inheritdoc />
    public ServerUnreachableException(string message, Exception inner)
        : base(message, inner)
    {
    }
}
