/*
 * Reads CPU, memory, clock, GPU, network and process metrics and pushes them into this page's text
 * blocks, bars, sparklines and the Flow control; the rest of the file rebuilds the widget grid and
 * restyles existing named elements into alternative layouts. SampleAsync runs each blocking probe
 * through Task.Run and then updates controls after the await, so it must start on the UI thread.
 * It caches the last GPU reading in _lastGpu, which ApplyGpuFast later adjusts with a cheaper
 * utilisation probe and which calls with withGpu set to false display again. Each Apply…Variant
 * method sets Style to null before assigning brushes, borders and margins by hand.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtetec.Controls;
using Obtetec.Core;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// withGpu decides whether the heavier GPU stats and adapter list are re-read; when false,
        /// the cached _lastGpu from an earlier call is shown again.
        /// </summary>
        private async Task SampleAsync(bool withGpu = true)
        {
            // A call made while another is still awaiting returns at once instead of interleaving
            // its control updates with the first.
            if (_sampling) return;
            _sampling = true;
            try
            {
                // CPU and memory are read in a single thread-pool hop and deconstructed into a
                // nested tuple.
                var (cpu, (totalMb, usedMb, memPct)) = await Task.Run(() => (Hardware.CpuUsage(), Hardware.Memory()));
                // A negative CPU value means no reading; one retry follows after 500 ms, and if
                // that also fails the text, bar and history keep their old values.
                if (cpu < 0)
                {
                    await Task.Delay(500);
                    cpu = await Task.Run(() => Hardware.CpuUsage());
                }
                if (cpu >= 0)
                {
                    CpuPct.Text = cpu.ToString();
                    CpuBar.Value = cpu;
                    PushSpark(_cpuHist, cpu);
                }
                // The sparkline is redrawn even when no new point was pushed.
                DrawSpark(CpuSpark, _cpuHist);

                MemPct.Text = memPct.ToString();
                MemBar.Value = memPct;
                MemUsed.Text = Localization.T("已用 {0} / {1}", FormatGb(usedMb), FormatGb(totalMb));
                // Free memory is derived, not read: 16384 MB total minus 9216 MB used gives 7168
                // MB, shown as "7.0 GB".
                MemFree.Text = Localization.T("可用 {0}", FormatGb(totalMb - usedMb));
                PushSpark(_memHist, memPct);
                DrawSpark(MemSpark, _memHist);

                // Both clocks are read together; the CPU value is a double and is rounded to an
                // int, and _clusterCpuMhz is given the same value.
                var (cpuMhz, gpuMhz) = await Task.Run(() => (Hardware.CpuEffectiveMhz(), NvmlApi.ReadGraphicsClockMhz()));
                if (cpuMhz > 0)
                {
                    _liveCpuMhz = (int)Math.Round(cpuMhz);
                    _clusterCpuMhz = _liveCpuMhz;
                }
                // When the direct clock read gives 0 or less, the core clock from _lastGpu is
                // used; that object is refreshed only below, so the value comes from the previous
                // full sample.
                if (gpuMhz > 0) _liveGpuMhz = gpuMhz;
                else if (_lastGpu != null && _lastGpu.Available) _liveGpuMhz = _lastGpu.CoreMhz;

                if (withGpu)
                {
                    _lastGpu = await Task.Run(() => Hardware.NvidiaStats());
                    _adapters = await Task.Run(() => GpuSpoof.List());
                    // The adapter list is refreshed together with the stats before the fallback is
                    // drawn.
                    DrawGpuFallback();
                }

                // From here the cached stats are used whether or not they were just refreshed.
                Hardware.GpuStats? gpu = _lastGpu;
                double gpuPct = 0;
                // Only an available GPU updates the readouts and adds a history point; otherwise
                // dashes and a zero bar are shown.
                if (gpu != null && gpu.Available)
                {
                    GpuPct.Text = gpu.Util.ToString();
                    GpuBar.Value = gpu.Util;
                    GpuTemp.Text = gpu.TempC + " °C";
                    GpuVram.Text = Localization.T("显存 {0} / {1}", FormatGb(gpu.MemUsedMb), FormatGb(gpu.MemTotalMb));
                    gpuPct = gpu.Util;
                    PushSpark(_gpuHist, gpuPct);
                }
                else
                {
                    GpuPct.Text = "—";
                    GpuBar.Value = 0;
                    GpuTemp.Text = "—";
                    DrawGpuFallback();
                }
                DrawSpark(GpuSpark, _gpuHist);

                double vramPct = 0;
                double tempC = 0;
                if (gpu != null && gpu.Available)
                {
                    tempC = gpu.TempC;
                    // The percentage is computed only when the total is positive, so a zero total
                    // gives 0 instead of a division by zero; 3072 of 8192 MB gives 37.5.
                    if (gpu.MemTotalMb > 0) vramPct = gpu.MemUsedMb * 100.0 / gpu.MemTotalMb;
                }

                double net = await Task.Run(() => LiveMetrics.NetMbPerSec());
                // The process count is taken on the current thread, not through Task.Run.
                int procs = LiveMetrics.ProcessCount();
                _liveNet = net;
                _liveProcs = procs;
                // A failed CPU reading is passed as 0, so Flow never receives the negative marker.
                Flow.SetMetrics(cpu >= 0 ? cpu : 0, memPct, gpuPct, vramPct, tempC, net, procs);
                // The clock shows local time in 24-hour format.
                ClockText.Text = DateTime.Now.ToString("HH:mm:ss");
            }
            catch { }
            finally
            {
                // Runs after any exception the empty catch swallows as well, so one failed sample
                // never blocks later ones.
                _sampling = false;
            }
        }

        /// <summary>
        /// Values of 1024 MB or more become gigabytes with one decimal: 1536 gives "1.5 GB", 1023
        /// gives "1023 MB"; the decimal separator follows the current culture.
        /// </summary>
        private static string FormatGb(long mb) => mb >= 1024 ? (mb / 1024.0).ToString("0.0") + " GB" : mb + " MB";

        /// <summary>
        /// The task is discarded; exceptions inside SampleAsync are swallowed by its own catch.
        /// </summary>
        private void Refresh_Click(object sender, RoutedEventArgs e) => _ = SampleAsync(true);

        /// <summary>
        /// Updates GPU utilisation between full samples, only when the last full sample found an
        /// available GPU. The rounded value is written back into _lastGpu.Util, so a later
        /// SampleAsync without withGpu shows it; a reading of 41.6 rounds to 42 and, if 42 is
        /// already stored, returns without pushing a duplicate history point or redrawing.
        /// </summary>
        private void ApplyGpuFast()
        {
            if (_lastGpu == null || !_lastGpu.Available) return;
            double pct = Hardware.GpuEngineUtil();
            // A negative value means the fast probe produced no reading.
            if (pct < 0) return;
            if (Hardware.GpuLogEnabled) Hardware.GpuLog($"fast={pct:0.0}");
            int util = (int)Math.Round(pct);
            if (util == _lastGpu.Util) return;
            _lastGpu.Util = util;
            GpuPct.Text = util.ToString();
            GpuBar.Value = util;
            PushSpark(_gpuHist, util);
            DrawSpark(GpuSpark, _gpuHist);
        }
        /// <summary>
        /// Layouts are loaded before the grid is rebuilt, and the forced refresh fills the new
        /// widgets at once instead of waiting for the next live update.
        /// </summary>
        private void BuildWidgets()
        {
            _widgetLayouts = HomeWidgets.LoadLayouts();
            RebuildWidgetLayout();
            RefreshWidgetsLive(force: true);
        }

        private void OnWidgetStackSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Ignores the zero width seen before layout and any change while a widget resize is
            // under way, so the grid is not rebuilt mid-resize.
            if (e.NewSize.Width <= 0 || _resizeWidgetId != null) return;
            int columns = WidgetColumnCount(e.NewSize.Width);
            // Rebuilds only when the column count changes, not on every width change.
            if (columns == _widgetColumns) return;
            _widgetColumns = columns;
            RebuildWidgetLayout();
        }

        /// <summary>
        /// Strips the vitals card's chrome, hides its label row and moves the vitals section above
        /// the Aurora area, with the wings control hidden.
        /// </summary>
        private void ApplyInstrumentFirstVariant()
        {
            VitalsCard.Style = null;
            VitalsCard.Background = Brushes.Transparent;
            VitalsCard.BorderBrush = Brushes.Transparent;
            VitalsCard.BorderThickness = new Thickness(0);
            VitalsCard.CornerRadius = new CornerRadius(0);
            VitalsCard.Padding = new Thickness(0);
            VitalsLabelRow.Visibility = Visibility.Collapsed;
            // The section is removed first because an element can sit in only one panel
            // collection; the anchor index is then taken after removal, so it is correct. If
            // neither anchor is found the section stays out of PageStack.
            PageStack.Children.Remove(VitalsSection);
            int at = PageStack.Children.IndexOf(AuroraLabelRow);
            // AuroraRow is the fallback anchor when AuroraLabelRow is not a direct child of
            // PageStack.
            if (at < 0) at = PageStack.Children.IndexOf(AuroraRow);
            if (at >= 0) PageStack.Children.Insert(at, VitalsSection);
            VitalsSection.Margin = new Thickness(0, 8, 2, 0);
            string wingsMode = (Environment.GetEnvironmentVariable("OBTETEC_VITALS_WINGS") ?? "").Trim();
            // An unset, empty or whitespace-only variable selects "orbit".
            VitalsWings.Mode = string.IsNullOrWhiteSpace(wingsMode) ? "orbit" : wingsMode;
            VitalsWings.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Keeps the vitals card transparent and square, with only a one-pixel top rule from the
        /// Line resource.
        /// </summary>
        private void ApplyCardlessVariant()
        {
            VitalsCard.Style = null;
            VitalsCard.Background = Brushes.Transparent;
            // FindResource throws if the key is not found in scope.
            VitalsCard.BorderBrush = (Brush)FindResource("Line");
            VitalsCard.BorderThickness = new Thickness(0, 1, 0, 0);
            VitalsCard.CornerRadius = new CornerRadius(0);
            VitalsCard.Padding = new Thickness(0, 6, 0, 0);
        }

        /// <summary>
        /// Collapses AuroraRow to one star column so both cards share the same cell; CruiseCard's
        /// higher ZIndex lays it over the right edge of AuroraCard as a 296-wide panel.
        /// </summary>
        private void ApplyUnifiedHeroVariant()
        {
            AuroraRow.ColumnDefinitions.Clear();
            AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(AuroraCard, 0); Grid.SetColumnSpan(AuroraCard, 1);
            Grid.SetColumn(CruiseCard, 0); Grid.SetColumnSpan(CruiseCard, 1);
            Panel.SetZIndex(AuroraCard, 0); Panel.SetZIndex(CruiseCard, 2);
            CruiseCard.HorizontalAlignment = HorizontalAlignment.Right;
            CruiseCard.VerticalAlignment = VerticalAlignment.Stretch;
            CruiseCard.Width = 296;
            CruiseCard.Margin = new Thickness(0);
            CruiseCard.Style = null;
            CruiseCard.Background = (Brush)FindResource("CardFill");
            CruiseCard.BorderBrush = (Brush)FindResource("CardLine");
            CruiseCard.BorderThickness = new Thickness(1, 0, 0, 0);
            // Order is top-left, top-right, bottom-right, bottom-left, so only the right corners
            // round, and the left border line marks where it overlays the Aurora card.
            CruiseCard.CornerRadius = new CornerRadius(0, 13, 13, 0);
            AuroraCrownLabel.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// Flattens the header into a band with a bottom rule, adds a divider and two caption lines
        /// beside the wordmark, and overlays the Cruise card on a transparent, square Aurora card.
        /// </summary>
        private void ApplyEditorialVariant()
        {
            Brush line = (Brush)FindResource("Line");
            Brush inkSoft = (Brush)FindResource("InkSoft");
            Brush inkFaint = (Brush)FindResource("InkFaint");

            HeadBand.Style = null;
            HeadBand.Background = Brushes.Transparent;
            HeadBand.BorderBrush = line;
            HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
            HeadBand.CornerRadius = new CornerRadius(0);
            HeadBand.Padding = new Thickness(0, 6, 0, 10);
            HeadBand.Height = 78;
            HeadBand.Margin = new Thickness(0, 0, 0, 10);
            // The header additions happen only when the wordmark sits in a StackPanel; each call
            // appends a new rule and notes block, so a second call would add a second set.
            if (Wordmark.Parent is StackPanel titleRow)
            {
                titleRow.Margin = new Thickness(0);
                Border rule = new()
                {
                    Width = 1,
                    Height = 30,
                    Background = line,
                    Margin = new Thickness(22, 0, 18, 0),
                    VerticalAlignment = VerticalAlignment.Center
                };
                StackPanel notes = new() { VerticalAlignment = VerticalAlignment.Center };
                notes.Children.Add(new TextBlock
                {
                    Text = "SYSTEM OVERVIEW / 系统总览",
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    FontSize = 9.5,
                    Foreground = inkSoft
                });
                notes.Children.Add(new TextBlock
                {
                    Text = "LOCAL TELEMETRY · READ ONLY",
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    FontSize = 8,
                    Foreground = inkFaint,
                    Margin = new Thickness(0, 3, 0, 0)
                });
                titleRow.Children.Add(rule);
                titleRow.Children.Add(notes);
            }

            AuroraRow.ColumnDefinitions.Clear();
            AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(AuroraCard, 0); Grid.SetColumnSpan(AuroraCard, 1);
            Grid.SetColumn(CruiseCard, 0); Grid.SetColumnSpan(CruiseCard, 1);
            Panel.SetZIndex(AuroraCard, 0); Panel.SetZIndex(CruiseCard, 2);

            AuroraCard.Style = null;
            AuroraCard.Background = Brushes.Transparent;
            AuroraCard.BorderThickness = new Thickness(0);
            AuroraCard.CornerRadius = new CornerRadius(0);
            AuroraCard.Opacity = 1;
            // AuroraGeo's corner radii are zeroed along with the card's own.
            AuroraGeo.RadiusX = 0;
            AuroraGeo.RadiusY = 0;

            // Horizontal gradient in one dark colour whose alpha rises from 0 at the left edge to
            // 196 at 30% and 242 at the right, so the Aurora content shows through the card's left
            // side.
            LinearGradientBrush rightWall = new()
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0)
            };
            rightWall.GradientStops.Add(new GradientStop(Color.FromArgb(0, 18, 10, 20), 0.00));
            rightWall.GradientStops.Add(new GradientStop(Color.FromArgb(196, 18, 10, 20), 0.30));
            rightWall.GradientStops.Add(new GradientStop(Color.FromArgb(242, 18, 10, 20), 1.00));
            CruiseCard.Style = null;
            CruiseCard.Background = rightWall;
            CruiseCard.BorderBrush = line;
            CruiseCard.BorderThickness = new Thickness(1, 0, 0, 0);
            CruiseCard.CornerRadius = new CornerRadius(0);
            CruiseCard.Padding = new Thickness(18, 14, 18, 14);
            CruiseCard.Width = 304;
            CruiseCard.HorizontalAlignment = HorizontalAlignment.Right;
            CruiseCard.VerticalAlignment = VerticalAlignment.Stretch;
            CruiseCard.Margin = new Thickness(0);
            AuroraCrownLabel.Visibility = Visibility.Collapsed;

            VitalsCard.Style = null;
            VitalsCard.Background = Brushes.Transparent;
            VitalsCard.BorderBrush = line;
            VitalsCard.BorderThickness = new Thickness(0, 1, 0, 1);
            VitalsCard.CornerRadius = new CornerRadius(0);
            VitalsCard.Padding = new Thickness(0, 6, 0, 0);
        }

        /// <summary>
        /// Builds a three-column header with the wordmark centred, the clock on the right and a
        /// legend on the left, then floats a shadowed Cruise card in the bottom-right corner of a
        /// 236-high Aurora area.
        /// </summary>
        private void ApplyFloatingDockVariant()
        {
            Brush line = (Brush)FindResource("Line");
            Brush lineStrong = (Brush)FindResource("LineStrong");
            Brush inkSoft = (Brush)FindResource("InkSoft");
            Brush inkFaint = (Brush)FindResource("InkFaint");
            Brush cardFill = (Brush)FindResource("CardFill");
            Brush cardLine = (Brush)FindResource("CardLine");

            HeadBand.Style = null;
            HeadBand.Background = Brushes.Transparent;
            HeadBand.BorderBrush = line;
            HeadBand.BorderThickness = new Thickness(0, 0, 0, 1);
            HeadBand.CornerRadius = new CornerRadius(0);
            HeadBand.Padding = new Thickness(0, 6, 0, 10);
            HeadBand.Height = 84;
            HeadBand.Margin = new Thickness(0, 0, 0, 12);
            // All header changes are skipped unless the band's child is a Grid.
            if (HeadBand.Child is Grid head)
            {
                head.ColumnDefinitions.Clear();
                // Star, Auto, Star splits the leftover width equally between the outer columns,
                // which keeps the middle column centred.
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                head.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

                // WmStage spans all three columns and is centred independently of them.
                Grid.SetColumnSpan(WmStage, 3);
                WmStage.HorizontalAlignment = HorizontalAlignment.Center;
                WmStage.Margin = new Thickness(0, 18, 0, 0);

                if (Wordmark.Parent is StackPanel wordRow)
                {
                    Grid.SetColumn(wordRow, 1);
                    wordRow.HorizontalAlignment = HorizontalAlignment.Center;
                    wordRow.Margin = new Thickness(0);

                    // The clock is taken as the last StackPanel child other than the wordmark row;
                    // this runs before the legend is added, so the legend cannot be picked.
                    StackPanel? clock = head.Children.OfType<StackPanel>().LastOrDefault(s => s != wordRow);
                    if (clock != null)
                    {
                        Grid.SetColumn(clock, 2);
                        clock.HorizontalAlignment = HorizontalAlignment.Right;
                    }

                    StackPanel legend = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Left };
                    legend.Children.Add(new TextBlock
                    {
                        Text = "SYSTEM / 03",
                        FontFamily = (FontFamily)FindResource("FontMono"),
                        FontSize = 9.5,
                        Foreground = inkSoft
                    });
                    legend.Children.Add(new TextBlock
                    {
                        Text = "LOCAL TELEMETRY",
                        FontFamily = (FontFamily)FindResource("FontMono"),
                        FontSize = 8,
                        Foreground = inkFaint,
                        Margin = new Thickness(0, 3, 0, 0)
                    });
                    head.Children.Add(legend);
                    Grid.SetColumn(legend, 0);
                }
            }

            AuroraRow.ColumnDefinitions.Clear();
            AuroraRow.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Row and Flow both get 236; the 204-high card with a 10-pixel bottom margin leaves 22
            // pixels above it.
            AuroraRow.Height = 236;
            Grid.SetColumn(AuroraCard, 0); Grid.SetColumnSpan(AuroraCard, 1);
            Grid.SetColumn(CruiseCard, 0); Grid.SetColumnSpan(CruiseCard, 1);
            Panel.SetZIndex(AuroraCard, 0); Panel.SetZIndex(CruiseCard, 2);

            AuroraCard.Style = null;
            AuroraCard.Background = Brushes.Transparent;
            AuroraCard.BorderThickness = new Thickness(0);
            AuroraCard.CornerRadius = new CornerRadius(0);
            AuroraCard.Opacity = 1;
            AuroraGeo.RadiusX = 0;
            AuroraGeo.RadiusY = 0;
            Flow.Height = 236;

            CruiseCard.Style = null;
            CruiseCard.Background = cardFill;
            CruiseCard.BorderBrush = lineStrong;
            CruiseCard.BorderThickness = new Thickness(1);
            CruiseCard.CornerRadius = new CornerRadius(14);
            CruiseCard.Padding = new Thickness(16, 14, 16, 14);
            CruiseCard.Width = 300;
            CruiseCard.Height = 204;
            CruiseCard.HorizontalAlignment = HorizontalAlignment.Right;
            CruiseCard.VerticalAlignment = VerticalAlignment.Bottom;
            CruiseCard.Margin = new Thickness(0, 0, 10, 10);
            // Direction 270 casts the 12-pixel shadow straight down.
            CruiseCard.Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                BlurRadius = 30, ShadowDepth = 12, Direction = 270, Opacity = 0.46, Color = Color.FromRgb(0, 0, 0)
            };
            AuroraCrownLabel.Visibility = Visibility.Collapsed;

            // Gives the vitals card the same rounded, filled look as the floating Cruise card,
            // without a shadow.
            VitalsCard.Style = null;
            VitalsCard.Background = cardFill;
            VitalsCard.BorderBrush = cardLine;
            VitalsCard.BorderThickness = new Thickness(1);
            VitalsCard.CornerRadius = new CornerRadius(14);
            VitalsCard.Padding = new Thickness(0);
        }
    }
}
