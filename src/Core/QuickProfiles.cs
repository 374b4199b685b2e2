/*
 * Data types for one-click profiles that bundle several tweak ids and a power-plan flag into one
 * unit, a record of a profile run, and the outcome of applying a profile. They hold values only
 * and contain no apply logic.
 */
using System.Text.Json;

namespace Obtetec.Core;

// 一键方案：把多个调校项组合成一个可整体应用的方案。
public sealed class QuickProfile
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";      // 用户看到的名字（写人话）
    public string Short { get; init; } = "";     // 一句话用途
    public string Description { get; init; } = ""; // 详细说明（帮助）
    public string[] TweakIds { get; init; } = Array.Empty<string>();
    public bool UseProPlan { get; init; }
    public bool NeedsRestart { get; init; }
    /// <summary>
    /// UI label, e.g. three tweaks with NeedsRestart gives "3 项 · 需重启".
    /// </summary>
    public string CountText => TweakIds.Length + " 项" + (NeedsRestart ? " · 需重启" : "");
}

/// <summary>
/// Record of one run: which profile, when, which tweak ids, and the power plan GUID and name stored
/// as the previous plan.
/// </summary>
public sealed class QuickRun
{
    public string ProfileId { get; set; } = "";
    public string ProfileName { get; set; } = "";
    public string Time { get; set; } = "";
    public string PreviousPowerGuid { get; set; } = "";
    public string PreviousPowerName { get; set; } = "";
    public string[] TweakIds { get; set; } = Array.Empty<string>();
}

/// <summary>
/// Outcome of applying a profile, with counts of applied, failed and conflicting tweaks.
/// </summary>
public sealed class QuickApplyResult
{
    public bool Ok { get; init; }
    public int Applied { get; init; }
    public int Failed { get; init; }
    public bool NeedsRestart { get; init; }
    public int Conflicts { get; init; }
    public string Message { get; init; } = "";
    public bool RollbackAvailable { get; init; }
}
