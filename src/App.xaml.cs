using System.Windows;
using System.Windows.Shell;
using System.Windows.Threading;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Velopack;

namespace Draveria.Desktop;

/// <summary>
/// Hosts the process and owns the cross-window state and single-instance and
/// updater services. The one deliberately shared surface is the
/// authenticated session: it is a single process-wide instance that the app
/// observes, so there is exactly one sign-in and one profile for the whole app.
/// </summary>
public partial class App : Application
{
    private SingleInstanceManager? _instance;
    private WindowManager? _manager;
    private KeyboardShortcuts? _shortcuts;
    private SessionStore? _session;

    // Flipped once the app is fully launched and interactive. From this
    // point on an unhandled UI exception is last-resort only: the app logs
    // it and keeps running instead of terminating.
    private bool _startupComplete;

    public App()
    {
        // Velopack must hook process startup before any other work and must
        // shut the process down if setup activation should terminate it.
        try
        {
            // On uninstall, the protocol registration is removed before the files go.
            VelopackApp.Build()
                .OnBeforeUninstallFastCallback(_ => ProtocolRegistrar.Unregister())
                .Run();
        }
        catch
        {
            // Velopack setup inspection must never prevent the app from starting.
        }
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Create the data root up-front: single-instance pipes need it, and a
        // first launch must not depend on anything having run before.
        Directory.CreateDirectory(AppConfig.DataRoot);

        AppLog.Init();
        // Before launch finishes, an unhandled UI exception ends the app.
        // After launch, it is logged and the app keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            AppLog.Error("Unhandled UI exception", args.Exception);
            // The exception is logged in both phases; leaving Handled false lets WPF terminate the
            // process.
            args.Handled = _startupComplete;
        };
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            AppLog.Error("Unhandled domain exception", args.ExceptionObject as Exception);

        var (deepLink, requestedWindow) = ParseArgs(e.Args);

        _instance = new SingleInstanceManager();
        if (!_instance.TryAcquireOwnership())
        {
            // Another instance owns the channel: defer to it and exit. Retry
            // once if the pipe went away in the meantime.
            if (_instance.SignalPrimary(deepLink ?? (requestedWindow ? "--new-window" : string.Empty)))
            {
                // Shutdown only queues the exit, so the return is what keeps this secondary
                // process from running the rest of startup.
                Shutdown();
                return;
            }
            // If this second attempt succeeds, the process falls through and becomes the primary,
            // handling its own link or window request itself.
            if (!_instance.TryAcquireOwnership())
            {
                MessageBox.Show(
                    "Draveria is already running but could not receive this request. " +
                    "Open its window and try again.",
                    "Draveria", MessageBoxButton.OK, MessageBoxImage.Information);
                Shutdown();
                return;
            }
        }

        try
        {
            // A registration failure is logged only and does not stop launch.
            ProtocolRegistrar.EnsureRegistered();
        }
        catch (Exception ex)
        {
            AppLog.Error("Protocol registration", ex);
        }

        _manager = new WindowManager();

        // WM_ENDSESSION and logoff are not delivered through a WPF window's
        // Closing event, so the windows never see them and their own persist
        // never runs. Run the one persistence implementation synchronously
        // and never veto the session end.
        SessionEnding += (_, _) => _manager?.PersistState();
        _session = new SessionStore();
        // The manager gets the session before any window is opened by the NewWindow call below.
        _manager.Session = _session;
        _session.RestoreOnLaunch();
        _shortcuts = new KeyboardShortcuts(Dispatcher, _manager);
        ConfigureJumpList();

        _instance.StartServer(message =>
        {
            // Messages are queued to the UI dispatcher, and any that arrive after shutdown has
            // begun are dropped instead of reaching disposed windows.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (Dispatcher.HasShutdownStarted) return;
                _manager?.HandleExternalMessage(message);
            }));
        });

        // After the instance check passes: a second launch must never check,
        // download, or stage an update.
        UpdateService.StartBackgroundCheck();

        // First launch opens the initial window.
        _manager.NewWindow(null);

        // Observe the process-wide session from here on.
        _session.PropertyChanged += OnSessionStateChanged;

        _startupComplete = true;

        if (deepLink is not null)
        {
            // Handle a protocol activation delivered as this process's own
            // command line. Queued through the dispatcher so it runs after
            // OnStartup returns: the window must already exist for the
            // request to be delivered.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() => _manager.HandleExternalMessage(deepLink)));
        }
    }

    /// <summary>
    /// Reacts to the process-wide session state.
    /// </summary>
    private void OnSessionStateChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(SessionStore.State)) return;
        // Non-null here because this handler is attached only after _session is assigned. States
        // other than these two are ignored.
        switch (_session!.State)
        {
            case AuthState.Unauthenticated:
                // Queued instead of run inline, so the window switch happens after the change
                // notification returns.
                Dispatcher.BeginInvoke(() => _manager!.SignOutToAuth());
                break;
            case AuthState.Authenticated:
                Dispatcher.BeginInvoke(() => _manager!.EnterWorkspacePrimary());
                break;
        }
    }

    private static (string? deepLink, bool requestedWindow) ParseArgs(string[] args)
    {
        var deepLink = SingleInstanceManager.ExtractDeepLink(args);
        // An exact, case-insensitive match on the whole argument.
        var requestedWindow = args.Any(a => string.Equals(a, "--new-window", StringComparison.OrdinalIgnoreCase));
        return (deepLink, requestedWindow);
    }

    /// <summary>
    /// Adds a "New Window" task to the taskbar jump list.
    /// </summary>
    private void ConfigureJumpList()
    {
        try
        {
            var executable = Environment.ProcessPath;
            // Without a process path there is nothing to launch, so no jump list is set.
            if (string.IsNullOrEmpty(executable)) return;
            var list = new JumpList { ShowFrequentCategory = false, ShowRecentCategory = false };
            list.JumpItems.Add(new JumpTask
            {
                Title = "New Window",
                Description = "Open a new Draveria window",
                Arguments = "--new-window",
                ApplicationPath = executable,
                IconResourcePath = executable
            });
            JumpList.SetJumpList(this, list);
        }
        catch (Exception ex)
        {
            // A jump list failure is logged only and does not affect startup.
            AppLog.Error("JumpList", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        UpdateService.Stop();
        // Unwire the session observer first so tearing down does not read a
        // half-disposed process-wide instance.
        if (_session is not null) _session.PropertyChanged -= OnSessionStateChanged;
        _shortcuts?.Dispose();
        _manager?.Dispose();
        // The single-instance manager is disposed last, after the windows and shortcuts.
        _instance?.Dispose();
        base.OnExit(e);
    }
}
