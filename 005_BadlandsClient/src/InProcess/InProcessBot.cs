using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Client.InProcess;

/// <summary>
/// The engine's own decision-maker for a match no one at this machine is playing: chosen by its
/// <see cref="BotTier">tier</see> and opened over a session, it looks at a seat's view and names the move it would
/// make. It shares one thing with a front end making the choice itself: the ordinal it returns is handed back through
/// <see cref="IDuelSession.Submit">Submit</see>, so it is the engine that decides whether the move is still
/// answerable. There is no network here: this is the same native surface the tests drive, and a bot holds a session
/// it does not own, so its owner disposes the two in that order.
/// </summary>
public sealed class InProcessBot : IDisposable {
  /// <summary>The span a bot may reply within before its own clock answers for it: the one place this number lives,
  /// here in the client, where the move is actually produced.</summary>
  public static readonly TimeSpan MoveDeadline = TimeSpan.FromSeconds(10);

  /// <summary>
  /// Opaque native handle for the bot; it is only passed back to the engine, never read.
  /// </summary>
  private readonly long bot;
  /// <summary>
  /// Volatile because Cancel may be called from another thread and must see a Dispose made
  /// elsewhere.
  /// </summary>
  private volatile bool closed;

  private InProcessBot(long bot) {
    this.bot = bot;
  }

  /// <summary>How many of the moves produced so far were cut short by the deadline rather than reached by the
  /// search.</summary>
  public int DeadlineStops { get; private set; }

  /// <summary>
  /// The bot decks the simulation ships: the same lists its Duel app reads off disk, answered by the engine rather
  /// than by another copy of the same file naming.
  /// </summary>
  public static IReadOnlyList<BotDeck> Decks() {
    // BotDecks takes no input, so the request text passed to Exchange is ignored.
    var answer = ProtocolJson.Decode<BoundaryAnswer>(NativeMethods.Exchange(_ => NativeMethods.BotDecks()));
    return answer is BoundaryAnswer.BotDecksListed listed
      ? listed.Decks.Select(deck => new BotDeck(deck.Id, deck.Name, deck.Archetype, deck.Main, deck.Nexus)).ToList()
      : throw DuelProtocol.BoundaryFailure(answer);
  }

  /// <summary>
  /// Opens a bot over <paramref name="duel"/> at <paramref name="tier"/>, for <paramref name="seat"/>, reseeding every
  /// random draw the bot may make from <paramref name="seed"/>.
  /// </summary>
  /// <exception cref="BadlandsBoundaryException">A value the client sent was not acted on, or the native library failed inside itself.</exception>
  /// <exception cref="BadlandsProtocolException">The engine's answer is one the client does not know.</exception>
  public static InProcessBot Open(InProcessDuelSession duel, BotTier tier, PlayerId seat, long seed) {
    if (duel is null) throw new ArgumentNullException(nameof(duel));
    var document = ProtocolJson.Encode(new BotOpeningDocument {
      Tier = tier switch {
        BotTier.Easy => "EASY",
        BotTier.Medium => "MEDIUM",
        BotTier.Hard => "HARD",
        _ => throw new ArgumentOutOfRangeException(nameof(tier), tier,
          "a bot is Easy, Medium or Hard"),
      },
      Seat = seat,
      Seed = seed,
    });
    // The bot is opened over the duel's native handle, which throws if the session has already
    // been disposed.
    var answer = ProtocolJson.Decode<BoundaryAnswer>(NativeMethods.Exchange(text => NativeMethods.BotOpen(duel.Handle, text), document));
    return answer is BoundaryAnswer.BotOpened opened ? new InProcessBot(opened.Bot) : throw DuelProtocol.BoundaryFailure(answer);
  }

  /// <summary>
  /// Chooses the move the bot would make from its seat's view of the duel as it stands, within
  /// <see cref="MoveDeadline"/>. The engine checks its own precondition, and its refusal is the one that surfaces.
  /// </summary>
  /// <exception cref="BadlandsBoundaryException">The bot is not in a state it can act from, or its decision resists the rules it is built on.</exception>
  /// <exception cref="BadlandsProtocolException">The engine's answer is one the client does not know.</exception>
  /// <exception cref="ObjectDisposedException">The bot has been closed.</exception>
  public BotMove Move() {
    if (closed) throw new ObjectDisposedException(GetType().FullName);
    var answer = ProtocolJson.Decode<BoundaryAnswer>(NativeMethods.Exchange(_ => NativeMethods.BotMove(bot)));
    if (answer is not BoundaryAnswer.BotMoved moved) throw DuelProtocol.BoundaryFailure(answer);
    // Counted on the client side from the engine's flag; not thread-safe, so moves are assumed to
    // come from one thread.
    if (moved.Deadline) DeadlineStops++;
    return new BotMove(moved.Ordinal, moved.Answers, moved.Fallback);
  }

  /// <summary>
  /// Asks a search in progress to stop, from any thread: the search that was running returns the move it had
  /// reached, exactly as if its span had ended. On a bot that has been closed it does nothing.
  /// </summary>
  public void Cancel() {
    // The closed check and the native call are not atomic, so a Dispose racing with Cancel can
    // still let the cancel reach a just-closed bot.
    if (!closed) NativeMethods.BotCancel(bot);
  }

  /// <summary>
  /// Drops the bot. It does not drop the session it was opened over, which belongs to the caller: dispose this first
  /// and the session after. It does not cancel a running search first.
  /// </summary>
  public void Dispose() {
    // The closed flag makes a second Dispose a no-op, so the native close runs at most once.
    if (closed) return;
    closed = true;
    NativeMethods.BotClose(bot);
  }
}
