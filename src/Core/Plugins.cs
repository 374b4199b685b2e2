using System.Diagnostics;
using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// 外部工具目录：Data\plugins.json shipped beside the program lists the tools (PluginSpec); they
/// are installed and removed through winget, started from where they were found, and their
/// official page opened in the browser.
/// </summary>
public static class Plugins
{
    private static string WingetExe => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "WindowsApps", "winget.exe");

    /// <summary>True when winget's app alias exists for this user; read from disk on every call.</summary>
    public static bool WingetAvailable => File.Exists(WingetExe);

    public static string CatalogPath => Path.Combine(AppContext.BaseDirectory, "Data", "plugins.json");

    /// <summary>
    /// The catalogue with each entry resolved: ResolvedExe is the first of Paths that exists
    /// (environment variables expanded; a relative path counts from the program folder), and
    /// ResolvedUninstaller the expanded Uninstaller when it exists (a relative one counts from the
    /// tool's folder). A missing or unreadable catalogue gives an empty list.
    /// </summary>
    public static List<PluginSpec> Load()
    {
        List<PluginSpec> list;
        try
        {
            list = JsonSerializer.Deserialize<List<PluginSpec>>(File.ReadAllText(CatalogPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? [];
        }
        catch { return []; }
        foreach (var p in list)
        {
            p.ResolvedExe = p.Paths
                .Select(x => Path.Combine(AppContext.BaseDirectory, Environment.ExpandEnvironmentVariables(x)))
                .FirstOrDefault(File.Exists) ?? "";
            if (p.Uninstaller.Length > 0)
            {
                var u = Environment.ExpandEnvironmentVariables(p.Uninstaller);
                if (!Path.IsPathRooted(u) && p.ResolvedExe.Length > 0) u = Path.Combine(Path.GetDirectoryName(p.ResolvedExe)!, u);
                p.ResolvedUninstaller = File.Exists(u) ? u : "";
            }
        }
        return list;
    }

    /// <summary>Silent winget install by the entry's id; 10 minutes at most.</summary>
    public static bool Install(PluginSpec p, out string message)
    {
        if (!p.CanInstall)
        {
            message = p.HasWinget ? "本机没有 winget，请从官网下载安装" : "该工具不支持自动安装，请从官网下载";
            return false;
        }
        var (code, output) = Shell.Run(WingetExe, $"install --id {p.Winget} -e --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", 600_000);
        message = code == 0 ? $"{p.Name} 已安装" : $"{p.Name} 安装失败：{Tail(output, code)}";
        return code == 0;
    }

    /// <summary>
    /// Runs the tool's own uninstaller when it has one, else winget uninstall by id.
    /// </summary>
    public static bool Uninstall(PluginSpec p, out string message)
    {
        (int code, string output) r;
        if (p.HasUninstaller) r = Shell.Run(p.ResolvedUninstaller, p.UninstallArgs, 600_000);
        else if (p.CanInstall) r = Shell.Run(WingetExe, $"uninstall --id {p.Winget} -e --silent --accept-source-agreements --disable-interactivity", 600_000);
        else
        {
            message = "找不到卸载方式，请在系统「应用」里卸载";
            return false;
        }
        message = r.code == 0 ? $"{p.Name} 已卸载" : $"{p.Name} 卸载失败：{Tail(r.output, r.code)}";
        return r.code == 0;
    }

    /// <summary>Starts the found executable with its arguments, elevated when the entry asks for it.</summary>
    public static bool Launch(PluginSpec p, out string message)
    {
        if (!p.Available)
        {
            message = $"没有找到 {p.Name}，请先安装";
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(p.ResolvedExe, p.Args)
            {
                UseShellExecute = true,
                Verb = p.Admin ? "runas" : "",
                WorkingDirectory = Path.GetDirectoryName(p.ResolvedExe)!
            });
            message = $"已启动 {p.Name}";
            return true;
        }
        catch (Exception e)
        {
            message = $"{p.Name} 启动失败：{e.Message}";
            return false;
        }
    }

    /// <summary>Opens the official download page, else the homepage, in the default browser.</summary>
    public static bool OpenPage(PluginSpec p, out string message)
    {
        if (!p.HasOfficialUrl)
        {
            message = "该工具没有登记官网";
            return false;
        }
        try
        {
            Process.Start(new ProcessStartInfo(p.OfficialUrl) { UseShellExecute = true });
            message = "已在浏览器打开 " + p.OfficialUrl;
            return true;
        }
        catch (Exception e)
        {
            message = "打不开浏览器：" + e.Message;
            return false;
        }
    }

    /// <summary>The last output line, or the exit code when there is no output.</summary>
    private static string Tail(string output, int code)
    {
        var last = output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault();
        return string.IsNullOrEmpty(last) ? $"退出码 {code}" : last;
    }
}
