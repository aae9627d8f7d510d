/*
 * Reflects an UpdateSnapshot on a single toolbar button and forwards its clicks as this control's
 * Click event.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Updates;

public partial class UpdateIndicator : UserControl
{
    public UpdateIndicator() => InitializeComponent();

    public event RoutedEventHandler? Click;

    internal void Render(UpdateSnapshot state)
    {
        // The pattern 'or' binds before '&&', so a known version plus Ready, Failed, UpToDate or
        // Restarting counts as available. For example, UpToDate with a version set picks the
        // UpdateAvailableGlyph brush.
        var available = state.Version is not null && state.Stage is UpdateStage.Ready or UpdateStage.Failed or UpdateStage.UpToDate or UpdateStage.Restarting;
        // A resource reference, so the colour follows later changes to that resource.
        IndicatorButton.SetResourceReference(ForegroundProperty, available ? "UpdateAvailableGlyph" : "NavGlyph");
        IndicatorButton.IsEnabled = state.Stage != UpdateStage.Restarting;
        var text = state.Stage switch
        {
            UpdateStage.Ready => "Update Draveria",
            UpdateStage.Checking => "Checking for updates",
            UpdateStage.Downloading => $"Downloading update · {state.Progress}%",
            UpdateStage.Failed => "Retry update",
            UpdateStage.UpToDate => "Draveria is up to date",
            _ => "Check for updates",
        };
        // The tooltip and the accessible name share one string.
        IndicatorButton.ToolTip = text;
        AutomationProperties.SetName(IndicatorButton, text);
        AutomationProperties.SetItemStatus(IndicatorButton, available ? "Update available" : "");
    }

    internal void FocusButton() => IndicatorButton.Focus();

    private void OnClick(object sender, RoutedEventArgs e) => Click?.Invoke(this, e);
}
