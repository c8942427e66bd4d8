// Stand-in for the native rules engine's replay (behind `badlands_replay_open`, `_next`, `_progress`, `_close`): a
// duel record (its opening and its moves, as Duel.Record writes it) re-run, one frame per move, as a watcher saw it.
using System.Text.Json.Nodes;

namespace Badlands.Engine;

internal sealed class Replay
{
    private readonly List<JsonObject> frames = [];
    private int read;

    private Replay() { }

    internal int Count => frames.Count;
    internal int Read => read;

    /// <summary>Re-runs the record; the answer is a ReplayOpened (with this replay), ReplayOutOfDate or BoundaryFailure.</summary>
    internal static (Replay? Replay, string? Answer) Open(string cardSet, string recordText, string watcherName)
    {
        if (cardSet != BaseSet.Name) return (null, Json.Failure("this engine holds no card set named `" + cardSet + "`"));
        int watcher;
        JsonObject record;
        try
        {
            watcher = Duel.SeatOf(watcherName);
            record = Json.Object(recordText, "the record");
        }
        catch (FormatException unreadable)
        {
            return (null, Json.Failure(unreadable.Message));
        }
        if (record["fingerprint"] is JsonValue fingerprint && fingerprint.ToString() != BaseSet.Fingerprint)
            return (null, OutOfDate("CardsChanged", "the record was played over another printing of the card set"));
        Duel duel;
        try
        {
            duel = new Duel(record["opening"] as JsonObject ?? throw new FormatException("the record has no `opening`"), forceUntimed: true);
        }
        catch (FormatException refused)
        {
            return (null, OutOfDate("DoesNotReplay", refused.Message));
        }
        var replay = new Replay();
        var shown = 0;
        replay.Frame(duel, watcher, ref shown);
        foreach (var step in record["submissions"] as JsonArray ?? [])
        {
            if (step is JsonObject timed && timed["timedOut"] is JsonValue seat)
            {
                duel.TimeOut(Duel.SeatOf(seat.ToString()));
            }
            else
            {
                var answer = duel.Respond(new JsonObject { ["Version"] = Duel.ProtocolVersion, ["Call"] = Json.Tagged("Submit", ("request", Request(step))) }.ToJsonString());
                if (answer["type"]?.ToString() != "Accepted")
                    return (null, OutOfDate("DoesNotReplay", "a recorded move is not accepted any more: " + answer.ToJsonString()));
            }
            replay.Frame(duel, watcher, ref shown);
        }
        return (replay, null);
    }

    private static JsonNode? Request(JsonNode? step)
    {
        var request = step?.DeepClone() as JsonObject ?? [];
        request.Insert(0, "version", Duel.ProtocolVersion);
        return request;
    }

    private static string OutOfDate(string staleness, string detail)
        => Json.Tagged("ReplayOutOfDate", ("staleness", staleness), ("detail", detail)).ToJsonString();

    private void Frame(Duel duel, int watcher, ref int shown)
    {
        frames.Add(Json.Tagged("ReplayFrame", ("view", duel.OmniscientView(watcher)), ("events", duel.Events(shown, watcher))));
        shown = duel.Revision;
    }

    /// <summary>The next frame, or ReplayEnded.</summary>
    internal string Next() => read < frames.Count ? frames[read++].ToJsonString() : Json.Tagged("ReplayEnded").ToJsonString();
}
