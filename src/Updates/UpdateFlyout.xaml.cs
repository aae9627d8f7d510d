/*
 * Shows the update panel for one UpdateSnapshot at a time and turns button clicks and Escape into
 * ActionRequested or DismissRequested. Each Render call rewrites every label, visibility, progress
 * value and accessibility property from the snapshot. It also stores the stage's action in
 * _action, which the primary button later raises.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using Draveria.Desktop.Services;

namespace Draveria.Desktop.Updates;

public partial class UpdateFlyout : UserControl
{
    private UpdateAction _action;

    public UpdateFlyout() => InitializeComponent();

    public event Action? DismissRequested;
    internal event Action<UpdateAction>? ActionRequested;

    internal void Render(UpdateSnapshot state, string installedVersion)
    {
        // Kept so a screen reader is told only when the heading actually changes.
        var previousHeading = Heading.Text;
        VersionText.Text = state.Version ?? installedVersion;
        (Heading.Text, Description.Text, PrimaryAction.Content, _action) = state.Stage switch
        {
            UpdateStage.Checking => ("Checking for updates", "", "Checking…", UpdateAction.None),
            UpdateStage.Downloading => ("Downloading update", "You can keep working.", "Downloading…", UpdateAction.None),
            UpdateStage.Ready => ("Ready to update", "Save your work before restarting.", "Restart & update", UpdateAction.Restart),
            UpdateStage.UpToDate => ("You're up to date", "", "Check again", UpdateAction.Check),
            UpdateStage.Failed => ("Couldn't update Draveria", "Please try again in a moment.", "Try again", UpdateAction.Check),
            UpdateStage.Unsupported => ("Get the latest Draveria", "Download the installer to enable automatic updates.", "Download Draveria", UpdateAction.Download),
            UpdateStage.Restarting => ("Restarting Draveria", "", "Restarting…", UpdateAction.None),
            _ => ("Draveria updates", "", "Check for updates", UpdateAction.Check),
        };
        // Stages with an empty description, such as Checking or Restarting, collapse the line
        // instead of leaving a gap.
        Description.Visibility = Description.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // Checking, Downloading and Restarting map to None, so their button is shown but disabled.
        PrimaryAction.IsEnabled = _action != UpdateAction.None;
        DismissAction.Visibility = state.Stage == UpdateStage.Ready ? Visibility.Visible : Visibility.Collapsed;
        DownloadProgress.Visibility = state.Stage == UpdateStage.Downloading ? Visibility.Visible : Visibility.Collapsed;
        Progress.Value = state.Progress;
        ProgressText.Text = $"{state.Progress}%";
        // The text is fixed. Only its visibility follows RestartFailed.
        ErrorText.Text = "Couldn't restart. Please try again.";
        ErrorText.Visibility = state.RestartFailed ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(PrimaryAction, PrimaryAction.Content.ToString()!);
        AutomationProperties.SetHelpText(PrimaryAction,
            state.Stage == UpdateStage.Ready ? Description.Text : "");
        // Live-region events are raised only while the flyout is shown and some automation client
        // is listening.
        if (IsVisible && AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
        {
            if (previousHeading != Heading.Text)
                UIElementAutomationPeer.CreatePeerForElement(Heading)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            if (state.RestartFailed)
                UIElementAutomationPeer.CreatePeerForElement(ErrorText)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    /// <summary>
    /// Focuses the Dismiss button when it is shown, which happens only in the Ready stage, and
    /// otherwise Close, so keyboard focus never starts on the primary action.
    /// </summary>
    internal void FocusSafeAction()
    {
        (DismissAction.Visibility == Visibility.Visible ? DismissAction : CloseAction).Focus();
    }

    private void OnPrimaryClick(object sender, RoutedEventArgs e)
    {
        // Checks again so that a click arriving while the button is disabled or has no action
        // raises nothing.
        if (PrimaryAction.IsEnabled && _action != UpdateAction.None)
            ActionRequested?.Invoke(_action);
    }

    private void OnDismiss(object sender, RoutedEventArgs e) => DismissRequested?.Invoke();

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Marked handled so Escape goes no further up the element tree.
        e.Handled = true;
        DismissRequested?.Invoke();
    }
}
