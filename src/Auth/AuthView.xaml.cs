/*
 * Drives a multi-scene sign-in control with four scenes: a welcome scene with provider buttons, an
 * email form that switches between signing in and creating an account, a code-verification scene
 * and a password-reset scene. ShowScene keeps exactly one of them visible at a time. User actions
 * are checked locally, then passed to async methods on the shared SessionStore. The store's
 * property changes and error events come back through OnStoreChanged and OnError, which switch
 * scenes, show the busy overlay or open the two-factor dialog. Theme colors are rewritten in place
 * on brush resources and follow the host window's canvas color. Handlers on the store and host
 * window are removed in Dispose.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Draveria.Desktop.Auth;

/// <summary>
/// Sign-in page (dual-theme). Owns all auth input: sign-in, sign-up,
/// social, two-factor and password-reset.
/// </summary>
public partial class AuthView : UserControl, IDisposable
{
    /// <summary>
    /// Shared with other views and longer-lived than this control, which is why every subscription
    /// made on it is undone in Dispose.
    /// </summary>
    private readonly SessionStore _store;
    /// <summary>
    /// Theme last applied; SyncTheme compares against it so the palette is only rewritten when the
    /// host's canvas actually changed.
    /// </summary>
    private bool _dark;
    private bool _isSignUp;
    private Scene _scene = Scene.Welcome;
    /// <summary>
    /// Non-null only while a dialog exists (its Closed handler nulls it); used to suppress form
    /// errors and to close the dialog when the pending token clears.
    /// </summary>
    private TwoFactorDialog? _twoFactor;
    /// <summary>
    /// Set before the host lookup so repeated Loaded events don't stack Activated handlers;
    /// OnUnloaded resets it so a later remount hooks again.
    /// </summary>
    private bool _hostHooked;
    private Window? _host;
    private bool _disposed;
    /// <summary>
    /// Original caption of each provider button, recorded the first time SetProviderBusy sees a
    /// string caption, so "Opening…" can be reverted later.
    /// </summary>
    private readonly Dictionary<Button, string> _providerCaptions = [];

    private enum Scene { Welcome, Email, Verify, Forgot }

    internal AuthView(SessionStore store, bool dark)
    {
        // Must run before ApplyTheme, because Set reads the brushes that the XAML places in
        // Resources.
        InitializeComponent();
        _store = store;
        ApplyTheme(dark);
        _store.PropertyChanged += OnStoreChanged;
        _store.ErrorRaised += OnError;
        HookInputMode();

        // Re-checks the theme whenever the view is shown again, since the host may have switched
        // themes while it was hidden.
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) { SyncTheme(); FocusFirstControl(); }
        };

        Loaded += (_, _) =>
        {
            // Loaded can fire again if a disposed view is re-added to the tree; it must not
            // re-hook anything then.
            if (_disposed) return;
            SyncTheme();
            FocusFirstControl();
            if (_hostHooked) return;
            _hostHooked = true;
            if (Window.GetWindow(this) is { } host)
            {
                _host = host; // strong ref; cleared in Dispose
                host.Activated += OnHostActivated;
                // The handler removes itself, so each mount leaves no Unloaded handler behind.
                void OnUnloaded(object? s, RoutedEventArgs e) { Unloaded -= OnUnloaded; host.Activated -= OnHostActivated; _host = null; _hostHooked = false; }
                Unloaded += OnUnloaded;
            }
        };
    }

    /// <summary>
    /// Idempotent; a second call returns at once.
    /// </summary>
    public void Dispose()
    {
        // The store outlives one mount — strip every handler this view
        // registered and its host reference.
        if (_disposed) return;
        _disposed = true;
        _store.PropertyChanged -= OnStoreChanged;
        _store.ErrorRaised -= OnError;
        if (_host is not null) _host.Activated -= OnHostActivated;
        _host = null;
        // Removing the animation stops the endless overlay spin, so it no longer runs once the
        // view is gone.
        OverlaySpin.BeginAnimation(RotateTransform.AngleProperty, null);
    }

    // Returning from the browser clears any provider spinner
    private void OnHostActivated(object? sender, EventArgs e) => ClearProviderBusy();

    // ── Auth theme ──────────────────────────────────────────────────
    internal void ApplyTheme(bool dark)
    {
        // Each Set changes the Color of the existing brush rather than replacing it, so every
        // element already using that brush repaints without rebinding.
        _dark = dark;
        // Semantic palette — light/dark parity
        Set("Paper", dark ? "#111110" : "#FCFCFC");
        Set("Ink", dark ? "#F3F3F3" : "#161616");
        Set("InkSoft", dark ? "#CCCCCC" : "#434343");
        Set("Secondary", dark ? "#A5A5A5" : "#676767");
        Set("Separator", dark ? "#2F2F2F" : "#D2D2D2");
        Set("SeparatorStrong", dark ? "#3E3E3E" : "#ABABAB");
        Set("Orange", dark ? "#FF8B45" : "#F47A34");
        Set("OrangeText", dark ? "#FF8B45" : "#B4540E");
        Set("Green", dark ? "#62D18E" : "#1B7F4C");
        Set("ActionFill", dark ? "#F3F3F3" : "#171717");
        Set("ActionFg", dark ? "#121212" : "#FFFFFF");
        Set("FieldText", dark ? "#F3F3F3" : "#161616");
        // The provider button colors and hover wash are the same in both themes.
        Set("ProviderBg", "#FFFFFF");
        Set("ProviderInk", "#1F1F1F");
        Set("HoverWash", "#0D000000");
        Set("SwitchTrack", dark ? "#1C1C1C" : "#EFEFEF");
        Set("SwitchThumb", dark ? "#2C2C2C" : "#FFFFFF");
        Set("ErrorInk", dark ? "#F0938A" : "#C0392B");
        Set("ErrorBg", dark ? "#2E1B19" : "#FBEBE9");
        Set("ErrorBadgeText", dark ? "#2E1B19" : "#FFFFFF");
    }

    private void SyncTheme()
    {
        // Follow the host window's canvas color
        if (Window.GetWindow(this) is not { } w
            || w.TryFindResource("CanvasColor") is not Color canvas) return;
        // Only an exact match with the dark canvas color counts as dark; any other canvas color,
        // including one that is merely darkish, applies the light palette.
        var dark = canvas == Services.ChromeTheme.CanvasColor(true);
        if (dark != _dark) ApplyTheme(dark);
    }

    // ── Scene routing ───────────────────────────────────────────────
    private void ShowScene(Scene scene, Control? focus = null)
    {
        // Clearing first keeps an error from the previous scene from showing in the new one.
        ClearError();
        _scene = scene;
        SceneWelcome.Visibility = scene == Scene.Welcome ? Visibility.Visible : Visibility.Collapsed;
        SceneEmail.Visibility = scene == Scene.Email ? Visibility.Visible : Visibility.Collapsed;
        SceneVerify.Visibility = scene == Scene.Verify ? Visibility.Visible : Visibility.Collapsed;
        SceneForgot.Visibility = scene == Scene.Forgot ? Visibility.Visible : Visibility.Collapsed;
        // The back bar is hidden only on Welcome, which has nowhere to go back to.
        BackBar.Visibility = scene == Scene.Welcome ? Visibility.Collapsed : Visibility.Visible;
        ResendSent.Visibility = Visibility.Collapsed;

        // Focus is deferred because the scene was collapsed a moment ago, and WPF won't focus an
        // element that isn't visible yet.
        if (focus is not null)
            Dispatcher.BeginInvoke(new Action(() => focus.Focus()));

        AnnounceScene(scene);
    }

    // Caret lands in the current scene's first field
    private void FocusFirstControl()
    {
        // Welcome falls through to the default and focuses the Google button; the Email scene
        // starts on the name field only in sign-up mode.
        Control? first = _scene switch
        {
            Scene.Email => _isSignUp ? NameBox : EmailBox,
            Scene.Verify => CodeBox,
            Scene.Forgot => ResetEmailBox,
            _ => GoogleBtn,
        };
        Dispatcher.BeginInvoke(() => first?.Focus(),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void AnnounceScene(Scene scene)
    {
        // Screen readers can't follow the slide by themselves — raise the new
        // scene's own title as a notification.
        if (!AutomationPeer.ListenerExists(AutomationEvents.Notification)) return;
        // Welcome announces fixed text instead of reading its title block; the other scenes read
        // their current title text, which SetMode changes for Email.
        var (title, text) = scene switch
        {
            Scene.Email => (EmailTitle, EmailTitle.Text),
            Scene.Verify => (VerifyTitle, VerifyTitle.Text),
            Scene.Forgot => (ForgotTitle, ForgotTitle.Text),
            _ => (WelcomeTitle, "Sign in to Draveria"),
        };
        UIElementAutomationPeer.CreatePeerForElement(title)?.RaiseNotificationEvent(
            AutomationNotificationKind.Other, AutomationNotificationProcessing.MostRecent,
            text, "DraveriaAuthScene"); // stable activity id — collapses rapid transitions
    }

    private static void Announce(UIElement element)
    {
        // Skips building an automation peer when no assistive client is listening.
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged)) return;
        UIElementAutomationPeer.CreatePeerForElement(element)?.RaiseAutomationEvent(
            AutomationEvents.LiveRegionChanged);
    }

    // ── Sign-in / Create account mode ───────────────────────────────
    private void SetMode(bool signUp)
    {
        // Also clears any error, because the form's rules differ between the two modes.
        ClearError();
        _isSignUp = signUp;
        EmailTitle.Text = signUp ? "Create account" : "Sign in";
        EmailSubtitle.Text = signUp
            ? "Use a verified email."
            : "Use your Draveria email.";
        EmailSubmit.Content = signUp ? "Send verification code" : "Sign in";
        NameRow.Visibility = signUp ? Visibility.Visible : Visibility.Collapsed;
        MoveThumb(signUp);
        // These brushes are the same instances ApplyTheme recolors, so the tab colors follow later
        // theme switches.
        TabSignIn.Foreground = (Brush)Resources[signUp ? "Secondary" : "Ink"];
        TabCreate.Foreground = (Brush)Resources[signUp ? "Ink" : "Secondary"];
        TabSignIn.FontWeight = signUp ? FontWeights.Medium : FontWeights.SemiBold;
        TabCreate.FontWeight = signUp ? FontWeights.SemiBold : FontWeights.Medium;
        ForgotBtn.Visibility = signUp ? Visibility.Collapsed : Visibility.Visible;
        OtherBtn.Content = signUp ? "Sign in instead" : "Other options";
    }

    private void MoveThumb(bool signUp)
    {
        // The thumb slides right by its own width for sign-up and back to 0 for sign-in.
        var target = signUp ? SwitchThumb.ActualWidth : 0;
        // ActualWidth is 0 before first layout, which would animate to the wrong place, so the
        // position is set once layout has run.
        if (SwitchThumb.ActualWidth <= 0)
        {
            // Before first measure — set directly after next layout
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // A running or held animation overrides local values, so it is removed before X is
                // assigned.
                ThumbShift.BeginAnimation(TranslateTransform.XProperty, null);
                ThumbShift.X = signUp ? SwitchThumb.ActualWidth : 0;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }
        // With no From, the animation starts at the current X, so a quick tab switch reverses
        // smoothly from mid-slide.
        ThumbShift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation
        {
            To = target,
            Duration = TimeSpan.FromMilliseconds(180),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    /// <summary>
    /// Each field's Tag holds its underline Border: focus paints it Ink and blur restores
    /// Separator. Focusing a field also dismisses the current error.
    /// </summary>
    private void OnFieldFocus(object sender, RoutedEventArgs e)
    {
        ClearError();
        if (sender is FrameworkElement fe && fe.Tag is Border b)
            b.Background = (Brush)Resources["Ink"];
    }

    private void OnFieldBlur(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement fe && fe.Tag is Border b)
            b.Background = (Brush)Resources["Separator"];
    }

    // ── Store / error wiring ────────────────────────────────────────
    private void OnStoreChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_disposed) return;
        switch (e.PropertyName)
        {
            case nameof(SessionStore.IsBusy):
                SetBusy(_store.IsBusy);
                break;
            // A non-empty challenge id means a sign-up code was sent; the subtitle reads EmailBox
            // at that moment, then the view moves to Verify.
            case nameof(SessionStore.SignupChallengeId)
                when !string.IsNullOrEmpty(_store.SignupChallengeId):
                VerifySubtitle.Text = $"Enter the 6-digit code sent to {EmailBox.Text}.";
                ShowScene(Scene.Verify, CodeBox);
                break;
            // The filtered case must come before the bare one: a non-empty token opens the dialog,
            // and a null or empty token falls to the next case and closes it.
            case nameof(SessionStore.PendingTwoFactorToken)
                when !string.IsNullOrEmpty(_store.PendingTwoFactorToken):
                ShowTwoFactor();
                break;
            case nameof(SessionStore.PendingTwoFactorToken):
                _twoFactor?.Close();
                break;
        }
    }

    private void HookInputMode()
    {
        PreviewKeyDown += (_, e) =>
        {
            // The range PageUp through Down in the Key enum covers page, End, Home and the arrow
            // keys. Keyboard navigation turns focus visuals on and any mouse press turns them off.
            if (e.Key is Key.Tab or (>= Key.PageUp and <= Key.Down))
                Controls.FocusVisuals.SetIsKeyboardMode(this, true);
        };
        PreviewMouseDown += (_, _) =>
            Controls.FocusVisuals.SetIsKeyboardMode(this, false);
    }

    private void SetBusy(bool busy)
    {
        // Marks the whole form busy through an attached property; the overlay covers the form
        // while the store works.
        Controls.BusyState.SetIsFormBusy(this, busy);
        Overlay.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
        if (busy)
        {
            // One turn every 900 ms, repeating until SetBusy(false) or Dispose removes the
            // animation.
            OverlaySpin.BeginAnimation(RotateTransform.AngleProperty, new DoubleAnimation
            {
                From = 0, To = 360,
                Duration = new Duration(TimeSpan.FromMilliseconds(900)),
                RepeatBehavior = RepeatBehavior.Forever,
            });
            Announce(OverlayCaption);
        }
        else
        {
            OverlaySpin.BeginAnimation(RotateTransform.AngleProperty, null);
        }
    }

    private void OnError(string message)
    {
        if (_disposed) return;
        if (_twoFactor is { IsVisible: true }) return; // the dialog owns its own error copy
        FormErrorText.Text = message;
        FormError.Visibility = Visibility.Visible;
        Announce(FormErrorText);
        // The error fades in from 0 to 1 over 180 ms while sliding down from −6 to 0 over 220 ms.
        FormError.BeginAnimation(OpacityProperty,
            new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))));
        FormErrorShift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation
        {
            From = -6, To = 0,
            Duration = new Duration(TimeSpan.FromMilliseconds(220)),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
        });
    }

    private void ClearError()
    {
        // Nothing to do if no error is showing. Otherwise the fade animation is removed so its
        // held value no longer overrides Opacity.
        if (FormError.Visibility != Visibility.Visible) return;
        FormError.BeginAnimation(OpacityProperty, null);
        FormError.Opacity = 1;
        FormError.Visibility = Visibility.Collapsed;
    }

    private void ShowTwoFactor()
    {
        // Guards against opening a second dialog. ShowDialog blocks this handler until the dialog
        // closes, and the Closed handler then resets _twoFactor.
        if (_twoFactor is { IsVisible: true }) return;
        _twoFactor = new TwoFactorDialog(_store, _dark)
        {
            Owner = Window.GetWindow(this),
        };
        _twoFactor.Closed += (_, _) => _twoFactor = null;
        // Brings the modal dialog to the front once it has loaded.
        _twoFactor.Loaded += (_, _) => _twoFactor?.Activate();
        _twoFactor.ShowDialog();
    }

    // ── Social sign-in ──────────────────────────────────────────────
    private async void OnGoogle(object sender, RoutedEventArgs e)
        => await StartProvider("google", GoogleBtn);

    private async void OnGitHub(object sender, RoutedEventArgs e)
        => await StartProvider("github", GitHubBtn);

    // Busy the chosen provider and disable its peers; null clears all.
    private void SetProviderBusy(Button? busy)
    {
        // For example, busy = GitHubBtn makes GitHub read "Opening…" and disables all three
        // buttons; busy = null re-enables them and restores the recorded captions.
        foreach (var b in new[] { GoogleBtn, GitHubBtn, EmailBtn })
        {
            if (!_providerCaptions.ContainsKey(b) && b.Content is string s)
                _providerCaptions[b] = s;
            var isBusy = ReferenceEquals(b, busy);
            Controls.BusyState.SetIsBusy(b, isBusy);
            // The busy button is disabled as well, so StartProvider's IsEnabled check ignores
            // repeat clicks while the browser opens.
            b.IsEnabled = busy is null;
            if (_providerCaptions.TryGetValue(b, out var caption))
                b.Content = isBusy ? "Opening…" : caption;
        }
    }

    private void ClearProviderBusy() => SetProviderBusy(null);

    private async Task StartProvider(string provider, Button button)
    {
        if (!button.IsEnabled) return;
        SetProviderBusy(button);
        Uri? uri;
        try { uri = await _store.ProviderAuthorizationUrlAsync(provider); }
        catch { ClearProviderBusy(); throw; }
        if (uri is null) { ClearProviderBusy(); return; } // error surface set inside
        // The buttons stay busy after the browser opens until the host window is activated again,
        // which calls ClearProviderBusy.
        Services.SystemBrowser.Open(uri);
    }

    // ── Navigation events ───────────────────────────────────────────
    private void OnContinueEmail(object sender, RoutedEventArgs e)
    {
        // Mode is set before the scene is shown, so the announced title already matches the mode.
        SetMode(false);
        ShowScene(Scene.Email, EmailBox);
    }

    private void OnCreateAccount(object sender, RoutedEventArgs e)
    {
        SetMode(true);
        ShowScene(Scene.Email, NameBox);
    }

    /// <summary>
    /// The email scene is already visible here, so focus can be set directly without deferring.
    /// </summary>
    private void OnTabSignIn(object sender, RoutedEventArgs e) { SetMode(false); EmailBox.Focus(); }
    private void OnTabCreate(object sender, RoutedEventArgs e) { SetMode(true); NameBox.Focus(); }

    // ── Submit ──────────────────────────────────────────────────────
    private async void OnSubmitEmail(object sender, RoutedEventArgs e)
    {
        // Ignores repeat submits while the store is working, for example Enter pressed during a
        // request.
        if (_store.IsBusy) return;
        ClearError();
        var email = EmailBox.Text.Trim();
        var password = PasswordBox.Password;

        // Sign-up rules: a trimmed name of at least 2 characters (" Al " becomes "Al" and passes),
        // an email containing '@', and a password of at least 8 characters. Success shows up later
        // as a SignupChallengeId change.
        if (_isSignUp)
        {
            var name = NameBox.Text.Trim();
            if (name.Length < 2) { OnError("Enter your name."); NameBox.Focus(); return; }
            if (!email.Contains('@')) { OnError("Enter a valid email address."); EmailBox.Focus(); return; }
            if (password.Length < 8) { OnError("Password must be at least 8 characters."); PasswordBox.Focus(); return; }
            await _store.RequestSignupCodeAsync(name, email, password);
            return;
        }

        // Sign-in only requires both fields to be non-empty; the store reports wrong credentials
        // through ErrorRaised.
        if (email.Length == 0) { OnError("Enter your email address."); EmailBox.Focus(); return; }
        if (password.Length == 0) { OnError("Enter your password."); PasswordBox.Focus(); return; }
        await _store.SignInAsync(email, password);
    }

    private void OnFieldEnterKey(object sender, KeyEventArgs e)
    {
        // Any sender other than the name or email box, in practice the password box, submits.
        if (e.Key != Key.Enter) return;
        // Return advances through the form; the last field submits
        if (sender == NameBox) EmailBox.Focus();
        else if (sender == EmailBox) PasswordBox.Focus();
        else OnSubmitEmail(sender, e);
    }

    private void OnCodeKeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) OnVerify(sender, e); }

    private void OnResetEmailKeyDown(object sender, KeyEventArgs e)
    { if (e.Key == Key.Enter) OnSendReset(sender, e); }

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        ResetEmailBox.Text = EmailBox.Text;
        ResetSent.Visibility = Visibility.Collapsed;
        ShowScene(Scene.Forgot, ResetEmailBox);
    }

    private void OnOtherOptions(object sender, RoutedEventArgs e)
    {
        if (_isSignUp) { SetMode(false); EmailBox.Focus(); return; }
        ShowScene(Scene.Welcome, GoogleBtn);
    }

    // ── Verify ──────────────────────────────────────────────────────
    private void OnCodeChanged(object sender, TextChangedEventArgs e)
    {
        // Numeric only; collapse any pasted separators
        var digits = new string(CodeBox.Text.Where(char.IsDigit).ToArray());
        // For example, pasting "123-456 7" gives "1234567", which is cut to "123456". Assigning
        // Text raises this handler again, and the second pass stops because nothing changes. The
        // caret is moved to the end because replacing the text moves it.
        if (digits.Length > 6) digits = digits[..6];
        if (digits != CodeBox.Text)
        {
            CodeBox.Text = digits;
            CodeBox.CaretIndex = digits.Length;
        }
    }

    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (_store.IsBusy) return;
        ClearError();
        var code = CodeBox.Text;
        // Exactly six digits are required; OnCodeChanged already guarantees there are no more than
        // six.
        if (code.Length != 6) { OnError("Enter all 6 digits of the code we sent."); CodeBox.Focus(); return; }
        // The code is handed over as store state before verifying, not passed as an argument.
        _store.SignupCode = code;
        await _store.VerifySignupCodeAsync();
    }

    private void OnChangeEmail(object sender, RoutedEventArgs e)
    {
        // Cancel pending challenge → back to sign up with input intact
        _store.SignupChallengeId = null;
        // Any change event for the null challenge id is ignored by OnStoreChanged, since its case
        // needs a non-empty value; the scene switch happens here instead.
        _store.SignupCode = "";
        SetMode(true);
        ShowScene(Scene.Email, EmailBox);
    }

    private async void OnResend(object sender, RoutedEventArgs e)
    {
        if (_store.IsBusy) return;
        // Resend reuses the current name, email and password fields. ResendSent stays visible
        // until the next ShowScene hides it.
        if (await _store.RequestSignupCodeAsync(NameBox.Text.Trim(), EmailBox.Text.Trim(),
                PasswordBox.Password))
        {
            ResendSent.Visibility = Visibility.Visible;
            Announce(ResendSent);
        }
    }

    // ── Password reset ──────────────────────────────────────────────
    private bool _resetInFlight;

    private async void OnSendReset(object sender, RoutedEventArgs e)
    {
        // Blocks a second reset request while one is in flight, including one triggered by
        // pressing Enter in the reset field.
        if (_resetInFlight) return;
        var email = ResetEmailBox.Text.Trim();
        if (!email.Contains('@')) { OnError("Enter a valid email address."); ResetEmailBox.Focus(); return; }
        // No store busy latch for the reset path — lock the button inline
        var caption = ResetBtn.Content;
        _resetInFlight = true;
        ResetBtn.Content = "Sending…";
        // The finally block restores the caption and the latch even if the request throws.
        try
        {
            if (await _store.RequestPasswordResetAsync(email))
            { ResetSent.Visibility = Visibility.Visible; Announce(ResetSent); }
        }
        finally { ResetBtn.Content = caption; _resetInFlight = false; }
    }

    private void OnBackToSignIn(object sender, RoutedEventArgs e)
    {
        SetMode(false);
        ShowScene(Scene.Email, EmailBox);
    }

    private void OnBack(object sender, RoutedEventArgs e)
    {
        // Back from Email goes to Welcome; back from Verify or Forgot returns to the Email form
        // with the current mode kept.
        if (_scene == Scene.Email)
            ShowScene(Scene.Welcome, GoogleBtn);
        else
            ShowScene(Scene.Email, _isSignUp ? NameBox : EmailBox);
    }

    private void OnNav(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        // Only absolute URIs are opened in the system browser; the event is marked handled either
        // way, so the control never navigates itself.
        if (Uri.TryCreate(e.Uri.ToString(), UriKind.Absolute, out var uri))
            Services.SystemBrowser.Open(uri);
        e.Handled = true;
    }

    /// <summary>
    /// The key must name a SolidColorBrush in this control's Resources; a missing key or another
    /// brush type throws here.
    /// </summary>
    private void Set(string key, string hex)
        => ((SolidColorBrush)Resources[key]).Color =
            (Color)ColorConverter.ConvertFromString(hex);
}
