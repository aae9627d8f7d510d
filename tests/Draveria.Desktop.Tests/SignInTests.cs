/*
 * Drives SessionStore's sign-in flows against the local test server, reading failures through
 * ErrorRaised and results through State, CurrentSession and Revision. Each test builds its own
 * store with NewStore, which first restores any saved session as a launch would. One test account
 * signs in with a password alone; the other also needs a mailed two-step code, which the server
 * exposes through LatestCode. Server settings are shared between tests, so any test that changes
 * one restores it in a finally block.
 */
using System.Net;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Xunit;

namespace Draveria.Desktop.Tests;

/// <summary>The sign-in jobs, through SessionStore as AuthView and TwoFactorDialog call it, against the stand-in.</summary>
public sealed class SignInTests
{
    /// <summary>
    /// The account that signs in with a password alone.
    /// </summary>
    private const string Ada = "ada@example.com", AdaPassword = "correct horse battery";
    /// <summary>
    /// The account that also needs a two-step code after its password.
    /// </summary>
    private const string Grace = "grace@example.com", GracePassword = "compiler 1952";

    /// <summary>
    /// The optional client lets a test point the store at another address. Errors are collected in
    /// the order they are raised.
    /// </summary>
    private static (SessionStore Store, List<string> Errors) NewStore(DraveriaAuthClient? client = null)
    {
        var store = client is null ? new SessionStore() : new SessionStore(client);
        var errors = new List<string>();
        store.ErrorRaised += errors.Add;
        store.RestoreOnLaunch();
        return (store, errors);
    }

    [Fact]
    public async Task EmailSignInTakesTheSessionCookieAndRefusesAWrongPassword()
    {
        var (store, errors) = NewStore();
        var before = store.Revision;

        // A wrong password raises the readable message and leaves the store unauthenticated.
        await store.SignInAsync(Ada, "wrong password");
        Assert.Equal(["Incorrect email or password."], errors);
        Assert.Equal(AuthState.Unauthenticated, store.State);

        await store.SignInAsync(Ada, AdaPassword);
        Assert.Equal(AuthState.Authenticated, store.State);
        Assert.True(store.IsSignedIn);
        // The session kept uses the first name in SessionCookieNames. Sign-in raises Revision, and
        // IsBusy is already cleared when the call returns.
        Assert.Equal(DraveriaAuthClient.SessionCookieNames[0], store.CurrentSession!.Cookie.Name);
        Assert.Equal(Ada, store.CurrentSession.Email);
        Assert.True(store.CurrentSession.IsValid);
        Assert.True(store.Revision > before);
        Assert.False(store.IsBusy);
    }

