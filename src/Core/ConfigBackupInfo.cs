using System.IO;
using System.Text.Json.Serialization;

namespace Obtetec.Core;

/// <summary>
/// The JSON manifest SystemBackup writes beside each Obtetec_Config_*.zip
/// (Obtetec_Backup_*.json) and reads back when listing backups. Display and DisplayTime are
/// derived and not stored.
/// </summary>
public sealed class ConfigBackupInfo
{
    /// <summary>Local time in the round-trip "o" format.</summary>
    public string CreatedAt { get; set; } = "";
    public string ZipPath { get; set; } = "";
    public string ManifestPath { get; set; } = "";
    /// <summary>SHA-256 of the finished zip, 64 uppercase hex characters.</summary>
    public string Sha256 { get; set; } = "";
    /// <summary>The restore point the backup belongs to; null when it was made without one.</summary>
    public int? RestorePointSequence { get; set; }
    public string RestorePointDescription { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string MachineName { get; set; } = "";

    /// <summary>CreatedAt as "yyyy-MM-dd HH:mm:ss"; text that does not parse is shown as stored.</summary>
    [JsonIgnore]
    public string DisplayTime =>
        DateTime.TryParse(CreatedAt, out var at) ? at.ToString("yyyy-MM-dd HH:mm:ss") : CreatedAt;

    /// <summary>"time · zip name", plus " · 还原点 #n" when tied to a restore point.</summary>
    [JsonIgnore]
    public string Display =>
        DisplayTime + " · " + Path.GetFileName(ZipPath)
        + (RestorePointSequence is int seq ? " · 还原点 #" + seq : "");
}
