/*
 * Detects whether known recording, streaming or voice apps are running by checking process names
 * and window titles. It combines that with encoder load, GPU load, GPU temperature and frame data
 * into one snapshot with an advice line and a tone. The Snapshot property is the only entry point.
 * Under a lock, it returns the cached snapshot if the last scan was less than 2.2 seconds ago;
 * otherwise it runs ScanLocked and caches the result. ScanLocked builds a process-name-to-title
 * map, matches each definition against it, and passes the running apps and readings to
 * BuildAdvice.
 */
using System.Diagnostics;

namespace Obtetec.Core;

public sealed class CreatorAppState
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Kind { get; init; } = "";
    public bool Running { get; init; }
    public string ProcessName { get; init; } = "";
}

public sealed class CreatorSnapshot
{
    public IReadOnlyList<CreatorAppState> Apps { get; init; } = Array.Empty<CreatorAppState>();
    public int RunningCount { get; init; }
    public string RunningNames { get; init; } = "";
    /// <summary>
    /// A value of -1 marks a reading as unavailable; BuildAdvice treats any negative encoder value
    /// as having no reading.
    /// </summary>
    public double EncoderUtil { get; init; } = -1;
    public double GpuUtil { get; init; } = -1;
    public double GpuTemp { get; init; } = -1;
    public string GpuModel { get; init; } = "未知显卡";
    public string CpuModel { get; init; } = "未知处理器";
    public string Advice { get; init; } = "";
    /// <summary>
    /// Tone holds one of the strings BuildAdvice returns: neutral, good, warn or bad.
    /// </summary>
    public string Tone { get; init; } = "neutral";
    public DateTime At { get; init; } = DateTime.Now;
}

/// <summary>
/// 创作者自动模式：检测 OBS/Discord/NVIDIA Broadcast 与国内直播推流助手，
/// 给出「开播模式」状态（就绪 / 已开播），
/// 显示 GPU 编码器占用、GPU 占用与直播建议。
/// 检测只看进程名与窗口标题，不注入、不枚举模块，安全只读。
/// </summary>
public static class CreatorMode
{
    private sealed class AppDef
    {
        public string Id = "";
        public string Name = "";
        public string Kind = "";
        public string[] Processes = Array.Empty<string>();
        public string[] Titles = Array.Empty<string>();
    }

    /// <summary>
    /// Each entry lists process names for exact, case-insensitive matching and title keywords for
    /// the fallback match. This array's order is the order of Apps in every snapshot.
    /// </summary>
    private static readonly AppDef[] Definitions =
    {
        new() { Id="obs", Name="OBS Studio", Kind="录制 / 推流", Processes=new[]{"obs","obs64","obs32"}, Titles=new[]{"OBS"} },
        new() { Id="discord", Name="Discord", Kind="语音 / 屏幕共享", Processes=new[]{"discord","discordptb","discordcanary"}, Titles=new[]{"Discord"} },
        new() { Id="nvidia-broadcast", Name="NVIDIA Broadcast", Kind="AI 降噪 / 虚拟背景", Processes=new[]{"nvidia broadcast","nvbroadcast","nvidia broadcast assistant"}, Titles=new[]{"NVIDIA Broadcast"} },
        // 国内直播推流助手。
        new() { Id="douyin-live", Name="抖音直播伴侣", Kind="直播推流", Processes=new[]{"抖音直播伴侣","直播伴侣","douyinlive","douyin live","livecompanion"}, Titles=new[]{"抖音直播伴侣","直播伴侣"} },
        new() { Id="huya", Name="虎牙直播", Kind="直播推流", Processes=new[]{"huya","huyaLive","huyaob","虎牙直播"}, Titles=new[]{"虎牙直播"} },
        new() { Id="douyu", Name="斗鱼", Kind="直播推流", Processes=new[]{"douyu","douyuclient","douyulive","dyclientlancher","dy_pcclient","斗鱼"}, Titles=new[]{"斗鱼"} },
        new() { Id="bilibili-live", Name="哔哩哔哩直播姬", Kind="直播推流", Processes=new[]{"livehime","bilibililive","bilibili live","直播姬","哔哩哔哩直播姬"}, Titles=new[]{"哔哩哔哩直播姬","直播姬"} },
    };

    private static readonly HashSet<string> BrowserProcesses = new(StringComparer.OrdinalIgnoreCase)
    {
        "chrome", "msedge", "firefox", "opera", "brave", "vivaldi", "iexplore", "360se", "360chrome", "qqbrowser", "sogouexplorer"
    };

    /// <summary>
    /// Gate guards both _lastScan and _snapshot, so concurrent readers never run two scans at the
    /// same time.
    /// </summary>
    private static readonly object Gate = new();
    private static DateTime _lastScan = DateTime.MinValue;

    /// <summary>
    /// Before any scan, the cached snapshot lists every definition as not running with the idle
    /// advice. The first read still scans because _lastScan starts at MinValue.
    /// </summary>
    private static CreatorSnapshot _snapshot = new()
    {
        Apps = Definitions.Select(d => new CreatorAppState { Id = d.Id, Name = d.Name, Kind = d.Kind }).ToArray(),
        Advice = "未检测到直播或录制软件；开播后这里会自动亮起。"
    };

