using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// AURKYN resolution cruise settings, kept as aurkyn.json in RootDir (the aurkyn folder under the
/// app data root, which OBTETEC_DATA_DIR replaces), beside the engine log and the game scan cache.
/// The defaults watch Delta Force, switch it to 1920 × 1080 at the system's rate after 3 s, poll
/// every 2 s and return to the registry desktop mode (DeskW/DeskH 0) when it exits.
/// </summary>
public sealed class AurkynSettings
{
    private static readonly object LogGate = new();

    public string SelectedGame { get; set; } = "三角洲行动";

    /// <summary>Comma-separated executable names of the games to watch.</summary>
    public string GameExes { get; set; } = "deltaforceclient-win64-shipping.exe";

    /// <summary>"exe|name" pairs separated by ';' that the game list adds to the scanned games.</summary>
    public string CustomGames { get; set; } = "";

    public int GameW { get; set; } = 1920;
    public int GameH { get; set; } = 1080;

    /// <summary>0 follows the system rate.</summary>
    public int GameHz { get; set; }

    /// <summary>0 × 0 returns to the mode saved in the registry.</summary>
    public int DeskW { get; set; }
    public int DeskH { get; set; }

    /// <summary>Wait after the game appears before switching.</summary>
    public int DelayMs { get; set; } = 3000;

    public int PollMs { get; set; } = 2000;

    /// <summary>Blank means the primary display.</summary>
    public string DisplayDevice { get; set; } = "";

    /// <summary>Created when read.</summary>
    public static string RootDir => Directory.CreateDirectory(Path.Combine(AppPaths.Root, "aurkyn")).FullName;

    public static string ScanCachePath => Path.Combine(RootDir, "games.txt");

    private static string FilePath => Path.Combine(RootDir, "aurkyn.json");

    private static string LogPath => Path.Combine(RootDir, "aurkyn.log");

    public AurkynSettings Clone() => (AurkynSettings)MemberwiseClone();

    /// <summary>A missing or unreadable file gives the defaults.</summary>
    public static AurkynSettings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AurkynSettings>(File.ReadAllText(FilePath)) ?? new AurkynSettings();
        }
        catch (Exception e)
        {
            Log("配置读取失败，已用默认值: " + e.Message);
        }
        return new AurkynSettings();
    }

    /// <summary>False when the file could not be written.</summary>
    public bool Save()
    {
        try
        {
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            return true;
        }
        catch (Exception e)
        {
            Log("配置写入失败: " + e.Message);
            return false;
        }
    }

    /// <summary>Appends "yyyy-MM-dd HH:mm:ss message" to the log. Write errors are ignored.</summary>
    public static void Log(string message)
    {
        try
        {
            lock (LogGate)
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}", Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>The last count lines of the log, oldest first; empty when there is none.</summary>
    public static string[] ReadLogTail(int count)
    {
        try
        {
            lock (LogGate)
                return File.Exists(LogPath) ? File.ReadAllLines(LogPath, Encoding.UTF8).TakeLast(count).ToArray() : [];
        }
        catch { return []; }
    }

    /// <summary>Opens the log in the system's text viewer, creating it empty if needed.</summary>
    public static void OpenLog()
    {
        try
        {
            if (!File.Exists(LogPath)) Log("日志已创建");
            Process.Start(new ProcessStartInfo(LogPath) { UseShellExecute = true });
        }
        catch { }
    }
}
