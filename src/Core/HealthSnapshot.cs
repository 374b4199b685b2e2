/*
 * Builds a HealthReport from a fixed run of read-only probes: system, CPU, memory, GPU, power
 * plan, virtualization, registry flags, backups, system drive, uptime and pending reboot. Each
 * probe has its own try block, so a failed read adds a warn row or no row, and the remaining
 * probes still run. The counts and score are computed only after every probe has run.
 */
using System.IO;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// 把已有的只读探测拼成一份健康快照数据；读取失败的项会标记为「读取失败」。
/// </summary>
public static class HealthSnapshot
{
    public static HealthReport Collect()
    {
        var r = new HealthReport();
        // Local helper that closes over r, so rows keep the order in which the probes run.
        void Add(string area, string value, string state, string note = "")
            => r.Rows.Add(new HealthRow { Area = area, Value = value, State = state, Note = note });

        // ---- 硬件指纹 ----
        try
        {
            var os = Hardware.OsInfo();
            Add("系统", os.friendly, "good", os.detail);
        }
        catch (Exception ex) { Add("系统", "读取失败", "warn", ex.Message); }

        try
        {
            var cpu = Hardware.CpuName();
            var threads = Hardware.CpuThreads();
            var mhz = Hardware.CpuMhz();
            Add("处理器", $"{cpu} · {threads} 线程",
                "good", mhz > 0 ? $"{mhz} MHz 基准频率" : "");
        }
        catch (Exception ex) { Add("处理器", "读取失败", "warn", ex.Message); }

        try
        {
            var (totalMb, usedMb, load) = Hardware.Memory();
            // Load is a percentage: 90 and up is bad, 78–89 is warn. For example, 12288 of 16384
            // MB prints as 12.0 / 16.0 GB.
            var state = load >= 90 ? "bad" : load >= 78 ? "warn" : "good";
            Add("内存", $"{usedMb / 1024.0:0.0} / {totalMb / 1024.0:0.0} GB · {load}%", state,
                state == "good" ? "占用处于可用区间" : "关闭后台程序后再进游戏");
        }
        catch (Exception ex) { Add("内存", "读取失败", "warn", ex.Message); }

        try
        {
            var gpus = GpuSpoof.List();
            // Uses the adapter flagged IsPrimary, otherwise the first one; an empty list leaves
            // primary null.
            var primary = gpus.FirstOrDefault(g => g.IsPrimary) ?? gpus.FirstOrDefault();
            if (primary is null)
            {
                Add("显卡", "未读到显示适配器", "warn", "驱动或 WMI 可能未就绪");
            }
            else
            {
                var shown = !string.IsNullOrWhiteSpace(primary.HardwareName)
                    ? primary.HardwareName
                    : !string.IsNullOrWhiteSpace(primary.Name) ? primary.Name : primary.LiveName;
                var nv = shown.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ||
                         primary.Vendor.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase);
                // LiveName appears in the note only when the adapter is Spoofed and LiveName
                // differs from the shown name, ignoring case; otherwise the note is Tag. A
                // non-NVIDIA card gets a fixed hint instead.
                var note = primary.Spoofed && !string.Equals(shown, primary.LiveName, StringComparison.OrdinalIgnoreCase)
                    ? "当前显示名被伪装为 " + primary.LiveName
                    : primary.Tag;
                Add("显卡", shown, nv ? "good" : "warn",
                    nv ? note : "当前主卡不是 NVIDIA；NVIDIA 专属项不可用");
            }
        }
        catch (Exception ex) { Add("显卡", "读取失败", "warn", ex.Message); }

        // ---- 系统调优 ----
        try
        {
            var plan = Power.Active();
            // A null plan, or a name with none of these substrings, gives a warn row.
            var good = plan is not null &&
                       (plan.Name.Contains("高性能") || plan.Name.Contains("卓越") ||
                        plan.Name.Contains("AMD") || plan.Name.Contains("Intel"));
            Add("电源", plan?.Name ?? "未读到", good ? "good" : "warn",
                good ? "已使用高性能方向" : "当前为平衡/节能，进游戏前可切高性能");
        }
        catch (Exception ex) { Add("电源", "读取失败", "warn", ex.Message); }

        // ---- 方案侧：虚拟化（只读检测，复用已有模块）----
        try
        {
            var virt = Virt.Detect(allowExperimentalProbe: false);
            var state = virt.SystemClean ? "good" : "warn";
            // Not clean with zero conflicts is reported as items that could not be read.
            var summary = virt.SystemClean
                ? "系统层已收敛"
                : virt.ConflictCount > 0 ? $"发现 {virt.ConflictCount} 个虚拟化开关" : "未发现冲突 · 部分项读不到";
            var hint = virt.SystemClean
                ? "VBS / HVCI / Hyper-V 无冲突"
                : virt.ConflictCount > 0
                    ? "如确需关闭，请到「实验性虚拟化修复」确认风险后修复；默认不建议关闭"
                    : "当前账户权限不足，部分虚拟化特性无法确认";
            Add("虚拟化", summary, state, hint);
        }
        catch (Exception ex) { Add("虚拟化", "读取失败", "warn", ex.Message); }

