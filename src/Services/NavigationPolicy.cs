using Draveria.Desktop.Configuration;

namespace Draveria.Desktop.Services;

/// <summary>
/// Which addresses belong to the workspace, which are Draveria's sign-in pages and which leave for
/// the system browser. Every rule compares against the origin of <see cref="AppConfig.BaseUrl"/>.
/// </summary>
internal static class NavigationPolicy
{
    private static readonly string ProductionHost = new Uri(DesktopEndpointPolicy.ProductionOrigin).Host;

    private static readonly string? AppOrigin = OriginOf(AppConfig.BaseUrl);

    /// <summary>scheme://host[:port] of an absolute http(s) URL; null for anything else.</summary>
    public static string? OriginOf(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)) return null;
        return uri.GetLeftPart(UriPartial.Authority);
    }

    public static bool IsTrustedOrigin(string? origin)
        => origin is not null && string.Equals(origin, AppOrigin, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Same scheme, host and port as the base URL, with no user info. A javascript: or about: source
    /// has no origin of its own here, so it is never the app origin.
    /// </summary>
    public static bool IsAppOrigin(Uri uri)
        => uri.IsAbsoluteUri && uri.UserInfo.Length == 0 && IsTrustedOrigin(OriginOf(uri.AbsoluteUri));

    /// <summary>The production host or one of its subdomains.</summary>
    public static bool IsDraveriaHost(string? host)
        => !string.IsNullOrEmpty(host)
            && (host.Equals(ProductionHost, StringComparison.OrdinalIgnoreCase)
                || host.EndsWith("." + ProductionHost, StringComparison.OrdinalIgnoreCase));

    /// <summary>Draveria's own sign-in pages: /login, /signup or anything under /auth/.</summary>
    public static bool IsAuthUrl(Uri uri)
    {
        if (!uri.IsAbsoluteUri || !(IsAppOrigin(uri) || IsDraveriaHost(uri.Host))) return false;
        var path = uri.AbsolutePath.TrimEnd('/');
        return path.Equals("/login", StringComparison.OrdinalIgnoreCase)
            || path.Equals("/signup", StringComparison.OrdinalIgnoreCase)
            || uri.AbsolutePath.StartsWith("/auth/", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsInAppUrl(Uri uri) => IsAppOrigin(uri) && !IsAuthUrl(uri);
}
