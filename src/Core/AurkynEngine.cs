using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Obtetec.Core;

/// <summary>
/// The cruise loop: every PollMs a background thread looks for a process named in GameExes. Once
/// one has run for DelayMs the display is switched to GameW × GameH at GameHz with
/// ChangeDisplaySettingsEx; when it exits the desktop mode comes back (DeskW × DeskH, or the
/// registry mode when those are 0). Changes are dynamic, never written to the registry. While
/// paused the loop still reports the game but switches nothing. Events go to the AURKYN log.
/// </summary>
public sealed class AurkynEngine
{
    private readonly object _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private AurkynSettings _cfg;
    private Thread? _thread;
    private volatile bool _stop;
    /// <summary>The display is in the game mode this engine set.</summary>
    private bool _switched;
    /// <summary>A switch failed for the game now running; not retried until it exits.</summary>
    private bool _failed;
    private DateTime _seenAt;

    public AurkynEngine(AurkynSettings cfg) => _cfg = cfg.Clone();

    public bool IsRunning => _thread?.IsAlive == true;
    public bool GameRunning { get; private set; }
    public bool Paused { get; private set; }
    public string? GameProcName { get; private set; }
    public string LastMsg { get; private set; } = "";
    public int SwitchCount { get; private set; }

    public void Start()
    {
        lock (_gate)
        {
            if (IsRunning) return;
            _stop = false;
            Paused = false;
            _thread = new Thread(Loop) { IsBackground = true, Name = "AURKYN" };
            _thread.Start();
        }
        Note("监听已启动: " + _cfg.GameExes);
    }

    /// <summary>Ends the loop and, if the game mode is still set, restores the desktop.</summary>
    public void Stop()
    {
        if (!IsRunning && !_switched) return;
        _stop = true;
        _wake.Set();
        _thread?.Join(5000);
        lock (_gate)
        {
            if (_switched) Restore(_cfg);
            GameRunning = false;
            GameProcName = null;
            Paused = false;
        }
        Note("监听已停止");
    }

    /// <summary>
    /// Takes a copy of new settings at once, so later edits of the caller's object do not reach the
    /// engine. If the game mode is set and its size, rate or display changed, the desktop is
    /// restored first so the next poll switches to the new mode.
    /// </summary>
    public void ApplySettings(AurkynSettings cfg)
    {
        lock (_gate)
        {
            var old = _cfg;
            _cfg = cfg.Clone();
            if (_switched && (old.GameW != cfg.GameW || old.GameH != cfg.GameH || old.GameHz != cfg.GameHz || old.DisplayDevice != cfg.DisplayDevice))
            {
                Restore(old);
                _failed = false;
            }
        }
        _wake.Set();
    }

    public void SetPaused(bool paused)
    {
        Paused = paused;
        Note(paused ? "监听已暂停" : "监听已恢复");
        _wake.Set();
    }

    /// <summary>
    /// Restores the desktop mode now, running or not. While the game still runs and the engine is
    /// not paused, the next poll switches back. Throws when Windows refuses the mode.
    /// </summary>
    public void ForceRestore()
    {
        lock (_gate)
        {
            if (!Restore(_cfg)) throw new InvalidOperationException(LastMsg);
        }
    }

    private void Loop()
    {
        while (!_stop)
        {
            try { Tick(); }
            catch (Exception e) { Note("轮询出错: " + e.Message); }
            AurkynSettings cfg;
            lock (_gate) cfg = _cfg;
            _wake.WaitOne(Math.Max(250, cfg.PollMs));
        }
    }

    private void Tick()
    {
        lock (_gate)
        {
            var cfg = _cfg;
            var game = FindGame(cfg.GameExes);
            if (game != null && !GameRunning)
            {
                _seenAt = DateTime.Now;
                Note("检测到 " + game);
            }
            else if (game == null && GameRunning) Note("游戏已退出");
            GameRunning = game != null;
            GameProcName = game;
            if (game == null) _failed = false;
            if (Paused || _stop) return;

            if (game != null && !_switched && !_failed && (DateTime.Now - _seenAt).TotalMilliseconds >= cfg.DelayMs)
            {
                if (SetMode(cfg.DisplayDevice, cfg.GameW, cfg.GameH, cfg.GameHz))
                {
                    _switched = true;
                    SwitchCount++;
                    Note($"已切换 {cfg.GameW} × {cfg.GameH}{(cfg.GameHz > 0 ? $" · {cfg.GameHz} Hz" : "")}");
                }
                else _failed = true;
            }
            else if (game == null && _switched) Restore(cfg);
        }
    }

    /// <summary>The first listed executable with a running process, as listed; null when none runs.</summary>
    private static string? FindGame(string exes)
    {
        foreach (var exe in (exes ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var name = exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? exe[..^4] : exe;
            var found = Process.GetProcessesByName(Path.GetFileName(name));
            foreach (var p in found) p.Dispose();
            if (found.Length > 0) return exe;
        }
        return null;
    }

    /// <summary>DeskW × DeskH when set, otherwise the mode saved in the registry.</summary>
    private bool Restore(AurkynSettings cfg)
    {
        bool ok;
        if (cfg.DeskW > 0 && cfg.DeskH > 0) ok = SetMode(cfg.DisplayDevice, cfg.DeskW, cfg.DeskH, 0);
        else
        {
            int r = AurkynNative.ChangeDisplaySettingsExReset(Device(cfg.DisplayDevice), 0, 0, 0, 0);
            ok = r == AurkynNative.DispChangeSuccessful;
            if (!ok) Note($"恢复桌面失败 (代码 {r})");
        }
        if (ok)
        {
            _switched = false;
            Note(cfg.DeskW > 0 && cfg.DeskH > 0 ? $"已恢复桌面 {cfg.DeskW} × {cfg.DeskH}" : "已恢复系统分辨率");
        }
        return ok;
    }

    /// <summary>
    /// Switches dev to w × h. A rate of 0 takes the registry mode's rate when offered at that size,
    /// otherwise the highest offered.
    /// </summary>
    private bool SetMode(string dev, int w, int h, int hz)
    {
        var device = Device(dev);
        var mode = AurkynNative.NewDevMode();
        if (!AurkynNative.EnumDisplaySettings(device, AurkynNative.EnumCurrentSettings, ref mode))
        {
            Note("读取当前显示模式失败");
            return false;
        }
        if (hz <= 0)
        {
            var rates = AurkynDisplay.RefreshRates(dev, w, h);
            var saved = AurkynNative.NewDevMode();
            int system = AurkynNative.EnumDisplaySettings(device, AurkynNative.EnumRegistrySettings, ref saved) ? (int)saved.DisplayFrequency : 0;
            hz = rates.Contains(system) ? system : rates.FirstOrDefault();
        }
        mode.PelsWidth = (uint)w;
        mode.PelsHeight = (uint)h;
        mode.Fields = AurkynNative.DmPelsWidth | AurkynNative.DmPelsHeight;
        if (hz > 0)
        {
            mode.DisplayFrequency = (uint)hz;
            mode.Fields |= AurkynNative.DmDisplayFrequency;
        }
        int result = AurkynNative.ChangeDisplaySettingsEx(device, ref mode, 0, 0, 0);
        if (result == AurkynNative.DispChangeSuccessful) return true;
        Note($"切换 {w} × {h}{(hz > 0 ? $" · {hz} Hz" : "")} 失败 (代码 {result})");
        return false;
    }

    private static string? Device(string? dev) => string.IsNullOrWhiteSpace(dev) ? null : dev;

    private void Note(string message)
    {
        LastMsg = message;
        AurkynSettings.Log("[引擎] " + message);
    }
}
