/*
 * Builds and refreshes the home page's widget cards. The Build* methods create a card's header,
 * body and footer from a HomeWidgetDefinition, and the body hands back a WidgetRefs holding the
 * text blocks, bar, line or gauge cluster that change later. RefreshWidgetsLive reads such refs
 * from _widgetRefs, keyed by widget id. On each call it refreshes the vitals panel and reloads
 * each data source on its own interval, some on background tasks whose results are only picked up
 * on a later call. It then writes current values into every card it knows. Static helpers parse
 * percentages, choose display names, compute percentiles and draw the frame-time line.
 */
using System;
using System.Linq;
using System.Management;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Obtetec.Controls;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class HomePage : UserControl
{
    /// <summary>
    /// With force set, the performance baseline is reloaded at once on the calling thread instead
    /// of waiting for the 15 second background reload.
    /// </summary>
    private void RefreshWidgetsLive(bool force = false)
    {
        // The vitals panel is refreshed on every call, even when there are no cards or a card is
        // being resized.
        RefreshHomeVitals();
        // Cards are left untouched while a resize is in progress or when none exist.
        if (_widgetRefs.Count == 0 || _resizeWidgetId != null) return;
        var now = DateTime.Now;
        if (_widgetRefs.ContainsKey("system-vitals"))
        {
            // The CPU clock is read at most every 2 seconds on the calling thread, and a failed
            // read keeps the previous value.
            if ((now - _clusterClockAt).TotalSeconds >= 2)
            {
                _clusterClockAt = now;
                try { (_clusterCpuMhz, _) = Hardware.CpuClock(); } catch { }
            }
            // The temperature read runs on a background task at most every 8 seconds. The busy
            // flag stops a second read from starting while one is still running. A failure or a
            // null reading stores -1, which later shows as no temperature.
            if (!_clusterTempBusy && (now - _clusterTempAt).TotalSeconds >= 8)
            {
                _clusterTempAt = now; _clusterTempBusy = true;
                _ = Task.Run(() => { try { _clusterCpuTempC = Hardware.CpuTemperatureC() ?? -1; }
                    catch { _clusterCpuTempC = -1; } finally { _clusterTempBusy = false; } });
            }
        }
        // The first load (or a forced one) is synchronous, so _widgetPerf is never null below this
        // point. Later reloads run in the background only when both the last load and the last
        // request are over 15 seconds old, so one slow load does not queue up repeats.
        if (_widgetPerf == null || force)
        {
            _widgetPerf = PerformanceBaseline.Load();
            _widgetPerfAt = now;
        }
        else if ((now - _widgetPerfAt) > TimeSpan.FromSeconds(15) && (now - _widgetPerfRequestAt) > TimeSpan.FromSeconds(15))
        {
            _widgetPerfRequestAt = now;
            _ = Task.Run(() => { try { _widgetPerf = PerformanceBaseline.Load(); _widgetPerfAt = DateTime.Now; } catch { } });
        }
        // The newest capture is found again only when a different baseline object has arrived, for
        // example from the background reload. The same object reuses the cached result and skips
        // the sort.
        if (!ReferenceEquals(_widgetPerf, _widgetLatestFrom))
        {
            _widgetLatestFrom = _widgetPerf;
            _widgetLatest = _widgetPerf.History.OrderByDescending(x => x.CapturedAt).FirstOrDefault();
        }
        var capture = _widgetLatest;
        // Only cards that show live frames need the FPS monitor. Its startup check runs in the
        // background at most every 10 seconds.
        bool needLive = _widgetRefs.ContainsKey("fps-live") || _widgetRefs.ContainsKey("frame-ecg");
        if (needLive && (now - _fpsEnsureAt).TotalSeconds >= 10)
        {
            _fpsEnsureAt = now;
            _ = Task.Run(() => { try { FpsMonitor.EnsureAuto(); } catch { } });
        }
        var fps = needLive ? FpsMonitor.Snapshot : null;
        CreatorSnapshot creator = null;
        if (_widgetRefs.ContainsKey("live-guard"))
        {
            // The snapshot is requested in the background at most every 10 seconds. On the first
            // pass _widgetCreator is still null, so the live-guard case below is skipped until a
            // later call finds the task's result.
            if (_widgetCreator == null || (now - _widgetCreatorAt).TotalSeconds >= 10)
            {
                _widgetCreatorAt = now;
                _ = Task.Run(() => { try { _widgetCreator = CreatorMode.Snapshot; } catch { } });
            }
            creator = _widgetCreator;
        }
        // Stutter analysis reruns when the newest capture is a different object, or every 5
        // seconds otherwise. Its result is shared by the stutter-box and frame-ecg cards.
        if ((_widgetRefs.ContainsKey("stutter-box") || _widgetRefs.ContainsKey("frame-ecg"))
            && (!ReferenceEquals(capture, _widgetStutterCapture) || (now - _widgetStutterAt) > TimeSpan.FromSeconds(5)))
        {
            _widgetStutter = StutterBlackBox.Analyze(capture);
            _widgetStutterCapture = capture; _widgetStutterAt = now;
        }
        var stutter = _widgetStutter;

        foreach (var (id, refs) in _widgetRefs)
        {
            switch (id)
            {
                // The when guards skip a card whose data source is missing: no FPS snapshot, no
                // creator snapshot, or a vitals card built without a gauge cluster.
                case "fps-live" when fps != null:
                    if (refs.Value != null)
                    {
                        // The value's font size is set back to the size recorded when the body was
                        // built.
                        if (refs.Metric2 != null && refs.ValueBaseFontSize > 0)
                            refs.Value.FontSize = refs.ValueBaseFontSize;
                        refs.Value.Text = fps.HasData ? fps.Fps.ToString("0") : "待机";
                    }
                    // Clamped to 0–240, which matches the Maximum that BuildWidgetBody gives this
                    // bar.
                    if (refs.Bar != null) refs.Bar.Value = Math.Clamp(fps.Fps, 0d, 240d);
                    if (refs.Metric1 != null) refs.Metric1.Text = fps.HasData ? "FPS · PRESENTMON 实时" : "FPS · 等待游戏启动";
                    if (refs.Metric2 != null) refs.Metric2.Text = fps.LowText;
                    if (refs.Metric3 != null) refs.Metric3.Text = fps.HasData ? fps.AvgFps.ToString("0.0") : "—";
                    if (refs.Detail != null) refs.Detail.Text = fps.HasData
                        ? fps.ProcessName + " · 1% LOW " + fps.LowText
                        : fps.Message;
                    break;
                case "live-guard" when creator != null:
                    if (refs.Value != null) refs.Value.Text = creator.RunningCount > 0
                        ? $"{creator.RunningCount} / {creator.Apps.Count} 在线"
                        : $"0 / {creator.Apps.Count} 在线";
                    if (refs.Detail != null) refs.Detail.Text = creator.RunningCount > 0
                        ? creator.RunningNames + " · 编码器 " + FormatPct(creator.EncoderUtil)
                        : "未检测到直播软件";
                    break;
                case "perf-snapshot":
                    if (refs.Value != null) refs.Value.Text = capture == null ? "暂无采样" : $"1% LOW {capture.OnePercentLowFps:0.0}";
                    if (refs.Metric1 != null) refs.Metric1.Text = capture == null ? "AVG —" : $"AVG {capture.AvgFps:0.0}";
                    if (refs.Metric2 != null) refs.Metric2.Text = capture == null ? "P99 —" : $"P99 {capture.P99Ms:0.0}ms";
                    if (refs.Detail != null) refs.Detail.Text = capture == null ? "去性能档案跑一次基线" : $"{GameName(capture)} · {capture.DurationSeconds}s";
                    break;
                case "frame-ecg":
                    // Live frame times win when there are at least two of them. Otherwise the
                    // newest capture's frames are used, and with neither the card shows its empty
                    // text.
                    double[] live = fps?.RecentFrameMs;
                    double[] frames = live != null && live.Length > 1 ? live : capture?.FrameMs;
                    double p99 = frames is { Length: > 0 } ? Percentile(frames, 0.99) : 0;
                    if (refs.Value != null) refs.Value.Text = frames is { Length: > 0 } ? $"P99 {p99:0.0}ms" : "暂无曲线";
                    // Metric1 holds the empty-state note, so it is collapsed as soon as there are
                    // frames to draw.
                    if (refs.Metric1 != null) refs.Metric1.Visibility = frames is { Length: > 0 } ? Visibility.Collapsed : Visibility.Visible;
                    if (refs.Detail != null) refs.Detail.Text = live != null && live.Length > 1
                        ? $"{fps?.ProcessName} · 实时帧时间 · {live.Length} 帧"
                        : capture == null ? "启动游戏后自动接入实时帧时间" : $"{GameName(capture)} · {capture.DurationSeconds}s · 卡顿 {stutter.Events}";
                    DrawWidgetSpark(refs.Spark, capture, live);
                    break;
                case "game-library":
                    // Counts distinct non-blank game keys, ignoring case. For example "GameA",
                    // "gamea" and "" count as 1 game.
                    int gameCount = _widgetPerf.History
                        .Select(x => x.GameKey)
                        .Where(x => !string.IsNullOrWhiteSpace(x))
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .Count();
                    if (refs.Value != null) refs.Value.Text = gameCount == 0 ? "暂无档案" : $"{gameCount} 个游戏";
                    if (refs.Detail != null) refs.Detail.Text = capture == null ? "完成一次采样后自动归档" : "最近 " + GameName(capture);
                    break;
                case "system-vitals" when refs.Cluster != null:
                    // GPU load comes from the last GPU reading when it is available, and otherwise
                    // is parsed from the page's GPU percentage text. CPU and memory always come
                    // from their texts.
                    bool gpuUp = _lastGpu is { Available: true };
                    double cpu = PctValue(CpuPct.Text);
                    double gpu = gpuUp ? Math.Clamp(_lastGpu.Util, 0, 100) : PctValue(GpuPct.Text);
                    double mem = PctValue(MemPct.Text);
                    // Falls back to the base clock until a live clock has been read. Values in MHz
                    // are divided by 1000 to give GHz, so 4650 becomes 4.65.
                    int cMhz = _clusterCpuMhz > 0 ? _clusterCpuMhz : _cpuBaseMhz;
                    int gMhz = gpuUp ? _lastGpu.CoreMhz : 0;
                    // A CPU temperature of -1 and a GPU temperature of 0 or below are passed as
                    // null.
                    refs.Cluster.Update(cpu, _clusterCpuTempC < 0 ? (int?)null : _clusterCpuTempC,
                        cMhz / 1000d, gpu, gpuUp && _lastGpu.TempC > 0 ? _lastGpu.TempC : (int?)null,
                        gMhz / 1000d, mem, _clusterMemSpeedMt);
                    break;
                case "stutter-box":
                    if (refs.Value != null) refs.Value.Text = stutter.HasData ? $"{stutter.Events} 次" : "暂无数据";
                    if (refs.Metric1 != null) refs.Metric1.Text = stutter.HasData ? $"严重 {stutter.Severe} · 评分 {stutter.Score}" : "等待一次完整采样";
                    if (refs.Detail != null) refs.Detail.Text = stutter.HasData ? $"{stutter.Grade} · {stutter.Summary}" : stutter.Summary;
                    break;
                case "optimize":
                    // Fixed text; this card has no live data source.
                    if (refs.Value != null) refs.Value.Text = "3 套";
                    if (refs.Detail != null) refs.Detail.Text = "一次预检 · 统一撤销";
                    break;
            }
        }
    }

    private void RefreshHomeVitals()
    {
        // Nothing is drawn until the HomeVitals control exists.
        if (HomeVitals == null) return;
        var now = DateTime.Now;
        bool gpuUp = _lastGpu is { Available: true };
        // The CPU clock is taken in this order: the live clock, then the clock read by
        // RefreshWidgetsLive, then the base clock.
        int cpuMhz = _liveCpuMhz > 0 ? _liveCpuMhz : _clusterCpuMhz;
        if (cpuMhz <= 0) cpuMhz = _cpuBaseMhz;
        int gpuMhz = _liveGpuMhz > 0 ? _liveGpuMhz : (gpuUp ? _lastGpu.CoreMhz : 0);
        // Clocks and ambient details are pushed on every call. The fuller update below is limited
        // to once every 2 seconds.
        HomeVitals.SetClocks(cpuMhz / 1000d, gpuMhz / 1000d);
        VitalsWings.SetAmbient(_cpuName, _cpuCores, _memTotalGb, _liveProcs, _liveNet,
            now - _startedAt);
        if ((now - _vitalsAt).TotalSeconds < 2.0) return;
        // The timestamp is set before the try, so a failing update still waits the full 2 seconds
        // before it is tried again.
        _vitalsAt = now;
        try
        {
            double cpu = PctValue(CpuPct.Text);
            double gpu = gpuUp ? Math.Clamp(_lastGpu.Util, 0, 100) : PctValue(GpuPct.Text);
            double mem = PctValue(MemPct.Text);
            int? cTemp = _clusterCpuTempC < 0 ? (int?)null : _clusterCpuTempC;
            // When this environment variable parses as an integer, it replaces the measured CPU
            // temperature after being clamped to 0–100.
            if (int.TryParse(Environment.GetEnvironmentVariable("OBTETEC_SHOT_CPU_TEMP"), out var shotC))
                cTemp = Math.Clamp(shotC, 0, 100);
            int? gTemp = gpuUp && _lastGpu.TempC > 0 ? _lastGpu.TempC : (int?)null;
            HomeVitals.Update(cpu, cTemp, cpuMhz / 1000d, gpu, gTemp, gpuMhz / 1000d, mem, _clusterMemSpeedMt);

            VitalsStatusText.Text = cTemp.HasValue ? "只读 · 2S · 实时温度" : "只读 · 2S";
            int rpm = 0;
            // The fan speed stays 0 when the read throws or reports that it is unsupported.
            try { var fanInfo = NvGpuApi.ReadFan(); if (fanInfo is { Supported: true }) rpm = fanInfo.AvgRpm; } catch { }
            // Shows the last optimisation plan's name. When that is blank it falls back to the
            // last quick-optimise profile name, and then to a fixed "not applied" label.
            var lastPlan = OptimizePlans.LastRun?.PlanName;
            if (string.IsNullOrWhiteSpace(lastPlan)) lastPlan = QuickOptimize.LastRun?.ProfileName;
            HomeVitals.SetContext(rpm, string.IsNullOrWhiteSpace(lastPlan) ? "未应用" : lastPlan);
        }
        catch { }
    }

    /// <summary>
    /// Turns a percentage label into a value from 0 to 100. For example "37 %" becomes 37 and
    /// "120%" becomes 100. A dash, an empty string or null gives 0. Parsing uses the current
    /// culture.
    /// </summary>
    private static double PctValue(string text)
    {
        var digits = (text ?? "").Replace("%", "").Trim();
        return double.TryParse(digits, out var v) ? Math.Clamp(v, 0, 100) : 0;
    }

    /// <summary>
    /// Negative values mean no reading and show as a dash. Other values are rounded, so 42.6 shows
    /// as "43%".
    /// </summary>
    private static string FormatPct(double value) => value < 0 ? "—" : $"{value:0}%";
    private static string PctText(string text) => string.IsNullOrWhiteSpace(text) || text == "—" ? "—" : text + "%";

    /// <summary>
    /// Uses the game title, then the process name, then a fixed "latest capture" label.
    /// </summary>
    private static string GameName(PerfCapture capture)
    {
        var title = string.IsNullOrWhiteSpace(capture.GameTitle) ? capture.ProcessName : capture.GameTitle;
        return string.IsNullOrWhiteSpace(title) ? "最近一次采样" : title;
    }

    /// <summary>
    /// Draws frame times as a line whose height follows each frame's length. Live frames are used
    /// when there are at least two of them, and otherwise the capture's frames.
    /// </summary>
    private static void DrawWidgetSpark(Polyline line, PerfCapture capture, double[] liveFrames = null)
    {
        if (line == null) return;
        line.Points.Clear();
        var frames = liveFrames is { Length: > 1 } ? liveFrames : capture?.FrameMs;
        if (frames == null || frames.Length == 0)
        {
            // 空态：虚点基线，告诉人「这里会有曲线」，而不是一片死白
            double w0 = line.ActualWidth > 0 ? line.ActualWidth : 260;
            // The line may not be laid out yet, so it falls back to 260 × 24 in this empty state.
            double h0 = line.ActualHeight > 0 ? line.ActualHeight : 24;
            line.Points.Add(new Point(0, h0 / 2)); line.Points.Add(new Point(w0, h0 / 2));
            line.StrokeDashArray = new DoubleCollection { 1.5, 2.5 };
            line.Opacity = 0.32; line.Visibility = Visibility.Visible; return;
        }
        line.Visibility = Visibility.Visible;
        // Clears the dashed, faded style left over from an earlier empty state.
        line.StrokeDashArray = null;
        line.Opacity = 1;
        double peak = frames.Max();
        // With no positive peak, the points were already cleared, so the line stays visible but
        // draws nothing.
        if (peak <= 0) return;
        double w = line.ActualWidth > 0 ? line.ActualWidth : line.Width > 0 ? line.Width : 260;
        double h = line.ActualHeight > 0 ? line.ActualHeight : line.Height > 0 ? line.Height : 18;
        // Samples every step-th frame. For 1000 frames: samples 90, step 11, n 90 points. For 100
        // frames: step 1, so all 100 points are drawn.
        int samples = Math.Min(90, frames.Length);
        int step = Math.Max(1, frames.Length / samples);
        int n = Math.Max(1, frames.Length / step);
        for (int i = 0; i < n; i++)
        {
            double ms = frames[Math.Min(frames.Length - 1, i * step)];
            double x = n <= 1 ? 0 : i * w / (n - 1);
            // Scales each frame against the peak and clamps it to 1..h-1, then flips it so that
            // longer frames sit higher. With h 24, a peak of 40ms and a 20ms frame: 20/40 × 22 =
            // 11, so y = 13.
            double y = h - Math.Clamp(ms / peak * (h - 2), 1, h - 1);
            line.Points.Add(new Point(x, y));
        }
    }

    /// <summary>
    /// Nearest-rank percentile on a sorted copy. For 200 values at q 0.99: ceil(198) − 1 = 197,
    /// which is the 198th smallest value. An empty array gives 0.
    /// </summary>
    private static double Percentile(double[] data, double q)
    {
        if (data.Length == 0) return 0;
        var ordered = data.OrderBy(x => x).ToArray();
        int index = Math.Clamp((int)Math.Ceiling(q * ordered.Length) - 1, 0, ordered.Length - 1);
        return ordered[index];
    }

    /// <summary>
    /// "optimize" is never a quick action. Listed ids always are. Any other id counts as one only
    /// when HomeWidgets.Find returns a definition in one of the five listed categories.
    /// </summary>
    private static bool IsQuickAction(string id) =>
        id is "optimize" ? false
           : id is "gpu-tune" or "power-plan" or "dlss-model" or "network-repair" or "backup-restore" or "icc-color" or "nvidia-settings" or "system-tune"
              || HomeWidgets.Find(id) is { Category: "调优" or "修复" or "显示" or "工具" or "实验室" };

    private System.Windows.Controls.Grid BuildWidgetHeader(HomeWidgetDefinition def, double badgeSize, bool featured)
    {
        // Variant "D" non-featured cards get a compact single row: the code on the left, the title
        // stretching in the middle, and a small faint icon on the right. There is no badge.
        if (_homeVariant == "D" && !featured)
        {
            var h = new Grid();
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            h.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var code = MakeMono(def.Code, 9.5, "Accent");
            code.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(code, 0); h.Children.Add(code);
            var titleText = MakeText(def.Title, 15.5, "InkSoft", FontWeights.Normal);
            titleText.Margin = new Thickness(10, 0, 0, 0);
            titleText.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            Grid.SetColumn(titleText, 1); h.Children.Add(titleText);
            var compactIcon = new Path
            {
                Data = Geometry.Parse(def.IconData), Width = 15, Height = 15, Stretch = Stretch.Uniform,
                StrokeThickness = 1.2, Fill = Brushes.Transparent, StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Brushes are resource references, so they follow later changes to those resources
            // such as a theme switch.
            compactIcon.SetResourceReference(Path.StrokeProperty, "InkFaint");
            Grid.SetColumn(compactIcon, 2); h.Children.Add(compactIcon);
            return h;
        }
        var grid = new Grid();
        // The first column is 10 wider than the badge to leave a gap before the title.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(badgeSize + 10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var iconBadge = new Border
        {
            Width = badgeSize, Height = badgeSize,
            CornerRadius = new CornerRadius(badgeSize * 0.26),
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // Featured cards use the accent tint and border, plus a larger icon and title.
        iconBadge.SetResourceReference(Border.BackgroundProperty, featured ? "AccentTint" : "IconBg");
        iconBadge.SetResourceReference(Border.BorderBrushProperty, featured ? "Accent" : "IconLine");
        iconBadge.BorderThickness = new Thickness(1);
        var icon = new Path
        {
            Data = Geometry.Parse(def.IconData),
            Width = featured ? 24 : 19, Height = featured ? 24 : 19, Stretch = Stretch.Uniform,
            StrokeThickness = 1.3, Fill = Brushes.Transparent,
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        icon.SetResourceReference(Path.StrokeProperty, featured ? "Accent" : "InkSoft");
        iconBadge.Child = icon;
        Grid.SetColumn(iconBadge, 0);
        grid.Children.Add(iconBadge);

        var title = MakeText(def.Title, featured ? 23 : 18,
            "Ink",
            featured ? FontWeights.Normal : FontWeights.Normal);
        title.Margin = new Thickness(0, featured ? 0 : 0, 0, 0);
        title.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        Grid.SetColumn(title, 1);
        grid.Children.Add(title);

        // The code label is top-aligned with a small top margin, so it sits near the top edge
        // instead of centred beside the title.
        var codeLabel = MakeMono(def.Code, 9.5, featured ? "Accent" : "InkFaint");
        codeLabel.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        codeLabel.Margin = new Thickness(0, 2, 0, 0);
        Grid.SetColumn(codeLabel, 2);
        grid.Children.Add(codeLabel);

        return grid;
    }

    private UIElement BuildFeaturedFooter(HomeWidgetDefinition def)
    {
        // The extra right margin in edit mode keeps the footer clear of space at the card's right
        // edge.
        var footer = new Grid { Margin = new Thickness(0, 2, _widgetEditMode ? 38 : 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var stack = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = System.Windows.VerticalAlignment.Center };
        // The optimize card lists its three steps. Other cards show a source label and a read-only
        // note, with different wording for fps-live.
        if (def.Id == "optimize")
        {
            foreach (var step in new[] { "01 预检", "02 选方案", "03 一键应用" })
            {
                var tb = MakeMono(step, 10, "InkFaint");
                tb.Margin = new Thickness(0, 0, 12, 0);
                stack.Children.Add(tb);
            }
        }
        else
        {
            stack.Children.Add(MakeMono(def.Id == "fps-live" ? "LIVE / PRESENTMON" : "LOCAL / LIVE", 10, "InkFaint"));
            var note = MakeText(def.Id == "fps-live" ? "只读采样，不注入游戏" : "本机实时数据，只读展示", 10.5, "InkFaint");
            note.Margin = new Thickness(10, 0, 0, 0);
            stack.Children.Add(note);
        }
        Grid.SetColumn(stack, 0);
        footer.Children.Add(stack);

        var cta = new Border
        {
            CornerRadius = new CornerRadius(9),
            Padding = new Thickness(13, 6, 13, 6),
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 48, 0)
        };
        cta.SetResourceReference(Border.BackgroundProperty, "AccentTint");
        cta.SetResourceReference(Border.BorderBrushProperty, "Accent");
        cta.BorderThickness = new Thickness(1);
        var ctaLabel = MakeText(WidgetOpenLabel(def.Id), 12, "Accent", FontWeights.SemiBold);
        // MakeText turns on ellipsis trimming, and this turns it off so the button label is never
        // cut short.
        ctaLabel.TextTrimming = TextTrimming.None;
        cta.Child = ctaLabel;
        Grid.SetColumn(cta, 1);
        footer.Children.Add(cta);
        return footer;
    }

    /// <summary>
    /// The card body under the header. system-vitals is the gauge cluster alone. Every other card
    /// gets a large value over a detail line, plus the parts RefreshWidgetsLive fills for its id:
    /// metrics and a 0–240 bar for fps-live, the frame-time line and its empty note for frame-ecg,
    /// metric lines for perf-snapshot and stutter-box. Live cards start at "—" and their summary;
    /// cards without live data show their entry label and summary.
    /// </summary>
    private FrameworkElement BuildWidgetBody(HomeWidgetDefinition def, HomeWidgetLayout layout, bool featured, out WidgetRefs refs)
    {
        if (def.Id == "system-vitals")
        {
            // The gauge cluster is the whole body, so every other field in its refs is left null.
            var cluster = CreateGaugeCluster();
            refs = new WidgetRefs { Cluster = cluster };
            return (FrameworkElement)cluster;
        }

        // These ids start with a large dash placeholder that RefreshWidgetsLive replaces. Other
        // ids show their entry label at a smaller size.
        bool live = def.Id is "fps-live" or "live-guard" or "perf-snapshot" or "frame-ecg" or "game-library" or "stutter-box" or "optimize";
        var value = MakeText(live ? "—" : WidgetEntryLabel(def.Id), live ? (featured ? 40 : 28) : 16, "Ink", FontWeights.SemiBold);
        var detail = MakeText(def.Subtitle, 11, "InkFaint");
        TextBlock? metric1 = null, metric2 = null, metric3 = null;
        ProgressBar? bar = null;
        Polyline? spark = null;
        var body = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(0, 8, 0, 0) };
        body.Children.Add(value);
        switch (def.Id)
        {
            case "fps-live":
                metric1 = MakeMono("FPS · 等待游戏启动", 9.5, "InkSoft");
                body.Children.Add(metric1);
                // Maximum 240 matches the clamp that RefreshWidgetsLive applies to the FPS value.
                bar = new ProgressBar { Maximum = 240, Height = 4, Margin = new Thickness(0, 6, 0, 6) };
                body.Children.Add(bar);
                var lows = new StackPanel { Orientation = Orientation.Horizontal };
                metric2 = MakeMono("—", 10, "Ink");
                metric3 = MakeMono("—", 10, "Ink");
                lows.Children.Add(MakeMono("1% LOW ", 10, "InkFaint"));
                lows.Children.Add(metric2);
                lows.Children.Add(MakeMono("   AVG ", 10, "InkFaint"));
                lows.Children.Add(metric3);
                body.Children.Add(lows);
                break;
            case "perf-snapshot":
                metric1 = MakeMono("AVG —", 10, "InkSoft");
                metric2 = MakeMono("P99 —", 10, "InkSoft");
                body.Children.Add(metric1);
                body.Children.Add(metric2);
                break;
            case "frame-ecg":
                spark = new Polyline { Height = 24, StrokeThickness = 1.2, Margin = new Thickness(0, 6, 0, 4) };
                spark.SetResourceReference(Shape.StrokeProperty, "Accent");
                metric1 = MakeMono("暂无帧时间数据", 10, "InkFaint");
                body.Children.Add(spark);
                body.Children.Add(metric1);
                break;
            case "stutter-box":
                metric1 = MakeMono("等待一次完整采样", 10, "InkSoft");
                body.Children.Add(metric1);
                break;
        }
        // The detail line is added last so it sits under any card-specific parts.
        body.Children.Add(detail);
        // Metrics, bar and line stay null for ids that do not create them. RefreshWidgetsLive
        // checks each one for null before writing. ValueBaseFontSize records the starting size so
        // it can be restored later.
        refs = new WidgetRefs
        {
            Value = value, Detail = detail, Metric1 = metric1!, Metric2 = metric2!, Metric3 = metric3!,
            Bar = bar!, Spark = spark!, ValueBaseFontSize = value.FontSize
        };
        return body;
    }

    private TextBlock MakeText(string text, double size, string colorKey, FontWeight? weight = null)
    {
        var tb = new TextBlock
        {
            Text = text, FontSize = size,
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextWrapping = TextWrapping.NoWrap,
            VerticalAlignment = System.Windows.VerticalAlignment.Center
        };
        // A resource reference, so the colour follows later changes to the resource.
        tb.SetResourceReference(TextBlock.ForegroundProperty, colorKey);
        if (weight != null) tb.FontWeight = weight.Value;
        // Every text block built here is passed to Core.Localization.Track.
        Core.Localization.Track(tb);
        return tb;
    }

    private TextBlock MakeMono(string text, double size, string colorKey)
    {
        var tb = MakeText(text, size, colorKey);
        // The mono font family is applied only when the FontMono resource is a FontFamily.
        // FindResource throws if the key cannot be found at all.
        if (FindResource("FontMono") is FontFamily mono) tb.FontFamily = mono;
        return tb;
    }
}
