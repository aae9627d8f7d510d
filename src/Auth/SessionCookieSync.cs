using Draveria.Desktop.Configuration;

namespace Draveria.Desktop.Auth;

internal static class SessionCookieSync
{
    public static StoredSession ForLaunch(StoredSession session)
    {
        // A cookie that has not expired is returned as the same instance.
        if (!session.Cookie.IsExpired)
            return session;

        // Strip only the expiry so the stored cookie is restored as a
        // session cookie instead of being dropped as expired.
        return new StoredSession
        {
            Email = session.Email,
            Cookie = Copy(session.Cookie, null)
        };
    }

    /// <summary>
    /// A null expiry produces a session cookie.
    /// </summary>
    public static StoredCookie Copy(StoredCookie cookie, DateTimeOffset? expiry)
    {
        return new StoredCookie
        {
            Name = cookie.Name,
            Value = cookie.Value,
            Domain = cookie.Domain,
            Path = cookie.Path,
            Secure = cookie.Secure,
            ExpiresAt = expiry
        };
    }

    /// <summary>
    /// With the same name, a current expiry of 10:00 and a fresh one of 10:00:30 is refused, while
    /// 10:02 renews.
    /// </summary>
    public static bool CanRenew(StoredCookie current, StoredCookie fresh)
    {
        // A lower index means a more preferred name, and -1 means an unlisted name.
        var currentIndex = Array.IndexOf(
            DraveriaAuthClient.SessionCookieNames,
            current.Name);
        var freshIndex = Array.IndexOf(
            DraveriaAuthClient.SessionCookieNames,
            fresh.Name);

        // The fresh cookie must be a listed name no lower in the list than the current one, and
        // its value must match exactly. Only the name or expiry can change, and an unlisted
        // current name never blocks a listed fresh one.
        if (freshIndex < 0 || (currentIndex >= 0 && freshIndex > currentIndex)
            || fresh.Value != current.Value
            || string.IsNullOrEmpty(fresh.Value)
            || !fresh.Secure
            || fresh.Path != "/"
            || !string.Equals(
                fresh.Domain?.TrimStart('.'),
                AppConfig.BaseUri.Host,
                StringComparison.OrdinalIgnoreCase)
            || fresh.ExpiresAt is not { } freshExpiry
            || freshExpiry <= DateTimeOffset.UtcNow)
            return false;

        // A dated fresh cookie renews an undated current one, a more
        // preferred cookie with an expiry no earlier than the current one,
        // or any cookie whose expiry moves forward by more than a minute.
        return current.ExpiresAt is not { } currentExpiry
            || (currentIndex > freshIndex && freshExpiry >= currentExpiry)
            || freshExpiry - currentExpiry > TimeSpan.FromMinutes(1);
    }
}
