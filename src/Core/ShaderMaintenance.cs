/*
 * Finds the game's Saved\PSOCache folder by probing fixed drives, then Scan gathers into one
 * ShaderInfo its size, its GameVer subfolders, the newest variant's SM6 or SM5 DXCache with its
 * top-level .nvph files, plus the primary GPU and the NVIDIA driver version. DriverReport and
 * CheckHealth read only that ShaderInfo and turn the driver number and NVPH sizes into a level,
 * badge and advice, with checks ordered so the first match wins. ClearForAsd and ClearPso delete
 * non-.ini files under the PSO path (ClearForAsd also empties D3DSCache), collect names that
 * failed, then remove emptied folders deepest first. HasCacheLeft rechecks afterwards, and most
 * errors are caught and reported as strings or default values rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
namespace Obtetec.Core;
// ===================================================================
//  Shader 缓存维护：PSOCache 扫描 / 驱动体检 / DXCache 体检 /
//  清理 PSO 与 D3DSCache / 残留检查。
// ===================================================================
public static class ShaderMaintenance
{
    public const string WarmCommand = "-WarmAllPSOWhenLaunch";

    // ---------- 扫描 ----------
    public static ShaderInfo Scan()
    {
        var s = new ShaderInfo();
        // FindPso also yields the game root two levels above PSOCache and the exe path; when
        // nothing is found all three are stored as empty strings.
        var pso = FindPso(out var root, out var exe);
        s.PsoPath = pso ?? "";
        s.GameRoot = root ?? "";
        s.GameExe = exe ?? "";
        s.PsoExists = pso != null && Directory.Exists(pso);
        // GPU and driver fields are filled before the early return below, so callers still get
        // them when no PSOCache exists.
        var gpu = ReadPrimaryGpu();
        s.CurrentGpu = gpu?.Name ?? "未识别";
        s.GpuVendor = gpu?.Vendor ?? "";
        s.IsNvidia = string.Equals(s.GpuVendor, "NVIDIA",
            StringComparison.OrdinalIgnoreCase);
        s.DriverVersion = ReadNvidiaDriverVersion(out var driverSource);
        s.DriverSource = driverSource;
        // Without a PSOCache folder every cache field keeps its ShaderInfo default.
        if (!s.PsoExists) return s;

        var gameVerDirs = new List<string>();
        try
        {
            // Every direct subfolder counts, whatever its name; if listing throws, PsoReadError is
            // set and the count stays at what was added so far.
            foreach (var d in Directory.GetDirectories(pso!))
            {
                gameVerDirs.Add(d);
                s.GameVerFolders.Add(Path.GetFileName(d));
            }
        }
        catch (Exception ex)
        {
            s.PsoReadError = "无法读取 GameVer 目录：" + ex.Message;
        }
        s.GameVerCount = gameVerDirs.Count;
        // “当前”= 名字匹配 GameVer_* 中最新的；若都不匹配，退回最新的任意子目录。
        var current = gameVerDirs
            .Where(d => Path.GetFileName(d).StartsWith("GameVer_", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(d => LastWriteOf(d)).FirstOrDefault()
            ?? gameVerDirs.OrderByDescending(d => LastWriteOf(d)).FirstOrDefault();
        // LastWriteOf ranks an unreadable folder at DateTime.MinValue, so it sorts last in either
        // ordering.
        if (current != null)
        {
            s.VariantFolder = Path.GetFileName(current);
            // GameVer_<游戏版本>_Adapter_<驱动tag>_Driver_<驱动版本>
            var m = System.Text.RegularExpressions.Regex.Match(s.VariantFolder,
                @"^GameVer_(?<ver>.+?)_Adapter_(?<adapter>.+?)_Driver_(?<driver>.+)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // The lazy groups split at the first _Adapter_ and the first _Driver_ after it, e.g.
            // GameVer_1.2_Adapter_X_Driver_57688 gives ver 1.2, adapter X, driver 57688; a
            // non-matching name leaves these three fields empty.
            if (m.Success)
            {
                s.GameVersion = m.Groups["ver"].Value.Trim();
                s.Adapter = m.Groups["adapter"].Value.Trim();
                s.DriverTag = m.Groups["driver"].Value.Trim();
            }
            // DXCache is looked up only inside the chosen folder, so NVPH files in other GameVer
            // folders are never counted.
            s.DxCachePath = FindDxCachePath(current) ?? "";
            s.DxCacheExists = s.DxCachePath.Length > 0 && Directory.Exists(s.DxCachePath);
        }

        long bytes = 0, ushBytes = 0;
        DateTime last = DateTime.MinValue;
        int nvphCount = 0;
        long nvphBytes = 0;
        int psoFiles = 0;
        int psoDataFiles = 0;
        try
        {
            // Walks all files recursively; .ini files add to size and PsoFiles but not to
            // PsoDataFiles. Only the first error message is kept, because later failures check
            // that none is set yet.
            foreach (var f in Directory.EnumerateFiles(pso!, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var fi = new FileInfo(f);
                    bytes += fi.Length; psoFiles++;
                    if (!fi.Extension.Equals(".ini", StringComparison.OrdinalIgnoreCase)) psoDataFiles++;
                    // LastWrite uses local time, unlike LastWriteOf's UTC, and stays
                    // DateTime.MinValue if no file is read.
                    if (fi.LastWriteTime > last) last = fi.LastWriteTime;
                    if (fi.Extension.Equals(".ushaderprecache", StringComparison.OrdinalIgnoreCase))
                        ushBytes += fi.Length;
                }
                catch
                {
                    if (string.IsNullOrWhiteSpace(s.PsoReadError))
                        s.PsoReadError = "PSO 缓存读取不完整，有文件被占用";
                }
            }
        }
        catch (Exception ex)
        {
            if (string.IsNullOrWhiteSpace(s.PsoReadError))
                s.PsoReadError = "无法遍历 PSO 缓存：" + ex.Message;
        }
        // 只读取 DXCache 目录顶层的 NVPH。
        if (s.DxCacheExists)
        {
            try
            {
                // Each NVPH file is also recorded with name, full path and size, which CheckHealth
                // later uses for its size rules.
                foreach (var f in Directory.EnumerateFiles(s.DxCachePath, "*.nvph", SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var fi = new FileInfo(f);
                        nvphCount++; nvphBytes += fi.Length;
                        s.NvphFiles.Add(new ShaderNvphFile
                        {
                            Name = fi.Name, Path = fi.FullName, Size = fi.Length
                        });
                    }
                    catch
                    {
                        if (string.IsNullOrWhiteSpace(s.DxReadError))
                            s.DxReadError = "NVPH 读取不完整，有文件被占用";
                    }
                }
            }
            catch (Exception ex)
            {
                if (string.IsNullOrWhiteSpace(s.DxReadError))
                    s.DxReadError = "无法读取 DXCache：" + ex.Message;
            }
        }
        // Totals are assigned after both loops, so counts gathered before a read error are still
        // reported.
        s.PsoBytes = bytes; s.UshaderBytes = ushBytes; s.LastWrite = last;
        s.NvphCount = nvphCount;
        s.NvphBytes = nvphBytes; s.PsoFiles = psoFiles; s.PsoDataFiles = psoDataFiles;
        // Sorting builds a new list, so callers see the NVPH files largest first.
        s.NvphFiles = s.NvphFiles.OrderByDescending(x => x.Size).ToList();
        return s;
    }

    static DateTime LastWriteOf(string dir)
    {
        // Used only to rank GameVer folders; any failure is mapped to the earliest possible time.
        try { return Directory.GetLastWriteTimeUtc(dir); }
        catch { return DateTime.MinValue; }
    }

    static GpuAdapter? ReadPrimaryGpu()
    {
        // The first adapter from GpuSpoof.List() is treated as primary; any exception yields null,
        // which callers show as 未识别.
        try { return GpuSpoof.List().FirstOrDefault(); }
        catch { return null; }
    }

    /// <summary>
    /// 只读取当前显卡和 N 卡驱动版本，不递归读取 PSOCache / DXCache。
    /// </summary>
    public static ShaderInfo ScanDriver()
    {
        // Same GPU and driver steps as Scan; all cache fields stay at their defaults.
        var s = new ShaderInfo();
        var gpu = ReadPrimaryGpu();
        s.CurrentGpu = gpu?.Name ?? "未识别";
        s.GpuVendor = gpu?.Vendor ?? "";
        s.IsNvidia = string.Equals(s.GpuVendor, "NVIDIA", StringComparison.OrdinalIgnoreCase);
        s.DriverVersion = ReadNvidiaDriverVersion(out var source);
        s.DriverSource = source;
        return s;
    }

    /// <summary>
    /// 优先用 NVAPI 读取驱动版本；失败时读显卡驱动注册表，
    /// 把内部编码换算成 576.88 这类版本号。
    /// </summary>
    public static string ReadNvidiaDriverVersion(out string source)
    {
        source = "";
        try
        {
            // A null handle or blank version falls through to the registry, and any exception here
            // is swallowed so the registry path still runs.
            using var nv = NvApi.Open();
            if (nv != null)
            {
                var version = nv.DriverVersion;
                if (!string.IsNullOrWhiteSpace(version)) { source = "NVAPI"; return version; }
            }
        }
        catch { }

        try
        {
            // Reads the 64-bit registry view; if the class key is missing, an empty version is
            // returned with source left empty.
            using var root = Microsoft.Win32.RegistryKey.OpenBaseKey(
                Microsoft.Win32.RegistryHive.LocalMachine,
                Microsoft.Win32.RegistryView.Registry64)
                .OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (root is null) return "";
            string best = "";
            int bestNumber = -1;
            foreach (var child in root.GetSubKeyNames())
            {
                // Only subkeys whose names are exactly four digits are considered; any other name
                // is skipped.
                if (child.Length != 4 || !child.All(char.IsDigit)) continue;
                using var key = root.OpenSubKey(child);
                if (key is null) continue;
                var provider = key.GetValue("ProviderName") as string ?? "";
                var desc = key.GetValue("DriverDesc") as string ?? "";
                // An adapter counts as NVIDIA if either the provider or the description mentions
                // NVIDIA, ignoring case.
                if (!provider.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) &&
                    !desc.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) continue;
                var raw = key.GetValue("DriverVersion") as string ?? "";
                var version = FormatNvidiaDriver(raw);
                if (version.Length == 0) continue;
                // With several NVIDIA adapters the highest DriverNumber wins; a tie keeps the one
                // seen first.
                var number = DriverNumber(version);
                if (number <= bestNumber) continue;
                bestNumber = number; best = version;
            }
            if (best.Length > 0) { source = "注册表"; return best; }
        }
        catch { }
        return "";
    }

    static string FormatNvidiaDriver(string raw)
    {
        // Keeps only digits and reads the last five as three-digit major and two-digit minor:
        // 32.0.15.7688 becomes 320157688, then 576 and 88, then 576.88. Fewer than five digits
        // returns empty.
        var digits = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digits.Length < 5) return "";
        var head = digits[^5..^2];
        var tail = digits[^2..];
        return int.TryParse(head, out _) && int.TryParse(tail, out _)
            ? head + "." + tail : "";
    }

    public static int DriverNumber(string? version)
    {
        // Turns 576.88 into 576*100+88 = 57688 so versions compare as integers; blank input,
        // non-numeric parts or anything other than two dot-separated parts give -1.
        if (string.IsNullOrWhiteSpace(version)) return -1;
        var p = version.Split('.');
        return p.Length == 2 && int.TryParse(p[0], out var whole)
            && int.TryParse(p[1], out var cents) ? whole * 100 + cents : -1;
    }

    /// <summary>优先 SM6，其次 SM5。</summary>
    public static string? FindDxCachePath(string gameVerDirectory)
    {
        // SM6 is checked first, so when both exist the SM5 cache is ignored; null when neither
        // exists, which Scan stores as an empty path.
        var sm6 = Path.Combine(gameVerDirectory, "SM6", "DXCache");
        if (Directory.Exists(sm6)) return sm6;
        var sm5 = Path.Combine(gameVerDirectory, "SM5", "DXCache");
        return Directory.Exists(sm5) ? sm5 : null;
    }

    public static ShaderDriverReport DriverReport(ShaderInfo info)
    {
        var r = new ShaderDriverReport();
        // Checks return at the first match: non-NVIDIA, unread version, below 57688, the 591.xx
        // range 59100–59199, 621.00 and up, otherwise passing.
        if (!info.IsNvidia)
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "非 N 卡";
            r.Detail = "AMD / Intel 显卡无需做 NVIDIA 驱动体检"; return r;
        }
        if (string.IsNullOrWhiteSpace(info.DriverVersion))
        {
            r.Level = ShaderHealthLevel.Warning; r.Badge = "读取失败";
            r.Detail = "请通过 NVIDIA App 或设备管理器确认驱动版本"; return r;
        }
        var n = DriverNumber(info.DriverVersion);
        // n >= 0 keeps the -1 of an unparsable version out of this branch, so such a version
        // reaches the passing result at the end.
        if (n is >= 0 and < 57688) { r.Level = ShaderHealthLevel.Warning; r.Badge = "驱动过旧";
            r.Detail = "低于 576.88；升级后清理并重新预热"; return r; }
        if (n is >= 59100 and < 59200) { r.Level = ShaderHealthLevel.Warning; r.Badge = "591 系列";
            r.Detail = "建议换系列；换完清理并重新预热"; return r; }
        if (n >= 62100) { r.Level = ShaderHealthLevel.Normal; r.Badge = "621+";
            r.Detail = "可手动 ASD；按 621+ 规则检测"; return r; }
        r.Level = ShaderHealthLevel.Normal; r.Badge = "版本合格";
        r.Detail = "满足 576.88+；按旧版规则检测"; return r;
    }

    // ---------- 体检：基于 NVPH ----------
    public static ShaderHealth CheckHealth(ShaderInfo info)
    {
        // The four summary rows are added before any early return, so they appear with every
        // outcome.
        var r = new ShaderHealth();
        var rows = r.Rows;
        // Two or more GameVer folders mark the row bad.
        rows.Add(new ShaderHealthRow { Label = "GameVer", Value = info.GameVerCount + " 个", IsBad = info.GameVerCount >= 2 });
        rows.Add(new ShaderHealthRow
        {
            Label = "NVPH",
            Value = info.DxCacheExists ? $"{info.NvphCount} 个 / {Cache.Format(info.NvphBytes)}" : "未找到缓存",
            IsGood = info.NvphCount > 0
        });
        rows.Add(new ShaderHealthRow { Label = "驱动", Value = string.IsNullOrWhiteSpace(info.DriverVersion) ? "未读取" : info.DriverVersion });
        // An existing path containing \SM5\ is labelled SM5, any other existing path SM6; the row
        // is bad only when PSOCache exists but no DXCache was found.
        rows.Add(new ShaderHealthRow
        {
            Label = "检查路径",
            Value = info.DxCacheExists ? (info.DxCachePath.Contains(@"\SM5\") ? @"SM5\DXCache" : @"SM6\DXCache") : "未找到",
            IsBad = !info.DxCacheExists && info.PsoExists
        });

        // The order decides the verdict: PSO missing or unreadable, GameVer count, vendor, DXCache
        // state, then driver; the NVPH rules run only for an NVIDIA GPU with exactly one GameVer
        // folder and readable NVPH files.
        if (!info.PsoExists)
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "未找到";
            r.Summary = "未找到 PSOCache；先进一次游戏生成缓存"; return r;
        }
        if (!string.IsNullOrWhiteSpace(info.PsoReadError))
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "读取失败";
            r.Summary = "PSO 缓存读取失败：" + info.PsoReadError;
            r.Advice = "退出游戏、关闭占用的图形工具后重新检测；仍失败请检查目录权限。";
            return r;
        }
        if (info.GameVerCount == 0)
        {
            r.Level = ShaderHealthLevel.Info; r.Badge = "待生成";
            r.Summary = "还没有 GameVer 缓存；进游戏完成一次预热"; return r;
        }
        // Two or more folders are Abnormal before any NVPH file is examined.
        if (info.GameVerCount >= 2)
        {
            r.Level = ShaderHealthLevel.Abnormal; r.Badge = "异常";
            r.Summary = $"检测到 {info.GameVerCount} 个 GameVer 目录；建议清理后重新预热";
            r.Advice = "多版本残留会占用空间，也可能让游戏读取旧缓存。";
            return r;
        }
        if (!info.IsNvidia)
        {
            r.Level = ShaderHealthLevel.Info; r.Badge = "基础检测";
            r.Summary = "非 N 卡：只检查 GameVer 数量，不做 NVPH 深度判定"; return r;
        }
        if (!info.DxCacheExists)
        {
            r.Level = ShaderHealthLevel.Info; r.Badge = "待生成";
            r.Summary = "未找到 SM6/SM5 DXCache；进游戏完成一次预热"; return r;
        }
        if (!string.IsNullOrWhiteSpace(info.DxReadError))
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "读取失败";
            r.Summary = "DXCache 读取失败：" + info.DxReadError;
            r.Advice = "退出游戏后重新检测；仍失败请检查目录权限。"; return r;
        }
        if (info.NvphCount == 0)
        {
            r.Level = ShaderHealthLevel.Info; r.Badge = "待生成";
            r.Summary = "DXCache 里还没有 NVPH；进游戏完成一次预热";
            r.Advice = "首次预热尚未完成，或缓存刚被清理。"; return r;
        }

        if (string.IsNullOrWhiteSpace(info.DriverVersion))
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "未知";
            r.Summary = "已检测到 N 卡，但驱动版本读取失败";
            r.Advice = "请用 NVIDIA App 确认驱动版本后重新检测。"; return r;
        }
        // An unparsable version gives -1 and lands in the below-576.88 branch too.
        var driverNumber = DriverNumber(info.DriverVersion);
        if (driverNumber < 57688)
        {
            r.Level = ShaderHealthLevel.NotApplicable; r.Badge = "不适用";
            r.Summary = "驱动低于 576.88，旧版 NVPH 结构不同，不做配对判定";
            return r;
        }

        // 621+：至少一个 ≥256MB 的 NVPH，且非空 NVPH 不少于 2 个，才算合格。
        if (driverNumber >= 62100)
        {
            // 256L keeps the product in long. Example: sizes 300MB and 4KB give large 1 and
            // nonEmpty 2, so it passes; a single 300MB file fails because nonEmpty is 1.
            var large = info.NvphFiles.Count(f => f.Size >= 256L * 1024 * 1024);
            var nonEmpty = info.NvphFiles.Count(f => f.Size > 0);
            var ok = large > 0 && nonEmpty >= 2;
            r.Level = ok ? ShaderHealthLevel.Normal : ShaderHealthLevel.Abnormal;
            r.Badge = ok ? "合格" : "异常";
            r.Summary = ok
                ? $"合格：{large} 个 ≥256MB NVPH + 另一个非空 NVPH"
                : $"缺少配对：≥256MB 有 {large} 个，非空共 {nonEmpty} 个";
            r.Advice = ok ? "无需处理；ASD 状态请用下方手动判定。" : "建议清理缓存并进游戏重新预热。";
            return r;
        }

        // Below 621 the first matching rule wins: any 0-byte NVPH, then three or more large files,
        // then fewer than two, then all large files exactly 256MB. So 256MB plus 300MB passes,
        // while two files of exactly 256MB fail.
        var zeroFiles = info.NvphFiles.Where(f => f.Size == 0).ToList();
        var largeFiles = info.NvphFiles.Where(f => f.Size >= 256L * 1024 * 1024).ToList();
        var abnormal = false;
        if (zeroFiles.Count > 0)
        {
            r.Summary = $"存在 {zeroFiles.Count} 个 0 KB NVPH；缓存可能损坏";
            abnormal = true;
        }
        else if (largeFiles.Count >= 3)
        {
            r.Summary = $"{largeFiles.Count} 个 ≥256MB NVPH；缓存膨胀";
            abnormal = true;
        }
        else if (largeFiles.Count < 2)
        {
            r.Summary = $"只有 {largeFiles.Count} 个 ≥256MB NVPH；不足 2 个";
            abnormal = true;
        }
        else if (largeFiles.All(f => f.Size == 256L * 1024 * 1024))
        {
            r.Summary = "两个 NVPH 都恰好 256MB；旧驱动判为不合格";
            abnormal = true;
        }
        else
            r.Summary = $"结构正常：{largeFiles.Count} 个 ≥256MB NVPH，共 {info.NvphCount} 个";

        // Summary was set in whichever branch matched; level, badge and advice follow the single
        // abnormal flag.
        r.Level = abnormal ? ShaderHealthLevel.Abnormal : ShaderHealthLevel.Normal;
        r.Badge = abnormal ? "异常" : "合格";
        r.Advice = abnormal ? "建议清理缓存并进游戏重新预热。" : "无需处理。";
        return r;
    }

    // ---------- 进程检测 ----------
    public static bool IsGameRunning()
    {
        // Both process names are checked; an exception for one is ignored and the other is still
        // tried.
        foreach (var name in new[] { "DeltaForceClient-Win64-Shipping", "DeltaForceClient" })
        {
            try { if (Process.GetProcessesByName(name).Length > 0) return true; }
            catch { }
        }
        return false;
    }

    // ===============================================================
    //  清理：PSO 缓存 + 系统 D3DSCache
    // ===============================================================
    public static string SystemD3DCache =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "D3DSCache");
    /// <summary>
    /// 一键修复（合并 清 PSO + 清 D3DSCache）。
    /// d3dOverride 为空时使用系统 D3DSCache。
    /// </summary>
    public static (long DxBytes, int DxFiles, long D3dBytes, int D3dFiles, List<string> Failed)
        ClearForAsd(string psoPath, string? d3dOverride = null)
    {
        // Takes a raw path rather than a ShaderInfo, so it runs without a prior Scan; failure
        // entries carry a PSO: or D3D: prefix and are deduplicated.
        long bytes = 0, d3dBytes = 0;
        int files = 0, d3dFiles = 0;
        var locks = new List<string>();
        if (Directory.Exists(psoPath))
        {
            try
            {
                foreach (var f in Directory.EnumerateFiles(psoPath, "*", SearchOption.AllDirectories)
                    .Where(f => !Path.GetExtension(f).Equals(".ini", StringComparison.OrdinalIgnoreCase)))
                {
                    try
                    {
                        var len = new FileInfo(f).Length;
                        // Attributes are reset first so read-only files can be deleted; bytes and
                        // counts grow only after Delete succeeds.
                        File.SetAttributes(f, FileAttributes.Normal);
                        File.Delete(f); bytes += len; files++;
                    }
                    catch { if (!locks.Contains("PSO: " + Path.GetFileName(f))) locks.Add("PSO: " + Path.GetFileName(f)); }
                }
                // 由深到浅删除已清空的目录。
                foreach (var d in Directory.GetDirectories(psoPath, "*", SearchOption.AllDirectories)
                    .OrderByDescending(d => d.Length))
                {
                    // Sorting by path length descending visits children before parents, so a
                    // folder emptied by removing its child is deleted too; folders still holding
                    // .ini files stay.
                    try
                    {
                        if (!Directory.EnumerateFileSystemEntries(d).Any())
                            Directory.Delete(d);
                    }
                    catch { }
                }
            }
            catch { locks.Add("PSO: 无法遍历缓存目录"); }
        }
        var d3d = string.IsNullOrWhiteSpace(d3dOverride) ? SystemD3DCache : d3dOverride;
        try
        {
            // CreateDirectory ensures the folder exists so enumeration does not throw when it is
            // absent; unlike the PSO pass, every file is deleted including .ini, and subfolders
            // are kept.
            Directory.CreateDirectory(d3d);
            foreach (var f in Directory.EnumerateFiles(d3d, "*", SearchOption.AllDirectories))
            {
                try
                {
                    var len = new FileInfo(f).Length;
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f); d3dBytes += len; d3dFiles++;
                }
                catch { if (!locks.Contains("D3D: " + Path.GetFileName(f))) locks.Add("D3D: " + Path.GetFileName(f)); }
            }
        }
        catch { locks.Add("D3D: 无法遍历 D3DSCache"); }
        // Failed carries the deduplicated names of files that could not be deleted plus any
        // enumeration failure, for the caller to report.
        return (bytes, files, d3dBytes, d3dFiles, locks);
    }

    /// <summary>残留检查：PSO（non-.ini）或 D3DSCache 仍有残留即返回 true。
    /// 不传 d3dOverride 时检查系统 D3DSCache。</summary>
    public static bool HasCacheLeft(string psoPath, string? d3dOverride = null)
    {
        // Any enumeration error counts as cache left, so an unreadable folder is never reported as
        // empty.
        var d3d = string.IsNullOrWhiteSpace(d3dOverride) ? SystemD3DCache : d3dOverride;
        if (Directory.Exists(psoPath))
        {
            try
            {
                // Returns at the first non-.ini file; .ini files alone count as no residue.
                foreach (var f in Directory.EnumerateFiles(psoPath, "*", SearchOption.AllDirectories))
                    if (!Path.GetExtension(f).Equals(".ini", StringComparison.OrdinalIgnoreCase)) return true;
            }
            catch { return true; }
        }
        try { if (Directory.Exists(d3d) && Directory.EnumerateFiles(d3d, "*", SearchOption.AllDirectories).Any()) return true; }
        catch { return true; }
        return false;
    }
    public static (long bytes, int files, List<string> locks) ClearPso(ShaderInfo info)
    {
        // Returns zeros without touching disk when info is null, Scan found no PSOCache, or the
        // folder has disappeared since.
        if (info == null || !info.PsoExists || !Directory.Exists(info.PsoPath))
            return (0, 0, new List<string>());
        long bytes = 0; int files = 0;
        var locks = new List<string>();
        try
        {
            foreach (var f in Directory.EnumerateFiles(info.PsoPath, "*", SearchOption.AllDirectories))
            {
                // .ini files are kept, matching ClearForAsd and HasCacheLeft.
                if (Path.GetExtension(f).Equals(".ini", StringComparison.OrdinalIgnoreCase)) continue;
                try
                {
                    var fi = new FileInfo(f);
                    var len = fi.Length;
                    File.SetAttributes(f, FileAttributes.Normal);
                    File.Delete(f);
                    bytes += len; files++;
                }
                catch { if (!locks.Contains(Path.GetFileName(f))) locks.Add(Path.GetFileName(f)); }
            }
        }
        catch { locks.Add(info.PsoPath); }
        try
        {
            // ToList snapshots the folders before any deletion, then the same deepest-first rule
            // removes only empty ones.
            foreach (var d in Directory.GetDirectories(info.PsoPath, "*", SearchOption.AllDirectories)
                .OrderByDescending(d => d.Length).ToList())
            {
                try { if (!Directory.EnumerateFileSystemEntries(d).Any()) Directory.Delete(d); }
                catch { }
            }
        }
        catch { }
        return (bytes, files, locks);
    }

    // ===============================================================
    //  定位 PSOCache（遍历所有固定盘，最深 5 层）
    // ===============================================================
    static string? FindPso(out string? gameRoot, out string? gameExe)
    {
        // Roots are tried in CandidateRoots order and the first PSOCache found wins.
        gameRoot = null; gameExe = null;
        foreach (var root in CandidateRoots())
        {
            var p = Probe(root);
            if (p is null) continue;
            var parent = Directory.GetParent(p);
            // PSOCache sits under Saved, so Parent.Parent is the folder holding Saved, e.g.
            // D:\Delta Force\DeltaForce for D:\Delta Force\DeltaForce\Saved\PSOCache.
            gameRoot = parent?.Parent?.FullName;
            if (gameRoot is not null) gameExe = FindExe(gameRoot);
            return p;
        }
        return null;
    }

    static IEnumerable<string> CandidateRoots()
    {
        var roots = new List<string>();
        // The set ignores case, so the ProgramFiles path added below is skipped when the drive
        // loop already found it.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                // Only ready fixed drives are searched; every other drive type is skipped.
                if (!drive.IsReady || drive.DriveType != DriveType.Fixed) continue;
                foreach (var name in new[] { "Delta Force", "DeltaForce",
                    Path.Combine("Program Files","Delta Force"),
                    Path.Combine("Program Files (x86)","Delta Force") })
                {
                    var p = Path.Combine(drive.RootDirectory.FullName, name);
                    if (Directory.Exists(p) && seen.Add(p)) roots.Add(p);
                }
            }
            catch { }
        }
        foreach (var c in new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Delta Force") })
            if (Directory.Exists(c) && seen.Add(c)) roots.Add(c);
        return roots;
    }

    static string? Probe(string root)
    {
        // Known layouts are checked first; the breadth-first walk runs only when none of them
        // exists.
        foreach (var c in new[] {
            Path.Combine(root, "Saved", "PSOCache"),
            Path.Combine(root, "Delta Force", "DeltaForce", "Saved", "PSOCache"),
            Path.Combine(root, "DeltaForce", "Saved", "PSOCache") })
            if (Directory.Exists(c) && IsSavedPso(c)) return c;

        var queue = new Queue<(string dir, int depth)>();
        queue.Enqueue((root, 0));
        while (queue.Count > 0)
        {
            var (dir, depth) = queue.Dequeue();
            // Folders at depth 5 are not expanded, so names are checked down to five levels below
            // root.
            if (depth >= 5) continue;
            try
            {
                foreach (var sub in Directory.EnumerateDirectories(dir))
                {
                    try
                    {
                        // A PSOCache folder not directly under Saved is queued and searched like
                        // any other folder.
                        if (Path.GetFileName(sub).Equals("PSOCache", StringComparison.OrdinalIgnoreCase) && IsSavedPso(sub))
                            return sub;
                        queue.Enqueue((sub, depth + 1));
                    }
                    catch { }
                }
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// True only when the immediate parent folder is named Saved, ignoring case.
    /// </summary>
    static bool IsSavedPso(string path) =>
        Path.GetFileName(Path.GetDirectoryName(path) ?? "").Equals("Saved", StringComparison.OrdinalIgnoreCase);

    static string FindExe(string gameRoot)
    {
        // Returns the first candidate that exists, or an empty string when none does.
        foreach (var c in new[] {
            Path.Combine(gameRoot, "Binaries", "Win64", "DeltaForceClient-Win64-Shipping.exe"),
            Path.Combine(gameRoot, "DeltaForceClient-Win64-Shipping.exe"),
            Path.Combine(gameRoot, "DeltaForceClient.exe") })
            if (File.Exists(c)) return c;
        return "";
    }
}
