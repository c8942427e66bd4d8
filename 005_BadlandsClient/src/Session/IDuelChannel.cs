using System.Diagnostics.CodeAnalysis;
using Badlands.Client.InProcess;
using Badlands.Client.Wire;

namespace Badlands.Client.Session;

/// A channel to the engine hosting the duel.
public interface IDuelChannel : IDisposable
{
    /// Exchanges one request message for the answer to it, as one line of JSON each.
    string Exchange(string message);
}
