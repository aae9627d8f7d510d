using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Draveria.Desktop.Configuration;

namespace Draveria.Desktop.Services;

/// <summary>
/// One-time-use store for the state nonce of a browser sign-in handoff. Each handoff mints a random
/// nonce that is persisted to disk and travels as the `state` parameter of the auth callback deep link;
/// <see cref="Consume"/> then checks that the nonce exists, hasn't been used yet and hasn't expired.
/// A missing or mismatched nonce means the deep link did not come from a handoff this machine started,
/// and the caller must reject it.
///
/// Persisted (not in-memory) so recovery survives a restart between the browser starting the handoff
/// and the deep link arriving. File access is serialized through one process-wide lock and every
/// store write goes through a temporary file that then replaces the store.
/// </summary>
internal static class AuthHandoffState
{
    /// <summary>
    /// A pending nonce is accepted for 30 minutes after Begin mints it; Load drops older entries,
    /// so they report Unknown.
    /// </summary>
    private static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);
    /// <summary>
    /// A consumed nonce is reported as Duplicate for 10 minutes after delivery, then falls back to
    /// Unknown.
    /// </summary>
    private static readonly TimeSpan DeliveredMemory = TimeSpan.FromMinutes(10);
    /// <summary>
    /// Only the 8 newest pending nonces are kept. A ninth Begin drops the oldest, and its deep link
    /// then reports Unknown.
    /// </summary>
    private const int MaxPending = 8;
    private const int MaxDelivered = 8;
    private static readonly object Gate = new();

    private static readonly string StorePath = Path.Combine(AppConfig.DataRoot, "auth-handoff.json");
    private static readonly string InvalidatedPath = Path.Combine(AppConfig.DataRoot, "auth-handoff.invalidated");
    private static bool _invalidatedInMemory;

    /// <summary>
    /// Mints and persists a fresh nonce, returning it hex-encoded for use as the `state` deep-link parameter.
    /// </summary>
    public static string Begin()
    {
        // 32 random bytes give 64 hex characters. Lowercasing fixes one form, because Consume
        // compares ordinally and so is case-sensitive.
        var nonce = Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
        lock (Gate)
        {
            var store = Load();
            store.Pending.Add(new Pending(nonce, DateTimeOffset.UtcNow));
            // Newest first, then trimmed, so the cap always evicts the oldest nonces.
            var updated = store with
            {
                Pending = store.Pending.OrderByDescending(p => p.CreatedAt).Take(MaxPending).ToList()
            };
            if (!Save(updated))
                throw new IOException("The sign-in request could not be saved on this device.");
            // Only erase a logout marker after the fresh nonce is durable.
            File.Delete(InvalidatedPath);
            _invalidatedInMemory = false;
        }
        return nonce;
    }

    /// <summary>
    /// Consumes <paramref name="state"/> if it matches an unexpired, not-yet-used pending nonce;
    /// a recently delivered nonce is reported as a duplicate, anything else as unknown.
    /// </summary>
    public static HandoffStateResult Consume(string? state)
    {
        // Null or blank state never matches a stored nonce.
        if (string.IsNullOrWhiteSpace(state))
            return HandoffStateResult.Unknown;

        lock (Gate)
        {
            var store = Load();
            var pending = store.Pending.FirstOrDefault(p =>
                string.Equals(p.State, state, StringComparison.Ordinal) && IsFresh(p.CreatedAt, Lifetime));
            if (pending is not null)
            {
                // The nonce moves from Pending to Delivered, so it sits in only one list and can
                // be accepted at most once.
                store.Pending.Remove(pending);
                store.Delivered.Add(new Pending(pending.State, DateTimeOffset.UtcNow));
                var updated = store with
                {
                    Delivered = store.Delivered.OrderByDescending(p => p.CreatedAt).Take(MaxDelivered).ToList()
                };
                // If the save fails, the on-disk store keeps the nonce pending, so it is not
                // reported as accepted.
                return Save(updated) ? HandoffStateResult.Accepted : HandoffStateResult.Unknown;
            }

            // Checked only after no fresh pending entry matched, which separates a repeated link
            // from a forged or expired one.
            if (store.Delivered.Any(p => string.Equals(p.State, state, StringComparison.Ordinal) && IsFresh(p.CreatedAt, DeliveredMemory)))
                return HandoffStateResult.Duplicate;
            return HandoffStateResult.Unknown;
        }
    }

    /// <summary>
    /// The auth callback deep link carrying a freshly minted nonce.
    /// </summary>
    public static string CallbackUrlWithState()
    {
        return BeginCallback().callbackUrl;
    }

    /// <summary>
    /// Invalidates every outstanding handoff nonce and writes a durable logout marker, so a deep link
    /// already in flight cannot complete. Returns whether at least one of the two writes succeeded;
    /// the in-memory marker fails closed for the rest of this process either way.
    /// </summary>
    public static bool ForgetAll()
    {
        lock (Gate)
        {
            // Set before any write, so Load returns an empty store for the rest of this process
            // even if both writes fail.
            _invalidatedInMemory = true;
            var markerSaved = false;
            try
            {
                Directory.CreateDirectory(AppConfig.DataRoot);
                File.WriteAllText(InvalidatedPath, "invalidated");
                markerSaved = true;
            }
            catch (Exception ex)
            {
                AppLog.Error("AuthHandoffState.ForgetAll marker", ex);
            }
            var cleared = Save(Empty());
            return cleared || markerSaved;
        }
    }

    public static (string callbackUrl, string state) BeginCallback()
    {
        var state = Begin();
        return ($"draveria://auth/callback?state={state}", state);
    }

    private static Store Empty() => new(new List<Pending>(), new List<Pending>());

    private static Store Load()
    {
        try
        {
            // A logout marker is authoritative: no pending nonce survives it.
            if (_invalidatedInMemory || File.Exists(InvalidatedPath)) return Empty();
            if (!File.Exists(StorePath)) return Empty();
            var text = File.ReadAllText(StorePath).TrimStart();
            if (text.Length == 0) return Empty();
            // The original format was a bare array of pending nonces.
            var store = text[0] == '['
                ? new Store(JsonSerializer.Deserialize<List<Pending>>(text) ?? new List<Pending>(), new List<Pending>())
                : JsonSerializer.Deserialize<Store>(text) ?? Empty();
            // Expired entries are filtered on every load, so the next save prunes them from disk.
            return new Store((store.Pending ?? new List<Pending>()).Where(p => IsFresh(p.CreatedAt, Lifetime)).ToList(),
                (store.Delivered ?? new List<Pending>()).Where(p => IsFresh(p.CreatedAt, DeliveredMemory)).ToList());
        }
        catch (Exception ex)
        {
            AppLog.Error("AuthHandoffState.Load", ex);
            // An unreadable or malformed store counts as empty, so every outstanding nonce is
            // rejected.
            return Empty();
        }
    }

    private static bool IsFresh(DateTimeOffset createdAt, TimeSpan lifetime)
    {
        var age = DateTimeOffset.UtcNow - createdAt;
        // Allows a creation time up to 2 minutes in the future to absorb clock adjustment. For
        // example, a nonce 31 minutes old fails the 30-minute Lifetime.
        return age >= TimeSpan.FromMinutes(-2) && age <= lifetime;
    }

    private static bool Save(Store store)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataRoot);
            var tmp = StorePath + ".tmp";
            // The store is written to a temporary file first, so a failed write never leaves the
            // real store truncated.
            File.WriteAllText(tmp, JsonSerializer.Serialize(store));
            // File.Replace needs an existing destination, so the first save moves the temporary
            // file into place instead.
            if (File.Exists(StorePath))
                File.Replace(tmp, StorePath, null);
            else
                File.Move(tmp, StorePath);
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Error("AuthHandoffState.Save", ex);
            return false;
        }
    }

    private sealed record Pending(string State, DateTimeOffset CreatedAt);
    private sealed record Store(List<Pending> Pending, List<Pending> Delivered);
}
