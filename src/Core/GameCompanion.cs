/*
 * Gathers system load, GPU readings and frame-rate figures into one shared CompanionSnapshot. It
 * also keeps per-user companion preferences, offers a one-line tip and provides a searchable
 * command list. CompanionHub owns a timer that calls Refresh, which reads Hardware, FpsMonitor and
 * PerformanceBaseline, builds a new snapshot and swaps it in under Gate, carrying forward CPU and
 * GPU values that a round failed to get. Acquire and Release count consumers, and the last Release
 * stops FpsMonitor and the timer, though reading Snapshot starts the timer again. CompanionCoach
 * reads only a snapshot, and CommandCatalog filters a fixed list.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// 游戏伴侣的只读快照。全部来自 Windows 公开 API 与 NVIDIA 官方
/// nvidia-smi 的只读查询；不注入游戏进程，不写任何游戏文件。
/// </summary>
public sealed class CompanionSnapshot
{
    public DateTime At { get; set; } = DateTime.Now;
    public int Cpu { get; set; } = -1;          // 0-100，-1 = 还在取第二个采样
    public int Gpu { get; set; } = -1;          // 0-100，读不到为 -1
    public int GpuTemp { get; set; } = -1;      // °C
    public int MemPercent { get; set; }         // 已用内存占比
    public double MemUsedGb { get; set; }
    public double MemTotalGb { get; set; }
    public double GpuMemUsedGb { get; set; }
    public double GpuMemTotalGb { get; set; }
    public string GpuName { get; set; } = "";
    public string Game { get; set; } = "未选择";
    public double LowFps { get; set; }          // 当前游戏最近采样的 1% Low
    public double AvgFps { get; set; }          // 当前游戏最近采样的平均 FPS
    public double Fps { get; set; }             // 实时帧时间换算帧率，0 = 无
    public double LiveLowFps { get; set; }      // 当前会话实时 1% Low
    public double LiveAvgFps { get; set; }      // 当前会话实时平均 FPS
    public bool FpsLive { get; set; }
    public string FpsStatus { get; set; } = "";
    public string FpsProcess { get; set; } = "";

    /// <summary>
    /// Each text property shows a missing reading as an em dash: CPU and GPU treat only negatives
    /// as missing, while memory, temperature and the frame figures also treat 0 as missing.
    /// </summary>
    public string CpuText => Cpu >= 0 ? Cpu + "%" : "—";
    public string GpuText => Gpu >= 0 ? Gpu + "%" : "—";
    public string MemText => MemPercent > 0 ? MemPercent + "%" : "—";
    public string TempText => GpuTemp > 0 ? GpuTemp + "°" : "—";
    public string LowText => LowFps > 0 ? LowFps.ToString("0.0") : "—";
    /// <summary>
    /// The three live frame texts show a dash unless FpsLive is set, whatever the numbers hold.
    /// </summary>
    public string FpsText => FpsLive && Fps > 0 ? Fps.ToString("0") : "—";
    public string LiveLowText => FpsLive && LiveLowFps > 0 ? LiveLowFps.ToString("0.0") : "—";
    public string LiveAvgText => FpsLive && LiveAvgFps > 0 ? LiveAvgFps.ToString("0.0") : "—";
    public string TimeText => At.ToString("HH:mm:ss");
}

/// <summary>
/// 全进程唯一的只读采样源。仪表条、动态岛和菜单共用同一份快照，
/// 不再各自拉起 nvidia-smi；采样串行化，永不消耗游戏 GPU。
/// </summary>
public static class CompanionHub
{
    /// <summary>
    /// Gate guards _snapshot and the creation and disposal of the timer; RefreshGate only keeps
    /// refreshes from overlapping, so a slow hardware read does not hold up snapshot readers.
    /// </summary>
    private static readonly object Gate = new();
    private static readonly object RefreshGate = new();
    private static CompanionSnapshot _snapshot = new();
    private static System.Threading.Timer? _timer;
    /// <summary>
    /// Refresh asks FpsMonitor to start automatically only while this count is above zero.
    /// </summary>
    private static int _consumers;
    private static DateTime _lastPerfRead = DateTime.MinValue;
    /// <summary>
    /// Cached game title and recorded 1% low and average FPS, reloaded at most once every 10
    /// seconds; the 未选择 text marks that no game is known.
    /// </summary>
    private static (string game, double low, double avg) _perfCache = ("未选择", 0, 0);

    public static bool HasConsumers => Volatile.Read(ref _consumers) > 0;

    public static CompanionSnapshot Snapshot
    {
        get
        {
            // Reading the snapshot starts the timer lazily, even with no Acquire, and restarts it
            // after the last Release has disposed of it.
            EnsureStarted();
            // Returns the published reference; Refresh replaces it with a new object each round
            // instead of editing it.
            lock (Gate) return _snapshot;
        }
    }

    /// <summary>
    /// Each call must be paired with one Release.
    /// </summary>
    public static void Acquire()
    {
        Interlocked.Increment(ref _consumers);
        EnsureStarted();
    }

    public static void Release()
    {
        int left = Interlocked.Decrement(ref _consumers);
        if (left > 0) return;
        // An unmatched Release would leave the count negative, so it is reset to 0 and shutdown
        // goes ahead.
        if (left < 0) Interlocked.Exchange(ref _consumers, 0);
        try { FpsMonitor.Stop(); } catch { }
        lock (Gate)
        {
            // This is rechecked under Gate because an Acquire may have arrived after the
            // decrement. The timer is then kept, and the next Refresh restarts the already stopped
            // FpsMonitor through EnsureAuto.
            if (Volatile.Read(ref _consumers) != 0) return;
            _timer?.Dispose();
            _timer = null;
        }
    }

    public static void EnsureStarted()
    {
        // Unlocked fast path; the recheck under the lock keeps two threads from both creating a
        // timer.
        if (_timer != null) return;
        lock (Gate)
        {
            if (_timer != null) return;
            // The first refresh runs after 200 ms, then one runs every 1800 ms on a thread-pool
            // thread.
            _timer = new System.Threading.Timer(_ => Refresh(), null, 200, 1800);
        }
    }

    /// <summary>
    /// Runs on the calling thread; if a refresh is already in progress it returns at once and the
    /// current snapshot stays.
    /// </summary>
    public static void RefreshNow() => Refresh();

    /// <summary>
    /// 硬件读取走非阻塞单飞：RefreshNow 不能卡住调用它的界面线程。
    /// nvidia-smi 短时间复用缓存，落不到新鲜读数时保留上一份可信快照。
    /// </summary>
    private static void Refresh()
    {
        // A tick that arrives while another refresh runs is skipped, not queued; the finally below
        // is reached only after this succeeds, so Exit always matches an Enter.
        if (!Monitor.TryEnter(RefreshGate)) return;
        // An exception anywhere in the round is swallowed and the previous snapshot stays
        // published.
        try
        {
            try
            {
                // A failure starting FpsMonitor is ignored so the hardware readings still get
                // published.
                if (HasConsumers) FpsMonitor.EnsureAuto();
            }
            catch { }
            // Read once so every frame field below comes from the same FpsMonitor snapshot object.
            var fps = FpsMonitor.Snapshot;
            var next = new CompanionSnapshot { At = DateTime.Now };
            next.Cpu = Hardware.CpuUsage();
            var (memMb, usedMb, memPct) = Hardware.Memory();
            next.MemPercent = memPct;
            next.MemUsedGb = usedMb / 1024.0;
            next.MemTotalGb = memMb / 1024.0;

            var stats = Hardware.NvidiaStats();
            // When stats are unavailable the GPU fields keep their defaults of -1 and 0 and are
            // filled from the previous snapshot further down.
            if (stats.Available)
            {
                next.Gpu = stats.Util;
                next.GpuTemp = stats.TempC;
                next.GpuMemUsedGb = stats.MemUsedMb / 1024.0;
                next.GpuMemTotalGb = stats.MemTotalMb / 1024.0;
                next.GpuName = "NVIDIA GPU";
            }

            // 读取用途：补 Fps，补 Game。游戏名与离线低帧几秒读一次即可。
            if ((DateTime.Now - _lastPerfRead).TotalSeconds > 10)
            {
                // Stamped before loading, so a failing load is retried only after another 10
                // seconds rather than on every tick.
                _lastPerfRead = DateTime.Now;
                try
                {
                    var state = PerformanceBaseline.Load();
                    var latest = PerformanceBaseline
                        .HistoryFor(state, state.ActiveGameKey)
                        .FirstOrDefault();
                    // Takes the first history entry for the active game key and prefers its title,
                    // falling back to the process name when the title is blank; an empty history
                    // or any exception resets the cache to no game with 0 figures.
                    _perfCache = latest == null
                        ? ("未选择", 0, 0)
                        : (string.IsNullOrWhiteSpace(latest.GameTitle) ? latest.ProcessName : latest.GameTitle,
                           latest.OnePercentLowFps, latest.AvgFps);
                }
                catch
                {
                    _perfCache = ("未选择", 0, 0);
                }
            }
            next.Game = _perfCache.game;
            // With no recorded game, the process that FpsMonitor is tracking is shown instead, if
            // it has a name.
            if (string.IsNullOrWhiteSpace(next.Game) || next.Game == "未选择")
            {
                if (!string.IsNullOrWhiteSpace(fps.ProcessName)) next.Game = fps.ProcessName;
            }
            next.LowFps = _perfCache.low;
            next.AvgFps = _perfCache.avg;
            // Without live data all three live figures are 0, which the text properties render as
            // a dash.
            next.Fps = fps.HasData ? fps.Fps : 0;
            next.LiveLowFps = fps.HasData ? fps.OnePercentLow : 0;
            next.LiveAvgFps = fps.HasData ? fps.AvgFps : 0;
            next.FpsLive = fps.HasData;
            next.FpsStatus = fps.Message;
            next.FpsProcess = fps.ProcessName;

            // Carry-over compares against the snapshot being replaced: CPU at 40 last round and -1
            // now publishes 40, while the first round has nothing earlier and keeps -1.
            lock (Gate)
            {
                // 本轮读不到 CPU/GPU 时沿用上一份，避免界面闪烁。
                if (next.Cpu < 0 && _snapshot.Cpu >= 0) next.Cpu = _snapshot.Cpu;
                // The previous usage, temperature and memory figures are copied together so all
                // four come from one reading.
                if (next.Gpu < 0 && _snapshot.Gpu >= 0)
                {
                    next.Gpu = _snapshot.Gpu;
                    next.GpuTemp = _snapshot.GpuTemp;
                    next.GpuMemUsedGb = _snapshot.GpuMemUsedGb;
                    next.GpuMemTotalGb = _snapshot.GpuMemTotalGb;
                }
                // GpuName is set only when stats are available, so the last known name survives
                // failed rounds.
                if (string.IsNullOrWhiteSpace(next.GpuName)) next.GpuName = _snapshot.GpuName;
                _snapshot = next;
            }
        }
        catch { }
        finally
        {
            Monitor.Exit(RefreshGate);
        }
    }
}

/// <summary>游戏伴侣自己的小偏好，存 %AppData%\Obtetec，不进官方配置。</summary>
public sealed class CompanionPrefs
{
    /// <summary>
    /// Load also restores this default when a stored port falls outside 1024 to 65000.
    /// </summary>
    public int Port { get; set; } = 47821;
    public string Token { get; set; } = "";
    public bool WidgetEnabled { get; set; }
    public double? WidgetLeft { get; set; }
    public double? WidgetTop { get; set; }

    private static string FilePath
    {
        get
        {
            // Every access creates the folder if needed, so even reading the path has that side
            // effect.
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            return Path.Combine(dir, "companion.json");
        }
    }

    public static CompanionPrefs Load()
    {
        try
        {
            if (File.Exists(FilePath))
            {
                // A missing file, unreadable JSON or a JSON null all end at the fresh defaults
                // below.
                var p = JsonSerializer.Deserialize<CompanionPrefs>(File.ReadAllText(FilePath));
                if (p != null)
                {
                    // These repairs happen in memory only; Load does not write them back, so a new
                    // token persists only after Save.
                    if (string.IsNullOrWhiteSpace(p.Token)) p.Token = NewToken();
                    if (p.Port < 1024 || p.Port > 65000) p.Port = 47821;
                    return p;
                }
            }
        }
        catch { }
        return new CompanionPrefs { Token = NewToken() };
    }

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // Overwrites the file with indented JSON of all public properties; failures are
            // swallowed, so the caller gets no sign that nothing was saved.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    public static string NewToken()
    {
        // Six random bytes become six characters from a 32-symbol alphabet; 256 is a multiple of
        // 32, so b % 32 picks each symbol equally often, giving 32^6, about 1.07 billion, possible
        // tokens.
        var bytes = new byte[6];
        System.Security.Cryptography.RandomNumberGenerator.Fill(bytes);
        return new string(bytes.Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % "ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length]).ToArray());
    }
}

/// <summary>一条本地性能建议。只根据本机快照即时推导，不联网。</summary>
public static class CompanionCoach
{
    /// <summary>
    /// Checks run in a fixed priority and the first match wins. The order is no live frames, GPU
    /// temperature, CPU load, GPU load, low-to-average ratio, memory, then the all-clear line. For
    /// example, GPU at 86 °C with CPU at 95% gives the temperature line.
    /// </summary>
    public static string Line(CompanionSnapshot s)
    {
        if (!s.FpsLive || s.Fps <= 0) return "等待游戏帧率；进入游戏后这里只给一条最值得做的动作。";
        if (s.GpuTemp >= 84) return $"GPU {s.GpuTemp}°C 偏高：先把风扇拉高或降一档画质，别再叠加超频。";
        if (s.Cpu >= 92) return "CPU 接近满载：先关浏览器等高占用后台，再观察 1% Low。";
        if (s.Gpu >= 97) return "GPU 已接近满载：瓶颈在显卡，优先降分辨率、阴影或光追。";
        if (s.LiveLowFps > 0 && s.LiveAvgFps > 0)
        {
            // Live 1% low 30 and average 60 give 0.5, which is under 0.55, so this line fires; the
            // check is skipped when either figure is 0.
            double ratio = s.LiveLowFps / s.LiveAvgFps;
            if (ratio < 0.55) return $"1% Low 只有平均帧的 {ratio:P0}：这次先降画质尾部项，不要加偏移。";
        }
        if (s.MemPercent >= 88) return $"内存 {s.MemPercent}%：先释放后台内存，避免团战切图卡顿。";
        return "帧率与占用都在可控区间：保持当前设置，打完这一局再看战报。";
    }
}

public sealed record CommandItem(string Title, string Group, string Risk, string LastChange, string Undo, int PageIndex, string Keywords)
{
    public string RiskLine => Risk + "风险";
    public string MetaLine => Group + " · " + LastChange + " · " + Undo;
}

/// <summary>
/// 命令面板的静态目录。查找只配索引和动作，不读取外部请求、不自动执行
/// 任何动作。
/// </summary>
public static class CommandCatalog
{
    public static IReadOnlyList<CommandItem> All { get; } = new CommandItem[]
    {
        new("概览", "首页", "低", "当前", "只读", 0, "home 首页 概览 仪表"),
        new("优化方案", "优化", "低", "3 个方案 · 统一撤销", "可撤销", 14, "quick tune 一键优化 优化中心 竞技 直播 均衡 续航 方案"),
        new("注册表调优", "系统", "高", "11 项高置信精选项 · 自动检测", "可恢复", 24, "registry 注册表 调优 深度 优化 单项 应用 恢复 漂移 更新 配置"),
        new("系统调优", "系统", "中", "上次 11-29", "可还原", 1, "system 系统 调优 注册表"),
        new("显卡伪装", "显卡", "中", "当前未伪装", "可恢复", 2, "gpu spoof 显卡 伪装 型号"),
        new("NVIDIA 设置", "显卡", "低", "上次 11-29", "可恢复", 3, "nvidia 设置 低延迟 着色器 缓存"),
        new("DLSS 模型", "显卡", "低", "当前默认", "可恢复", 4, "dlss 模型 渲染 超分"),
        new("显卡调校", "显卡", "高", "上次 11-29", "可回滚", 15, "gpu tuning 显卡 调校 超频 显存 功耗"),
        new("电源计划", "性能", "中", "当前 AMD 本机模板", "可恢复", 5, "power 电源 计划 高性能"),
        new("进程调度", "性能", "中", "未绑定", "可恢复", 6, "process 进程 调度 优先级 亲和性"),
        new("运行环境", "系统", "低", "未修改", "可恢复", 7, "runtime 运行环境 vc 运行库"),
        new("网络修复", "网络", "低", "未执行", "可撤销", 8, "network 网络 修复 qos dns"),
        new("实验性虚拟化修复", "系统", "高", "默认只读", "需重启", 9, "virt 虚拟化 hyper-v vbs hvci 实验性 修复 高风险"),
        new("ICC 色彩", "显示", "低", "上次 11-29", "可恢复", 10, "icc 色彩 滤镜 显示 校色"),
        new("主题与外观", "外观", "低", "当前 02 深海涡旋", "即时", 19, "theme 主题 外观 深浅 动效 背景"),
        new("备份还原", "安全", "低", "已有还原点", "可回滚", 18, "backup 备份 还原 系统还原点"),
        new("性能档案", "性能", "低", "性能基线 · 历史与回放", "只读", 22, "performance profile 性能档案 基线 历史 帧时间 游戏库"),
        new("工具", "应用", "低", "外部工具 · 安装与启动", "—", 17, "tools 工具 外部 插件 安装 启动"),
        new("设置", "应用", "低", "—", "—", 12, "settings 设置 系统检查 健康 诊断 实验 启动 性能 更新")
    };

    /// <summary>
    /// An empty or whitespace query returns the All list itself. Otherwise the trimmed query is
    /// matched as one case-insensitive substring of Title, Group or Keywords, never LastChange or
    /// Undo, into a new array that may be empty.
    /// </summary>
    public static IReadOnlyList<CommandItem> Search(string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return All;
        string q = query.Trim();
        // Searching gpu matches 显卡伪装 and 显卡调校 through their keywords, while gpu 超频 matches nothing
        // because no field holds that exact sequence.
        return All.Where(i => i.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || i.Group.Contains(q, StringComparison.OrdinalIgnoreCase)
                            || i.Keywords.Contains(q, StringComparison.OrdinalIgnoreCase)).ToArray();
    }
}
