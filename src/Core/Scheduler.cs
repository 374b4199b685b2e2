using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace Obtetec.Core;

public static class Scheduler
{
    private const uint ProcessSetInformation = 0x0200;
    private const uint ProcessQueryLimitedInformation = 0x1000;

    // ---- 持久规则 ----

    static List<SchedRule>? _rules;
    static readonly object RuleLock = new();

    /// <summary>
    /// Matches by substring, so any name containing a key such as "vgc" or "eac_" counts as
    /// protected. A null name is treated as empty and is not protected.
    /// </summary>
    public static bool IsProtectedName(string exe)
    {
        var lower = (exe ?? "").ToLowerInvariant();
        return ProtectedKeys.Any(k => lower.Contains(k));
    }

    /// <summary>
    /// An empty path, such as when the main module could not be read, returns false. Only name
    /// checks cover that case.
    /// </summary>
    public static bool IsProtectedPath(string path)
    {
        if (string.IsNullOrEmpty(path)) return false;
        var lower = path.ToLowerInvariant();
        return ProtectedKeys.Any(k => lower.Contains(k)) ||
               lower.Contains("\\anticheatexpert") || lower.Contains("\\ace\\") ||
               lower.Contains("\\sguard") || lower.Contains("\\tencent\\ace");
    }

    /// <summary>
    /// Unlike the protected keys, this needs an exact match, with or without ".exe". Case is
    /// ignored by lowercasing, so "svchost.exe" and "SvcHost" both match.
    /// </summary>
    public static bool IsSystemCritical(string exe)
    {
        var lower = (exe ?? "").ToLowerInvariant();
        return SystemKeys.Any(k => lower == k + ".exe" || lower == k);
    }

    // 关键组件永不降优先级
    static readonly string[] ProtectedKeys =
    {
        "sguard", "ace-guard", "aceguard", "ace-tray", "ace-base", "ace-game",
        "anticheatexpert", "anti-cheat", "anticheat", "tenprotect", "tensafe", "tessafe",
        "gameguard", "nprotect", "battleye", "beclient", "easyanticheat", "easyanti", "eac_",
        "vanguard", "vgc", "vgk", "faceit", "equ8", "xigncode", "mhyprot", "gameguardian",
        "sgserver", "sgmanager"
    };

    // 系统关键进程不做持久绑核/降级
    static readonly string[] SystemKeys =
    {
        "system", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "lsaiso",
        "svchost", "fontdrvhost", "dwm", "audiodg", "registry", "memory compression",
        "msmpeng", "securityhealthservice", "wudfhost", "conhost", "dllhost", "runtimebroker",
        "searchindexer", "sihost", "taskhostw", "ctfmon"
    };

