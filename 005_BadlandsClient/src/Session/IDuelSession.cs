using Badlands.Client.InProcess;
using Badlands.Client.Wire;

namespace Badlands.Client.Session;

/// A duel reached either by spawning this machine's own engine or by reaching a seat another machine hosts, behind the one surface a caller sees.
public interface IDuelSession : IDisposable
{
    /// <summary>
    /// Every method here answers from the engine's current state; only Submit changes it.
    /// </summary>
    Acting ToAct();

    DuelClock Clock();

    PlayerView View(PlayerId viewer);

    ControllerReveal Revealed(PlayerId viewer);

    SpectatorView Spectate(PlayerId seat);

    ActionOffer Actions(PlayerId player);

    /// <summary>
    /// The revision counts from the caller's last known point, so events already seen are not
    /// resent.
    /// </summary>
    Recount EventsSince(int revision, PlayerId viewer);

    Recount SpectatorEventsSince(int revision);

    Submitted Submit(Submission submission);
}
