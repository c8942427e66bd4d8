using System;
using Badlands.Client.Session;

namespace Badlands.Client.InProcess;

/// <summary>
/// An engine duel reached through its own exported interface: one JSON document in, one JSON document out. Meant to
/// be driven from a single thread at a time -- the engine's duels step without locks and its reply buffer is memory
/// it owns.
/// </summary>
internal sealed class NativeChannel : IDuelChannel, IDisposable {
  private readonly long duel;
  /// <summary>
  /// Not volatile or locked: the channel is meant for one thread at a time.
  /// </summary>
  private bool closed;

  internal NativeChannel(long duel) {
    this.duel = duel;
  }

  /// <summary>The engine's own match handle, for a decision-maker that steps over the very same match rather than a copy of it.</summary>
  /// <exception cref="ObjectDisposedException">The channel has been closed.</exception>
  internal long Handle => closed ? throw new ObjectDisposedException(GetType().FullName) : duel;

  public string Exchange(string message) {
    if (closed) throw new ObjectDisposedException(GetType().FullName);
    // Every exchange goes through NativeMethods.Exchange, which handles the request text and reply
    // for the native call.
    return NativeMethods.Exchange(request => NativeMethods.DuelRespond(duel, request), message);
  }

  public void Dispose() {
    // Guards against closing the native duel twice; after this, Exchange and Handle throw.
    if (closed) return;
    closed = true;
    NativeMethods.DuelClose(duel);
  }
}
