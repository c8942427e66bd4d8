/*
 * Checks ResumeRule.For's choice of step from link health and pause length. Then checks
 * ResumeRule.Resumed against a KeptLink held at the shared game server.
 */
using Badlands.ServerClient;
using Xunit;

namespace Badlands.Unity.Player.Tests;

public class ResumeRuleTests
{
    [Fact]
    public void A_lost_link_starts_a_fresh_round_a_silence_long_pause_retakes_and_a_short_one_probes()
    {
        Assert.Equal(ResumeStep.FreshRound, ResumeRule.For(LinkHealth.Lost, TimeSpan.Zero));
        Assert.Equal(ResumeStep.Retake, ResumeRule.For(LinkHealth.Healthy, LinkPulse.ServerSilence));
        // One millisecond short of ServerSilence gives Probe, not Retake.
        Assert.Equal(ResumeStep.Probe, ResumeRule.For(LinkHealth.Reconnecting, LinkPulse.ServerSilence - TimeSpan.FromMilliseconds(1)));
    }
}

/// <summary>
/// Shares GameServerFixture, and runs one test at a time, with the other "game server" tests.
/// </summary>
[Collection("game server")]
public class KeptLinkTests(GameServerFixture server)
{
    [Fact]
    public void A_resume_after_a_silence_long_pause_drops_a_held_link_once_and_a_reconnect_round_holds_a_new_one()
    {
        var downs = 0;
        using var kept = new KeptLink(() => Interlocked.Increment(ref downs));
        kept.Hold(ServerLink.Connect(server.Address));
        Assert.Equal(LinkHealth.Healthy, kept.Health);

        // A pause of exactly ServerSilence makes the held link drop, calling the down callback
        // once.
        ResumeRule.Resumed(LinkPulse.ServerSilence);

        Assert.Equal(1, downs);
        Assert.True(kept.Failing);
        Assert.Equal(LinkHealth.Reconnecting, kept.Health);
        var tries = 0;
        // The first attempt returns false and the second connects and holds a new link. Reconnect
        // keeps trying and returns true.
        Assert.True(kept.Reconnect(() => ++tries == 2 && kept.Hold(ServerLink.Connect(server.Address))));
        Assert.Equal(2, tries);
        Assert.Equal(LinkHealth.Healthy, kept.Health);
        Assert.False(kept.Failing);
    }
}
