using System;
using System.Text.Json;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Client.InProcess;

/// <summary>
/// The engine linked as a static library and driven across its C boundary from this very process: there is no
/// loopback socket and nothing a server would have to host. Every verb is the Duel protocol's.
/// </summary>
public sealed class InProcessDuelSession : IDuelSession, IDisposable {
  private readonly NativeChannel channel;
  private readonly DuelProtocol protocol;

  private InProcessDuelSession(NativeChannel channel) {
    this.channel = channel;
    protocol = new DuelProtocol(channel);
  }

  /// <summary>
  /// Opens a match from the command-line fragment a deck-builder prints. Only
  /// <see cref="BoundaryAnswer.DuelOpened"/> is accepted as the answer; anything else is a failure.
  /// </summary>
  /// <exception cref="BadlandsBoundaryException">The engine rejected the opening.</exception>
  /// <exception cref="BadlandsProtocolException">The engine's answer is one the client does not know.</exception>
  public static InProcessDuelSession Open(string openingDocument) {
    if (openingDocument is null) throw new ArgumentNullException(nameof(openingDocument));
    // Unlike the remote open there is no channel yet to dispose on failure: the channel is only
    // built once DuelOpened is confirmed.
    var opened = ProtocolJson.Decode<BoundaryAnswer>(NativeMethods.Exchange(NativeMethods.DuelOpen, openingDocument));
    return new InProcessDuelSession(new NativeChannel(
      (opened as BoundaryAnswer.DuelOpened
        ?? throw DuelProtocol.BoundaryFailure(opened)).Duel));
  }

  /// <summary>
  /// Catalogues a set of card sources through the engine: the fingerprint that comes back is the command-line token
  /// <c>CARDS=</c> expects ahead of a deck's lines. Only the outcome is recognised here, and the catalogue itself is
  /// handed back for the caller to decide what to do with it.
  /// </summary>
  /// <exception cref="BadlandsBoundaryException">The engine refused a source or found a duplicate name.</exception>
  /// <exception cref="BadlandsProtocolException">The engine's answer is one the client does not know.</exception>
  public static CataloguedCardSet Catalogue(string catalogueRequest) {
    if (catalogueRequest is null) throw new ArgumentNullException(nameof(catalogueRequest));
    // Runs without any match open, so it can be called before Open to produce the CARDS=
    // fingerprint.
    var answer = ProtocolJson.Decode<BoundaryAnswer>(NativeMethods.Exchange(NativeMethods.CardCatalogue, catalogueRequest));
    var catalogued = answer as BoundaryAnswer.Catalogued
      ?? throw DuelProtocol.BoundaryFailure(answer);
    return new CataloguedCardSet {
      Catalogue = catalogued.Catalogue,
      Fingerprint = catalogued.Fingerprint,
    };
  }

  /// <inheritdoc />
  public Acting ToAct() => protocol.ToAct();

  /// <inheritdoc />
  public DuelClock Clock() => protocol.Clock();

  /// <inheritdoc />
  public PlayerView View(PlayerId viewer) => protocol.View(viewer);

  /// <inheritdoc />
  public ControllerReveal Revealed(PlayerId viewer) => protocol.Revealed(viewer);

  /// <inheritdoc />
  public SpectatorView Spectate(PlayerId seat) => protocol.Spectate(seat);

  /// <inheritdoc />
  public ActionOffer Actions(PlayerId player) => protocol.Actions(player);

  /// <inheritdoc />
  public Recount EventsSince(int revision, PlayerId viewer) => protocol.EventsSince(revision, viewer);

  /// <inheritdoc />
  public Recount SpectatorEventsSince(int revision) => protocol.SpectatorEventsSince(revision);

  /// <inheritdoc />
  /// <exception cref="BadlandsBoundaryException">The submission is stale, malformed, or answers a question that was not asked.</exception>
  /// <exception cref="BadlandsProtocolException">The engine's answer is one the client does not know.</exception>
  public Submitted Submit(Submission submission) {
    if (submission is null) throw new ArgumentNullException(nameof(submission));
    return protocol.Submit(submission);
  }

  /// <summary>
  /// The engine's own opaque handle for this match, which a bot's decision-maker is opened over and must be closed
  /// before it is.
  /// </summary>
  internal long Handle => channel.Handle;

  /// <summary>Closes the match.</summary>
  public void Dispose() => channel.Dispose();
}
