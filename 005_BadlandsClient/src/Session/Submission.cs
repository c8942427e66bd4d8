using System;
using System.Collections.Generic;
using System.Linq;
using Badlands.Client.Wire;

namespace Badlands.Client.Session;

/// <summary>
/// One answered question: the four values a <see cref="ProtocolRequest"/> carries. Nothing about it
/// mentions the offer it was drawn from, so a stale one can cross the boundary and is refused there, on its own
/// revision.
/// </summary>
public sealed class Submission {
  /// <summary>
  /// Holds the answer list as given; nothing here copies it, so a caller must not mutate a list
  /// after handing it in.
  /// </summary>
  internal Submission(int revision, PlayerId player, int action, IReadOnlyList<IReadOnlyList<int>> answers) {
    Revision = revision;
    Player = player;
    Action = action;
    Answers = answers;
  }

  internal int Revision { get; }
  internal PlayerId Player { get; }
  internal int Action { get; }
  internal IReadOnlyList<IReadOnlyList<int>> Answers { get; }

  /// <summary>
  /// Returns a new submission with one more answer appended; the receiver is left unchanged, so one
  /// asked submission can be answered several times.
  /// </summary>
  internal Submission With(IReadOnlyList<int> ordinals) =>
    new(Revision, Player, Action, [.. Answers, ordinals]);
}
