using System;
using System.Drawing;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Microsoft.Web.WebView2.Core;

namespace Draveria.Desktop;

/// <summary>
/// One tab = one WebView2 hosting draveria.com inside the Draveria workspace.
///
/// Tabs share the WindowManager's CoreWebView2Environment, and therefore share one
/// WebView2 profile: the same cookies, IndexedDB and local storage.
/// </summary>
public partial class TabView : System.Windows.Controls.UserControl
{
    private readonly WindowManager _manager;
    private readonly string _initialUrl;

    private OAuthCoordinator? _oauth;
    private DesktopBridge? _bridge;
    private string? _pendingDeepLink;
    private string? _pendingNavigationUrl;
    private readonly long _sessionRevision;
    private readonly PendingDesktopCommands _pendingCommands = new();
    private bool _deliveringCommands;
    private bool _isSelected;
    private bool _setupComplete;

    /// <summary>Whether the first top-level load completed. Gates the offline screen: we must never show it
    /// after content has been shown (a bridge navigation can also fail, e.g. cancelled→NavigationError).</summary>
    private bool _firstLoadSucceeded;

    /// <summary>Failsafe that reveals the surface if prepare/discover/first render stalls after navigation completes.</summary>
    private System.Windows.Threading.DispatcherTimer? _revealFallback;
    private System.Windows.Threading.DispatcherTimer? _navigationDeadline;
    private ulong? _deadlineNavigationId;
    private readonly RendererRecoveryBudget _rendererRecovery = new();
    /// <summary>The in-flight navigation's observable lifecycle. Splash owns reveal; browser chrome owns navigation state.</summary>
    private readonly TabNavigationLifetime _navigationLifetime = new();
    private bool _rendererRecoveryExhausted;

    private bool _initialized;
    private bool _initializing;
    private DateTime? _lastDownloadStartedUtc;
    private bool _retryWhenOnline;
    private bool _closed;
    private Window? _hostWindow;
    /// <summary>Shell palette at construction — used only for the first paint before the page's own theme is known.</summary>
    private readonly bool _initialDark;
    /// <summary>The splash of a workspace surface: a skeleton of the workspace instead of the mark.</summary>
    private readonly SkeletonView? _skeleton;

    /// <summary>The page's document title without the product suffix.</summary>
    public string Title { get; private set; } = "Draveria";

    /// <summary>The workspace theme this tab's page last reported — <c>"dark"</c> or <c>"light"</c>.</summary>
    public string ReportedTheme { get; private set; } = "light";

    public bool CanGoBack { get; private set; }
    public bool CanGoForward { get; private set; }
    public bool IsLoading { get; private set; }
    public string? CurrentUrl { get; private set; }

    /// <summary>The URL to show if this tab is offered for restore after a crash.</summary>
    internal string? RestoreUrl => CurrentUrl ?? _pendingNavigationUrl ?? _initialUrl;
    internal bool IsWorkspaceSurface => IsWorkspaceUrl(_pendingNavigationUrl ?? CurrentUrl ?? _initialUrl);

    // ---------------------------------------------------------------- events

    public event EventHandler? TitleChanged;
    public event EventHandler<string>? ThemeReported;
    public event EventHandler? NavigationStateChanged;
    public event EventHandler<string>? NewTabRequested;
    public event EventHandler? CloseRequested;
    public event EventHandler? FocusRequested;
    /// <summary>True while a page in this tab holds Fullscreen — image lightboxes, video players.</summary>
    public event EventHandler<bool>? FullscreenChanged;

    internal TabView(WindowManager manager, string initialUrl, bool dark)
    {
        InitializeComponent();
        _manager = manager;
        // -1 stands for "no session at construction". HasCurrentSession compares against this
        // value, so a tab outlives neither a sign-out nor a sign-in as someone else.
        _sessionRevision = manager.Session?.Revision ?? -1;
        _initialUrl = initialUrl; // validated by the caller against NavigationPolicy.IsInAppUrl
        _initialDark = dark;
        ReportedTheme = dark ? "dark" : "light";

        // WebView2 is the only presentation for this tab. The native container stays
        // hidden until the selected WebView's own surface, navigation and preparation work can reveal.
        WebView.DefaultBackgroundColor = CanvasColor(dark);
        // Starts Hidden; SyncWebViewVisibility switches to Visible or Collapsed once the host
        // window is known.
        Visibility = Visibility.Hidden;
        WebView.Visibility = Visibility.Hidden;
        _skeleton = IsWorkspaceSurface ? new SkeletonView(dark) : null;
        if (_skeleton is not null) Splash.Children.Add(_skeleton);
        SplashMark.Visibility = _skeleton is null ? Visibility.Visible : Visibility.Collapsed;

        // Loaded can fire again after the control is re-parented; WatchHostWindow and
        // EnsureInitializedAsync both ignore repeat calls.
        Loaded += async (_, _) =>
        {
            WatchHostWindow();
            if (_isSelected) await EnsureInitializedAsync();
        };
    }

    /// <summary>
    /// Keeps the WebView subordinate to the Draveria window itself, so activating another application
    /// cannot let the child window remain above that application.
    /// </summary>
    private void WatchHostWindow()
    {
        // Subscribes to the host window at most once until CleanupForClose clears it.
        if (_hostWindow != null) return;
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
        {
            _hostWindow.Closed += OnHostWindowClosed;
            _hostWindow.Activated += OnHostWindowActivated;
            _hostWindow.StateChanged += OnHostWindowStateChanged;
            _hostWindow.IsVisibleChanged += OnHostWindowVisibilityChanged;
        }
        SyncWebViewVisibility();
    }

