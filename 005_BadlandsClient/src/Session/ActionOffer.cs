using System;
using System.Collections.Generic;
using System.Linq;
using Badlands.Client.Wire;

namespace Badlands.Client.Session;

/// <summary>
/// One thing the player may do, drawn from the offer it came from. Choosing it hands back a <see
/// cref="Submission"/>, and that is the only way to make the choice: there is no number to guess and so none that
/// can be typed against the wrong menu.
/// </summary>
public sealed class OfferedAction {
  private readonly int ordinal;

  internal OfferedAction(ActionOffer offer, int ordinal, DuelAction action) {
    Offer = offer;
    this.ordinal = ordinal;
    Action = action;
  }

  public DuelAction Action { get; }
  public ActionOffer Offer { get; }

  /// <summary>
  /// The action as a <see cref="Submission"/>. It carries the offer's revision and the engine refuses a stale
  /// one, so a submission built a moment ago cannot be answered against a world that has since moved on.
  /// </summary>
  public Submission Choose() => new(Offer.Revision, Offer.Player, ordinal, Array.Empty<IReadOnlyList<int>>());
}

/// <summary>
/// What a player may do right now, as the engine draws it. Built once from the protocol value and never
/// constructed outside the client; the ordinal an <see cref="OfferedAction"/> carries is its index in the very list
/// this makes, and that list is fixed for as long as the offer is held, so a bot reading the offer chooses by
/// picking one, not by remembering a position.
/// </summary>
public sealed class ActionOffer {
  internal ActionOffer(int revision, PlayerId player, IReadOnlyList<DuelAction> actions) {
    Revision = revision;
    Player = player;
    var kept = new List<OfferedAction>();
    // The ordinal is the position in the incoming list, so Actions[i] always carries ordinal i;
    // passing this lets each action point back at the offer whose revision it submits under.
    kept.AddRange(actions.Select((action, ordinal) => new OfferedAction(this, ordinal, action)));
    // Copied into a fresh array so the list the ordinals index cannot shift under a caller holding
    // the offer.
    Actions = [.. kept];
  }

  public int Revision { get; }
  public PlayerId Player { get; }
  public IReadOnlyList<OfferedAction> Actions { get; }
}
