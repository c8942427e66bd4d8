// Stand-in for the native rules engine's C boundary: the 14 `badlands_*` functions 005's NativeMethods imports from
// `badlands`, exported by NativeAOT. Every `char*` is UTF-8 JSON; every answer is allocated here and given back
// through `badlands_string_free`.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace Badlands.Engine;

internal static unsafe class Exports
{
    [UnmanagedCallersOnly(EntryPoint = "badlands_duel_open", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* DuelOpen(byte* opening) => Answer(() => BadlandsEngine.Open(Text(opening)));

    [UnmanagedCallersOnly(EntryPoint = "badlands_duel_respond", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* DuelRespond(long duel, byte* request) => Answer(() => BadlandsEngine.Respond(duel, Text(request)));

    [UnmanagedCallersOnly(EntryPoint = "badlands_card_catalogue", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* CardCatalogue(byte* request) => Answer(() => BadlandsEngine.Catalogue(Text(request)));

    [UnmanagedCallersOnly(EntryPoint = "badlands_duel_close", CallConvs = [typeof(CallConvCdecl)])]
    private static byte DuelClose(long duel) => Flag(() => BadlandsEngine.Close(duel));

    [UnmanagedCallersOnly(EntryPoint = "badlands_replay_open", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* ReplayOpen(byte* cardSet, byte* record, byte* watcher)
        => Answer(() => BadlandsEngine.ReplayOpen(Text(cardSet), Text(record), Text(watcher)));

    [UnmanagedCallersOnly(EntryPoint = "badlands_replay_next", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* ReplayNext(long replay) => Answer(() => BadlandsEngine.ReplayNext(replay));

    [UnmanagedCallersOnly(EntryPoint = "badlands_replay_progress", CallConvs = [typeof(CallConvCdecl)])]
    private static long ReplayProgress()
    {
        try { return BadlandsEngine.ReplayProgress(); }
        catch (Exception) { return 0; }
    }

    [UnmanagedCallersOnly(EntryPoint = "badlands_replay_close", CallConvs = [typeof(CallConvCdecl)])]
    private static byte ReplayClose(long replay) => Flag(() => BadlandsEngine.ReplayClose(replay));

    [UnmanagedCallersOnly(EntryPoint = "badlands_bot_decks", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* BotDecks() => Answer(BadlandsEngine.BotDecks);

    [UnmanagedCallersOnly(EntryPoint = "badlands_bot_open", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* BotOpen(long duel, byte* request) => Answer(() => BadlandsEngine.BotOpen(duel, Text(request)));

    [UnmanagedCallersOnly(EntryPoint = "badlands_bot_move", CallConvs = [typeof(CallConvCdecl)])]
    private static byte* BotMove(long bot) => Answer(() => BadlandsEngine.BotMove(bot));

    [UnmanagedCallersOnly(EntryPoint = "badlands_bot_cancel", CallConvs = [typeof(CallConvCdecl)])]
    private static byte BotCancel(long bot) => Flag(() => BadlandsEngine.BotCancel(bot));

    [UnmanagedCallersOnly(EntryPoint = "badlands_bot_close", CallConvs = [typeof(CallConvCdecl)])]
    private static byte BotClose(long bot) => Flag(() => BadlandsEngine.BotClose(bot));

    [UnmanagedCallersOnly(EntryPoint = "badlands_string_free", CallConvs = [typeof(CallConvCdecl)])]
    private static void StringFree(byte* text) => NativeMemory.Free(text);

    private static string Text(byte* text)
        => text is null ? throw new FormatException("a text argument is missing") : Marshal.PtrToStringUTF8((nint)text) ?? string.Empty;

    /// <summary>The answer as a NUL-terminated UTF-8 copy; a failure inside becomes a BoundaryFailure, never an unwinding.</summary>
    private static byte* Answer(Func<string> answer)
    {
        string text;
        try { text = answer(); }
        catch (Exception failure) { text = Json.Failure(failure.GetType().Name + ": " + failure.Message); }
        var length = Encoding.UTF8.GetByteCount(text);
        var copy = (byte*)NativeMemory.Alloc((nuint)length + 1);
        if (copy is null) return null;
        Encoding.UTF8.GetBytes(text, new Span<byte>(copy, length));
        copy[length] = 0;
        return copy;
    }

    private static byte Flag(Func<bool> done)
    {
        try { return done() ? (byte)1 : (byte)0; }
        catch (Exception) { return 0; }
    }
}
