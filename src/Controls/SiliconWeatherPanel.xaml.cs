/*
 * Shows one telemetry reading across CPU, GPU, fan, memory, power, clock, throttle and overall
 * "weather" readouts. Update writes every field from a SiliconWeatherReading, showing a dash
 * wherever a value is missing (negative, not positive, or GPU unavailable), then calls
 * UpdateGpuLoad and UpdateWeather. UpdateEmpty puts the same fields into a waiting state before
 * the first reading arrives. The latest reading is kept so that a theme change can re-resolve
 * brushes. The Theme.Changed subscription is added on Loaded and removed on Unloaded, and all
 * brushes are looked up by resource key through Res.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;
using Ellipse = System.Windows.Shapes.Ellipse;
using Path = System.Windows.Shapes.Path;
using UserControl = System.Windows.Controls.UserControl;

namespace Obtetec.Controls;

public partial class SiliconWeatherPanel : UserControl
{
    /// <summary>
    /// The GPU temperature limit in °C that the weather state is measured against; the detail text
    /// in UpdateWeather spells out 83 separately.
    /// </summary>
    private const double TempLimitC = 83.0;
    /// <summary>
    /// Stays null until the first Update; OnThemeChanged uses it to choose between redrawing a
    /// reading and the empty state.
    /// </summary>
    private SiliconWeatherReading? _last;
    /// <summary>
    /// Loaded and Unloaded can each fire more than once, so this flag keeps every subscription to
    /// Theme.Changed paired with exactly one removal.
    /// </summary>
    private bool _themeHooked;

    public SiliconWeatherPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        // This runs after InitializeComponent because it writes to the named elements.
        UpdateEmpty();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_themeHooked) return;
        Theme.Changed += OnThemeChanged;
        _themeHooked = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_themeHooked) return;
        Theme.Changed -= OnThemeChanged;
        _themeHooked = false;
    }

    /// <summary>
    /// Only the map, the GPU load and the weather sections are re-evaluated here; the other brushes
    /// set by Update take the new theme when the next reading arrives.
    /// </summary>
    private void OnThemeChanged()
    {
        Map.InvalidateVisual();
        if (_last is null)
        {
            UpdateEmpty();
            return;
        }

        UpdateGpuLoad(_last);
        UpdateWeather(_last);
    }

    public void Update(SiliconWeatherReading r)
    {
        _last = r;
        LiveText.Text = "LIVE / 实时";
        LiveDot.Fill = Res("Ok");

        // A negative CpuUsage means no CPU sample; it hides the unit and sends 0 to the map.
        var has = r.CpuUsage >= 0;
        CpuBig.Text = has ? $"{r.CpuUsage}" : "—";
        CpuUnit.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        CpuCaption.Text = "CPU PACKAGE / 负载";

        if (r.CpuTempC is { } t)
        {
            CpuTempText.Text = $"TEMP {t}°C";
            CpuTempText.Foreground = Res("AuroraCyan");
            CpuTempPill.Background = Res("AuroraCyanTint");
            CpuTempPill.BorderBrush = Res("AuroraCyanLine");
        }
        else
        {
            CpuTempText.Text = "TEMP —";
            CpuTempText.Foreground = Res("InkFaint");
            CpuTempPill.Background = Res("Sunken");
            CpuTempPill.BorderBrush = Res("Line");
        }

        GpuBig.Text = r.GpuAvailable ? $"{r.GpuTempC}" : "—";
        GpuUnit.Visibility = r.GpuAvailable ? Visibility.Visible : Visibility.Collapsed;
        GpuCaption.Text = r.GpuAvailable ? "GPU CORE / 温度" : "GPU CORE / 遥测不可用";
        // Missing values reach the map as 0, and a missing fan reading as -1, matching the call in
        // UpdateEmpty.
        Map.SetData(has ? r.CpuUsage : 0, r.GpuAvailable ? r.GpuTempC : 0, r.GpuAvailable, r.MemPercent, r.GpuAvailable && r.GpuFanPercent >= 0 ? r.GpuFanPercent : -1);

        var hasFan = r.GpuAvailable && r.GpuFanPercent >= 0;
        FanPct.Text = hasFan ? $"{r.GpuFanPercent}" : "—";
        FanSub.Text = hasFan ? "FAN / AUTO" : "FAN —";
        FanModeText.Text = hasFan ? "AUTO" : "—";
        FanArc.Data = hasFan ? ArcGeometry(r.GpuFanPercent) : Geometry.Empty;
        FanPower.Text = r.GpuAvailable ? r.GpuPowerW.ToString("0") : "—";
        FanLimit.Text = r.GpuAvailable && r.GpuPowerLimitW > 0 ? r.GpuPowerPct.ToString("0") : "—";
        // The core clock is converted from MHz to GHz, e.g. 1875 shows as "1.88".
        FanGpuClock.Text = r.GpuAvailable && r.GpuCoreMhz > 0 ? (r.GpuCoreMhz / 1000.0).ToString("0.00") : "—";
        FanCpuClock.Text = r.CpuGhz > 0 ? r.CpuGhz.ToString("0.00") : "—";

        // Memory figures need a positive total, e.g. 12288 MB used of 32768 shows "12.0", "/ 32.0
        // GB" and 20.0 GB free.
        if (r.MemTotalMb > 0)
        {
            MemBig.Text = (r.MemUsedMb / 1024.0).ToString("0.0");
            MemTotalText.Text = $"/ {r.MemTotalMb / 1024.0:0.0} GB";
            MemPill.Text = $"{r.MemPercent}%";
            MemBar.Value = r.MemPercent;
            MemFree.Text = $"可用 {(r.MemTotalMb - r.MemUsedMb) / 1024.0:0.0} GB";
        }
        else
        {
            MemBig.Text = "—";
            MemTotalText.Text = "/ — GB";
            MemPill.Text = "—";
            MemBar.Value = 0;
            MemFree.Text = "可用 —";
        }

        MemTemp.Text = r.MemTempC is { } mt ? $"温度 {mt}°C" : "温度 —";

        PowerBig.Text = r.GpuAvailable && r.GpuPowerW > 0 ? r.GpuPowerW.ToString("0") : "—";
        PowerLimitText.Text = r.GpuPowerLimitW > 0 ? $"/ {r.GpuPowerLimitW:0} W" : "/ — W";
        PowerBar.Value = r.GpuPowerPct;
        PowerFoot.Text = r.GpuPowerLimitW > 0 ? $"功耗墙 {r.GpuPowerLimitW:0} W" : "功耗墙 —";
        PowerPct.Text = r.GpuAvailable && r.GpuPowerLimitW > 0 ? $"{r.GpuPowerPct:0}%" : "—";

        ClockCpuName.Text = "CPU / " + ShortCpu(r.CpuName);
        ClockCpu.Text = r.CpuGhz > 0 ? r.CpuGhz.ToString("0.00") : "—";
        ClockGpuName.Text = "GPU / " + ShortGpu(r.GpuName);
        ClockGpu.Text = r.GpuAvailable && r.GpuCoreMhz > 0 ? (r.GpuCoreMhz / 1000.0).ToString("0.00") : "—";
        ClockMem.Text = r.MemTotalMb > 0 ? $"{r.MemPercent}" : "—";

        // Throttling means the GPU is at least 20% busy while its core clock is under 75% of its
        // maximum, e.g. max 2500 and core 1800 < 1875. When the maximum is unknown the text is a
        // dash, but the colours stay cyan because throttling is false.
        var throttling = r.GpuAvailable && r.GpuUtil >= 20 && r.GpuMaxCoreMhz > 0 && r.GpuCoreMhz < r.GpuMaxCoreMhz * 0.75;
        var state = !r.GpuAvailable || r.GpuMaxCoreMhz <= 0 ? "—" : (throttling ? "降频" : "无降频");
        ThrottleText.Text = state;
        ThrottleText.Foreground = Res(throttling ? "AuroraAmber" : "AuroraCyan");
        ThrottlePill.Background = Res(throttling ? "AuroraAmberTint" : "AuroraCyanTint");
        ThrottlePill.BorderBrush = Res(throttling ? "AuroraAmberLine" : "AuroraCyanLine");

        UpdateGpuLoad(r);
        UpdateWeather(r);
    }

    /// <summary>
    /// Utilisation is clamped to 0 to 100 and banded at 85, 50 and 5; only the band at 85 and above
    /// turns amber.
    /// </summary>
    private void UpdateGpuLoad(SiliconWeatherReading r)
    {
        var available = r.GpuAvailable;
        var value = available ? Math.Clamp(r.GpuUtil, 0, 100) : 0;
        GpuUtilBar.Value = value;
        GpuUtilText.Text = available ? $"{value:0}%" : "—";

        (string Text, string Key) state = !available
            ? ("GPU 离线", "InkFaint")
            : value >= 85
                ? ("满载", "AuroraAmber")
                : value >= 50
                    ? ("负载中", "AuroraCyan")
                    : value >= 5
                        ? ("轻载", "AuroraCyan")
                        : ("空闲", "AuroraCyan");
        LoadState.Text = state.Text;
        LoadState.Foreground = Res(state.Key);
    }

    private void UpdateWeather(SiliconWeatherReading r)
    {
        if (!r.GpuAvailable)
        {
            ApplyState("STANDBY / 待机", "InkFaint", "Sunken", "Line");
            WeatherDetail.Text = r.CpuUsage >= 0
                ? $"GPU 遥测不可用；CPU 负载 {r.CpuUsage}%。"
                : "GPU 遥测不可用；等待采样。";
            return;
        }

        // A positive diff is the headroom left below the limit, e.g. GPU at 75°C gives diff 8,
        // which is under 12 and so falls in the warm band.
        var diff = TempLimitC - r.GpuTempC;
        (string Text, string Fg, string Bg, string Line) state;
        if (diff <= 0) state = ("HOT / 触墙", "Danger", "AuroraAmberTint", "AuroraAmberLine");
        else if (diff < 12) state = ("WARM / 偏热", "AuroraAmber", "AuroraAmberTint", "AuroraAmberLine");
        else state = ("STABLE / 稳定", "AuroraCyan", "AuroraCyanTint", "AuroraCyanLine");
        ApplyState(state.Text, state.Fg, state.Bg, state.Line);

        // Once over the limit, diff is negative, and its absolute value is shown as the overshoot.
        var distance = diff >= 0 ? $"距 83°C 还有 {diff}°C" : $"已超过 83°C {Math.Abs(diff)}°C";
        var power = r.GpuPowerLimitW > 0
            ? $"功耗余量 {Math.Max(0, r.GpuPowerLimitW - r.GpuPowerW):0}W。"
            : "功耗墙未知。";
        WeatherDetail.Text = $"GPU {r.GpuTempC}°C，{distance}；{power}";
    }

    /// <summary>
    /// Sets the weather title text and its foreground from a resource key.
    /// </summary>
    private void ApplyState(string text, string fg, string bg, string line)
    {
        WeatherTitle.Text = text;
        WeatherTitle.Foreground = Res(fg);
    }

    private void UpdateEmpty()
    {
        LiveText.Text = "WAIT / 等待";
        LiveDot.Fill = Res("InkFaint");
        ApplyState("STANDBY / 待机", "InkFaint", "Sunken", "Line");
        WeatherDetail.Text = "等待第一帧遥测。";
        CpuBig.Text = "—";
        CpuUnit.Visibility = Visibility.Collapsed;
        GpuBig.Text = "—";
        GpuUnit.Visibility = Visibility.Collapsed;
        GpuCaption.Text = "GPU CORE / 遥测不可用";
        CpuTempText.Text = "TEMP —";
        FanPct.Text = "—";
        FanSub.Text = "FAN —";
        FanModeText.Text = "—";
        FanArc.Data = Geometry.Empty;
        FanPower.Text = FanLimit.Text = FanGpuClock.Text = FanCpuClock.Text = "—";
        MemBig.Text = "—";
        MemTotalText.Text = "/ — GB";
        MemPill.Text = "—";
        MemBar.Value = 0;
        MemTemp.Text = "温度 —";
        MemFree.Text = "可用 —";
        PowerBig.Text = "—";
        PowerLimitText.Text = "/ — W";
        PowerBar.Value = 0;
        PowerFoot.Text = "功耗墙 —";
        PowerPct.Text = "—";
        ClockCpuName.Text = "CPU / —";
        ClockCpu.Text = "—";
        ClockGpuName.Text = "GPU / —";
        ClockGpu.Text = "—";
        ClockMem.Text = "—";
        ThrottleText.Text = "—";
        ThrottleText.Foreground = Res("InkFaint");
        ThrottlePill.Background = Res("Sunken");
        ThrottlePill.BorderBrush = Res("Line");
        GpuUtilBar.Value = 0;
        GpuUtilText.Text = "—";
        LoadState.Text = "GPU 离线";
        LoadState.Foreground = Res("InkFaint");
        Map.SetData(0, 0, false, 0, -1);
    }

    /// <summary>
    /// Builds the fan gauge arc on a circle of radius 35.25 centred at (38, 38), starting at the
    /// top (-90°) and sweeping clockwise. The sweep is capped at 359.9° because an arc whose start
    /// and end points coincide draws nothing. Sweeps under 0.2° return an empty geometry.
    /// isLargeArc switches on past 180°, e.g. 75% gives 269.9°.
    /// </summary>
    private static Geometry ArcGeometry(double percent)
    {
        const double r = 35.25;
        var sweep = Math.Clamp(percent, 0, 100) / 100.0 * 359.9;
        if (sweep < 0.2) return Geometry.Empty;

        var center = new Point(38, 38);
        var start = OnCircle(center, r, -90);
        var end = OnCircle(center, r, -90 + sweep);
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            ctx.ArcTo(end, new Size(r, r), 0, isLargeArc: sweep > 180, sweepDirection: SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        return geo;
    }

    private static Point OnCircle(Point center, double r, double degrees)
    {
        // Degrees are converted to radians; since screen y grows downward, larger angles move
        // clockwise on screen.
        var a = degrees * Math.PI / 180.0;
        return new Point(center.X + Math.Cos(a) * r, center.Y + Math.Sin(a) * r);
    }

    /// <summary>
    /// A missing key, or a resource that is not a Brush, falls back to gray, so a lookup never
    /// returns null.
    /// </summary>
    private Brush Res(string key)
        => TryFindResource(key) as Brush ?? Brushes.Gray;

    /// <summary>
    /// Removes the listed trademark, vendor and core-count fragments, trims the ends, and cuts the
    /// result to 22 characters; a blank name gives a dash. Spaces left inside the name by a removal
    /// are kept.
    /// </summary>
    private static string ShortCpu(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "—";
        var s = name.Replace("(R)", "").Replace("(TM)", "").Replace("AMD ", "")
                    .Replace("Intel ", "").Replace("CPU", "").Replace("Processor", "")
                    .Replace("8-Core", "").Replace("16-Core", "").Replace("24-Core", "").Trim();
        return s.Length > 22 ? s.Substring(0, 22) : s;
    }

    /// <summary>
    /// Works the same way as ShortCpu, with the GPU vendor and series prefixes and the same
    /// 22-character cut.
    /// </summary>
    private static string ShortGpu(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "—";
        var s = name.Replace("NVIDIA ", "").Replace("GeForce ", "").Trim();
        return s.Length > 22 ? s.Substring(0, 22) : s;
    }
}
