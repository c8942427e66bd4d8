using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Client.InProcess;

/// Re-opens a finished duel's record and reads it frame by frame, seeing only what its watcher saw.
public sealed class InProcessReplay : IDisposable
{
    /// <summary>
    /// One lock shared by every replay, so calls into the engine's replay entry points never
    /// overlap, even across different replays.
    /// </summary>
    private static readonly object Door = new();

    /// <summary>
    /// Engine-side handle for this replay, passed back on every next and close call.
    /// </summary>
    private readonly long replay;
    /// <summary>
    /// Set before the engine is told to close, so a second Dispose returns early and never closes
    /// the handle twice.
    /// </summary>
    private bool closed;

    private InProcessReplay(long replay, int frameCount)
    {
        this.replay = replay;
        this.FrameCount = frameCount;
    }

    /// How many frames the replay has, known the moment it opens so a client laying out its seek bar asks nothing of the engine to learn it.
    public int FrameCount { get; }

    /// The engine's replay progress, packed as the high and low halves of one number.
    public static (int, int) Progress()
    {
        // High 32 bits form the first item and low 32 bits the second; for example
        // 0x0000000300000007 gives (3, 7).
        long packed = NativeMethods.ReplayProgress();
        return ((int)(packed >> 32), (int)(packed & 0xFFFFFFFFL));
    }

    /// Reopens the record a finished duel saved, watched from the seat given.
    public static ReplayOpening Open(
        string cardSet,
        string record,
        PlayerId watcher)
    {
        // Both texts are checked before any memory is allocated for them, so a null never reaches
        // the engine.
        if (cardSet == null)
        {
            throw new ArgumentNullException(nameof(cardSet));
        }

        if (record == null)
        {
            throw new ArgumentNullException(nameof(record));
        }

        string text;
        // The exchange runs under the shared lock, but decoding its answer happens after the lock
        // is released.
        lock (Door)
        {
            // The watcher goes to the engine as the enum's name, "One" or "Two".
            text = NativeMethods.Exchange(
                arguments => NativeMethods.ReplayOpen(arguments[0], arguments[1], arguments[2]),
                [cardSet, record, watcher.ToString()]);
        }

        // Any answer other than the three expected kinds is a protocol breach and throws instead
        // of becoming a Failed opening.
        return ProtocolJson.Decode<BoundaryAnswer>(text) switch
        {
            BoundaryAnswer.ReplayOpened opened => new ReplayOpening.Opened
            {
                Replay = new InProcessReplay(opened.Replay, opened.Frames),
            },
            BoundaryAnswer.ReplayOutOfDate stale => new ReplayOpening.OutOfDate
            {
                Reason = stale.Staleness,
                Detail = stale.Detail,
            },
            BoundaryAnswer.Failed failed => new ReplayOpening.Failed { Detail = failed.Detail },
            var other => throw new BadlandsProtocolException(
                "`badlands_replay_open` answers a replay, an out-of-date record or a failure, and " +
                $"answered {other}"),
        };
    }

    /// The next frame, or nothing when the record has nothing more to say.
    public ReplayFrame? Next()
    {
        // Once disposed, the handle has been given back to the engine and must not be read again.
        if (closed)
        {
            throw new ObjectDisposedException(GetType().FullName);
        }

        string text;
        lock (Door)
        {
            text = NativeMethods.Exchange(_ => NativeMethods.ReplayNext(replay), []);
        }
        // A null result means the record has ended; an engine failure here throws rather than
        // coming back as a value.
        return ProtocolJson.Decode<BoundaryAnswer>(text) switch
        {
            BoundaryAnswer.Frame frame => new ReplayFrame { View = frame.View, Events = frame.Events },
            BoundaryAnswer.ReplayEnded => null,
            var other => throw DuelProtocol.BoundaryFailure(other),
        };
    }

    /// Ends the reading. A second call does nothing.
    public void Dispose()
    {
        if (closed)
        {
            return;
        }

        // The flag is set before the close call, so even if that call throws, the object still
        // counts as closed.
        closed = true;
        lock (Door)
        {
            // The engine's success flag is not checked; the reading counts as ended either way.
            NativeMethods.ReplayClose(replay);
        }
    }
}

/// What opening a replay may come back as: a replay to watch, or a reason not to, which a caller names in words rather than catches.
public abstract record ReplayOpening
{
    /// The record replays.
    public sealed record Opened : ReplayOpening
    {
        public required InProcessReplay Replay { get; init; }
    }

