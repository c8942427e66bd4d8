using System.Collections.Generic;

namespace Badlands.Client.InProcess;

/// <summary>
/// One move a bot has chosen, in the form of an answer: the ordinal of the action as the <strong>engine</strong>
/// presented it, and one ordinal per question the branch it opens asked. This is the same shape
/// <see cref="Badlands.Client.Session.Submission"/> is built from, so a front end sends it through
/// <see cref="Badlands.Client.Session.IDuelSession.Submit"/> exactly as it would a choice the player made, and the
/// engine cannot tell them apart. It is a record so a move can be printed by value.
/// </summary>
public sealed record BotMove(
  int Ordinal,
  IReadOnlyList<IReadOnlyList<int>> Answers,
  bool Fallback);
