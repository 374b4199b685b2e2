/*
 * Restyles the home page in place into one of three alternative layouts by changing the
 * properties, parents and grid placement of elements declared in the page's XAML. The
 * console-strip variant overlays the cruise card as a bar across the bottom of the aurora card.
 * The split-workbench variant moves the existing sections into a two-rail grid. The gallery
 * variant re-centres the header band. Each variant assumes the elements still sit where the XAML
 * puts them, so the variants are written to run on a fresh page and not to be combined. Every call
 * that reaches the word row appends a new separator and label, so running a variant twice adds
 * them twice. BuildRailModulesHeader serves only the split variant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtetec.Controls;

namespace Obtetec.Views;

public partial class HomePage
{
    private void ApplyConsoleStripVariant()
    {
        // Clearing Style first stops the style's setters from outranking or restoring the local
        // values assigned below, since local values win only for properties the code actually
        // sets.
        Brush line = (Brush)FindResource("Line");
        HeadBand.Style = null;
        HeadBand.Background = Brushes.Transparent;
        HeadBand.BorderBrush = line;
        HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
        HeadBand.CornerRadius = new CornerRadius(0);
        HeadBand.Padding = new Thickness(0, 4, 0, 8);
        HeadBand.Height = 72;
        HeadBand.Margin = new Thickness(0, 0, 0, 10);

        // The separator and label are appended after whatever the word row already holds, so they
        // sit to the right of the wordmark.
        if (Wordmark.Parent is StackPanel wordRow)
        {
            wordRow.Margin = new Thickness(0);
            wordRow.Children.Add(new Border
            {
                Width = 1,
                Height = 18,
                Background = line,
                Margin = new Thickness(14, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            wordRow.Children.Add(new TextBlock
            {
                Text = "03 / OVERVIEW",
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                FontSize = 9,
                Foreground = (Brush)FindResource("Accent"),
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // With a single star column, both cards land in the same cell. The z-index of 2 draws the
        // cruise card over the aurora card, turning it into an overlay rather than a neighbouring
        // column.
        AuroraRow.ColumnDefinitions.Clear();
        AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AuroraRow.Height = 250;
        Grid.SetColumn(AuroraCard, 0);
        Grid.SetColumnSpan(AuroraCard, 1);
        Grid.SetColumn(CruiseCard, 0);
        Grid.SetColumnSpan(CruiseCard, 1);
        Panel.SetZIndex(AuroraCard, 0);
        Panel.SetZIndex(CruiseCard, 2);
        AuroraCard.Style = null;
        AuroraCard.Background = Brushes.Transparent;
        AuroraCard.BorderThickness = new Thickness(0);
        AuroraCard.CornerRadius = new CornerRadius(0);
        AuroraCard.Opacity = 1;
        // Zero radii square off the aurora clip so it matches the square-cornered card and band.
        AuroraGeo.RadiusX = 0;
        AuroraGeo.RadiusY = 0;
        Flow.Height = 250;
        AuroraCrownLabel.Visibility = Visibility.Collapsed;

        // The card's inner grid is rebuilt as one row of three columns: badge (auto), text stack
        // (star), lever (auto). The badge and stack are captured before Clear because Clear
        // detaches them. They can then be re-added without a second-parent error.
        if (CruiseCard.Child is Grid content)
        {
            // Only the first Grid and the first StackPanel child are kept. Any other children are
            // dropped by Clear and not restored.
            var oldBadge = content.Children.OfType<Grid>().FirstOrDefault();
            var oldStack = content.Children.OfType<StackPanel>().FirstOrDefault();
            content.Children.Clear();
            content.RowDefinitions.Clear();
            content.ColumnDefinitions.Clear();
            content.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            if (oldBadge != null)
            {
                oldBadge.Width = 112;
                oldBadge.Margin = new Thickness(0, 0, 10, 0);
                oldBadge.VerticalAlignment = VerticalAlignment.Center;
                content.Children.Add(oldBadge);
                Grid.SetColumn(oldBadge, 0);
            }

            if (oldStack != null)
            {
                // Turning the stack horizontal puts game, rule, target and foot text on one line.
                // The MaxWidth caps (220, 300, 260) plus ellipsis trimming keep that line inside
                // the 66-pixel-high strip instead of growing the card.
                oldStack.Orientation = Orientation.Horizontal;
                oldStack.VerticalAlignment = VerticalAlignment.Center;
                oldStack.Margin = new Thickness(0);
                CruiseGame.FontSize = 16;
                CruiseGame.Margin = new Thickness(0, 0, 12, 0);
                CruiseGame.TextWrapping = TextWrapping.NoWrap;
                CruiseGame.TextTrimming = TextTrimming.CharacterEllipsis;
                CruiseGame.MaxWidth = 220;
                // The first Border inside the stack is treated as the divider between game and
                // target and is narrowed to a 2×22 vertical rule.
                if (oldStack.Children.OfType<Border>().FirstOrDefault() is Border rule)
                {
                    rule.Width = 2;
                    rule.Height = 22;
                    rule.Margin = new Thickness(0, 0, 12, 0);
                    rule.VerticalAlignment = VerticalAlignment.Center;
                }
                CruiseTarget.FontSize = 10.5;
                CruiseTarget.Margin = new Thickness(0, 0, 12, 0);
                CruiseTarget.MaxWidth = 300;
                CruiseFoot.Visibility = Visibility.Visible;
                CruiseFoot.FontSize = 9.5;
                CruiseFoot.Margin = new Thickness(12, 0, 0, 0);
                CruiseFoot.MaxWidth = 260;
                CruiseFoot.TextTrimming = TextTrimming.CharacterEllipsis;
                CruiseDesk.Visibility = Visibility.Collapsed;
                content.Children.Add(oldStack);
                Grid.SetColumn(oldStack, 1);
            }

            CruiseLever.VerticalAlignment = VerticalAlignment.Center;
            CruiseLever.HorizontalAlignment = HorizontalAlignment.Right;
            CruiseLever.Margin = new Thickness(12, 0, 0, 0);
            // The lever goes into the auto column at the right edge, after the stack's star column
            // has absorbed the spare width.
            content.Children.Add(CruiseLever);
            Grid.SetColumn(CruiseLever, 2);
        }

        // A vertical gradient from alpha 214 at the top to 247 at the bottom, both on the same
        // dark colour. The strip therefore gets slightly more opaque toward the page bottom while
        // some aurora shows through its upper edge.
        var brush = new LinearGradientBrush
        {
            StartPoint = new Point(0, 0),
            EndPoint = new Point(0, 1)
        };
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(214, 18, 10, 20), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(247, 18, 10, 20), 1.0));
        CruiseCard.Style = null;
        CruiseCard.Background = brush;
        CruiseCard.BorderBrush = line;
        CruiseCard.BorderThickness = new Thickness(0, 1, 0, 0);
        CruiseCard.CornerRadius = new CornerRadius(0);
        CruiseCard.Padding = new Thickness(16, 8, 16, 8);
        // NaN width means auto, so with Stretch the strip spans the full aurora width. Bottom
        // alignment with height 66 inside the 250-pixel row leaves the upper 184 pixels of aurora
        // uncovered.
        CruiseCard.Width = double.NaN;
        CruiseCard.Height = 66;
        CruiseCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        CruiseCard.VerticalAlignment = VerticalAlignment.Bottom;
        CruiseCard.Margin = new Thickness(0);

        VitalsCard.Style = null;
        // Alpha 28 of black gives the vitals card only a faint shade; the horizontal top and
        // bottom lines replace the card border.
        VitalsCard.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(28, 0, 0, 0));
        VitalsCard.BorderBrush = line;
        VitalsCard.BorderThickness = new Thickness(0, 1, 0, 1);
        VitalsCard.CornerRadius = new CornerRadius(0);
        VitalsCard.Padding = new Thickness(0, 6, 0, 0);
    }

    private void ApplySplitWorkbenchVariant()
    {
        Brush line = (Brush)FindResource("Line");
        Brush soft = (Brush)FindResource("InkSoft");
        _ = (Brush)FindResource("CardFill");
        _ = (Brush)FindResource("CardLine");

        HeadBand.Style = null;
        HeadBand.Background = Brushes.Transparent;
        HeadBand.BorderBrush = line;
        HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
        HeadBand.CornerRadius = new CornerRadius(0);
        HeadBand.Padding = new Thickness(0, 4, 0, 8);
        HeadBand.Height = 82;
        HeadBand.Margin = new Thickness(0, 0, 0, 10);
        if (Wordmark.Parent is StackPanel wordRow)
        {
            wordRow.Margin = new Thickness(0);
            wordRow.Children.Add(new Border
            {
                Width = 1,
                Height = 18,
                Background = line,
                Margin = new Thickness(14, 0, 12, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            wordRow.Children.Add(new TextBlock
            {
                Text = "WORKBENCH / 03",
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                FontSize = 9,
                Foreground = soft,
                VerticalAlignment = VerticalAlignment.Center
            });
        }

        // Columns are star, 18 and 340 pixels. The left data rail takes all width left over after
        // the 18-pixel gutter and the fixed 340-pixel control rail.
        var workbench = new Grid
        {
            Margin = new Thickness(0, 4, 0, 0)
        };
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        workbench.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });

        var dataRail = new StackPanel { Margin = new Thickness(0) };
        var controlRail = new StackPanel { Margin = new Thickness(0) };
        Grid.SetColumn(dataRail, 0);
        Grid.SetColumn(controlRail, 2);
        workbench.Children.Add(dataRail);
        workbench.Children.Add(controlRail);

        // Each element is detached from its current parent before being added to a rail, because a
        // WPF element can have only one parent and adding it elsewhere while still attached
        // throws. The cruise card lives inside AuroraRow, so it is removed from there, not from
        // PageStack.
        AuroraRow.Children.Remove(CruiseCard);
        PageStack.Children.Remove(AuroraLabelRow);
        PageStack.Children.Remove(AuroraRow);
        PageStack.Children.Remove(VitalsSection);
        PageStack.Children.Remove(ModulesHeader);
        PageStack.Children.Remove(WidgetStack);

        AuroraLabelRow.Margin = new Thickness(0);
        // AuroraRow now holds only the aurora card, so its columns collapse to one and the card is
        // reset to column 0 with span 1. Otherwise it could keep a column index from the original
        // layout.
        AuroraRow.ColumnDefinitions.Clear();
        AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // Row and flow heights are both set to 520 so the flow content fills the taller card
        // exactly.
        AuroraRow.Height = 520;
        AuroraRow.Margin = new Thickness(0, 4, 0, 0);
        Grid.SetColumn(AuroraCard, 0);
        Grid.SetColumnSpan(AuroraCard, 1);
        AuroraCard.Style = (Style)FindResource("CardFlat");
        AuroraCard.Opacity = 1;
        AuroraGeo.RadiusX = 13;
        AuroraGeo.RadiusY = 13;
        Flow.Height = 520;
        AuroraCrownLabel.Visibility = Visibility.Visible;

        VitalsSection.Margin = new Thickness(0, 10, 0, 0);
        VitalsCard.Style = (Style)FindResource("CardFlat");
        VitalsCard.CornerRadius = new CornerRadius(14);
        VitalsCard.Padding = new Thickness(0);
        // NaN lets the vitals card size to the data rail instead of keeping any fixed width.
        VitalsCard.Width = double.NaN;

        dataRail.Children.Add(AuroraLabelRow);
        dataRail.Children.Add(AuroraRow);
        dataRail.Children.Add(VitalsSection);

        // The cruise card takes the flat card style back after sitting in AuroraRow and gets a
        // fixed 204-pixel height at the top of the control rail.
        CruiseCard.Style = (Style)FindResource("CardFlat");
        CruiseCard.Width = double.NaN;
        CruiseCard.Height = 204;
        CruiseCard.HorizontalAlignment = HorizontalAlignment.Stretch;
        CruiseCard.VerticalAlignment = VerticalAlignment.Top;
        CruiseCard.Margin = new Thickness(0);

        var railModulesHeader = BuildRailModulesHeader();

        controlRail.Children.Add(CruiseCard);
        controlRail.Children.Add(railModulesHeader);
        WidgetStack.Margin = new Thickness(0);
        controlRail.Children.Add(WidgetStack);
        // The original modules header stays in PageStack but is hidden, because the rail header
        // built by BuildRailModulesHeader replaces it. That method also moves the preset and edit
        // buttons out of wherever they sat.
        ModulesHeader.Visibility = Visibility.Collapsed;

        // Both width-source fields are pointed at the new rails in place of whatever they
        // referenced before.
        _vitalsWidthSource = dataRail;
        _widgetWidthSource = controlRail;

        // The workbench is inserted directly below the head band. If the head band were not in
        // PageStack, IndexOf would return -1 and the workbench would go in at index 0.
        int bandIndex = PageStack.Children.IndexOf(HeadBand);
        PageStack.Children.Insert(bandIndex + 1, workbench);
    }

    private void ApplyGalleryVariant()
    {
        Brush line = (Brush)FindResource("Line");
        Brush soft = (Brush)FindResource("InkSoft");
        Brush faint = (Brush)FindResource("InkFaint");

        HeadBand.Style = null;
        HeadBand.Background = Brushes.Transparent;
        HeadBand.BorderBrush = line;
        HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
        HeadBand.CornerRadius = new CornerRadius(0);
        HeadBand.Padding = new Thickness(0, 6, 0, 10);
        HeadBand.Height = 84;
        HeadBand.Margin = new Thickness(0, 0, 0, 12);
        // Star, auto and star columns keep the middle column centred in the band however wide the
        // side contents are. The wordmark row goes in the middle, the existing meta stack on the
        // right, and a new meta stack on the left.
        if (HeadBand.Child is Grid bandGrid)
        {
            bandGrid.ColumnDefinitions.Clear();
            bandGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            bandGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            bandGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // WmStage spans all three columns and is centred, with an 18-pixel top margin that
            // places it below the centred word row.
            Grid.SetColumnSpan(WmStage, 3);
            WmStage.HorizontalAlignment = HorizontalAlignment.Center;
            WmStage.Margin = new Thickness(0, 18, 0, 0);

            if (Wordmark.Parent is StackPanel wordRow)
            {
                Grid.SetColumn(wordRow, 1);
                wordRow.HorizontalAlignment = HorizontalAlignment.Center;
                wordRow.Margin = new Thickness(0);
                // The right-hand meta is the last StackPanel in the band grid other than the word
                // row. If there is none, only the new left meta is placed.
                if (bandGrid.Children.OfType<StackPanel>().LastOrDefault(s => s != wordRow) is StackPanel rightMeta)
                {
                    Grid.SetColumn(rightMeta, 2);
                    rightMeta.HorizontalAlignment = HorizontalAlignment.Right;
                }
                var leftMeta = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Left
                };
                leftMeta.Children.Add(new TextBlock
                {
                    Text = "GALLERY / 04",
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                    FontSize = 9.5,
                    Foreground = soft
                });
                leftMeta.Children.Add(new TextBlock
                {
                    Text = "LOCAL TELEMETRY · READ ONLY",
                    FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                    FontSize = 8,
                    Foreground = faint,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                bandGrid.Children.Add(leftMeta);
                Grid.SetColumn(leftMeta, 0);
            }
        }

        // Unlike the other variants, the gallery keeps AuroraRow's column layout and card
        // placement. It only raises the aurora and flow heights to 300.
        AuroraRow.Height = 300;
        Flow.Height = 300;
        AuroraCard.Opacity = 1;
        AuroraGeo.RadiusX = 13;
        AuroraGeo.RadiusY = 13;
        AuroraCrownLabel.Visibility = Visibility.Visible;

        // The cruise card is set to the same 300-pixel height as the aurora row so the two stand
        // level side by side.
        CruiseCard.Height = 300;
        CruiseCard.VerticalAlignment = VerticalAlignment.Stretch;
        VitalsSection.Margin = new Thickness(0, 12, 2, 0);
        VitalsCard.Style = (Style)FindResource("CardFlat");
        VitalsCard.CornerRadius = new CornerRadius(14);
        VitalsCard.Padding = new Thickness(0);
    }

    /// <summary>
    /// Builds a 34-pixel header: a label in a star column and an auto column holding the widget
    /// preset and edit buttons. The buttons are placed right-aligned in that order, left to right.
    /// </summary>
    private Grid BuildRailModulesHeader()
    {
        var header = new Grid
        {
            Height = 34,
            Margin = new Thickness(0, 10, 0, 4)
        };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        header.Children.Add(new TextBlock
        {
            Text = "系统模块 / MODULES",
            FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
            FontSize = 10.5,
            Foreground = (Brush)FindResource("InkSoft"),
            VerticalAlignment = VerticalAlignment.Center
        });

        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center
        };
        Grid.SetColumn(actions, 1);

        // Each button is detached from its current panel before being added to the header, since
        // it can belong to only one parent. The detach happens only when that parent is a Panel.
        // Padding, font size and a 4-pixel left gap are shrunk to fit the compact header.
        foreach (var button in new[] { WidgetPresetButton, WidgetEditButton })
        {
            if (button.Parent is Panel oldParent)
                oldParent.Children.Remove(button);
            button.Padding = new Thickness(8, 3, 8, 3);
            button.FontSize = 10;
            button.Margin = new Thickness(4, 0, 0, 0);
            actions.Children.Add(button);
        }

        header.Children.Add(actions);
        return header;
    }
}