    /// The record no longer replays on this build, which is met by telling the player rather than by showing nothing with no way to see why.
    public sealed record OutOfDate : ReplayOpening
    {
        public required ReplayStaleness Reason { get; init; }
        public required string Detail { get; init; }
    }

    /// Anything else the engine names in words the player can at least be shown.
    public sealed record Failed : ReplayOpening
    {
        public required string Detail { get; init; }
    }
}

/// The `extern "C"` surface this client imports. Each entry is spelled out by hand and matches the `@CName` it names on the Kotlin side.
internal static class NativeMethods
{
    private const string Library = "badlands";

    [DllImport(Library, EntryPoint = "badlands_duel_open", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint DuelOpen(nint opening);

    [DllImport(Library, EntryPoint = "badlands_duel_respond", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint DuelRespond(long duel, nint request);

    [DllImport(Library, EntryPoint = "badlands_card_catalogue", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint CardCatalogue(nint request);

    [DllImport(Library, EntryPoint = "badlands_duel_close", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool DuelClose(long duel);

    [DllImport(
        Library,
        EntryPoint = "badlands_replay_open",
        CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ReplayOpen(nint cardSet, nint record, nint watcher);

    [DllImport(Library, EntryPoint = "badlands_replay_next", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint ReplayNext(long replay);

    [DllImport(Library, EntryPoint = "badlands_replay_progress", CallingConvention = CallingConvention.Cdecl)]
    internal static extern long ReplayProgress();

    [DllImport(Library, EntryPoint = "badlands_replay_close", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool ReplayClose(long replay);

    [DllImport(Library, EntryPoint = "badlands_bot_decks", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint BotDecks();

    [DllImport(Library, EntryPoint = "badlands_bot_open", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint BotOpen(long duel, nint request);

    [DllImport(Library, EntryPoint = "badlands_bot_move", CallingConvention = CallingConvention.Cdecl)]
    internal static extern nint BotMove(long bot);

    [DllImport(Library, EntryPoint = "badlands_bot_cancel", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool BotCancel(long bot);

    [DllImport(Library, EntryPoint = "badlands_bot_close", CallingConvention = CallingConvention.Cdecl)]
    [return: MarshalAs(UnmanagedType.U1)]
    internal static extern bool BotClose(long bot);

    /// <summary>
    /// Every string the engine returns must be released through here and never through the .NET
    /// allocator.
    /// </summary>
    [DllImport(Library, EntryPoint = "badlands_string_free", CallingConvention = CallingConvention.Cdecl)]
    internal static extern void StringFree(nint text);

    /// Passes JSON words in and returns the engine's word out, freeing both sides.
    internal static string Exchange(Func<nint, nint> call, string text)
    {
        return Exchange(arguments => call(arguments[0]), [text]);
    }

    /// A call that takes no words in, such as the bot's list of decks or its next move.
    internal static string Exchange(Func<nint[], nint> call)
    {
        return Exchange(call, []);
    }

    /// <summary>
    /// Each argument is marshalled as UTF-8 into CoTaskMem, and all of them are freed in the outer
    /// finally, whatever the call does.
    /// </summary>
    internal static string Exchange(Func<nint[], nint> call, string[] texts)
    {
        // Slots still zero when an allocation throws partway through are skipped by the cleanup
        // loop.
        var arguments = new nint[texts.Length];
        try
        {
            for (var index = 0; index < texts.Length; index++)
            {
                arguments[index] = Marshal.StringToCoTaskMemUTF8(texts[index]);
            }

            var answer = call(arguments);
            // A null answer carries no message, so it becomes its own exception rather than an
            // empty string.
            if (answer == IntPtr.Zero)
            {
                throw new BadlandsBoundaryException(
                    "the engine returned no string at all, which it does only when it could not allocate " +
                    "the words to say why — see `agents/CApi.kt`, the one residual its containment does not cover");
            }

            try
            {
                // The engine string is copied into managed memory first and freed afterwards, even
                // if the copy throws.
                return Marshal.PtrToStringUTF8(answer) ?? string.Empty;
            }
            finally
            {
                StringFree(answer);
            }
        }
        finally
        {
            foreach (var argument in arguments)
            {
                if (argument != IntPtr.Zero)
                {
                    Marshal.FreeCoTaskMem(argument);
                }
            }
        }
    }
}
