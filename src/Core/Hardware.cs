using System.Globalization;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// Read-only readings of this PC for the home dashboard, the companion and the reports: CPU
/// (registry, GetSystemTimes, CallNtPowerInformation, performance counters), memory
/// (GlobalMemoryStatusEx), CPU temperature (CpuTemperatureFallback), the NVIDIA card (nvidia-smi),
/// GPU engine load (the "GPU Engine" counters) and the Windows version. No reading throws: where
/// its source is missing it gives an empty or zero value, or the -1 / null the callers treat as
/// "no reading".
/// </summary>
public static class Hardware
{
    /// <summary>One nvidia-smi reading of GPU 0. Available is false when there was none.</summary>
    public sealed class GpuStats
    {
        public bool Available { get; init; }
        /// <summary>Load in percent. The home page writes a fresher engine reading into it.</summary>
        public int Util { get; set; }
        public int TempC { get; init; }
        public int CoreMhz { get; init; }
        public long MemUsedMb { get; init; }
        public long MemTotalMb { get; init; }
    }

    private const string CpuKey = @"HARDWARE\DESCRIPTION\System\CentralProcessor\0";
    private static readonly string SmiExe = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");

    private static readonly Lazy<string> CpuNameValue = new(() => (ReadLocalMachine(CpuKey, "ProcessorNameString") as string)?.Trim() ?? "");
    private static readonly Lazy<int> MemorySpeedValue = new(ReadMemorySpeed);
    private static readonly Lazy<bool> AsusSensorValue = new(ReadAsusSensor);

    private static readonly object CpuGate = new();
    private static (long idle, long total)? _cpuLast;
    private static int _cpuLastPct = -1;
    private static Pdh? _cpuPerf;
    private static bool _cpuPerfFailed;

    private static readonly object GpuGate = new();
    private static Pdh? _gpuEngines;
    private static bool _gpuEnginesFailed;
    private static DateTime _gpuSampledAt = DateTime.MinValue;
    private static double _gpu3d = -1, _gpuEncode = -1;

    private static readonly object SmiGate = new();
    private static GpuStats _smiLast = new();
    private static DateTime _smiAt = DateTime.MinValue;

    private static readonly object LogGate = new();

    /// <summary>The processor's marketing name from the registry, or "".</summary>
    public static string CpuName() => CpuNameValue.Value;

    /// <summary>Logical processors (threads).</summary>
    public static int CpuThreads() => Environment.ProcessorCount;

    /// <summary>The base clock Windows records for CPU 0 ("~MHz"), or 0.</summary>
    public static int CpuMhz() => ReadLocalMachine(CpuKey, "~MHz") is int mhz ? mhz : 0;

    /// <summary>
    /// CPU load in whole percent over the time since the previous call by any caller. The first
    /// call only takes the first sample and gives -1, as does a failed read; two calls in the same
    /// clock tick give the previous result.
    /// </summary>
    public static int CpuUsage()
    {
        try
        {
            if (!GetSystemTimes(out var idle, out var kernel, out var user)) return -1;
            // Kernel time includes idle time.
            long total = kernel + user;
            lock (CpuGate)
            {
                if (_cpuLast is { } last)
                {
                    long dt = total - last.total;
                    if (dt <= 0) return _cpuLastPct;
                    long busy = dt - (idle - last.idle);
                    _cpuLastPct = (int)Math.Round(Math.Clamp(busy * 100.0 / dt, 0, 100));
                }
                _cpuLast = (idle, total);
                return _cpuLastPct;
            }
        }
        catch { return -1; }
    }

    /// <summary>
    /// The current and the highest clock Windows' power manager reports over all logical
    /// processors, or (0, 0).
    /// </summary>
    public static (int currentMhz, int maxMhz) CpuClock()
    {
        try
        {
            int n = Environment.ProcessorCount;
            var info = new ProcessorPowerInformation[n];
            int size = n * Marshal.SizeOf<ProcessorPowerInformation>();
            if (CallNtPowerInformation(ProcessorInformation, IntPtr.Zero, 0, info, size) != 0) return (0, 0);
            return ((int)info.Max(p => p.CurrentMhz), (int)info.Max(p => p.MaxMhz));
        }
        catch { return (0, 0); }
    }

