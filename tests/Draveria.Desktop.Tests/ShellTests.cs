/*
 * Exercises the single-instance handoff between launches, deep-link extraction from command-line
 * arguments, the per-tab navigation lifetime and the renderer recovery budget. Two
 * SingleInstanceManager objects in one process play the first and second launch, with ownership
 * released by Dispose. The lifetime tests set navigation ids by hand and check which calls still
 * succeed after a later Begin or an invalidation.
 */
using Draveria.Desktop.Services;
using Xunit;

namespace Draveria.Desktop.Tests;

/// <summary>Single instance as App uses it, the tab's navigation lifetime, and the renderer recovery budget.</summary>
public sealed class ShellTests
{
    [Fact]
    public async Task ASecondLaunchHandsItsRequestToTheFirst()
    {
        using var first = new SingleInstanceManager();
        Assert.True(first.TryAcquireOwnership());
        // RunContinuationsAsynchronously keeps the awaiting test from running inline on the
        // server's callback thread.
        var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        first.StartServer(message => received.TrySetResult(message));

        using (var second = new SingleInstanceManager())
        {
            // The second launch cannot take ownership, so it passes its link to the first. The
            // link arrives through the callback given to StartServer.
            Assert.False(second.TryAcquireOwnership());
            Assert.True(second.SignalPrimary("draveria://billing/return"));
        }
        Assert.Equal("draveria://billing/return", await received.Task.WaitAsync(TimeSpan.FromSeconds(10)));

        // Disposing the first manager frees ownership for a new one. Its using declaration
        // disposes it again at the end of the method.
        first.Dispose();
        using var next = new SingleInstanceManager();
        Assert.True(next.TryAcquireOwnership());
    }

    [Fact]
    public void ExtractDeepLinkTakesOnlyADraveriaLink()
    {
        Assert.Equal("draveria://auth/callback?state=a",
            SingleInstanceManager.ExtractDeepLink(["--new-window", "https://studio.example/app", "draveria://auth/callback?state=a"]));
        Assert.Null(SingleInstanceManager.ExtractDeepLink(["--new-window", "draveria", "notdraveria://x"]));
    }

    [Fact]
    public void ANavigationSettlesOnceAndOnlyWhileCurrent()
    {
        var lifetime = new TabNavigationLifetime();
        // A navigation settles once: after Complete a timeout fails, and after a timeout Complete
        // fails. A newer Begin makes the older id stale.
        lifetime.Begin(1);
        Assert.True(lifetime.IsCurrentNavigation(1));
        Assert.True(lifetime.Complete(1));
        Assert.False(lifetime.Complete(1));
        Assert.False(lifetime.TryTimeout(1));

        lifetime.Begin(2);
        Assert.True(lifetime.TryTimeout(2));
        Assert.False(lifetime.Complete(2));
        lifetime.Begin(3);
        Assert.False(lifetime.Complete(2));
        Assert.False(lifetime.IsCurrentNavigation(2));
    }

    [Fact]
    public void RevealNeedsTheLiveRevisionAndTicket()
    {
        var lifetime = new TabNavigationLifetime();
        lifetime.Begin(1);
        // Revision and SurfaceTicket are captured right after Begin, and the reveal checks need
        // the live values. A null ticket is refused.
        var revision = lifetime.Revision;
        var ticket = lifetime.SurfaceTicket;
        Assert.True(lifetime.CanReveal(revision));
        Assert.True(lifetime.CanRevealSurface(ticket));
        Assert.False(lifetime.CanRevealSurface(null));

        // InvalidateReveal retires the captured revision. Begin(2) issues a new surface ticket,
        // and InvalidateSurface retires even the live one.
        lifetime.InvalidateReveal();
        Assert.False(lifetime.CanReveal(revision));

        lifetime.Begin(2);
        Assert.False(lifetime.CanRevealSurface(ticket));
        var live = lifetime.SurfaceTicket;
        lifetime.InvalidateSurface();
        Assert.False(lifetime.CanRevealSurface(live));
    }

    [Fact]
    public void RendererRecoveryIsBoundedWithinAMinute()
    {
        // Times are passed in as offsets, so the budget judges against the clock reading it is
        // given. Two recoveries within a minute pass and a third at +30s is refused. At +61s the
        // first attempt is over a minute old, so recovery is allowed again.
        var budget = new RendererRecoveryBudget();
        var start = TimeSpan.FromMinutes(10);
        Assert.True(budget.TryRecover(start));
        Assert.True(budget.TryRecover(start + TimeSpan.FromSeconds(5)));
        Assert.False(budget.TryRecover(start + TimeSpan.FromSeconds(30)));
        Assert.True(budget.TryRecover(start + TimeSpan.FromSeconds(61)));
    }
}
