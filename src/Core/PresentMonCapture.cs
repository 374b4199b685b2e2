using System.IO;

namespace Obtetec.Core;

/// <summary>
/// Where the PresentMon console program (ETW frame timing) is found: the "tools" folder beside
/// Obtetec, under its own name "PresentMon.exe" or under a release name such as
/// "PresentMon-2.3.0-x64.exe".
/// </summary>
public static class PresentMonCapture
{
    /// <summary>
    /// Full path of PresentMon.exe, else of the first PresentMon*.exe in name order; null when the
    /// folder holds neither.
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
                if (!Directory.Exists(tools)) return null;
                return Directory.EnumerateFiles(tools, "PresentMon*.exe").Order(StringComparer.OrdinalIgnoreCase).FirstOrDefault();
            }
            catch { return null; }
        }
    }
}