    /// <summary>
    /// The effective clock Task Manager shows: the base clock scaled by the "% Processor
    /// Performance" counter since the previous call. 0 on the first call and without the counter.
    /// </summary>
    public static double CpuEffectiveMhz()
    {
        int baseMhz = CpuMhz();
        if (baseMhz <= 0) return 0;
        lock (CpuGate)
        {
            if (_cpuPerfFailed) return 0;
            try
            {
                _cpuPerf ??= new Pdh(@"\Processor Information(_Total)\% Processor Performance");
                return _cpuPerf.Collect() && _cpuPerf.Value() is double pct and > 0 ? baseMhz * pct / 100.0 : 0;
            }
            catch
            {
                // No pdh.dll or no such counter: stop trying.
                _cpuPerfFailed = true;
                return 0;
            }
        }
    }

    /// <summary>Physical memory in MB and the load in percent Windows reports, or (0, 0, 0).</summary>
    public static (long totalMb, long usedMb, int percent) Memory()
    {
        try
        {
            var m = new ProcessTuner.MemoryStatusEx { Length = (uint)Marshal.SizeOf<ProcessTuner.MemoryStatusEx>() };
            if (!ProcessTuner.GlobalMemoryStatusEx(ref m)) return (0, 0, 0);
            long total = (long)(m.TotalPhysical / (1024 * 1024));
            long used = (long)((m.TotalPhysical - m.AvailablePhysical) / (1024 * 1024));
            return (total, used, (int)m.MemoryLoad);
        }
        catch { return (0, 0, 0); }
    }

    /// <summary>The fastest configured module speed in MT/s (WMI Win32_PhysicalMemory), or 0.</summary>
    public static int MemorySpeedMt() => MemorySpeedValue.Value;

    /// <summary>CPU temperature in °C from CpuTemperatureFallback's sources, or null.</summary>
    public static int? CpuTemperatureC()
    {
        try { return CpuTemperatureFallback.Read(); }
        catch { return null; }
    }

    /// <summary>
    /// True when the ASUS ATK ACPI WMI sensor interface exists; reading it needs administrator
    /// rights, which is why startup asks for them on such machines.
    /// </summary>
    public static bool HasAsusAcpiSensor => AsusSensorValue.Value;

    /// <summary>
    /// GPU 0 through nvidia-smi. Readings are shared for 1.5 s, so the home page and the companion
    /// start one nvidia-smi between them. Each call gets its own copy.
    /// </summary>
    public static GpuStats NvidiaStats()
    {
        lock (SmiGate)
        {
            if ((DateTime.Now - _smiAt).TotalSeconds >= 1.5)
            {
                _smiLast = ReadSmi();
                _smiAt = DateTime.Now;
            }
            var s = _smiLast;
            return new GpuStats
            {
                Available = s.Available, Util = s.Util, TempC = s.TempC, CoreMhz = s.CoreMhz,
                MemUsedMb = s.MemUsedMb, MemTotalMb = s.MemTotalMb
            };
        }
    }

    /// <summary>
    /// Opens the GPU engine counters in the background and takes their first sample, so the first
    /// GpuEngineUtil / VideoEncodeUtil already has something to compare with.
    /// </summary>
    public static void StartGpuMonitor() => Task.Run(SampleGpuEngines);

    /// <summary>Load of the busiest 3D engine in percent, or -1 without a reading.</summary>
    public static double GpuEngineUtil()
    {
        SampleGpuEngines();
        lock (GpuGate) return _gpu3d;
    }

    /// <summary>Load of the busiest video-encode engine in percent, or -1 without a reading.</summary>
    public static double VideoEncodeUtil()
    {
        SampleGpuEngines();
        lock (GpuGate) return _gpuEncode;
    }

