using System;
using System.Threading;

namespace Badlands.ServerClient;

/// <summary>
/// A background thread that keeps asking the server who is seated at the match, so that a connection which
/// has stopped answering is noticed while the player is thinking.
/// </summary>
/// <remarks>
/// The server refusing the question does not stop the beat; any other failure stops it, and is reported
/// once, unless the beat has already been stopped.
/// </remarks>
public sealed class LinkPulse : IDisposable
{
    /// <summary>How often who is sitting at the match is asked.</summary>
    public static readonly TimeSpan Interval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// How long a silent server is tolerated before it counts as gone.
    /// </summary>
    public static readonly TimeSpan ServerSilence = TimeSpan.FromSeconds(15);

    private readonly ServerLink link;
    private readonly Action<Exception>? lost;

    // The flags the thread and this object share are kept under this lock.
    private readonly object gate = new();
    private bool stopped;
    private bool probing;
    /// <summary>
    /// Volatile because the beat thread writes these and other threads read them without taking the
    /// gate.
    /// </summary>
    private volatile ServerResponse.Seating? seating;
    private volatile Exception? failure;

    private LinkPulse(ServerLink link, Action<Exception>? lost)
    {
        this.link = link;
        this.lost = lost;
    }

    /// <summary>Who is seated at the match's seats, as of the last answer — null before any.</summary>
    public ServerResponse.Seating? Seating => seating;

    /// <summary>Why the beat has given up, if it has — the server refusing is not one of those reasons.</summary>
    public Exception? Failure => failure;

    /// <summary>Starts the beat over a link, in the background, on its own thread.</summary>
    public static LinkPulse Start(ServerLink link) => Start(link, null);

    /// <summary>
    /// Starts the beat, telling the caller — once — when the server stops being there to be asked, rather than
    /// leaving the player to find out when they click something and nothing happens.
    /// </summary>
    public static LinkPulse Start(ServerLink link, Action<Exception>? lost)
    {
        if (link is null) throw new ArgumentNullException(nameof(link));
        LinkPulse pulse = new(link, lost);
        // A background thread does not keep the process alive if Dispose is never called.
        Thread thread = new(pulse.Beat)
        {
            IsBackground = true,
            Name = "badlands-link-pulse",
        };
        thread.Start();
        return pulse;
    }

    /// <summary>Stops asking.</summary>
    public void Dispose()
    {
        lock (gate)
        {
            stopped = true;
            Monitor.PulseAll(gate);
        }
    }

    /// <summary>
    /// A beat now, rather than when the timer next comes round.
    /// </summary>
    public void Probe()
    {
        lock (gate)
        {
            probing = true;
            Monitor.PulseAll(gate);
        }
    }

    private void Beat()
    {
        for (;;)
        {
            try
            {
                // The value is replaced only on an answer, so a refusal leaves the last known
                // seating in place.
                seating = link.Seats();
            }
            catch (ServerRefusedException)
            {
                // The server still answers, which is all a presence can mean.
            }
            catch (Exception exception)
            {
                // The stopped check and the write of failure happen under the gate, so a Dispose
                // that has already returned never sees a failure or a callback arrive after it.
                bool report;
                lock (gate)
                {
                    report = !stopped;
                    if (report) failure = exception;
                }
                // Only news while the caller still wants to know.
                if (report) lost?.Invoke(exception);
                // Any failure other than a refusal ends the thread, because ServerLink fails the
                // connection for good and every later question would report the same thing.
                return;
            }

            lock (gate)
            {
                // The wait is skipped when a probe was asked for or the beat was stopped while the
                // last question was out, so neither request is lost if its pulse came before this
                // wait began.
                if (!stopped && !probing) Monitor.Wait(gate, Interval);
                // Cleared after the wait so a probe asked for during the wait costs one beat, not
                // two.
                probing = false;
                if (stopped) return;
            }
        }
    }
}

/// <summary>
/// One duel spoken over one seated carrier's own connection, for exactly as long as that connection lasts
/// (<c>spec/PROTOCOL.md</c> "Request/response" — the "Filling its seats" section).
/// </summary>
/// <remarks>
/// The server opens the duel once the seats are filled, so the first message over this channel is answered
/// here rather than sent: it must be the <see cref="SeatDocument"/>, and its answer names the match as the
/// opened duel. Every later message goes to the server unchanged.
/// </remarks>
public sealed class SeatedDuelChannel : Client.Session.IDuelChannel, IDisposable
{
    private readonly ServerLink link;

    private bool opened;

