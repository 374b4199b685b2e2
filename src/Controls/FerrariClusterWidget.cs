/*
 * Shows one of three gauge layouts and fills every layout with the latest hardware readings.
 * ApplyVariant picks the visible layout once, from the OBTETEC_FERRARI_VARIANT environment
 * variable. Update clamps the usage values to 0 to 100, stores all readings in fields and calls
 * ApplyReadings. ApplyReadings formats the readings and writes them into the named controls of all
 * three layouts, hidden ones included. CPU usage also drives the three dials through one shared
 * animation.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Obtetec.Controls;

/// <summary>Ferrari-style cluster — one live layout at a time.</summary>
public partial class FerrariClusterWidget : System.Windows.Controls.UserControl, IGaugeCluster
{
    private double _cpuUsage;
    private double _gpuUsage;
    private double _memUsage;
    private int? _cpuTempC;
    private int? _gpuTempC;
    private double _cpuGhz;
    private double _gpuGhz;
    private int _memSpeedMt;
    /// <summary>
    /// The CPU usage the dials were last animated toward, used to skip small changes.
    /// </summary>
    private double _dialValue;

    public FerrariClusterWidget()
    {
        InitializeComponent();
        ApplyVariant();
        // Readings are applied right after construction and again on Loaded; ApplyReadings returns
        // early while any dial is still null.
        Loaded += (_, _) => ApplyReadings();
        ApplyReadings();
    }

    /// <summary>
    /// Переключение: переменная среды <c>OBTETEC_FERRARI_VARIANT</c>:
    /// horizon/lux2 → three, minimal/lux3 → mono, иначе five.
    /// </summary>
    private void ApplyVariant()
    {
        // An unset or unrecognised value falls back to the five layout; matching ignores case and
        // surrounding spaces.
        var env = System.Environment.GetEnvironmentVariable("OBTETEC_FERRARI_VARIANT")?.Trim().ToLowerInvariant();
        var v = env switch
        {
            "horizon" or "lux2" => "three",
            "minimal" or "lux3" => "mono",
            _ => "five",
        };
        LuxOpen.Visibility = v == "five" ? Visibility.Visible : Visibility.Collapsed;
        LuxThree.Visibility = v == "three" ? Visibility.Visible : Visibility.Collapsed;
        LuxMono.Visibility = v == "mono" ? Visibility.Visible : Visibility.Collapsed;
    }

    public void Update(
        double cpuUsage,
        int? cpuTempC,
        double cpuGhz,
        double gpuUsage,
        int? gpuTempC,
        double gpuGhz,
        double memUsage,
        int memSpeedMt)
    {
        _cpuUsage = Math.Clamp(cpuUsage, 0, 100);
        _gpuUsage = Math.Clamp(gpuUsage, 0, 100);
        _memUsage = Math.Clamp(memUsage, 0, 100);
        _cpuTempC = cpuTempC;
        _gpuTempC = gpuTempC;
        _cpuGhz = cpuGhz;
        _gpuGhz = gpuGhz;
        _memSpeedMt = memSpeedMt;
        ApplyReadings();
    }

    private void ApplyReadings()
    {
        if (A_Dial is null || B_Dial is null || C_Dial is null)
            return;

        // A frequency of 0.05 or less and a memory speed of zero or less show as a dash; a
        // temperature needs a non-null value of 0 or more.
        string cpuFreq = _cpuGhz > 0.05 ? $"{_cpuGhz:0.0}" : "—";
        string memSpeed = _memSpeedMt > 0 ? $"{_memSpeedMt} MT/s" : "—";
        string gpuTempText = _gpuTempC is >= 0 ? $"{_gpuTempC} °C" : "—";
        string gpuTempNum = _gpuTempC is >= 0 ? $"{_gpuTempC}" : "—";
        string gpuGhzShort = _gpuGhz > 0.05 ? $"{_gpuGhz:0.0}G" : "";
        // Combines GPU temperature and clock: 65 and 1.8 give "65 °C · 1.8G", no temperature with
        // 1.8 gives "1.8G", and no clock leaves only the temperature text or a dash.
        string gpuSub = string.IsNullOrEmpty(gpuGhzShort)
            ? gpuTempText
            : (gpuTempText == "—" ? gpuGhzShort : gpuTempText + " · " + gpuGhzShort);
        string cpuUsageStr = $"{_cpuUsage:0}%";
        string gpuUsageStr = $"{_gpuUsage:0}%";
        string memUsageStr = $"{_memUsage:0}%";

        // Five
        A_FreqPod.Value = cpuFreq;
        A_GpuPod.Value = $"{_gpuUsage:0}";
        A_GpuPod.Sub = gpuSub;
        A_GpuPod.Progress = _gpuUsage;
        A_MemPod.Value = $"{_memUsage:0}";
        A_MemPod.Sub = memSpeed;
        A_MemPod.Progress = _memUsage;
        A_TempPod.Value = gpuTempNum;
        A_TempPod.Sub = "GPU";
        A_CpuValue.Text = cpuUsageStr;
        A_CpuTemp.Text = _cpuTempC is >= 0 ? $"CPU TEMP {_cpuTempC}°" : "CPU TEMP —";

        // Horizon
        B_GpuPod.Value = $"{_gpuUsage:0}";
        B_GpuPod.Sub = gpuSub;
        B_GpuPod.Progress = _gpuUsage;
        B_MemPod.Value = $"{_memUsage:0}";
        B_MemPod.Sub = memSpeed;
        B_MemPod.Progress = _memUsage;
        B_Freq.Text = _cpuGhz > 0.05 ? cpuFreq + " GHz" : "—";
        B_Temp.Text = gpuTempText;
        B_CpuValue.Text = cpuUsageStr;

        // Mono (LUX-3 «Минимал», с полосками и техдиаграммой)
        C_GpuValue.Text = gpuUsageStr;
        C_GpuSub.Text = gpuSub;
        C_MemValue.Text = memUsageStr;
        C_MemSub.Text = memSpeed;
        C_Freq.Text = _cpuGhz > 0.05 ? cpuFreq + " GHz" : "—";
        C_Temp.Text = gpuTempText;

        // Bar width scales usage from 0 to 100 onto 118 units, so 50% gives 59.
        C_GpuBar.Width = 118 * _gpuUsage / 100;
        C_MemBar.Width = 118 * _memUsage / 100;
        C_CpuValue.Text = cpuUsageStr;

        // Restarts the animation only when usage has moved more than 0.25 from the last target, or
        // when the dial sits near zero and usage does not. Example: a dial at 40 with usage 40.2
        // is left alone.
        if (Math.Abs(_cpuUsage - _dialValue) > 0.25 || (_dialValue <= 0.01 && _cpuUsage > 0.01))
        {
            _dialValue = _cpuUsage;
            // One animation instance is started on all three dials, and HoldEnd keeps them at the
            // target once the 520 ms run ends.
            var anim = new DoubleAnimation(_cpuUsage, TimeSpan.FromMilliseconds(520))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            };
            A_Dial.BeginAnimation(FerrariDial.ValueProperty, anim);
            B_Dial.BeginAnimation(FerrariDial.ValueProperty, anim);
            C_Dial.BeginAnimation(FerrariDial.ValueProperty, anim);
        }
    }
}
