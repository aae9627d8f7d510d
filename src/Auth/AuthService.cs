using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Win32;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Auth;

internal enum LoginResult
{
    Success,
    /// <summary>
    /// A second factor must be verified before sign-in completes.
    /// </summary>
    RequiresTwoFactor,
}

internal enum AuthState
{
    Loading,
    Unauthenticated,
    Authenticated,
}

/// <summary>How a second-factor code was answered.</summary>
internal enum TwoFactorResultKind
{
    Verified,
    /// <summary>A wrong code; the challenge stays open for another try.</summary>
    Rejected,
    /// <summary>The challenge is gone; signing in must start again.</summary>
    Expired,
}

/// <summary>The session cookie as the desktop handoff exchange returns it.</summary>
internal sealed class NativeHandoffCookie
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    public string Path { get; set; } = "/";
    public bool Secure { get; set; }
    public string? ExpiresAt { get; set; }
}

/// <summary>
/// Talks to Draveria's sign-in API. Every failure surfaces as a <see cref="DraveriaAuthException"/>
/// carrying text the user can read; a signed-in answer yields the session cookie it set.
/// </summary>
internal sealed class DraveriaAuthClient
{
    /// <summary>Session cookie names, most preferred first.</summary>
    public static readonly string[] SessionCookieNames = ["__Secure-draveria-session", "draveria-session"];

    /// <summary>What the user reads when a failure has no words of its own.</summary>
    public const string Unexpected = "Something went wrong. Please try again.";
    private const string Unreachable = "Can't reach Draveria. Check your connection and try again.";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;
    private readonly Uri _baseUri;

    public DraveriaAuthClient(Uri? baseUri = null)
    {
        _baseUri = baseUri ?? Configuration.AppConfig.BaseUri;
        // Cookies are read per response below, so no session from an earlier answer is ever mistaken
        // for this one's.
        _http = new HttpClient(new HttpClientHandler { UseCookies = false, AllowAutoRedirect = false })
        {
            BaseAddress = _baseUri,
            Timeout = TimeSpan.FromSeconds(30),
        };
    }

    public async Task<(LoginResult Result, StoredSession? Session, string? PendingToken)> SignInAsync(string email, string password)
    {
        using var response = await SendAsync("/api/auth/sign-in", new { email, password });
        var body = await ReadAsync(response);
        if (body.TryGetProperty("twoFactorRequired", out var required) && required.ValueKind == JsonValueKind.True)
            return (LoginResult.RequiresTwoFactor, null, body.GetProperty("pendingToken").GetString());
        return (LoginResult.Success, SessionFrom(response, body), null);
    }

