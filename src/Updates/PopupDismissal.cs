/*
 * Closes a popup when the user presses a mouse button anywhere in the owner outside the popup's
 * content and its trigger, without marking the click handled. The constructor hooks the owner, and
 * Dispose unhooks the same stored delegate. Toggle opens and closes the popup from the trigger.
 */
using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Draveria.Desktop.Updates;

/// <summary>The flyout stays non-modal. Clicks outside it and its trigger close it, and they are
/// observed rather than consumed.</summary>
internal sealed class PopupDismissal : IDisposable
{
    private readonly UIElement _owner;
    private readonly UIElement _trigger;
    private readonly Popup _popup;
    private readonly MouseButtonEventHandler _handler;

    internal PopupDismissal(UIElement owner, UIElement trigger, Popup popup)
    {
        _owner = owner;
        _trigger = trigger;
        _popup = popup;
        // The popup no longer closes itself. Closing is left to the handler below.
        popup.StaysOpen = true;
        _handler = OnPreviewMouseDown;
        // Passing true also delivers presses that other elements have already handled.
        owner.AddHandler(Mouse.PreviewMouseDownEvent, _handler, true);
    }

    internal event Action? DismissedOutside;

    internal void Toggle() => _popup.IsOpen = !_popup.IsOpen;

    private void OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (!_popup.IsOpen || IsWithin(e.OriginalSource as DependencyObject, _trigger) ||
            IsWithin(e.OriginalSource as DependencyObject, _popup.Child)) return;
        DismissedOutside?.Invoke();
        _popup.IsOpen = false;
    }

    private static bool IsWithin(DependencyObject? source, DependencyObject? root)
    {
        // Climbs visual parents for visuals and logical parents otherwise, such as text elements
        // inside content.
        for (; source is not null && root is not null; source = source is System.Windows.Media.Visual or
            System.Windows.Media.Media3D.Visual3D ? System.Windows.Media.VisualTreeHelper.GetParent(source)
            : System.Windows.LogicalTreeHelper.GetParent(source))
            if (source == root) return true;
        return false;
    }

    public void Dispose() => _owner.RemoveHandler(Mouse.PreviewMouseDownEvent, _handler);
}