    [Fact]
    public async Task TwoStepVerificationKeepsTheChallengeOnAWrongCodeAndSignsInOnTheRightOne()
    {
        var (store, errors) = NewStore();
        bool? busyWhenTokenArrived = null;
        // Records IsBusy at the moment the challenge token is published, to show that busy is
        // cleared before any listener sees the challenge.
        store.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(SessionStore.PendingTwoFactorToken) && store.PendingTwoFactorToken is not null)
                busyWhenTokenArrived = store.IsBusy;
        };

        await store.SignInAsync(Grace, GracePassword);
        var token = store.PendingTwoFactorToken;
        Assert.NotNull(token);
        Assert.False(busyWhenTokenArrived);
        Assert.Equal(AuthState.Unauthenticated, store.State);

        // A wrong code raises an error but keeps the same token, so the user can retry.
        await store.CompleteTwoFactorAsync("not-the-code");
        Assert.Equal(["That code is not correct."], errors);
        Assert.Equal(token, store.PendingTwoFactorToken);

        await store.CompleteTwoFactorAsync(TestHost.Server.LatestCode(Grace, "two-factor"));
        Assert.Null(store.PendingTwoFactorToken);
        Assert.Equal(AuthState.Authenticated, store.State);
        Assert.Equal(Grace, store.CurrentSession!.Email);

        // Signing in again opens a new challenge, and cancelling it clears the token.
        await store.SignInAsync(Grace, GracePassword);
        Assert.NotNull(store.PendingTwoFactorToken);
        store.CancelTwoFactorChallenge();
        Assert.Null(store.PendingTwoFactorToken);
    }

    [Fact]
    public async Task AnExpiredChallengeEndsBeforeItsErrorIsRaised()
    {
        var (store, _) = NewStore();
        await store.SignInAsync(Grace, GracePassword);
        // "unset" tells apart a handler that never ran from one that ran and saw null.
        string? tokenAtError = "unset";
        store.ErrorRaised += _ => tokenAtError = store.PendingTwoFactorToken;

        // A zero lifetime makes the challenge expire as soon as it is issued. The lifetime is
        // restored in finally because the server is shared.
        TestHost.Server.TwoFactorLifetime = TimeSpan.Zero;
        try { await store.CompleteTwoFactorAsync(TestHost.Server.LatestCode(Grace, "two-factor")); }
        finally { TestHost.Server.TwoFactorLifetime = TimeSpan.FromMinutes(5); }

        // The token was already null when the handler ran, so the challenge ends before its error
        // is raised.
        Assert.Null(tokenAtError);
        Assert.Null(store.PendingTwoFactorToken);
        Assert.Equal(AuthState.Unauthenticated, store.State);
    }

    [Fact]
    public async Task NewAccountIsVerifiedWithTheMailedCodeAndATakenEmailIsRefused()
    {
        var (store, errors) = NewStore();
        // A fresh address, so the account cannot already exist.
        var email = $"new-{Guid.NewGuid():N}@example.com";

        Assert.True(await store.RequestSignupCodeAsync("New Person", email, "long enough password"));
        var first = store.SignupChallengeId;
        Assert.NotNull(first);
        // A second request replaces the challenge with a new id, so the code to enter is the
        // latest one mailed.
        Assert.True(await store.RequestSignupCodeAsync("New Person", email, "long enough password"));
        Assert.NotEqual(first, store.SignupChallengeId);

        store.SignupCode = TestHost.Server.LatestCode(email, "sign-up");
        await store.VerifySignupCodeAsync();
        Assert.Empty(errors);
        Assert.Equal(AuthState.Authenticated, store.State);
        Assert.Equal(email, store.CurrentSession!.Email);

        // An address that is already registered returns false with its message.
        Assert.False(await store.RequestSignupCodeAsync("Ada again", Ada, "long enough password"));
        Assert.Equal(["An account with this email already exists."], errors);
    }

    [Fact]
    public async Task PasswordResetIsSent()
    {
        var (store, errors) = NewStore();
        Assert.True(await store.RequestPasswordResetAsync(Ada));
        Assert.Empty(errors);
    }

    [Fact]
    public async Task BrowserSignInCompletesThroughTheCallbackLinkOnce()
    {
        var (store, errors) = NewStore();
        // The authorize URL goes to the server's /oauth/github path and carries the escaped
        // callback link with its state.
        var authorize = await store.ProviderAuthorizationUrlAsync("github");
        Assert.NotNull(authorize);
        Assert.StartsWith(TestHost.Server.BaseUrl + "/oauth/github?", authorize!.AbsoluteUri);
        Assert.Contains(Uri.EscapeDataString("draveria://auth/callback?state="), authorize.AbsoluteUri);

        // The system browser's part: the provider sends it on to the callback link.
        using var browser = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        // Redirects are not followed, so the 302 Location, the draveria callback, can be read. The
        // email query chooses the account the server signs in.
        using var consent = await browser.GetAsync(authorize + "&email=" + Uri.EscapeDataString(Ada));
        Assert.Equal(HttpStatusCode.Redirect, consent.StatusCode);
        var callback = consent.Headers.Location!.OriginalString;
        Assert.StartsWith("draveria://auth/callback?state=", callback);

        await store.CompleteProviderSignInAsync(callback);
        Assert.Empty(errors);
        Assert.Equal(AuthState.Authenticated, store.State);
        Assert.Equal(Ada, store.CurrentSession!.Email);
        var revision = store.Revision;

        // Replaying the same callback is ignored without an error and leaves Revision unchanged,
        // because its state was used the first time.
        await store.CompleteProviderSignInAsync(callback);
        Assert.Empty(errors);
        Assert.Equal(revision, store.Revision);

        // A state that was never issued raises exactly one error and leaves the session as it was.
        await store.CompleteProviderSignInAsync("draveria://auth/callback?state=never-issued&code=x");
        Assert.Single(errors);
        Assert.Equal(revision, store.Revision);
    }

    [Fact]
    public async Task StayingSignedInFollowsOnlyARenewedCookieAndEndsWithTheWebSession()
    {
        var (store, _) = NewStore();
        await store.SignInAsync(Ada, AdaPassword);
        var cookie = store.CurrentSession!.Cookie;

        // DPAPI is Windows only: here the save fails, is logged, and the session stays in memory.
        Assert.Contains("Save session (kept in memory)", File.ReadAllText(Path.Combine(AppConfig.LogFolder, "draveria.log")));
        Assert.True(store.IsSignedIn);

        // The renewed cookie is the same session expiring a day later. The other one has that
        // later expiry but a different value, so it is ignored while the renewed one replaces the
        // current cookie.
        var renewed = SessionCookieSync.Copy(cookie, cookie.ExpiresAt!.Value.AddDays(1));
        var someoneElse = SessionCookieSync.Copy(renewed, renewed.ExpiresAt);
        someoneElse.Value = "someone else's session";
        store.FollowReissuedCookie(someoneElse);
        Assert.Same(cookie, store.CurrentSession.Cookie);
        store.FollowReissuedCookie(renewed);
        Assert.Same(renewed, store.CurrentSession.Cookie);

        // A handoff state started before the web session ends is forgotten by
        // HandleWebSessionEnded, which also clears the session and raises Revision.
        var pendingState = AuthHandoffState.Begin();
        var revision = store.Revision;
        store.HandleWebSessionEnded();
        Assert.Equal(AuthState.Unauthenticated, store.State);
        Assert.Null(store.CurrentSession);
        Assert.True(store.Revision > revision);
        Assert.Equal(HandoffStateResult.Unknown, AuthHandoffState.Consume(pendingState));
    }

    [Fact]
    public async Task NoConnectionSaysDraveriaCantBeReached()
    {
        // Binding port 0 and then stopping gives a local port with nothing listening, so the
        // connection is refused.
        using var closed = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        closed.Start();
        var port = ((IPEndPoint)closed.LocalEndpoint).Port;
        closed.Stop();
        var (store, errors) = NewStore(new DraveriaAuthClient(new Uri($"http://127.0.0.1:{port}")));

        await store.SignInAsync(Ada, AdaPassword);
        // The refused connection becomes this readable message, and busy is cleared.
        Assert.Equal(["Can't reach Draveria. Check your connection and try again."], errors);
        Assert.False(store.IsBusy);
        Assert.Equal(AuthState.Unauthenticated, store.State);
    }
}
