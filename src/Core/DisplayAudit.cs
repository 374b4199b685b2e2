/*
 * Reads the primary display's resolution, refresh rate and colour depth and turns them into a
 * verdict, a tone and a localized detail line. Collect first takes the monitor count and primary
 * bounds from Windows Forms. It then asks user32 EnumDisplaySettings for the current mode, whose
 * positive sizes override those bounds. Either source can fail on its own: failures leave zeros,
 * which the verdict and the text treat as unknown. Nothing on the display is changed.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Obtetec.Core;

namespace Obtetec.Core;

/// <summary>
/// Result of Collect, where Tone is set to neutral, good, warn or bad.
/// </summary>
public sealed class DisplayAuditReport
{
    public string DeviceName { get; init; } = "";
    public int Width { get; init; }
    public int Height { get; init; }
    public int RefreshHz { get; init; }
    public int BitsPerPel { get; init; }
    public double ScalePercent { get; init; }
    public int MonitorCount { get; init; }
    public string Verdict { get; init; } = "";
    public string Tone { get; init; } = "neutral";
    public string Detail { get; init; } = "";
}

public static class DisplayAudit
{
    /// <summary>
    /// A mode index of -1 asks for the mode currently in use rather than an entry from the mode
    /// list.
    /// </summary>
    private const int EnumCurrentSettings = -1;

    /// <summary>
    /// Managed mirror of the Win32 DEVMODE layout for displays. Field order and the two
    /// 32-character strings must match it, because Marshal.SizeOf of this struct is passed in Size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct DevMode
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public ushort SpecVersion;
        public ushort DriverVersion;
        public ushort Size;
        public ushort DriverExtra;
        public uint Fields;
        public int PositionX;
        public int PositionY;
        public uint DisplayOrientation;
        public uint DisplayFixedOutput;
        public short Color;
        public short Duplex;
        public short YResolution;
        public short TTOption;
        public short Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string FormName;
        public ushort LogPixels;
        public uint BitsPerPel;
        public uint PelsWidth;
        public uint PelsHeight;
        public uint DisplayFlags;
        public uint DisplayFrequency;
        public uint IcmMethod;
        public uint IcmIntent;
        public uint MediaType;
        public uint DitherType;
        public uint Reserved1;
        public uint Reserved2;
        public uint PanningWidth;
        public uint PanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string deviceName, int modeNum, ref DevMode devMode);

    /// <summary>
    /// The caller supplies scalePercent. Zero or a negative value becomes 100, and the value is
    /// only echoed into the detail text, not measured here.
    /// </summary>
    public static DisplayAuditReport Collect(double scalePercent = 0)
    {
        var monitors = 1;
        var width = 0;
        var height = 0;
        try
        {
            // Math.Max keeps the count at 1 or more. If the Screen calls throw, the defaults of
            // one monitor and zero size remain.
            monitors = Math.Max(1, Screen.AllScreens.Length);
            var primary = Screen.PrimaryScreen;
            if (primary != null)
            {
                width = primary.Bounds.Width;
                height = primary.Bounds.Height;
            }
        }
        catch { }

        // Size must be set before the call so the API knows how large the struct it fills is.
        var mode = new DevMode { Size = (ushort)Marshal.SizeOf<DevMode>() };
        var ok = false;
        // A null device name selects the current display device, and any marshalling exception
        // counts as a failed call.
        try { ok = EnumDisplaySettings(null, EnumCurrentSettings, ref mode); }
        catch { ok = false; }
        if (ok)
        {
            // The native mode's sizes replace the Screen bounds only when they are positive.
            if (mode.PelsWidth > 0) width = (int)mode.PelsWidth;
            if (mode.PelsHeight > 0) height = (int)mode.PelsHeight;
        }
        // A frequency of 0 or 1 means the hardware default, so both are treated as an unknown
        // rate.
        var hz = ok && mode.DisplayFrequency > 1 ? (int)mode.DisplayFrequency : 0;
        var bpp = ok ? (int)mode.BitsPerPel : 0;
        var deviceName = ok ? (mode.DeviceName ?? "").Trim() : "";
        if (scalePercent <= 0) scalePercent = 100;

        // The verdict ladder runs as follows. A missing size gives bad. A rate of 120 Hz or more
        // gives good, with the higher label when width is at least 2560 (for example 2560×1440 at
        // 144 Hz). A rate of 90 to 119 gives warn, and any other known rate gives warn with the 60
        // Hz label. An unknown rate with a known size keeps the neutral default.
        string verdict = Localization.T("待确认"), tone = "neutral";
        if (width <= 0 || height <= 0) { verdict = Localization.T("读取失败"); tone = "bad"; }
        else if (hz >= 120) { verdict = width >= 2560 ? Localization.T("高分高刷") : Localization.T("高刷已开启"); tone = "good"; }
        else if (hz >= 90) { verdict = Localization.T("高刷边缘"); tone = "warn"; }
        else if (hz > 0) { verdict = Localization.T("60Hz 档"); tone = "warn"; }

        var resolution = width > 0 && height > 0 ? $"{width}×{height}" : Localization.T("未知");
        var refresh = hz > 0 ? $"{hz}Hz" : Localization.T("刷新率未知");
        var color = bpp > 0 ? $"{bpp}-bit" : Localization.T("色深未知");
        // {3:0} prints the scale rounded to a whole number, so 125.4 appears as 125.
        var detail = Localization.T("主屏 {0} · {1} · {2} · 缩放 {3:0}% · {4} 台显示器；只读检测，不修改分辨率、刷新率或 HDR。", resolution, refresh, color, scalePercent, monitors);
        return new DisplayAuditReport { Width = width, Height = height, RefreshHz = hz, BitsPerPel = bpp, ScalePercent = scalePercent, MonitorCount = monitors, DeviceName = deviceName, Verdict = verdict, Tone = tone, Detail = detail };
    }
}
