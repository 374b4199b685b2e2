namespace Obtetec.Core;

/// <summary>
/// One Windows system restore point as SystemBackup's PowerShell reply lists it (camelCase JSON:
/// sequenceNumber, description, creationTime as ISO 8601 text, type). A record, so the point a
/// create call returns equals the same point in the refreshed list and can be selected there.
/// </summary>
public sealed record RestorePointInfo
{
    public int SequenceNumber { get; set; }
    public string Description { get; set; } = "";
    public string CreationTime { get; set; } = "";
    public string Type { get; set; } = "";

    /// <summary>
    /// "#12 · 2024-05-01 14:30 · description"; a creation time that does not parse is shown as
    /// given.
    /// </summary>
    public string Display =>
        $"#{SequenceNumber} · {(DateTime.TryParse(CreationTime, out var at) ? at.ToString("yyyy-MM-dd HH:mm") : CreationTime)} · {Description}";
}
