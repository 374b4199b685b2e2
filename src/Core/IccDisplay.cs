using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace Obtetec.Core;

/// <summary>
/// Puts an IccSettings on the monitors: its three 256-entry channel tables (IccSettings.BuildLut)
/// become a 768-entry gamma ramp written with SetDeviceGammaRamp to every display attached to the
/// desktop, and its saturation goes to the full-screen colour effect of ScreenColor. Each
/// display's own ramp is read before the first write and written back on Stop and Shutdown. With
/// "only while the game runs" a timer checks the foreground process twice a second and holds the
/// ramp only while the named executable is in front. Changed is raised, from any thread, whenever
/// Enabled or Applied may have changed.
/// </summary>
public static class IccDisplay
{
    private const int WatchMs = 500;

    private static readonly object Gate = new();
    /// <summary>Each display's ramp from before the first write, by device name.</summary>
    private static readonly Dictionary<string, ushort[]> Originals = new(StringComparer.OrdinalIgnoreCase);
    private static ushort[]? _ramp;
    private static double _saturation = 1d;
    private static bool _saturationSet;
    private static string _exe = "";
    private static bool _onlyGame;
    private static Timer? _watch;

    public static event Action? Changed;

    /// <summary>A preset is switched on (it may still be waiting for the game).</summary>
    public static bool Enabled { get; private set; }

    /// <summary>The ramp is on the displays right now.</summary>
    public static bool Applied { get; private set; }

    /// <summary>The device names last written, comma-separated.</summary>
    public static string TargetDisplay { get; private set; } = "";

    public static string LastMessage { get; private set; } = "";

    /// <summary>How the last restore went, e.g. "已恢复 2/2 台显示器".</summary>
    public static string LastRestoreResult { get; private set; } = "";

    /// <summary>
    /// Red, green then blue, 256 entries each, the 8-bit table value scaled to 16 bits (× 257), so
    /// the neutral settings give the identity ramp.
    /// </summary>
    public static ushort[] BuildRamp(IccSettings settings)
    {
        var ramp = new ushort[768];
        for (int c = 0; c < 3; c++)
        {
            var lut = settings.BuildLut(c);
            for (int i = 0; i < 256; i++) ramp[c * 256 + i] = (ushort)(lut[i] * 257);
        }
        return ramp;
    }

    /// <summary>
    /// The saturation factor the screen shows: ScreenSaturation in percent times the Saturation
    /// slider as a percent change, so 100 and 0 give 1 (unchanged).
    /// </summary>
    public static double SaturationScale(IccSettings settings) =>
        settings.ScreenSaturation / 100d * (1d + settings.Saturation / 100d);

    /// <summary>
    /// Switches settings on. Without onlyGame the ramp is written at once and false means no
    /// display took it; with onlyGame exe must name the game and the ramp follows its foreground.
    /// </summary>
    public static bool Apply(IccSettings settings, string exe, bool onlyGame, out string error)
    {
        error = "";
        exe = (exe ?? "").Trim();
        if (settings == null) { error = "没有可应用的参数。"; return false; }
        if (onlyGame && ExeName(exe).Length == 0) { error = "请先指定游戏进程，或取消“仅游戏前台”。"; return false; }
        lock (Gate)
        {
            var copy = settings.Clone();
            copy.Normalize();
            _ramp = BuildRamp(copy);
            _saturation = SaturationScale(copy);
            _exe = exe;
            _onlyGame = onlyGame;
            Enabled = true;
            if (onlyGame)
            {
                _watch ??= new Timer(_ => Watch(), null, Timeout.Infinite, Timeout.Infinite);
                _watch.Change(0, WatchMs);
                Sync();
            }
            else
            {
                _watch?.Change(Timeout.Infinite, Timeout.Infinite);
                if (!Write())
                {
                    error = LastMessage;
                    StopCore();
                    LastMessage = error;
                }
            }
        }
        Changed?.Invoke();
        return error.Length == 0;
    }

    /// <summary>Switches off and writes every display's own ramp back.</summary>
    public static void Stop()
    {
        lock (Gate) StopCore();
        Changed?.Invoke();
    }

    /// <summary>At exit: the same restore as Stop, without raising Changed.</summary>
    public static void Shutdown()
    {
        lock (Gate) StopCore();
    }

    /// <summary>
    /// A mode or monitor change resets ramps, so while the ramp should be on it is written again
    /// to the displays now attached.
    /// </summary>
    public static void HandleDisplayChanged()
    {
        lock (Gate)
        {
            if (!Enabled) return;
            if (_onlyGame) { Applied = false; Sync(); }
            else Write();
        }
        Changed?.Invoke();
    }

