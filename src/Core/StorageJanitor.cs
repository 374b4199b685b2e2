using System.IO;

namespace Obtetec.Core;

/// <summary>
/// Keeps the per-user data folder from growing without bound: on start, a background pass deletes
/// captures older than 14 days and logs older than 30 days, then the folders they leave empty.
/// </summary>
public static class StorageJanitor
{
    public static void Start()
    {
        Task.Run(() =>
        {
            Trim(AppPaths.Captures, TimeSpan.FromDays(14));
            Trim(AppPaths.Logs, TimeSpan.FromDays(30));
        });
    }

    private static void Trim(string root, TimeSpan maxAge)
    {
        var cutoff = DateTime.Now - maxAge;
        try
        {
            foreach (var file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
            {
                // A file in use or already gone is left for the next start.
                try { if (File.GetLastWriteTime(file) < cutoff) File.Delete(file); } catch { }
            }
            foreach (var dir in Directory.EnumerateDirectories(root, "*", SearchOption.AllDirectories).Reverse())
            {
                try { if (!Directory.EnumerateFileSystemEntries(dir).Any()) Directory.Delete(dir); } catch { }
            }
        }
        catch { }
    }
}
