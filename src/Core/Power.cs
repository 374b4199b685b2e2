using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Obtetec.Core;

/// <summary>
/// Power schemes through powercfg: list, switch, delete, and import the vendor templates
/// (exported schemes, `powercfg -export`) kept in the PowerPlans folder beside the exe.
/// </summary>
public static class Power
{
    private const int TimeoutMs = 15000;

    [DllImport("kernel32.dll")] private static extern uint GetOEMCP();

    /// <summary>
    /// The GUID each preset got when Import brought it in during this run, keyed by preset name.
    /// Templates are imported under a new GUID each time, so after a restart presets are found by
    /// name.
    /// </summary>
    public static ConcurrentDictionary<string, string> PresetGuids { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The template file for a vendor key ("AMD" or "INTEL"): PowerPlans\AMD.pow or
    /// PowerPlans\INTEL.pow beside the exe. The file may be missing; callers check.
    /// </summary>
    public static string PresetFile(string vendor) =>
        Path.Combine(AppContext.BaseDirectory, "PowerPlans", vendor.ToUpperInvariant() + ".pow");

    /// <summary>
    /// The name an imported template carries: "AMD 本机模板" for "AMD", otherwise "Intel 本机模板".
    /// </summary>
    public static string PresetName(string vendor) =>
        vendor.Equals("AMD", StringComparison.OrdinalIgnoreCase) ? "AMD 本机模板" : "Intel 本机模板";

    /// <summary>
    /// The schemes powercfg lists, in its order. Empty when powercfg cannot be run.
    /// </summary>
    public static List<PowerPlan> List()
    {
        var (code, output) = Run("/list");
        return code == 0 ? ParseList(output) : new();
    }

    /// <summary>
    /// Reads the scheme lines of `powercfg /list` output in any display language: each line holding
    /// "GUID: &lt;guid&gt;  (&lt;name&gt;)", with a trailing "*" on the active one. Other lines are skipped.
    /// </summary>
    public static List<PowerPlan> ParseList(string output)
    {
        var plans = new List<PowerPlan>();
        foreach (var line in output.Split('\n'))
        {
            var m = Regex.Match(line, @"GUID:\s*([0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12})\s*\((.*)\)\s*(\*)?\s*$");
            if (m.Success) plans.Add(new PowerPlan(m.Groups[1].Value, m.Groups[2].Value, m.Groups[3].Success));
        }
        return plans;
    }

    /// <summary>The active scheme, or null when none could be read.</summary>
    public static PowerPlan? Active() => List().FirstOrDefault(p => p.Active);

    public static bool SetActive(string guid, out string error) => Ok(Run("/setactive " + guid), out error);

    /// <summary>powercfg refuses to delete the active scheme; its message is returned as the error.</summary>
    public static bool Delete(string guid, out string error) => Ok(Run("/delete " + guid), out error);

    /// <summary>
    /// Imports an exported scheme under a new GUID, names it <paramref name="name"/> and makes it
    /// active. Returns the new GUID, or null with the reason in <paramref name="error"/>.
    /// </summary>
    public static string? Import(string path, string name, out string error)
    {
        if (!File.Exists(path))
        {
            error = "方案文件缺失：" + path;
            return null;
        }
        var (code, output) = Run($"/import \"{path}\"");
        var m = Regex.Match(output, @"[0-9a-fA-F]{8}(?:-[0-9a-fA-F]{4}){3}-[0-9a-fA-F]{12}");
        if (code != 0 || !m.Success)
        {
            error = Message(code, output);
            return null;
        }
        var guid = m.Value;
        if (!Ok(Run($"/changename {guid} \"{name}\""), out error)) return null;
        if (!SetActive(guid, out error))
        {
            error = "已导入，但启用失败：" + error;
            return null;
        }
        PresetGuids[name] = guid;
        return guid;
    }

    /// <summary>powercfg prints in the console (OEM) code page, e.g. GBK on Chinese Windows.</summary>
    private static (int code, string output) Run(string args)
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        return Shell.Run("powercfg.exe", args, TimeoutMs, Encoding.GetEncoding((int)GetOEMCP()));
    }

    private static bool Ok((int code, string output) r, out string error)
    {
        error = r.code == 0 ? "" : Message(r.code, r.output);
        return r.code == 0;
    }

    private static string Message(int code, string output) =>
        string.IsNullOrWhiteSpace(output) ? $"powercfg 退出码 {code}" : output.Trim();
}