    static string RulesPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "scheduler.json");

    /// <summary>
    /// Loads from disk once and then returns the same cached list instance. A missing, unreadable
    /// or malformed file gives an empty list. Callers that change the list do so under RuleLock.
    /// </summary>
    public static List<SchedRule> Rules()
    {
        lock (RuleLock)
        {
            if (_rules != null) return _rules;
            try
            {
                if (File.Exists(RulesPath))
                    _rules = JsonSerializer.Deserialize<List<SchedRule>>(File.ReadAllText(RulesPath)) ?? new();
            }
            catch { }
            _rules ??= new();
            return _rules;
        }
    }

    // 通配兼容：pattern 含 * 时按通配匹配
    public static bool Matches(string pattern, string exe)
    {
        // Blank patterns never match. The pattern is trimmed but the exe name is not.
        if (string.IsNullOrWhiteSpace(pattern) || string.IsNullOrWhiteSpace(exe)) return false;
        pattern = pattern.Trim();
        if (!pattern.Contains('*'))
            return string.Equals(pattern, exe, StringComparison.OrdinalIgnoreCase);
        // Example: "game*.exe" becomes ^game\.exe with the star turned into .*, which matches
        // "Game_x64.exe" ignoring case.
        var regex = "^" + Regex.Escape(pattern).Replace("\\*", ".*") + "$";
        return Regex.IsMatch(exe, regex, RegexOptions.IgnoreCase);
    }

    /// <summary>
    /// The first matching rule in list order wins. Wildcard rules can therefore shadow later exact
    /// rules.
    /// </summary>
    public static SchedRule? FindRule(string exe)
    {
        lock (RuleLock)
            return Rules().FirstOrDefault(r => Matches(r.Exe, exe));
    }

    public static void UpsertRule(SchedRule rule)
    {
        lock (RuleLock)
        {
            var rules = Rules();
            // Replacement is keyed on the exact Exe text, ignoring case, not on wildcard matching.
            // The new rule always goes to the end of the list.
            var existing = rules.FirstOrDefault(r => r.Exe.Equals(rule.Exe, StringComparison.OrdinalIgnoreCase));
            if (existing != null) rules.Remove(existing);
            rules.Add(rule);
            SaveRules();
        }
    }

    /// <summary>
    /// Removes by exact Exe text. A wildcard rule that merely matches exe is kept.
    /// </summary>
    public static void RemoveRule(string exe)
    {
        lock (RuleLock)
        {
            Rules().RemoveAll(r => r.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
            SaveRules();
        }
    }

    // 当前运行状态摘要：进程优先级 + 亲和掩码
    public static string LiveState(string exe)
    {
        // Process names carry no extension, so ".exe" is stripped before the lookup.
        var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        if (procs.Length == 0) return "未运行";
        try
        {
            var info = procs.Where(p =>
            {
                // Reading both properties filters out instances this process has no rights to
                // query.
                try { _ = p.PriorityClass; _ = p.ProcessorAffinity; return true; }
                catch { return false; }
            }).ToList();
            if (info.Count == 0) return $"{procs.Length} 个实例（无权限读取）";

            var prios = info.Select(p => { try { return Priority.Label(Convert.ToInt32(p.PriorityClass)); } catch { return "?"; } })
                            .Distinct().ToList();
            var masks = info.Select(p => { try { return (ulong)p.ProcessorAffinity.ToInt64(); } catch { return 0UL; } })
                            .Distinct().ToList();
            // -1 marks differing masks across instances. Example: a single mask 0xF0 gives 4,
            // shown as "4 核". A count equal to the logical processor count shows "全核". A mask of 0
            // from a failed read also falls into "多策略".
            var bits = masks.Count == 1 ? System.Numerics.BitOperations.PopCount(masks[0]) : -1;
            var scope = bits > 0 ? (bits == Scheduler.Layout().Count ? "全核" : $"{bits} 核") : "多策略";
            return $"{info.Count} 个实例：{string.Join("/", prios)} · {scope}";
        }
        finally
        {
            foreach (var p in procs) p.Dispose();
        }
    }

    /// <summary>
    /// Write errors are swallowed. The in-memory list stays authoritative until the next start.
    /// </summary>
    static void SaveRules()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(RulesPath)!);
            File.WriteAllText(RulesPath, JsonSerializer.Serialize(Rules(), new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    // ---- 拓扑与原语 ----

    static int ToPriorityClass(int level) => level switch
    {
        1 => 0x00000040, // 空闲/最低
        2 => 0x00004000, // 低于正常
        3 => 0x00000020, // 正常
        4 => 0x00008000, // 高于正常
        5 => 0x00000080, // 高
        _ => 0x00000020
    };

    /// <summary>
    /// Any level outside 1..5, including 0 (no override), is labelled "系统默认".
    /// </summary>
    public static string LabelOfLive(int level) => level switch
    {
        1 => "最低", 2 => "低于正常", 3 => "正常", 4 => "高于正常", 5 => "高", _ => "系统默认"
    };

    static Dictionary<int, uint>? _cpuSets;

    // 当前机器可用的 CPU 集合 ID（按逻辑核顺序）
    static Dictionary<int, uint> CpuSetMap()
    {
        // Built once per process lifetime. A failed query leaves an empty map cached for good.
        if (_cpuSets != null) return _cpuSets;
        var map = new Dictionary<int, uint>();
        try
        {
            // The first call only reports the buffer size needed.
            GetSystemCpuSetInformation(IntPtr.Zero, 0, out var needed, IntPtr.Zero, 0);
            if (needed == 0) { _cpuSets = map; return map; }
            var buffer = Marshal.AllocHGlobal((int)needed);
            try
            {
                if (GetSystemCpuSetInformation(buffer, needed, out var written, IntPtr.Zero, 0))
                {
                    int offset = 0;
                    while (offset < written)
                    {
                        var info = Marshal.PtrToStructure<CpuSetInfo>(IntPtr.Add(buffer, offset));
                        // A zero entry size would loop forever, so stop.
                        if (info.Size == 0) break;
                        if (info.Type == 0) // CpuSetInformation
                            map[info.LogicalProcessorIndex + info.Group * 64] = info.Id;
                        offset += (int)info.Size;
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
        catch { }
        _cpuSets = map;
        return map;
    }

    // CPU 集合绑定：按掩码换算成 CPU 集合 ID 后设置进程默认集合
    static bool ApplyCpuSets(IntPtr handle, ulong mask)
    {
        var ids = CpuSetIds(mask);
        // A mask that selects no known processor returns false without calling the API.
        if (ids.Count == 0) return false;
        return SetProcessDefaultCpuSets(handle, ids.ToArray(), (uint)ids.Count);
    }

    public static List<uint> CpuSetIds(ulong mask)
    {
        var map = CpuSetMap();
        // Example: mask 0b101 gives the CPU set IDs of logical processors 0 and 2. Duplicate IDs
        // are added once.
        var list = new List<uint>();
        for (int i = 0; i < 64; i++)
            if ((mask & (1UL << i)) != 0 && map.TryGetValue(i, out var id) && !list.Contains(id))
                list.Add(id);
        return list;
    }

    /// <summary>
    /// Returns 0 when the index has no known CPU set.
    /// </summary>
    public static uint CpuSetIdForIndex(int index) => CpuSetMap().TryGetValue(index, out var id) ? id : 0;

    private struct MemoryPriorityInfo
    {
        public uint MemoryPriority;
    }

    // 内存页优先级
    static bool SetMemoryPriority(IntPtr handle, int level)
    {
        var info = new MemoryPriorityInfo { MemoryPriority = (uint)level };
        return SetProcessInformation(handle, ProcessMemoryPriorityClass, ref info, Marshal.SizeOf<MemoryPriorityInfo>());
    }

    // IO 优先级
    public static bool SetIoPriority(IntPtr handle, int io)
    {
        int value = io;
        // NtSetInformationProcess returns an NTSTATUS, where 0 means success.
        return NtSetInformationProcess(handle, ProcessIoPriorityClass, ref value, 4) == 0;
    }

    // 对正在运行的实例应用（无需授权 UAC；反作弊与系统进程绝不触碰）
    public static (int applied, int skipped, string note) ApplyLive(string exe, int priority, ulong affinity, int io = -1, int memory = -1, int gpu = -1, bool cpuSets = false)
    {
        // Name checks run before any process is opened. The path is checked again per instance.
        if (IsProtectedName(exe))
            return (0, 0, "反作弊 / 安全组件受保护，不参与调度");
        if (IsSystemCritical(exe))
            return (0, 0, "系统关键进程不允许改优先级或绑核");
        var procs = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe));
        int applied = 0, skipped = 0;
        string note = "";
        foreach (var p in procs)
        {
            try
            {
                // 路径再校验一次（防改名）
                if (IsProtectedPath(SafePath(p))) { skipped++; continue; }
                using var _ = p;
                // Only set-information and limited-query rights are requested.
                var handle = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, p.Id);
                if (handle == IntPtr.Zero) { skipped++; continue; }
                try
                {
                    bool ok = true;
                    if (priority > 0)
                        ok &= SetPriorityClass(handle, ToPriorityClass(priority));
                    // CPU sets and the affinity mask are exclusive here. An affinity of 0 leaves
                    // both untouched.
                    if (cpuSets)
                    {
                        if (affinity > 0) ok &= ApplyCpuSets(handle, affinity);
                    }
                    else if (affinity > 0)
                    {
                        ok &= SetProcessAffinityMask(handle, (UIntPtr)affinity);
                    }
                    if (memory >= 0) ok &= SetMemoryPriority(handle, memory);
                    if (gpu >= 0) ok &= D3DKMTSetProcessSchedulingPriorityClass(handle, gpu) == 0;
                    // An instance counts as applied only if every requested setting succeeded. Any
                    // failure counts it as skipped.
                    if (ok) applied++; else { skipped++; note = "部分设置未生效（可能被系统或反作弊保护）"; }
                    // IO 优先级：高 IO 段需要 SeIncreaseBasePriorityPrivilege，按需才有
                    if (io >= 0 && !SetIoPriority(handle, io)) note = "IO 优先级未生效（高 IO 档需要更高权限）";
                }
                finally { CloseHandle(handle); }
            }
            catch
            {
                skipped++;
            }
        }
        // Applies only when no instance was found.
        if (applied == 0 && skipped == 0) note = "没有正在运行的实例";
        return (applied, skipped, note);
    }

    static string SafePath(Process p)
    {
        // Returns "" when the module cannot be read, for example access denied or the process has
        // exited.
        try { return p.MainModule?.FileName ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Key is "rule.Exe#pid", so each rule is applied to a given process instance at most once.
    /// </summary>
    static readonly HashSet<string> AppliedTags = new(StringComparer.OrdinalIgnoreCase);

    public static void StartWatcher()
    {
        // Only one watcher thread is ever started.
        if (_watcher != null) return;
        _watcher = new Thread(() =>
        {
            while (true)
            {
                try
                {
                    // Only Auto rules with a name are applied, and protected or system rule names
                    // are skipped as a whole.
                    foreach (var rule in Rules())
                    {
                        if (!rule.Auto || string.IsNullOrWhiteSpace(rule.Exe)) continue;
                        if (IsProtectedName(rule.Exe) || IsSystemCritical(rule.Exe)) continue;
                        foreach (var p in Process.GetProcesses())
                        {
                            try
                            {
                                // ProcessName has no extension, so ".exe" is appended to match
                                // patterns written with it.
                                if (!Matches(rule.Exe, p.ProcessName + ".exe")) { p.Dispose(); continue; }
                                var tag = rule.Exe + "#" + p.Id;
                                if (AppliedTags.Contains(tag)) { p.Dispose(); continue; }
                                // The tag is recorded before the path check and open. A process
                                // that is skipped or fails is not retried.
                                AppliedTags.Add(tag);
                                var path = SafePath(p);
                                if (IsProtectedPath(path)) { p.Dispose(); continue; }
                                var handle = OpenProcess(ProcessSetInformation | ProcessQueryLimitedInformation, false, p.Id);
                                if (handle == IntPtr.Zero) { p.Dispose(); continue; }
                                try
                                {
                                    if (rule.Priority > 0)
                                        SetPriorityClass(handle, ToPriorityClass(rule.Priority));
                                    // UseCpuSets takes precedence over the plain affinity mask.
                                    if (rule.UseCpuSets && rule.Affinity > 0)
                                        ApplyCpuSets(handle, rule.Affinity);
                                    else if (rule.Affinity > 0)
                                        SetProcessAffinityMask(handle, (UIntPtr)rule.Affinity);
                                    if (rule.IoPriority >= 0) SetIoPriority(handle, rule.IoPriority);
                                    if (rule.MemoryPriority >= 0) SetMemoryPriority(handle, rule.MemoryPriority);
                                    if (rule.GpuPriority >= 0) D3DKMTSetProcessSchedulingPriorityClass(handle, rule.GpuPriority);
                                    // 进程级 QoS / 抑制优化 / 绑定优先 GPU
                                    ProcessTuner.ApplyExtras(handle, rule.EcoQos, rule.PriorityBoost);
                                    // The GPU preference is keyed by executable path, so it is
                                    // skipped when the path could not be read.
                                    if (rule.GpuPreference >= 0 && !string.IsNullOrWhiteSpace(path))
                                        ProcessTuner.WriteGpuPreference(path!, rule.GpuPreference);
                                }
                                finally { CloseHandle(handle); }
                            }
                            catch { }
                            finally { p.Dispose(); }
                        }
                    }
                }
                catch { }
                // New processes are picked up on the next pass, roughly every 3 seconds plus scan
                // time.
                Thread.Sleep(3000);
            }
        })
        { IsBackground = true, Name = "proc-scheduler", Priority = ThreadPriority.BelowNormal };
        _watcher.Start();
    }

    // ---- IFEO 默认优先级（图像劫持，跳过设置由内核应用，更早、更稳）----

    const string IfeoRoot = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Image File Execution Options";

    // 枚举已配置 IFEO 的默认优先级
    public static List<string> IfeoEntries()
    {
        var result = new List<string>();
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(IfeoRoot);
            if (root == null) return result;
            foreach (var child in root.GetSubKeyNames())
            {
                if (string.IsNullOrWhiteSpace(child)) continue;
                using var perf = root.OpenSubKey(child + "\\PerfOptions");
                var v = perf?.GetValue("CpuPriorityClass");
                // A registry DWORD is read back as int. Any other value type counts as 0 and the
                // entry is ignored.
                int level = v switch { int n => n, uint u => (int)u, _ => 0 };
                if (level > 0) result.Add(child);
            }
        }
        catch { }
        return result;
    }

    // 把旧的 IFEO 默认优先级迁移到工具箱规则 Rules 中（仅管理员可清理 IFEO）
    public static (int migrated, int protectedSkip, int failed) MigrateIfeo()
    {
        int migrated = 0, protectedSkip = 0, failed = 0;
        if (!Admin.IsElevated) return (0, 0, 0);
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(IfeoRoot, true);
            if (root == null) return (0, 0, 0);
            foreach (var child in root.GetSubKeyNames())
            {
                if (string.IsNullOrWhiteSpace(child)) continue;
                Microsoft.Win32.RegistryKey? perf = null;
                try
                {
                    perf = root.OpenSubKey(child + "\\PerfOptions", false);
                    var v = perf?.GetValue("CpuPriorityClass");
                    int level = v switch { int n => n, uint u => (int)u, _ => 0 };
                    // continue still runs the finally, so perf is disposed.
                    if (level <= 0) continue;

                    // Protected and system entries are cleared but never turned into rules.
                    bool isProtected = IsProtectedName(child) || IsSystemCritical(child);
                    if (!isProtected)
                    {
                        // Values 1..5 are kept as is. Anything larger becomes 5.
                        int mapped = level is >= 1 and <= 5 ? level : 5;
                        // Affinity 0 and IoPriority -1 mean no binding and no IO change.
                        UpsertRule(new SchedRule { Exe = child, Priority = mapped, Affinity = 0, Auto = true, IoPriority = -1 });
                    }
                    if (Priority.ClearIfeo(child, out _))
                    {
                        if (isProtected) protectedSkip++; else migrated++;
                    }
                    else failed++;
                }
                catch { failed++; }
                finally { perf?.Dispose(); }
            }
        }
        catch { }
        return (migrated, protectedSkip, failed);
    }

    // 机器拓扑：物理核位图 + CCD/CCX 缓存组
    public static CpuLayout Layout()
    {
        // Not cached, so every call queries the system again.
        var layout = new CpuLayout { Count = Math.Max(1, Environment.ProcessorCount) };
        // Example: 12 processors give 0xFFF. At 64 or more, all bits are set directly, because 1UL
        // << 64 wraps to 1UL << 0 and would yield 0.
        var all = layout.Count >= 64 ? ulong.MaxValue : (1UL << layout.Count) - 1;
        uint len = 0;
        // The size probe is expected to fail with a length. Success or a zero length falls back to
        // a single all-processor core and group.
        if (GetLogicalProcessorInformation(IntPtr.Zero, ref len) != 0 || len == 0) { layout.Cores.Add(all); layout.Groups.Add(("ALL", all)); return layout; }

        var buffer = Marshal.AllocHGlobal((int)len);
        try
        {
            if (GetLogicalProcessorInformation(buffer, ref len) == 0)
                return LayoutFallback(layout, all);
            int size = Marshal.SizeOf<Lpi>();
            // Each entry is a fixed 32 bytes, matching Lpi.
            int count = (int)(len / (uint)size);
            var caches = new List<ulong>();
            for (int i = 0; i < count; i++)
            {
                var info = Marshal.PtrToStructure<Lpi>(IntPtr.Add(buffer, i * size));
                ulong mask = info.Mask;
                if (mask == 0) continue;
                if (info.Relationship == 0) layout.Cores.Add(mask);            // RelationProcessorCore
                else if (info.Relationship == 2 && info.CacheLevel == 3)       // RelationCache L3
                    caches.Add(mask);
            }
            if (layout.Cores.Count == 0) layout.Cores.Add(all);
            // 同核线程对（SMT）
            foreach (var core in layout.Cores)
            {
                var bits = new List<ulong>();
                for (int i = 0; i < 64; i++) if ((core & (1UL << i)) != 0) bits.Add(1UL << i);
                // Only the first two threads of a core form the pair.
                if (bits.Count >= 2) layout.ThreadPairs.Add((bits[0], bits[1]));
            }
            foreach (var c in caches.Distinct())
                layout.Groups.Add((caches.Distinct().Count() > 1 ? $"CCD{layout.Groups.Count + 1}" : "ALL", c));
            if (layout.Groups.Count == 0) layout.Groups.Add(("ALL", all));
        }
        catch { return LayoutFallback(layout, all); }
        finally { Marshal.FreeHGlobal(buffer); }
        return layout;
    }

    static CpuLayout LayoutFallback(CpuLayout layout, ulong all)
    {
        layout.Cores.Clear(); layout.Cores.Add(all);
        layout.Groups.Clear(); layout.Groups.Add(("ALL", all));
        return layout;
    }

    static Thread? _watcher;

    const int ProcessIoPriorityClass = 33;
    const int ProcessMemoryPriorityClass = 0;
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetPriorityClass(IntPtr handle, int priorityClass);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetProcessAffinityMask(IntPtr handle, UIntPtr mask);
    [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr handle);
    [DllImport("ntdll.dll")] static extern int NtSetInformationProcess(IntPtr handle, int infoClass, ref int value, int length);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool SetProcessInformation(IntPtr handle, int infoClass, ref MemoryPriorityInfo info, int size);
    [DllImport("gdi32.dll")] static extern int D3DKMTSetProcessSchedulingPriorityClass(IntPtr handle, int priority);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool SetProcessDefaultCpuSets(IntPtr handle, [In] uint[] ids, uint count);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GetSystemCpuSetInformation(IntPtr buffer, uint length, out uint returned, IntPtr process, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern int GetLogicalProcessorInformation(IntPtr buffer, ref uint length);

    /// <summary>
    /// Mask is pointer-sized, so these offsets assume a 64-bit process. Offset 16 is a union, so
    /// CoreFlags and CacheLevel share one byte.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    struct Lpi
    {
        [FieldOffset(0)] public UIntPtr Mask;
        [FieldOffset(8)] public int Relationship;
        [FieldOffset(16)] public byte CoreFlags;
        [FieldOffset(16)] public byte CacheLevel;
    }

    // SYSTEM_CPU_SET_INFORMATION 的最小布局（取 Id / Group / LogicalProcessorIndex）
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    struct CpuSetInfo
    {
        /// <summary>
        /// Size is the per-entry length used to step through the buffer.
        /// </summary>
        [FieldOffset(0)] public uint Size;
        [FieldOffset(4)] public int Type;        // 0 = CpuSetInformation
        [FieldOffset(8)] public uint Id;
        [FieldOffset(16)] public ushort Group;
        [FieldOffset(18)] public byte LogicalProcessorIndex;
    }
}
