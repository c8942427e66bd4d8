using System;
using System.Text.Json.Nodes;

namespace Badlands.ServerClient;

/// <summary>
/// One watched duel spoken over a watcher's own connection: the counterpart of <see cref="SeatedDuelChannel"/>
/// for a connection that holds no seat.
/// </summary>
/// <remarks>
/// As with a seat, the server already runs the duel, so the first message is answered here and must be the
/// <see cref="WatchDocument"/>. Every later message goes to the server as a spectator request.
/// </remarks>
public sealed class WatchingDuelChannel : Client.Session.IDuelChannel, IDisposable
{
    private readonly ServerLink link;

    private bool opened;

    private WatchingDuelChannel(ServerLink link, long match)
    {
        this.link = link;
        Match = match;
        WatchDocument = new JsonObject { ["match"] = match, ["watch"] = true }.ToJsonString();
    }

    /// <summary>The match being watched.</summary>
    public long Match { get; }

    /// <summary>The document naming the watched match, which the first message must repeat exactly.</summary>
    public string WatchDocument { get; }

    /// <summary>The last answer the server gave over this channel, as it was sent; null before the first.</summary>
    public string? Answered { get; private set; }

    /// <summary>
    /// Asks the server to let this connection watch <paramref name="match"/>.
    /// </summary>
    public static WatchingDuelChannel Take(ServerLink link, long match)
    {
        if (link is null) throw new ArgumentNullException(nameof(link));
        link.Watch(match);
        return new WatchingDuelChannel(link, match);
    }

    /// <summary>
    /// Completes one request over the watch and returns the response; the first is answered here.
    /// </summary>
    public string Exchange(string message)
    {
        if (message is null) throw new ArgumentNullException(nameof(message));
        if (!opened)
        {
            if (!string.Equals(message, WatchDocument, StringComparison.Ordinal))
            {
                throw new ServerProtocolException("the first message over a watch is its own WatchDocument, because the server runs this duel. This one was: " + message);
            }

            opened = true;
            return new JsonObject { ["type"] = "DuelOpened", ["duel"] = Match }.ToJsonString();
        }

        JsonNode request = JsonNode.Parse(message) ?? throw new ServerProtocolException("a request put to a duel is a JSON document, and this one is not: " + message);
        string answer = link.Spectate(request).ToJsonString();
        Answered = answer;
        return answer;
    }

    /// <summary>Releases the connection.</summary>
    public void Dispose() => link.Dispose();
}
