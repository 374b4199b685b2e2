using System.IO;

namespace Obtetec.Core;

/// <summary>
/// Per-user folders under %AppData%\Obtetec. A non-blank OBTETEC_DATA_DIR replaces that root, as
/// in Theme. Each folder is created when it is read, so callers can write into it at once.
/// </summary>
public static class AppPaths
{
    internal static string Root
    {
        get
        {
            string? d = Environment.GetEnvironmentVariable("OBTETEC_DATA_DIR");
            return !string.IsNullOrWhiteSpace(d) ? d
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
        }
    }

    public static string Captures => Folder("captures");
    public static string Logs => Folder("logs");
    public static string Updates => Folder("updates");

    private static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
}