    /// <summary>Windows name and version, e.g. ("Windows 11 Pro", "23H2 · 内部版本 22631.4037").</summary>
    public static (string friendly, string detail) OsInfo()
    {
        const string key = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
        var product = (ReadLocalMachine(key, "ProductName") as string ?? "").Trim();
        if (product.Length == 0) return (RuntimeInformation.OSDescription, "");
        var build = ReadLocalMachine(key, "CurrentBuildNumber") as string ?? "";
        // Windows 11 still records "Windows 10" as its product name; its builds start at 22000.
        if (int.TryParse(build, out var b) && b >= 22000) product = product.Replace("Windows 10", "Windows 11");
        var release = ReadLocalMachine(key, "DisplayVersion") as string ?? ReadLocalMachine(key, "ReleaseId") as string ?? "";
        var number = build.Length == 0 ? "" : ReadLocalMachine(key, "UBR") is int ubr ? $"内部版本 {build}.{ubr}" : "内部版本 " + build;
        return (product, string.Join(" · ", new[] { release, number }.Where(s => s.Length > 0)));
    }

    /// <summary>GPU and render timing lines are logged only while OBTETEC_GPULOG=1.</summary>
    public static bool GpuLogEnabled { get; } = Environment.GetEnvironmentVariable("OBTETEC_GPULOG") == "1";

    /// <summary>
    /// Appends a time-stamped line to logs\gpu-yyyyMMdd.log (one file a day, so StorageJanitor can
    /// trim old ones). A failed write is dropped.
    /// </summary>
    public static void GpuLog(string line)
    {
        try
        {
            lock (LogGate)
            {
                File.AppendAllText(Path.Combine(AppPaths.Logs, $"gpu-{DateTime.Now:yyyyMMdd}.log"),
                    $"{DateTime.Now:HH:mm:ss.fff} {line}{Environment.NewLine}");
            }
        }
        catch { }
    }

    private static GpuStats ReadSmi()
    {
        try
        {
            if (!File.Exists(SmiExe)) return new GpuStats();
            var (code, output) = Shell.Run(SmiExe,
                "-i 0 --query-gpu=utilization.gpu,temperature.gpu,clocks.current.graphics,memory.used,memory.total --format=csv,noheader,nounits", 4000);
            var line = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            var parts = line.Split(',');
            if (code != 0 || parts.Length < 5) return new GpuStats();
            // A field nvidia-smi cannot read ("[N/A]") becomes 0.
            long N(int i) => double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? (long)Math.Round(v) : 0;
            return new GpuStats
            {
                Available = true, Util = (int)N(0), TempC = (int)N(1), CoreMhz = (int)N(2),
                MemUsedMb = N(3), MemTotalMb = N(4)
            };
        }
        catch { return new GpuStats(); }
    }

    /// <summary>
    /// Task Manager's way: the "GPU Engine" instances of all processes are summed per engine
    /// ("luid_…_eng_N_engtype_X"), and the busiest engine of a type is its load. Samples closer
    /// than 0.5 s apart reuse the last result, so reading both loads costs one sample.
    /// </summary>
    private static void SampleGpuEngines()
    {
        lock (GpuGate)
        {
            if (_gpuEnginesFailed || (DateTime.Now - _gpuSampledAt).TotalSeconds < 0.5) return;
            _gpuSampledAt = DateTime.Now;
            try
            {
                if (_gpuEngines == null)
                {
                    _gpuEngines = new Pdh(@"\GPU Engine(*)\Utilization Percentage");
                    _gpuEngines.Collect();
                    return;
                }
                if (!_gpuEngines.Collect() || _gpuEngines.Values() is not { } items) { _gpu3d = _gpuEncode = -1; return; }
                var engines = new Dictionary<string, double>(StringComparer.OrdinalIgnoreCase);
                foreach (var (name, value) in items)
                {
                    int at = name.IndexOf("luid_", StringComparison.OrdinalIgnoreCase);
                    var engine = at >= 0 ? name[at..] : name;
                    engines[engine] = engines.GetValueOrDefault(engine) + value;
                }
                double Busiest(string type) => Math.Clamp(engines
                    .Where(e => e.Key.EndsWith("engtype_" + type, StringComparison.OrdinalIgnoreCase))
                    .Select(e => e.Value).DefaultIfEmpty(0).Max(), 0, 100);
                _gpu3d = Busiest("3D");
                _gpuEncode = Busiest("VideoEncode");
            }
            catch
            {
                // No pdh.dll or no GPU Engine counters: stay at -1 and stop trying.
                _gpuEnginesFailed = true;
                _gpu3d = _gpuEncode = -1;
            }
        }
    }

