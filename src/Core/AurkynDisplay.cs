namespace Obtetec.Core;

/// <summary>
/// The displays attached to the desktop and the modes their drivers offer, read through
/// EnumDisplayDevices and EnumDisplaySettings. A device name of null or "" means the primary
/// display. Every read returns empty or zero results when Windows reports nothing.
/// </summary>
public static class AurkynDisplay
{
    /// <summary>One attached display. Label starts with "主屏" for the primary one.</summary>
    public sealed class DisplayOption
    {
        public string Device { get; init; } = "";
        public string Label { get; init; } = "";
        public override string ToString() => Label;
    }

    /// <summary>One resolution, whatever its refresh rates.</summary>
    public sealed class ResOption
    {
        public int W { get; init; }
        public int H { get; init; }
        public string Label => $"{W} × {H} · {RatioKey(W, H)}";
        public override string ToString() => Label;
    }

    /// <summary>
    /// Known screen shapes, so near sizes such as 1366 × 768 (16:9) or 3440 × 1440 (21:9) share
    /// the key players know them by.
    /// </summary>
    private static readonly (int W, int H)[] KnownRatios = { (16, 9), (16, 10), (4, 3), (5, 4), (21, 9), (32, 9), (3, 2) };

    /// <summary>
    /// Labels read "主屏 · name" for the primary display and "副屏 n · name" for the others.
    /// </summary>
    public static List<DisplayOption> Devices()
    {
        var list = new List<DisplayOption>();
        int n = 1;
        foreach (var d in AurkynNative.AttachedDevices())
        {
            var head = d.Primary ? "主屏" : $"副屏 {++n}";
            var name = string.IsNullOrWhiteSpace(d.DeviceString) ? d.DeviceName : d.DeviceString.Trim();
            list.Add(new DisplayOption { Device = d.DeviceName, Label = $"{head} · {name}" });
        }
        return list;
    }

    public static string PrimaryDevice() => AurkynNative.PrimaryDevice() ?? "";

    /// <summary>Distinct resolutions the driver lists, largest first.</summary>
    public static List<ResOption> Resolutions(string dev) =>
        Modes(dev).Select(m => (W: (int)m.PelsWidth, H: (int)m.PelsHeight))
            .Where(m => m.W > 0 && m.H > 0)
            .Distinct()
            .OrderByDescending(m => m.W * m.H).ThenByDescending(m => m.W)
            .Select(m => new ResOption { W = m.W, H = m.H })
            .ToList();

    /// <summary>Refresh rates offered at w × h, highest first. Rates of 0 or 1 mean "hardware default" and are left out.</summary>
    public static List<int> RefreshRates(string dev, int w, int h) =>
        Modes(dev).Where(m => m.PelsWidth == w && m.PelsHeight == h && m.DisplayFrequency > 1)
            .Select(m => (int)m.DisplayFrequency)
            .Distinct()
            .OrderByDescending(r => r)
            .ToList();

    /// <summary>The aspect keys of the modes, in the modes' order.</summary>
    public static List<string> Aspects(List<ResOption> modes) =>
        modes.Select(m => RatioKey(m.W, m.H)).Distinct().ToList();

    /// <summary>
    /// A known shape within 2% (e.g. "16:9"), otherwise the reduced fraction. Empty for a size of
    /// 0 or less.
    /// </summary>
    public static string RatioKey(int w, int h)
    {
        if (w <= 0 || h <= 0) return "";
        double r = (double)w / h;
        foreach (var k in KnownRatios)
            if (Math.Abs(r / ((double)k.W / k.H) - 1d) < 0.02) return $"{k.W}:{k.H}";
        int a = w, b = h;
        while (b != 0) (a, b) = (b, a % b);
        return $"{w / a}:{h / a}";
    }

    /// <summary>
    /// The largest mode with this aspect when preferHigh, else the smallest. Null when no mode has
    /// it.
    /// </summary>
    public static ResOption? BestForAspect(List<ResOption> modes, string ratioKey, bool preferHigh)
    {
        var same = modes.Where(m => RatioKey(m.W, m.H) == ratioKey);
        return preferHigh
            ? same.OrderByDescending(m => m.W * m.H).FirstOrDefault()
            : same.OrderBy(m => m.W * m.H).FirstOrDefault();
    }

    /// <summary>The mode in use; all zero when it cannot be read.</summary>
    public static void Current(string dev, out int w, out int h, out int hz)
    {
        w = h = hz = 0;
        var mode = AurkynNative.NewDevMode();
        try
        {
            if (!AurkynNative.EnumDisplaySettings(Device(dev), AurkynNative.EnumCurrentSettings, ref mode)) return;
        }
        catch { return; }
        w = (int)mode.PelsWidth;
        h = (int)mode.PelsHeight;
        hz = mode.DisplayFrequency > 1 ? (int)mode.DisplayFrequency : 0;
    }

    private static string? Device(string? dev) => string.IsNullOrWhiteSpace(dev) ? null : dev;

    private static List<DisplayAudit.DevMode> Modes(string? dev)
    {
        var list = new List<DisplayAudit.DevMode>();
        try
        {
            for (int i = 0; ; i++)
            {
                var mode = AurkynNative.NewDevMode();
                if (!AurkynNative.EnumDisplaySettings(Device(dev), i, ref mode)) break;
                list.Add(mode);
            }
        }
        catch { }
        return list;
    }
}
