using System.IO;
using System.Text.Json;

namespace Obtetec.Core;

/// <summary>
/// Automatic background memory reclaim: when memory load reaches the set threshold, no fullscreen
/// game is in front and the cooldown since the last reclaim has passed, the working sets of the
/// largest background processes are trimmed (nothing is ended). Settings are kept in
/// background-reclaim.json in the per-user data folder.
/// </summary>
public static class BackgroundReclaim
{
    public sealed class Settings
    {
        /// <summary>Whether the watcher reclaims on its own; off by default.</summary>
        public bool Auto { get; set; }
        /// <summary>Memory load in percent at which reclaim starts.</summary>
        public int Threshold { get; set; } = 85;
        /// <summary>How many background processes one reclaim trims at most.</summary>
        public int Batch { get; set; } = 8;
        /// <summary>Minutes to wait after a reclaim before the next one.</summary>
        public int CooldownMinutes { get; set; } = 10;
    }

    private static string FilePath => Path.Combine(AppPaths.Root, "background-reclaim.json");
    private static Timer? _timer;
    private static DateTime _lastRun = DateTime.MinValue;

    /// <summary>The saved settings, or the defaults when none are saved or the file is broken.</summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new();
        }
        catch { }
        return new();
    }

    /// <summary>A failed write is ignored; the watcher then keeps the old settings.</summary>
    public static void Save(Settings settings)
    {
        try
        {
            Directory.CreateDirectory(AppPaths.Root);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(settings));
        }
        catch { }
    }

    /// <summary>
    /// The watcher's rule: reclaim only with Auto on, memory load at or above Threshold, no game
    /// in front, and at least CooldownMinutes since the last reclaim.
    /// </summary>
    public static bool ShouldReclaim(Settings s, int memoryLoad, bool gameRunning, DateTime now, DateTime lastRun) =>
        s.Auto && memoryLoad >= s.Threshold && !gameRunning && now - lastRun >= TimeSpan.FromMinutes(s.CooldownMinutes);

    /// <summary>
    /// Starts the check every 30 seconds; later calls do nothing. Settings are read at each check,
    /// so saved changes apply without a restart.
    /// </summary>
    public static void StartWatcher()
    {
        if (_timer != null) return;
        _timer = new Timer(_ => Check(), null, TimeSpan.FromSeconds(30), TimeSpan.FromSeconds(30));
    }

    private static void Check()
    {
        try
        {
            var s = Load();
            var now = DateTime.Now;
            if (!ShouldReclaim(s, ProcessTuner.MemoryLoadPercent(), GameWatch.FullscreenAppRunning(), now, _lastRun)) return;
            _lastRun = now;
            ProcessTuner.TrimWorkingSet(ProcessTuner.ReclaimCandidates(s.Batch).Select(r => r.Pid));
        }
        catch { }
    }
}
