using Draveria.Desktop.Configuration;
using Velopack;

namespace Draveria.Desktop.Services;

internal enum UpdateStage { Idle, Checking, Downloading, Ready, UpToDate, Failed, Unsupported, Restarting }

internal enum UpdateAction { None, Check, Restart, Download }

/// <summary>What the updater is doing; Version is the update's version once one is known.</summary>
internal sealed record UpdateSnapshot(UpdateStage Stage, string? Version, int Progress, bool RestartFailed);

/// <summary>
/// Velopack updates from <see cref="AppConfig.UpdateFeed"/>: a check soon after launch and every few
/// hours, the download staged in the background, applied on "Restart &amp; update". A build that no
/// Velopack installer put in place, or one with no feed, reports Unsupported.
/// </summary>
internal static class UpdateService
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan Interval = TimeSpan.FromHours(4);
    private static readonly object Gate = new();
    private static Timer? _timer;
    private static UpdateManager? _manager;
    private static UpdateInfo? _ready;
    private static int _checking;

    public static UpdateSnapshot Current { get; private set; } = new(UpdateStage.Idle, null, 0, false);

    /// <summary>Raised off the UI thread; listeners marshal to their own dispatcher.</summary>
    public static event Action<UpdateSnapshot>? Changed;

    public static void StartBackgroundCheck()
    {
        lock (Gate) _timer ??= new Timer(_ => _ = CheckAsync(), null, FirstCheck, Interval);
    }

    public static void Stop()
    {
        lock (Gate)
        {
            _timer?.Dispose();
            _timer = null;
        }
    }

    public static async Task CheckAsync()
    {
        // One check at a time; a click during a background check joins nothing and returns.
        if (Interlocked.Exchange(ref _checking, 1) == 1) return;
        string? version = null;
        try
        {
            if (Manager() is not { IsInstalled: true } manager)
            {
                Publish(new(UpdateStage.Unsupported, null, 0, false));
                return;
            }
            if (_ready is not null)
            {
                Publish(new(UpdateStage.Ready, _ready.TargetFullRelease.Version.ToString(), 100, false));
                return;
            }
            Publish(new(UpdateStage.Checking, null, 0, false));
            var info = await manager.CheckForUpdatesAsync();
            if (info is null)
            {
                Publish(new(UpdateStage.UpToDate, null, 0, false));
                return;
            }
            version = info.TargetFullRelease.Version.ToString();
            Publish(new(UpdateStage.Downloading, version, 0, false));
            await manager.DownloadUpdatesAsync(info, progress => Publish(new(UpdateStage.Downloading, version, progress, false)));
            _ready = info;
            Publish(new(UpdateStage.Ready, version, 100, false));
        }
        catch (Exception ex)
        {
            AppLog.Error("Update check", ex);
            Publish(new(UpdateStage.Failed, version, 0, false));
        }
        finally { Interlocked.Exchange(ref _checking, 0); }
    }

    /// <summary>Applies the staged update and restarts; a failure leaves it Ready with RestartFailed set.</summary>
    public static void Restart()
    {
        if (_ready is not { } ready || Manager() is not { } manager) return;
        var version = ready.TargetFullRelease.Version.ToString();
        Publish(new(UpdateStage.Restarting, version, 100, false));
        try { manager.ApplyUpdatesAndRestart(ready.TargetFullRelease); }
        catch (Exception ex)
        {
            AppLog.Error("Restart to update", ex);
            Publish(new(UpdateStage.Ready, version, 100, true));
        }
    }

    public static void OpenDownloadPage() => SystemBrowser.Open(AppConfig.BaseUrl + "/download");

    private static UpdateManager? Manager()
    {
        lock (Gate)
        {
            if (_manager is not null || AppConfig.UpdateFeed is not { } feed) return _manager;
            try { _manager = new UpdateManager(feed); }
            catch (Exception ex) { AppLog.Error("Create update manager", ex); }
            return _manager;
        }
    }

    private static void Publish(UpdateSnapshot snapshot)
    {
        Current = snapshot;
        Changed?.Invoke(snapshot);
    }
}
