/*
 * Builds a resource dictionary for the chosen light or dark mode and installs it on WPF elements.
 * Apply puts that palette on a window, paints the window background from CanvasColor and then sets
 * the native frame options through ThemeInterop. Outside high contrast, Palette hands back one of
 * two shared dictionaries. Under high contrast it builds a new dictionary on every call.
 */
using System.Windows;
using System.Windows.Media;

namespace Draveria.Desktop.Services;

/// <summary>
/// Native-chrome palette. The title bar, tabs and windows are native WPF, so they take their colours
/// from the light or dark resource dictionary. High contrast maps these keys onto the system
/// Window/WindowText/Highlight colours so forced colours leave no off-palette areas.
/// </summary>
internal static class ChromeTheme
{
    /// <summary>
    /// Loaded once per process from the app's own assembly; outside high contrast every caller
    /// shares this instance.
    /// </summary>
    private static readonly ResourceDictionary Light = new()
    { Source = new Uri("pack://application:,,,/Draveria;component/Theme/ChromeLight.xaml") };

    private static readonly ResourceDictionary Dark = new()
    { Source = new Uri("pack://application:,,,/Draveria;component/Theme/ChromeDark.xaml") };

    public static Brush Brush(string key, bool dark) => (Brush)Palette(dark)[key];
    public static Color CanvasColor(bool dark) => (Color)Palette(dark)[nameof(CanvasColor)];

    private static ResourceDictionary Palette(bool dark)
    {
        if (!SystemParameters.HighContrast) return dark ? Dark : Light;

        var colors = new ResourceDictionary();
        var palette = dark ? Dark : Light;
        // Copy every palette entry first so that any key not overridden below keeps its light or
        // dark value.
        foreach (var key in palette.Keys) colors[key] = palette[key];
        // CanvasColor is stored as a Color, not a Brush, so it takes the system Window colour
        // rather than the brush.
        colors[nameof(CanvasColor)] = SystemColors.WindowColor;
        foreach (var key in new[] { "TitlebarBg", "TitlebarBgInactive", "CanvasBg" })
            colors[key] = SystemColors.WindowBrush;
        foreach (var key in new[] { "NavGlyph", "UpdateAvailableGlyph", "LogoInk",
            "TabInactiveText", "Separator", "SkeletonHairline" })
            colors[key] = SystemColors.WindowTextBrush;
        foreach (var key in new[] { "NavGlyphDisabled", "SkeletonBlock", "SkeletonBlockSoft" })
            colors[key] = SystemColors.GrayTextBrush;
        colors["SkeletonSidebarBg"] = SystemColors.WindowBrush;
        // Active tabs use the system highlight so the current route stays visible without
        // relying on a palette colour; hover backgrounds are transparent.
        colors["TabActiveBg"] = SystemColors.HighlightBrush;
        colors["TabActiveText"] = SystemColors.HighlightTextBrush;
        colors["TabActiveBorder"] = SystemColors.WindowTextBrush;
        colors["TabHoverBg"] = Brushes.Transparent;
        colors["HoverBg"] = Brushes.Transparent;
        colors["CloseHoverBg"] = SystemColors.HighlightBrush;
        colors["ClosePressedBg"] = SystemColors.HighlightBrush;
        colors["CloseHoverGlyph"] = SystemColors.HighlightTextBrush;
        foreach (var key in new[] { "UpdateSurfaceBg", "UpdateChipBg" })
            colors[key] = SystemColors.WindowBrush;
        foreach (var key in new[] { "UpdateSurfaceBorder", "UpdateChipBorder", "UpdateMutedText", "UpdateText" })
            colors[key] = SystemColors.WindowTextBrush;
        foreach (var key in new[] { "UpdatePrimaryBg", "UpdatePrimaryHoverBg", "Accent" })
            colors[key] = SystemColors.HighlightBrush;
        colors["UpdateHoverBg"] = Brushes.Transparent;
        colors["UpdatePrimaryText"] = SystemColors.HighlightTextBrush;
        colors["UpdateErrorText"] = SystemColors.WindowTextBrush;
        return colors;
    }

    public static void Apply(Window window, bool dark)
    {
        ApplyPalette(window, dark);
        // A new SolidColorBrush is built from the colour so the window background follows
        // high-contrast overrides too.
        window.Background = new SolidColorBrush(CanvasColor(dark));
        ThemeInterop.SetImmersiveDark(window, dark);
        ThemeInterop.SetRoundedCorners(window);
        ThemeInterop.SetBorderColor(window, dark);
    }

    public static void ApplyPalette(FrameworkElement element, bool dark)
    {
        var dictionaries = element.Resources.MergedDictionaries;
        var palette = Palette(dark);
        // Slot 0 is reserved for the palette, and later merged dictionaries are left alone. A
        // repeat call with the same shared palette changes nothing. Switching from light to dark
        // swaps slot 0. Under high contrast, Palette returns a new instance each time, so slot 0
        // is always replaced.
        if (dictionaries.Count == 0) dictionaries.Add(palette);
        else if (!ReferenceEquals(dictionaries[0], palette)) dictionaries[0] = palette;
    }
}
