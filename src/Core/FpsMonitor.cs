/*
 * Measures a detected game's frame rate by running PresentMon as a child process and parsing its
 * CSV output line by line. EnsureAuto, called on a timer, picks a target process, checks elevation
 * and calls Start. Start launches PresentMon and two async readers; the stdout reader feeds frame
 * times into a bounded queue through AddFrame, which recomputes the figures. Gate guards every
 * mutable static. A generation counter, advanced by StopLocked and by each launch, lets readers
 * from an older PresentMon run discard their results. Snapshot gives callers a copy of the state
 * plus the frame-time buffer.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace Obtetec.Core;

/// <summary>
/// 低开销游戏 FPS 监测：自动检测前台/最近运行的游戏进程，启动 PresentMon
/// （ETW，无需注入游戏、无需 DirectX 绘制）解析真实帧时间，得到 1% Low FPS
/// 与平均 FPS。PresentMon 需要管理员权限初始化 ETW，因此未管理员启动时给出
/// 清晰提示而不是静默失败。
/// </summary>
public static class FpsMonitor
{
    /// <summary>
    /// Frame times in milliseconds are kept up to this count, oldest dropped first, so AvgFps and
    /// 1% Low always cover at most the latest 600 frames.
    /// </summary>
    private const int MaxSamples = 600;   // 约 10 秒 @ 60fps
    private const int RecentSamples = 90; // 控制面板显示最近 ~1.5 秒平均

    /// <summary>
    /// Single lock for every static field below; helpers ending in Locked expect the caller to
    /// already hold it.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Frame intervals in ms from PresentMon, oldest at the head; cleared whenever a new target
    /// starts or monitoring stops.
    /// </summary>
    private static readonly Queue<double> Frames = new();
    /// <summary>
    /// Names compared case-insensitively that ForegroundGame never treats as a game, even when
    /// their window has focus.
    /// </summary>
    private static readonly HashSet<string> IgnoredForeground = new(StringComparer.OrdinalIgnoreCase)
    {
        "obtetec", "explorer", "applicationframehost", "shellexperiencehost",
        "searchhost", "startmenuexperiencehost", "textinputhost", "lockapp",
        "taskmgr", "systemsettings", "powershell", "pwsh", "cmd", "conhost",
        "windowsterminal", "devenv", "code", "chrome", "msedge", "firefox",
        "brave", "opera", "discord", "spotify", "steam", "steamwebhelper",
        "epicgameslauncher", "battle.net", "wechat", "qq", "telegram", "doubao",
        "notion", "obsidian", "figma", "photoshop", "presentmon"
    };
    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hWnd, out uint processId);

    /// <summary>
    /// The running PresentMon process and the token that stops its readers; Start replaces both
    /// together and StopLocked clears both.
    /// </summary>
    private static Process? _process;
    private static CancellationTokenSource? _cts;
    /// <summary>
    /// Name of the monitored process without .exe; empty when nothing is started.
    /// </summary>
    private static string _current = "";
    /// <summary>
    /// Throttle timestamps: _lastDetect limits EnsureAuto to one detection per 2 s, _lastStart
    /// blocks relaunching the same target within 3 s, and _lastCalc limits recomputation in
    /// AddFrame to once per 180 ms.
    /// </summary>
    private static DateTime _lastDetect = DateTime.MinValue;
    private static DateTime _lastStart = DateTime.MinValue;
    private static DateTime _lastCalc = DateTime.MinValue;
    /// <summary>
    /// Readers capture this value at launch and stop affecting state once it has moved on.
    /// </summary>
    private static int _generation;
    private static FpsState _state = new() { Message = "等待游戏启动；检测到游戏后自动开始。" };

    public static FpsState Snapshot
    {
        get
        {
            // Builds a new FpsState under the lock so callers never share the live object;
            // RecentFrameMs copies the whole queue, up to 600 entries, not only the recent 90.
            lock (Gate)
                return new FpsState
                {
                    Running = _state.Running,
                    NeedsElevation = _state.NeedsElevation,
                    ProcessName = _state.ProcessName,
                    Fps = _state.Fps,
                    OnePercentLow = _state.OnePercentLow,
                    AvgFps = _state.AvgFps,
                    At = _state.At,
                    Message = _state.Message,
                    RecentFrameMs = Frames.ToArray()
                };
        }
    }

    /// <summary>定时调用：自动检测/启动/停止监测。</summary>
    public static void EnsureAuto()
    {
        var now = DateTime.Now;
        lock (Gate)
        {
            // Calls within 2 s of the last accepted one return at once; the timestamp is set
            // before detection so overlapping timer ticks do not both detect.
            if ((now - _lastDetect).TotalSeconds < 2)
                return;
            _lastDetect = now;
        }

        // Detection runs outside the lock because it enumerates processes and loads the
        // performance profile.
        var detected = DetectProcess();
        if (string.IsNullOrWhiteSpace(detected))
        {
            lock (Gate)
            {
                // No target: stop any running capture and reset to the waiting state, clearing the
                // name and figures.
                if (_state.Running)
                    StopLocked();
                _state.Running = false;
                _state.NeedsElevation = false;
                _state.Fps = 0;
                _state.OnePercentLow = 0;
                _state.AvgFps = 0;
                _state.ProcessName = "";
                _state.Message = "等待游戏启动；检测到游戏后自动开始。";
            }
            return;
        }

        if (!Admin.IsElevated)
        {
            lock (Gate)
            {
                // Without elevation nothing is launched; the detected name is kept so the message
                // can say which game needs it.
                if (_state.Running)
                    StopLocked();
                _state.Running = false;
                _state.NeedsElevation = true;
                _state.ProcessName = detected;
                _state.Fps = 0;
                _state.OnePercentLow = 0;
                _state.AvgFps = 0;
                _state.Message = $"检测到 {detected}；FPS 监测需要管理员权限，请以管理员身份重启 OBTETEC。";
            }
            return;
        }

        lock (Gate)
        {
            // Skip when the same target is already being read, when an elevation error stands for
            // it while it still runs, or when it was launched under 3 s ago; a different name
            // falls through to Start, which stops the old capture.
            if (_state.Running && string.Equals(_current, detected, StringComparison.OrdinalIgnoreCase))
                return;
            if (_state.NeedsElevation && string.Equals(_current, detected, StringComparison.OrdinalIgnoreCase)
                && IsRunning(detected))
                return;
            if ((now - _lastStart).TotalSeconds < 3 && string.Equals(_current, detected, StringComparison.OrdinalIgnoreCase))
                return;
        }

        Start(detected);
    }

    public static bool Start(string processName)
    {
        // Names are normalized first, so "Game.exe" and Game address the same target; an empty
        // result is reported as no game found.
        processName = Normalize(processName);
        if (string.IsNullOrWhiteSpace(processName))
        {
            SetError("没有检测到游戏进程；先启动游戏再试。", false);
            return false;
        }

        // A null path means the PresentMon executable was not found, so monitoring is reported
        // unavailable.
        var presentMon = PresentMonCapture.Executable;
        if (presentMon is null)
        {
            SetError("未检测到 PresentMon.exe；将官方文件放到 tools 文件夹后再试。", false);
            return false;
        }

        // Checked again because Start is public and can be called without EnsureAuto; this error
        // sets NeedsElevation.
        if (!Admin.IsElevated)
        {
            SetError("FPS 监测需要管理员权限；请右键 OBTETEC → 以管理员身份重启。", true);
            return false;
        }

        lock (Gate)
        {
            // Same live target: returns true without restarting and keeps the existing frame
            // buffer.
            if (_process is not null && !_process.HasExited && string.Equals(_current, processName, StringComparison.OrdinalIgnoreCase))
                return true;

            // Stopping first kills any previous PresentMon and advances the generation, so its
            // readers cannot write into the new state.
            StopLocked();
            _lastStart = DateTime.Now;
            _current = processName;
            _lastCalc = DateTime.MinValue;
            Frames.Clear();
            // A new state object replaces the old one, dropping any earlier NeedsElevation flag
            // and figures.
            _state = new FpsState
            {
                Running = true,
                ProcessName = processName,
                Message = $"已连接 {processName}，等待帧数据…",
                At = DateTime.Now
            };

            // Incremented after StopLocked's own increment, so this value differs from every
            // earlier run's and is handed to both readers.
            var generation = ++_generation;
            // 实时监测：不记 ETL，只流式输出 CSV。
            // 进程退出时 PresentMon 自行结束。
            var args = $"--process_name {Quote(processName)} --output_stdout --no_console_stats --v1_metrics " +
                       "--session_name OBTETEC-FPS --stop_existing_session --terminate_on_proc_exit";
            // The arguments select the target by name, print CSV to stdout without console stats,
            // stop any session with the same fixed name, and end PresentMon when the target exits;
            // both redirected streams are read as UTF-8 by the readers started below.
            var psi = new ProcessStartInfo(presentMon, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardOutputEncoding = Encoding.UTF8,
                StandardErrorEncoding = Encoding.UTF8
            };

            try
            {
                // Process.Start can return null without throwing; that case and any exception both
                // tear down and report the failure while still holding the lock.
                var proc = Process.Start(psi);
                if (proc is null)
                {
                    StopLocked();
                    SetErrorLocked("PresentMon 启动失败。", false);
                    return false;
                }

                _process = proc;
                _cts = new CancellationTokenSource();
                // Readers run unawaited; they take Gate themselves, so they touch state only after
                // this lock is released.
                _ = ReadStdoutAsync(proc, _cts.Token, generation);
                _ = ReadStderrAsync(proc, _cts.Token, generation);
                return true;
            }
            catch (Exception ex)
            {
                StopLocked();
                SetErrorLocked("FPS 监测启动失败：" + ex.Message, false);
                return false;
            }
        }
    }

    public static void Stop()
    {
        lock (Gate)
            StopLocked();
    }

    /// <summary>
    /// Caller must hold Gate.
    /// </summary>
    private static void StopLocked()
    {
        // Advancing first makes any in-flight AddFrame or reader cleanup from the old run see a
        // stale generation and do nothing.
        _generation++;
        // Each teardown step swallows its own exception, e.g. the process exiting between
        // HasExited and Kill, so the remaining steps still run.
        try { _cts?.Cancel(); } catch { }
        try
        {
            if (_process is not null && !_process.HasExited)
                _process.Kill(entireProcessTree: true);
        }
        catch { }
        try { _cts?.Dispose(); } catch { }
        try { _process?.Dispose(); } catch { }
        _cts = null;
        _process = null;
        _current = "";
        _lastCalc = DateTime.MinValue;
        Frames.Clear();
        // The stopped message only replaces a running state, so an error message set earlier stays
        // visible.
        if (_state.Running)
            _state.Message = "FPS 监测已停止。";
        _state.Running = false;
        _state.Fps = 0;
        _state.OnePercentLow = 0;
        _state.AvgFps = 0;
    }

    private static async Task ReadStdoutAsync(Process proc, CancellationToken ct, int generation)
    {
        // Index of the frame-interval column, found from the header; until it is found every line
        // is skipped.
        var frameCol = -1;
        try
        {
            var reader = proc.StandardOutput;
            while (!ct.IsCancellationRequested)
            {
                // Null means PresentMon closed stdout, such as after the target exits.
                var line = await reader.ReadLineAsync(ct);
                if (line is null)
                    break;
                // Lines before one containing MsBetweenPresents are discarded; the index is that
                // of the first column whose name contains it.
                if (frameCol < 0)
                {
                    // 表头里含有帧间隔列。兼容普通/详细 CSV：直接按列名找。
                    if (line.Contains("MsBetweenPresents", StringComparison.OrdinalIgnoreCase))
                        frameCol = Array.FindIndex(SplitCsv(line), c => c.Contains("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
                    continue;
                }

                var parts = SplitCsv(line);
                // Rows that are too short, non-numeric, non-positive or over 2000 ms are dropped;
                // invariant culture keeps the dot as decimal separator regardless of locale.
                if (parts.Length <= frameCol)
                    continue;
                if (!double.TryParse(parts[frameCol], System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out var ms))
                    continue;
                if (ms <= 0 || ms > 2000)
                    continue;
                AddFrame(ms, generation);
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // Read errors are reported only if this run is still current.
            SetErrorIfCurrent("FPS 读取失败：" + ex.Message, false, generation);
        }
        finally
        {
            // When the stream ends for the current run, Running goes false and a still-waiting
            // message from Start is replaced; error and figure messages stay.
            lock (Gate)
            {
                if (generation == _generation)
                {
                    _state.Running = false;
                    if (_state.Message.StartsWith("已连接", StringComparison.Ordinal))
                        _state.Message = "游戏已退出或 PresentMon 已停止。";
                }
            }
        }
    }

    private static async Task ReadStderrAsync(Process proc, CancellationToken ct, int generation)
    {
        try
        {
            // Reads stderr to the end, so this completes only when PresentMon closes the stream or
            // the token is cancelled.
            var text = await proc.StandardError.ReadToEndAsync(ct);
            text = (text ?? "").Trim();
            if (text.Length == 0)
                return;
            // Only the last 500 characters are kept, e.g. a 1,200-character dump keeps characters
            // 700 onward.
            if (text.Length > 500)
                text = text[^500..];
            lock (Gate)
            {
                // Ignored for an older run or when an elevation message already stands;
                // access-denial wording sets NeedsElevation, and any other text becomes the
                // message as is.
                if (generation == _generation && !_state.NeedsElevation)
                {
                    if (text.Contains("elevated privilege", StringComparison.OrdinalIgnoreCase)
                        || text.Contains("access denied", StringComparison.OrdinalIgnoreCase))
                    {
                        _state.NeedsElevation = true;
                        _state.Message = "PresentMon 无法启动 ETW（access denied）；请以管理员身份重启，或把当前账号加入 Performance Log Users 组。";
                    }
                    else
                        _state.Message = text;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch
        {
        }
    }

    /// <summary>
    /// Called for each parsed frame; frames from an older generation are discarded.
    /// </summary>
    private static void AddFrame(double ms, int generation)
    {
        lock (Gate)
        {
            if (generation != _generation)
                return;
            Frames.Enqueue(ms);
            while (Frames.Count > MaxSamples)
                Frames.Dequeue();

            // 面板显示最近 ~1.5 秒的平均 FPS（更灵敏）。
            // 1% Low / 均值按完整窗口计算（更稳定）。
            var now = DateTime.Now;
            // Figures are recomputed at most every 180 ms; frames arriving in between are only
            // queued.
            if ((now - _lastCalc).TotalMilliseconds < 180)
                return;
            _lastCalc = now;

            var arr = Frames.ToArray();
            if (arr.Length == 0)
                return;

            // Fps averages the last 90 intervals and AvgFps the whole queue; each turns a mean
            // interval into fps as 1000 / ms, e.g. 16.67 ms gives about 60.
            var recent = arr.Length > RecentSamples ? arr[^RecentSamples..] : arr;
            var rAvg = recent.Average();
            var avg = arr.Average();
            var sorted = arr.OrderBy(v => v).ToArray();
            // 1% Low averages the slowest 1% of intervals, rounded up and at least one: 600
            // samples use 6 frames, 50 samples use 1; a mean of 25 ms over them gives 40.
            var count = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
            var worst = sorted.Skip(sorted.Length - count).Average();
            // Incoming frames set Running back to true even after a reader's cleanup or an error
            // cleared it.
            _state.Running = true;
            _state.Fps = rAvg <= 0 ? 0 : 1000.0 / rAvg;
            _state.AvgFps = avg <= 0 ? 0 : 1000.0 / avg;
            _state.OnePercentLow = worst <= 0 ? 0 : 1000.0 / worst;
            _state.At = DateTime.Now;
            _state.Message = $"正在监测 {_state.ProcessName} · 1% Low {_state.OnePercentLow:0.0} · Avg {_state.AvgFps:0.0}";
        }
    }

    /// <summary>
    /// Returns the first running candidate in priority order, or empty when none is found.
    /// </summary>
    private static string DetectProcess()
    {
        // 1) 性能档案中正在运行的游戏
        try
        {
            // Any failure loading or reading the profile falls through to the next source.
            var state = PerformanceBaseline.Load();
            var active = PerformanceBaseline.HistoryFor(state, state.ActiveGameKey).FirstOrDefault();
            if (active is not null && IsRunning(active.ProcessName))
                return Normalize(active.ProcessName);
        }
        catch { }

        // 2) 游戏库中正在运行的进程
        var runningGame = GameLibrary.RunningProcess();
        if (!string.IsNullOrWhiteSpace(runningGame))
            return Normalize(runningGame!);

        // 3) 已锁定的游戏（切到工具/浏览器时保持监测目标）
        lock (Gate)
        {
            // Keeps the current target while it still runs, so switching to another window does
            // not end monitoring.
            if (!string.IsNullOrWhiteSpace(_current) && IsRunning(_current))
                return _current;
        }

        // 4) 前台窗口（须可见、非已知工具/浏览器/启动器）
        return ForegroundGame();
    }

    private static string ForegroundGame()
    {
        try
        {
            // Zero handle, zero pid, an ignored name, no main window or any exception all yield
            // empty.
            var hwnd = GetForegroundWindow();
            if (hwnd == IntPtr.Zero)
                return "";
            GetWindowThreadProcessId(hwnd, out var pid);
            if (pid == 0)
                return "";
            // The Process is disposed on return; only its normalized name is kept.
            using var p = Process.GetProcessById((int)pid);
            var name = Normalize(p.ProcessName);
            if (string.IsNullOrWhiteSpace(name) || IgnoredForeground.Contains(name))
                return "";
            // 须有可见的主窗口（过滤后台进程）
            if (p.MainWindowHandle == IntPtr.Zero)
                return "";
            return name;
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// True when at least one process has this normalized name; errors count as not running.
    /// </summary>
    private static bool IsRunning(string processName)
    {
        var name = Normalize(processName);
        if (string.IsNullOrWhiteSpace(name))
            return false;
        try
        {
            return Process.GetProcessesByName(name).Length > 0;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Trims whitespace, then surrounding quotes, then one trailing .exe in any case: `  "Game.EXE"
    /// ` becomes Game; null becomes empty.
    /// </summary>
    private static string Normalize(string processName)
    {
        var value = (processName ?? "").Trim().Trim('"');
        return value.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? value[..^4] : value;
    }

    private static void SetError(string message, bool needsElevation)
    {
        lock (Gate)
            SetErrorLocked(message, needsElevation);
    }

    /// <summary>
    /// Caller must hold Gate; ProcessName is left unchanged.
    /// </summary>
    private static void SetErrorLocked(string message, bool needsElevation)
    {
        _state.Running = false;
        _state.NeedsElevation = needsElevation;
        _state.Fps = 0;
        _state.OnePercentLow = 0;
        _state.AvgFps = 0;
        _state.Message = message;
    }

    /// <summary>
    /// Applies the error only if the given run is still current.
    /// </summary>
    private static void SetErrorIfCurrent(string message, bool needsElevation, int generation)
    {
        lock (Gate)
        {
            if (generation == _generation)
                SetErrorLocked(message, needsElevation);
        }
    }

    /// <summary>
    /// Wraps in double quotes and backslash-escapes inner ones for the PresentMon command line.
    /// </summary>
    private static string Quote(string value) => "\"" + value.Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Splits on commas outside double quotes and drops the quote characters: a,"b,c",d gives a,
    /// b,c and d; an empty line gives one empty field.
    /// </summary>
    private static string[] SplitCsv(string line)
    {
        var parts = new List<string>();
        var sb = new StringBuilder();
        var inQuotes = false;
        foreach (var c in line)
        {
            if (c == '"')
                inQuotes = !inQuotes;
            else if (c == ',' && !inQuotes)
            {
                parts.Add(sb.ToString());
                sb.Clear();
            }
            else
                sb.Append(c);
        }
        parts.Add(sb.ToString());
        return parts.ToArray();
    }
}
