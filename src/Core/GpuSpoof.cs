using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// 显卡伪装：列出本机显示适配器及其当前显示名。List only reads; it never throws and gives an
/// empty list where WMI or the registry cannot be read. Apply renames one adapter by writing its
/// device FriendlyName and its driver's DriverDesc (the name games and the pages read), after
/// backing both up; List tells a renamed adapter by that backup, and Restore puts back exactly
/// the FriendlyName and DriverDesc Apply found.
/// </summary>
public static class GpuSpoof
{
    private const string DisplayClass = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}";

    /// <summary>Raised after an adapter's shown name changed, so pages showing it read List again.</summary>
    public static event Action? Changed;

    /// <summary>
    /// The present display adapters (WMI Win32_VideoController) with their registry names: Name is
    /// the driver's DriverDesc, LiveName the name the device shows (FriendlyName, else DeviceDesc),
    /// HardwareName the adapter string the driver reads from the card. An adapter counts as
    /// spoofed while a backup of its instance exists. The adapter with the most memory is the primary
    /// one and comes first; the rest keep WMI's order.
    /// </summary>
    public static List<GpuAdapter> List()
    {
        var list = new List<GpuAdapter>();
        var backups = LoadBackups();
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT Name, PNPDeviceID, AdapterCompatibility, AdapterRAM FROM Win32_VideoController");
            using var found = searcher.Get();
            foreach (ManagementObject mo in found)
            {
                using (mo)
                {
                    var id = mo["PNPDeviceID"] as string ?? "";
                    var wmiName = (mo["Name"] as string ?? "").Trim();
                    using var device = string.IsNullOrEmpty(id) ? null : Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + id);
                    var driver = device?.GetValue("Driver") as string ?? "";
                    var slash = driver.LastIndexOf('\\');
                    var classKey = slash >= 0 ? DisplayClass + driver[slash..] : "";
                    using var cls = classKey.Length > 0 ? Registry.LocalMachine.OpenSubKey(classKey) : null;

                    var name = (cls?.GetValue("DriverDesc") as string)?.Trim();
                    if (string.IsNullOrEmpty(name)) name = wmiName;
                    var live = (device?.GetValue("FriendlyName") as string)?.Trim();
                    // DeviceDesc may carry its INF source: "@oem3.inf,%dev%;NVIDIA GeForce RTX 4090".
                    if (string.IsNullOrEmpty(live)) live = (device?.GetValue("DeviceDesc") as string ?? "").Split(';')[^1].Trim();
                    if (string.IsNullOrEmpty(live)) live = name;
                    long memory = Bytes(cls?.GetValue("HardwareInformation.qwMemorySize") ?? cls?.GetValue("HardwareInformation.MemorySize"));
                    if (memory <= 0) memory = Convert.ToInt64(mo["AdapterRAM"] ?? 0L);

                    list.Add(new GpuAdapter
                    {
                        Name = name,
                        LiveName = live,
                        HardwareName = Text(cls?.GetValue("HardwareInformation.AdapterString")),
                        Spoofed = backups.Any(b => SameInstance(b, id)),
                        InstanceId = id,
                        DeviceKey = classKey,
                        Vendor = Vendor(id, mo["AdapterCompatibility"] as string ?? ""),
                        MemoryMb = memory / (1024 * 1024),
                    });
                }
            }
        }
        catch { }
        var primary = list.Where(a => a.MemoryMb > 0).MaxBy(a => a.MemoryMb);
        if (primary != null)
        {
            primary.IsPrimary = true;
            list.Remove(primary);
            list.Insert(0, primary);
        }
        return list;
    }

    /// <summary>
    /// Makes name the adapter's shown name by writing its device FriendlyName and, under its class
    /// key, its DriverDesc. A backup of the instance's DeviceDesc, FriendlyName and class-key
    /// DriverDesc is saved first, and nothing is written when that fails. Raises Changed on
    /// success. FriendlyName goes through SetupAPI, as the device's Enum key itself is writable
    /// only by SYSTEM.
    /// </summary>
    public static bool Apply(GpuAdapter adapter, string name, out string message)
    {
        name = name.Trim();
        if (name.Length == 0) { message = "请先填写新的显示名。"; return false; }
        if (string.IsNullOrEmpty(adapter.InstanceId)) { message = "读不到这块显卡的设备实例路径，无法伪装。"; return false; }
        try
        {
            using (var device = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\" + adapter.InstanceId))
            using (var cls = string.IsNullOrEmpty(adapter.DeviceKey) ? null : Registry.LocalMachine.OpenSubKey(adapter.DeviceKey))
            {
                SaveBackup(new GpuBackup
                {
                    InstanceId = adapter.InstanceId,
                    DeviceDesc = device?.GetValue("DeviceDesc") as string,
                    FriendlyName = device?.GetValue("FriendlyName") as string,
                    ClassKey = adapter.DeviceKey,
                    DriverDesc = cls?.GetValue("DriverDesc") as string,
                    AppliedName = name,
                    OriginalName = adapter.LiveName,
                    Time = DateTime.Now,
                });
            }
            SetFriendlyName(adapter.InstanceId, name);
            SetDriverDesc(adapter.DeviceKey, name);
        }
        catch (Exception ex)
        {
            message = "伪装失败：" + ex.Message;
            return false;
        }
        Changed?.Invoke();
        message = "已把显示名改为「" + name + "」，原名已备份，可随时还原。";
        return true;
    }

    /// <summary>
    /// Writes back the FriendlyName and the class key's DriverDesc the instance's backup holds
    /// (deleting either where the device had none), then drops that backup and raises Changed.
    /// False, with nothing written, when the instance has no backup.
    /// </summary>
    public static bool Restore(string instanceId, out string message)
    {
        var backup = Backup(instanceId);
        if (backup == null) { message = "这块显卡没有伪装备份，无需还原。"; return false; }
        try
        {
            SetFriendlyName(instanceId, backup.FriendlyName);
            SetDriverDesc(backup.ClassKey, backup.DriverDesc);
            var all = LoadBackups();
            all.RemoveAll(b => SameInstance(b, instanceId));
            WriteBackups(all);
        }
        catch (Exception ex)
        {
            message = "还原失败：" + ex.Message;
            return false;
        }
        Changed?.Invoke();
        message = "已还原为「" + backup.OriginalName + "」。";
        return true;
    }

    private static string BackupFile => Path.Combine(AppPaths.Root, "gpu-spoof-backup.json");

    /// <summary>The saved backup of one device instance (matched case-insensitively), else null.</summary>
    public static GpuBackup? Backup(string instanceId) => LoadBackups().FirstOrDefault(b => SameInstance(b, instanceId));

    /// <summary>
    /// Stores backup for its instance. An instance that already has one keeps its first original
    /// values, so renaming twice still restores the real name; only AppliedName and Time move on.
    /// Throws when the file cannot be written.
    /// </summary>
    public static void SaveBackup(GpuBackup backup)
    {
        var all = LoadBackups();
        var kept = all.FirstOrDefault(b => SameInstance(b, backup.InstanceId));
        if (kept == null) all.Add(backup);
        else
        {
            kept.AppliedName = backup.AppliedName;
            kept.Time = backup.Time;
        }
        WriteBackups(all);
    }

    private static bool SameInstance(GpuBackup b, string instanceId) => string.Equals(b.InstanceId, instanceId, StringComparison.OrdinalIgnoreCase);

    /// <summary>A missing or unreadable file reads as no backups.</summary>
    private static List<GpuBackup> LoadBackups()
    {
        try { return File.Exists(BackupFile) ? JsonSerializer.Deserialize<List<GpuBackup>>(File.ReadAllText(BackupFile)) ?? [] : []; }
        catch { return []; }
    }

    private static void WriteBackups(List<GpuBackup> all)
    {
        Directory.CreateDirectory(AppPaths.Root);
        File.WriteAllText(BackupFile, JsonSerializer.Serialize(all, new JsonSerializerOptions { WriteIndented = true }));
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct SP_DEVINFO_DATA
    {
        public int cbSize;
        public Guid ClassGuid;
        public int DevInst;
        public IntPtr Reserved;
    }

    private const int SPDRP_FRIENDLYNAME = 0x0C;

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern IntPtr SetupDiCreateDeviceInfoList(IntPtr classGuid, IntPtr hwndParent);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiOpenDeviceInfo(IntPtr set, string instanceId, IntPtr hwndParent, int flags, ref SP_DEVINFO_DATA data);

    [DllImport("setupapi.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetupDiSetDeviceRegistryProperty(IntPtr set, ref SP_DEVINFO_DATA data, int property, byte[]? buffer, int size);

    [DllImport("setupapi.dll", SetLastError = true)]
    private static extern bool SetupDiDestroyDeviceInfoList(IntPtr set);

    /// <summary>Sets the device's FriendlyName, or deletes it when name is null. Throws on failure.</summary>
    private static void SetFriendlyName(string instanceId, string? name)
    {
        var set = SetupDiCreateDeviceInfoList(IntPtr.Zero, IntPtr.Zero);
        if (set == new IntPtr(-1)) throw new System.ComponentModel.Win32Exception();
        try
        {
            var data = new SP_DEVINFO_DATA { cbSize = Marshal.SizeOf<SP_DEVINFO_DATA>() };
            if (!SetupDiOpenDeviceInfo(set, instanceId, IntPtr.Zero, 0, ref data))
                throw new System.ComponentModel.Win32Exception();
            var bytes = name == null ? null : Encoding.Unicode.GetBytes(name + "\0");
            if (!SetupDiSetDeviceRegistryProperty(set, ref data, SPDRP_FRIENDLYNAME, bytes, bytes?.Length ?? 0))
                throw new System.ComponentModel.Win32Exception();
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// Sets DriverDesc under the adapter's class key, or deletes it when name is null; an adapter
    /// without a known class key has none to write. Throws on failure.
    /// </summary>
    private static void SetDriverDesc(string? classKey, string? name)
    {
        if (string.IsNullOrEmpty(classKey)) return;
        using var cls = Registry.LocalMachine.OpenSubKey(classKey, writable: true)
            ?? throw new InvalidOperationException("读不到显卡的驱动注册表项。");
        if (name == null) cls.DeleteValue("DriverDesc", throwOnMissingValue: false);
        else cls.SetValue("DriverDesc", name);
    }

    /// <summary>The PCI vendor id names the three GPU makers; anything else keeps WMI's text.</summary>
    private static string Vendor(string instanceId, string compatibility)
    {
        var id = instanceId.ToUpperInvariant();
        if (id.Contains("VEN_10DE")) return "NVIDIA";
        if (id.Contains("VEN_1002") || id.Contains("VEN_1022")) return "AMD";
        if (id.Contains("VEN_8086")) return "Intel";
        return compatibility.Trim();
    }

    /// <summary>A QWORD, DWORD or little-endian binary registry value as a number, else 0.</summary>
    private static long Bytes(object? value) => value switch
    {
        long l => l,
        int i => (uint)i,
        byte[] { Length: >= 8 } b => BitConverter.ToInt64(b, 0),
        byte[] { Length: >= 4 } b => BitConverter.ToUInt32(b, 0),
        _ => 0
    };

    /// <summary>A string or UTF-16 binary registry value without its trailing NULs.</summary>
    private static string Text(object? value) => (value switch
    {
        string s => s,
        byte[] b => Encoding.Unicode.GetString(b),
        _ => ""
    }).TrimEnd('\0').Trim();
}
