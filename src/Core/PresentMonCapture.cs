using System.IO;

namespace Obtetec.Core;

/// <summary>
/// Where the PresentMon console program (ETW frame timing) is found: the "tools" folder beside
/// Obtetec, under its own name "PresentMon.exe" or under a release name such as
/// "PresentMon-2.3.0-x64.exe", else where the tools page's catalogue installed it (Plugins).
/// </summary>
public static class PresentMonCapture
{
    /// <summary>
    /// Full path of tools\PresentMon.exe, else of the first tools\PresentMon*.exe in name order,
    /// else of the catalogue entry "presentmon" where it is installed; null when none exists.
    /// </summary>
    public static string? Executable
    {
        get
        {
            try
            {
                var tools = Path.Combine(AppContext.BaseDirectory, "tools");
                var exact = Path.Combine(tools, "PresentMon.exe");
                if (File.Exists(exact)) return exact;
                var release = Directory.Exists(tools)
                    ? Directory.EnumerateFiles(tools, "PresentMon*.exe").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault()
                    : null;
                if (release != null) return release;
                var installed = Plugins.Load().FirstOrDefault(p => p.Id == "presentmon")?.ResolvedExe;
                return string.IsNullOrEmpty(installed) ? null : installed;
            }
            catch { return null; }
        }
    }
}
