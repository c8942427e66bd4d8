using System.Collections.Generic;

namespace Badlands.Client.InProcess;

/// <summary>
/// One of the decks the simulation ships as a sparring partner: the same list its Duel app otherwise reads from
/// disk. It is the whole of a deck line, not a third way of describing a deck the protocol already describes.
/// </summary>
/// <param name="Id">A token without spaces or equals signs: the file name its list is kept under.</param>
/// <param name="Name">The name its Deck: section gives it on the command line.</param>
/// <param name="Archetype">The fixed style, a shell token.</param>
/// <param name="Main">The Main section, each card with its multiplicity.</param>
/// <param name="Nexus">The Nexus section, likewise.</param>
public sealed record BotDeck(
  string Id,
  string Name,
  string Archetype,
  IReadOnlyList<string> Main,
  IReadOnlyList<string> Nexus);
