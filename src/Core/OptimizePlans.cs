/*
 * Keeps three fixed optimization plans, measures how far the current registry values differ from
 * each plan's tweaks, applies one plan, and undoes the last applied plan. All of these share one
 * record of the last run, `_lastRun`. The static constructor loads that record from a JSON file
 * under application data, or builds it from `QuickOptimize`'s legacy run. `Apply` replaces the
 * record and `Undo` deletes it. `Apply` reverts tweaks that only the previous plan used, then
 * takes a backup, writes the new plan's tweaks and switches the power plan. Both `Apply` and
 * `Undo` stop early without elevation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obtetec.Core;

// 方案优化 — 在一次性动作（提速）之上的进阶层：成组方案 + 可逆 + 先分析后执行。
// 方案只写本地注册表 / powercfg，均可从备份还原；选定方案在配置里记住，下次启动继续展示。

public static class OptimizePlans
{
    /// <summary>
    /// The file sits in an "Obtetec" folder under the roaming application-data directory.
    /// </summary>
    private const string FileName = "optimization-plan.json";
    /// <summary>
    /// Capture tweak ids are removed from every run loaded or applied here, so no plan ever writes
    /// or restores them through this class.
    /// </summary>
    private static readonly string[] CaptureTweakIds = ["gamebar"];

    /// <summary>
    /// A null input gives an empty array, and matching ignores case, e.g. ["GameBar", "qos"]
    /// becomes ["qos"].
    /// </summary>
    private static string[] WithoutCapture(string[]? ids) =>
        (ids ?? [])
            .Where(id => !Array.Exists(CaptureTweakIds, c => c.Equals(id, StringComparison.OrdinalIgnoreCase)))
            .ToArray();

    /// <summary>
    /// The order matters, because `Get` falls back to index 1, the "balanced" plan.
    /// </summary>
    public static IReadOnlyList<OptimizePlan> All { get; } =
    [
        new OptimizePlan(
            "competitive", "竞技性能", "COMPETITIVE",
            "压输入链、网络排队与后台 UWP，切专业电源；适合排位与低延迟。",
            ["gametask", "throttle", "qos", "mouseaccel", "kbdqueue", "mousequeue", "powerthrottle", "uwpbg"],
            UseProPlan: true, NeedsRestart: true, Kind: "竞技", IsDefault: false),
        new OptimizePlan(
            "balanced", "直播均衡", "BALANCED",
            "不修改录制与捕获；只优化游戏调度、网络排队和误触。",
            ["gametask", "throttle", "qos", "mouseaccel", "accesskeys"],
            UseProPlan: false, NeedsRestart: false, Kind: "均衡", IsDefault: true),
        new OptimizePlan(
            "battery", "离电续航", "BATTERY",
            "关后台 UWP、菜单延迟与联网建议；适合离电与轻载。",
            ["uwpbg", "menu", "searchweb", "mouseaccel"],
            UseProPlan: false, NeedsRestart: false, Kind: "续航", IsDefault: false)
    ];

    /// <summary>
    /// Unknown ids pass through unchanged, e.g. "ranked" maps to "competitive" and "custom" stays
    /// "custom".
    /// </summary>
    private static string MapLegacyPlanId(string id) => id switch
    {
        "performance" or "ranked" => "competitive",
        "quality" or "stream" => "balanced",
        "battery" => "battery",
        _ => id
    };

    /// <summary>
    /// Only the static constructor calls this, passing `_lastRun` itself, and `Save` serializes
    /// `_lastRun`, so the rewritten id and name are what reach the disk.
    /// </summary>
    private static void NormalizeLegacyPlan(OptimizeRun run)
    {
        var mappedId = MapLegacyPlanId(run.PlanId);
        var plan = All.FirstOrDefault(p => p.Id.Equals(mappedId, StringComparison.OrdinalIgnoreCase));
        // A run whose id maps to no current plan is left exactly as loaded.
        if (plan is null) return;
        // The id is compared ignoring case but the name exactly, so a plan renamed in `All` still
        // triggers a rewrite and a save.
        if (run.PlanId.Equals(plan.Id, StringComparison.OrdinalIgnoreCase) && run.PlanName.Equals(plan.Name, StringComparison.Ordinal))
            return;
        run.PlanId = plan.Id;
        run.PlanName = plan.Name;
        Save();
    }

    /// <summary>
    /// Null means there is nothing to undo and no original power plan on record.
    /// </summary>
    public static OptimizeRun? LastRun => _lastRun;
    private static OptimizeRun? _lastRun;

    /// <summary>
    /// This runs once, on first use of the class, and the saved file wins. The legacy run is
    /// migrated only when no file record could be loaded.
    /// </summary>
    static OptimizePlans()
    {
        _lastRun = Load();
        if (_lastRun is not null)
        {
            NormalizeLegacyPlan(_lastRun);
            return;
        }

        // 一次性迁移：老「快捷家园」run 落成可撤销的方案记录
        var legacy = QuickOptimize.LastRun;
        if (legacy is not null)
        {
            // If the legacy profile maps to no plan, its own id and name are kept as they are.
            var mappedId = MapLegacyPlanId(legacy.ProfileId);
            var plan = All.FirstOrDefault(p => p.Id.Equals(mappedId, StringComparison.OrdinalIgnoreCase));
            _lastRun = new OptimizeRun
            {
                PlanId = plan?.Id ?? legacy.ProfileId,
                PlanName = plan?.Name ?? legacy.ProfileName,
                Time = legacy.Time,
                TweakIds = legacy.TweakIds ?? [],
                OriginalPowerGuid = legacy.PreviousPowerGuid ?? "",
                OriginalPowerName = legacy.PreviousPowerName ?? ""
            };
            // The migrated record is saved before the legacy run is cleared, so on the next start
            // the file record is found first.
            Save();
            QuickOptimize.ClearLegacyRun();
        }
    }

    /// <summary>
    /// A null or unknown id matches nothing and returns `All[1]`.
    /// </summary>
    public static OptimizePlan Get(string? id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All[1]; // 默认「直播均衡」

    /// <summary>直接项在方案里的人话名称与作用描述（供详情菜单展示「往哪改 + 改什么」）</summary>
    public static (string name, string why) Describe(string id) => id switch
    {
        "gamebar"     => ("游戏录制与后台捕获", "该项仅用于旧备份恢复；新方案不再修改录制与捕获。"),
        "gametask"    => ("游戏任务调度", "MMCSS 游戏任务优先，线程排队更靠前。"),
        "throttle"    => ("系统响应与网络节流", "解除包限流，前台响应优先。"),
        "mouseaccel"  => ("鼠标加速", "去掉指针加速与阈值，甩枪更接近手部位移。"),
        "kbdqueue"    => ("键盘输入队列", "驱动缓冲 100 → 20；重启后生效。"),
        "mousequeue"  => ("鼠标输入队列", "驱动缓冲 100 → 20；重启后生效。"),
        "powerthrottle" => ("省电节流与快速启动", "关闭进程级省电节流；重启后生效。"),
        "uwpbg"       => ("后台 UWP 限制", "窗口不在前台时，后台应用不再占 CPU 与磁盘。"),
        "qos"         => ("QoS 预留带宽", "取消系统预留的 20% 带宽，联机与下载少一层限制。"),
        "accesskeys"  => ("误触快捷键", "关闭连按 Shift 粘滞键等热键，避免打断游戏。"),
        "menu"        => ("菜单展开延迟", "菜单与悬停提示不再等待 0.4 秒。"),
        "searchweb"   => ("搜索联网建议", "只关搜索框必应建议与 Cortana 联网，本地搜索照常。"),
        _             => ("系统项", "可逆的本地注册表项。")
    };

    /// <summary>逐项分析：区分「就是这个值」与「被改成别的值」，提前告诉用户一键会覆盖什么。</summary>
    public static OptimizeAnalysis Analyze(OptimizePlan plan)
    {
        // Ids with no spec are skipped and counted nowhere. A tweak counts as unreadable when Inspect
        // can read none of its values, as pending when any readable value is not the recommended
        // one, and otherwise as already set. Only readable tweaks with a value that is neither the
        // default nor the recommended one become conflicts.
        var specs = RegistryTweaks.Specs().ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        var conflictTitles = new List<string>();
        var already = 0;
        var pending = 0;
        var unreadable = 0;
        foreach (var id in plan.TweakIds)
        {
            if (!specs.TryGetValue(id, out var tweak)) continue;
            var anyReadable = false;
            var anyDrift = false;
            var anyConflict = false;
            foreach (var v in tweak.Values)
            {
                var (readable, isDefault, isRecommended) = RegistryTweaks.Inspect(v);
                if (!readable) continue;
                anyReadable = true;
                if (!isRecommended) anyDrift = true;
                if (!isDefault && !isRecommended) anyConflict = true;
            }
            // A tweak can be both pending and a conflict. With one recommended value and one that
            // is neither the default nor the recommended value, pending rises by 1 and its title
            // is listed.
            if (!anyReadable) unreadable++;
            else
            {
                if (anyDrift) pending++;
                else already++;
                if (anyConflict) conflictTitles.Add(tweak.Title);
            }
        }
        return new OptimizeAnalysis(conflictTitles.Count, already, pending, unreadable, [.. conflictTitles]);
    }

    public static QuickApplyResult Apply(OptimizePlan plan)
    {
        if (!Admin.IsElevated)
            return new QuickApplyResult { Ok = false, Message = "需要管理员权限才能执行方案。" };

        // Analysis runs before any write. Afterwards the values would already be the recommended
        // ones, and external changes could no longer be counted.
        var analysis = Analyze(plan);

        // 选了新方案时，上一方案独有的项先还原，避免残留叠加
        var last = _lastRun;
        var managed = WithoutCapture(plan.TweakIds);
        // These are the ids of the last run that are absent from the new plan. Going from
        // competitive to battery restores gametask, throttle, qos, kbdqueue, mousequeue and
        // powerthrottle, and leaves mouseaccel and uwpbg in place.
        var toRestore = last is null
            ? Array.Empty<string>()
            : last.TweakIds.Where(id => !Array.Exists(managed,
                m => m.Equals(id, StringComparison.OrdinalIgnoreCase))).ToArray();
        if (toRestore.Length > 0)
            RegistryTweaks.RestoreBackup(toRestore);

        // The backup is taken after the leftover tweaks are restored, so it sees the state after
        // that cleanup.
        RegistryTweaks.BackupAll();
        var specs = RegistryTweaks.Specs().ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        var applied = 0;
        var failed = 0;
        var failDetail = new List<string>();
        foreach (var id in managed)
        {
            // Ids with no spec are neither applied nor counted as failed.
            if (!specs.TryGetValue(id, out var tweak)) continue;
            var (ok, detail) = RegistryTweaks.Apply(tweak, false);
            if (ok) applied++; else { failed++; failDetail.Add(detail); }
        }

        // 电源：记下真正需要还原的目标；上一方案已记下的原始电源优先。
        var currentPower = Power.Active();
        // An original power plan already recorded by the previous run wins. Chaining plans
        // therefore keeps the plan that was active before any optimization.
        var origGuid = last?.OriginalPowerGuid ?? "";
        var origName = last?.OriginalPowerName ?? "";
        if (plan.UseProPlan)
        {
            // The current plan is taken as the original only when none is recorded yet.
            if (string.IsNullOrWhiteSpace(origGuid) && currentPower is not null)
            {
                origGuid = currentPower.Guid;
                origName = currentPower.Name;
            }

            var pro = QuickOptimize.FindProPlan();
            var proName = Power.PresetName(QuickOptimize.ProPlanKey());
            // When no pro plan exists, the preset file is imported and the new plan is activated.
            // Import or switch errors only add to `failDetail`; they do not raise `failed`.
            if (pro is null)
            {
                // 没有就地创建
                var importedGuid = Power.Import(Power.PresetFile(QuickOptimize.ProPlanKey()), proName, out var importError);
                if (importedGuid is null) failDetail.Add("电源方案：" + importError);
                else
                    if (!Power.SetActive(importedGuid, out var switchError)) failDetail.Add("电源计划：" + switchError);
            }
            else
            {
                if (!Power.SetActive(pro.Guid, out var switchError)) failDetail.Add("电源计划：" + switchError);
            }
        }
        else
        {
            // 离电 / 纯录制：旧的专业电源计划若还在，还一手
            if (!string.IsNullOrWhiteSpace(origGuid)
                && currentPower is not null
                && QuickOptimize.IsProPlan(currentPower)
                && !Power.SetActive(origGuid, out var restoreError))
                failDetail.Add("电源还原失败：" + restoreError);
        }

        // 若开了电源看门人：随方案切换目标，不然看门人还在盯着旧的
        var activeAfter = Power.Active();
        if (PowerLock.Enabled && activeAfter is not null)
            PowerLock.Retarget(activeAfter.Guid, activeAfter.Name);

        // The new record replaces the previous one. Its time is a local-time string, and it lists
        // only `managed` ids, including ones with no spec.
        _lastRun = new OptimizeRun
        {
            PlanId = plan.Id,
            PlanName = plan.Name,
            Time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            TweakIds = managed,
            OriginalPowerGuid = origGuid,
            OriginalPowerName = origName
        };
        Save();

        // The journal entry is written only when at least one tweak was applied. It is marked
        // medium risk when the analysis found external changes.
        if (applied > 0)
            ChangeJournal.Record("plan", plan.Id, $"方案 · {plan.Name}",
                $"执行 {applied} 项" + (failed > 0 ? $"，跳过 {failed} 项" : ""),
                analysis.HasConflicts ? "中" : "低", applied, backupAvailable: true);

        // Only the first failure detail is shown, whether or not anything was applied.
        var msg = applied == 0
            ? "方案没有写入任何项。" + (failDetail.Count > 0 ? " " + failDetail[0] : "")
            : $"已应用「{plan.Name}」{applied} 项" + (failed > 0 ? $"，{failed} 项跳过" : "") + "。";
        if (toRestore.Length > 0) msg += " 已清理上一方案独有的项。";

        if (plan.NeedsRestart && applied > 0) msg += " 重启后完整生效。";
        if (analysis.HasConflicts && applied > 0) msg += $" 发现 {analysis.Conflicts} 项外部改动，原值已留作回滚点。";
        if (applied > 0) msg += " 可在本页统一撤销。";
        if (failDetail.Count > 0) msg += " " + failDetail[0];

        // `Ok` depends only on applied tweaks, so a plan that applied tweaks but failed to switch
        // power still reports success.
        return new QuickApplyResult
        {
            Ok = applied > 0,
            Applied = applied,
            Failed = failed,
            NeedsRestart = plan.NeedsRestart,
            Conflicts = analysis.Conflicts,
            RollbackAvailable = applied > 0 && RegistryTweaks.HasBackup(managed),
            Message = msg
        };
    }

    /// <summary>
    /// The tweaks of the last run are restored from backup, the original power plan is reactivated
    /// if one is recorded, and then the record is dropped. `ok` is true even if the power restore
    /// fails.
    /// </summary>
    public static (bool ok, int restored, string message) Undo()
    {
        if (!Admin.IsElevated)
            return (false, 0, "需要管理员权限才能撤销。");

        var last = _lastRun;
        if (last is null) return (false, 0, "没有可撤销的优化方案。");

        var (restored, detail) = RegistryTweaks.RestoreBackup(last.TweakIds);
        var parts = new List<string> { detail };

        if (!string.IsNullOrWhiteSpace(last.OriginalPowerGuid))
        {
            if (Power.SetActive(last.OriginalPowerGuid, out var restoreError))
            {
                parts.Add($"电源已还原到「{last.OriginalPowerName}」");
                // 看门人也指回去，否则它会把刚还原的方案又切回去
                if (PowerLock.Enabled)
                    PowerLock.Retarget(last.OriginalPowerGuid, last.OriginalPowerName);
            }
            else parts.Add("电源还原失败：" + restoreError);
        }

        // Clearing both memory and the file makes a second `Undo` report that nothing is left to
        // undo.
        _lastRun = null;
        Delete();
        return (true, restored, string.Join("；", parts));
    }

    // ── 持久化 ──

    private static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", FileName);

    /// <summary>
    /// A missing, blank or unparseable file gives null. Capture ids are stripped here so old
    /// records cannot bring them back.
    /// </summary>
    private static OptimizeRun? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var json = File.ReadAllText(FilePath);
            if (string.IsNullOrWhiteSpace(json)) return null;
            var run = JsonSerializer.Deserialize<OptimizeRun>(json);
            if (run is not null)
                run.TweakIds = WithoutCapture(run.TweakIds);
            return run;
        }
        catch { return null; }
    }

    /// <summary>
    /// Errors are swallowed, so a failed write leaves memory and disk out of step without notice.
    /// </summary>
    private static void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_lastRun));
        }
        catch { }
    }

    private static void Delete()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }
}
