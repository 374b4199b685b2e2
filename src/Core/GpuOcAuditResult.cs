namespace Obtetec.Core;

/// <summary>
/// The catalogue's self-check (GpuOcProfileCatalog.AuditAll): how many profiles it holds and every
/// rule a profile breaks. Summary is the one line the library window shows.
/// </summary>
public sealed class GpuOcAuditResult
{
    public int Total { get; set; }
    public List<string> Issues { get; } = new();

    public string Summary => Issues.Count == 0
        ? $"方案库 {Total} 条，自检通过"
        : $"方案库 {Total} 条，自检发现 {Issues.Count} 个问题";
}
