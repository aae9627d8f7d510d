using System.Text.Json;
using System.Windows;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Microsoft.Web.WebView2.Core;

namespace Draveria.Desktop;

/// <summary>
/// Owns every shell window, the one WebView2 environment their tabs share, the toasts, and the
/// windows' saved tabs (DataRoot/windows.json). The primary window is the first one open: it is the
/// one that shows sign-in when the session ends.
/// </summary>
internal sealed class WindowManager : IDisposable
{
    private static string StatePath => Path.Combine(AppConfig.DataRoot, "windows.json");
    private readonly List<ShellWindow> _windows = [];
    private Task<CoreWebView2Environment>? _environment;
    /// <summary>The last launch's windows, restored once by the first workspace this process opens.</summary>
    private List<SavedWindow>? _saved = LoadSaved();

    public WindowManager() => Toast = new ToastService(this);

    public SessionStore? Session { get; set; }
    public ToastService Toast { get; }

    /// <summary>The window the user is in, else the newest.</summary>
    public ShellWindow? ActiveWindow => _windows.FirstOrDefault(w => w.IsActive) ?? _windows.LastOrDefault();

    private ShellWindow? Primary => _windows.FirstOrDefault();

    /// <summary>One environment, so every tab of every window shares one profile (user data in DataRoot/WebView2).</summary>
    public Task<CoreWebView2Environment> GetEnvironmentAsync()
    {
        if (_environment is null || _environment.IsFaulted)
            _environment = CoreWebView2Environment.CreateAsync(null, Path.Combine(AppConfig.DataRoot, "WebView2"));
        return _environment;
    }

    public void NewWindow(string? url)
    {
        // Signed out there is one sign-in screen: the primary window's.
        if (Session?.IsSignedIn != true && Primary is { } primary)
        {
            primary.BringForward();
            return;
        }
        var window = Open();
        if (Session?.IsSignedIn != true) window.ShowAuth();
        else if (url is not null) window.ShowWorkspace(new SavedWindow([url], 0));
        else if (window == Primary) Restore(window);
        else window.ShowWorkspace(null);
        window.Show();
    }

    /// <summary>A request from a second launch: --new-window, a draveria: link, or nothing (bring a window forward).</summary>
    public void HandleExternalMessage(string message)
    {
        if (string.Equals(message, "--new-window", StringComparison.OrdinalIgnoreCase))
        {
            NewWindow(null);
            return;
        }
        if (ActiveWindow is not { } window)
        {
            NewWindow(null);
            window = ActiveWindow!;
        }
        window.BringForward();
        if (string.IsNullOrWhiteSpace(message)) return;
        if (SingleInstanceManager.ExtractDeepLink([message]) is null)
        {
            AppLog.Info("Ignored a message from another launch that is not a draveria: link.");
            return;
        }
        if (Session?.IsSignedIn == true) window.SelectedTab?.HandleDeepLink(message);
        else if (Session is not null) _ = Session.CompleteProviderSignInAsync(message);
    }

    /// <summary>The session ended: the web profile forgets it, other windows close, the primary shows sign-in.</summary>
    public void SignOutToAuth()
    {
        if (Primary is not { } primary) return;
        foreach (var window in _windows) window.ClearSessionCookies();
        foreach (var window in _windows.Where(w => w != primary).ToList()) window.Close();
        primary.ShowAuth();
    }

    /// <summary>
    /// Signed in: the primary window leaves sign-in for its tabs (restored ones, else the start page);
    /// other windows hold tabs of an earlier session and close.
    /// </summary>
    public void EnterWorkspacePrimary()
    {
        if (Primary is not { } primary)
        {
            NewWindow(null);
            return;
        }
        foreach (var window in _windows.Where(w => w != primary).ToList()) window.Close();
        Restore(primary);
    }

    /// <summary>Each window's workspace tabs and its selected one, read back at the next launch.</summary>
    public void PersistState()
    {
        try
        {
            var state = _windows.Select(w => w.SaveState()).Where(s => s.Tabs.Count > 0).ToList();
            Directory.CreateDirectory(AppConfig.DataRoot);
            File.WriteAllText(StatePath, JsonSerializer.Serialize(state));
        }
        catch (Exception ex) { AppLog.Error("Persist window state", ex); }
    }

    public void Dispose() => Toast.Close();

    private ShellWindow Open()
    {
        var window = new ShellWindow(this, ActiveWindow?.IsDark ?? false);
        _windows.Add(window);
        window.Closed += (_, _) => _windows.Remove(window);
        return window;
    }

    private void Restore(ShellWindow primary)
    {
        var saved = _saved ?? [];
        _saved = null;
        primary.ShowWorkspace(saved.FirstOrDefault());
        foreach (var state in saved.Skip(1))
        {
            var window = Open();
            window.ShowWorkspace(state);
            window.Show();
        }
    }

    private static List<SavedWindow>? LoadSaved()
    {
        try
        {
            return File.Exists(StatePath) ? JsonSerializer.Deserialize<List<SavedWindow>>(File.ReadAllText(StatePath)) : null;
        }
        catch (Exception ex)
        {
            AppLog.Error("Read window state", ex);
            return null;
        }
    }

    /// <summary>A window's workspace tab addresses and which of them was selected.</summary>
    internal sealed record SavedWindow(List<string> Tabs, int Selected);
}
