/*
 * Runs the one-click profiles. Each profile lists tweak ids that RegistryTweaks writes to their
 * recommended values, and may also switch to a vendor-specific power plan. Apply backs up registry
 * values first, then writes the tweaks. It records the active power plan in a QuickRun and saves
 * that run as JSON under the user's AppData folder. Undo uses LastRun to restore only those tweak
 * ids and the earlier plan, then deletes the record. The static constructor loads LastRun once, so
 * a run survives restarts until Undo or ClearLegacyRun removes it.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>「一键优化 / 画质 / 极致性能」：只改可逆注册表项，可一键撤销。</summary>
public static class QuickOptimize
{
    private const string FileName = "quick-optimize.json";

    /// <summary>
    /// Order matters: Profile falls back to Profiles[1], the balanced entry. Each TweakIds entry
    /// must match an Id in RegistryTweaks.Specs, and Apply skips any that don't.
    /// </summary>
    public static IReadOnlyList<QuickProfile> Profiles { get; } =
    [
        new()
        {
            Id = "performance",
            Name = "极致性能",
            Short = "FRAME",
            Description = "压缩输入链与后台调度，帧时间优先；不修改录制与捕获。",
            TweakIds = ["gametask", "throttle", "mouseaccel", "kbdqueue", "mousequeue", "powerthrottle"],
            UseProPlan = true,
            NeedsRestart = true,
        },
        new()
        {
            Id = "balanced",
            Name = "均衡模式",
            Short = "BALANCE",
            Description = "保留系统服务与视觉效果，只减输入延迟与录制开销。",
            TweakIds = ["gametask", "throttle", "mouseaccel"],
            UseProPlan = true,
            NeedsRestart = false,
        },
        new()
        {
            Id = "quality",
            Name = "画质优先",
            Short = "IMAGE",
            Description = "不碰电源与后台服务，只清录制与鼠标加速。",
            TweakIds = ["mouseaccel"],
            UseProPlan = false,
            NeedsRestart = false,
        },
    ];

    /// <summary>
    /// Ids match case-insensitively, so "PERFORMANCE" finds the performance profile, while an
    /// unknown id such as "xyz" gets balanced.
    /// </summary>
    public static QuickProfile Profile(string id) =>
        Profiles.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? Profiles[1];

    /// <summary>项说明 + 对操作系统的影响（界面副标题）。</summary>
    public static (string Label, string Impact) Describe(string id) => id switch
    {
        "gamebar" => ("游戏录制与后台捕获", "该项仅用于旧备份恢复；新方案不再修改录制与捕获。"),
        "gametask" => ("游戏任务调度", "MMCSS 游戏任务优先，线程排队更靠前。"),
        "throttle" => ("系统响应与网络节流", "解除包限流，前台响应优先。"),
        "mouseaccel" => ("鼠标加速", "去掉指针加速与阈值，甩枪更接近手部位移。"),
        "kbdqueue" => ("键盘输入队列", "驱动缓冲 100 → 20；重启后生效。"),
        "mousequeue" => ("鼠标输入队列", "驱动缓冲 100 → 20；重启后生效。"),
        "powerthrottle" => ("省电节流与快速启动", "关闭进程级省电节流；重启后生效。"),
        _ => ("系统项", "可逆的本地注册表项。"),
    };

    /// <summary>按 CPU 厂商选「极致性能」专属方案 key。</summary>
    public static string ProPlanKey()
    {
        // Any CPU name containing AMD or Ryzen, in any case, picks AMD. Every other name,
        // including an empty one, picks INTEL.
        var cpu = Hardware.CpuName();
        return cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase)
            || cpu.Contains("Ryzen", StringComparison.OrdinalIgnoreCase)
            ? "AMD" : "INTEL";
    }

    /// <summary>找已导入的极致性能方案（GUID 为主，名称兜底）。AMD 机优先 AMD 专属方案。</summary>
    public static PowerPlan? FindProPlan()
    {
        var plans = Power.List();
        // Tries the matching vendor's preset first and the other one second, so an AMD machine
        // that only has the Intel plan imported still gets a hit.
        var keys = ProPlanKey() == "AMD" ? new[] { "AMD", "INTEL" } : new[] { "INTEL", "AMD" };
        foreach (var key in keys)
        {
            var name = Power.PresetName(key);
            // When the preset name has no known GUID, guid stays null and only the name lookup
            // below runs. That lookup also catches a plan imported under a different GUID.
            Power.PresetGuids.TryGetValue(name, out var guid);
            var hit = guid == null
                ? null
                : plans.FirstOrDefault(p => p.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase));
            hit ??= plans.FirstOrDefault(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (hit != null) return hit;
        }

        return null;
    }

    /// <summary>当前是否已是极致性能方案（AMD 或 INTEL 专属）。</summary>
    public static bool IsProPlan(PowerPlan? active)
    {
        if (active == null) return false;
        // Unlike FindProPlan, vendor order doesn't matter here: either preset counts, whether it
        // matches by GUID or by name.
        foreach (var key in new[] { "AMD", "INTEL" })
        {
            var name = Power.PresetName(key);
            Power.PresetGuids.TryGetValue(name, out var guid);
            if (guid != null && active.Guid.Equals(guid, StringComparison.OrdinalIgnoreCase)) return true;
            if (active.Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return true;
        }

        return false;
    }

    /// <summary>执行优化：先备份可逆项旧值，再写入所选项，并按档切电源。</summary>
    public static QuickApplyResult Apply(QuickProfile profile)
    {
        // Checked before anything is written, including the backup.
        if (!Admin.IsElevated)
            return new QuickApplyResult { Ok = false, Message = "需要管理员权限才能写入。请点右上角「管理员重启」。" };

        // Records every spec's current value before the first write. Keys already in the backup
        // keep their earlier data, so applying a profile again doesn't overwrite the
        // pre-optimization state.
        RegistryTweaks.BackupAll();
        var byId = RegistryTweaks.Specs().ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        int applied = 0, failed = 0;
        var notes = new List<string>();
        foreach (var tid in profile.TweakIds)
        {
            // An id missing from Specs counts as neither applied nor failed.
            if (!byId.TryGetValue(tid, out var spec)) continue;
            // false means write the Recommended values, not the defaults.
            var (ok, tweakMsg) = RegistryTweaks.Apply(spec, false);
            if (ok) applied++;
            else { failed++; notes.Add(tweakMsg); }
        }

        var run = new QuickRun
        {
            ProfileId = profile.Id,
            ProfileName = profile.Name,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            TweakIds = profile.TweakIds.ToArray(),
        };
        if (profile.UseProPlan)
        {
            // The active plan is captured before switching so Undo can reactivate it. If no plan
            // is active, no previous GUID is stored and Undo leaves power alone.
            var prev = Power.Active();
            if (prev != null)
            {
                run.PreviousPowerGuid = prev.Guid;
                run.PreviousPowerName = prev.Name;
            }

            var key = ProPlanKey();
            var presetName = Power.PresetName(key);
            var plan = FindProPlan();
            // With no matching plan already present, the preset file is imported and activated.
            // Import or activation errors go into notes instead of stopping the run.
            if (plan == null)
            {
                var imported = Power.Import(Power.PresetFile(key), presetName, out var impMsg);
                if (imported == null) notes.Add("电源方案：" + impMsg);
                else if (!Power.SetActive(imported, out var actMsg)) notes.Add("电源计划：" + actMsg);
            }
            else if (!Power.SetActive(plan.Guid, out var actMsg))
                notes.Add("电源计划：" + actMsg);
        }

        // Saved even when every tweak failed, so Undo can still restore the backup and the power
        // plan.
        LastRun = run;
        SaveLast();

        // Example: the performance profile with 5 of 6 tweaks written gives "已写入 5 项，1
        // 项跳过，电源已切到「…」。 重启后全部生效。". Only the first note is appended at the end.
        var msg = applied == 0
            ? "没有写入任何项。"
            : $"已写入 {applied} 项" + (failed > 0 ? $"，{failed} 项跳过" : "")
              + (profile.UseProPlan ? "，电源已切到「" + Power.PresetName(ProPlanKey()) + "」。" : "。")
              + (profile.NeedsRestart ? " 重启后全部生效。" : "");
        return new QuickApplyResult { Ok = applied > 0, Applied = applied, Failed = failed, NeedsRestart = profile.NeedsRestart, Message = msg + (notes.Count > 0 ? " " + notes[0] : "") };
    }

    /// <summary>撤销上一次「一键优化」（注册表还原 + 电源还原）。</summary>
    public static (bool Ok, int Restored, string Message) Undo()
    {
        if (!Admin.IsElevated)
            return (false, 0, "需要管理员权限才能撤销。");
        if (LastRun == null)
            return (false, 0, "没有可撤销的一键优化记录。");

        // Only the ids recorded in this run are restored. Other tweaks' entries remain in
        // registry-backup.json.
        var (restored, regMsg) = RegistryTweaks.RestoreBackup(LastRun.TweakIds);
        var notes = new List<string> { regMsg };
        // PreviousPowerGuid is empty when the profile doesn't switch power or no plan was active
        // at Apply time.
        if (!string.IsNullOrWhiteSpace(LastRun.PreviousPowerGuid))
        {
            if (Power.SetActive(LastRun.PreviousPowerGuid!, out var m))
                notes.Add("电源已还原到「" + LastRun.PreviousPowerName + "」");
            else
                notes.Add("电源还原失败：" + m);
        }

        // The record is dropped after the attempt, whatever the individual results. Those results
        // appear only in the returned message.
        LastRun = null;
        DeleteLast();
        return (true, restored, string.Join("；", notes));
    }

    /// <summary>
    /// Null means there is nothing to undo. Apply and the static constructor set it; Undo and
    /// ClearLegacyRun clear it.
    /// </summary>
    public static QuickRun? LastRun { get; private set; }

    /// <summary>清除旧的一键优化记录（内存与磁盘）。</summary>
    public static void ClearLegacyRun()
    {
        LastRun = null;
        DeleteLast();
    }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", FileName);

    /// <summary>
    /// Runs before the class is first used, so LastRun already reflects the saved file when any
    /// caller reads it.
    /// </summary>
    static QuickOptimize()
    {
        LoadLast();
    }

    private static void LoadLast()
    {
        try
        {
            if (!File.Exists(FilePath)) return;
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return;
            // A malformed file lands in the catch and leaves LastRun null, so the static
            // constructor never throws.
            LastRun = JsonSerializer.Deserialize<QuickRun>(json);
        }
        catch { LastRun = null; }
    }

    private static void SaveLast()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // Write errors are swallowed. The run then lives only in memory and is lost on
            // restart.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(LastRun));
        }
        catch { }
    }

    private static void DeleteLast()
    {
        try
        {
            if (File.Exists(FilePath)) File.Delete(FilePath);
        }
        catch { }
    }
}
