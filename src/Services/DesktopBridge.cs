/*
 * Receives each web message from the content web view and acts on the ones it accepts. Each
 * message passes through an origin check, a string read, a size cap, a JSON shape check and an
 * exact type allow-list, in that order. Only then is it handed to the toast service, the system
 * browser or one of the callbacks supplied to the constructor.
 */
using Microsoft.Web.WebView2.Core;
using System.Text.Json;

namespace Draveria.Desktop.Services;

/// <summary>
/// Routes JSON messages arriving from the content web view's bridge into native shell
/// services. Messages from an untrusted origin are ignored.
/// </summary>
internal sealed class DesktopBridge
{
    private readonly ToastService _toast;
    private readonly Action<string> _applyTheme;
    private readonly Action _onSessionExpired;
    private readonly Action _onSignedOut;
    private readonly Action<string?> _onSurfaceReady;

    public DesktopBridge(ToastService toast, Action<string> applyTheme, Action onSessionExpired,
        Action onSignedOut, Action<string?> onSurfaceReady)
    {
        _toast = toast;
        _applyTheme = applyTheme;
        _onSessionExpired = onSessionExpired;
        _onSignedOut = onSignedOut;
        _onSurfaceReady = onSurfaceReady;
    }

    public void Handle(CoreWebView2WebMessageReceivedEventArgs e)
    {
        // The origin comes from the message's source URL, so an untrusted page is dropped before
        // its payload is even read.
        if (!NavigationPolicy.IsTrustedOrigin(NavigationPolicy.OriginOf(e.Source))) return;
        string? json;
        // A message that was not posted as a string makes this call throw; it is dropped silently.
        try { json = e.TryGetWebMessageAsString(); }
        catch { return; }
        // The cap is 64 × 1024 = 65,536 characters, and longer messages are discarded before
        // parsing.
        if (string.IsNullOrWhiteSpace(json) || json.Length > 64 * 1024) return;
        try
        {
            using var doc = JsonDocument.Parse(json);
            // The root must be a JSON object with a string "type"; for example, an array or
            // {"type":5} is ignored.
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("type", out var typeElement)
                || typeElement.ValueKind != JsonValueKind.String) return;
            var type = typeElement.GetString();
            // Only the exact, case-sensitive message types below are accepted.
            if (type is not ("notify" or "openExternal" or "surfaceReady"
                or "sessionExpired" or "signedOut" or "theme" or "ready")) return;
            // Logging comes after the allow-list, so only known types reach the log.
            AppLog.Info($"bridge ← {type}");
            switch (type)
            {
                case "notify":
                    // The title falls back to "Draveria"; body and href may be null.
                    _toast.Notify(GetString(doc.RootElement, "title") ?? "Draveria",
                        GetString(doc.RootElement, "body"), GetString(doc.RootElement, "href"));
                    break;
                case "openExternal":
                    var url = GetString(doc.RootElement, "url");
                    if (!string.IsNullOrWhiteSpace(url)) SystemBrowser.Open(url!);
                    break;
                case "sessionExpired":
                    _onSessionExpired();
                    break;
                case "signedOut":
                    _onSignedOut();
                    break;
                case "surfaceReady":
                    // The ticket is null when it is absent or not a string, and the callback must
                    // handle that.
                    _onSurfaceReady(GetString(doc.RootElement, "ticket"));
                    break;
                case "theme" or "ready":
                    // Both may carry the palette the page painted; apply it only when present.
                    var theme = GetString(doc.RootElement, "theme");
                    if (!string.IsNullOrWhiteSpace(theme))
                        _applyTheme(theme!);
                    break;
            }
        }
        catch (Exception ex)
        {
            // Parse errors and exceptions thrown by the callbacks are logged here instead of
            // escaping the web view event.
            AppLog.Error("DesktopBridge.Handle", ex);
        }
    }

    /// <summary>
    /// Returns null for a missing or non-string property. For example, "title": 3 yields null, and
    /// notify then falls back to "Draveria".
    /// </summary>
    private static string? GetString(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String) return null;
        return value.GetString();
    }
}
