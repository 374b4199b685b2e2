/*
 * Reads and changes per-process scheduling settings on Windows through kernel32, ntdll, gdi32 and
 * psapi calls. These cover CPU sets, memory, IO and GPU priority, Eco-QoS power throttling,
 * priority boost and the per-app GPU preference in the registry, plus a per-CPU topology table,
 * timer resolution, memory load and working-set trimming. The methods that look a process up by
 * exe name go through Open, which picks the running instance with the largest working set, refuses
 * protected names and paths, and hands back a handle that is released with Close in a finally
 * block. Snapshot captures the settings into a ProcState and Restore writes them back, counting
 * each setting that succeeded.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obtetec.Core;

// 进程级精细调速：每游戏 CPU 核、内存优先级、磁盘 IO 优先级、Eco-QoS、临时优先级提升。
public static class ProcessTuner
{
    /// <summary>
    /// Windows process access rights for query limited information, set information and set quota;
    /// Open requests all of them together with QueryInformation.
    /// </summary>
    private const uint QueryLimited = 0x1000, SetInformation = 0x0200, SetQuota = 0x0100;
    /// <summary>
    /// 0 and 4 are the kernel32 ProcessMemoryPriority and ProcessPowerThrottling classes for
    /// Get/SetProcessInformation, while 33 is the ntdll ProcessIoPriority class for
    /// NtQueryInformationProcess.
    /// </summary>
    private const int ProcessMemoryPriorityClass = 0;
    private const int ProcessPowerThrottlingClass = 4;
    private const int ProcessIoPriorityClass = 33;
    private const uint QueryInformation = 0x0400;
    /// <summary>
    /// Upper bound on the CPU set id count ReadCpuSets accepts; a larger reported count gives an
    /// empty array instead of an allocation.
    /// </summary>
    private const uint MaxCpuSetIds = 256;

    [DllImport("kernel32.dll", SetLastError = true)] private static extern nint OpenProcess(uint access, bool inherit, int pid);
    [DllImport("kernel32.dll")] private static extern bool CloseHandle(nint handle);
    [DllImport("kernel32.dll")] private static extern int GetPriorityClass(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessAffinityMask(nint handle, out nuint processMask, out nuint systemMask);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessDefaultCpuSets(nint handle, uint[]? ids, uint count, out uint required);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessDefaultCpuSets(nint handle, uint[]? ids, uint count);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessInformation(nint handle, int infoClass, ref MemoryPriorityInfo info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessInformation(nint handle, int infoClass, ref MemoryPriorityInfo info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessInformation(nint handle, int infoClass, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessInformation(nint handle, int infoClass, ref PowerThrottlingState info, int size);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetProcessPriorityBoost(nint handle, out bool disabled);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetProcessPriorityBoost(nint handle, bool disable);
    /// <summary>
    /// Returns an NTSTATUS where 0 means success; Snapshot uses it to read a single 4-byte int.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtQueryInformationProcess(nint handle, int infoClass, out int value, int length, out int returned);
    /// <summary>
    /// Values come back in 100-nanosecond units.
    /// </summary>
    [DllImport("ntdll.dll")] private static extern int NtQueryTimerResolution(out uint minimum, out uint maximum, out uint current);
    /// <summary>
    /// Both return a status where 0 is success; the get entry point is probed at run time in
    /// QueryGpuPriority before it is called.
    /// </summary>
    [DllImport("gdi32.dll")] private static extern int D3DKMTGetProcessSchedulingPriorityClass(nint handle, out int priority);
    [DllImport("gdi32.dll")] private static extern int D3DKMTSetProcessSchedulingPriorityClass(nint handle, int priority);
    [DllImport("psapi.dll")] private static extern bool EmptyWorkingSet(nint handle);
    [DllImport("kernel32.dll", SetLastError = true)] internal static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx status);
    [DllImport("kernel32.dll")] private static extern bool SetPriorityClass(nint handle, int cls);
    [DllImport("kernel32.dll")] private static extern bool SetProcessAffinityMask(nint handle, nuint mask);
    [DllImport("kernel32.dll", SetLastError = true)] private static extern int GetLogicalProcessorInformation(nint buffer, ref uint length);

    /// <summary>
    /// Mirrors one SYSTEM_LOGICAL_PROCESSOR_INFORMATION record as laid out on 64-bit Windows:
    /// processor mask, relationship kind, and for cache records the level byte at 16 and the size
    /// at 20.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 32)]
    private struct LpiInfo
    {
        [FieldOffset(0)] public nuint Mask;
        /// <summary>
        /// 2 is RelationCache, the only kind CpuDetails keeps.
        /// </summary>
        [FieldOffset(8)] public int Relationship;
        [FieldOffset(20)] public int CacheSize;
        [FieldOffset(16)] public byte Flags;
        [FieldOffset(16)] public byte Level;
    }

    /// <summary>
    /// Builds one CpuDetail per logical processor from Scheduler.Layout: its core, its thread slot
    /// in that core, processor group, CCD label and L3 size. Any exception is swallowed, so the
    /// caller may get an empty or partial list.
    /// </summary>
    public static List<CpuDetail> CpuDetails()
    {
        var result = new List<CpuDetail>();
        try
        {
            var layout = Scheduler.Layout();
            uint len = 0;
            // This first call passes no buffer and only fills len with the required byte count;
            // the second call below fills the allocated buffer.
            GetLogicalProcessorInformation(nint.Zero, ref len);
            var l3 = new Dictionary<ulong, int>();
            var cores = layout.Cores;
            if (len > 0)
            {
                var buf = Marshal.AllocHGlobal((int)len);
                try
                {
                    if (GetLogicalProcessorInformation(buf, ref len) != 0)
                    {
                        int size = Marshal.SizeOf<LpiInfo>();
                        // Steps through the buffer one 32-byte record at a time and stops before
                        // any trailing partial record.
                        for (long p = 0; p + size <= len; p += size)
                        {
                            var info = Marshal.PtrToStructure<LpiInfo>(nint.Add(buf, (int)p));
                            // Only level-3 cache records with a positive size are kept, keyed by
                            // the exact processor mask sharing that cache.
                            if (info.Relationship == 2 && info.Level == 3 && info.CacheSize > 0)
                                l3[info.Mask] = info.CacheSize;
                        }
                    }
                }
                finally { Marshal.FreeHGlobal(buf); }
            }

            for (int i = 0; i < layout.Count; i++)
            {
                // Bit for processor i in the 64-bit masks the layout uses.
                ulong bit = 1UL << i;
                int core = 0, thread = 0;
                for (int c = 0; c < cores.Count; c++)
                {
                    // Thread is the rank of bit i among the set bits of the first core mask
                    // containing it: for core mask 0b1100 and i = 3, bit 2 has rank 0 and bit 3
                    // rank 1, so Thread = 1. A processor in no core mask keeps Core 0 and Thread
                    // 0.
                    if ((cores[c] & bit) != 0) { core = c; int t = 0;
                        for (int b = 0; b < 64; b++) if ((cores[c] & (1UL << b)) != 0) { if (b == i) { thread = t; break; } t++; }
                        break; }
                }
                string ccd = "CCD0";
                int mb = 0;
                foreach (var g in layout.Groups)
                {
                    if ((g.Mask & bit) != 0)
                    {
                        // The first group containing the processor names the CCD, with the label
                        // ALL shown as CCD0; a processor in no group keeps CCD0.
                        ccd = g.Label == "ALL" ? "CCD0" : g.Label;
                        // L3 is found only when the group mask equals a cache mask exactly, and
                        // bytes are cut down to whole MB, e.g. 33554432 gives 32; otherwise it
                        // stays 0.
                        if (l3.TryGetValue(g.Mask, out int bytes)) mb = bytes / 1048576;
                        break;
                    }
                }
                // Group assumes 64 processors per Windows processor group, so index 70 falls in
                // group 1.
                result.Add(new CpuDetail { Index = i, Core = core, Thread = thread, Group = i / 64, Ccd = ccd, L3Mb = mb, SetId = Scheduler.CpuSetIdForIndex(i) });
            }
        }
        catch { }
        return result;
    }

    // 返回 (最大, 最小, 当前) 单位 ms；失败返回 false。
    public static (double MaxMs, double MinMs, double CurrentMs, bool Ok) TimerResolution()
    {
        try
        {
            // A nonzero NTSTATUS is reported as all zeros with Ok false.
            if (NtQueryTimerResolution(out uint min, out uint max, out uint cur) != 0) return (0, 0, 0, false);
            // Dividing 100-ns units by 10000 gives ms, e.g. 5000 becomes 0.5; the first output is
            // reported as MaxMs and the second as MinMs.
            return (min / 10000.0, max / 10000.0, cur / 10000.0, true);
        }
        catch { return (0, 0, 0, false); }
    }

    /// <summary>
    /// A failed call or exception also yields 0, which callers cannot tell apart from a real 0%
    /// load.
    /// </summary>
    public static int MemoryLoadPercent()
    {
        try
        {
            // Length must hold the structure size before the call.
            var status = new MemoryStatusEx { Length = (uint)Marshal.SizeOf<MemoryStatusEx>() };
            return GlobalMemoryStatusEx(ref status) ? (int)status.MemoryLoad : 0;
        }
        catch { return 0; }
    }

    // 可清空工作集的用户态进程：无主窗口、非保护、非系统关键、非游戏。按工作集排序。
    public static List<ReclaimRow> ReclaimCandidates(int limit = 30)
    {
        // Each Process object is disposed in finally, including those skipped by continue, and a
        // process that throws while being inspected is simply left out.
        var rows = new List<ReclaimRow>();
        int self = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // PIDs 0 to 4 cover the idle and System processes.
                if (p.Id == self || p.Id <= 4) continue;
                if (p.MainWindowHandle != nint.Zero) continue;
                string exe = p.ProcessName + ".exe";
                if (Scheduler.IsProtectedName(exe) || Scheduler.IsSystemCritical(exe)) continue;
                if (IsGameOrTool(exe)) continue;
                // SafePath gives an empty string when the module path can't be read.
                if (Scheduler.IsProtectedPath(SafePath(p))) continue;
                long mb = p.WorkingSet64 / (1024 * 1024);
                // Integer division rounds down, so 20.9 MB counts as 20 and passes, while 19.9 MB
                // is dropped.
                if (mb < 20) continue;
                rows.Add(new ReclaimRow { Pid = p.Id, Exe = exe, WorkingMb = mb });
            }
            catch { }
            finally { p.Dispose(); }
        }
        // Largest working sets first, cut to at most limit rows.
        return rows.OrderByDescending(r => r.WorkingMb).Take(limit).ToList();
    }

    /// <summary>
    /// Empties the working set of each given PID and returns how many calls succeeded. The window
    /// and name filters are applied again here, so a PID that now belongs to a windowed, protected,
    /// critical or excluded process is skipped; PIDs that no longer exist throw and are skipped
    /// too.
    /// </summary>
    public static int TrimWorkingSet(IEnumerable<int> pids)
    {
        int done = 0;
        foreach (int pid in pids)
        {
            try
            {
                using var p = Process.GetProcessById(pid);
                if (p.MainWindowHandle != nint.Zero) continue;
                string exe = p.ProcessName + ".exe";
                if (Scheduler.IsProtectedName(exe) || Scheduler.IsSystemCritical(exe) || IsGameOrTool(exe)) continue;
                // EmptyWorkingSet needs set-quota and query-information access; a PID that can't
                // be opened with both is skipped.
                nint h = OpenProcess(SetQuota | QueryInformation, false, pid);
                if (h == nint.Zero) continue;
                try { if (EmptyWorkingSet(h)) done++; }
                finally { CloseHandle(h); }
            }
            catch { }
        }
        return done;
    }

    // 只动用户态进程：保护名/关键系统进程/游戏一律排除。
    private static bool IsGameOrTool(string exe)
    {
        // Case-insensitive substring match, so any name containing one of these fragments, such as
        // Explorer.EXE, is excluded.
        string low = exe.ToLowerInvariant();
        return low.Contains("deltaforce") || low.Contains("delta force") || low.Contains("obtetec")
            || low.Contains("doubao") || low.Contains("ace-") || low.Contains("sguard")
            || low.Contains("deltanfd") || low.Contains("process x")
            || low.Contains("pwsh") || low.Contains("powershell") || low.Contains("windowsterminal")
            || low.Contains("explorer") || low.Contains("startmenu") || low.Contains("shellexperience")
            || low.Contains("searchhost") || low.Contains("textinputhost") || low.Contains("l-connect");
    }

    /// <summary>
    /// One row of the CPU table built by CpuDetails; SetId comes from Scheduler.CpuSetIdForIndex.
    /// </summary>
    public sealed class CpuDetail
    {
        public int Index { get; set; }
        public int Core { get; set; }
        public int Thread { get; set; }
        public int Group { get; set; }
        public string Ccd { get; set; } = "";
        public int L3Mb { get; set; }
        public uint SetId { get; set; }
    }

    /// <summary>
    /// Candidate row from ReclaimCandidates, with the working set in whole MB.
    /// </summary>
    public sealed class ReclaimRow
    {
        public int Pid { get; set; }
        public long WorkingMb { get; set; }
        public string Exe { get; set; } = "";
    }

    /// <summary>
    /// Settings captured by Snapshot and replayed by Restore. Integer priorities use -1 for not
    /// read; Restore skips those and skips Eco-QoS or boost values whose Readable flag is false.
    /// </summary>
    public sealed class ProcState
    {
        public int Pid { get; set; }
        public string Path { get; set; } = "";
        /// <summary>
        /// Level 1 to 5 from PriorityFromClass, idle up to high.
        /// </summary>
        public int Priority { get; set; } = -1;
        public ulong Affinity { get; set; }
        public uint[] CpuSets { get; set; } = Array.Empty<uint>();
        public int MemoryPriority { get; set; } = -1;
        public int IoPriority { get; set; } = -1;
        public int GpuPriority { get; set; } = -1;
        public bool GpuReadable { get; set; }
        /// <summary>
        /// Status from the GPU priority query, 0 when it succeeded.
        /// </summary>
        public int GpuError { get; set; }
        /// <summary>
        /// Parsed from the per-user GPU preference registry value; 0 when none is stored.
        /// </summary>
        public int GpuPreference { get; set; }
        public bool EcoQos { get; set; }
        public bool EcoReadable { get; set; }
        public bool PriorityBoost { get; set; }
        public bool BoostReadable { get; set; }
        /// <summary>
        /// True once the handle was opened and the reads ran, even if some single reads failed.
        /// </summary>
        public bool Readable { get; set; }
        public string Note { get; set; } = "";
    }

    /// <summary>
    /// Resolves an exe name to the running instance with the largest working set and opens it with
    /// query and set rights. On any refusal or failure it returns zero with process null; on
    /// success the caller owns both and releases them through Close.
    /// </summary>
    private static nint Open(string exe, out Process? process)
    {
        process = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(exe))
            .OrderByDescending(p => p.WorkingSet64)
            .FirstOrDefault();
        if (process is null) return nint.Zero;
        try
        {
            // Protected names and protected image paths are refused before any handle is opened.
            if (Scheduler.IsProtectedName(exe)) { process.Dispose(); process = null; return nint.Zero; }
            if (Scheduler.IsProtectedPath(SafePath(process))) { process.Dispose(); process = null; return nint.Zero; }
            nint handle = OpenProcess(SetInformation | QueryInformation | QueryLimited | SetQuota, false, process.Id);
            if (handle == nint.Zero) { process.Dispose(); process = null; }
            return handle;
        }
        catch { process?.Dispose(); process = null; return nint.Zero; }
    }

    private static string SafePath(Process p)
    {
        try { return p.MainModule?.FileName ?? ""; } catch { return ""; }
    }

    /// <summary>
    /// Releases what Open returned; a zero handle or null process is allowed.
    /// </summary>
    private static void Close(nint h, Process? p)
    {
        if (h != nint.Zero) CloseHandle(h);
        p?.Dispose();
    }

    /// <summary>
    /// Reads every setting into a ProcState. Protected names and missing or unopenable processes
    /// give a state with only Note set. A read that returns failure leaves its field at the default
    /// and the next read still runs, while an exception stops the remaining reads and puts its
    /// message in Note.
    /// </summary>
    public static ProcState Snapshot(string exe)
    {
        var s = new ProcState();
        if (Scheduler.IsProtectedName(exe)) { s.Note = "反作弊 / 安全组件：硬性排除，不读取也不修改。"; return s; }
        nint h = Open(exe, out var process);
        if (h == nint.Zero) { s.Note = "没有运行中的实例，或当前权限读不到。"; return s; }
        try
        {
            s.Pid = process!.Id;
            s.Path = SafePath(process);
            // Unknown classes, including realtime, map to -1.
            s.Priority = PriorityFromClass(GetPriorityClass(h));
            if (GetProcessAffinityMask(h, out nuint mask, out _)) s.Affinity = mask;
            s.CpuSets = ReadCpuSets(h);
            var mem = new MemoryPriorityInfo();
            if (GetProcessInformation(h, ProcessMemoryPriorityClass, ref mem, Marshal.SizeOf<MemoryPriorityInfo>()))
                s.MemoryPriority = (int)mem.MemoryPriority;
            if (NtQueryInformationProcess(h, ProcessIoPriorityClass, out int io, 4, out _) == 0)
                s.IoPriority = io;
            s.GpuPriority = QueryGpuPriority(h, out int gpuErr);
            // QueryGpuPriority returns -1 on any failure, so a non-negative value means the read
            // worked.
            s.GpuReadable = s.GpuPriority >= 0;
            s.GpuError = gpuErr;
            var power = new PowerThrottlingState { Version = 1 };
            if (GetProcessInformation(h, ProcessPowerThrottlingClass, ref power, Marshal.SizeOf<PowerThrottlingState>()))
            {
                s.EcoReadable = true;
                // Eco-QoS counts as on only when the execution-speed bit (value 1) is both
                // controlled and set; controlled but clear reads as off.
                s.EcoQos = (power.ControlMask & 1) != 0 && (power.StateMask & 1) != 0;
            }
            if (GetProcessPriorityBoost(h, out bool boostOff))
            {
                s.BoostReadable = true;
                // The API reports whether boosting is disabled, so the flag is inverted.
                s.PriorityBoost = !boostOff;
            }
            s.GpuPreference = ReadGpuPreference(s.Path);
            s.Readable = true;
            return s;
        }
        catch (Exception ex) { s.Note = "读取失败：" + ex.Message; return s; }
        finally { Close(h, process); }
    }

    /// <summary>
    /// Maps Windows priority-class constants to levels 1 to 5; PriorityClassFromLevel is the
    /// inverse.
    /// </summary>
    private static int PriorityFromClass(int cls) => cls switch
    {
        0x00000040 => 1, // IDLE
        0x00004000 => 2, // BELOW_NORMAL
        0x00000020 => 3, // NORMAL
        0x00008000 => 4, // ABOVE_NORMAL
        0x00000080 => 5, // HIGH
        _ => -1
    };

    /// <summary>
    /// Reads the default CPU set ids in two calls: first ask for the count, then fill an array of
    /// that size. A count of zero or above MaxCpuSetIds, a failed second call or an exception all
    /// give an empty array.
    /// </summary>
    private static uint[] ReadCpuSets(nint h)
    {
        try
        {
            GetProcessDefaultCpuSets(h, null, 0, out uint required);
            if (required == 0 || required > MaxCpuSetIds) return Array.Empty<uint>();
            var ids = new uint[required];
            return GetProcessDefaultCpuSets(h, ids, required, out _) ? ids : Array.Empty<uint>();
        }
        catch { return Array.Empty<uint>(); }
    }

    // 返回 -1 表示不可读，失败原因写入 error。
    private static bool _gpuQueryChecked;
    /// <summary>
    /// Result of the gdi32 export probe, meaningful only once _gpuQueryChecked is true.
    /// </summary>
    private static bool _gpuQuerySupported;
    /// <summary>
    /// When the export is missing, a fixed status code is stored in error without calling;
    /// otherwise a nonzero return code or the exception HResult is stored.
    /// </summary>
    private static int QueryGpuPriority(nint h, out int error)
    {
        error = 0;
        // 只探测一次入口是否存在，避免重复探测。
        if (!_gpuQueryChecked)
        {
            // Set before probing, so a failed probe is never retried and the export stays treated
            // as unsupported.
            _gpuQueryChecked = true;
            try
            {
                nint lib = NativeLibrary.Load("gdi32.dll");
                _gpuQuerySupported = NativeLibrary.TryGetExport(lib, "D3DKMTGetProcessSchedulingPriorityClass", out _);
                NativeLibrary.Free(lib);
            }
            catch { _gpuQuerySupported = false; }
        }
        if (!_gpuQuerySupported) { error = unchecked((int)0xC0000022); return -1; }
        try
        {
            int rc = D3DKMTGetProcessSchedulingPriorityClass(h, out int p);
            if (rc == 0) return p;
            error = rc;
            return -1;
        }
        catch (EntryPointNotFoundException) { error = unchecked((int)0xC0000022); return -1; }
        catch (Exception ex) { error = ex.HResult; return -1; }
    }

    /// <summary>
    /// Turns the bitmask into CPU set ids via Scheduler.CpuSetIds and makes them the default CPU
    /// sets; a mask giving no ids returns false without changing anything.
    /// </summary>
    public static bool ApplyCpuSets(string exe, ulong mask)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        try
        {
            var ids = Scheduler.CpuSetIds(mask);
            return ids.Count > 0 && SetProcessDefaultCpuSets(h, ids.ToArray(), (uint)ids.Count);
        }
        finally { Close(h, process); }
    }

    public static bool ClearCpuSets(string exe)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        // No ids with count 0 removes the default CPU set assignment.
        try { return SetProcessDefaultCpuSets(h, null, 0); }
        finally { Close(h, process); }
    }

    public static bool SetEcoQos(string exe, bool on)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        try
        {
            // Off is an explicit opt-out rather than a return to the system default, because
            // ControlMask stays 1.
            var s = new PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = on ? 1u : 0 };
            return SetProcessInformation(h, ProcessPowerThrottlingClass, ref s, Marshal.SizeOf<PowerThrottlingState>());
        }
        finally { Close(h, process); }
    }

    public static bool SetPriorityBoost(string exe, bool enabled)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        // The Windows call takes a disable flag, so enabled is inverted.
        try { return SetProcessPriorityBoost(h, !enabled); }
        finally { Close(h, process); }
    }

    // 在已打开句柄上应用 Eco-QoS / 优先级增强，供拉起器使用（避免重复 Snapshot 目标进程）。
    public static void ApplyExtras(nint h, bool ecoQos, bool priorityBoost)
    {
        // Uses a handle the caller opened and still owns; it is not closed here, and failures of
        // either call are ignored.
        try
        {
            var power = new PowerThrottlingState { Version = 1, ControlMask = 1, StateMask = ecoQos ? 1u : 0 };
            SetProcessInformation(h, ProcessPowerThrottlingClass, ref power, Marshal.SizeOf<PowerThrottlingState>());
        }
        catch { }
        try
        {
            // SetProcessPriorityBoost(disable)：正值关闭拉升；增强开启即 disable=false。
            SetProcessPriorityBoost(h, !priorityBoost);
        }
        catch { }
    }

    public static bool SetMemoryPriority(string exe, int level)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        try
        {
            // The level is passed through as given, with no range check.
            var info = new MemoryPriorityInfo { MemoryPriority = (uint)level };
            return SetProcessInformation(h, ProcessMemoryPriorityClass, ref info, Marshal.SizeOf<MemoryPriorityInfo>());
        }
        finally { Close(h, process); }
    }

    public static bool SetGpuPriority(string exe, int level)
    {
        nint h = Open(exe, out var process);
        if (h == nint.Zero) return false;
        // Success means the D3DKMT call returned 0.
        try { return D3DKMTSetProcessSchedulingPriorityClass(h, level) == 0; }
        finally { Close(h, process); }
    }


    /// <summary>
    /// Per-user DirectX key whose value names are full exe paths and whose data is a
    /// semicolon-separated settings string.
    /// </summary>
    private const string GpuPrefKey = "Software\\Microsoft\\DirectX\\UserGpuPreferences";

    /// <summary>
    /// Returns the GpuPreference number stored for the path, e.g. data "GpuPreference=2;" gives 2.
    /// A missing key or value, no GpuPreference entry, unparseable text or an exception all give 0.
    /// </summary>
    public static int ReadGpuPreference(string path)
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(GpuPrefKey);
            if (key?.GetValue(path) is not string s || string.IsNullOrWhiteSpace(s)) return 0;
            var part = s.Split(';').FirstOrDefault(x => x.Trim().StartsWith("GpuPreference=", StringComparison.OrdinalIgnoreCase));
            // Takes the text after the first equals sign of the matching entry.
            return part != null && int.TryParse(part.Split('=')[1], out int v) ? v : 0;
        }
        catch { return 0; }
    }

    /// <summary>
    /// Zero or below deletes the path's value, with no error if it is absent; a positive value
    /// overwrites the whole string with just GpuPreference=N;. Returns false only for an empty
    /// path, a null key or an exception.
    /// </summary>
    public static bool WriteGpuPreference(string path, int value)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path)) return false;
            using var key = Registry.CurrentUser.CreateSubKey(GpuPrefKey, true);
            if (key == null) return false;
            if (value <= 0) key.DeleteValue(path, false);
            else key.SetValue(path, "GpuPreference=" + value + ";", RegistryValueKind.String);
            return true;
        }
        catch { return false; }
    }

    // 恢复 = 把备份里记录的优先级重新应用回去。
    public static int Restore(ProcState s)
    {
        // Targets whichever instance Open picks by the saved path's file name, which may differ
        // from the captured PID, and tries each setting independently so one failure doesn't stop
        // the rest.
        if (s is null || string.IsNullOrWhiteSpace(s.Path)) return 0;
        nint h = Open(Path.GetFileName(s.Path), out var process);
        if (h == nint.Zero) return 0;
        int done = 0;
        try
        {
            // Priority, affinity, CPU sets, IO and GPU priority use this handle; memory priority,
            // Eco-QoS and boost go through the name-based setters, which resolve the process again
            // and open their own handles.
            if (s.Priority > 0 && SetPriorityClass(h, PriorityClassFromLevel(s.Priority))) done++;
            if (s.Affinity > 0 && SetProcessAffinityMask(h, (nuint)s.Affinity)) done++;
            if (s.CpuSets.Length > 0 && SetProcessDefaultCpuSets(h, s.CpuSets, (uint)s.CpuSets.Length)) done++;
            if (s.MemoryPriority >= 0 && SetMemoryPriority(s.Path, s.MemoryPriority)) done++;
            if (s.IoPriority >= 0 && Scheduler.SetIoPriority(h, s.IoPriority)) done++;
            if (s.GpuPriority >= 0 && D3DKMTSetProcessSchedulingPriorityClass(h, s.GpuPriority) == 0) done++;
            if (s.EcoReadable && SetEcoQos(s.Path, s.EcoQos)) done++;
            if (s.BoostReadable && SetPriorityBoost(s.Path, s.PriorityBoost)) done++;
            // ReadGpuPreference gives 0 when nothing is stored, so this usually runs and then
            // deletes the entry; its result is not counted in done.
            if (s.GpuPreference >= 0) WriteGpuPreference(s.Path, s.GpuPreference);
            return done;
        }
        finally { Close(h, process); }
    }

    /// <summary>
    /// Any level outside 1 to 5 falls back to the normal class.
    /// </summary>
    private static int PriorityClassFromLevel(int level) => level switch
    {
        1 => 0x00000040,
        2 => 0x00004000,
        3 => 0x00000020,
        4 => 0x00008000,
        5 => 0x00000080,
        _ => 0x00000020
    };

    /// <summary>
    /// Matches MEMORY_PRIORITY_INFORMATION, a single uint.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MemoryPriorityInfo { public uint MemoryPriority; }

    /// <summary>
    /// Matches the MEMORYSTATUSEX layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct MemoryStatusEx
    {
        public uint Length, MemoryLoad;
        public ulong TotalPhysical, AvailablePhysical, TotalPageFile, AvailablePageFile, TotalVirtual, AvailableVirtual, AvailableExtendedVirtual;
    }

    /// <summary>
    /// Matches PROCESS_POWER_THROTTLING_STATE; every call here sets Version to 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PowerThrottlingState
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }
}
