using System.Diagnostics;

namespace Draveria.Desktop.Services;

/// <summary>Hands a link to the user's default browser or mail client.</summary>
internal static class SystemBrowser
{
    public static void Open(string url)
    {
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) Open(uri);
        else AppLog.Error("SystemBrowser: dropped a link that is not absolute", null);
    }

    /// <summary>Only http, https and mailto leave the app; anything else, or a failure, is logged and dropped.</summary>
    public static void Open(Uri uri)
    {
        if (!uri.IsAbsoluteUri || uri.Scheme is not ("http" or "https" or "mailto"))
        {
            AppLog.Error($"SystemBrowser: refused a {(uri.IsAbsoluteUri ? uri.Scheme : "relative")} link", null);
            return;
        }
        try { Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true })?.Dispose(); }
        catch (Exception ex) { AppLog.Error("SystemBrowser.Open", ex); }
    }
}
