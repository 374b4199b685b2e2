/*
 * Shared enumerations for crash severity and fix need, risk, update and shader-health status, and
 * boost tiers and drift kinds. Only DeepBoost98Tier numbers its members from 1, so its default
 * value 0 names no tier.
 */
using System.Net.Http;
using System.Text.Json;

namespace Obtetec.Core;

public enum CrashSeverity { Small, Medium, Large }
public enum RiskLevel { Low, Medium, High }
public enum DeepBoost98Tier { Light = 1, Deep = 2, Extreme = 3 }

public enum CrashFixNeed
{
    None,
    Watch,
    Recommended,
    Required
}

public enum AceImpact { None, Caution }

public enum UpdateCheckStatus { UpToDate, Available, Failed }
public enum ShaderHealthLevel
{
    Normal,
    Info,
    Warning,
    Abnormal,
    NotApplicable
}

public enum DeepBoost98DriftKind
{
    Reset,
    Overridden,
    Mixed,
    NewTarget,
    MissingTarget,
    Unreadable
}
