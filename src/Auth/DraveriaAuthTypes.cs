/*
 * Models the native client's persisted sign-in state: a StoredSession holds one StoredCookie,
 * which FromHandoff builds from a handoff cookie for a given host. Session validity is derived
 * from that cookie's value and expiry. Also defines the second-factor outcome and an auth
 * exception that records cancellation.
 */
using System;
using System.Text.Json.Serialization;

namespace Draveria.Desktop.Auth;

/// <summary>What a second-factor challenge resolved to.</summary>
internal readonly record struct TwoFactorOutcome(
    TwoFactorResultKind Kind,
    string? PendingToken = null);

/// <summary>A session cookie as the native client persists it.</summary>
internal sealed class StoredCookie
{
    [JsonPropertyName("name")]      public string Name   { get; set; } = "";
    [JsonPropertyName("value")]     public string Value  { get; set; } = "";
    [JsonPropertyName("domain")]    public string Domain { get; set; } = "";
    [JsonPropertyName("path")]      public string Path   { get; set; } = "/";
    [JsonPropertyName("secure")]    public bool   Secure { get; set; } = true;
    [JsonPropertyName("expiresAt")] public DateTimeOffset? ExpiresAt { get; set; }

    /// <summary>
    /// A missing expiry means the cookie never expires, and an expiry equal to the current UTC time
    /// already counts as expired.
    /// </summary>
    [JsonIgnore] public bool IsExpired => ExpiresAt is { } x && x <= DateTimeOffset.UtcNow;

    public static StoredCookie? FromHandoff(NativeHandoffCookie handoff, string host)
    {
        // Returns null instead of a cookie when the name or value is empty, so callers must handle
        // no cookie.
        if (string.IsNullOrEmpty(handoff.Name) || string.IsNullOrEmpty(handoff.Value)) return null;
        DateTimeOffset? expiry = null;
        // An expiry that fails to parse under the current culture is dropped, leaving the cookie
        // without expiry and so never expired.
        if (!string.IsNullOrEmpty(handoff.ExpiresAt) &&
            DateTimeOffset.TryParse(handoff.ExpiresAt, out var parsed))
        {
            expiry = parsed;
        }
        return new StoredCookie
        {
            Name    = handoff.Name,
            Value   = handoff.Value,
            Domain  = host,
            Path    = string.IsNullOrEmpty(handoff.Path) ? "/" : handoff.Path,
            Secure  = handoff.Secure,
            ExpiresAt = expiry,
        };
    }
}

/// <summary>The signed-in session as persisted by the native client.</summary>
internal sealed class StoredSession
{
    [JsonPropertyName("email")]  public string? Email { get; set; }
    [JsonPropertyName("cookie")] public StoredCookie Cookie { get; set; } = new();

    /// <summary>
    /// A null cookie, an expired one or an empty value all fail this pattern.
    /// </summary>
    [JsonIgnore] public bool IsValid => Cookie is { IsExpired: false, Value.Length: > 0 };
}

/// <summary>
/// Raised for auth failures the user should see verbatim.
/// </summary>
internal sealed class DraveriaAuthException : Exception
{
    public bool WasCancelled { get; }
    public DraveriaAuthException(string message, bool cancelled = false)
        : base(message) => WasCancelled = cancelled;
    /// <summary>
    /// Sets WasCancelled so callers can tell a cancellation apart from other auth failures sharing
    /// this type.
    /// </summary>
    public static DraveriaAuthException Cancelled() => new("The request was cancelled.", cancelled: true);
}
