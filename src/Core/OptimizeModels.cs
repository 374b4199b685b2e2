/*
 * These are data shapes for optimization plans, a record of an applied run with the power-plan
 * details needed to restore it, and the result of analysing a plan.
 */
using System;

namespace Obtetec.Core;

public sealed record OptimizePlan(
    string Id,
    string Name,
    string Short,
    string Description,
    string[] TweakIds,
    bool UseProPlan,
    bool NeedsRestart,
    string Kind,
    bool IsDefault)
{
    /// <summary>
    /// Builds the count label. For example, 3 tweak IDs with NeedsRestart true give "3 项 · 需重启",
    /// and the suffix is left out when NeedsRestart is false.
    /// </summary>
    public string CountText => $"{TweakIds.Length} 项{(NeedsRestart ? " · 需重启" : "")}";
}

public sealed class OptimizeRun
{
    public string PlanId { get; set; } = "";
    public string PlanName { get; set; } = "";
    public string Time { get; set; } = "";
    public string[] TweakIds { get; set; } = Array.Empty<string>();
    public string OriginalPowerGuid { get; set; } = "";
    public string OriginalPowerName { get; set; } = "";
}

public sealed record OptimizeAnalysis(
    int Conflicts,
    int AlreadyApplied,
    int Pending,
    int Unreadable,
    string[] ConflictTitles)
{
    public bool HasConflicts => Conflicts > 0;
}
