using System;
using Badlands.ServerClient;

namespace Badlands.Unity.Player
{
    /// <summary>
    /// What to do about a kept link when the player comes back from a pause. One decision for
    /// every link, so that they cannot drift apart in when the server is touched.
    /// </summary>
    /// <remarks>
    /// A lost link starts a fresh round. A pause at least as long as the server's silence limit
    /// drops the link at once so it is taken again. Anything else is probed.
    /// </remarks>
    public static class ResumeRule
    {
        /// <summary>What to do about a linked player once the tap is back.</summary>
        public static ResumeStep For(LinkHealth health, TimeSpan paused)
        {
            // A lost link is retried no matter how long the pause lasted, so health is checked
            // before duration.
            if (health == LinkHealth.Lost)
            {
                return ResumeStep.FreshRound;
            }
            // The comparison is inclusive. A pause exactly equal to the server's silence limit
            // already leads to a retake rather than a probe.
            if (paused >= LinkPulse.ServerSilence)
            {
                // A pause this long may have outlived the connection even where its health
                // still reads as healthy, so health does not excuse the silence itself.
                return ResumeStep.Retake;
            }
            return ResumeStep.Probe;
        }

        /// <summary>Applies <see cref="For"/> to every link that is held.</summary>
        public static void Resumed(TimeSpan paused)
        {
            foreach (var link in KeptLink.Live())
            {
                switch (For(link.Health, paused))
                {
                    case ResumeStep.FreshRound:
                        link.Retry();
                        break;
                    case ResumeStep.Retake:
                        link.DropNow();
                        break;
                    // Probe is also the fallback for any step not listed above.
                    default:
                        link.Probe();
                        break;
                }
            }
        }
    }
}