    private void OnHostWindowClosed(object? sender, EventArgs e)
    {
        CleanupForClose();
    }

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        SyncWebViewVisibility();
        ResumePendingCommands();
    }

    private void OnHostWindowStateChanged(object? sender, EventArgs e) => SyncWebViewVisibility();

    private void OnHostWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e) =>
        SyncWebViewVisibility();

    private void SyncWebViewVisibility()
    {
        if (_closed) return;
        // Keep the host's own visual state in the one visual tree that cannot escape
        // the WPF window, regardless of which parent is responsible for this tab.
        var hostVisibility = _isSelected ? Visibility.Visible : Visibility.Collapsed;
        // An unselected tab is Collapsed, so it takes no layout space and cannot cover the
        // selected one.
        if (Visibility != hostVisibility) Visibility = hostVisibility;
        // With no host window yet the WebView counts as visible; a minimized or hidden host always
        // collapses it.
        var visible = _isSelected && (_hostWindow?.IsVisible ?? true)
            && _hostWindow?.WindowState != WindowState.Minimized;
        var nativeVisibility = visible ? Visibility.Visible : Visibility.Collapsed;
        if (WebView.Visibility != nativeVisibility) WebView.Visibility = nativeVisibility;
    }

    /// <summary>True only for an exact Draveria workspace route. Landing/auth tabs must keep their own surface.</summary>
    private static bool IsWorkspaceUrl(string? url)
    {
        // Only in-app URLs with path /app or under /app/ count; "/apple" is not a workspace route.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || !NavigationPolicy.IsInAppUrl(uri)) return false;
        var path = uri.AbsolutePath;
        return path.Equals("/app", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("/app/", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>The shell canvas the WebView is prepared for; the live page theme always wins once loaded.</summary>
    private static Color CanvasColor(bool dark) => dark ? Color.FromArgb(18, 18, 18) : Color.FromArgb(252, 251, 248);

    /// <summary>
    /// Anti-flicker prepaint — mirrors the web app's own pre-hydration theme script. Draveria
    /// stores its theme under one localStorage key and stamps <c>dark</c> on the root element;
    /// we do the same synchronously at document-creation so the very first paint is already
    /// in the right theme. It does nothing on other origins, and swallows every error so the
    /// injection itself cannot fail the navigation.
    /// </summary>
    private static string ThemeSeedScript(bool shellDark)
    {
        // Used when the stored theme is missing or neither value; the script also writes it back,
        // so the first choice persists.
        var fallback = shellDark ? "dark" : "light";
        return @"(function () {
  try {
    if (!/^https:\/\/(www\.)?draveria\.com$/.test(location.origin)) return;
    var theme = null;
    try { theme = localStorage.getItem('draveria:app-theme'); } catch (e) {}
    if (theme !== 'dark' && theme !== 'light') theme = '" + fallback + @"';
    try { localStorage.setItem('draveria:app-theme', theme); } catch (e) {}
    var d = document.documentElement;
    d.classList.toggle('dark', theme === 'dark');
    d.dataset.appTheme = theme;
    d.style.colorScheme = theme;
    d.style.backgroundColor = theme === 'dark' ? '#121212' : '#fcfbf8';
  } catch (e) {}
})();";
    }

    /// <summary>Called by the workspace page via the bridge once it has real content — never from a navigation event.</summary>
    private void RevealOnSurfaceReady(string ticket)
    {
        // The ticket must belong to the current navigation, so readiness from an earlier document
        // is ignored.
        if (!_navigationLifetime.CanRevealSurface(ticket) || !HasCurrentSession) return;
        RevealWebSurface();
    }

    /// <summary>Hides the splash and error panel. Only reachable after the renderer has presented content.</summary>
    private void RevealWebSurface()
    {
        // An error on screen always wins; only retry clears it, so a late readiness message cannot
        // hide it.
        if (_closed || ErrorPanel.Visibility == Visibility.Visible) return;
        CancelNavigationDeadline();
        HideOverlays();
        ResumePendingCommands();
    }

    /// <summary>
    /// Arms a failsafe so a reachable-but-stuck workspace (prepare/discovery/first-render stall) eventually
    /// yields a retryable message instead of an infinite splash. Cancelled by reveal / error / next navigation.
    /// </summary>
    private void ScheduleRevealFallback()
    {
        // Nothing to guard when the splash is already gone.
        if (Splash.Visibility != Visibility.Visible) return;
        CancelRevealFallback();
        var revision = _navigationLifetime.Revision;
        var t = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(8) };
        _revealFallback = t;
        t.Tick += (_, _) =>
        {
            // The fallback acts only while the tab is visible, selected, and in an active,
            // non-minimized host window (or the tab is closed). Otherwise the timer keeps ticking
            // every 8 seconds, so a background tab is never switched to an error it has not shown.
            if (_closed || (IsVisible && _isSelected && (_hostWindow is null || (_hostWindow.IsActive && _hostWindow.WindowState != WindowState.Minimized))))
            {
                t.Stop();
                if (ReferenceEquals(_revealFallback, t)) _revealFallback = null;
                // The captured revision goes stale once a later navigation or reveal invalidates
                // it, so an old timer cannot act on a newer page.
                if (!_closed && _navigationLifetime.CanReveal(revision) && Splash.Visibility == Visibility.Visible)
                {
                    // A trusted page that never reported readiness is treated as failed. Any other
                    // origin has no readiness signal, so it is simply revealed.
                    if (NavigationPolicy.IsTrustedOrigin(NavigationPolicy.OriginOf(CurrentUrl)))
                        ShowError("Can’t load Draveria",
                            "The page did not finish loading. Try again.");
                    else RevealWebSurface();
                }
            }
        };
        t.Start();
    }

    private void CancelRevealFallback()
    {
        _revealFallback?.Stop();
        _revealFallback = null;
        // Also retires the current reveal revision, so a timer created earlier cannot act.
        _navigationLifetime.InvalidateReveal();
    }

    private void ScheduleNavigationDeadline(ulong navigationId)
    {
        // A repeated start for the same navigation id while the splash is up keeps the original
        // 75-second clock rather than restarting it, as happens when a redirect raises
        // NavigationStarting again.
        if (Splash.Visibility == Visibility.Visible && _deadlineNavigationId == navigationId) return;
        CancelNavigationDeadline();
        _deadlineNavigationId = navigationId;
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(75) };
        _navigationDeadline = timer;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Only the timer still held in _navigationDeadline may act; a timer replaced or
            // cancelled before its tick is ignored.
            if (!ReferenceEquals(_navigationDeadline, timer)) return;
            _navigationDeadline = null;
            _deadlineNavigationId = null;
            // TryTimeout refuses once the navigation has completed or been superseded, so a late
            // tick cannot override a real result.
            if (_closed || Splash.Visibility != Visibility.Visible || !_navigationLifetime.TryTimeout(navigationId))
                return;
            IsLoading = false;
            try { WebView.CoreWebView2?.Stop(); }
            catch (Exception ex) { AppLog.Error("Stop timed-out navigation", ex); }
            NavigationStateChanged?.Invoke(this, EventArgs.Empty);
            ShowError("Draveria is taking too long to load", "Check your connection and try again.", retryWhenOnline: true);
        };
        timer.Start();
    }

    private void CancelNavigationDeadline()
    {
        _navigationDeadline?.Stop();
        _navigationDeadline = null;
        _deadlineNavigationId = null;
    }

    private async Task EnsureInitializedAsync()
    {
        if (_initialized || _initializing) return;
        // Set before the first await so a second Loaded or SetSelected call during setup returns
        // at once. It stays true after a failure or an early session return; only the retry path
        // clears it to start again.
        _initialized = true;
        _initializing = true;
        try
        {
            var environment = await _manager.GetEnvironmentAsync();
            CoreWebView2ControllerOptions? controllerOptions = null;
            try
            {
                controllerOptions = environment.CreateCoreWebView2ControllerOptions();
                // A failure to set the colour only loses the prepaint; controller creation goes
                // on.
                TrySet("Initial browser canvas", () =>
                    controllerOptions.DefaultBackgroundColor = CanvasColor(_initialDark));
            }
            catch (Exception ex) { AppLog.Error("Create browser controller options", ex); }
            await WebView.EnsureCoreWebView2Async(environment, controllerOptions);
            var core = WebView.CoreWebView2;

            HardenSettings(core);
            await PermissionConsentMigration.ApplyAsync(core.Profile);
            // The session may have ended during the awaits above; stop before any script is
            // registered or page loaded.
            if (!HasCurrentSession) return;

            // Must be registered BEFORE the first Navigate — and deliberately on every
            // tab, not just the first one to open, since the bridge decides who its page
            // can talk to. Tabs created afterwards (a shift-clicked link, say) must get
            // the same script as the rest, or their pages would have no way to finish.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript.Load());
            // Page-tier anti-flicker: seeds the stored theme before first paint. Registered after the bridge so a
            // draveria.com document gets both.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(ThemeSeedScript(_initialDark));
            // Registered before WireEvents and the first Navigate so every document, including the
            // first, gets it.
            await core.AddScriptToExecuteOnDocumentCreatedAsync(BridgeScript.LoadSurface());
            WireEvents(core);

            // The one-time token arrives as a deep link to the already-running process. While a user is
            // signed in, generic OAuth/SAML callbacks must not reach the WebView; exact account-link,
            // billing-return and same-device checkout-result links are the narrow exceptions.
            _oauth = new OAuthCoordinator(
                core,
                Dispatcher,
                onInteractiveFlowStarted: () => FocusRequested?.Invoke(this, EventArgs.Empty),
                adoptExternalSession: (cookie, email) => _manager.Session?.AdoptExternalSession(cookie, email) ?? false,
                notifyExternalSignIn: (title, body) => _manager.Toast.Notify(title, body),
                currentSessionRevision: () => _manager.Session?.Revision ?? -1);
            _bridge = new DesktopBridge(_manager.Toast, theme =>
            {
                ReportedTheme = theme;
                // Realign the WebView's own canvas with the page's theme as soon as it
                // reports, so a live light⇄dark toggle also recolours the initial paint
                // of every future navigation instead of flashing the build-time shell.
                WebView.DefaultBackgroundColor = CanvasColor(theme == "dark");
                ThemeReported?.Invoke(this, theme);
            }, onSessionExpired: SignalWebSessionEnded,
               onSignedOut: SignalWebSessionEnded,
               onSurfaceReady: RevealOnSurfaceReady);

            // Apply the saved zoom BEFORE the first navigation, so the new tab
            // loads already sized. ZoomFactor is per-CoreWebView2 and persisted via ZoomFactorChanged below.
            try { WebView.ZoomFactor = Prefs.Load().Zoom; }
            catch (Exception ex) { AppLog.Error("apply zoom", ex); }

            // The cookie is seeded before the first Navigate so the first request already carries
            // the session.
            await InjectStoredSessionCookieAsync(core);
            if (!HasCurrentSession) return;
            // Set before the pending URL is read. From here on NavigateUrl navigates directly
            // instead of replacing _pendingNavigationUrl.
            _setupComplete = true;
            // A URL sent through NavigateUrl before setup finished replaces the initial one as the
            // first navigation.
            var initialNavigation = _pendingNavigationUrl ?? _initialUrl;
            _pendingNavigationUrl = null;
            core.Navigate(initialNavigation);
            ResumePendingCommands();

            // A deep link that arrived before _oauth existed was parked in _pendingDeepLink and is
            // handled only now.
            if (_pendingDeepLink is { } pending)
            {
                _pendingDeepLink = null;
                _oauth.Handle(pending);
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("TabView init", ex);
            ShowStartupFailure();
        }
        finally { _initializing = false; }
    }

    /// <summary>
    /// Says what actually happened: an installed WebView2 runtime whose engine wouldn't start,
    /// or no runtime at all — only the latter offers the runtime download.
    /// </summary>
    private void ShowStartupFailure()
    {
        var (detail, offerRuntime) = DescribeStartupFailure();
        ShowError("Draveria can’t start", detail, offerRuntime);
    }

    private static (string detail, bool offerRuntime) DescribeStartupFailure()
    {
        string? detected = null;
        try { detected = CoreWebView2Environment.GetAvailableBrowserVersionString(); }
        catch (Exception ex) { AppLog.Error("GetAvailableBrowserVersionString", ex); }

        // A non-empty version string means a runtime is installed, so the failure is in starting
        // it, and the download button stays hidden.
        if (!string.IsNullOrWhiteSpace(detected))
            return ("Microsoft Edge WebView2 " + detected + " is installed, but its browser engine wouldn’t start. "
                + "Updating WebView2 and restarting usually fixes this.", false);

        return ("The Microsoft Edge WebView2 Runtime isn’t installed, and Draveria renders its workspace with it. "
            + "Install it, then try again.", true);
    }

    /// <summary>Seed auth only once; the shared WebView2 profile now owns durable cookies and persists refreshes.</summary>
    private async Task InjectStoredSessionCookieAsync(CoreWebView2 core)
    {
        try
        {
            var session = _manager.Session?.CurrentSession;
            if (session is null || !session.IsValid) return;
            // Reconcile any rotation a just-closed sibling tab completed before this controller reuses
            // the snapshot. This is deliberately session-shaped rather than Draveria-name shaped.
            await FollowReissuedCookieAsync(core);
            // If following the profile's cookies replaced the session's cookie, the profile
            // already holds the newer value, and writing the older snapshot would undo that
            // rotation.
            if (_manager.Session?.CurrentSession?.Cookie.Value != session.Cookie.Value) return;
            // Re-read after the await, because the session object may have been replaced while the
            // cookies were being read.
            session = _manager.Session!.CurrentSession!;
            var c = session.Cookie;
            var manager = core.CookieManager;
            // An empty stored path falls back to "/" so the cookie covers the whole site.
            var cookie = manager.CreateCookie(c.Name, c.Value, c.Domain, string.IsNullOrEmpty(c.Path) ? "/" : c.Path);
            cookie.IsHttpOnly = true;
            cookie.IsSecure = c.Secure;
            cookie.SameSite = CoreWebView2CookieSameSiteKind.Lax;
            if (c.ExpiresAt is { } expires)
                cookie.Expires = expires.UtcDateTime;
            manager.AddOrUpdateCookie(cookie);
        }
        catch (Exception ex)
        {
            AppLog.Error("InjectStoredSessionCookie", ex);
        }
    }

    /// <summary>
    /// Hands every durable cookie the profile holds for the base URL to the session, which follows a
    /// reissued session cookie. Expiry is a portable DateTimeOffset; authority remains server validation.
    /// </summary>
    private async Task FollowReissuedCookieAsync(CoreWebView2 core)
    {
        try
        {
            var current = await core.CookieManager.GetCookiesAsync(AppConfig.BaseUrl);
            foreach (var cookie in current)
            {
                // A session/browser cookie has no durable expiry to project into DPAPI, and rewriting it
                // on every navigation would needlessly replace the WebView's native cookie lifetime.
                if (cookie.IsSession) continue;
                _manager.Session?.FollowReissuedCookie(new StoredCookie
                {
                    Name = cookie.Name, Value = cookie.Value, Domain = cookie.Domain,
                    Path = cookie.Path, Secure = cookie.IsSecure,
                    ExpiresAt = new DateTimeOffset(DateTime.SpecifyKind(cookie.Expires, DateTimeKind.Utc))
                });
            }
        }
        catch (Exception ex) { AppLog.Error("Read renewed session cookie", ex); }
    }

    // ---------------------------------------------------------------- lockdown

    private static void HardenSettings(CoreWebView2 core)
    {
        var s = core.Settings;
        s.AreDevToolsEnabled = AppConfig.IsDebug;          // F12 in Debug only
        s.AreDefaultContextMenusEnabled = true;            // Copy / Paste / Inspect element still wanted
        s.IsStatusBarEnabled = false;                      // native chrome only — never a web link preview at the window's bottom edge
        s.IsZoomControlEnabled = true;                     // ZoomFactor stays wired to WebView.ZoomFactor
        // The page talks to the shell only through web messages; no native objects are exposed to
        // script.
        s.AreHostObjectsAllowed = false;
        s.IsWebMessageEnabled = true;

        // A collaborative workspace lives or dies on its keyboard shortcuts, and the page keeps the
        // best set. Let it own Ctrl+F / Ctrl+P / Ctrl+G / Alt+arrows / etc. on draveria.com...
        TrySet("AreBrowserAcceleratorKeysEnabled", () => s.AreBrowserAcceleratorKeysEnabled = true);
        // ...but DISABLE horizontal swipe navigation. With a two-finger trackpad swipe it became "navigate
        // the tab to another URL" — which combined with accelerator keys is a history/URL hijack path. Off
        // hardens it properly; precise wheel-zoom and two-finger scroll are unaffected.
        TrySet("IsSwipeNavigationEnabled", () => s.IsSwipeNavigationEnabled = false);
        // WebView2's profile has compatibility defaults the desktop shell must not inherit. We explicitly turn off
        // all native autofill and password persistence so a credential can never be serialized into the shared
        // workspace profile outside Windows Credential Manager, or before we can clear it on sign-out.
        TrySet("IsGeneralAutofillEnabled", () => s.IsGeneralAutofillEnabled = false);
        TrySet("IsPasswordAutosaveEnabled", () => s.IsPasswordAutosaveEnabled = false);
        // This control shows its own error panel, so the browser's error page is switched off.
        TrySet("IsBuiltInErrorPageEnabled", () => s.IsBuiltInErrorPageEnabled = false);
        TrySet("IsPinchZoomEnabled", () => s.IsPinchZoomEnabled = true);
        TrySet("IsReputationCheckingRequired", () => s.IsReputationCheckingRequired = true);
        // Append an app token to the canonical product identity. This is deliberately ADDITIVE, so the
        // page's UA sniffs (Mac vs Windows, WebView2-reports-Chrome) keep resolving correctly and existing
        // analytics/continuity are unchanged. It is only a compatibility/diagnostics marker — never authentication.
        TrySet("UserAgent", () => s.UserAgent = s.UserAgent + " DraveriaDesktop/" + AppConfig.Version);
        // Leave prefers-color-scheme to the OS; the first paint is coloured by the controller's
        // DefaultBackgroundColor and the theme seed script.
        TrySet("PreferredColorScheme", () => core.Profile.PreferredColorScheme = CoreWebView2PreferredColorScheme.Auto);
    }

    private static void TrySet(string name, Action apply)
    {
        try { apply(); }
        catch (Exception ex) { AppLog.Error("set " + name, ex); }
    }

    private void WireEvents(CoreWebView2 core)
    {
        core.NavigationStarting += OnNavigationStarting;
        core.DOMContentLoaded += OnDomContentLoaded;
        core.NewWindowRequested += OnNewWindowRequested;
        core.WebMessageReceived += (_, e) => _bridge?.Handle(e);
        core.PermissionRequested += OnPermissionRequested;
        // Every permission request from a frame is denied and not stored, whatever its origin.
        core.FrameCreated += (_, e) => TrySet("Frame permission policy", () =>
            e.Frame.PermissionRequested += (_, request) =>
            {
                request.State = CoreWebView2PermissionState.Deny;
                request.Handled = true;
                TrySet("Transient frame permission denial", () => request.SavesInProfile = false);
            });
        core.NavigationCompleted += OnNavigationCompleted;
        core.WebResourceResponseReceived += async (_, e) =>
        {
            // Each response from the trusted bootstrap endpoint may carry a renewed cookie, so the
            // profile is read again.
            if (Uri.TryCreate(e.Request.Uri, UriKind.Absolute, out var requestUri)
                && NavigationPolicy.IsTrustedOrigin(NavigationPolicy.OriginOf(e.Request.Uri))
                && requestUri.AbsolutePath == "/api/app/bootstrap")
                await FollowReissuedCookieAsync(core);
        };
        core.ProcessFailed += OnProcessFailed;
        core.DownloadStarting += (_, e) =>
        {
            // WebView2 follows a download by navigating to a data-control URL (e.g. about:blank).
            // Mark the moment so OnNavigationCompleted can tell a real connectivity failure from that expected transition.
            _lastDownloadStartedUtc = DateTime.UtcNow;
            // NEVER the file name / path: documents and decks can encode private titles or project names.
            try { AppLog.Info("Download started."); } catch { /* logging must never block a download */ }
        };
        core.ServerCertificateErrorDetected += OnServerCertificateErrorDetected;
        core.DocumentTitleChanged += (_, _) => UpdateTitle(core);
        core.HistoryChanged += (_, _) => RaiseNavState(core);
        core.SourceChanged += OnSourceChanged;
        core.WindowCloseRequested += (_, _) => CloseRequested?.Invoke(this, EventArgs.Empty);
        core.ContainsFullScreenElementChanged += (_, _) =>
            FullscreenChanged?.Invoke(this, core.ContainsFullScreenElement);

        // Persist a user zoom change so it survives restarts.
        WebView.ZoomFactorChanged += (_, _) =>
        {
            // Saved on every change, including the value applied at setup.
            Prefs.SaveZoom(WebView.ZoomFactor);
        };

        // Event-driven offline → auto-return: when the network comes back or the machine resumes,
        // retry an offline tab. Both events are raised off the UI thread, so QueueRecoverySignal re-marshals.
        try { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged; }
        catch (Exception ex) { AppLog.Error("subscribe NetworkAvailabilityChanged", ex); }
        try { Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged; }
        catch (Exception ex) { AppLog.Error("subscribe PowerModeChanged", ex); }
    }

    private void OnNetworkAvailabilityChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs e)
    {
        if (!e.IsAvailable) return;
        QueueRecoverySignal();
    }

    private void OnPowerModeChanged(object? sender, Microsoft.Win32.PowerModeChangedEventArgs e)
    {
        if (e.Mode == Microsoft.Win32.PowerModes.Resume) QueueRecoverySignal();
    }

    private void QueueRecoverySignal()
    {
        // After dispatcher shutdown starts, BeginInvoke would never run, so the signal is dropped.
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_closed) return;
                // Signals can arrive together. Joining the one delivery attempt is idempotent and
                // cannot replay a command because no queue slot is consumed until acknowledgement.
                ResumePendingCommands();
                // Only a connectivity error screen retries on its own; other screens wait for the
                // user.
                if (!_retryWhenOnline || ErrorPanel.Visibility != Visibility.Visible) return;
                AppLog.Info("Network available again — retrying the offline tab.");
                OnRetryClick(this, new RoutedEventArgs());
            }));
        }
        catch (Exception ex)
        {
            AppLog.Error("network-return retry", ex);
        }
    }

    /// <summary>
    /// Keeps navigation inside draveria.com and everything else out.
    ///
    /// draveria:// deep links are NEVER a legal navigation target here: this process registered
    /// that scheme, so Windows hands it to Draveria.exe directly and a page can never need to
    /// reach it through this WebView. Allowing it anyway would arm OAuthCoordinator with a
    /// page-controlled URL before the OS's own launch had been validated.
    /// </summary>
    private void OnNavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // An address that does not parse as absolute is cancelled outright and handed to nothing.
        if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri))
        {
            e.Cancel = true;
            return;
        }

        // Cancelled before any scheme-based routing, so this scheme is never opened in the system
        // browser either.
        if (uri.Scheme.Equals("draveria", StringComparison.OrdinalIgnoreCase))
        {
            e.Cancel = true;
            AppLog.Error("Ignored an in-page draveria: navigation — deep links arrive from the OS, not from a document.", null);
            return;
        }

        // Plain http and other schemes fall to the else branch below and always leave for the
        // system browser.
        if (uri.Scheme == Uri.UriSchemeHttps || NavigationPolicy.IsAppOrigin(uri))
        {
            if (NavigationPolicy.IsInAppUrl(uri))
            {
                // A new in-app navigation first drops any reveal failsafe armed for the previous
                // page, then opens a new lifetime and its deadline.
                CancelRevealFallback();
                _navigationLifetime.Begin(e.NavigationId);
                ScheduleNavigationDeadline(e.NavigationId);
                IsLoading = true;
                NavigationStateChanged?.Invoke(this, EventArgs.Empty);
                CurrentUrl = e.Uri;          // remember the last good draveria.com URL for reload-after-error
                return;
            }

            if (NavigationPolicy.IsAuthUrl(uri))
            {
                e.Cancel = true;
                // Only a direct user click opens the sign-in page in the system browser. A
                // redirect or script-driven jump to an auth URL means the web session is gone and
                // is reported as ended.
                if (e.IsUserInitiated && !e.IsRedirected) SystemBrowser.Open(uri);
                else SignalWebSessionEnded();
                return;
            }

            // Other https destinations, such as third-party links, are cancelled here and opened
            // in the system browser.
            e.Cancel = true;
            SystemBrowser.Open(uri);
        }
        else
        {
            e.Cancel = true;
            SystemBrowser.Open(uri);
        }
    }

    /// <summary>
    /// The second gate. SourceChanged fires at the start of every navigation whose source
    /// changed (it has no cancel flag) — including the javascript: URI WebView2 constructs
    /// for document.write()/innerHTML, which NavigationStarting reports too late. See
    /// NavigationPolicy.IsAppOrigin for the bypass this closes.
    /// </summary>
    private void OnSourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        var core = WebView.CoreWebView2;
        if (core is null) return;
        // Only app-origin sources that are not in-app pages are handled here; everything else has
        // already passed OnNavigationStarting.
        if (!Uri.TryCreate(core.Source, UriKind.Absolute, out var source)) return;
        if (!NavigationPolicy.IsAppOrigin(source)) return;
        if (NavigationPolicy.IsInAppUrl(source)) return;

        if (NavigationPolicy.IsAuthUrl(source))
        {
            // A Draveria-owned sign-in surface: back to the real start page, never the browser.
            if (core.CanGoBack) core.GoBack();
            else core.Navigate(AppConfig.StartUri.ToString());
            return;
        }

        // Opened outside first, then the tab leaves the address it was already showing.
        SystemBrowser.Open(source);
        if (core.CanGoBack) core.GoBack();
        else core.Navigate(AppConfig.StartUri.ToString());
    }

    private void OnNewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Always marked handled, so WebView2 never opens a window of its own; in-app links become
        // tabs and everything else goes to the system browser.
        e.Handled = true;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && NavigationPolicy.IsInAppUrl(uri))
            NewTabRequested?.Invoke(this, uri.ToString());
        else
            SystemBrowser.Open(e.Uri);
    }

    /// <summary>
    /// Explicit answer to every permission request before the page sees a prompt. The decision
    /// depends on whether the requesting page is first-party and whether this tab's session is
    /// current, selected and focused; it is never saved in the profile.
    /// </summary>
    private void OnPermissionRequested(object? sender, CoreWebView2PermissionRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            var trustedPage = Uri.TryCreate(e.Uri, UriKind.Absolute, out var pageUri) && IsFirstPartyOrigin(pageUri);
            // With no host window the tab counts as unfocused.
            var workspaceFocused = HasCurrentSession && _isSelected && (_hostWindow?.IsActive ?? false);
            e.State = DesktopPermissionPolicy.Decide(e.PermissionKind, trustedPage, workspaceFocused);
            // Decisions are never stored in the profile, so each request is decided again.
            TrySet("Transient permission decision", () => e.SavesInProfile = false);
            AppLog.Info($"Permission {e.PermissionKind} → {e.State}");
        }
        finally { deferral.Complete(); }
    }

    private static bool IsFirstPartyOrigin(Uri uri)
    {
        // An unparseable origin is never first-party.
        var origin = NavigationPolicy.OriginOf(uri.ToString());
        if (origin is null) return false;
        return NavigationPolicy.IsTrustedOrigin(origin) ||
            string.Equals(origin, NavigationPolicy.OriginOf(AppConfig.BaseUrl),
                StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// TLS validation stays exactly where Chromium put it and the page stays failed closed:
    /// every certificate error is cancelled and logged, never allowed through.
    /// </summary>
    private void OnServerCertificateErrorDetected(object? sender, CoreWebView2ServerCertificateErrorDetectedEventArgs e)
    {
        // The cancel is set before logging, so a logging failure cannot let the certificate
        // through.
        e.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
        AppLog.Error($"TLS certificate error: {e.ErrorStatus}", null);
    }

    private async void OnDomContentLoaded(object? sender, CoreWebView2DOMContentLoadedEventArgs e)
    {
        // Arming happens only for the current navigation of a live session with no error showing.
        if (_closed || !_navigationLifetime.IsCurrentNavigation(e.NavigationId)
            || ErrorPanel.Visibility == Visibility.Visible || !HasCurrentSession) return;
        var ticket = _navigationLifetime.SurfaceTicket;
        var core = WebView.CoreWebView2;
        if (core is null || ticket is null) return;
        try
        {
            // The ticket is JSON-serialized into a script literal, and the optional call does
            // nothing on a page that lacks the function.
            await core.ExecuteScriptAsync(
                $"window.__draveriaArmSurface?.({JsonSerializer.Serialize(ticket)});");
        }
        catch (Exception ex)
        {
            if (!_closed) AppLog.Error("Arm web loading surface", ex);
        }
    }

    /// <summary>Drive the loading UI from the real navigation result — never a guessed timer.</summary>
    private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        // Complete returns false for a navigation that is not the current one, so a superseded
        // load cannot change the loading state or show an error.
        if (_closed || !_navigationLifetime.Complete(e.NavigationId)) return;
        CancelNavigationDeadline();
        IsLoading = false;
        var core = WebView.CoreWebView2;
        if (core is not null)
        {
            // Read from the browser after completion, not from the earlier NavigationStarting
            // value.
            CanGoBack = core.CanGoBack;
            CanGoForward = core.CanGoForward;
            CurrentUrl = core.Source;
        }
        NavigationStateChanged?.Invoke(this, EventArgs.Empty);

        if (e.IsSuccess)
        {
            // Fire-and-forget: a failure is logged inside, and awaiting here would delay the
            // reveal failsafe.
            if (core is not null) _ = FollowReissuedCookieAsync(core);
            _firstLoadSucceeded = true;
            // A successful load resets the crash state, so a later retry returns to the current
            // page again.
            _rendererRecoveryExhausted = false;
            ScheduleRevealFallback();
            ResumePendingCommands();
            return;
        }

        // A TLS/certificate status gets its own message — never a reachability one.
        if (IsCertificateError(e.WebErrorStatus))
        {
            ShowError("Draveria couldn’t verify this connection",
                "Software that inspects HTTPS traffic — a proxy, a VPN or antivirus — is the usual cause.");
            return;
        }
        // Only offer reachability recovery below for a true network/transport result flow. Other low-level
        // failures are retryable, but must never be framed as connected/internet-available.

        // First top-level failure → the web workspace itself is unavailable: retryable reachability/generic screen.
        if (!_firstLoadSucceeded && e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
        {
            if (IsConnectivityError(e.WebErrorStatus))
                ShowError("Can’t reach Draveria", "Check your internet connection and try again.", retryWhenOnline: true);
            else
                ShowError("Draveria couldn’t load this page", "Try again — and if it keeps happening, restart Draveria.");
            return;
        }

        // OperationCanceled = navigation superseded (often a file download / blob / data deliverable): keep the current content.
        if (IsConnectivityError(e.WebErrorStatus) && !DownloadJustStarted())
        {
            ShowError("Can’t reach Draveria", "Check your internet connection and try again.", retryWhenOnline: true);
            return;
        }
        // OperationCanceled shows nothing here, so a superseded navigation keeps the page that is
        // on screen.
        if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled && !DownloadJustStarted())
        {
            ShowError("Draveria couldn’t load this page",
                "Try again. If the problem continues, check your connection.");
        }
    }

    /// <summary>True when a download began very recently (file deliverables → OperationCanceled → about:blank).</summary>
    private bool DownloadJustStarted()
    {
        // The window is 3 seconds from DownloadStarting; for example, a failure 2.5 s after a
        // download started is ignored, and one at 4 s is shown.
        return _lastDownloadStartedUtc is { } started
            && DateTime.UtcNow - started < TimeSpan.FromSeconds(3);
    }

    private void OnProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        if (_closed) return;
        CancelNavigationDeadline();
        CancelRevealFallback();
        AppLog.Error($"WebView2 process failed: {e.ProcessFailedKind}", null);
        try
        {
            // Only renderer exits are reloaded automatically; any other process failure goes
            // straight to the error screen.
            if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
                 e.ProcessFailedKind == CoreWebView2ProcessFailedKind.FrameRenderProcessExited)
            {
                // TickCount64 is a monotonic millisecond count, so the recovery budget is
                // unaffected by wall-clock changes. Once the budget refuses, the tab stops
                // reloading on its own.
                if (_rendererRecovery.TryRecover(TimeSpan.FromMilliseconds(Environment.TickCount64)))
                {
                    AppLog.Error("Renderer exited — attempting a bounded automatic recovery.", null);
                    WebView.CoreWebView2?.Reload();
                }
                else
                {
                    // Makes the next retry restart from _initialUrl instead of reloading the page
                    // that kept crashing.
                    _rendererRecoveryExhausted = true;
                    ShowError("This page keeps crashing", "Try again, or go back.");
                }
            }
            else
            {
                ShowError("Draveria ran into a problem", "Try again.");
            }
        }
        catch (Exception ex)
        {
            AppLog.Error("OnProcessFailed recovery", ex);
        }
    }

    private static bool IsConnectivityError(CoreWebView2WebErrorStatus status) => status is
        CoreWebView2WebErrorStatus.HostNameNotResolved or
        CoreWebView2WebErrorStatus.ServerUnreachable or
        CoreWebView2WebErrorStatus.Timeout or
        CoreWebView2WebErrorStatus.ConnectionAborted or
        CoreWebView2WebErrorStatus.ConnectionReset or
        CoreWebView2WebErrorStatus.Disconnected or
        CoreWebView2WebErrorStatus.CannotConnect;

    /// <summary>
    /// TLS/certificate outcomes with an explicit WebView2 status.
    /// Unknown-issuer internal PKI usually comes back without one of these and lands on a generic
    /// INVALID_AUTHORITY / transport status — never here.
    /// </summary>
    private static bool IsCertificateError(CoreWebView2WebErrorStatus status) => status is
        CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect or
        CoreWebView2WebErrorStatus.CertificateExpired or
        CoreWebView2WebErrorStatus.ClientCertificateContainsErrors or
        CoreWebView2WebErrorStatus.CertificateRevoked or
        CoreWebView2WebErrorStatus.CertificateIsInvalid;

    /// <summary>
    /// Human title only. WebView2 reports the full <c>&lt;title&gt;</c> — including the product suffix when present
    /// — so the raw value ends in " - Draveria", and a page with no title at all reports empty.
    /// </summary>
    private void UpdateTitle(CoreWebView2 core)
    {
        var title = core.DocumentTitle?.Trim() ?? "";
        // An empty title keeps the previous one instead of blanking the tab.
        if (title.Length == 0) return;
        // Strips the suffix as many times as it repeats; "Docs - Draveria - Draveria" becomes
        // "Docs".
        while (title.EndsWith(" - Draveria", StringComparison.OrdinalIgnoreCase))
            title = title[..^" - Draveria".Length].TrimEnd();
        // Generic product titles collapse to the plain product name so tabs do not show marketing
        // text.
        if (title.Length == 0 || title.Equals("Draveria", StringComparison.OrdinalIgnoreCase)
            || title.Equals("Draveria - Workspace", StringComparison.OrdinalIgnoreCase)
            || title.Contains("all-in-one workspace", StringComparison.OrdinalIgnoreCase))
            title = "Draveria";
        Title = title;
        TitleChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseNavState(CoreWebView2 core)
    {
        CanGoBack = core.CanGoBack;
        CanGoForward = core.CanGoForward;
        NavigationStateChanged?.Invoke(this, EventArgs.Empty);
    }

    // --------------------------------------------------------- shell surface

    public void GoBack()
    {
        if (WebView.CoreWebView2?.CanGoBack == true) WebView.CoreWebView2.GoBack();
    }

    public void GoForward()
    {
        if (WebView.CoreWebView2?.CanGoForward == true) WebView.CoreWebView2.GoForward();
    }

    public void Reload() => WebView.CoreWebView2?.Reload();

    /// <summary>
    /// Navigate this tab to an in-app URL. The one entry point the shell uses to send a tab
    /// back to a saved route — the launch restore, and every window the bridge opens after it.
    /// </summary>
    /// <remarks>
    /// A URL that is not an in-app one, or one arriving after this tab's session ended, is ignored.
    /// Before setup completes, the URL is held and used as the first navigation.
    /// </remarks>
    public void NavigateUrl(string? url)
    {
        if (!HasCurrentSession || !Uri.TryCreate(url, UriKind.Absolute, out var uri) || !NavigationPolicy.IsInAppUrl(uri))
            return;

        // The first navigation to draveria.com needs a native bridge bootstrap even for a known
        // workspace route. Replacing the initial source intentionally completes with
        // OperationCanceled; retaining it for the last ordinary navigation would reveal a blank
        // WebView2 instead of the retryable offline screen.
        if (!_setupComplete || WebView.CoreWebView2 is not { } core)
        {
            // Held until setup completes; a later call before then replaces an earlier one.
            _pendingNavigationUrl = uri.AbsoluteUri;
            return;
        }

        // A Draveria tab's optional deep link is queued in-page. The live Next.js router applies
        // Canvas ?open / Marketing ?preset immediately without triggering a web-session recovery on
        // an unspecified content route. Standalone windows and client-side misses fail closed.
        var route = uri.PathAndQuery + uri.Fragment;
        // When both the route and the loaded page are workspace pages, the route goes to the page
        // as a command instead of a full reload; anything else is a real navigation.
        if (PendingDesktopCommands.IsWorkspacePath(route) && IsWorkspaceUrl(core.Source))
            DispatchDesktopCommand("navigate", route);
        else
            core.Navigate(uri.AbsoluteUri);
    }

    /// <summary>True while this tab is open and the session it was created under is still the signed-in one.</summary>
    private bool HasCurrentSession => !_closed && _manager.Session?.IsSignedIn == true
        && _manager.Session.Revision == _sessionRevision;

    internal void SetSelected(bool selected)
    {
        if (_closed) return;
        _isSelected = selected; SyncWebViewVisibility();
        if (selected)
        {
            if (IsLoaded) _ = EnsureInitializedAsync();
            ResumePendingCommands();
        }
    }

    internal void DispatchDesktopCommand(string type, string? href = null)
    {
        // A command the queue refuses, or one sent after the session ended, is dropped without
        // starting delivery.
        if (!HasCurrentSession || !_pendingCommands.Enqueue(type, href)) return;
        ResumePendingCommands();
    }

    private void ResumePendingCommands()
    {
        // _deliveringCommands lets only one delivery loop run at a time; callers that arrive while
        // it runs are absorbed by that loop.
        if (!_deliveringCommands && _isSelected && _pendingCommands.Count > 0 && HasCurrentSession)
            _ = DeliverPendingCommandsAsync();
    }

    public void HandleDeepLink(string url)
    {
        // A billing return becomes a page command and never reaches the OAuth coordinator.
        if (DesktopReturnLink.IsBillingReturn(url)) { DispatchDesktopCommand("billing-return"); return; }
        if (_oauth is null) _pendingDeepLink = url;
        else _oauth.Handle(url);
    }

    /// <summary>
    /// A page may miss an event if Next.js replaces its top-level document while the shell is busy.
    /// The ACK-on-success queue guarantees eventual single consumption without duplicating callbacks.
    /// </summary>
    private async Task DeliverPendingCommandsAsync()
    {
        _deliveringCommands = true;
        try
        {
            // At most 120 passes, and each failed pass waits 500 ms, so a stuck head command is
            // retried for about 60 seconds. Acknowledged commands also use up passes. The loop
            // also stops as soon as the tab is deselected or its session changes;
            // ResumePendingCommands restarts it later.
            for (var attempt = 0; attempt < 120 && HasCurrentSession && _isSelected; attempt++)
            {
                var next = _pendingCommands.First;
                if (next is null) return;
                var core = WebView.CoreWebView2;
                if (_setupComplete && !IsLoading && core is not null && IsWorkspaceUrl(core.Source))
                {
                    var origin = JsonSerializer.Serialize(NavigationPolicy.OriginOf(core.Source));
                    // The origin is JSON-serialized into a quoted script literal. The page must
                    // still be on that origin and under /app, and must have set its readiness
                    // flag, or the script returns false without dispatching.
                    var script = $$"""
(() => {
  if (location.origin !== {{origin}} || !window.__draveriaDesktopCommandReady) return false;
  if (!(location.pathname === '/app' || location.pathname.startsWith('/app/'))) return false;
  window.dispatchEvent(new CustomEvent('draveria:desktop-command', { detail: {{next.Json}} }));
  return true;
})()
""";
                    try
                    {
                        var delivered = await core.ExecuteScriptAsync(script);
                        if (!HasCurrentSession) return;
                        // ExecuteScriptAsync returns the script's result as JSON text, so a page
                        // that took the command yields the literal "true". Anything else,
                        // including false from a page that is not ready, keeps the command queued
                        // for the next pass.
                        if (delivered == "true")
                        {
                            // A command is removed only after the page confirms it. A document
                            // replaced mid-delivery leaves the command queued, and a confirmed
                            // command is never sent again.
                            _pendingCommands.Acknowledge(next.Id);
                            continue; // Immediately dispatch any same-turn follower.
                        }
                    }
                    catch { }
                }
                await Task.Delay(500);
            }
        }
        finally
        {
            _deliveringCommands = false;
            // Commands queued under an ended session are dropped rather than delivered to whoever
            // signs in next.
            if (!HasCurrentSession) _pendingCommands.Clear();
        }
    }



    /// <summary>
    /// Pulls keyboard focus into the WebView. Opening a tab or popping a workspace back into
    /// play needs it — otherwise the first keystroke lands on whatever owned focus before.
    /// </summary>
    public void FocusWebView() => WebView.Focus();

    /// <summary>
    /// Tears this tab down while its window is closing and hands back the address we were
    /// last on, so the normal close path can remember it for the next launch.
    /// </summary>
    /// <remarks>
    /// Captured BEFORE Dispose, because CoreWebView2 is gone afterwards. Repeated calls are
    /// idempotent and only return the address again.
    /// </remarks>
    public string? CleanupForClose()
    {
        // Read before _closed is set and before Dispose, since both stop RestoreUrl from
        // reflecting the live page.
        var restore = RestoreUrl;
        if (_closed) return restore;
        _closed = true;
        // Invalidating the surface first means a readiness message from the page arriving
        // mid-teardown cannot reveal anything.
        _navigationLifetime.InvalidateSurface();
        _pendingCommands.Clear();
        _pendingNavigationUrl = null;
        CancelNavigationDeadline();
        CancelRevealFallback();
        if (_hostWindow is not null)
        {
            _hostWindow.Closed -= OnHostWindowClosed;
            _hostWindow.Activated -= OnHostWindowActivated;
            _hostWindow.StateChanged -= OnHostWindowStateChanged;
            _hostWindow.IsVisibleChanged -= OnHostWindowVisibilityChanged;
            _hostWindow = null;
        }
        // These are static system events; without unsubscribing they would keep this tab alive and
        // keep calling into it after close.
        try { System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged; }
        catch (Exception ex) { AppLog.Error("unsubscribe NetworkAvailabilityChanged", ex); }
        try { Microsoft.Win32.SystemEvents.PowerModeChanged -= OnPowerModeChanged; }
        catch (Exception ex) { AppLog.Error("unsubscribe PowerModeChanged", ex); }
        // Disposed last; the handlers above are already detached, so no further callbacks reach
        // this tab.
        try { WebView.Dispose(); }
        catch (Exception ex) { AppLog.Error("dispose tab", ex); }
        return restore;
    }

    /// <summary>
    /// Deferred to the dispatcher, and the session is checked there, so a signal from a tab whose
    /// session was already replaced is dropped.
    /// </summary>
    private void SignalWebSessionEnded() => Dispatcher.BeginInvoke(() =>
    {
        if (HasCurrentSession) _manager.Session?.HandleWebSessionEnded();
    });

    /// <summary>Remove every cookie in this tab's WebView profile on local sign-out.</summary>
    public void ClearSessionCookies()
    {
        try { WebView.CoreWebView2?.CookieManager.DeleteAllCookies(); }
        catch (Exception ex) { AppLog.Error("ClearSessionCookies", ex); }
    }

    // --------------------------------------------------------- loading UI

    /// <summary>
    /// Retry is the recovery path for every error this control ever shows — it is on all
    /// of them, so it must actually do something each time, including initialising a
    /// WebView that never started.
    /// </summary>
    private async void OnRetryClick(object sender, RoutedEventArgs e)
    {
        CancelRevealFallback();
        // The splash is shown before navigating, so the reveal and deadline logic starts again
        // from the loading state.
        ErrorPanel.Visibility = Visibility.Collapsed;
        Splash.Visibility = Visibility.Visible;
        _skeleton?.SetShimmerRunning(true);
        SyncWebViewVisibility();

        var core = WebView.CoreWebView2;
        if (core is null)
        {
            // Cleared so EnsureInitializedAsync runs its whole setup again instead of returning at
            // once.
            _initialized = false;
            await EnsureInitializedAsync();
            // Setup can end without a browser and without an error, for example when the session
            // changed, so an error is shown here instead.
            if (WebView.CoreWebView2 is null && ErrorPanel.Visibility != Visibility.Visible)
                ShowStartupFailure(); // recovery must never leave a silent blank splash
            return;
        }

        // Post-crash / renderer gone: always restart from the start page, never the same failing URL.
        if (_rendererRecoveryExhausted)
        {
            try { core.Navigate(_initialUrl); }
            catch (Exception ex)
            {
                AppLog.Error("Retry navigate (post-crash)", ex);
                ShowError("Draveria ran into a problem", "Try again.");
            }
            return;
        }

        var lastUrl = CurrentUrl;
        // Only an absolute in-app URL is retried; anything else falls back to the tab's initial
        // address.
        var url = !string.IsNullOrEmpty(lastUrl) && Uri.TryCreate(lastUrl, UriKind.Absolute, out var u)
            && NavigationPolicy.IsInAppUrl(u)
            ? lastUrl
            : _initialUrl;

        try
        {
            core.Navigate(url);
        }
        catch (Exception ex)
        {
            AppLog.Error("retry navigate", ex);
            // If navigating to the last page throws, go to the initial address once before showing
            // an error.
            if (!string.Equals(url, _initialUrl, StringComparison.Ordinal))
            {
                try { core.Navigate(_initialUrl); return; }
                catch (Exception ex2) { AppLog.Error("retry navigate (home)", ex2); }
            }
            ShowError("Draveria couldn’t reload this page",
                "Try again — and if it keeps happening, restart Draveria.");
        }
    }

    private void OnGetRuntimeClick(object sender, RoutedEventArgs e) =>
        SystemBrowser.Open("https://developer.microsoft.com/microsoft-edge/webview2/");

    private void HideOverlays()
    {
        CancelRevealFallback();
        Splash.Visibility = Visibility.Collapsed;
        _skeleton?.SetShimmerRunning(false);
        ErrorPanel.Visibility = Visibility.Collapsed;
        // Once content is shown, a network-return signal must not reload the tab.
        _retryWhenOnline = false;
    }

    private void ShowError(string headline, string detail,
        bool offerRuntimeDownload = false, bool retryWhenOnline = false)
    {
        // Timers and the surface ticket are cancelled first, so none of them can hide or replace
        // this panel afterwards.
        CancelNavigationDeadline();
        CancelRevealFallback();
        _navigationLifetime.InvalidateSurface();
        ErrorHeadline.Text = headline;
        ErrorDetail.Text = detail;
        GetRuntimeBtn.Visibility = offerRuntimeDownload ? Visibility.Visible : Visibility.Collapsed;
        // Only connectivity screens set this; QueueRecoverySignal retries on its own only when it
        // is true.
        _retryWhenOnline = retryWhenOnline;

        Splash.Visibility = Visibility.Collapsed;
        _skeleton?.SetShimmerRunning(false);
        ErrorPanel.Visibility = Visibility.Visible;
    }
}
