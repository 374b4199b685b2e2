/*
 * Defines the crash-scan data model: CrashEvent holds one event's classification fields plus
 * derived display strings, and CrashReport turns a list of events into counts, headline text and a
 * plain-text export. Both classes only format and count what callers fill in; severity, fix need,
 * confidence and attribution are set elsewhere. CrashReport expects Events newest first, because
 * Last takes the first element. Confidence is compared against the literal strings 高 and 中, so
 * Correlated and Tone depend on callers using exactly those values.
 */
using System.Text.RegularExpressions;

namespace Obtetec.Core;

/// <summary>一次崩溃/异常事件。</summary>
public sealed class CrashEvent
{
    /// <summary>事件时间。</summary>
    public DateTime At { get; set; }

    /// <summary>事件类型，如 Application Error / .NET Runtime / WER / Display TDR。</summary>
    public string Kind { get; set; } = "";

    /// <summary>出问题的程序名（尽量解析真实二进制）。</summary>
    public string App { get; set; } = "";

    /// <summary>事件 ID。</summary>
    public string EventId { get; set; } = "";

    /// <summary>原始消息片段（已截断）。</summary>
    public string Message { get; set; } = "";

    /// <summary>是否显卡 TDR / 驱动重置。</summary>
    public bool IsTdr { get; set; }

    /// <summary>是否属于 OBTETEC 自身进程。</summary>
    public bool IsObtetec { get; set; }

    /// <summary>归因：可能是什么导致。</summary>
    public string Suspect { get; set; } = "";

    /// <summary>置信度：高 / 中 / 低。</summary>
    public string Confidence { get; set; } = "低";

    /// <summary>严重等级：小问题 / 中等问题 / 大问题。</summary>
    public CrashSeverity Severity { get; set; } = CrashSeverity.Small;

    /// <summary>修复判断：必须修复 / 建议修复 / 先观察 / 无需修复。</summary>
    public CrashFixNeed FixNeed { get; set; } = CrashFixNeed.Watch;

    /// <summary>判断理由（为什么不是大问题也不是完全无视）。</summary>
    public string AssessmentReason { get; set; } = "";

    /// <summary>针对这条事件更具体的建议。</summary>
    public string Advice { get; set; } = "";

    /// <summary>相邻时间内的佐证线索，如 Obtetec 路径命中、WER 归因。</summary>
    public string Evidence { get; set; } = "";

    /// <summary>时间文本。</summary>
    public string TimeText => At.ToString("MM-dd HH:mm:ss");

    /// <summary>来源 + 事件号。</summary>
    public string SourceText => Kind + (EventId.Length > 0 ? " · " + EventId : "");

    /// <summary>置信度文本。</summary>
    public string ConfidenceText => Confidence + "置信";

    /// <summary>严重等级文本。</summary>
    public string SeverityText => Severity switch
    {
        CrashSeverity.Large => "大问题",
        CrashSeverity.Medium => "中等问题",
        _ => "小问题"
    };

    /// <summary>修复判断文本。</summary>
    public string FixText => FixNeed switch
    {
        CrashFixNeed.Required => "必须修复",
        CrashFixNeed.Recommended => "建议修复",
        CrashFixNeed.Watch => "先观察",
        _ => "无需修复"
    };

    /// <summary>语气：bad / warn / neutral。</summary>
    public string Tone =>
        Confidence == "高" ? "bad" :
        Confidence == "中" ? "warn" : "neutral";

    /// <summary>消息短文本（去多余空白）。</summary>
    public string MessageShort
    {
        get
        {
            // Collapses every whitespace run, newlines included, to a single space and treats a
            // null Message as empty.
            string m = Regex.Replace(Message ?? "", @"\s+", " ").Trim();
            // Keeps the first 150 characters and adds an ellipsis, so the result is at most 151
            // characters long.
            return m.Length > 150 ? m[..150] + "…" : m;
        }
    }
}

/// <summary>崩溃扫描结果。</summary>
public sealed class CrashReport
{
    /// <summary>扫描起始时间。</summary>
    public DateTime Since { get; set; }

    /// <summary>生成时间。</summary>
    public DateTime At { get; set; } = DateTime.Now;

