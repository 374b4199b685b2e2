namespace Obtetec.Core;

/// <summary>
/// One system change the program made, as ChangeJournal stores it.
/// </summary>
public sealed class ChangeJournalEntry
{
    public DateTime At { get; set; }
    public string Kind { get; set; } = "";
    public string Id { get; set; } = "";
    public string Title { get; set; } = "";
    public string Action { get; set; } = "";
    public string Risk { get; set; } = "";
    public int Count { get; set; }
    public bool BackupAvailable { get; set; }

    /// <summary>Risk level and item count, e.g. "风险 中 · 3 项".</summary>
    public string MetaText => $"风险 {Risk} · {Count} 项";

    /// <summary>What was done and whether it can be rolled back.</summary>
    public string Detail => $"{Title}：{Action}" + (BackupAvailable ? "（可回滚）" : "");
}
