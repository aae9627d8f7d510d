/*
 * Checks the routing and permission rules the desktop shell applies, through static helpers and
 * one small queue, with no WebView2 control involved. Expected app origins are built from the
 * local test server's base URL, which AppConfig also resolves to in this run. The
 * consent-migration test keeps its marker files under TestHost.DataHome and gives each one a fresh
 * GUID name, so earlier runs cannot leave a marker that skips the migration.
 */
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Draveria.Desktop.Tests;

/// <summary>The rules the shell routes by: origins, endpoints, page commands, return links and permissions.</summary>
public sealed class PolicyTests
{
    /// <summary>
    /// Read once for the whole class. Every URL below that should count as the app is built by
    /// appending a path to it.
    /// </summary>
    private static readonly string Base = TestHost.Server.BaseUrl;

    [Fact]
    public void OriginsAreSchemeHostAndPortOfHttpOnly()
    {
        // OriginOf keeps the scheme, host and port and drops the path, query and fragment. A
        // script URL and a relative path have no origin, so both give null.
        Assert.Equal("https://x.test:8443", NavigationPolicy.OriginOf("https://x.test:8443/a?b#c"));
        Assert.Null(NavigationPolicy.OriginOf("javascript:alert(1)"));
        Assert.Null(NavigationPolicy.OriginOf("/app"));
        // Upper-casing the whole origin still matches, so the trusted-origin comparison ignores
        // case.
        Assert.True(NavigationPolicy.IsTrustedOrigin(Base.ToUpperInvariant()));
        // A Draveria production host is not trusted here because it is not the configured origin,
        // even though IsDraveriaHost accepts it below.
        Assert.False(NavigationPolicy.IsTrustedOrigin(NavigationPolicy.OriginOf("https://studio.example/app")));

        Assert.True(NavigationPolicy.IsAppOrigin(new Uri(Base + "/app")));
        // The host and port are the same, but user info in the authority is enough to be rejected.
        Assert.False(NavigationPolicy.IsAppOrigin(new Uri(Base.Replace("http://", "http://user@") + "/app")));
        Assert.False(NavigationPolicy.IsAppOrigin(new Uri("about:blank")));
        // A different loopback address with another port is not the app either.
        Assert.False(NavigationPolicy.IsAppOrigin(new Uri("http://127.0.0.2:1/app")));
    }

    [Fact]
    public void SignInPagesAreNotInApp()
    {
        Assert.True(NavigationPolicy.IsInAppUrl(new Uri(Base + "/app/boards")));
        Assert.True(NavigationPolicy.IsAuthUrl(new Uri(Base + "/login")));
        Assert.True(NavigationPolicy.IsAuthUrl(new Uri(Base + "/auth/reset")));
        // /signup is not in-app, even on the app origin.
        Assert.False(NavigationPolicy.IsInAppUrl(new Uri(Base + "/signup")));
        // Auth pages also count on a Draveria subdomain, but the same path on an unrelated host
        // does not.
        Assert.True(NavigationPolicy.IsAuthUrl(new Uri("https://accounts.studio.example/login")));
        Assert.False(NavigationPolicy.IsAuthUrl(new Uri("https://elsewhere.test/login")));
        // /authors shares its first letters with /auth yet is not an auth URL, so the match works
        // on whole path segments rather than on a raw text prefix.
        Assert.False(NavigationPolicy.IsAuthUrl(new Uri(Base + "/authors")));

        // Only the domain itself and its subdomains match. A host that merely ends in the same
        // letters is rejected, and so is one that carries the domain followed by another suffix.
        Assert.True(NavigationPolicy.IsDraveriaHost("studio.example"));
        Assert.True(NavigationPolicy.IsDraveriaHost("docs.studio.example"));
        Assert.False(NavigationPolicy.IsDraveriaHost("evilstudio.example"));
        Assert.False(NavigationPolicy.IsDraveriaHost("studio.example.evil.test"));
    }

