namespace Draveria.Desktop;

/// <summary>
/// The lifecycle of a tab's current top-level navigation: which navigation is current, whether it has
/// settled (completed or timed out, once), the reveal revision that retires stale timers, and the
/// surface ticket a page must echo to reveal itself.
/// </summary>
internal sealed class TabNavigationLifetime
{
    private ulong? _current;
    private bool _settled;

    public long Revision { get; private set; }
    public string? SurfaceTicket { get; private set; }

    public void Begin(ulong navigationId)
    {
        _current = navigationId;
        _settled = false;
        SurfaceTicket = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(16));
        Revision++;
    }

    public bool IsCurrentNavigation(ulong navigationId) => _current == navigationId;

    /// <summary>True once, for the current navigation that has neither completed nor timed out.</summary>
    public bool Complete(ulong navigationId) => Settle(navigationId);

    /// <summary>As <see cref="Complete"/>, the navigation then counting as timed out.</summary>
    public bool TryTimeout(ulong navigationId) => Settle(navigationId);

    public void InvalidateReveal() => Revision++;

    public bool CanReveal(long revision) => revision == Revision;

    public void InvalidateSurface() => SurfaceTicket = null;

    public bool CanRevealSurface(string? ticket) => ticket is not null && ticket == SurfaceTicket;

    private bool Settle(ulong navigationId)
    {
        if (_current != navigationId || _settled) return false;
        _settled = true;
        return true;
    }
}