    private SeatedDuelChannel(ServerLink link, long match, Client.Wire.PlayerId seat)
    {
        this.link = link;
        Match = match;
        Seat = seat;
        // The document is built once here and compared ordinally, so a caller must send back this
        // exact string, not an equal JSON with different spacing or key order.
        SeatDocument = new System.Text.Json.Nodes.JsonObject
        {
            ["match"] = match,
            ["seat"] = seat.ToString(),
        }.ToJsonString();
    }

    /// <summary>The match this seat belongs to.</summary>
    public long Match { get; }

    /// <summary>The seat this carrier speaks for, as the server assigned it.</summary>
    public Client.Wire.PlayerId Seat { get; }

    /// <summary>The document naming this match and seat, which the first message over the channel must
    /// repeat exactly.</summary>
    public string SeatDocument { get; }

    /// <summary>
    /// Takes a seat at a new match, or at <paramref name="match"/> when one is given, over a link.
    /// </summary>
    /// <param name="link">The connection to the server.</param>
    /// <param name="account">The account taking the seat.</param>
    /// <param name="decklist">The seat's decklist.</param>
    /// <param name="fingerprint">The fingerprint of the card set this program was built from.</param>
    /// <param name="sleeve">The sleeve the card backs bear.</param>
    /// <param name="playmat">The playmat behind this seat's cards.</param>
    /// <param name="arena">The arena art shown behind the table.</param>
    /// <param name="match">The existing match to join, or null for a new one.</param>
    /// <returns>The seat.</returns>
    public static SeatedDuelChannel Take(ServerLink link, string account, DecklistDocument decklist, string fingerprint, string sleeve, string playmat, string arena, long? match)
    {
        if (link is null) throw new ArgumentNullException(nameof(link));
        ServerResponse.Seated seated = link.Seat(match, new SeatRequest
        {
            Account = account,
            Decklist = decklist,
            CardSetFingerprint = fingerprint,
            Sleeve = sleeve,
            Playmat = playmat,
            Arena = arena,
        });
        return new SeatedDuelChannel(link, seated.Match, seated.Seat);
    }

    /// <summary>
    /// A carrier redeeming the ticket it was sent (<c>spec/PROTOCOL.md</c>).
    /// </summary>
    /// <param name="link">The connection to the server.</param>
    /// <param name="ticket">The seat's ticket, as it was sent.</param>
    /// <param name="decklist">The seat's decklist.</param>
    /// <param name="fingerprint">The fingerprint of the card set this program was built from.</param>
    /// <param name="sleeve">The sleeve the card backs bear.</param>
    /// <returns>The seat.</returns>
    public static SeatedDuelChannel Redeem(ServerLink link, string ticket, DecklistDocument decklist, string fingerprint, string sleeve)
    {
        if (link is null) throw new ArgumentNullException(nameof(link));
        ServerResponse.Seated seated = link.RedeemSeat(ticket, decklist, fingerprint, sleeve);
        return new SeatedDuelChannel(link, seated.Match, seated.Seat);
    }

    /// <summary>
    /// Completes one request over this seat's connection and returns the response — the first one answered
    /// here, since the server has already opened the duel.
    /// </summary>
    /// <param name="message">The request.</param>
    public string Exchange(string message)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        // Only the first call is answered locally; this flag is not locked, so Exchange is meant
        // to be called from one thread at a time.
        if (!opened)
        {
            opened = true;
            return Opening(message);
        }
        return link.Play(message);
    }

    /// <summary>Releases the connection.</summary>
    public void Dispose() => link.Dispose();

    /// <summary>
    /// What this carrier's connection has carried so far, in words.
    /// </summary>
    /// <returns>The bytes in and out and the number of exchanges, as the link counts them.</returns>
    public string Cost() => link.BytesIn.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes in, " + link.BytesOut.ToString(System.Globalization.CultureInfo.InvariantCulture) + " bytes out over " + link.Exchanges.ToString(System.Globalization.CultureInfo.InvariantCulture) + " exchanges";

    /// <summary>
    /// The notification that opens a duel over a seated carrier, in place of the opening the server never
    /// needs to be sent (<c>spec/PROTOCOL.md</c> "Filling its seats").
    /// </summary>
    private string Opening(string message)
    {
        // The first message must be the seat document, character for character.
        if (!string.Equals(message, SeatDocument, StringComparison.Ordinal))
        {
            throw new ServerProtocolException("the first message over a seated carrier is its own SeatDocument, because the server opened this duel and there is no opening document to send. This one was: " + message);
        }

        // The duel is reported under the match number, since the server opened the duel for this
        // match.
        return new System.Text.Json.Nodes.JsonObject
        {
            ["type"] = "DuelOpened",
            ["duel"] = Match,
        }.ToJsonString();
    }
}
