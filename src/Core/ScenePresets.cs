/*
 * Defines three fixed scene presets, each a named list of registry tweak ids, and runs them
 * through RegistryTweaks. Analyze only reads: it inspects each listed tweak's values and counts
 * tweaks as already applied, pending, conflicting or unreadable. Apply needs elevation, runs
 * Analyze, backs up all tweaks, applies each listed tweak, then builds a status message and writes
 * a journal entry if anything was written. Rollback restores the backed-up values for the preset's
 * ids.
 */
using Microsoft.Win32;

namespace Obtetec.Core;

public sealed record ScenePreset(string Id, string Name, string Short, string Description, string[] TweakIds, bool NeedsRestart)
{
    /// <summary>
    /// Example: "ranked" lists 6 ids and needs a restart, giving "6 项 · 重启后完整".
    /// </summary>
    public string CountText => TweakIds.Length + " 项" + (NeedsRestart ? " · 重启后完整" : " · 无需重启");
}

/// <summary>What a scene would do against the machine right now — read-only, for
/// the confirmation and for the results caption.</summary>
public sealed record SceneAnalysis(int Conflicts, int AlreadyApplied, int Pending, int Unreadable, string[] ConflictTitles)
{
    public bool HasConflicts => Conflicts > 0;
}

/// <summary>Fixed orchestrations over <see cref="RegistryTweaks.Specs"/> — each reuses the
/// tweak's own canon and honours the safety rails (conflict backup, readable skip).
/// Presets are a convenience; every result is individually visible.</summary>
public static class ScenePresets
{
    /// <summary>
    /// The id match ignores case; an unknown or null id falls back to All[0], the "ranked" preset.
    /// </summary>
    public static ScenePreset Get(string id) =>
        All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>Report what a preset would change/find, without writing or exporting.</summary>
    public static SceneAnalysis Analyze(ScenePreset preset)
    {
        Dictionary<string, RegistryTweak> byId = RegistryTweaks.Specs()
            .ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        var conflictTitles = new List<string>();
        int already = 0, pending = 0, unreadable = 0;
        foreach (string id in preset.TweakIds)
        {
            // Ids absent from Specs are skipped and counted nowhere, so the four counts can add up
            // to fewer than TweakIds.Length.
            if (!byId.TryGetValue(id, out RegistryTweak? tweak)) continue;
            bool tracked = false, allCanon = true, conflict = false;
            foreach (RegValue v in tweak.Values)
            {
                (bool readable, bool isDefault, bool canonical) = RegistryTweaks.Inspect(v);
                // Unreadable values are ignored, so the remaining readable values alone decide
                // whether the tweak is canonical.
                if (!readable) continue;
                tracked = true;
                if (!canonical) allCanon = false;
                // Example: with two readable values, one canonical and one at its default, the
                // tweak is pending but not a conflict; if that second value were neither default
                // nor canonical, it would be pending and a conflict.
                if (!isDefault && !canonical) conflict = true; // an external, non-canon value
            }
            // A tweak counts as unreadable only when none of its values could be read.
            if (!tracked) { unreadable++; continue; }
            if (allCanon) already++; else pending++;
            if (conflict) conflictTitles.Add(tweak.Title);
        }
        return new SceneAnalysis(conflictTitles.Count, already, pending, unreadable, conflictTitles.ToArray());
    }

    public static QuickApplyResult Apply(ScenePreset preset)
    {
        if (!Admin.IsElevated)
            return new QuickApplyResult { Ok = false, Message = "需要管理员权限才能执行场景预设。" };

        // Analyze first (read-only) so conflicts can be reported; the preset is an
        // explicit, deliberate batch, so it applies rather than blocking.
        SceneAnalysis analysis = Analyze(preset);
        // The backup runs before any write, so the restore point holds the values as they were
        // before this batch.
        RegistryTweaks.BackupAll();
        bool rollbackAvailable = RegistryTweaks.HasBackup(preset.TweakIds);

        Dictionary<string, RegistryTweak> byId = RegistryTweaks.Specs()
            .ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        int applied = 0, failed = 0;
        var issues = new List<string>();
        foreach (string id in preset.TweakIds)
        {
            // A missing id is counted as neither applied nor failed.
            if (!byId.TryGetValue(id, out RegistryTweak? tweak)) continue; // Id is ours; never user text
            (bool ok, string msg) = RegistryTweaks.Apply(tweak, false);
            if (ok) applied++; else { failed++; issues.Add(msg); }
        }

        string body = applied == 0
            ? "场景预设没有写入任何项。" + (issues.Count > 0 ? " " + issues[0] : "")
            : $"场景「{preset.Name}」已写入 {applied} 项" + (failed > 0 ? $"，{failed} 项跳过" : "") + "。";
        if (preset.NeedsRestart && applied > 0) body += " 输入队列/服务项需重启后完整生效。";
        // The conflict and rollback notes are added only when at least one tweak was written.
        if (analysis.HasConflicts && applied > 0)
            body += $" 发现 {analysis.Conflicts} 项外部改动，原值已留作回滚点。";
        if (applied > 0 && rollbackAvailable) body += " 本页可回滚本场景。";
        if (applied > 0)
            ChangeJournal.Record("scene", preset.Id, "场景 · " + preset.Name,
                $"执行 {applied} 项" + (failed > 0 ? $"，跳过 {failed} 项" : ""),
                analysis.HasConflicts ? "中" : "低", applied, true);
        return new QuickApplyResult
        {
            Ok = applied > 0,
            Applied = applied,
            Failed = failed,
            NeedsRestart = preset.NeedsRestart,
            Conflicts = analysis.Conflicts,
            RollbackAvailable = applied > 0 && rollbackAvailable,
            Message = body + (issues.Count > 0 ? " " + issues[0] : ""),
        };
    }

    /// <summary>
    /// Only the preset's own ids are restored from the backup taken in Apply.
    /// </summary>
    public static (int restored, string message) Rollback(ScenePreset preset) =>
        RegistryTweaks.RestoreBackup(preset.TweakIds);

    /// <summary>
    /// Order matters: the first entry is the fallback that Get returns.
    /// </summary>
    public static IReadOnlyList<ScenePreset> All { get; } = new[]
    {
        new ScenePreset(
            Id: "ranked",
            Name: "排位冲分",
            Short: "RANKED",
            Description: "压低输入链和网络排队，不动录制与后台捕获；不改电源方案。",
            TweakIds: new[] { "gametask", "throttle", "uwpbg", "mouseaccel", "kbdqueue", "mousequeue" },
            NeedsRestart: true),
        new ScenePreset(
            Id: "stream",
            Name: "直播开黑",
            Short: "STREAM",
            Description: "保留录制与捕获，只优化游戏调度、网络排队和误触。",
            TweakIds: new[] { "gametask", "throttle", "qos", "mouseaccel", "accesskeys" },
            NeedsRestart: false),
        new ScenePreset(
            Id: "battery",
            Name: "离电续航",
            Short: "BATTERY",
            Description: "关后台 UWP、菜单动画与联网建议，保留电源和游戏调度。",
            TweakIds: new[] { "uwpbg", "menu", "searchweb", "mouseaccel" },
            NeedsRestart: false),
    };
}
