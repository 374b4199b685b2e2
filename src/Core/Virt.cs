using System.IO;
using System.Management;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// 虚拟化冲突：Hyper-V、VBS、HVCI（内存完整性）与 Credential Guard。Detect only reads. Repair turns
/// them off through bcdedit (hypervisorlaunchtype off) and the DeviceGuard / Lsa registry values,
/// after saving what it found to virt-backup.json in the data folder; Undo writes that back. Both
/// take effect after a restart.
/// </summary>
public static class Virt
{
    private const string DeviceGuardKey = @"SYSTEM\CurrentControlSet\Control\DeviceGuard";
    private const string HvciKey = DeviceGuardKey + @"\Scenarios\HypervisorEnforcedCodeIntegrity";
    private const string LsaKey = @"SYSTEM\CurrentControlSet\Control\Lsa";

    /// <summary>The HKLM DWORD values Repair sets to 0: VBS, HVCI and Credential Guard.</summary>
    private static readonly (string Key, string Name)[] Switches =
    {
        (DeviceGuardKey, "EnableVirtualizationBasedSecurity"),
        (HvciKey, "Enabled"),
        (LsaKey, "LsaCfgFlags"),
    };

    /// <summary>Windows optional features read into VirtState, in its field order.</summary>
    private static readonly string[] Features =
        { "VirtualMachinePlatform", "HypervisorPlatform", "Microsoft-Hyper-V-All", "Containers-DisposableClientVM" };

    private static string BackupPath => Path.Combine(AppPaths.Root, "virt-backup.json");

    /// <summary>True while a repair can be undone (its backup file exists).</summary>
    public static bool HasBackup => File.Exists(BackupPath);

    /// <summary>
    /// Reads the current state; it never throws. A probe that fails leaves its field at the
    /// "unknown" value VirtState documents: bcdedit needs elevation, so without it HvLaunchType
    /// stays empty, and a launch type that is not set reads as "Off". The optional features read
    /// "Absent" when this edition lacks them and "unknown" when WMI could not be asked. The
    /// experimental probe adds the hardware readiness (CpuVirt, KernelDmaAvailable), which is
    /// inferred rather than read and stays null without it.
    /// </summary>
    public static VirtState Detect(bool allowExperimentalProbe = true)
    {
        var s = new VirtState();
        var raw = new StringBuilder();
        s.BoardName = (ReadString(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardManufacturer") + " " +
                       ReadString(@"HARDWARE\DESCRIPTION\System\BIOS", "BaseBoardProduct")).Trim();

        try
        {
            using var searcher = new ManagementObjectSearcher(@"root\Microsoft\Windows\DeviceGuard", "SELECT * FROM Win32_DeviceGuard");
            using var found = searcher.Get();
            foreach (ManagementObject mo in found)
            {
                using (mo)
                {
                    s.VbsStatus = Convert.ToInt32(mo["VirtualizationBasedSecurityStatus"] ?? -1);
                    // SecurityServicesRunning: 1 = Credential Guard, 2 = HVCI.
                    var running = mo["SecurityServicesRunning"] as uint[] ?? [];
                    s.HvciRunning = running.Contains(2u);
                    s.CredentialGuardRunning = running.Contains(1u);
                    // AvailableSecurityProperties: 3 = DMA protection.
                    if (allowExperimentalProbe)
                        s.KernelDmaAvailable = (mo["AvailableSecurityProperties"] as uint[] ?? []).Contains(3u);
                }
            }
        }
        catch (Exception e) { raw.AppendLine("DeviceGuard: " + e.Message); }

        s.HvciFlag = ReadDword(HvciKey, "Enabled");
        s.CredentialGuardFlag = ReadDword(LsaKey, "LsaCfgFlags");
        // LsaCfgFlags 1 is Credential Guard with UEFI lock; a locked setting ignores the registry.
        s.UefiLock = ReadDword(DeviceGuardKey, "Locked") == 1 || ReadDword(HvciKey, "Locked") == 1 || s.CredentialGuardFlag == 1;

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT HypervisorPresent FROM Win32_ComputerSystem");
            using var found = searcher.Get();
            foreach (ManagementObject mo in found)
                using (mo) s.HypervisorRunning = mo["HypervisorPresent"] as bool?;
        }
        catch (Exception e) { raw.AppendLine("ComputerSystem: " + e.Message); }

        var (bcdOk, launch, bcdText) = ReadLaunchType();
        s.HvLaunchType = bcdOk ? (launch.Length > 0 ? launch : "Off") : "";
        if (!bcdOk) raw.AppendLine("bcdedit: " + bcdText.Trim());

        var states = Features.ToDictionary(f => f, _ => "unknown");
        try
        {
            var where = string.Join(" OR ", Features.Select(f => $"Name='{f}'"));
            using var searcher = new ManagementObjectSearcher("SELECT Name, InstallState FROM Win32_OptionalFeature WHERE " + where);
            using var found = searcher.Get();
            var read = new Dictionary<string, string>();
            foreach (ManagementObject mo in found)
            {
                using (mo)
                {
                    // InstallState: 1 enabled, 2 disabled, 3 absent, anything else unknown.
                    read[(string)mo["Name"]] = Convert.ToInt32(mo["InstallState"]) switch
                    {
                        1 => "Enabled",
                        2 => "Disabled",
                        3 => "Absent",
                        _ => "unknown"
                    };
                }
            }
            // A feature this edition does not list at all is absent.
            foreach (var f in Features) states[f] = read.GetValueOrDefault(f, "Absent");
        }
        catch (Exception e) { raw.AppendLine("OptionalFeature: " + e.Message); }
        s.VmpFeature = states[Features[0]];
        s.HvpFeature = states[Features[1]];
        s.HyperVFeature = states[Features[2]];
        s.SandboxFeature = states[Features[3]];

        if (allowExperimentalProbe)
        {
            try
            {
                // The firmware flag reads false while a hypervisor runs, so a running one counts.
                using var searcher = new ManagementObjectSearcher("SELECT VirtualizationFirmwareEnabled FROM Win32_Processor");
                using var found = searcher.Get();
                foreach (ManagementObject mo in found)
                    using (mo) s.CpuVirt = (mo["VirtualizationFirmwareEnabled"] as bool? ?? false) || s.HypervisorRunning == true;
            }
            catch (Exception e) { raw.AppendLine("Processor: " + e.Message); }
        }

        s.Raw = raw.ToString();
        return s;
    }

