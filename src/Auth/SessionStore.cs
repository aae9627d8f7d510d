using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Auth;

/// <summary>
/// The one process-wide session: every sign-in path runs through here, the signed-in cookie is kept
/// (DPAPI, current user) in DataRoot/session.dat, and every window observes it. Failures are raised
/// through <see cref="ErrorRaised"/> in words the user can read, never thrown to the view.
/// </summary>
internal sealed class SessionStore : INotifyPropertyChanged
{
    private static string SessionPath => Path.Combine(AppConfig.DataRoot, "session.dat");
    private readonly DraveriaAuthClient _client;
    private AuthState _state = AuthState.Loading;
    private bool _isBusy;
    private string? _signupChallengeId;
    private string? _pendingTwoFactorToken;

    public SessionStore() : this(new DraveriaAuthClient()) { }

    internal SessionStore(DraveriaAuthClient client) => _client = client;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action<string>? ErrorRaised;

    public AuthState State => _state;

    public bool IsBusy
    {
        get => _isBusy;
        private set => Set(ref _isBusy, value);
    }

    public string? SignupChallengeId
    {
        get => _signupChallengeId;
        set => Set(ref _signupChallengeId, value);
    }

    public string SignupCode { get; set; } = "";

    public string? PendingTwoFactorToken
    {
        get => _pendingTwoFactorToken;
        private set => Set(ref _pendingTwoFactorToken, value);
    }

    /// <summary>Moves on at every sign-in and sign-out, so work begun under one session can tell it is stale.</summary>
    public long Revision { get; private set; }

    public StoredSession? CurrentSession { get; private set; }

    public bool IsSignedIn => _state == AuthState.Authenticated && CurrentSession is not null;

    public void RestoreOnLaunch()
    {
        StoredSession? saved = null;
        try
        {
            if (File.Exists(SessionPath))
                saved = JsonSerializer.Deserialize<StoredSession>(Unprotect(File.ReadAllBytes(SessionPath)));
        }
        catch (Exception ex) { AppLog.Error("Restore session", ex); }
        var session = saved is null ? null : SessionCookieSync.ForLaunch(saved);
        if (session is { IsValid: true })
        {
            CurrentSession = session;
            SetState(AuthState.Authenticated);
        }
        else SetState(AuthState.Unauthenticated);
    }

    public async Task SignInAsync(string email, string password)
    {
        var (ok, answer) = await RequestAsync(() => _client.SignInAsync(email, password));
        if (!ok) return;
        if (answer.Result == LoginResult.RequiresTwoFactor) PendingTwoFactorToken = answer.PendingToken;
        else Accept(answer.Session!);
    }

    /// <summary>A wrong code keeps the challenge open; an expired one ends it before its error is raised.</summary>
    public async Task CompleteTwoFactorAsync(string code)
    {
        if (PendingTwoFactorToken is not { } token) return;
        var (ok, answer) = await RequestAsync(() => _client.VerifyTwoFactorAsync(token, code));
        if (!ok) return;
        if (answer.Outcome.Kind == TwoFactorResultKind.Verified)
        {
            PendingTwoFactorToken = null;
            Accept(answer.Session!);
            return;
        }
        PendingTwoFactorToken = answer.Outcome.PendingToken;
        Raise(answer.Error ?? DraveriaAuthClient.Unexpected);
    }

    public void CancelTwoFactorChallenge() => PendingTwoFactorToken = null;

    public async Task<bool> RequestSignupCodeAsync(string name, string email, string password)
    {
        var (ok, challengeId) = await RequestAsync(() => _client.RequestSignupCodeAsync(name, email, password));
        if (ok) SignupChallengeId = challengeId;
        return ok;
    }

    public async Task VerifySignupCodeAsync()
    {
        if (SignupChallengeId is not { } challengeId) return;
        var (ok, session) = await RequestAsync(() => _client.VerifySignupCodeAsync(challengeId, SignupCode));
        if (!ok) return;
        SignupChallengeId = null;
        SignupCode = "";
        Accept(session!);
    }

