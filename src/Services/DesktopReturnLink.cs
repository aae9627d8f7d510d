namespace Draveria.Desktop.Services;

/// <summary>
/// Recognises only the exact custom-protocol billing return advertised to the browser.
/// </summary>
internal static class DesktopReturnLink
{
    public static bool IsBillingReturn(string? value)
    {
        return Uri.TryCreate(value, UriKind.Absolute, out var uri) &&
            uri.Scheme.Equals("draveria", StringComparison.OrdinalIgnoreCase) &&
            uri.Host.Equals("billing", StringComparison.OrdinalIgnoreCase) &&
            uri.AbsolutePath == "/return" &&
            uri.UserInfo.Length == 0 &&
            uri.IsDefaultPort &&
            uri.Query.Length == 0 &&
            uri.Fragment.Length == 0;
    }
}
