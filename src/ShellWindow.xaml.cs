using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Draveria.Desktop.Auth;
using Draveria.Desktop.Configuration;
using Draveria.Desktop.Services;
using Draveria.Desktop.Updates;

namespace Draveria.Desktop;

/// <summary>
/// A Draveria window: the system caption (coloured by <see cref="ChromeTheme"/>), a bar with back /
/// forward / reload, the tab row, '+' and the update indicator, and under it the selected tab, or the
/// sign-in screen while signed out.
/// </summary>
public partial class ShellWindow : Window
{
    private readonly WindowManager _manager;
    private readonly ObservableCollection<TabModel> _tabs = [];
    private readonly PopupDismissal _dismissal;
    private TabModel? _selected;
    private AuthView? _auth;
    private WindowState? _stateBeforeFullscreen;

    internal ShellWindow(WindowManager manager, bool dark)
    {
        InitializeComponent();
        _manager = manager;
        // The palette is in place from the start: the sign-in screen reads the window's CanvasColor.
        ApplyTheme(dark);
        // Applied again once the native window exists, using the current IsDark rather than the
        // constructor's value.
        SourceInitialized += (_, _) => ApplyTheme(IsDark);
        // A resource reference, so the bar follows the palette whenever ApplyTheme swaps it.
        Activated += (_, _) => Bar.SetResourceReference(Border.BackgroundProperty, "TitlebarBg");
        Deactivated += (_, _) => Bar.SetResourceReference(Border.BackgroundProperty, "TitlebarBgInactive");
        TabRow.ItemsSource = _tabs;
        Strip.SizeChanged += (_, _) => UpdateTabWidths();

        _dismissal = new PopupDismissal(this, Indicator, UpdatePopup);
        Indicator.Click += (_, _) => ToggleFlyout();
        Flyout.ActionRequested += OnUpdateAction;
        Flyout.DismissRequested += CloseFlyout;
        // This is a static event. OnClosed unsubscribes, or the event would keep closed windows
        // alive.
        UpdateService.Changed += OnUpdateChanged;
        RenderUpdate(UpdateService.Current);

        Closing += OnClosing;
        Closed += OnClosed;
    }

    internal bool IsDark { get; private set; }

    /// <summary>
    /// A window showing sign-in, or one without tabs, is not a workspace. Toasts open in-app links
    /// only in a workspace.
    /// </summary>
    internal bool IsWorkspace => _auth is null && _tabs.Count > 0;

    internal TabView? SelectedTab => _selected?.View;

    /// <summary>Leaves sign-in (if shown) for these tabs, or the start page.</summary>
    internal void ShowWorkspace(WindowManager.SavedWindow? state)
    {
        RemoveAuth();
        CloseAllTabs();
        NavButtons.Visibility = Strip.Visibility = Visibility.Visible;
        // A saved route goes through NavigateUrl, which makes it the tab's first navigation.
        foreach (var url in state?.Tabs ?? [])
            AddTab(AppConfig.StartUri.AbsoluteUri, animate: false).View.NavigateUrl(url);
        if (_tabs.Count == 0) AddTab(AppConfig.StartUri.AbsoluteUri, animate: false);
        // The saved index is clamped. Example: Selected 5 with 3 tabs selects index 2, and a
        // negative index selects 0.
        Select(_tabs[Math.Clamp(state?.Selected ?? 0, 0, _tabs.Count - 1)]);
    }

    internal void ShowAuth()
    {
        CloseAllTabs();
        // Fullscreen hides the bar, so it is left here. CloseAllTabs does not reset it.
        SetFullscreen(false);
        NavButtons.Visibility = Strip.Visibility = Visibility.Collapsed;
        Title = "Draveria";
        // A second call keeps the existing sign-in screen. Without a session, none is added.
        if (_auth is not null || _manager.Session is not { } session) return;
        _auth = new AuthView(session, IsDark);
        Host.Children.Add(_auth);
    }

    internal WindowManager.SavedWindow SaveState()
    {
        // Only tabs on a workspace surface are saved, and their RestoreUrl is taken as non-null.
        var workspace = _tabs.Where(t => t.View.IsWorkspaceSurface).ToList();
        return new WindowManager.SavedWindow(workspace.Select(t => t.View.RestoreUrl!).ToList(),
            Math.Max(0, workspace.IndexOf(_selected!)));
    }

