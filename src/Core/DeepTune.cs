/*
 * Reads memory figures and registry state to drive a Windows tuning panel, and writes the matching
 * registry values back. Switch items are read by Switches and changed by ApplySwitch or
 * RevertSwitch using the same Key strings, all through the shared ReadDword and WriteDword
 * helpers. Startup entries are disabled by moving their Run value into a JSON map in the per-user
 * data folder, and re-enabled by writing that value back. Process working sets are trimmed through
 * kernel32 and psapi calls, skipping names that match the protected list.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using Microsoft.Win32;

namespace Obtetec.Core
{
    /// <summary>Windows 深度调优中心的数据与动作。开关类优化可一键还原。</summary>

    public static class DeepTune
    {
        /// <summary>
        /// Sizes are in binary gigabytes (bytes divided by 1024 three times). All fields stay zero
        /// when the native query fails or throws.
        /// </summary>
        public class MemInfo
        {
            public double TotalGb, UsedGb, FreeGb;
            public int UsedPercent;
        }

        /// <summary>
        /// Field order and widths must match the native MEMORYSTATUSEX layout, because the struct
        /// is passed by reference and filled in place.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MEMORYSTATUSEX
        {
            /// <summary>
            /// Must hold the struct's own byte size before the call, or GlobalMemoryStatusEx fails.
            /// </summary>
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys, AvailPhys;
            public ulong TotalPageFile, AvailPageFile;
            public ulong TotalVirtual, AvailVirtual, AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// The process handle passed here comes from OpenProcess with the rights in
        /// TrimWorkingSets, and must be released with CloseHandle.
        /// </summary>
        [DllImport("psapi.dll", SetLastError = true)]
        private static extern bool EmptyWorkingSet(IntPtr process);

        // 与游戏保护相关的进程（名称特征），绝不触碰
        private static readonly string[] ProtectProcesses =
        {
            "DeltaForceClient", "ACE-", "ACE-Game", "SGuard", "TenProtect", "AntiCheat",
            "EasyAntiCheat", "BattlEye", "Wellbia", "vgc", "vgtray"
        };

        private static readonly Dictionary<string, bool> CachedStates = new Dictionary<string, bool>();

        /// <summary>
        /// Creates the folder on every read, so callers can write into it right away; StartupStore
        /// uses this during static initialization.
        /// </summary>
        public static string DataDir
        {
            get
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Used memory is total minus available. For 16 GB total and 6 GB free, UsedGb is 10 and
        /// UsedPercent is Math.Round(62.5), which rounds to even and gives 62. A zero total gives 0
        /// percent instead of dividing by zero.
        /// </summary>
        public static MemInfo Memory()
        {
            var info = new MemInfo();
            try
            {
                var status = new MEMORYSTATUSEX { Length = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
                if (!GlobalMemoryStatusEx(ref status)) return info;
                info.TotalGb = status.TotalPhys / 1024.0 / 1024.0 / 1024.0;
                info.FreeGb = status.AvailPhys / 1024.0 / 1024.0 / 1024.0;
                info.UsedGb = info.TotalGb - info.FreeGb;
                info.UsedPercent = info.TotalGb > 0 ? (int)Math.Round(info.UsedGb / info.TotalGb * 100) : 0;
            }
            catch { }
            return info;
        }

        /// <summary>
        /// Matches by case-insensitive substring, not by exact name, so "ACE-Tray" is caught by
        /// "ACE-" and any name containing "vgc" is caught as well.
        /// </summary>
        private static bool IsProtected(string name)
        {
            foreach (var key in ProtectProcesses)
                if (name.Contains(key, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        /// <summary>把可清理进程的工作集压进页面文件，解除对系统缓存的挤压。</summary>
        public static (int cleaned, int skipped, double freedMb) TrimWorkingSets()
        {
            // Memory is sampled before and after so that the freed amount comes from the
            // system-wide used figure, not from summing per-process results.
            var before = Memory();
            int cleaned = 0, skipped = 0;
            foreach (var proc in Process.GetProcesses())
            {
                IntPtr handle = IntPtr.Zero;
                try
                {
                    // Protected names are counted as skipped before any handle is opened, so those
                    // processes are never opened.
                    if (IsProtected(proc.ProcessName)) { skipped++; continue; }
                    // The combined mask is 0x0700, covering the quota, set-information and query
                    // rights requested for the EmptyWorkingSet call.
                    const uint access = 0x0100 /*PROCESS_SET_QUOTA*/ | 0x0200 /*PROCESS_SET_INFORMATION*/ | 0x0400 /*PROCESS_QUERY_INFORMATION*/;
                    handle = OpenProcess(access, false, proc.Id);
                    // An open can fail when rights are lacking, for example on protected or
                    // other-user processes. Such a process counts as skipped rather than throwing.
                    if (handle == IntPtr.Zero) { skipped++; continue; }
                    if (EmptyWorkingSet(handle)) cleaned++; else skipped++;
                }
                catch { skipped++; }
                finally
                {
                    // Runs on every path, including the continue branches, so each opened handle
                    // and each Process object is released.
                    if (handle != IntPtr.Zero) CloseHandle(handle);
                    proc.Dispose();
                }
            }
            // A short pause lets the memory figures settle before the second sample.
            Thread.Sleep(300);
            var after = Memory();
            // A rise in used memory is clamped to zero. For example, 10.2 GB before and 9.7 GB
            // after gives 0.5 × 1024 ≈ 512 MB, which is then rounded to one decimal.
            var freedMb = Math.Max(0, before.UsedGb - after.UsedGb) * 1024.0;
            return (cleaned, skipped, Math.Round(freedMb, 1));
        }

        // ---------- 一键开关 ----------

        public class SwitchItem
        {
            /// <summary>
            /// Must match a case label in ApplySwitch and RevertSwitch; any other key there returns
            /// the unknown-item message.
            /// </summary>
            public string Key;
            public string Title;
            public string Desc;
            public bool On;
            public bool AdminOnly;
            public bool NeedRestart;
        }

        public static List<SwitchItem> Switches()
        {
            var list = new List<SwitchItem>();

            // 硬件加速 GPU 调度
            var hwsch = ReadDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
            // Only the value 2 counts as on. The revert value 1 and a missing value (-1) both show
            // as off.
            list.Add(new SwitchItem
            {
                Key = "hwsch", Title = "GPU 硬件加速调度",
                Desc = "开启后由 GPU 硬件调度器接管，降低渲染延迟（重启生效）",
                On = hwsch == 2, AdminOnly = true, NeedRestart = true
            });

            // 后台服务：SysMain(Superfetch 预读)、WSearch(搜索索引)、DiagTrack(遥测)
            var sysmain = ServiceStart("SysMain");
            var wsearch = ServiceStart("WSearch");
            var diag = ServiceStart("DiagTrack");
            // Shown as on only when all three services are set to 4. One service left at another
            // value, or a missing service key (-1), shows the whole switch as off.
            var svcOn = sysmain == 4 && wsearch == 4 && diag == 4;
            list.Add(new SwitchItem
            {
                Key = "services", Title = "优化后台服务",
                Desc = "停用 SysMain / WSearch / DiagTrack，减少后台磁盘与 CPU 占用",
                On = svcOn, AdminOnly = true
            });

            // MMCSS 游戏优先级：值在 1～10 之间视为已开启
            var resp = ReadDword(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "SystemResponsiveness");
            // ApplySwitch writes 10, which falls inside the on range, and RevertSwitch writes 20,
            // which falls outside it. A value of 0 is shown as off.
            list.Add(new SwitchItem
            {
                Key = "mmcss", Title = "游戏任务优先级",
                Desc = "MMCSS 为游戏预留 CPU 配额，值越低游戏排队越靠前",
                On = resp > 0 && resp <= 10, AdminOnly = true
            });

            // 网络限流：-1 表示已解除
            var throttle = ReadDword(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile", "NetworkThrottlingIndex");
            // ApplySwitch writes -1 as a DWORD, which reads back as int -1. A missing value also
            // reads as -1 through ReadDword.
            list.Add(new SwitchItem
            {
                Key = "network", Title = "网络限流解除",
                Desc = "关闭每毫秒 10 个包的限流，降低多人游戏的网络延迟",
                On = throttle == -1, AdminOnly = true
            });

            return list;
        }

        /// <summary>开启一项开关。</summary>
        public static string ApplySwitch(string key)
        {
            try
            {
                // Each case writes its registry values and returns a user-facing message. Errors,
                // including the elevation check inside WriteDword, become the failure message
                // instead of propagating.
                switch (key)
                {
                    case "hwsch":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 2, true);
                        return "已开启 GPU 硬件加速调度，重启后生效。";
                    case "services":
                        // The three writes run in order and stop at the first exception, so
                        // earlier services may already be changed when the failure message is
                        // returned.
                        SetService("SysMain", 4);
                        SetService("WSearch", 4);
                        SetService("DiagTrack", 4);
                        return "已停用 SysMain / WSearch / DiagTrack。";
                    case "mmcss":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            "SystemResponsiveness", 10, true);
                        return "已将游戏任务优先级设为 10。";
                    case "network":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            "NetworkThrottlingIndex", -1, true);
                        return "已解除网络限流。";
                }
            }
            catch (Exception ex)
            {
                return "应用失败：" + ex.Message;
            }
            return "未知项";
        }

        /// <summary>把一项开关还原为系统默认值。</summary>
        public static string RevertSwitch(string key)
        {
            try
            {
                // Writes fixed values: hwsch 1, services 2, mmcss 20 and network 10. It does not
                // restore whatever value existed before ApplySwitch ran.
                switch (key)
                {
                    case "hwsch":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode", 1, true);
                        return "已还原为系统默认的 GPU 调度。";
                    case "services":
                        SetService("SysMain", 2);
                        SetService("WSearch", 2);
                        SetService("DiagTrack", 2);
                        return "已恢复三个服务的自动启动。";
                    case "mmcss":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            "SystemResponsiveness", 20, true);
                        return "已恢复 MMCSS 默认为 20。";
                    case "network":
                        WriteDword(RegistryHive.LocalMachine,
                            @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Multimedia\SystemProfile",
                            "NetworkThrottlingIndex", 10, true);
                        return "已恢复网络限流默认值。";
                }
            }
            catch (Exception ex)
            {
                return "还原失败：" + ex.Message;
            }
            return "未知项";
        }

        // ---------- 游戏调度 / 鼠标延迟 ----------

        /// <summary>读取当前 Win32PrioritySeparation 值。</summary>
        public static int MouseSeparation()
            => ReadDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\PriorityControl", "Win32PrioritySeparation");

        /// <summary>写入 Win32PrioritySeparation 注册表项，重启后生效。</summary>
        public static string ApplyMouseSeparation(int value)
        {
            try
            {
                // The value is written as given, with no range check. Elevation is required
                // because of the admin flag.
                WriteDword(RegistryHive.LocalMachine,
                    @"SYSTEM\CurrentControlSet\Control\PriorityControl",
                    "Win32PrioritySeparation", value, true);
                return "已写入 Win32PrioritySeparation = " + value + "，重启后生效。";
            }
            catch (Exception ex)
            {
                return "写入失败：" + ex.Message;
            }
        }

        // ---------- 启动项 / 安全状态 ----------

        public class StartupItem
        {
            public string Name;
            public string Command;
            /// <summary>
            /// Together with Name, this forms the "Source|Name" token used as the key in the
            /// disabled-items JSON map.
            /// </summary>
            public string Source;       // HKCU / HKLM
            /// <summary>
            /// False means a backup exists in the JSON map; ToggleStartup uses that backup to
            /// restore the entry.
            /// </summary>
            public bool Enabled;
            // 启动项的来源键路径，禁用 / 恢复时用它定位
            public string Hive, Path;
        }

        public class SecurityItem
        {
            public string Title;
            public string Desc;
            public bool Enabled;
            public string Note;
        }

        /// <summary>读取开机启动项，分 HKCU / HKLM。</summary>
        public static List<StartupItem> Startup()
        {
            var list = new List<StartupItem>();
            list.AddRange(ReadRun(RegistryHive.CurrentUser,
                @"Software\Microsoft\Windows\CurrentVersion\Run", "HKCU"));
            list.AddRange(ReadRun(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run", "HKLM"));

            // 标记被 Obtetec 禁用的：原值备份到 Obtetec 自己的配置里，可一键恢复
            var disabled = LoadDisabled();
            // An entry still present in a Run key but also recorded in the map is shown once, as
            // disabled.
            foreach (var item in list)
                item.Enabled = !disabled.ContainsKey(item.Source + "|" + item.Name);
            // 被禁用的项已从 Run 键移走，从备份里列出来，才能一键恢复
            foreach (var (token, command) in disabled)
            {
                // Splits on the first bar only, so names containing a bar survive. For
                // "HKCU|Foo|Bar", the source is "HKCU" and the name is "Foo|Bar".
                var source = token.Split('|', 2)[0];
                // Skips tokens already listed from the registry, which avoids a duplicate row.
                if (list.Any(i => i.Source + "|" + i.Name == token)) continue;
                list.Add(new StartupItem { Name = token[(source.Length + 1)..], Command = command, Source = source, Hive = source, Enabled = false,
                    Path = source == "HKLM" ? @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run" : @"Software\Microsoft\Windows\CurrentVersion\Run" });
            }
            return list;
        }

        /// <summary>
        /// Reads through the 64-bit registry view. The unnamed default value and values with empty
        /// text are skipped. On an exception, the entries collected so far are still returned.
        /// </summary>
        private static List<StartupItem> ReadRun(RegistryHive hive, string path, string hiveName)
        {
            var list = new List<StartupItem>();
            try
            {
                using var key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(path);
                if (key == null) return list;
                foreach (var name in key.GetValueNames())
                {
                    var cmd = key.GetValue(name)?.ToString() ?? "";
                    if (string.IsNullOrWhiteSpace(name) || cmd.Length == 0) continue;
                    list.Add(new StartupItem { Name = name, Command = cmd, Source = hiveName, Hive = hiveName, Path = path });
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Initialized once with the class, which creates the data folder through DataDir.
        /// </summary>
        private static readonly string StartupStore = Path.Combine(DataDir, "startup.json");

        /// <summary>
        /// A missing file, unreadable JSON or a JSON null all produce an empty map, so every
        /// startup entry is treated as enabled.
        /// </summary>
        private static Dictionary<string, string> LoadDisabled()
        {
            try
            {
                if (File.Exists(StartupStore))
                    return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(StartupStore))
                           ?? new Dictionary<string, string>();
            }
            catch { }
            return new Dictionary<string, string>();
        }

        private static void SaveDisabled(Dictionary<string, string> map)
        {
            // Write errors are swallowed and nothing is reported to the caller.
            try { File.WriteAllText(StartupStore, JsonSerializer.Serialize(map)); } catch { }
        }

        /// <summary>禁用一项启动项：把原值移走并记住；恢复时写回。</summary>
        public static string ToggleStartup(StartupItem item, bool enable)
        {
            // Checks run in order: read-only mode first, then elevation for machine-wide entries.
            // Current-user entries need no elevation.
            if (Admin.BrowseOnly) return "当前是只读预览模式，启动项不可修改。";
            if (item.Hive == "HKLM" && !Admin.IsElevated) return "需要管理员权限才能修改系统启动项。";
            try
            {
                using var key = RegistryKey.OpenBaseKey(item.Hive == "HKLM" ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
                    RegistryView.Registry64).OpenSubKey(item.Path, true);
                if (key == null) return "打不开启动项注册表。";

                var map = LoadDisabled();
                var token = item.Source + "|" + item.Name;
                if (enable)
                {
                    // Restoring needs the stored original text. Without it, the Run value is left
                    // untouched.
                    if (!map.TryGetValue(token, out var original)) return "没有备份到这一项，无法恢复。";
                    key.SetValue(item.Name, original);
                    map.Remove(token);
                }
                else
                {
                    // Prefers the live registry text over the cached Command, so the backup
                    // reflects what was actually in the key. DeleteValue is told not to throw if
                    // the value is already gone.
                    map[token] = key.GetValue(item.Name)?.ToString() ?? item.Command;
                    key.DeleteValue(item.Name, false);
                }
                SaveDisabled(map);
                return enable ? "已恢复启动：" + item.Name : "已禁用启动：" + item.Name;
            }
            catch (Exception ex)
            {
                return "操作失败：" + ex.Message;
            }
        }

        /// <summary>打开系统里对应的安全设置页（UAC / 内存完整性 / 核心隔离）。</summary>
        public static void OpenSecuritySettings(string which)
        {
            // The hvci and vbs keys open the same page. Any unrecognized key falls back to the
            // Windows Defender page.
            var target = which switch
            {
                "uac"        => "ms-settings:privacy-general",
                "hvci"       => "ms-settings:device-security",
                "vbs"        => "ms-settings:device-security",
                "wdac"       => "ms-settings:windowsdefender",
                _            => "ms-settings:windowsdefender"
            };
            // UseShellExecute is required to launch an ms-settings URI rather than an executable.
            // Launch failures are ignored.
            try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch { }
        }

        /// <summary>展示 Windows 安全功能的真实状态。</summary>
        public static List<SecurityItem> Security()
        {
            var list = new List<SecurityItem>();

            // A missing value reads as -1, so each item here counts as enabled only when its value
            // is exactly 1.
            var uac = ReadDword(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System", "EnableLUA");
            list.Add(new SecurityItem { Title = "用户账户控制（UAC）", Desc = "阻止程序未经确认获取管理员权限", Enabled = uac == 1 });

            var hvci = ReadDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\DeviceGuard\Scenarios\HypervisorEnforcedCodeIntegrity", "Enabled");
            list.Add(new SecurityItem { Title = "内存完整性（HVCI）", Desc = "隔离并保护 Windows 内核代码完整性", Enabled = hvci == 1 });

            var vbs = ReadDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity");
            list.Add(new SecurityItem { Title = "虚拟化安全（VBS）", Desc = "用硬件虚拟化隔离关键系统资源", Enabled = vbs == 1 });

            // 漏洞驱动阻止列表：以 SiPolicy.p7b 是否存在为准
            var sipPath = Path.Combine(Environment.SystemDirectory, "CodeIntegrity", "SiPolicy.p7b");
            list.Add(new SecurityItem { Title = "漏洞驱动阻止列表", Desc = "阻止已知存在漏洞的内核驱动加载", Enabled = File.Exists(sipPath) });

            return list;
        }

        // ---------- 注册表 DWORD 读写 ----------

        public static int ReadDword(RegistryHive hive, string path, string name)
        {
            // Always uses the 64-bit view. REG_DWORD arrives as int, REG_QWORD as long (truncated
            // to int), and numeric strings are parsed; any other type, a missing key or an
            // exception returns -1. A stored -1 therefore reads the same as a missing value.
            try
            {
                using var key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).OpenSubKey(path);
                var raw = key?.GetValue(name);
                if (raw is int i) return i;
                if (raw is long l) return (int)l;
                if (raw is string s && int.TryParse(s, out var parsed)) return parsed;
            }
            catch { }
            return -1; // 不存在
        }

        private static void WriteDword(RegistryHive hive, string path, string name, int value, bool admin)
        {
            // Checks elevation before touching the registry, so a non-elevated call throws without
            // any side effect.
            if (admin && !Admin.IsElevated) throw new UnauthorizedAccessException("需要管理员权限");
            // CreateSubKey also creates the path if it does not exist. A null result is turned
            // into an exception, so callers see a failure message.
            using var key = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64).CreateSubKey(path, true)
                            ?? throw new UnauthorizedAccessException("打不开注册表键");
            key.SetValue(name, value, RegistryValueKind.DWord);
        }

        // ---------- 服务 ----------

        private static int ServiceStart(string service)
            => ReadDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Services\" + service, "Start");

        // Start: 2=自动 3=手动 4=禁用 0=启动 1=系统

        private static void SetService(string service, int start)
        {
            // Also checks elevation before delegating; WriteDword then checks again because of its
            // admin flag.
            if (!Admin.IsElevated) throw new UnauthorizedAccessException("需要管理员权限");
            WriteDword(RegistryHive.LocalMachine,
                @"SYSTEM\CurrentControlSet\Services\" + service, "Start", start, true);
        }
    }
}
