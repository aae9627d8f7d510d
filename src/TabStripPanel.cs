using System;
using System.Windows;
using System.Windows.Controls;

namespace Draveria.Desktop;

// Lays out exactly two children: the tab row, followed by the '+' end child.
// The '+' child always gets its desired width; the tab row takes the rest.
public sealed class TabStripPanel : Panel
{
    /// <summary>
    /// Measures the '+' child first so the tab row is offered only the width left after it.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        if (InternalChildren.Count != 2)
        {
            return new Size();
        }

        var tabs = InternalChildren[0];
        var newTab = InternalChildren[1];
        // Size the '+' button from a width-unbounded measure.
        newTab.Measure(new Size(double.PositiveInfinity, availableSize.Height));
        // Clamped at zero so a strip narrower than the '+' child never passes a negative width.
        tabs.Measure(new Size(Math.Max(0d, availableSize.Width - newTab.DesiredSize.Width), availableSize.Height));
        return new Size(tabs.DesiredSize.Width + newTab.DesiredSize.Width, Math.Max(tabs.DesiredSize.Height, newTab.DesiredSize.Height));
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        if (InternalChildren.Count != 2)
        {
            return finalSize;
        }

        var tabs = InternalChildren[0];
        var newTab = InternalChildren[1];
        // Tab row takes the smaller of its desired width and what remains, so the '+' child sits
        // right after the last tab and stays fully visible; e.g. 500 wide, '+' 40, tabs wanting
        // 600 gives 460.
        var tabsWidth = Math.Min(tabs.DesiredSize.Width, Math.Max(0d, finalSize.Width - newTab.DesiredSize.Width));
        tabs.Arrange(new Rect(0, 0, tabsWidth, finalSize.Height));
        newTab.Arrange(new Rect(tabsWidth, 0, newTab.DesiredSize.Width, finalSize.Height));
        return finalSize;
    }
}
