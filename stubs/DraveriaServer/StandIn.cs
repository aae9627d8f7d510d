// Stand-in for the Draveria server (sign-in API and a bare workspace page), for local runs and tests; not the real service.
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

namespace DraveriaServer;

/// <summary>A message the stand-in would have emailed. Kind: "two-factor", "sign-up" or "password-reset".</summary>
public sealed record OutboxMessage(string To, string Kind, string Code);

/// <summary>An in-memory Draveria server: accounts from accounts.json, everything else forgotten on stop.</summary>
public sealed class StandIn : IAsyncDisposable
{
    private const string SessionCookieName = "__Secure-draveria-session";
    private static readonly TimeSpan SessionLifetime = TimeSpan.FromDays(30);
    private static readonly string[] Providers = ["google", "github"];

    private sealed record Account(string Name, string Email, string Password, bool TwoFactor);
    private sealed record PendingSignIn(string Email, string Code, DateTimeOffset CreatedAt);
    private sealed record SignUpChallenge(string Name, string Email, string Password, string Code);

    private sealed record SignInRequest(string? Email, string? Password);
    private sealed record TwoFactorRequest(string? PendingToken, string? Code);
    private sealed record SignUpRequest(string? Name, string? Email, string? Password);
    private sealed record VerifyRequest(string? ChallengeId, string? Code);
    private sealed record ResetRequest(string? Email);
    private sealed record AuthorizeRequest(string? Provider, string? RedirectUri);
    private sealed record ExchangeRequest(string? Code);

