/*
 * Picks the web origin and update feed the desktop app uses: production HTTPS is accepted in any
 * build, debug builds may also use loopback servers or, for the feed, local files, and anything
 * else falls back to production or no feed.
 */
using System;

namespace Draveria.Desktop.Configuration;

internal static class DesktopEndpointPolicy
{
    public const string ProductionOrigin = "https://studio.example";

    /// <summary>
    /// True only for https on the default port, with no user info, on either listed host, compared
    /// case-insensitively.
    /// </summary>
    public static bool IsProductionHttps(Uri uri)
    {
        var allowedHost =
            uri.Host.Equals("studio.example", StringComparison.OrdinalIgnoreCase) ||
            uri.Host.Equals("www.studio.example", StringComparison.OrdinalIgnoreCase);
        return uri.Scheme == Uri.UriSchemeHttps &&
               uri.IsDefaultPort &&
               string.IsNullOrEmpty(uri.UserInfo) &&
               allowedHost;
    }
    public static string ResolveOrigin(string? overridden, bool debug)
    {
        // Release builds and unparseable overrides skip straight to the production origin.
        if (debug && Uri.TryCreate(overridden?.Trim(), UriKind.Absolute, out var candidate))
        {
            var supportedLoopback =
                candidate.IsLoopback &&
                (candidate.Scheme == Uri.UriSchemeHttp || candidate.Scheme == Uri.UriSchemeHttps) &&
                string.IsNullOrEmpty(candidate.UserInfo);
            if (IsProductionHttps(candidate) || supportedLoopback)
            {
                return candidate.GetLeftPart(UriPartial.Authority);
            }
        }

        return ProductionOrigin;
    }

    public static string? ResolveUpdateFeed(string? packaged, string? overridden, bool debug)
    {
        // In debug, a blank override falls back to the packaged value.
        var candidate = debug && !string.IsNullOrWhiteSpace(overridden) ? overridden : packaged;
        var value = candidate?.Trim();
        if (string.IsNullOrWhiteSpace(value))
            return null;

        if (Uri.TryCreate(value, UriKind.Absolute, out var uri))
        {
            if (IsProductionHttps(uri) && string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment))
                return uri.AbsoluteUri;

            // && binds tighter than ||, so file URIs skip the scheme check; the trimmed text is
            // returned unnormalized.
            if (debug && (uri.IsFile || uri.IsLoopback && uri.Scheme is "http" or "https") && string.IsNullOrEmpty(uri.UserInfo))
                return value;
        }

        return null;
    }

}
