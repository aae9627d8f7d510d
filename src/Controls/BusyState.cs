using System.Windows;

namespace Draveria.Desktop.Controls;

/// <summary>
/// Busy flags for styles to read: IsFormBusy while a form's request runs, IsBusy on the one control
/// whose action is in flight. Both are inherited down the tree.
/// </summary>
public static class BusyState
{
    public static readonly DependencyProperty IsFormBusyProperty = DependencyProperty.RegisterAttached(
        "IsFormBusy", typeof(bool), typeof(BusyState),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static readonly DependencyProperty IsBusyProperty = DependencyProperty.RegisterAttached(
        "IsBusy", typeof(bool), typeof(BusyState),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.Inherits));

    public static void SetIsFormBusy(DependencyObject o, bool value) => o.SetValue(IsFormBusyProperty, value);
    public static bool GetIsFormBusy(DependencyObject o) => (bool)o.GetValue(IsFormBusyProperty);

    public static void SetIsBusy(DependencyObject o, bool value) => o.SetValue(IsBusyProperty, value);
    public static bool GetIsBusy(DependencyObject o) => (bool)o.GetValue(IsBusyProperty);
}
