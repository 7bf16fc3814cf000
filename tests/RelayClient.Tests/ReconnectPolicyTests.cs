/*
 * Drives ReconnectPolicy with a FakeTimeProvider so its back-off waits can be stepped exactly
 * instead of elapsing.
 */
using Microsoft.Extensions.Time.Testing;
using RelayClient.Reconnection;

namespace RelayClient.Tests;

public class ReconnectPolicyTests
{
    [Fact]
    public async Task BackOff_DoublesUpToThirtySeconds_AndResetGoesBackToOne()
    {
        var time = new FakeTimeProvider();
        var policy = new ReconnectPolicy(time);

        // Waits double from one second and stop at 30: doubling 16 would give 32, so the cap
        // applies.
        foreach (var seconds in new[] { 1, 2, 4, 8, 16, 30, 30 })
            await AssertWaits(policy, time, seconds);

        policy.Reset();
        await AssertWaits(policy, time, 1);
    }

    [Fact]
    public async Task ForceImmediate_EndsTheWaitUnderWay_OrSkipsTheNextOne()
    {
        var time = new FakeTimeProvider();
        var policy = new ReconnectPolicy(time);

        var wait = policy.DelayAsync(CancellationToken.None);
        // Called while a wait is pending, ForceImmediate cancels that wait.
        policy.ForceImmediate();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => wait);

        // Called with no wait pending, it lets only the next DelayAsync complete at once; the one
        // after waits again.
        policy.ForceImmediate();
        Assert.True(policy.DelayAsync(CancellationToken.None).IsCompleted);
        Assert.False(policy.DelayAsync(CancellationToken.None).IsCompleted);
    }

    private static async Task AssertWaits(ReconnectPolicy policy, FakeTimeProvider time, int seconds)
    {
        var wait = policy.DelayAsync(CancellationToken.None);
        // One millisecond before the expected delay the wait must still be pending, and the last
        // millisecond must release it.
        time.Advance(TimeSpan.FromSeconds(seconds) - TimeSpan.FromMilliseconds(1));
        Assert.False(wait.IsCompleted);
        time.Advance(TimeSpan.FromMilliseconds(1));
        await wait.WaitAsync(TimeSpan.FromSeconds(5));
    }
}
