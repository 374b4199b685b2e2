namespace Obtetec.Core;

/// <summary>
/// What Virt.Repair found before it turned virtualisation off, saved as virt-backup.json in the
/// data folder; Virt.Undo writes it back and then deletes the file.
/// </summary>
public sealed class VirtBackup
{
    /// <summary>One HKLM DWORD value as it was; Data is null when the value did not exist.</summary>
    public sealed record Value(string Key, string Name, int? Data);

    public DateTime SavedAt { get; set; } = DateTime.Now;
    /// <summary>bcdedit's hypervisorlaunchtype as it was; empty when it was not set.</summary>
    public string LaunchType { get; set; } = "";
    public List<Value> Values { get; set; } = [];
}
