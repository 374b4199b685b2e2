/*
 * Lists the machine's IPv4 network adapters with their address, gateway, MAC and DNS, and changes
 * or resets their settings by running ipconfig and netsh through Shell.Run. List merges
 * NetworkInterface data with per-adapter registry values, and the NetAdapter records it returns
 * are what the action methods take. ApplyDns first writes the adapter's current DNS to a JSON file
 * under AppData, and Restore later reads that file back and reapplies it by adapter Id. Every
 * action reports through a bool return plus an out message, and the changing actions stop early
 * when Admin.IsElevated is false.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using Microsoft.Win32;

namespace Obtetec.Core;

/// <summary>
/// Snapshot of one adapter as List built it; Id is the NetworkInterface.Id, which is also used as
/// the registry subkey name, and Connection is the name passed to netsh and ipconfig.
/// </summary>
public class NetAdapter
{
    public string Id { get; set; } = "";
    public string Connection { get; set; } = "";
    public string Description { get; set; } = "";
    public string Ipv4 { get; set; } = "";
    public string Gateway { get; set; } = "";
    public string Mac { get; set; } = "";
    public bool Dhcp { get; set; }
    public List<string> Dns { get; set; } = new();

    /// <summary>
    /// Prefers the driver description and falls back to the connection name when Description is
    /// empty.
    /// </summary>
    public string Display => Description.Length > 0 ? Description : Connection;
    public string DnsText => Dns.Count > 0 ? string.Join(" / ", Dns) : "自动获取";
}

public static class NetFix
{
    /// <summary>
    /// Per-interface TCP/IP settings, one subkey per adapter Id, read here for NameServer,
    /// EnableDHCP and DhcpDefaultGateway.
    /// </summary>
    private const string InterfaceRoot = @"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces";
    /// <summary>
    /// Under this key, {Id}\Connection holds the Name value that ConnectionName reads.
    /// </summary>
    private const string NetworkRoot = @"SYSTEM\CurrentControlSet\Control\Network\{4D36E972-E325-11CE-BFC1-08002BE10318}";

    /// <summary>
    /// Builds one NetAdapter per non-loopback, non-tunnel interface that has an IPv4 unicast
    /// address, filling values from NetworkInterface first and the registry second.
    /// </summary>
    public static List<NetAdapter> List()
    {
        var list = new List<NetAdapter>();
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Loopback ||
                ni.NetworkInterfaceType == NetworkInterfaceType.Tunnel)
                continue;
            var props = ni.GetIPProperties();
            var ipv4 = props.UnicastAddresses.FirstOrDefault(a =>
                a.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString();
            if (ipv4 == null)
                continue;                      // 只列有 IPv4 的适配器
            // Mac is each address byte as two hex digits joined by dashes, so bytes 00 1A 2B
            // become 00-1A-2B; Gateway takes the first IPv4 gateway or stays empty.
            var item = new NetAdapter
            {
                Id = ni.Id,
                Description = ni.Description,
                Connection = ConnectionName(ni.Id),
                Ipv4 = ipv4,
                Mac = string.Join("-", ni.GetPhysicalAddress()
                    .GetAddressBytes().Select(b => b.ToString("X2"))),
                Gateway = props.GatewayAddresses.FirstOrDefault(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork)?.Address.ToString() ?? ""
            };
            // Registry errors are swallowed so the adapter is still listed with only the
            // NetworkInterface data.
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey($@"{InterfaceRoot}\{ni.Id}");
                if (key != null)
                {
                    // NameServer holds manually set servers; DHCP counts as on only when
                    // EnableDHCP is the integer 1.
                    item.Dns = SplitServers(key.GetValue("NameServer") as string);
                    item.Dhcp = key.GetValue("EnableDHCP") is int d && d == 1;
                    // When the stack reports no gateway, the first DHCP-assigned gateway from the
                    // registry is used.
                    if (item.Gateway.Length == 0)
                    {
                        if (key.GetValue("DhcpDefaultGateway") is string[] gw && gw.Length > 0)
                            item.Gateway = gw[0];
                    }
                }
            }
            catch { }
            // Connection falls back to the interface name when the registry gives no connection
            // name.
            if (item.Connection.Length == 0) item.Connection = ni.Name;
            // Without manual servers, the IPv4 DNS servers the stack currently reports are used
            // instead.
            if (item.Dns.Count == 0)
                item.Dns = props.DnsAddresses
                    .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                    .Select(a => a.ToString()).ToList();
            list.Add(item);
        }
        // 有网关的（真实出方向那张卡）排前面，其余按名称排
        var withGw = list.Where(a => a.Gateway.Length > 0).ToList();
        // When some adapter has a gateway, adapters without one are kept only if their address is
        // outside 169.254.x.x; when none has a gateway, every listed adapter stays.
        if (withGw.Count > 0)
            list = withGw.Concat(list.Where(a => a.Gateway.Length == 0 && !a.Ipv4.StartsWith("169.254."))).ToList();
        // Final order: adapters with a gateway first, then those whose interface is Up, then by
        // Description.
        return list.OrderByDescending(a => a.Gateway.Length > 0)
            .ThenByDescending(a => NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => n.Id == a.Id)?.OperationalStatus == OperationalStatus.Up)
            .ThenBy(a => a.Description)
            .ToList();
    }

    /// <summary>
    /// Returns the connection Name for the given interface Id, or an empty string when the key or
    /// value is missing or reading fails.
    /// </summary>
    private static string ConnectionName(string guid)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(
                $@"{NetworkRoot}\{guid}\Connection");
            return key?.GetValue("Name") as string ?? "";
        }
        catch { return ""; }
    }

    /// <summary>
    /// True only for text that parses as an IPv4 address; IPv6 text gives false.
    /// </summary>
    private static bool IsIpv4(string s) =>
        IPAddress.TryParse(s, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork;

    /// <summary>
    /// Reads only the manually set NameServer value, giving an empty list when it is absent or
    /// unreadable.
    /// </summary>
    private static List<string> ManualDns(string id)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey($@"{InterfaceRoot}\{id}");
            return SplitServers(key?.GetValue("NameServer") as string);
        }
        catch { return new List<string>(); }
    }

    private static List<string> SplitServers(string? nameServer) =>
        (nameServer ?? "").Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToList();

    // ---------------------------------------------------------------------
    // 动作
    // ---------------------------------------------------------------------

    public static bool FlushDns(out string message)
    {
        // Success is decided only by the exit code; on failure the command output goes into the
        // message.
        var (code, output) = Shell.Run("ipconfig.exe", "/flushdns", 30000);
        message = code == 0 ? "DNS 解析缓存已清空" : $"刷新失败：{output}";
        return code == 0;
    }

    /// Winsock / TCP-IP 栈重置 + IP 释放并重新获取 + 清 DNS 缓存。需要管理员。
    public static bool ResetStack(NetAdapter adapter, out string message)
    {
        message = "";
        if (!Admin.IsElevated)
        {
            message = "重置网络栈需要管理员权限";
            return false;
        }
        // Each step appends a status fragment, and a failed step does not stop the later ones.
        var parts = new List<string>();
        var (c1, o1) = Shell.Run("netsh.exe", "winsock reset", 60000);
        parts.Add($"Winsock {(c1 == 0 ? "已重置" : "失败 " + o1.Trim())}");
        var (c2, o2) = Shell.Run("netsh.exe", "int ip reset", 90000);
        parts.Add($"TCP/IP {(c2 == 0 ? "已重置" : "失败 " + o2.Trim())}");
        var (c3, o3) = Shell.Run("ipconfig.exe", "/flushdns", 30000);
        parts.Add($"DNS 缓存 {(c3 == 0 ? "已清空" : "失败 " + o3.Trim())}");
        // Release and renew run only for DHCP adapters, addressed by connection name; the release
        // exit code is not checked.
        if (adapter.Dhcp)
        {
            var name = adapter.Connection;
            Shell.Run("ipconfig.exe", $"/release \"{name}\"", 60000);
            var (c4, o4) = Shell.Run("ipconfig.exe", $"/renew \"{name}\"", 120000);
            parts.Add($"释放并重新获取 IP {(c4 == 0 ? "已完成" : "失败 " + o4.Trim())}");
        }
        // The result depends only on the Winsock and TCP/IP resets; a failed DNS flush or renew
        // appears in the message but still returns true.
        var ok = c1 == 0 && c2 == 0;
        message = string.Join("；", parts) + (ok ? "。Winsock 重置要重启才算彻底生效。" : "。");
        return ok;
    }

    /// <summary>
    /// Fixed file Obtetec\netdns.json in the roaming AppData folder; each save overwrites the
    /// previous backup.
    /// </summary>
    private static string BackupPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "netdns.json");

    public static bool SaveBackup(NetAdapter adapter, out string message)
    {
        message = "";
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(BackupPath)!);
            // For a DHCP adapter, manual NameServer entries are saved with Dhcp false; only a DHCP
            // adapter without them is saved as Dhcp true, and a non-DHCP adapter saves its listed
            // servers.
            var manual = adapter.Dhcp ? ManualDns(adapter.Id) : new List<string>();
            var data = new BackupData
            {
                Id = adapter.Id,
                Connection = adapter.Connection,
                Dhcp = adapter.Dhcp && manual.Count == 0,
                Dns = manual.Count > 0 ? manual.ToArray() : adapter.Dns.ToArray()
            };
            // Any I/O or serialization error becomes a false result carrying the exception
            // message.
            File.WriteAllText(BackupPath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
            message = $"已备份原 DNS：{(adapter.Dns.Count > 0 ? adapter.DnsText : "自动获取")}";
            return true;
        }
        catch (Exception e)
        {
            message = $"备份失败：{e.Message}";
            return false;
        }
    }

    /// <summary>
    /// Only checks that the file exists; its contents are validated in Restore.
    /// </summary>
    public static bool HasBackup => File.Exists(BackupPath);

    /// 改 DNS。servers 为 null 或空 = 恢复自动获取（DHCP）。
    public static bool ApplyDns(NetAdapter adapter, IReadOnlyList<string>? servers, out string message)
    {
        message = "";
        if (!Admin.IsElevated)
        {
            message = "修改 DNS 需要管理员权限";
            return false;
        }
        // 先备份再动，确保改坏了可以还原
        if (!SaveBackup(adapter, out var backupMsg))
        {
            message = backupMsg;
            return false;
        }
        // A null or empty server list switches IPv4 DNS for the connection back to DHCP.
        if (servers == null || servers.Count == 0)
        {
            var (code, output) = Shell.Run("netsh.exe",
                $"interface ipv4 set dnsservers name=\"{adapter.Connection}\" source=dhcp", 60000);
            if (code != 0) { message = $"切换自动获取失败：{output.Trim()}"; return false; }
            message = $"已切回自动获取。{backupMsg}";
            return true;
        }
        // Addresses are checked before any netsh call, so an invalid entry leaves the settings
        // unchanged, although the backup has already been rewritten.
        if (servers.Any(s => !IsIpv4(s)))
        {
            message = $"DNS 地址无效：{string.Join(" / ", servers)}";
            return false;
        }
        var (c1, o1) = Shell.Run("netsh.exe",
            $"interface ipv4 set dnsservers name=\"{adapter.Connection}\" source=static address={servers[0]} register=primary", 60000);
        if (c1 != 0) { message = $"设置主 DNS 失败：{o1.Trim()}（网卡名：{adapter.Connection}）"; return false; }
        for (var i = 1; i < servers.Count; i++)
        {
            var (c, o) = Shell.Run("netsh.exe",
                $"interface ipv4 add dnsservers name=\"{adapter.Connection}\" address={servers[i]} index={i + 1}", 60000);
            if (c != 0) { message = $"添加备用 DNS 失败：{o.Trim()}"; return false; }
        }
        message = $"IPv4 DNS 已改为 {string.Join(" / ", servers)}。{backupMsg}";
        return true;
    }

    /// 从备份还原（最近一次被本程序改动前的 DNS）
    public static bool Restore(out string message)
    {
        message = "";
        if (!Admin.IsElevated)
        {
            message = "还原 DNS 需要管理员权限";
            return false;
        }
        if (!HasBackup)
        {
            message = "还没有备份记录，先改一次 DNS 才会生成备份";
            return false;
        }
        // Unreadable or malformed JSON throws and is reported through the catch below.
        try
        {
            var json = File.ReadAllText(BackupPath);
            var data = JsonSerializer.Deserialize<BackupData>(json);
            if (data == null || data.Connection.Length == 0)
            {
                message = "备份文件内容不完整";
                return false;
            }
            // Finds the adapter by saved Id in a fresh List so a renamed connection is still
            // matched, falling back to the saved connection name.
            var target = List().FirstOrDefault(a => a.Id == data.Id)?.Connection ?? data.Connection;
            // A backup with Dhcp set or no servers restores automatic DNS; the backup file is kept
            // either way.
            if (data.Dhcp || data.Dns.Length == 0)
            {
                var (code, output) = Shell.Run("netsh.exe",
                    $"interface ipv4 set dnsservers name=\"{target}\" source=dhcp", 60000);
                if (code != 0) { message = $"还原为自动获取失败：{output.Trim()}"; return false; }
                message = "已还原为自动获取；备份文件保留，可再次还原。";
                return true;
            }
            // All stored servers must be IPv4 before any change is made.
            if (data.Dns.Any(s => !IsIpv4(s)))
            {
                message = "备份文件内容不完整";
                return false;
            }
            var (c1, o1) = Shell.Run("netsh.exe",
                $"interface ipv4 set dnsservers name=\"{target}\" source=static address={data.Dns[0]} register=primary", 60000);
            if (c1 != 0) { message = $"还原主 DNS 失败：{o1.Trim()}"; return false; }
            // Secondary servers are added from index 2 onward, and their exit codes do not affect
            // the result.
            for (var i = 1; i < data.Dns.Length; i++)
                Shell.Run("netsh.exe",
                    $"interface ipv4 add dnsservers name=\"{target}\" address={data.Dns[i]} index={i + 1}", 60000);
            message = $"已还原到 {string.Join(" / ", data.Dns)}。";
            return true;
        }
        catch (Exception e)
        {
            message = $"还原失败：{e.Message}";
            return false;
        }
    }

    private class BackupData
    {
        public string Id { get; set; } = "";
        public string Connection { get; set; } = "";
        public bool Dhcp { get; set; }
        public string[] Dns { get; set; } = Array.Empty<string>();
    }
}
