namespace Draveria.Desktop;

/// <summary>A tab reloads a crashed renderer by itself at most twice a minute; after that the user decides.</summary>
internal sealed class RendererRecoveryBudget
{
    private const int MaxRecoveries = 2;
    private static readonly TimeSpan Window = TimeSpan.FromSeconds(60);
    private readonly Queue<TimeSpan> _recoveries = new();

    /// <param name="now">A monotonic clock reading.</param>
    public bool TryRecover(TimeSpan now)
    {
        while (_recoveries.Count > 0 && now - _recoveries.Peek() >= Window) _recoveries.Dequeue();
        if (_recoveries.Count >= MaxRecoveries) return false;
        _recoveries.Enqueue(now);
        return true;
    }
}
