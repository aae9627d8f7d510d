/*
 * Collects a second-factor code for the shared SessionStore, colored for a light or dark theme in
 * the constructor. The constructor subscribes to the store's PropertyChanged and ErrorRaised
 * events and unsubscribes when the window closes. Errors raised by the store appear inline, and
 * the dialog closes itself once the store's pending two-factor token becomes null. Verify trims
 * the code, ignores clicks while the store is busy, and awaits the store. The dialog stays open,
 * with the box cleared, while a token is still pending. Enter and Escape go through the same
 * handlers as the buttons.
 */
using System;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Auth;

public partial class TwoFactorDialog : Window
{
    private readonly SessionStore _store;
    /// <summary>
    /// The idle and hover foregrounds that the Cancel handlers swap between; both are set in the
    /// constructor before any of those handlers can run.
    /// </summary>
    private Brush? _cancelIdle;
    private Brush? _cancelHover;

    internal TwoFactorDialog(SessionStore store, bool dark)
    {
        InitializeComponent();
        _store = store;

        Background = HexBrush(dark ? "#111110" : "#FCFCFC");
        TitleText.Foreground = HexBrush(dark ? "#F3F3F3" : "#161616");
        SubtitleText.Foreground = HexBrush(dark ? "#A5A5A5" : "#676767");
        CodeLabel.Foreground = HexBrush(dark ? "#A5A5A5" : "#676767");
        CodeBox.Foreground = HexBrush(dark ? "#F3F3F3" : "#161616");
        CodeBox.CaretBrush = HexBrush(dark ? "#FF8B45" : "#F47A34");
        CodeUnderline.Background = HexBrush(dark ? "#2F2F2F" : "#D2D2D2");
        VerifyBtn.Background = HexBrush(dark ? "#F3F3F3" : "#171717");
        VerifyBtn.Foreground = HexBrush(dark ? "#121212" : "#FFFFFF");
        CancelBtn.Foreground = HexBrush(dark ? "#A5A5A5" : "#676767");
        _cancelIdle = CancelBtn.Foreground;
        _cancelHover = HexBrush(dark ? "#F3F3F3" : "#161616");
        ErrorText.Foreground = HexBrush(dark ? "#F0938A" : "#C0392B");

        // A failed icon load is only logged, so the dialog still opens with the default icon.
        try
        {
            string asset = dark ? "logo-titlebar-dark.ico" : "logo-titlebar-light.ico";
            Icon = new BitmapImage(new Uri($"pack://application:,,,/Assets/{asset}"));
        }
        catch (Exception ex)
        {
            AppLog.Error("Title-bar icon", ex);
        }

        // The dark flag also binds the title bar early, so it appears dark
        // as the dialog opens.
        SourceInitialized += (_, __) =>
        {
            ThemeInterop.SetImmersiveDark(this, dark);
            ThemeInterop.SetBorderColor(this, dark);
        };

        _store.PropertyChanged += OnStoreChanged;
        _store.ErrorRaised += OnErrorRaised;
        CodeBox.TextChanged += (_, __) => ErrorText.Visibility = Visibility.Collapsed;

        // Unhooking here stops later store changes or errors from reaching a window that is
        // already closed, and it drops the store's references to this dialog.
        Closed += (_, __) =>
        {
            _store.PropertyChanged -= OnStoreChanged;
            _store.ErrorRaised -= OnErrorRaised;
        };

        // Cancel reads as a text button at rest; brighten it on hover and focus.
        CancelBtn.MouseEnter += (_, __) => { if (_cancelHover is not null) CancelBtn.Foreground = _cancelHover; };
        CancelBtn.MouseLeave += (_, __) => { if (_cancelIdle is not null) CancelBtn.Foreground = _cancelIdle; };
        CancelBtn.GotKeyboardFocus += (_, __) => { if (_cancelHover is not null) CancelBtn.Foreground = _cancelHover; };
        CancelBtn.LostKeyboardFocus += (_, __) => { if (_cancelIdle is not null) CancelBtn.Foreground = _cancelIdle; };

        Loaded += (_, __) => CodeBox.Focus();
    }

    // Errors from the store are shown inline in this dialog.
    private void OnErrorRaised(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
        // The live-region event is raised only when a listener exists, so assistive tools announce
        // the new error text.
        if (AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            UIElementAutomationPeer.CreatePeerForElement(ErrorText)?
                .RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }

    private void OnStoreChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // The verification settled — success or cancelled.
        // Either way this dialog goes.
        if (e.PropertyName == nameof(SessionStore.PendingTwoFactorToken) && _store.PendingTwoFactorToken is null)
            Close();
    }

    /// <summary>
    /// Enter and the button can both arrive here, so the IsBusy check keeps a second submission out
    /// while one is still in flight.
    /// </summary>
    private async void OnVerify(object sender, RoutedEventArgs e)
    {
        if (_store.IsBusy)
            return;
        var code = CodeBox.Text.Trim();
        if (code.Length == 0)
        {
            OnErrorRaised("Enter the code from your authenticator app, or a recovery code.");
            CodeBox.Focus();
            return;
        }
        await _store.CompleteTwoFactorAsync(code);
        // A still-pending token means the code was rejected, so the box is cleared for a fresh
        // attempt and the rejection stays shown; on success the store change has already closed
        // the dialog.
        if (_store.PendingTwoFactorToken is not null)
        {
            // Clear fires TextChanged, which collapses ErrorText, so the visibility saved
            // beforehand is put back to keep the rejection message on screen.
            var shown = ErrorText.Visibility;
            CodeBox.Clear();
            ErrorText.Visibility = shown;
        }
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // OnVerify is async void, so this call returns at its first await and key handling
            // does not wait for verification.
            OnVerify(sender, e);
        }
        else if (e.Key == Key.Escape)
        {
            OnCancel(sender, e);
        }
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        // The window closes here directly, whatever the store then reports about the challenge.
        _store.CancelTwoFactorChallenge();
        Close();
    }

    internal static SolidColorBrush HexBrush(string hex)
    {
        // A six-digit value such as "#111110" has no alpha part, so the resulting brush is fully
        // opaque.
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    }
}