    /// <summary>The first display's ramp from before the first write; null when none is held.</summary>
    public static ushort[]? SnapshotOriginal()
    {
        lock (Gate)
        {
            var first = TargetDisplay.Split(", ")[0];
            return Originals.TryGetValue(first, out var ramp) ? (ushort[])ramp.Clone() : null;
        }
    }

    /// <summary>The ramp the first display holds now, read back from the hardware; null on failure.</summary>
    public static ushort[]? SnapshotRamp()
    {
        var dev = AurkynNative.AttachedDevices().Select(d => d.DeviceName).FirstOrDefault();
        return dev == null ? null : ReadRamp(dev);
    }

    private static void StopCore()
    {
        _watch?.Change(Timeout.Infinite, Timeout.Infinite);
        if (Enabled || Applied || Originals.Count > 0) Restore();
        Originals.Clear();
        Enabled = false;
        _ramp = null;
        LastMessage = "已停止 · " + LastRestoreResult;
    }

    private static void Watch()
    {
        bool before, after;
        lock (Gate)
        {
            if (!Enabled || !_onlyGame) return;
            before = Applied;
            Sync();
            after = Applied;
        }
        if (before != after) Changed?.Invoke();
    }

    /// <summary>Holds the ramp exactly while the game is the foreground process.</summary>
    private static void Sync()
    {
        var game = ExeName(_exe);
        bool inFront = string.Equals(ForegroundProcessName(), game, StringComparison.OrdinalIgnoreCase);
        if (inFront && !Applied)
        {
            if (Write()) LastMessage = $"{game} 在前台 · {LastMessage}";
        }
        else if (!inFront && Applied) Restore();
        if (!Applied && !inFront) LastMessage = $"等待 {game} 前台";
    }

    /// <summary>
    /// Writes the ramp to every attached display, reading each one's own ramp first if not yet
    /// held. True when at least one display took it.
    /// </summary>
    private static bool Write()
    {
        if (_ramp == null) return false;
        var devices = AurkynNative.AttachedDevices().Select(d => d.DeviceName).ToList();
        if (devices.Count == 0)
        {
            Applied = false;
            LastMessage = "未找到可写入的显示器。";
            return false;
        }
        var written = new List<string>();
        foreach (var dev in devices)
        {
            if (!Originals.ContainsKey(dev))
            {
                var own = ReadRamp(dev);
                if (own == null) continue;
                Originals[dev] = own;
            }
            if (WriteRamp(dev, _ramp)) written.Add(dev);
        }
        Applied = written.Count > 0;
        if (!Applied)
        {
            LastMessage = "显卡驱动拒绝了 LUT 写入（曲线超出驱动允许范围，或处于远程桌面）。";
            return false;
        }
        TargetDisplay = string.Join(", ", written);
        if (Math.Abs(_saturation - 1d) > 0.005) _saturationSet = ScreenColor.Apply(_saturation);
        else if (_saturationSet) { ScreenColor.Reset(); _saturationSet = false; }
        LastMessage = $"LUT 已生效 · {written.Count} 台显示器";
        return true;
    }

    private static void Restore()
    {
        int total = Originals.Count, done = 0;
        foreach (var (dev, ramp) in Originals)
            if (WriteRamp(dev, ramp)) done++;
        if (_saturationSet) { ScreenColor.Reset(); _saturationSet = false; }
        Applied = false;
        LastRestoreResult = total == 0 ? "无需恢复" : $"已恢复 {done}/{total} 台显示器";
    }

    private static string ExeName(string exe) => exe.Length == 0 ? "" : Path.GetFileNameWithoutExtension(exe);

    private static string ForegroundProcessName()
    {
        try
        {
            var hwnd = GetForegroundWindow();
            if (hwnd == 0) return "";
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0) return "";
            using var p = Process.GetProcessById((int)pid);
            return p.ProcessName;
        }
        catch { return ""; }
    }

    private static ushort[]? ReadRamp(string dev)
    {
        var hdc = CreateDC("DISPLAY", dev, null, 0);
        if (hdc == 0) return null;
        try
        {
            var ramp = new ushort[768];
            return GetDeviceGammaRamp(hdc, ramp) ? ramp : null;
        }
        finally { DeleteDC(hdc); }
    }

    private static bool WriteRamp(string dev, ushort[] ramp)
    {
        var hdc = CreateDC("DISPLAY", dev, null, 0);
        if (hdc == 0) return false;
        try { return SetDeviceGammaRamp(hdc, ramp); }
        finally { DeleteDC(hdc); }
    }

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateDC(string driver, string device, string? output, nint initData);

    [DllImport("gdi32.dll")]
    private static extern bool DeleteDC(nint hdc);

    [DllImport("gdi32.dll")]
    private static extern bool GetDeviceGammaRamp(nint hdc, [Out] ushort[] ramp);

    [DllImport("gdi32.dll")]
    private static extern bool SetDeviceGammaRamp(nint hdc, [In] ushort[] ramp);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);
}
