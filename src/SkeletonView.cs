/*
 * Builds a theme-coloured placeholder layout of rounded blocks that imitates a sidebar and a list
 * page, to sit over content while it loads. The constructor picks the colours, builds one shared
 * shimmer brush, then assembles the sidebar and main column with small factory helpers. Every
 * block built by Blk or Stretch paints with that same brush, so one set of offset animations
 * drives the sweep on all of them. SetShimmerRunning can later remove or restart those animations
 * on the stored brush.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Draveria.Desktop;

/// <summary>
/// Native skeleton placeholder shown over a page while its content loads:
/// a sidebar block (header, nav, Boards + Pages sections) and a main block (topbar +
/// a list of rows).
///
/// All dimensions are DIPs — WPF Width/Height are logical px, and WPF scales for DPI.
/// Colours are hardcoded per theme rather than DynamicResource so a theme switch during
/// a load can't restyle a placeholder mid-shimmer.
/// </summary>
internal sealed class SkeletonView : UserControl
{
    /// <summary>
    /// Star weights for the five list columns, shared by the column header and every row so their
    /// cells line up; the weights sum to 3.55, so the name column gets about 42% of the width,
    /// subject to the floor set in ListGrid.
    /// </summary>
    private static readonly double[] ListCols = [1.5, .5, .7, .55, .3];

    /// <summary>
    /// A single brush shared by every block; with the default relative mapping, each block shows
    /// the whole gradient across its own width.
    /// </summary>
    private readonly LinearGradientBrush _shimmer;
    private readonly Brush _sidebarBg;
    private readonly Brush _hairline;

    public SkeletonView(bool dark)
    {
        // Two colours feed the gradient: baseC fills the blocks and sheenC is the lighter band
        // that travels over them.
        var baseC = C(dark ? "#282828" : "#E7E6E4");
        var sheenC = C(dark ? "#3D3D3D" : "#F8F7F4");
        _sidebarBg = S(dark ? "#141414" : "#FAF9F7");
        _hairline = S(dark ? "#212121" : "#EFEEED");
        Background = S(dark ? "#121212" : "#FCFBF8");
        // Built before BuildSidebar and BuildMain run, because Blk and Stretch read _shimmer while
        // the tree is assembled.
        _shimmer = BuildShimmer(baseC, sheenC);

        var root = new Grid();
        // The sidebar column is fixed at 280 DIPs and the main column takes all the remaining
        // width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(280) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var side = BuildSidebar();
        Grid.SetColumn(side, 0);
        var main = BuildMain();
        Grid.SetColumn(main, 1);

        root.Children.Add(side);
        root.Children.Add(main);
        Content = root;
        IsHitTestVisible = false; // purely decorative; shouldn't eat clicks on the page
        // Keeps the shimmer and any overflowing blocks from drawing outside the control's own
        // bounds.
        ClipToBounds = true;
    }

    /// <summary>3-stop sweep that slides across the blocks, 1.6s, infinite.</summary>
    private static LinearGradientBrush BuildShimmer(Color baseC, Color sheenC)
    {
        // Every stop moves by exactly 2 over the same 1.6s and repeats, so their spacing never
        // changes while the whole band slides.
        static void Sweep(GradientStop stop, double from, double to)
        {
            stop.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(1.6)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
        }

        // A horizontal gradient running from the left edge to the right edge, at mid-height.
        var brush = new LinearGradientBrush { StartPoint = new Point(0, .5), EndPoint = new Point(1, .5) };
        var s0 = new GradientStop(baseC, 0);
        var s1 = new GradientStop(sheenC, .5);
        var s2 = new GradientStop(baseC, 1);
        brush.GradientStops.Add(s0);
        brush.GradientStops.Add(s1);
        brush.GradientStops.Add(s2);
        // The stops start at -1, -0.5 and 0, so the sheen begins off the left edge; they end at 1,
        // 1.5 and 2, with the sheen off the right edge. In between, the sheen crosses the visible
        // 0 to 1 range.
        Sweep(s0, -1, 1);
        Sweep(s1, -.5, 1.5);
        Sweep(s2, 0, 2);
        return brush;
    }

    /// <summary>Start/stop the sweep. Starting re-attaches the offset animations from
    /// their initial positions; stopping removes them.</summary>
    public void SetShimmerRunning(bool on)
    {
        static void Sweep(GradientStop stop, double from, double to)
        {
            stop.BeginAnimation(GradientStop.OffsetProperty, new DoubleAnimation(from, to, new Duration(TimeSpan.FromSeconds(1.6)))
            {
                RepeatBehavior = RepeatBehavior.Forever,
            });
        }

        // Guards the indexed access below; the constructor always adds exactly three stops.
        if (_shimmer.GradientStops.Count < 3) return;
        if (!on)
        {
            // Passing null clears each offset animation, so the stops go back to their base
            // offsets 0, 0.5 and 1 and the blocks show a static, centred highlight.
            foreach (var stop in _shimmer.GradientStops)
                stop.BeginAnimation(GradientStop.OffsetProperty, null);
            return;
        }

        // Starts the sweep over from the same start offsets BuildShimmer uses, not from wherever
        // it stopped.
        Sweep(_shimmer.GradientStops[0], -1, 1);
        Sweep(_shimmer.GradientStops[1], -.5, 1.5);
        Sweep(_shimmer.GradientStops[2], 0, 2);
    }

    private Border BuildSidebar()
    {
        var stack = new StackPanel();

        // Header: logo block + name label + chevron block.
        var header = RowGrid(auto: true, star: true, auto2: true);
        // The fixed 44 DIP height keeps the header the same size whatever its blocks measure.
        header.Height = 44;
        header.Margin = new Thickness(12, 0, 12, 0);
        Add(header, 0, Blk(24, 24, 8));
        Add(header, 1, Stretch(16, 4, new Thickness(10, 0, 10, 0)));
        Add(header, 2, Blk(20, 20, 4));
        stack.Children.Add(Bordered(header, bottom: true));

        // "Add board" button: full width, 32px high.
        stack.Children.Add(Pad(Stretch(32, 8), 12, 8));

        // Nav rows.
        var pages = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
        // Label widths vary without randomness: the modulo is applied before the addition, so i=5
        // gives 118+65=183 and i=6 gives 118+(78%74)=122.
        for (var i = 0; i < 8; i++) pages.Children.Add(NavRow(16, 118 + i * 13 % 74, 6));
        stack.Children.Add(pages);

        // Boards then Pages — the two sections the real sidebar renders.
        stack.Children.Add(Section("boards", 48, 3));
        stack.Children.Add(Section("pages", 40, 4));

        return new Border
        {
            Background = _sidebarBg,
            BorderBrush = _hairline,
            BorderThickness = new Thickness(0, 0, 1, 0),
            Child = stack,
        };
    }

    /// <summary>
    /// Each section has a label block and then rows icons smaller (14) than the nav rows above
    /// (16), with the default icon radius of 4.
    /// </summary>
    private StackPanel Section(string _, double labelW, int rows)
    {
        var section = new StackPanel { Margin = new Thickness(8, 4, 8, 8) };
        section.Children.Add(Pad(Blk(labelW, 12, 4), 8, 6)); // the section label row
        // Row label widths come from 96+(i*17)%68, so they are 96, 113, 130 and 147 for i=0 to 3.
        for (var i = 0; i < rows; i++) section.Children.Add(NavRow(14, 96 + i * 17 % 68));
        return section;
    }

    /// <summary>A nav row: icon block, then a 10px gap, then the shimmering label.</summary>
    private Grid NavRow(double icon, double labelW, double iconR = 4)
    {
        // The icon goes in an auto column sized to the icon, and the label in the star column.
        // Because Blk aligns left, the label keeps its fixed width instead of filling the column.
        var row = RowGrid(auto: true, star: true);
        row.Margin = new Thickness(8, 3, 8, 3);
        Add(row, 0, Blk(icon, icon, iconR));
        Add(row, 1, Blk(labelW, 14, 4, new Thickness(10, 0, 0, 0)));
        return row;
    }

    private Grid BuildMain()
    {
        var main = new Grid();
        // A fixed 48 DIP topbar row, with the list body taking the rest of the height.
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(48) });
        main.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // Topbar: title block, then two icon blocks.
        var bar = RowGrid(auto: true, star: true);
        bar.Margin = new Thickness(14, 0, 12, 0);
        Add(bar, 0, Blk(120, 16, 8));
        var crumb = new StackPanel { Orientation = Orientation.Horizontal };
        crumb.Children.Add(Blk(32, 32, 8));
        crumb.Children.Add(Blk(32, 32, 16, new Thickness(8, 0, 0, 0)));
        Add(bar, 1, crumb);
        var topbar = Bordered(bar, bottom: true);
        Grid.SetRow(topbar, 0);
        main.Children.Add(topbar);

        var body = BuildHomeList();
        Grid.SetRow(body, 1);
        main.Children.Add(body);
        return main;
    }

    /// <summary>List page body: a header with title, description and actions; a toolbar;
    /// a column header; then 9 card rows.</summary>
    private StackPanel BuildHomeList()
    {
        // Capped at 1280 DIPs wide. On wider windows the list stops growing instead of stretching
        // across the whole column.
        var wrap = new StackPanel
        {
            MaxWidth = 1280,
            Margin = new Thickness(24, 18, 24, 0),
            HorizontalAlignment = HorizontalAlignment.Stretch,
        };

        // Header: eyebrow, title and description, with the actions on the right.
        var header = RowGrid(auto: true, star: true);
        header.Margin = new Thickness(0, 0, 0, 12);
        var heading = new StackPanel();
        heading.Children.Add(Blk(96, 12, 4, new Thickness(0, 0, 0, 8)));
        heading.Children.Add(Blk(176, 28, 8, new Thickness(0, 0, 0, 8)));
        heading.Children.Add(Blk(288, 14, 4));
        Add(header, 0, heading);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Top };
        actions.Children.Add(Blk(104, 32, 8));
        actions.Children.Add(Blk(28, 32, 8, new Thickness(2, 0, 0, 0)));
        Add(header, 1, actions);
        wrap.Children.Add(header);

        // Toolbar: 6 buttons, gap 6, then an icon button.
        var toolbar = RowGrid(auto: true, star: true);
        toolbar.Margin = new Thickness(0, 0, 0, 10);
        var controls = new StackPanel { Orientation = Orientation.Horizontal };
        for (var i = 0; i < 6; i++)
            controls.Children.Add(Blk(74 + i * 11 % 40, 32, 16, new Thickness(i == 0 ? 0 : 6, 0, 0, 0)));
        Add(toolbar, 0, controls);
        Add(toolbar, 1, Blk(32, 32, 8));
        wrap.Children.Add(Bordered(toolbar, bottom: true, pad: new Thickness(0, 0, 0, 10)));

        var list = ListGrid();
        list.Margin = new Thickness(8, 12, 8, 12);
        // One label width per ListCols column. The last header block is right-aligned to sit over
        // the right-aligned pin in each row.
        var headW = new double[] { 64, 56, 64, 56, 32 };
        for (var i = 0; i < 5; i++)
        {
            var b = Blk(headW[i], 12, 4);
            if (i == 4) b.HorizontalAlignment = HorizontalAlignment.Right;
            Add(list, i, b);
        }
        wrap.Children.Add(Bordered(list, bottom: true));

        // Nine rows, each indexed, so the title and description widths vary from row to row.
        for (var i = 0; i < 9; i++) wrap.Children.Add(ListRow(i));

        return wrap;
    }

    private Border ListRow(int i)
    {
        var row = ListGrid();
        row.Margin = new Thickness(8, 12, 8, 12);

        var name = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        name.Children.Add(Blk(24, 24, 6)); // squircle fallback (no iconKey in the skeleton)
        var nameText = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 0, 0) };
        // The title width is 120+(i*13)%90; for example i=7 gives 120+(91%90)=121. The description
        // width is 80+(i*17)%70.
        nameText.Children.Add(Blk(120 + i * 13 % 90, 14, 4, new Thickness(0, 0, 0, 6)));
        nameText.Children.Add(Blk(80 + i * 17 % 70, 12, 4)); // description line
        name.Children.Add(nameText);
        Add(row, 0, name);

        Add(row, 1, Blk(64, 24, 12));
        Add(row, 2, Blk(64, 12, 4));
        var owner = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        owner.Children.Add(Blk(64, 12, 4, new Thickness(0, 0, 0, 4)));
        owner.Children.Add(Blk(48, 10, 4));
        Add(row, 3, owner);
        var pin = Blk(24, 8, 4);
        pin.HorizontalAlignment = HorizontalAlignment.Right;
        Add(row, 4, pin);

        return Bordered(row, bottom: true);
    }

    /// <summary>
    /// A fixed-size block, left- and vertically centred in its cell, painted with the shared
    /// shimmer. If no margin is passed, it gets a zero margin.
    /// </summary>
    private Border Blk(double w, double h, double r, Thickness? margin = null)
    {
        return new Border
        {
            Width = w,
            Height = h,
            CornerRadius = new CornerRadius(r),
            Background = _shimmer,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin ?? new Thickness(),
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>A fill-width block.</summary>
    private Border Stretch(double h, double r, Thickness? margin = null)
    {
        // The same as Blk but with no width, so it fills whatever width its parent gives it.
        return new Border
        {
            Height = h,
            CornerRadius = new CornerRadius(r),
            Background = _shimmer,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = margin ?? new Thickness(),
            SnapsToDevicePixels = true,
        };
    }

    /// <summary>
    /// Columns are added only for the flags that are true, in the order auto, star, auto. Column
    /// indices passed to Add therefore depend on which flags were set: for example, with auto and
    /// star only, the star column is index 1.
    /// </summary>
    private static Grid RowGrid(bool auto = false, bool star = false, bool auto2 = false)
    {
        var g = new Grid();
        if (auto) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (star) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        if (auto2) g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        return g;
    }

    /// <summary>A card-list grid: one 0-min star column per weight in
    /// <see cref="ListCols"/>, with a 160px floor on the name column.</summary>
    private static Grid ListGrid()
    {
        var g = new Grid();
        foreach (var w in ListCols)
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(w, GridUnitType.Star), MinWidth = 0 });
        // The name column never shrinks below 160 DIPs. The other columns, with MinWidth 0, share
        // whatever width is left by their weights.
        g.ColumnDefinitions[0].MinWidth = 160;
        return g;
    }

    /// <summary>
    /// Sets the attached column before the child joins the grid. A child added to a column index
    /// the grid does not define is placed in its last column.
    /// </summary>
    private static void Add(Grid g, int col, UIElement child)
    {
        Grid.SetColumn(child, col);
        g.Children.Add(child);
    }

    /// <summary>
    /// Wraps a child in a hairline bottom border that matches the theme. It adds no border when
    /// bottom is false, and padding only if it is given.
    /// </summary>
    private Border Bordered(UIElement child, bool bottom, Thickness? pad = null)
    {
        return new Border
        {
            Child = child,
            BorderBrush = _hairline,
            BorderThickness = new Thickness(0, 0, 0, bottom ? 1 : 0),
            Padding = pad ?? new Thickness(),
        };
    }

    private static Border Pad(UIElement child, double x, double y)
    {
        return new Border { Child = child, Padding = new Thickness(x, y, x, y) };
    }

    /// <summary>
    /// The hex strings are parsed by WPF's ColorConverter; C returns the raw colour for the
    /// gradient stops, S a solid brush for flat fills.
    /// </summary>
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);
    private static SolidColorBrush S(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