    /// <summary>事件列表（按时间倒序）。</summary>
    public List<CrashEvent> Events { get; set; } = new();

    /// <summary>事件总数。</summary>
    public int Total => Events.Count;

    /// <summary>有归因线索（高/中置信）的数量。</summary>
    public int Correlated => Events.Count(e => e.Confidence is "高" or "中");

    /// <summary>TDR 数量。</summary>
    public int Tdr => Events.Count(e => e.IsTdr);

    /// <summary>大问题数量。</summary>
    public int BigIssues => Events.Count(e => e.Severity == CrashSeverity.Large);

    /// <summary>需要处理的问题数量（必须修复 + 建议修复）。</summary>
    public int NeedFix => Events.Count(e => e.FixNeed is CrashFixNeed.Required or CrashFixNeed.Recommended);

    /// <summary>先观察数量。</summary>
    public int Observe => Events.Count(e => e.FixNeed == CrashFixNeed.Watch);

    /// <summary>无需修复数量。</summary>
    public int NoFix => Events.Count(e => e.FixNeed == CrashFixNeed.None);

    /// <summary>最近一次事件。</summary>
    public CrashEvent? Last => Events.FirstOrDefault();

    /// <summary>卡片标题。</summary>
    public string Headline =>
        Total == 0
            ? "最近没有发现崩溃事件"
            : $"最近 {Total} 起崩溃/异常，{Correlated} 起找到时间相邻线索；{BigIssues} 起大问题，{NeedFix} 起需要处理";

    /// <summary>卡片判断汇总。</summary>
    public string VerdictSummary => $"大问题 {BigIssues} · 需处理 {NeedFix} · 先观察 {Observe} · 无需修复 {NoFix}";

    /// <summary>最近事件文本。</summary>
    public string LastText => Last == null ? "—" : Last.TimeText + " · " + Last.App;

    /// <summary>导出文本（自由复制）。</summary>
    public string ToText()
    {
        // Builds the export as a fixed header (generation time, scan start, verdict summary)
        // followed by one block per event.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("OBTETEC 崩溃归因报告");
        sb.AppendLine("生成时间：" + At.ToString("yyyy-MM-dd HH:mm:ss"));
        // The scan start is shown without a year, as month-day hour:minute.
        sb.AppendLine("扫描范围：" + Since.ToString("MM-dd HH:mm") + " 至今");
        sb.AppendLine("判断口径：稳定性优先；蓝屏/意外关机/TDR/驱动崩溃按大问题处理。");
        sb.AppendLine("说明：只做事件级关联，不解析 minidump；没有线索不等于没有问题。");
        sb.AppendLine("判断汇总：" + VerdictSummary);
        sb.AppendLine();

        // With no events, the header is followed by a single fixed line and nothing else.
        if (Events.Count == 0) {
            sb.AppendLine("未发现应用程序错误、.NET 异常、WER 或显卡 TDR 记录。");
            return sb.ToString();
        }

        // Events are written in list order; an empty reason, advice or suspect is replaced by
        // placeholder text, while empty evidence and message lines are left out.
        foreach (var e in Events) {
            sb.AppendLine($"[{e.TimeText}] {e.App} · {e.SourceText}");
            sb.AppendLine($"  判断：{e.SeverityText} · {e.FixText}");
            sb.AppendLine($"  理由：{(string.IsNullOrWhiteSpace(e.AssessmentReason) ? "未评估" : e.AssessmentReason)}");
            sb.AppendLine($"  建议：{(string.IsNullOrWhiteSpace(e.Advice) ? "暂无" : e.Advice)}");
            sb.AppendLine($"  归因：{(string.IsNullOrWhiteSpace(e.Suspect) ? "未找到相邻线索" : e.Suspect)}（{e.Confidence}置信）");
            if (!string.IsNullOrWhiteSpace(e.Evidence))
                sb.AppendLine("  证据：" + e.Evidence);
            // MessageShort is used so that long messages appear as at most 150 characters plus an
            // ellipsis.
            if (!string.IsNullOrWhiteSpace(e.MessageShort))
                sb.AppendLine("  原始：" + e.MessageShort);
            sb.AppendLine();
        }

        return sb.ToString();
    }
}
