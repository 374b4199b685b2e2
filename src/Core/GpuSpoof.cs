using System.Management;
using System.Text;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// 显卡伪装：列出本机显示适配器及其当前显示名。List only reads; it never throws and gives an
/// empty list where WMI or the registry cannot be read.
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
    /// spoofed when LiveName differs from Name. The adapter with the most memory is the primary
    /// one and comes first; the rest keep WMI's order.
    /// </summary>
    public static List<GpuAdapter> List()
    {
        var list = new List<GpuAdapter>();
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
                        Spoofed = !string.Equals(live, name, StringComparison.OrdinalIgnoreCase),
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
