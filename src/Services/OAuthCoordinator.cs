using System.Windows.Threading;
using Draveria.Desktop.Auth;
using Microsoft.Web.WebView2.Core;

namespace Draveria.Desktop.Services;

/// <summary>
/// Finishes a browser sign-in whose callback reached a signed-in tab: the one-time code is exchanged
/// for a session, which the app adopts only if no other sign-in or sign-out happened meanwhile.
/// </summary>
internal sealed class OAuthCoordinator
{
    /// <summary>
    /// One client serves every coordinator.
    /// </summary>
    private static readonly DraveriaAuthClient Client = new();
    private readonly Dispatcher _dispatcher;
    private readonly Action _onInteractiveFlowStarted;
    private readonly Func<StoredCookie, string?, bool> _adoptExternalSession;
    private readonly Action<string, string> _notifyExternalSignIn;
    private readonly Func<long> _currentSessionRevision;

    public OAuthCoordinator(CoreWebView2 core, Dispatcher dispatcher, Action onInteractiveFlowStarted,
        Func<StoredCookie, string?, bool> adoptExternalSession, Action<string, string> notifyExternalSignIn,
        Func<long> currentSessionRevision)
    {
        _dispatcher = dispatcher;
        _onInteractiveFlowStarted = onInteractiveFlowStarted;
        _adoptExternalSession = adoptExternalSession;
        _notifyExternalSignIn = notifyExternalSignIn;
        _currentSessionRevision = currentSessionRevision;
    }

    public void Handle(string url)
    {
        if (!DraveriaAuthClient.IsHandoffCallback(url))
        {
            AppLog.Info("OAuthCoordinator ignored a link that is not a sign-in callback.");
            return;
        }
        // Called before the exchange starts, not after it finishes.
        _onInteractiveFlowStarted();
        // Not awaited: CompleteAsync reports its own failures to the user.
        _ = CompleteAsync(url);
    }

    private async Task CompleteAsync(string url)
    {
        // The revision is taken before the exchange. A sign-in or sign-out while the network call
        // is pending fails the check below, and the new session is dropped.
        var revision = _currentSessionRevision();
        try
        {
            var session = await Client.ExchangeHandoffAsync(url);
            if (session is null) return; // the same link again
            // The revision check and the adoption run in one dispatcher call.
            await _dispatcher.InvokeAsync(() =>
            {
                if (_currentSessionRevision() != revision)
                {
                    AppLog.Info("A browser sign-in finished after the session changed; not adopted.");
                    return;
                }
                if (_adoptExternalSession(session.Cookie, session.Email))
                    _notifyExternalSignIn("Signed in", session.Email is { } email ? $"You're signed in as {email}." : "You're signed in.");
            });
        }
        catch (Exception ex)
        {
            AppLog.Error("Browser sign-in callback", ex);
            // Only DraveriaAuthException messages reach the user. Any other exception shows the
            // fixed Unexpected text.
            var message = ex is DraveriaAuthException ? ex.Message : DraveriaAuthClient.Unexpected;
            await _dispatcher.InvokeAsync(() => _notifyExternalSignIn("Sign-in didn't finish", message));
        }
    }
}