    /// <summary>Not a busy request: the form locks its own button while the link is sent.</summary>
    public async Task<bool> RequestPasswordResetAsync(string email)
        => (await RequestAsync(async () => { await _client.RequestPasswordResetAsync(email); return true; }, busy: false)).Ok;

    /// <summary>The provider's page to open in the system browser, returning to a callback this machine can vouch for.</summary>
    public async Task<Uri?> ProviderAuthorizationUrlAsync(string provider)
        => (await RequestAsync(() => _client.ProviderAuthorizationUrlAsync(provider, AuthHandoffState.BeginCallback().callbackUrl),
            busy: false)).Value;

    /// <summary>The browser sign-in's callback link while signed out; a link seen before does nothing.</summary>
    public async Task CompleteProviderSignInAsync(string callbackUrl)
    {
        if (!DraveriaAuthClient.IsHandoffCallback(callbackUrl))
        {
            AppLog.Info("Ignored a link that is not a sign-in callback while signed out.");
            return;
        }
        var (ok, session) = await RequestAsync(() => _client.ExchangeHandoffAsync(callbackUrl));
        if (ok && session is not null) Accept(session);
    }

    /// <summary>Takes a session a browser sign-in finished from a workspace tab.</summary>
    public bool AdoptExternalSession(StoredCookie cookie, string? email)
    {
        var session = new StoredSession { Email = email, Cookie = cookie };
        if (!session.IsValid) return false;
        Accept(session);
        return true;
    }

    /// <summary>Follows a cookie the web profile renewed, when it is the same session with a later expiry.</summary>
    public void FollowReissuedCookie(StoredCookie fresh)
    {
        if (CurrentSession is not { } current || !SessionCookieSync.CanRenew(current.Cookie, fresh)) return;
        CurrentSession = new StoredSession { Email = current.Email, Cookie = fresh };
        Save(CurrentSession);
    }

    /// <summary>The page said the session ended: forget it here too and go back to sign-in.</summary>
    public void HandleWebSessionEnded()
    {
        try { File.Delete(SessionPath); }
        catch (Exception ex) { AppLog.Error("Forget session", ex); }
        AuthHandoffState.ForgetAll();
        CurrentSession = null;
        PendingTwoFactorToken = null;
        Revision++;
        SetState(AuthState.Unauthenticated);
    }

    private void Accept(StoredSession session)
    {
        CurrentSession = session;
        Revision++;
        Save(session);
        // Raised even when already signed in, so the shell re-enters the workspace under the new revision.
        SetState(AuthState.Authenticated);
    }

    /// <summary>IsBusy is false again before the caller acts on the answer, and before any error is raised.</summary>
    private async Task<(bool Ok, T? Value)> RequestAsync<T>(Func<Task<T>> request, bool busy = true)
    {
        string? error = null;
        if (busy) IsBusy = true;
        try { return (true, await request()); }
        catch (DraveriaAuthException ex) { if (!ex.WasCancelled) error = ex.Message; }
        catch (Exception ex)
        {
            AppLog.Error("Sign-in request", ex);
            error = DraveriaAuthClient.Unexpected;
        }
        finally { if (busy) IsBusy = false; }
        if (error is not null) Raise(error);
        return (false, default);
    }

    private static void Save(StoredSession session)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataRoot);
            File.WriteAllBytes(SessionPath, Protect(JsonSerializer.SerializeToUtf8Bytes(session)));
        }
        catch (Exception ex) { AppLog.Error("Save session (kept in memory)", ex); }
    }

    // DPAPI lives in the Windows desktop assemblies: these stay in methods of their own so that, where
    // they are missing, the failure lands in the caller's try.
    private static byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);
    private static byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);

    private void Raise(string message) => ErrorRaised?.Invoke(message);

    private void SetState(AuthState state)
    {
        _state = state;
        OnPropertyChanged(nameof(State));
    }

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