    [Fact]
    public void OnlyADebugBuildMayLeaveTheProductionEndpoints()
    {
        Assert.Equal("http://127.0.0.1:5080", DesktopEndpointPolicy.ResolveOrigin(" http://127.0.0.1:5080/app ", debug: true));
        Assert.Equal(DesktopEndpointPolicy.ProductionOrigin, DesktopEndpointPolicy.ResolveOrigin("http://127.0.0.1:5080", debug: false));
        // Debug does not accept every override: a remote https host and a URL with user:password
        // both fall back to the production origin.
        Assert.Equal(DesktopEndpointPolicy.ProductionOrigin, DesktopEndpointPolicy.ResolveOrigin("https://evil.test", debug: true));
        Assert.Equal(DesktopEndpointPolicy.ProductionOrigin, DesktopEndpointPolicy.ResolveOrigin("http://u:p@127.0.0.1", debug: true));
        Assert.Equal(Base, AppConfig.BaseUrl);

        // The feed URL a build ships with, used as the packaged value in the checks below.
        const string packaged = DesktopEndpointPolicy.ProductionOrigin + "/desktop/releases";
        // Outside debug the override is ignored.
        Assert.Equal(packaged, DesktopEndpointPolicy.ResolveUpdateFeed(packaged, "http://localhost:9/feed", debug: false));
        // In debug a trimmed localhost feed replaces the packaged one.
        Assert.Equal("http://localhost:9/feed", DesktopEndpointPolicy.ResolveUpdateFeed(packaged, " http://localhost:9/feed ", debug: true));
        // A blank override falls back to the packaged feed.
        Assert.Equal(packaged, DesktopEndpointPolicy.ResolveUpdateFeed(packaged, "  ", debug: true));
        // A packaged feed with a query string is not replaced by anything; the result is null.
        Assert.Null(DesktopEndpointPolicy.ResolveUpdateFeed(packaged + "?channel=x", null, debug: false));
        // In debug a remote feed override also gives null, whereas ResolveOrigin falls back to
        // production.
        Assert.Null(DesktopEndpointPolicy.ResolveUpdateFeed(packaged, "https://evil.test/feed", debug: true));
        Assert.Equal(packaged, AppConfig.UpdateFeed);
    }

    [Fact]
    public void PageCommandsAreAllowListedAndKeepASlotForBillingReturn()
    {
        // A fresh queue: each Enqueue returns whether the command was accepted.
        var commands = new PendingDesktopCommands();
        // Unknown command types and navigate targets outside /app are refused. An encoded dot
        // segment and a backslash are refused too, because either could leave /app once the path
        // is decoded or normalised.
        Assert.False(commands.Enqueue("eval"));
        Assert.False(commands.Enqueue("navigate", "/settings"));
        Assert.False(commands.Enqueue("navigate", "/app/%2e%2e/admin"));
        Assert.False(commands.Enqueue("navigate", "/app/a\\b"));
        // Queueing the same search twice keeps a single entry.
        Assert.True(commands.Enqueue("search"));
        Assert.True(commands.Enqueue("search"));
        Assert.Equal(1, commands.Count);

        // After the loop the queue holds the search plus Capacity-2 navigations, which is
        // Capacity-1 entries. An ordinary command is then refused while billing-return still fits,
        // so the last slot is kept for it.
        for (var i = 1; i < PendingDesktopCommands.Capacity - 1; i++) Assert.True(commands.Enqueue("navigate", $"/app/{i}"));
        Assert.False(commands.Enqueue("toggle-sidebar"));
        Assert.True(commands.Enqueue("billing-return"));
        Assert.Equal(PendingDesktopCommands.Capacity, commands.Count);

        // The queue is first-in first-out, so the head is the search queued first.
        var head = commands.First!;
        Assert.Equal("search", head.Type);
        // Acknowledging an id that is not queued changes nothing. Only the head's own id removes
        // it, which leaves the first navigate at the front serialised as JSON.
        commands.Acknowledge(Guid.NewGuid());
        Assert.Same(head, commands.First);
        commands.Acknowledge(head.Id);
        Assert.Equal("{\"type\":\"navigate\",\"href\":\"/app/1\"}", commands.First!.Json);
    }

    [Fact]
    public void OnlyTheExactBillingReturnLinkCounts()
    {
        Assert.True(DesktopReturnLink.IsBillingReturn("draveria://billing/return"));
        Assert.False(DesktopReturnLink.IsBillingReturn("draveria://billing/return?next=x"));
        Assert.False(DesktopReturnLink.IsBillingReturn("draveria://auth/callback"));
        Assert.False(DesktopReturnLink.IsBillingReturn("https://billing/return"));
    }

