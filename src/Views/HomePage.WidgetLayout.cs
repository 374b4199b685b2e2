/*
 * Lays out the home page's widget area and adapts the existing head band, aurora row, vitals card
 * and cruise card for a two-way variant. ApplyTriptychVariant re-parents named elements into a new
 * lower grid and records that grid's vitals host in _vitalsWidthSource, which AlignHomeWidth later
 * measures. RebuildWidgetLayout clears _widgetRefs and _widgetHosts, packs _widgetLayouts greedily
 * into rows of columns × WidgetUnitsPerColumn units, and fills both collections again through
 * BuildWidgetCard. The static helpers turn each layout's size and height settings into units,
 * columns and pixels, and _homeVariant changes ratios, column counts, styles and heights
 * throughout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Input;
using System.Windows.Threading;
using Obtetec.Controls;
using Obtetec.Core;
using MessageBox = System.Windows.MessageBox;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// Elements are removed from their old parents before being added elsewhere, because a WPF
    /// element can have only one logical parent and Children.Add would throw otherwise.
    /// </summary>
    private void ApplyTriptychVariant(bool narrow)
    {
        var quiet = (Brush)FindResource("Line");
        var cardFill = (Brush)FindResource("CardFill");
        var cardLine = (Brush)FindResource("CardLine");
        var softInk = (Brush)FindResource("InkSoft");

        // Only the narrow form pins PageStack to 1040 px and centres it; the wide form keeps
        // PageStack's current width and alignment.
        if (narrow)
        {
            PageStack.Width = 1040;
            PageStack.HorizontalAlignment = HorizontalAlignment.Center;
        }

        HeadBand.Style = null;
        HeadBand.Background = Brushes.Transparent;
        HeadBand.BorderBrush = quiet;
        HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
        HeadBand.CornerRadius = new CornerRadius(0);
        HeadBand.Padding = new Thickness(0, 4, 0, 8); // Push band content nearer to its top and its underline.
        HeadBand.Height = 82;
        HeadBand.Margin = new Thickness(0, 0, 0, 10);
        // The separator and label are appended only when Wordmark sits directly in a StackPanel;
        // any other parent leaves the band content as it was.
        if (Wordmark.Parent is StackPanel headBandContent)
        {
            // The narrow flag also picks which of the two label texts is shown.
            headBandContent.Margin = new Thickness(0); // Push the wordmark to the band's top-left; no dead first line.
            headBandContent.Children.Add(new Border
            {
                Width = 1,
                Height = 18,
                Background = quiet,
                Margin = new Thickness(14, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            headBandContent.Children.Add(new TextBlock
            {
                Text = narrow ? "COLUMN / 06" : "TRIPTYCH / 05",
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 9,
                Foreground = softInk,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // CruiseCard leaves the aurora row, which then collapses to one star column, so AuroraCard
        // spans the full width at 330 px.
        AuroraRow.Children.Remove(CruiseCard);
        AuroraRow.ColumnDefinitions.Clear();
        AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AuroraRow.Height = 330;
        Grid.SetColumn(AuroraCard, 0);
        Grid.SetColumnSpan(AuroraCard, 1);
        AuroraCard.Style = (Style)FindResource("CardFlat");
        AuroraCard.Opacity = 1;
        AuroraGeo.RadiusX = 13;
        AuroraGeo.RadiusY = 13;
        Flow.Height = 330;
        AuroraCrownLabel.Visibility = Visibility.Visible;

        // The lower grid has a star column for vitals, a 16 px gutter and a fixed 360 px column
        // for the cruise card.
        var lower = new Grid { Margin = new Thickness(0, 14, 0, 0) };
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
        lower.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(360) });

        var vitalsHost = new StackPanel { Margin = new Thickness(0) };
        Grid.SetColumn(vitalsHost, 0);
        PageStack.Children.Remove(VitalsSection);
        VitalsSection.Margin = new Thickness(0);
        VitalsCard.Style = (Style)FindResource("CardFlat");
        VitalsCard.CornerRadius = new CornerRadius(14);
        VitalsCard.Padding = new Thickness(0);
        // Auto width at first; AlignHomeWidth later sets an explicit width from the host's
        // measured width.
        VitalsCard.Width = double.NaN;
        vitalsHost.Children.Add(VitalsSection);
        lower.Children.Add(vitalsHost);

        CruiseCard.Style = (Style)FindResource("CardFlat");
        CruiseCard.Width = double.NaN;
        CruiseCard.Height = 292;
        CruiseCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        CruiseCard.VerticalAlignment = VerticalAlignment.Top;
        CruiseCard.Margin = new Thickness(0, 28, 0, 0);
        lower.Children.Add(CruiseCard);
        Grid.SetColumn(CruiseCard, 2);
        // From here on, AlignHomeWidth sizes the vitals card against this host instead of the
        // whole PageStack.
        _vitalsWidthSource = vitalsHost;

        // The lower grid goes directly after AuroraRow; if AuroraRow were not in PageStack,
        // IndexOf would return -1 and the grid would be inserted at the top.
        var auroraIndex = PageStack.Children.IndexOf(AuroraRow);
        PageStack.Children.Insert(auroraIndex + 1, lower);

        VitalsCard.Background = cardFill;
        VitalsCard.BorderBrush = cardLine;
        VitalsCard.BorderThickness = new Thickness(1);
    }

    /// <summary>
    /// Does nothing before PageStack has been measured. Each source falls back to PageStack's width
    /// while it is null or still has zero width.
    /// </summary>
    private void AlignHomeWidth()
    {
        if (PageStack.ActualWidth <= 0) return;
        var vitalsWidth = _vitalsWidthSource is { ActualWidth: > 0 } ? _vitalsWidthSource.ActualWidth : PageStack.ActualWidth;
        var widgetWidth = _widgetWidthSource is { ActualWidth: > 0 } ? _widgetWidthSource.ActualWidth : PageStack.ActualWidth;
        // The vitals card is kept 2 px narrower than its source and never negative.
        var availableVitalsWidth = Math.Max(0, vitalsWidth - 2);
        // Widths are reassigned only when they differ by more than half a pixel, so sub-pixel
        // jitter does not cause another layout pass.
        if (Math.Abs(VitalsCard.Width - availableVitalsWidth) > 0.5)
            VitalsCard.Width = availableVitalsWidth;
        if (Math.Abs(WidgetStack.Width - widgetWidth) > 0.5)
            WidgetStack.Width = widgetWidth;
    }

    /// <summary>
    /// Height follows width. With the default ratio 0.31, a 1000 px card gets 310 px and a 600 px
    /// card gets 186 px, raised to the 220 minimum. In variant K, a 1200 px card gets 0.20 × 1200 =
    /// 240 px, which is inside 200–300.
    /// </summary>
    private void VitalsCard_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (sender is not Border card || card.ActualWidth <= 0) return;
        var ratio = _homeVariant switch { "G" or "H" or "I" or "J" => 0.36, "K" => 0.20, _ => 0.31 };
        var minHeight = _homeVariant == "K" ? 200d : 220d;
        var maxHeight = _homeVariant == "K" ? 300d : 360d;
        var preferredHeight = Math.Clamp(card.ActualWidth * ratio, minHeight, maxHeight);
        if (double.IsNaN(card.Height) || Math.Abs(card.Height - preferredHeight) > 0.5)
            card.Height = preferredHeight;
        // The wings are shown only when a mode is set and the card is at least 980 px wide.
        VitalsWings.Visibility = string.IsNullOrWhiteSpace(VitalsWings.Mode) || card.ActualWidth < 980
            ? Visibility.Collapsed
            : Visibility.Visible;
    }

    private void RebuildWidgetLayout()
    {
        WidgetStack.Children.Clear();
        _widgetRefs.Clear();
        _widgetHosts.Clear();
        // The summary shows the number of stored layouts, including ones whose id is later dropped
        // because it does not resolve.
        WidgetSummaryText.Text = _widgetLayouts.Count == 0
            ? "MODULES 0卡"
            : $"MODULES {_widgetLayouts.Count}卡";

        if (_widgetLayouts.Count == 0)
        {
            WidgetStack.Visibility = Visibility.Collapsed;
            WidgetEmptyState.Visibility = Visibility.Visible;
            return;
        }

        WidgetStack.Visibility = Visibility.Visible;
        WidgetEmptyState.Visibility = Visibility.Collapsed;
        var available = WidgetStack.ActualWidth;
        // Before WidgetStack has a usable width, the page width minus 96 is used, with a floor of
        // 320. If the page itself is 240 px or narrower, 1080 is used.
        if (available < 160) available = ActualWidth > 240 ? Math.Max(320, ActualWidth - 96) : 1080;
        var columns = WidgetColumnCount(available);
        _widgetColumns = columns;
        // Layouts whose id HomeWidgets.Find cannot resolve are dropped silently, and order is
        // kept.
        var entries = _widgetLayouts
            .Select(layout => (Layout: layout, Def: HomeWidgets.Find(layout.Id)))
            .Where(x => x.Def != null)
            .Select(x => (Def: x.Def!, Layout: x.Layout))
            .ToList();

        // Greedy packing: a card that does not fit in a non-empty row starts a new row, and a row
        // is closed as soon as it is full. For example, with four columns, spans of 2, 2 and 1
        // columns give a full first row and a second row holding the last card.
        var rowWidth = columns * WidgetUnitsPerColumn;
        var rows = new List<List<(HomeWidgetDefinition Def, HomeWidgetLayout Layout, int Span)>>();
        var current = new List<(HomeWidgetDefinition Def, HomeWidgetLayout Layout, int Span)>();
        var used = 0;
        foreach (var item in entries)
        {
            var def = item.Def;
            var layout = item.Layout;
            var span = WidgetUnits(layout, columns);
            if (used > 0 && used + span > rowWidth)
            {
                rows.Add(current);
                current = new List<(HomeWidgetDefinition Def, HomeWidgetLayout Layout, int Span)>();
                used = 0;
            }
            current.Add((def, layout, span));
            used += span;
            if (used >= rowWidth)
            {
                rows.Add(current);
                current = new List<(HomeWidgetDefinition Def, HomeWidgetLayout Layout, int Span)>();
                used = 0;
            }
        }
        if (current.Count > 0) rows.Add(current);

        // Each row is its own left-aligned grid, as wide as the share of the row it fills. A
        // half-filled last row at 1200 px available is 600 px wide, so unit widths match those of
        // full rows.
        for (var rowIndex = 0; rowIndex < rows.Count; rowIndex++)
        {
            var rowItems = rows[rowIndex];
            var isLastRow = rowIndex == rows.Count - 1;
            var filled = rowItems.Sum(x => x.Span);
            var renderedSpan = Math.Max(1, filled);
            var rowGrid = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Left,
                Width = Math.Max(0, available * renderedSpan / rowWidth)
            };
            rowGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            // One star column per unit, so a card's column span equals its unit count.
            for (var fill = 0; fill < renderedSpan; fill++)
                rowGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var column = 0;
            for (var cardIndex = 0; cardIndex < rowItems.Count; cardIndex++)
            {
                var item = rowItems[cardIndex];
                // The first, last and last-row flags decide gutters and the instrument rule
                // between cards.
                var card = BuildWidgetCard(item.Def, item.Layout, item.Span, cardIndex == 0, cardIndex == rowItems.Count - 1, isLastRow);
                Grid.SetColumn(card, column);
                Grid.SetColumnSpan(card, item.Span);
                rowGrid.Children.Add(card);
                column += item.Span;
            }
            WidgetStack.Children.Add(rowGrid);
        }

    }

    /// <summary>
    /// Variant G always has 1 column and H has 4 or 2. E gives 2 at 720 px or more; below that it
    /// falls through to the default ladder, so 800 px gives 3 in the default case, 600 px gives 2
    /// and 400 px gives 1.
    /// </summary>
    private int WidgetColumnCount(double width) => _homeVariant switch
    {
        "G" => 1,
        "H" => width >= 900 ? 4 : 2,
        "E" when width >= 720 => 2,
        _ => width >= 1040 ? 4 : width >= 760 ? 3 : width >= 480 ? 2 : 1
    };

    /// <summary>
    /// Large fills every column, Wide takes up to 3, Medium up to 2, and any other size takes 1.
    /// </summary>
    private static int WidgetSpan(HomeWidgetSize size, int columns) => size switch
    {
        HomeWidgetSize.Large => columns,
        HomeWidgetSize.Wide => Math.Min(3, columns),
        HomeWidgetSize.Medium => Math.Min(2, columns),
        _ => 1
    };

    /// <summary>
    /// An explicit WidthColumns wins over Size and allows half columns. The result is rounded away
    /// from zero into units, then kept between 6 units and the full row, so a card never overflows
    /// its row.
    /// </summary>
    private static int WidgetUnits(HomeWidgetLayout layout, int columns)
    {
        var total = Math.Max(1, columns) * WidgetUnitsPerColumn;
        if (layout.WidthColumns > 0)
        {
            var clamped = Math.Clamp(layout.WidthColumns, 0.5, columns);
            var rounded = (int)Math.Round(clamped * WidgetUnitsPerColumn, MidpointRounding.AwayFromZero);
            return Math.Clamp(rounded, 6, total);
        }
        return Math.Clamp(WidgetSpan(layout.Size, columns) * WidgetUnitsPerColumn, 6, total);
    }

    /// <summary>
    /// Unlike WidgetUnits, an explicit width here is capped at 4 rather than at the current column
    /// count.
    /// </summary>
    private static double WidgetWidthColumns(HomeWidgetLayout layout, int columns) =>
        layout.WidthColumns > 0
            ? Math.Clamp(layout.WidthColumns, 0.5, 4)
            : WidgetSpan(layout.Size, Math.Max(1, columns));

    /// <summary>
    /// An explicit pixel height is kept within 148–460; otherwise the preset height is used.
    /// </summary>
    private static double WidgetHeightPx(HomeWidgetLayout layout) =>
        layout.HeightPx > 0 ? Math.Clamp(layout.HeightPx, 148, 460) : WidgetHeight(layout.Height);

    /// <summary>
    /// Any height not matched earlier, including ExtraTall, maps to 284.
    /// </summary>
    private static double WidgetHeight(HomeWidgetHeight height) => height switch
    {
        HomeWidgetHeight.Compact => 166,
        HomeWidgetHeight.Regular => 196,
        HomeWidgetHeight.Tall => 238,
        _ => 284
    };

    /// <summary>
    /// Gives the display label for each preset; values not matched earlier get the tallest preset's
    /// label.
    /// </summary>
    private static string WidgetHeightName(HomeWidgetHeight height) => height switch
    {
        HomeWidgetHeight.Compact => "紧凑",
        HomeWidgetHeight.Regular => "标准",
        HomeWidgetHeight.Tall => "加高",
        _ => "超高"
    };

    /// <summary>
    /// Ties go to the shorter preset because each test uses &lt;=. For example, 181 is 15 from both
    /// 166 and 196 and returns Compact, and 261 is 23 from both 238 and 284 and returns Tall.
    /// </summary>
    private static HomeWidgetHeight NearestWidgetHeight(double height)
    {
        var compact = Math.Abs(height - WidgetHeight(HomeWidgetHeight.Compact));
        var regular = Math.Abs(height - WidgetHeight(HomeWidgetHeight.Regular));
        var tall = Math.Abs(height - WidgetHeight(HomeWidgetHeight.Tall));
        var extra = Math.Abs(height - WidgetHeight(HomeWidgetHeight.ExtraTall));
        if (compact <= regular && compact <= tall && compact <= extra) return HomeWidgetHeight.Compact;
        if (regular <= tall && regular <= extra) return HomeWidgetHeight.Regular;
        return tall <= extra ? HomeWidgetHeight.Tall : HomeWidgetHeight.ExtraTall;
    }

    private Grid BuildWidgetCard(HomeWidgetDefinition def, HomeWidgetLayout layout, int span, bool firstInRow, bool lastInRow, bool lastRow)
    {
        var instrument = _homeVariant == "D";
        var quickAction = IsQuickAction(def.Id);
        // A featured module is a non-quick-action card, other than vitals, at least 230 px tall,
        // spanning the whole row, in a layout of at least three columns.
        var featuredModule = !quickAction && WidgetHeightPx(layout) >= 230
            && span >= _widgetColumns * WidgetUnitsPerColumn && _widgetColumns >= 3
            && def.Id != "system-vitals";
        // Vitals is always 350 px. Other cards lose 10 px in variant E with a 140 floor, so
        // Regular 196 becomes 186. Variants G and H use fixed heights.
        var outerHeight = def.Id == "system-vitals" ? 350 : WidgetHeightPx(layout);
        if (_homeVariant == "E" && def.Id != "system-vitals") outerHeight = Math.Max(140, outerHeight - 10);
        if (_homeVariant == "G" && def.Id != "system-vitals") outerHeight = 180;
        if (_homeVariant == "H" && def.Id != "system-vitals") outerHeight = 146;
        var editorOnly = def.Id == "quick-dock";
        // In edit mode the button neither takes hits nor focus, so clicks cannot navigate while
        // the cards are being edited.
        var tileButton = new Button
        {
            Style = (Style)FindResource(def.Id == "system-vitals"
                ? "QuickInstrumentButton"
                : instrument
                    ? "QuickTileFlat"
                    : featuredModule
                        ? "QuickFeatureButton"
                        : "QuickTileButton"),
            Height = double.NaN,
            Margin = new Thickness(0),
            Tag = def.Id,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = !_widgetEditMode,
            Focusable = !_widgetEditMode
        };
        // Clicking navigates the host to the definition's page index.
        tileButton.Click += (_, _) => _host.GoTo(def.PageIndex);

        var body = new Grid();
        body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        body.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        if (featuredModule) body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // The header is built for every card but only attached when the card is not the vitals
        // card.
        var header = BuildWidgetHeader(def, featuredModule ? 52 : 40, featuredModule);
        if (def.Id != "system-vitals")
        {
            Grid.SetRow(header, 0);
            body.Children.Add(header);
        }

        var content = BuildWidgetBody(def, layout, featuredModule, out var refs);
        Grid.SetRow(content, 1);
        body.Children.Add(content);
        // Refs are keyed by id, so a repeated id keeps only the last card's refs.
        _widgetRefs[def.Id] = refs;

        UIElement cardContent;
        // The extra footer row exists only for featured modules, and the dock and quick actions
        // never get one.
        if (featuredModule && !editorOnly && !quickAction)
        {
            var footer = BuildFeaturedFooter(def);
            Grid.SetRow(footer, 2);
            body.Children.Add(footer);
        }

        if (editorOnly)
        {
            // Dock editor is not a module tile. It keeps bespoke parent arbitration and does
            // not borrow FeatureButton padding/height contracts.
            body.Margin = new Thickness(18, 15, 18, 14);
            var dock = new Border
            {
                CornerRadius = new CornerRadius(13),
                BorderThickness = new Thickness(1),
                Child = body,
                Cursor = System.Windows.Input.Cursors.Arrow
            };
            // Resource references follow theme changes, and hovering swaps the border to the
            // accent brush until the mouse leaves.
            dock.SetResourceReference(Border.BackgroundProperty, "CardFill");
            dock.SetResourceReference(Border.BorderBrushProperty, "CardLine");
            dock.MouseEnter += (_, _) => dock.SetResourceReference(Border.BorderBrushProperty, "Accent");
            dock.MouseLeave += (_, _) => dock.SetResourceReference(Border.BorderBrushProperty, "CardLine");
            cardContent = dock;
        }
        else
        {
            tileButton.Content = body;
            cardContent = tileButton;
        }

        // The instrument variant adds 22 px and drops the gutters. Other cards use
        // WidgetUnitsPerColumn as a right and bottom gutter in pixels, except for the last card in
        // a row and cards in the last row.
        var card = new Grid
        {
            Height = instrument ? outerHeight + 22 : outerHeight,
            Margin = instrument ? new Thickness(0) : new Thickness(0, 0, lastInRow ? 0 : WidgetUnitsPerColumn, lastRow ? 0 : WidgetUnitsPerColumn),
            Tag = def.Id,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Top,
            ClipToBounds = false
        };
        if (instrument && !firstInRow)
            // The rack carries ONE rule between cards (shared-contour sense) instead of
            // three stacked borders per card.
            card.Children.Add(new Border
            {
                BorderBrush = (Brush)FindResource("Line"),
                BorderThickness = new Thickness(1, 0, 0, 0),
                Margin = new Thickness(0, 12, 0, 10),
                HorizontalAlignment = HorizontalAlignment.Left,
                IsHitTestVisible = false
            });
        card.Children.Add(cardContent);
        // The edit chrome is added last, so it sits above the card content.
        if (_widgetEditMode)
            card.Children.Add(BuildWidgetEditChrome(def, layout, card));
        // _widgetHosts receives cards in build order, row by row.
        _widgetHosts.Add(card);
        return card;
    }

    /// <summary>
    /// The gauge style comes from the OBTETEC_GAUGE_VARIANT environment variable, trimmed and
    /// lower-cased; an unset or unknown value gives FerrariClusterWidget.
    /// </summary>
    private static IGaugeCluster CreateGaugeCluster() =>
        (Environment.GetEnvironmentVariable("OBTETEC_GAUGE_VARIANT")?.Trim().ToLowerInvariant()) switch
        {
            "ring" => new TripleClusterWidget(),
            "strip" => new StripClusterWidget(),
            "halo" => new HaloClusterWidget(),
            _ => new FerrariClusterWidget(),
        };
}
