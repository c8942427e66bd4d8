using System;
using System.Text.Json;
using Badlands.Client.Session;
using Badlands.Client.Wire;

namespace Badlands.Client.Remote;

/// <summary>
/// The engine reached over a <see cref="IDuelChannel"/> standing in front of a running match, which the
/// <em>server</em> owns and simulates: every verb is the Duel protocol spoken across that channel. Where
/// <see cref="Badlands.Client.InProcess.InProcessDuelSession"/> opens the engine in this very process, this session
/// makes no engine call of its own: it is handed the channel instead of opening it. It satisfies the same
/// <see cref="IDuelSession"/>, so a front end drives it as it drives the in-process session, without learning which
/// it was handed. Everything after the opening is the same whether the board behind the handle is here or across
/// the world.
/// </summary>
public sealed class RemoteDuelSession : IDuelSession, IDisposable {
  /// <summary>The value the engine reports as <c>Duel.Protocol.ProtocolVersion</c>: the protocol's wire contract.
  /// As a literal it must move with the engine by hand, never with this client.</summary>
  public const int ProtocolVersion = 19;

  /// <summary>
  /// Kept alongside the protocol only so Dispose can reach it.
  /// </summary>
  private readonly IDuelChannel channel;
  private readonly DuelProtocol protocol;

  private RemoteDuelSession(IDuelChannel channel) {
    this.channel = channel;
    protocol = new DuelProtocol(channel);
  }

  /// <summary>
  /// Opens a match over <paramref name="channel"/>, sending <paramref name="openingDocument"/> as its first command
  /// line. The outcome is judged on the engine's answer to that first line, not on anything the client inferred;
  /// a channel whose opening is not accepted is disposed here.
  /// </summary>
  /// <exception cref="BadlandsProtocolException">The answer to the opening is not one the protocol knows.</exception>
  /// <exception cref="BadlandsBoundaryException">The engine did not open the duel.</exception>
  public static RemoteDuelSession Open(IDuelChannel channel, string openingDocument) {
    if (channel is null) throw new ArgumentNullException(nameof(channel));
    if (openingDocument is null) throw new ArgumentNullException(nameof(openingDocument));

    // The opening line is exchanged directly on the channel, before any DuelProtocol exists, so
    // its answer is judged here rather than by the protocol's verbs.
    var opened = ProtocolJson.Decode<BoundaryAnswer>(channel.Exchange(openingDocument));
    if (opened is not BoundaryAnswer.DuelOpened) {
      // Disposed before throwing, since no session will exist to own the channel afterwards; on
      // success the session takes ownership.
      channel.Dispose();
      throw DuelProtocol.BoundaryFailure(opened);
    }
    return new RemoteDuelSession(channel);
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
  public Submitted Submit(Submission submission) {
    // Checked here so a null fails fast instead of inside the protocol.
    if (submission is null) throw new ArgumentNullException(nameof(submission));
    return protocol.Submit(submission);
  }

  /// <summary>Shuts the channel down.</summary>
  public void Dispose() => channel.Dispose();
}
