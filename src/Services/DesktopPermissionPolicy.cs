using Microsoft.Web.WebView2.Core;

namespace Draveria.Desktop.Services;

/// <summary>
/// Native enforcement for WebView2 permission requests. Only a trusted origin in the foreground
/// top frame may ask, and only for the microphone, clipboard read or multiple automatic downloads;
/// those requests fall through to WebView2's default handling, every other request is denied.
/// </summary>
internal static class DesktopPermissionPolicy
{
    internal static CoreWebView2PermissionState Decide(CoreWebView2PermissionKind kind,
        bool trustedOrigin, bool foreground, bool mainFrame = true)
    {
        // Origin, foreground and top frame must all hold. mainFrame defaults to true for callers
        // that pass no frame information.
        var allow = trustedOrigin && foreground && mainFrame && kind is
            CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.ClipboardRead
            or CoreWebView2PermissionKind.MultipleAutomaticDownloads;
        // The listed kinds get Default rather than Allow, so WebView2's own handling still decides
        // them.
        return allow ? CoreWebView2PermissionState.Default : CoreWebView2PermissionState.Deny;
    }

    /// <summary>
    /// True for a remembered Allow of the microphone or clipboard read on a Draveria host or the app
    /// origin, left over from an earlier automatic grant.
    /// </summary>
    internal static bool IsLegacyAutomaticGrant(CoreWebView2PermissionKind kind,
        CoreWebView2PermissionState state, string origin)
    {
        return state == CoreWebView2PermissionState.Allow
            && kind is CoreWebView2PermissionKind.Microphone or CoreWebView2PermissionKind.ClipboardRead
            && Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && uri.UserInfo.Length == 0
            && (NavigationPolicy.IsDraveriaHost(uri.Host) || NavigationPolicy.IsAppOrigin(uri));
    }

    /// <summary>
    /// True for a remembered denial of multiple automatic downloads on the app origin.
    /// </summary>
    internal static bool IsLegacyAutomaticDownloadDenial(CoreWebView2PermissionKind kind,
        CoreWebView2PermissionState state, string origin)
    {
        return kind == CoreWebView2PermissionKind.MultipleAutomaticDownloads
            && state == CoreWebView2PermissionState.Deny
            && Uri.TryCreate(origin, UriKind.Absolute, out var uri)
            && NavigationPolicy.IsAppOrigin(uri);
    }
}