    private static object? ReadLocalMachine(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key);
            return k?.GetValue(name);
        }
        catch { return null; }
    }

    private static int ReadMemorySpeed()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ConfiguredClockSpeed, Speed FROM Win32_PhysicalMemory");
            using var modules = searcher.Get();
            int best = 0;
            foreach (ManagementObject mo in modules)
            {
                using (mo)
                {
                    // ConfiguredClockSpeed is what the module runs at; Speed, its rating, stands in
                    // where that is not reported.
                    var speed = Convert.ToInt32(mo["ConfiguredClockSpeed"] ?? 0);
                    if (speed <= 0) speed = Convert.ToInt32(mo["Speed"] ?? 0);
                    best = Math.Max(best, speed);
                }
            }
            return best;
        }
        catch { return 0; }
    }

    private static bool ReadAsusSensor()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT InstanceName FROM AsusAtkWmi_WMNB");
            using var found = searcher.Get();
            return found.Count > 0;
        }
        catch { return false; }
    }

    /// <summary>One open performance-counter query with one counter (wildcards allowed).</summary>
    private sealed class Pdh
    {
        private const uint FmtDouble = 0x200, FmtNoCap100 = 0x8000;
        private const int MoreData = unchecked((int)0x800007D2);
        private readonly nint _query, _counter;

        /// <summary>Throws when pdh.dll or the counter is missing.</summary>
        public Pdh(string path)
        {
            if (PdhOpenQuery(null, 0, out _query) != 0) throw new InvalidOperationException("PdhOpenQuery");
            if (PdhAddEnglishCounter(_query, path, 0, out _counter) != 0) throw new InvalidOperationException(path);
        }

        public bool Collect() => PdhCollectQueryData(_query) == 0;

        /// <summary>The value of a single-instance counter, or null before two samples exist.</summary>
        public double? Value()
            => PdhGetFormattedCounterValue(_counter, FmtDouble | FmtNoCap100, out _, out var v) == 0 && v.Status <= 1 ? v.Value : null;

        /// <summary>Instance name and value of every valid item of a wildcard counter, or null.</summary>
        public List<(string name, double value)>? Values()
        {
            uint size = 0;
            if (PdhGetFormattedCounterArray(_counter, FmtDouble | FmtNoCap100, ref size, out _, 0) != MoreData) return null;
            var buffer = Marshal.AllocHGlobal((int)size);
            try
            {
                if (PdhGetFormattedCounterArray(_counter, FmtDouble | FmtNoCap100, ref size, out var count, buffer) != 0) return null;
                var items = new List<(string, double)>((int)count);
                int stride = Marshal.SizeOf<CounterItem>();
                for (int i = 0; i < count; i++)
                {
                    var item = Marshal.PtrToStructure<CounterItem>(buffer + i * stride);
                    if (item.Value.Status <= 1) items.Add((Marshal.PtrToStringUni(item.Name) ?? "", item.Value.Value));
                }
                return items;
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }
    }

    private const int ProcessorInformation = 11;

    [StructLayout(LayoutKind.Sequential)]
    private struct ProcessorPowerInformation
    {
        public uint Number, MaxMhz, CurrentMhz, MhzLimit, MaxIdleState, CurrentIdleState;
    }

    /// <summary>PDH_FMT_COUNTERVALUE with the double member of its union.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CounterValue
    {
        public uint Status;
        public double Value;
    }

    /// <summary>PDH_FMT_COUNTERVALUE_ITEM_W.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CounterItem
    {
        public nint Name;
        public CounterValue Value;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long idle, out long kernel, out long user);

    [DllImport("powrprof.dll")]
    private static extern uint CallNtPowerInformation(int level, nint input, int inputLength,
        [Out] ProcessorPowerInformation[] output, int outputLength);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhOpenQuery(string? source, nint userData, out nint query);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhAddEnglishCounter(nint query, string path, nint userData, out nint counter);

    [DllImport("pdh.dll")]
    private static extern int PdhCollectQueryData(nint query);

    [DllImport("pdh.dll")]
    private static extern int PdhGetFormattedCounterValue(nint counter, uint format, out uint type, out CounterValue value);

    [DllImport("pdh.dll", CharSet = CharSet.Unicode)]
    private static extern int PdhGetFormattedCounterArray(nint counter, uint format, ref uint bufferSize, out uint itemCount, nint buffer);
}
