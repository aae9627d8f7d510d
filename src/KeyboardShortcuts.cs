using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Draveria.Desktop;

/// <summary>
/// The shell's shortcuts, on the active window while it shows the workspace. The WebView forwards its
/// accelerator keys as WPF key events, so one class handler on <see cref="ShellWindow"/> sees them all.
/// </summary>
internal sealed class KeyboardShortcuts : IDisposable
{
    private static KeyboardShortcuts? _active;
    private readonly Dispatcher _dispatcher;
    private readonly WindowManager _manager;

    static KeyboardShortcuts() => EventManager.RegisterClassHandler(typeof(ShellWindow), UIElement.PreviewKeyDownEvent,
        new KeyEventHandler((sender, e) => _active?.OnKeyDown(sender, e)));

    public KeyboardShortcuts(Dispatcher dispatcher, WindowManager manager)
    {
        _dispatcher = dispatcher;
        _manager = manager;
        _active = this;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not ShellWindow { IsActive: true, IsWorkspace: true } window || _manager.Session?.IsSignedIn != true) return;
        var ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);
        var back = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? -1 : 1;
        Action? action = (ctrl, e.Key) switch
        {
            (true, Key.T) => window.NewTab,
            (true, Key.W) => window.CloseSelectedTab,
            (true, Key.N) => () => _manager.NewWindow(null),
            (true, Key.Tab) => () => window.SelectAdjacentTab(back),
            (true, Key.R) or (_, Key.F5) => () => window.SelectedTab?.Reload(),
            (true, Key.K) => () => window.SelectedTab?.DispatchDesktopCommand("search"),
            (true, Key.Oem5 or Key.OemBackslash) => () => window.SelectedTab?.DispatchDesktopCommand("toggle-sidebar"),
            _ => null,
        };
        if (action is null) return;
        e.Handled = true;
        // Run after the key event returns, so no window or tab is torn down under its own input.
        _dispatcher.BeginInvoke(action);
    }

    /// <summary>Class handlers cannot be removed; this one stops acting.</summary>
    public void Dispose()
    {
        if (ReferenceEquals(_active, this)) _active = null;
    }
}
