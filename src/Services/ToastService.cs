using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace Draveria.Desktop.Services;

/// <summary>
/// A small notification near the bottom-right of the work area for a few seconds. A click opens its
/// link: an in-app address in a new tab of the active window, another web address in the browser;
/// without a link, the app's window comes forward.
/// </summary>
internal sealed class ToastService
{
    private static readonly TimeSpan Shown = TimeSpan.FromSeconds(6);
    private readonly WindowManager _manager;
    private Window? _toast;
    private DispatcherTimer? _timer;

    public ToastService(WindowManager manager) => _manager = manager;

    public void Notify(string title, string? body, string? href = null)
    {
        // Only one toast exists at a time. The old one closes even when no window is there to own
        // the new one.
        Close();
        if (_manager.ActiveWindow is not { } owner) return;
        var dark = owner.IsDark;
        var text = new StackPanel { Margin = new Thickness(14, 12, 14, 12) };
        text.Children.Add(new TextBlock
        {
            Text = title, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap,
            Foreground = ChromeTheme.Brush("UpdateText", dark),
        });
        if (!string.IsNullOrWhiteSpace(body))
            text.Children.Add(new TextBlock
            {
                Text = body, Margin = new Thickness(0, 4, 0, 0), TextWrapping = TextWrapping.Wrap,
                Foreground = ChromeTheme.Brush("UpdateMutedText", dark),
            });
        var toast = new Window
        {
            Owner = owner, Width = 340, SizeToContent = SizeToContent.Height,
            WindowStyle = WindowStyle.None, AllowsTransparency = true, ResizeMode = ResizeMode.NoResize,
            Background = System.Windows.Media.Brushes.Transparent, ShowInTaskbar = false, ShowActivated = false, Topmost = true,
            Content = new Border
            {
                Child = text, CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Cursor = Cursors.Hand,
                Background = ChromeTheme.Brush("UpdateSurfaceBg", dark), BorderBrush = ChromeTheme.Brush("UpdateSurfaceBorder", dark),
            },
        };
        // The position waits for Loaded because SizeToContent fixes the height only at layout.
        // Example: a work area whose right edge is at 1920 gives Left = 1920 - 340 - 16 = 1564.
        toast.Loaded += (_, _) =>
        {
            var area = SystemParameters.WorkArea;
            toast.Left = area.Right - toast.ActualWidth - 16;
            toast.Top = area.Bottom - toast.ActualHeight - 16;
        };
        toast.MouseLeftButtonUp += (_, _) =>
        {
            // Any click closes the toast, with or without a link.
            Close();
            Open(href);
        };
        // A toast also closes with its owner window; it is forgotten then, so it is never closed twice.
        toast.Closed += (_, _) =>
        {
            // A toast replaced by a newer one still raises Closed. This check keeps it from
            // clearing the newer toast's fields and timer.
            if (_toast != toast) return;
            _toast = null;
            _timer?.Stop();
            _timer = null;
        };
        _toast = toast;
        toast.Show();
        // Each toast gets its own timer, and Close stops the previous one.
        _timer = new DispatcherTimer { Interval = Shown };
        _timer.Tick += (_, _) => Close();
        _timer.Start();
    }

    public void Close()
    {
        _timer?.Stop();
        _timer = null;
        var toast = _toast;
        // Cleared before Close, so the Closed handler sees a different _toast and returns early.
        _toast = null;
        toast?.Close();
    }

    private void Open(string? href)
    {
        // A null, relative or non-web href only brings the window forward.
        if (Uri.TryCreate(href, UriKind.Absolute, out var uri))
        {
            // An in-app link with no workspace window open falls through, and an http(s) link then
            // opens in the system browser.
            if (NavigationPolicy.IsInAppUrl(uri) && _manager.ActiveWindow is { IsWorkspace: true } window)
            {
                window.BringForward();
                window.OpenTab(uri.AbsoluteUri);
                return;
            }
            if (uri.Scheme is "http" or "https")
            {
                SystemBrowser.Open(uri);
                return;
            }
        }
        _manager.ActiveWindow?.BringForward();
    }
}
