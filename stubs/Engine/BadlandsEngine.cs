// Stand-in for the native rules engine (`badlands`, the C boundary that 005's NativeMethods imports): its managed
// face. Every method takes and gives the same UTF-8 JSON documents as the `badlands_*` export of the same name.
using System.Text.Json.Nodes;

namespace Badlands.Engine;

/// <summary>
/// The engine's boundary as plain managed calls: each takes and answers the JSON text of the <c>badlands_*</c>
/// function it is named after (Exports.cs wraps them for NativeAOT). Duels, bots and replays are held under
/// handles; a duel is driven from one thread at a time, as the native boundary says, and all calls are safe to make
/// from any thread.
/// </summary>
public static class BadlandsEngine
{
    private static readonly object Gate = new();
    private static readonly Dictionary<long, Duel> Duels = [];
    private static readonly Dictionary<long, Bot> Bots = [];
    private static readonly Dictionary<long, Replay> Replays = [];
    private static long nextHandle;
    private static Replay? lastReplay;

    /// <summary>The card-set name the catalogue and openings use.</summary>
    public const string CardSet = BaseSet.Name;

    /// <summary><c>{"cardSet":"baseset"}</c> → <c>CardCatalogue{catalogue, fingerprint}</c> or <c>BoundaryFailure</c>.</summary>
    public static string Catalogue(string request)
    {
        try
        {
            var cardSet = Json.Text(Json.Object(request, "the catalogue request"), "cardSet", "the catalogue request");
            if (cardSet != BaseSet.Name) return Json.Failure("this engine holds no card set named `" + cardSet + "`; it holds `" + BaseSet.Name + "`");
            return Json.Tagged("CardCatalogue", ("catalogue", BaseSet.Catalogue()), ("fingerprint", BaseSet.Fingerprint)).ToJsonString();
        }
        catch (FormatException unreadable)
        {
            return Json.Failure(unreadable.Message);
        }
    }

    /// <summary>An opening document → <c>DuelOpened{duel}</c> or <c>BoundaryFailure</c>.</summary>
    public static string Open(string opening)
    {
        try
        {
            var duel = new Duel(Json.Object(opening, "the opening"));
            lock (Gate)
            {
                Duels[++nextHandle] = duel;
                return Json.Tagged("DuelOpened", ("duel", nextHandle)).ToJsonString();
            }
        }
        catch (FormatException refused)
        {
            return Json.Failure("the opening is refused: " + refused.Message);
        }
    }

    /// <summary>A session request (<c>{"Version":19,"Call":{...}}</c>) → one SessionResponse, or <c>BoundaryFailure</c> for no such duel.</summary>
    public static string Respond(long duel, string request)
    {
        var found = Find(Duels, duel);
        if (found is null) return Json.Failure("there is no open duel " + duel);
        lock (found) return found.Respond(request).ToJsonString();
    }

    /// <summary>The game server's word on a tossed opening (no <c>badlands_*</c> export): the face its coin landed on;
    /// false for no such duel.</summary>
    public static bool Land(long duel, string face)
    {
        var found = Find(Duels, duel);
        if (found is null) return false;
        lock (found) found.Land(face);
        return true;
    }

    /// <summary>Closes a duel; false when there was none.</summary>
    public static bool Close(long duel)
    {
        lock (Gate) return Duels.Remove(duel);
    }

    /// <summary>The duel's record (<c>{cardSet, fingerprint, opening, submissions}</c>), which <see cref="ReplayOpen"/> re-runs; null for no such duel.</summary>
    public static string? Record(long duel)
    {
        var found = Find(Duels, duel);
        if (found is null) return null;
        lock (found) return found.Record().ToJsonString();
    }

    /// <summary>→ <c>BotDecks{decks}</c>.</summary>
    public static string BotDecks() => Bot.Decks().ToJsonString();

    /// <summary><c>{"tier":"EASY|MEDIUM|HARD","seat":"One","seed":N}</c> over an open duel → <c>BotOpened{bot}</c> or <c>BoundaryFailure</c>.</summary>
    public static string BotOpen(long duel, string request)
    {
        var found = Find(Duels, duel);
        if (found is null) return Json.Failure("there is no open duel " + duel);
        try
        {
            var opening = Json.Object(request, "the bot request");
            var tier = Json.Text(opening, "tier", "the bot request");
            if (tier is not ("EASY" or "MEDIUM" or "HARD")) return Json.Failure("a bot is EASY, MEDIUM or HARD, not " + tier);
            var bot = new Bot(found, tier, Duel.SeatOf(Json.Text(opening, "seat", "the bot request")), Json.Long(opening, "seed", "the bot request"));
            lock (Gate)
            {
                Bots[++nextHandle] = bot;
                return Json.Tagged("BotOpened", ("bot", nextHandle)).ToJsonString();
            }
        }
        catch (FormatException unreadable)
        {
            return Json.Failure(unreadable.Message);
        }
    }

    /// <summary>→ <c>BotMove{ordinal, answers, fallback, deadline}</c> for the bot's seat, or <c>BoundaryFailure</c>.</summary>
    public static string BotMove(long bot)
    {
        var found = Find(Bots, bot);
        if (found is null) return Json.Failure("there is no open bot " + bot);
        lock (found) return found.Move();
    }

    /// <summary>Asks a bot's search to stop; false for no such bot.</summary>
    public static bool BotCancel(long bot)
    {
        var found = Find(Bots, bot);
        if (found is null) return false;
        found.Cancelled = true;
        return true;
    }

    /// <summary>Drops a bot; false when there was none.</summary>
    public static bool BotClose(long bot)
    {
        lock (Gate) return Bots.Remove(bot);
    }

    /// <summary>A card-set name, a duel record and a watcher ("One"/"Two") → <c>ReplayOpened{replay, frames}</c>, <c>ReplayOutOfDate</c> or <c>BoundaryFailure</c>.</summary>
    public static string ReplayOpen(string cardSet, string record, string watcher)
    {
        var (replay, answer) = Replay.Open(cardSet, record, watcher);
        if (replay is null) return answer!;
        lock (Gate)
        {
            Replays[++nextHandle] = replay;
            lastReplay = replay;
            return Json.Tagged("ReplayOpened", ("replay", nextHandle), ("frames", replay.Count)).ToJsonString();
        }
    }

    /// <summary>→ <c>ReplayFrame{view, events}</c>, <c>ReplayEnded</c>, or <c>BoundaryFailure</c> for no such replay.</summary>
    public static string ReplayNext(long replay)
    {
        var found = Find(Replays, replay);
        if (found is null) return Json.Failure("there is no open replay " + replay);
        lock (Gate) lastReplay = found;
        lock (found) return found.Next();
    }

    /// <summary>The frames read and the frames in all, of the replay last opened or read, packed high and low.</summary>
    public static long ReplayProgress()
    {
        lock (Gate) return lastReplay is null ? 0 : ((long)lastReplay.Read << 32) | (uint)lastReplay.Count;
    }

    /// <summary>Closes a replay; false when there was none.</summary>
    public static bool ReplayClose(long replay)
    {
        lock (Gate)
        {
            if (Replays.TryGetValue(replay, out var found) && ReferenceEquals(found, lastReplay)) lastReplay = null;
            return Replays.Remove(replay);
        }
    }

    private static T? Find<T>(Dictionary<long, T> held, long handle) where T : class
    {
        lock (Gate) return held.GetValueOrDefault(handle);
    }
}