    [Fact]
    public void PermissionsFallToWebView2OnlyForTheForegroundAppFrame()
    {
        // A microphone request from a trusted, foreground main frame gets Default, so WebView2's
        // own prompt decides. Camera is denied even there, and clipboard read is denied when the
        // origin is untrusted or the window is in the background.
        Assert.Equal(CoreWebView2PermissionState.Default,
            DesktopPermissionPolicy.Decide(CoreWebView2PermissionKind.Microphone, trustedOrigin: true, foreground: true));
        Assert.Equal(CoreWebView2PermissionState.Deny,
            DesktopPermissionPolicy.Decide(CoreWebView2PermissionKind.Camera, trustedOrigin: true, foreground: true));
        Assert.Equal(CoreWebView2PermissionState.Deny,
            DesktopPermissionPolicy.Decide(CoreWebView2PermissionKind.ClipboardRead, trustedOrigin: false, foreground: true));
        Assert.Equal(CoreWebView2PermissionState.Deny,
            DesktopPermissionPolicy.Decide(CoreWebView2PermissionKind.ClipboardRead, trustedOrigin: true, foreground: false));
        // A subframe is denied even when trusted and in the foreground. The calls above leave
        // mainFrame at its default.
        Assert.Equal(CoreWebView2PermissionState.Deny,
            DesktopPermissionPolicy.Decide(CoreWebView2PermissionKind.Microphone, true, true, mainFrame: false));
    }

    [Fact]
    public async Task ConsentMigrationResetsLegacyGrantsOnceAndRetriesAfterAFailure()
    {
        // The marker file records that the migration has run. The unique name means each test run
        // starts without one.
        var marker = Path.Combine(TestHost.DataHome, $"consent-{Guid.NewGuid():N}");
        var settings = new[]
        {
            new PermissionConsentMigration.Setting(CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionState.Allow, Base),
            new PermissionConsentMigration.Setting(CoreWebView2PermissionKind.Microphone, CoreWebView2PermissionState.Allow, "https://elsewhere.test"),
            new PermissionConsentMigration.Setting(CoreWebView2PermissionKind.Camera, CoreWebView2PermissionState.Allow, Base),
        };
        // Counts how often the settings are read, which shows whether a call actually ran the
        // migration.
        var reads = 0;
        var reset = new List<PermissionConsentMigration.Setting>();
        Task<IEnumerable<PermissionConsentMigration.Setting>> Read() { reads++; return Task.FromResult<IEnumerable<PermissionConsentMigration.Setting>>(settings); }

        // A failing reset lets its exception propagate and writes no marker, so the next launch
        // tries again.
        await Assert.ThrowsAsync<IOException>(() => PermissionConsentMigration.ApplyAsync(marker, Read, _ => throw new IOException()));
        Assert.False(File.Exists(marker));

        // Only the microphone Allow on the app origin is reset. The grant for another origin and
        // the camera grant are left alone.
        await PermissionConsentMigration.ApplyAsync(marker, Read, s => { reset.Add(s); return Task.CompletedTask; });
        Assert.Equal([settings[0]], reset);
        Assert.True(File.Exists(marker));
        // This call finds the marker and skips the read, so reads stays at 2: the failed run and
        // the successful one.
        await PermissionConsentMigration.ApplyAsync(marker, Read, s => { reset.Add(s); return Task.CompletedTask; });
        Assert.Equal(2, reads);

        // The download-consent pass uses its own marker. It resets only the automatic-download
        // denial on the app origin and leaves the microphone grant passed with it.
        var downloads = Path.Combine(TestHost.DataHome, $"downloads-{Guid.NewGuid():N}");
        var denial = new PermissionConsentMigration.Setting(CoreWebView2PermissionKind.MultipleAutomaticDownloads, CoreWebView2PermissionState.Deny, Base);
        reset.Clear();
        await PermissionConsentMigration.ApplyDownloadConsentAsync(downloads,
            () => Task.FromResult<IEnumerable<PermissionConsentMigration.Setting>>([denial, settings[0]]),
            s => { reset.Add(s); return Task.CompletedTask; });
        Assert.Equal([denial], reset);
    }
}