    /// <summary>
    /// Turns the hypervisor, VBS, HVCI and Credential Guard off. Needs elevation and a readable
    /// boot configuration. The settings found are saved first, and only when no backup exists
    /// yet, so a second repair keeps the original state for Undo; nothing is written when that
    /// save fails.
    /// </summary>
    public static bool Repair(out string message)
    {
        if (!Admin.IsElevated)
        {
            message = "关闭虚拟化需要管理员权限";
            return false;
        }
        var (ok, launch, text) = ReadLaunchType();
        if (!ok)
        {
            message = "读不到启动配置（bcdedit），未做任何修改：" + text.Trim();
            return false;
        }
        try
        {
            if (!HasBackup)
                SaveBackup(new VirtBackup
                {
                    LaunchType = launch,
                    Values = Switches.Select(x => new VirtBackup.Value(x.Key, x.Name, ReadDword(x.Key, x.Name))).ToList()
                });
        }
        catch (Exception e)
        {
            message = "备份失败，未做任何修改：" + e.Message;
            return false;
        }

        var (code, output) = Shell.Run("bcdedit.exe", "/set hypervisorlaunchtype off", 30000);
        if (code != 0)
        {
            message = "bcdedit 执行失败：" + output.Trim();
            return false;
        }
        try
        {
            foreach (var (key, name) in Switches) WriteDword(key, name, 0);
        }
        catch (Exception e)
        {
            message = "Hyper-V 已设为不启动，但注册表写入失败：" + e.Message;
            return false;
        }
        ChangeJournal.Record("virt", "virt-off", "虚拟化修复", "关闭 Hyper-V / VBS / HVCI", "高", Switches.Length + 1, true);
        message = "已关闭 Hyper-V / VBS / HVCI，重启后生效；可随时撤销。";
        return true;
    }

    /// <summary>
    /// Puts back what the backup holds: the launch type (removed again when it was not set) and
    /// each registry value (deleted when it did not exist). The backup is deleted only after all
    /// of it was written.
    /// </summary>
    public static bool Undo(out string message)
    {
        if (!Admin.IsElevated)
        {
            message = "撤销需要管理员权限";
            return false;
        }
        var backup = LoadBackup();
        if (backup is null)
        {
            message = "没有可撤销的备份";
            return false;
        }
        var (code, output) = backup.LaunchType.Length > 0
            ? Shell.Run("bcdedit.exe", "/set hypervisorlaunchtype " + backup.LaunchType, 30000)
            : Shell.Run("bcdedit.exe", "/deletevalue hypervisorlaunchtype", 30000);
        if (code != 0)
        {
            message = "bcdedit 执行失败：" + output.Trim();
            return false;
        }
        try
        {
            foreach (var v in backup.Values)
            {
                if (v.Data is int data) WriteDword(v.Key, v.Name, data);
                else
                {
                    using var k = Registry.LocalMachine.OpenSubKey(v.Key, writable: true);
                    k?.DeleteValue(v.Name, throwOnMissingValue: false);
                }
            }
            File.Delete(BackupPath);
        }
        catch (Exception e)
        {
            message = "还原未完成：" + e.Message;
            return false;
        }
        ChangeJournal.Record("virt", "virt-off", "虚拟化修复", "撤销，恢复原设置", "高", backup.Values.Count + 1);
        message = "已恢复修复前的虚拟化设置，重启后生效。";
        return true;
    }

    /// <summary>Writes the backup file, replacing any earlier one; IO errors are thrown.</summary>
    public static void SaveBackup(VirtBackup backup)
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(BackupPath, JsonSerializer.Serialize(backup, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The saved backup; null when there is none or it cannot be read.</summary>
    public static VirtBackup? LoadBackup()
    {
        try
        {
            return File.Exists(BackupPath) ? JsonSerializer.Deserialize<VirtBackup>(File.ReadAllText(BackupPath)) : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// hypervisorlaunchtype of the running boot entry; ok is false when bcdedit failed (it needs
    /// elevation), and value is empty when the entry has no launch type.
    /// </summary>
    private static (bool ok, string value, string output) ReadLaunchType()
    {
        var (code, output) = Shell.Run("bcdedit.exe", "/enum {current}", 15000);
        if (code != 0) return (false, "", output);
        var m = Regex.Match(output, @"^\s*hypervisorlaunchtype\s+(\S+)", RegexOptions.Multiline | RegexOptions.IgnoreCase);
        return (true, m.Success ? m.Groups[1].Value : "", output);
    }

    private static int? ReadDword(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key, writable: false);
            return k?.GetValue(name) is int i ? i : null;
        }
        catch { return null; }
    }

    private static string ReadString(string key, string name)
    {
        try
        {
            using var k = Registry.LocalMachine.OpenSubKey(key, writable: false);
            return k?.GetValue(name) as string ?? "";
        }
        catch { return ""; }
    }

    private static void WriteDword(string key, string name, int value)
    {
        using var k = Registry.LocalMachine.CreateSubKey(key, writable: true);
        k.SetValue(name, value, RegistryValueKind.DWord);
    }
}