    internal void OpenTab(string url)
    {
        var model = AddTab(url, animate: true);
        Select(model);
    }

    internal void NewTab() => OpenTab(AppConfig.StartUri.AbsoluteUri);

    internal void CloseSelectedTab()
    {
        if (_selected is not null) CloseTab(_selected);
    }

    internal void SelectAdjacentTab(int step)
    {
        if (_selected is null || _tabs.Count < 2) return;
        // Wraps around for steps no smaller than -Count. Example: 3 tabs at index 0 with step -1
        // gives (0 - 1 + 3) % 3 = 2.
        Select(_tabs[(_tabs.IndexOf(_selected) + step + _tabs.Count) % _tabs.Count]);
    }

    internal void BringForward()
    {
        // A minimized window comes back as Normal, even if it was maximized before.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    internal void ClearSessionCookies()
    {
        foreach (var tab in _tabs) tab.View.ClearSessionCookies();
    }

    private TabModel AddTab(string url, bool animate)
    {
        // A URL that is not absolute or not in-app opens the start page instead.
        var valid = Uri.TryCreate(url, UriKind.Absolute, out var uri) && NavigationPolicy.IsInAppUrl(uri);
        var view = new TabView(_manager, valid ? url : AppConfig.StartUri.AbsoluteUri, IsDark);
        var model = new TabModel(view) { AnimateOpen = animate, Title = view.Title };
        view.TitleChanged += (_, _) =>
        {
            model.Title = view.Title;
            // The window caption follows only the selected tab. Background tabs' theme, navigation
            // and fullscreen events are ignored the same way.
            if (model == _selected) Title = view.Title;
        };
        view.ThemeReported += (_, theme) => { if (model == _selected) ApplyTheme(theme == "dark"); };
        view.NavigationStateChanged += (_, _) => { if (model == _selected) UpdateNavigation(); };
        view.NewTabRequested += (_, newUrl) => OpenTab(newUrl);
        view.CloseRequested += (_, _) => CloseTab(model);
        view.FocusRequested += (_, _) =>
        {
            BringForward();
            Select(model);
        };
        view.FullscreenChanged += (_, on) => { if (model == _selected) SetFullscreen(on); };
        _tabs.Add(model);
        Host.Children.Add(view);
        UpdateTabWidths();
        return model;
    }

    private void Select(TabModel model)
    {
        // Switching to another tab leaves fullscreen. Selecting the same tab again keeps it.
        if (model != _selected) SetFullscreen(false);
        _selected = model;
        foreach (var tab in _tabs) tab.View.SetSelected(tab == model);
        TabRow.SelectedItem = model;
        Title = model.Title;
        ApplyTheme(model.View.ReportedTheme == "dark");
        UpdateNavigation();
        // Focus is posted at Input priority, so it runs after the current selection work.
        Dispatcher.BeginInvoke(model.View.FocusWebView, DispatcherPriority.Input);
    }

    private void CloseTab(TabModel model)
    {
        var index = _tabs.IndexOf(model);
        if (index < 0) return;
        model.View.CleanupForClose();
        Host.Children.Remove(model.View);
        _tabs.RemoveAt(index);
        if (_tabs.Count == 0)
        {
            _selected = null;
            // Closing the last tab closes the window.
            Close();
            return;
        }
        // The tab that moved into the closed slot is selected, or the new last one. Example:
        // closing index 2 of 3 selects index 1.
        if (model == _selected) Select(_tabs[Math.Min(index, _tabs.Count - 1)]);
        UpdateTabWidths();
    }

    /// <summary>
    /// Unlike CloseTab, this never closes the window, even with no tabs left.
    /// </summary>
    private void CloseAllTabs()
    {
        foreach (var tab in _tabs)
        {
            tab.View.CleanupForClose();
            Host.Children.Remove(tab.View);
        }
        _tabs.Clear();
        _selected = null;
    }

    private void RemoveAuth()
    {
        if (_auth is null) return;
        _auth.Dispose();
        Host.Children.Remove(_auth);
        _auth = null;
    }

    private void ApplyTheme(bool dark)
    {
        IsDark = dark;
        ChromeTheme.Apply(this, dark);
    }

    private void UpdateNavigation()
    {
        BackBtn.IsEnabled = SelectedTab?.CanGoBack == true;
        ForwardBtn.IsEnabled = SelectedTab?.CanGoForward == true;
        ReloadBtn.IsEnabled = SelectedTab is not null;
    }

    /// <summary>Tabs share the row evenly, between a readable minimum and a comfortable maximum.</summary>
    private void UpdateTabWidths()
    {
        var available = Strip.ActualWidth - NewTabBtn.ActualWidth;
        // Example: a 900 strip and a 40 button give 860 / 4 tabs - 4 = 211. With 20 tabs, 39 is
        // raised to 56. Before layout, or with no tabs, the width is 220.
        var width = available > 0 && _tabs.Count > 0 ? Math.Clamp(available / _tabs.Count - 4, 56, 220) : 220;
        foreach (var tab in _tabs) tab.TargetWidth = width;
    }

    private void SetFullscreen(bool on)
    {
        // A saved state doubles as the fullscreen flag, so asking for the current mode does
        // nothing.
        if (on == _stateBeforeFullscreen.HasValue) return;
        if (on)
        {
            _stateBeforeFullscreen = WindowState;
            Bar.Visibility = Visibility.Collapsed;
            WindowStyle = WindowStyle.None;
            // Leaving Normal first makes the maximized window cover the taskbar.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;
        }
        else
        {
            Bar.Visibility = Visibility.Visible;
            WindowStyle = WindowStyle.SingleBorderWindow;
            WindowState = _stateBeforeFullscreen!.Value;
            _stateBeforeFullscreen = null;
        }
    }

    // ── Updates ─────────────────────────────────────────────────────
    private void OnUpdateChanged(UpdateSnapshot snapshot) => Dispatcher.BeginInvoke(() => RenderUpdate(snapshot));

    private void RenderUpdate(UpdateSnapshot snapshot)
    {
        Indicator.Render(snapshot);
        Flyout.Render(snapshot, AppConfig.Version);
    }

    private void ToggleFlyout()
    {
        _dismissal.Toggle();
        // Focus moves into the flyout only when the toggle opened it, and only after it is shown.
        if (UpdatePopup.IsOpen) Dispatcher.BeginInvoke(Flyout.FocusSafeAction, DispatcherPriority.Input);
    }

    private void CloseFlyout()
    {
        UpdatePopup.IsOpen = false;
        // Focus returns to the indicator so keyboard focus is not lost with the popup.
        Indicator.FocusButton();
    }

    private void OnUpdateAction(UpdateAction action)
    {
        switch (action)
        {
            case UpdateAction.Check: _ = UpdateService.CheckAsync(); break;
            case UpdateAction.Restart: UpdateService.Restart(); break;
            case UpdateAction.Download: UpdateService.OpenDownloadPage(); break;
        }
    }

    // ── Bar and tab row ─────────────────────────────────────────────
    private void OnBack(object sender, RoutedEventArgs e) => SelectedTab?.GoBack();
    private void OnForward(object sender, RoutedEventArgs e) => SelectedTab?.GoForward();
    private void OnReload(object sender, RoutedEventArgs e) => SelectedTab?.Reload();
    private void OnNewTabClick(object sender, RoutedEventArgs e) => NewTab();

    private void OnTabSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Select sets TabRow.SelectedItem, which raises this handler again. The _selected check
        // stops the loop.
        if (TabRow.SelectedItem is TabModel model && model != _selected) Select(model);
    }

    private void OnCloseTabClick(object sender, RoutedEventArgs e)
    {
        // A tab's close button carries that tab's model as its DataContext.
        if ((sender as FrameworkElement)?.DataContext is TabModel model) CloseTab(model);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // State is persisted before the tabs are cleaned up.
        _manager.PersistState();
        foreach (var tab in _tabs) tab.View.CleanupForClose();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        UpdateService.Changed -= OnUpdateChanged;
        _dismissal.Dispose();
        RemoveAuth();
    }
}
