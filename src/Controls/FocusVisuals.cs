using System.Windows;

namespace Draveria.Desktop.Controls;

/// <summary>
/// Whether focus visuals are wanted: true after keyboard navigation, false after a mouse press.
/// Inherited, so a form sets it once for every control inside.
/// </summary>
public static class FocusVisuals
{
    public static readonly DependencyProperty IsKeyboardModeProperty = DependencyProperty.RegisterAttached(
        "IsKeyboardMode", typeof(bool), typeof(FocusVisuals),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetIsKeyboardMode(DependencyObject o, bool value) => o.SetValue(IsKeyboardModeProperty, value);

    public static bool GetIsKeyboardMode(DependencyObject o) => (bool)o.GetValue(IsKeyboardModeProperty);
}