        // ---- 游戏模式 / GPU 调度（只读注册表）----
        try
        {
            // ReadDword returns null for a missing key or value, and null is not 0, so only an
            // explicit 0 shows as off.
            var gm = ReadDword(Registry.CurrentUser, @"Software\Microsoft\GameBar", "AutoGameModeEnabled");
            Add("游戏模式", gm == 0 ? "关闭" : "开启", gm == 0 ? "warn" : "good",
                gm == 0 ? "建议开启 Windows 游戏模式" : "");
        }
        catch { Add("游戏模式", "未读到", "warn"); }

        try
        {
            // Only the value 2 counts as on; any other number or a missing value is a warn.
            var hw = ReadDword(Registry.LocalMachine,
                @"SYSTEM\CurrentControlSet\Control\GraphicsDrivers", "HwSchMode");
            Add("GPU 调度", hw == 2 ? "硬件加速已开启" : "硬件加速未开启",
                hw == 2 ? "good" : "warn",
                hw == 2 ? "" : "可在 NVIDIA 设置页检查");
        }
        catch { Add("GPU 调度", "未读到", "warn"); }

        // ---- 保障 ----
        try
        {
            var backups = SystemBackup.ListConfigBackups();
            if (backups.Count == 0)
            {
                Add("还原点", "没有本地配置备份", "warn", "建议在备份还原页创建一个");
            }
            else
            {
                // The first entry is taken as the latest, so this relies on the order
                // ListConfigBackups returns.
                var latest = backups[0];
                Add("还原点", $"{backups.Count} 个本地备份", "good",
                    "最近：" + latest.CreatedAt);
            }
        }
        catch (Exception ex) { Add("还原点", "读取失败", "warn", ex.Message); }

        try
        {
            var drives = DriveInfo.GetDrives();
            var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:";
            // The drive is matched by the root of the system directory, such as C:\; if no ready
            // drive matches, no row is added.
            var c = drives.FirstOrDefault(d => d.IsReady && d.Name.StartsWith(root, StringComparison.OrdinalIgnoreCase));
            if (c is not null)
            {
                // Example: 40 GB free of 500 GB is 8%, a warn. Below 8% is bad, and 15% or more is
                // good.
                var freePct = c.TotalSize == 0 ? 0 : c.AvailableFreeSpace * 100.0 / c.TotalSize;
                var state = freePct < 8 ? "bad" : freePct < 15 ? "warn" : "good";
                Add("系统盘", $"{c.AvailableFreeSpace / 1024.0 / 1024 / 1024:0.0} GB 可用 · {freePct:0}%",
                    state, state == "good" ? c.Name : "清理缓存或迁移大文件");
            }
        }
        catch (Exception ex) { Add("系统盘", "读取失败", "warn", ex.Message); }

        // ---- 状态：长时间未重启、待重启 ----
        try
        {
            // TickCount64 is milliseconds since boot, and 7 or more days is a warn. A failure here
            // adds no row.
            var ts = TimeSpan.FromMilliseconds(Environment.TickCount64);
            var stale = ts.TotalDays >= 7;
            Add("运行时长", $"{(int)ts.TotalDays} 天 {ts.Hours} 小时",
                stale ? "warn" : "good",
                stale ? "长时间未重启，驱动/内存状态可能漂移" : "");
        }
        catch { }

        try
        {
            // An empty name makes ReadDword read the key's default value. A failure here adds no
            // row.
            var pending = File.Exists(@"C:\Windows\WinSxS\pending.xml") ||
                          ReadDword(Registry.LocalMachine,
                              @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending",
                              "") == 1;
            Add("待重启", pending ? "有挂起的系统更新" : "无",
                pending ? "warn" : "good", pending ? "建议先重启再跑分/调校" : "");
        }
        catch { }

        r.Good = r.Rows.Count(x => x.State == "good");
        r.Warn = r.Rows.Count(x => x.State == "warn");
        // Example: 3 warns and 1 bad give 100 − 24 − 20 = 56. Thirteen warns alone give −4, which
        // is clamped to 0.
        r.Bad = r.Rows.Count(x => x.State == "bad");
        // 简单可解释评分：满分 100，warn 扣 8 分、bad 扣 20 分
        r.Score = Math.Clamp(100 - r.Warn * 8 - r.Bad * 20, 0, 100);
        return r;
    }

    /// <summary>
    /// Opens the key read-only and returns the value only when it is stored as an int, otherwise
    /// null. An empty name reads the key's default value.
    /// </summary>
    private static int? ReadDword(RegistryKey root, string path, string name)
    {
        using var k = root.OpenSubKey(path, writable: false);
        if (k is null) return null;
        var v = name.Length == 0 ? k.GetValue(null) : k.GetValue(name);
        return v is int i ? i : null;
    }
}
