/*
 * Covers what outlives a single request: one-use handoff states, renewal and launch restore of the
 * session cookie, redaction and rotation of the log file, saved preferences and the update check.
 * Several of these share files under AppConfig's folders or static stores, so tests mark their own
 * entries with GUIDs to find them.
 */
using System.Text.RegularExpressions;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Xunit;

namespace Draveria.Desktop.Tests;

/// <summary>What is kept across requests and launches: handoff states, cookies, the log, prefs and updates.</summary>
public sealed class StateTests
{
    [Fact]
    public void AHandoffStateIsAcceptedOnceAndForgottenAtSignOut()
    {
        // A state is accepted once and then reported as a duplicate. Matching is case-sensitive,
        // and null is unknown.
        var state = AuthHandoffState.Begin();
        Assert.Equal(HandoffStateResult.Accepted, AuthHandoffState.Consume(state));
        Assert.Equal(HandoffStateResult.Duplicate, AuthHandoffState.Consume(state));
        Assert.Equal(HandoffStateResult.Unknown, AuthHandoffState.Consume(state.ToUpperInvariant()));
        Assert.Equal(HandoffStateResult.Unknown, AuthHandoffState.Consume(null));

        // BeginCallback returns the callback link together with its new state. After ForgetAll the
        // pending state is unknown, but new states still work.
        var (callback, pending) = AuthHandoffState.BeginCallback();
        Assert.Equal("draveria://auth/callback?state=" + pending, callback);
        Assert.True(AuthHandoffState.ForgetAll());
        Assert.Equal(HandoffStateResult.Unknown, AuthHandoffState.Consume(pending));
        Assert.Equal(HandoffStateResult.Accepted, AuthHandoffState.Consume(AuthHandoffState.Begin()));
    }

    /// <summary>
    /// Builds a secure cookie on the app host with path "/", unless the caller gives another
    /// domain.
    /// </summary>
    private static StoredCookie Cookie(string name, DateTimeOffset? expires, string value = "v", string? domain = null) => new()
    {
        Name = name, Value = value, Domain = domain ?? AppConfig.BaseUri.Host, Path = "/", Secure = true, ExpiresAt = expires,
    };

    [Fact]
    public void ALaunchKeepsAnExpiredCookieAsASessionCookie()
    {
        var live = new StoredSession { Email = "a@example.com", Cookie = Cookie("draveria-session", DateTimeOffset.UtcNow.AddDays(1)) };
        // An unexpired session is returned as it is. An expired one gets a null expiry, becoming a
        // session cookie that stays valid.
        Assert.Same(live, SessionCookieSync.ForLaunch(live));

        var expired = new StoredSession { Email = "a@example.com", Cookie = Cookie("draveria-session", DateTimeOffset.UtcNow.AddDays(-1)) };
        var restored = SessionCookieSync.ForLaunch(expired);
        Assert.Null(restored.Cookie.ExpiresAt);
        Assert.True(restored.IsValid);
        Assert.Equal("a@example.com", restored.Email);
    }

    [Fact]
    public void ACookieRenewsOnlyTheSameSessionWithALaterExpiry()
    {
        // An hour ahead, so each cookie below is unexpired.
        var now = DateTimeOffset.UtcNow.AddHours(1);
        const string preferred = "__Secure-draveria-session", fallback = "draveria-session";
        var current = Cookie(fallback, now);

        // An expiry 30 seconds later is not a renewal but two minutes later is. Moving from the
        // fallback name to the preferred one counts even at the same expiry, and a session cookie
        // with no expiry can gain one.
        Assert.False(SessionCookieSync.CanRenew(current, Cookie(fallback, now.AddSeconds(30))));
        Assert.True(SessionCookieSync.CanRenew(current, Cookie(fallback, now.AddMinutes(2))));
        Assert.True(SessionCookieSync.CanRenew(current, Cookie(preferred, now)));
        Assert.True(SessionCookieSync.CanRenew(Cookie(fallback, null), Cookie(fallback, now)));
        // The reverse move, from the preferred name to the fallback, is refused. So are a
        // different value, another domain, losing the expiry and a name outside the list.
        Assert.False(SessionCookieSync.CanRenew(Cookie(preferred, now), Cookie(fallback, now.AddDays(1))));
        Assert.False(SessionCookieSync.CanRenew(current, Cookie(fallback, now.AddDays(1), value: "other")));
        Assert.False(SessionCookieSync.CanRenew(current, Cookie(fallback, now.AddDays(1), domain: "elsewhere.test")));
        Assert.False(SessionCookieSync.CanRenew(current, Cookie(fallback, null)));
        Assert.False(SessionCookieSync.CanRenew(current, Cookie("unlisted", now.AddDays(1))));
    }

    [Fact]
    public void TheLogRedactsUrlsKeepsOneLineAnEntryAndRotates()
    {
        var file = Path.Combine(AppConfig.LogFolder, "draveria.log");
        var marker = Guid.NewGuid().ToString("N");
        // The message holds two URLs and a newline, to check both redaction and single-line
        // entries.
        AppLog.Error($"{marker} opening https://studio.example/app/secret?token=1\nand draveria://auth/callback?state=s",
            new InvalidOperationException());
        var line = File.ReadAllLines(file).Single(l => l.Contains(marker));
        // Each URL becomes [URL], the newline is folded away, and the exception's type and HResult
        // follow "::".
        Assert.Matches(new Regex(@"\[ERROR\] \w+ opening \[URL\] and \[URL\] :: System.InvalidOperationException \(0x80131509\)"), line);
        Assert.DoesNotContain("secret", line);

        // At this size the next entry triggers rotation: the full file moves unchanged to
        // draveria.log.1, and the new entry starts a fresh file.
        File.WriteAllText(file, new string('x', 999_990));
        AppLog.Info(marker);
        Assert.Equal(999_990, new FileInfo(file + ".1").Length);
        Assert.Contains(marker, File.ReadAllText(file));
    }

    [Fact]
    public void ZoomIsKeptAndABrokenPrefsFileGivesTheDefaults()
    {
        // The saved zoom reads back. Broken JSON then gives the default zoom of 1.0 instead of an
        // error.
        Prefs.SaveZoom(1.25);
        Assert.Equal(1.25, Prefs.Load().Zoom);
        File.WriteAllText(Path.Combine(AppConfig.DataRoot, "prefs.json"), "{ broken");
        Assert.Equal(1.0, Prefs.Load().Zoom);
    }

    [Fact]
    public async Task ABuildNotInstalledByVelopackReportsUnsupported()
    {
        // When the build was not installed by Velopack, CheckAsync raises Changed with Unsupported
        // and makes that same snapshot Current. The handler is removed in finally because Changed
        // is static.
        UpdateSnapshot? raised = null;
        void OnChanged(UpdateSnapshot s) => raised = s;
        UpdateService.Changed += OnChanged;
        try { await UpdateService.CheckAsync(); }
        finally { UpdateService.Changed -= OnChanged; }
        Assert.Equal(UpdateStage.Unsupported, raised?.Stage);
        Assert.Same(raised, UpdateService.Current);
    }
}