    public static CreatorSnapshot Snapshot
    {
        get
        {
            lock (Gate)
            {
                // For example, reads at 0 ms and 1500 ms get the same cached object, while a read
                // at 2300 ms rescans. The timestamp is updated before ScanLocked runs.
                if ((DateTime.Now - _lastScan).TotalMilliseconds < 2200) return _snapshot;
                _lastScan = DateTime.Now;
                _snapshot = ScanLocked();
                return _snapshot;
            }
        }
    }

    private static CreatorSnapshot ScanLocked()
    {
        var byName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            foreach (var p in Process.GetProcesses())
            {
                try
                {
                    using (p)
                    {
                        var name = (p.ProcessName ?? "").Trim();
                        if (name.Length == 0) continue;
                        // A trailing .exe is removed. When several processes share a name, the
                        // last title written wins, so only one title is kept per name.
                        var key = name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                            ? name[..^4]
                            : name;
                        var title = "";
                        // Reading the window title can throw for some processes; such a process is
                        // still recorded, with an empty title.
                        try { title = p.MainWindowTitle ?? ""; } catch { }
                        byName[key] = title;
                    }
                }
                catch
                {
                }
            }
        }
        catch
        {
        }

        var apps = new List<CreatorAppState>();
        foreach (var def in Definitions)
        {
            // 先按精确进程名匹配（忽略大小写、兼容带空格的进程名）。
            var matched = byName.Keys.FirstOrDefault(p => def.Processes.Any(a => string.Equals(a, p, StringComparison.OrdinalIgnoreCase)));
            // The title fallback runs only when no exact process name matched. When nothing
            // matches there either, FirstOrDefault on the dictionary returns a default pair whose
            // Key is null, so matched stays null.
            if (matched is null)
            {
                // 再退而求其次：窗口标题含有关键字（用于识别改名后的安装）。
                // 浏览器进程必须排除，否则网页标题含关键字就会误亮「开播模式」。
                matched = byName.FirstOrDefault(kv => !BrowserProcesses.Contains(kv.Key)
                                                      && def.Titles.Any(t => kv.Value.Contains(t, StringComparison.OrdinalIgnoreCase)))
                                  .Key;
            }
            apps.Add(new CreatorAppState
            {
                Id = def.Id,
                Name = def.Name,
                Kind = def.Kind,
                Running = matched != null,
                ProcessName = matched ?? ""
            });
        }

        var running = apps.Where(x => x.Running).ToList();
        // These readings are taken on every scan, even when no app is running.
        var encode = Hardware.VideoEncodeUtil();
        var gpu = Hardware.GpuEngineUtil();
        var fps = FpsMonitor.Snapshot;
        var gpuTemp = CompanionHub.Snapshot.GpuTemp;

        var (advice, tone) = BuildAdvice(running, encode, gpu, fps);
        return new CreatorSnapshot
        {
            Apps = apps,
            RunningCount = running.Count,
            RunningNames = string.Join("、", running.Select(x => x.Name)),
            EncoderUtil = encode,
            GpuUtil = gpu,
            GpuTemp = gpuTemp,
            GpuModel = FeedbackClient.GpuText(),
            CpuModel = Hardware.CpuName(),
            Advice = advice,
            Tone = tone,
            At = DateTime.Now
        };
    }

    private static (string advice, string tone) BuildAdvice(IReadOnlyList<CreatorAppState> running, double encode, double gpu, FpsState fps)
    {
        // The checks run in a fixed order and the first one that applies picks the message: no
        // apps, encoder at 75 or above, GPU at 92 or above, then a low 1% Low. For example,
        // encoder 80 and GPU 95 give the bad encoder message, not the GPU warning.
        if (running.Count == 0)
        {
            return ("未检测到直播或录制软件；开播后这里会自动亮起。", "neutral");
        }
        var names = string.Join("、", running.Select(x => x.Name));
        if (encode >= 75) return ($"{names} 正在编码，编码器 {encode:0}% 接近满载：先把直播输出降到 1080p60 / 6000kbps，再考虑降游戏画质。", "bad");
        if (gpu >= 92) return ($"{names} 已把 GPU 推到 {gpu:0}%：先给游戏锁 90% 帧率或降一档画质，别让游戏和编码抢同一个引擎。", "warn");
        // This check fires when the 1% Low is under 55% of the average. With an average of 100
        // fps, a 1% Low of 50 triggers it and 60 does not.
        if (fps.HasData && fps.OnePercentLow > 0 && fps.Fps > 0 && fps.OnePercentLow < fps.Fps * 0.55)
            return ($"直播编码正在拉低尾部帧：1% Low {fps.OnePercentLow:0.0} / Avg {fps.Fps:0.0}；优先降编码预设，不要先关垂直同步。", "warn");
        // A non-negative encoder reading that passed the checks above counts as normal headroom; a
        // negative reading falls through to the neutral message.
        if (encode >= 0) return ($"{names} 在线 · 编码器 {encode:0}% · GPU {gpu:0}%：当前余量正常，保持同一套输出设置再复测。", "good");
        return ($"{names} 在线；编码器读数暂不可用，先看 GPU 与 1% Low，不要凭平均帧判断直播是否拖累。", "neutral");
    }
}