    /// <summary>A wrong code keeps the challenge (Rejected) and a gone one ends it (Expired), each with the server's words.</summary>
    public async Task<(TwoFactorOutcome Outcome, StoredSession? Session, string? Error)> VerifyTwoFactorAsync(string pendingToken, string code)
    {
        using var response = await SendAsync("/api/auth/two-factor", new { pendingToken, code });
        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Gone)
        {
            var expired = response.StatusCode == HttpStatusCode.Gone;
            return (new TwoFactorOutcome(expired ? TwoFactorResultKind.Expired : TwoFactorResultKind.Rejected,
                expired ? null : pendingToken), null, await ErrorOf(response));
        }
        var body = await ReadAsync(response);
        return (new TwoFactorOutcome(TwoFactorResultKind.Verified), SessionFrom(response, body), null);
    }

    public async Task<string> RequestSignupCodeAsync(string name, string email, string password)
    {
        using var response = await SendAsync("/api/auth/sign-up", new { name, email, password });
        return (await ReadAsync(response)).GetProperty("challengeId").GetString()
            ?? throw new DraveriaAuthException("Draveria didn't send a code. Try again.");
    }

    public async Task<StoredSession> VerifySignupCodeAsync(string challengeId, string code)
    {
        using var response = await SendAsync("/api/auth/sign-up/verify", new { challengeId, code });
        return SessionFrom(response, await ReadAsync(response));
    }

    public async Task RequestPasswordResetAsync(string email)
    {
        using var response = await SendAsync("/api/auth/password-reset", new { email });
        await ReadAsync(response);
    }

    public async Task<Uri> ProviderAuthorizationUrlAsync(string provider, string redirectUri)
    {
        using var response = await SendAsync("/api/auth/desktop/authorize", new { provider, redirectUri });
        var url = (await ReadAsync(response)).GetProperty("url").GetString();
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
            ? uri
            : throw new DraveriaAuthException("Draveria couldn't start this sign-in. Try again.");
    }

    /// <summary>True for draveria://auth/callback, the only link a browser sign-in returns on.</summary>
    public static bool IsHandoffCallback(string? url)
        => Uri.TryCreate(url, UriKind.Absolute, out var uri)
            && uri.Scheme.Equals("draveria", StringComparison.OrdinalIgnoreCase)
            && uri.Host.Equals("auth", StringComparison.OrdinalIgnoreCase)
            && uri.AbsolutePath == "/callback";

    /// <summary>
    /// Trades a browser sign-in's one-time code for a session. The state must be one this machine
    /// issued and has not used yet; a link seen before returns null and does nothing.
    /// </summary>
    public async Task<StoredSession?> ExchangeHandoffAsync(string callbackUrl)
    {
        var query = System.Web.HttpUtility.ParseQueryString(new Uri(callbackUrl).Query);
        switch (AuthHandoffState.Consume(query["state"]))
        {
            case HandoffStateResult.Duplicate:
                return null;
            case HandoffStateResult.Unknown:
                throw new DraveriaAuthException("This sign-in link has expired or wasn't started here. Try again from Draveria.");
        }
        using var response = await SendAsync("/api/auth/desktop/exchange", new { code = query["code"] });
        var body = await ReadAsync(response);
        var cookie = body.TryGetProperty("cookie", out var c) ? c.Deserialize<NativeHandoffCookie>(Json) : null;
        var stored = cookie is null ? null : StoredCookie.FromHandoff(cookie, _baseUri.Host);
        if (stored is null) throw new DraveriaAuthException("Draveria didn't start a session. Try again.");
        return new StoredSession { Email = EmailOf(body), Cookie = stored };
    }

    private async Task<HttpResponseMessage> SendAsync(string path, object payload)
    {
        try { return await _http.PostAsJsonAsync(path, payload, Json); }
        catch (HttpRequestException) { throw new DraveriaAuthException(Unreachable); }
        catch (OperationCanceledException) { throw DraveriaAuthException.Cancelled(); }
    }

    /// <summary>The JSON body of a successful answer; any other answer throws with the server's own text.</summary>
    private static async Task<JsonElement> ReadAsync(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode) throw new DraveriaAuthException(await ErrorOf(response));
        if (response.StatusCode == HttpStatusCode.NoContent) return default;
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(Json); }
        catch (Exception ex) when (ex is JsonException or HttpRequestException)
        {
            throw new DraveriaAuthException("Draveria sent an answer this app doesn't understand. Try again.");
        }
    }

    private static async Task<string> ErrorOf(HttpResponseMessage response)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>(Json);
            if (body.ValueKind == JsonValueKind.Object && body.TryGetProperty("error", out var error)
                && error.GetString() is { Length: > 0 } text) return text;
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException or NotSupportedException) { }
        return Unexpected;
    }

    private static string? EmailOf(JsonElement body)
        => body.ValueKind == JsonValueKind.Object && body.TryGetProperty("email", out var e) ? e.GetString() : null;

    /// <summary>
    /// The first <see cref="SessionCookieNames"/> cookie the answer set. GetAllCookies is read rather
    /// than GetCookies(uri), which leaves Secure cookies out when the base is plain http on loopback.
    /// </summary>
    private StoredSession SessionFrom(HttpResponseMessage response, JsonElement body)
    {
        var jar = new CookieContainer();
        if (response.Headers.TryGetValues("Set-Cookie", out var headers))
            foreach (var header in headers) jar.SetCookies(_baseUri, header);
        var cookies = jar.GetAllCookies();
        var cookie = SessionCookieNames
            .Select(name => cookies.FirstOrDefault(c => c.Name == name && !c.Expired))
            .FirstOrDefault(c => c is not null)
            ?? throw new DraveriaAuthException("Draveria didn't start a session. Try again.");
        return new StoredSession
        {
            Email = EmailOf(body),
            Cookie = new StoredCookie
            {
                Name = cookie.Name,
                Value = cookie.Value,
                Domain = cookie.Domain,
                Path = string.IsNullOrEmpty(cookie.Path) ? "/" : cookie.Path,
                Secure = cookie.Secure,
                ExpiresAt = cookie.Expires == DateTime.MinValue ? null : new DateTimeOffset(cookie.Expires.ToUniversalTime()),
            },
        };
    }
}