    private readonly Lock gate = new();
    private readonly Dictionary<string, Account> accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Email, DateTimeOffset ExpiresAt)> sessions = [];
    private readonly Dictionary<string, PendingSignIn> pendingSignIns = [];
    private readonly Dictionary<string, SignUpChallenge> signUpChallenges = [];
    private readonly Dictionary<string, string> desktopCodes = [];
    private readonly List<OutboxMessage> outbox = [];
    private readonly WebApplication app;

    private StandIn(WebApplication app)
    {
        this.app = app;
        var json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "accounts.json"));
        foreach (var account in JsonSerializer.Deserialize<List<Account>>(json, JsonSerializerOptions.Web) ?? [])
            accounts[account.Email] = account;
        MapEndpoints();
    }

    /// <summary>The actual bound address, e.g. "http://127.0.0.1:41234" (no trailing slash).</summary>
    public string BaseUrl { get; private set; } = "";

    /// <summary>A challenge older than this is expired (410). Default 5 minutes.</summary>
    public TimeSpan TwoFactorLifetime { get; set; } = TimeSpan.FromMinutes(5);

    public IReadOnlyList<OutboxMessage> Outbox
    {
        get { lock (gate) return outbox.ToArray(); }
    }

    /// <summary>The newest code sent to <paramref name="to"/> of that kind; throws if none.</summary>
    public string LatestCode(string to, string kind)
    {
        lock (gate)
            return outbox.LastOrDefault(m => m.Kind == kind && string.Equals(m.To, to, StringComparison.OrdinalIgnoreCase))?.Code
                ?? throw new InvalidOperationException($"No {kind} code has been sent to {to}.");
    }

    /// <summary>Starts the server on the given URL(s), e.g. "http://127.0.0.1:0"; returns once listening.</summary>
    public static async Task<StandIn> StartAsync(string url)
    {
        var standIn = Create([], quiet: true, url);
        await standIn.StartListeningAsync();
        return standIn;
    }

    /// <summary>Builds with the command-line arguments (e.g. --urls) and runs until stopped.</summary>
    public static async Task RunAsync(string[] args)
    {
        await using var standIn = Create(args, quiet: false, url: null);
        await standIn.StartListeningAsync();
        await standIn.app.WaitForShutdownAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await app.StopAsync();
        await app.DisposeAsync();
    }

    private static StandIn Create(string[] args, bool quiet, string? url)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (url is not null) builder.WebHost.UseUrls(url);
        if (quiet) builder.Logging.ClearProviders();
        builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning); // no per-request noise
        builder.Services.Configure<RouteHandlerOptions>(o => o.ThrowOnBadRequest = true);
        return new StandIn(builder.Build());
    }

    private async Task StartListeningAsync()
    {
        await app.StartAsync();
        BaseUrl = app.Urls.First().TrimEnd('/'); // after start: the addresses actually bound
    }

    private void MapEndpoints()
    {
        // Unreadable or missing JSON bodies get the same { error } shape as everything else.
        app.Use(async (context, next) =>
        {
            try { await next(context); }
            catch (BadHttpRequestException) when (!context.Response.HasStarted)
            {
                await Error(400, "The request could not be read.").ExecuteAsync(context);
            }
        });

        app.MapPost("/api/auth/sign-in", (SignInRequest body, HttpContext context) =>
        {
            Account? account;
            lock (gate) account = accounts.GetValueOrDefault(body.Email?.Trim() ?? "");
            if (account is null || account.Password != body.Password)
                return Error(401, "Incorrect email or password.");
            if (!account.TwoFactor)
                return SignedIn(context, account.Email);

            var (pendingToken, code) = (NewToken(), NewCode());
            lock (gate) pendingSignIns[pendingToken] = new PendingSignIn(account.Email, code, DateTimeOffset.UtcNow);
            Send(account.Email, "two-factor", code);
            return Results.Ok(new { twoFactorRequired = true, pendingToken });
        });

        app.MapPost("/api/auth/two-factor", (TwoFactorRequest body, HttpContext context) =>
        {
            PendingSignIn? pending;
            lock (gate)
            {
                pending = pendingSignIns.GetValueOrDefault(body.PendingToken ?? "");
                if (pending is null) return Error(410, "This sign-in attempt has expired. Please sign in again.");
                if (DateTimeOffset.UtcNow - pending.CreatedAt > TwoFactorLifetime)
                {
                    pendingSignIns.Remove(body.PendingToken!);
                    return Error(410, "This code has expired. Please sign in again.");
                }
                if (pending.Code != body.Code?.Trim()) return Error(401, "That code is not correct.");
                pendingSignIns.Remove(body.PendingToken!);
            }
            return SignedIn(context, pending.Email);
        });

        app.MapPost("/api/auth/sign-up", (SignUpRequest body) =>
        {
            var (name, email, password) = (body.Name?.Trim() ?? "", body.Email?.Trim() ?? "", body.Password ?? "");
            if (name.Length == 0 || !email.Contains('@') || password.Length == 0)
                return Error(400, "Please enter your name, a valid email address and a password.");

            var (challengeId, code) = (NewToken(), NewCode());
            lock (gate)
            {
                if (accounts.ContainsKey(email)) return Error(409, "An account with this email already exists.");
                signUpChallenges[challengeId] = new SignUpChallenge(name, email, password, code);
            }
            Send(email, "sign-up", code);
            return Results.Ok(new { challengeId });
        });

        app.MapPost("/api/auth/sign-up/verify", (VerifyRequest body, HttpContext context) =>
        {
            SignUpChallenge? challenge;
            lock (gate)
            {
                challenge = signUpChallenges.GetValueOrDefault(body.ChallengeId ?? "");
                if (challenge is null) return Error(410, "This sign-up has expired. Please start again.");
                if (challenge.Code != body.Code?.Trim()) return Error(400, "That code is not correct.");
                signUpChallenges.Remove(body.ChallengeId!);
                if (accounts.ContainsKey(challenge.Email)) return Error(409, "An account with this email already exists.");
                accounts[challenge.Email] = new Account(challenge.Name, challenge.Email, challenge.Password, TwoFactor: false);
            }
            return SignedIn(context, challenge.Email);
        });

        app.MapPost("/api/auth/password-reset", (ResetRequest body) =>
        {
            Account? account;
            lock (gate) account = accounts.GetValueOrDefault(body.Email?.Trim() ?? "");
            if (account is not null) Send(account.Email, "password-reset", NewToken());
            return Results.NoContent();
        });

        app.MapPost("/api/auth/desktop/authorize", (AuthorizeRequest body) =>
        {
            if (!Providers.Contains(body.Provider)) return Error(400, "Signing in with that provider is not supported.");
            if (string.IsNullOrWhiteSpace(body.RedirectUri)) return Error(400, "A redirect address is required.");
            return Results.Ok(new { url = $"{BaseUrl}/oauth/{body.Provider}?redirect_uri={Uri.EscapeDataString(body.RedirectUri)}" });
        });

        // Stands in for the provider's consent page.
        app.MapGet("/oauth/{provider}", (string provider, [FromQuery(Name = "redirect_uri")] string? redirectUri, string? email) =>
        {
            if (!Providers.Contains(provider)) return Error(404, "Signing in with that provider is not supported.");
            if (string.IsNullOrWhiteSpace(redirectUri)) return Error(400, "A redirect address is required.");
            if (string.IsNullOrWhiteSpace(email))
                return Html($"""
                    <!doctype html><html><head><meta charset="utf-8"><title>Sign in with {provider} (stand-in)</title></head><body>
                    <form method="get" action="/oauth/{provider}"><input type="hidden" name="redirect_uri" value="{WebUtility.HtmlEncode(redirectUri)}">
                    <label>Email <input type="email" name="email" autofocus required></label> <button type="submit">Continue</button></form>
                    </body></html>
                    """);

            var code = NewToken();
            lock (gate)
            {
                if (!accounts.TryGetValue(email.Trim(), out var account)) return Error(404, "No account uses that email address.");
                desktopCodes[code] = account.Email;
            }
            return Results.Redirect($"{redirectUri}{(redirectUri.Contains('?') ? '&' : '?')}code={Uri.EscapeDataString(code)}");
        });

        app.MapPost("/api/auth/desktop/exchange", (ExchangeRequest body) =>
        {
            if (string.IsNullOrWhiteSpace(body.Code)) return Error(400, "A sign-in code is required.");
            string? email;
            lock (gate)
                if (!desktopCodes.Remove(body.Code, out email))
                    return Error(410, "This sign-in code has already been used or has expired.");
            var (value, expiresAt) = NewSession(email);
            return Results.Ok(new
            {
                email,
                cookie = new { name = SessionCookieName, value, path = "/", secure = true, expiresAt = expiresAt.UtcDateTime.ToString("O", CultureInfo.InvariantCulture) },
            });
        });

        app.MapGet("/api/app/bootstrap", (HttpContext context) =>
        {
            var value = context.Request.Cookies[SessionCookieName];
            var expiresAt = DateTimeOffset.UtcNow + SessionLifetime;
            string? email;
            lock (gate)
            {
                email = SessionEmail(value);
                if (email is null) return Error(401, "Please sign in again.");
                sessions[value!] = (email, expiresAt);
            }
            AppendCookie(context, value!, expiresAt);
            return Results.Ok(new { email });
        });

        app.MapGet("/app/{**rest}", (HttpContext context) =>
        {
            string? email;
            lock (gate) email = SessionEmail(context.Request.Cookies[SessionCookieName]);
            return email is null ? Results.Redirect("/login") : Html(WorkspacePage(email, context.Request.Path));
        });

        app.MapGet("/login", () => Html("""<!doctype html><html><head><meta charset="utf-8"><title>Sign in - Draveria</title></head><body><p>Please sign in from the Draveria desktop app.</p></body></html>"""));
    }

    private static string WorkspacePage(string email, string path) => $$"""
        <!doctype html>
        <html data-app-theme="light">
        <head><meta charset="utf-8"><title>Workspace - Draveria</title></head>
        <body>
          <h1>Workspace</h1>
          <p>Signed in as <strong id="email">{{WebUtility.HtmlEncode(email)}}</strong></p>
          <p>Path: <code id="path">{{WebUtility.HtmlEncode(path)}}</code></p>
          <p id="last-command">Last desktop command: none</p>
          <button id="sign-out" type="button" onclick="window.draveriaDesktop?.signedOut()">Sign out</button>
          <button id="notify" type="button" onclick="window.draveriaDesktop?.notify({title:'Hello', body:'From the workspace', href: location.origin + '/app'})">Notify</button>
          <a id="second" href="/app/second" target="_blank">Open second page</a>
          <script>
            window.addEventListener('draveria:desktop-command', event => {
              document.getElementById('last-command').textContent = 'Last desktop command: ' + JSON.stringify(event.detail);
            });
            window.__draveriaDesktopCommandReady = true;
            document.addEventListener('DOMContentLoaded', () => window.dispatchEvent(new Event('draveria:surface-ready')));
          </script>
        </body>
        </html>
        """;

    /// <summary>The signed-in email for a session cookie value, or null. Call under the lock.</summary>
    private string? SessionEmail(string? value)
    {
        if (value is null || !sessions.TryGetValue(value, out var session)) return null;
        if (session.ExpiresAt > DateTimeOffset.UtcNow) return session.Email;
        sessions.Remove(value);
        return null;
    }

    private (string Value, DateTimeOffset ExpiresAt) NewSession(string email)
    {
        var (value, expiresAt) = (NewToken(), DateTimeOffset.UtcNow + SessionLifetime);
        lock (gate) sessions[value] = (email, expiresAt);
        return (value, expiresAt);
    }

    private IResult SignedIn(HttpContext context, string email)
    {
        var (value, expiresAt) = NewSession(email);
        AppendCookie(context, value, expiresAt);
        return Results.Ok(new { email });
    }

    private static void AppendCookie(HttpContext context, string value, DateTimeOffset expiresAt) =>
        context.Response.Cookies.Append(SessionCookieName, value, new CookieOptions
        {
            Secure = true,
            HttpOnly = true,
            Path = "/",
            Expires = expiresAt,
            SameSite = SameSiteMode.Lax,
        });

    private void Send(string to, string kind, string code)
    {
        Console.WriteLine($"[outbox] {kind} for {to}: {code}");
        lock (gate) outbox.Add(new OutboxMessage(to, kind, code));
    }

    private static IResult Error(int status, string message) => Results.Json(new { error = message }, statusCode: status);

    private static IResult Html(string html) => Results.Content(html, "text/html; charset=utf-8");

    private static string NewCode() => RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6", CultureInfo.InvariantCulture);

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
}
