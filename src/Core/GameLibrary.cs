/*
 * Builds a list of at most eight installed games, each with its real process name, running state
 * and captured performance history. Scan ranks and filters games from GameScan, resolves each
 * one's executable against a table of known profiles, and then UpdateArchives fills in capture
 * counts, best 1% low FPS and the active flag from the baseline state. The same profile table also
 * drives RunningProcess, which reports the first profile whose process is currently live.
 */
using System.IO;
using System.Diagnostics;

namespace Obtetec.Core;

public static class GameLibrary
{
    /// <summary>
    /// Keys are matched as substrings of the lowered title plus exe name, and RelativePaths are
    /// tried relative to the directory of the game's listed executable.
    /// </summary>
    private sealed record KnownProfile(string[] Keys, string ProcessName, string[] RelativePaths);

    /// <summary>
    /// Order matters: ResolveExecutable tries the profiles in this order, and RunningProcess
    /// returns the first profile it finds running.
    /// </summary>
    private static readonly KnownProfile[] KnownProfiles =
    {
        new(new[] {"三角洲", "deltaforce", "delta force"}, "DeltaForceClient-Win64-Shipping", new[] {@"Game\DeltaForce\Binaries\Win64\DeltaForceClient-Win64-Shipping.exe", @"DeltaForce\Binaries\Win64\DeltaForceClient-Win64-Shipping.exe", @"Binaries\Win64\DeltaForceClient-Win64-Shipping.exe"}),
        new(new[] {"英雄联盟", "league of legends"}, "League of Legends", new[] {@"Game\League of Legends.exe", "League of Legends.exe"}),
        new(new[] {"无畏契约", "valorant"}, "VALORANT-Win64-Shipping", new[] {@"live\ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe", @"ShooterGame\Binaries\Win64\VALORANT-Win64-Shipping.exe"}),
        new(new[] {"反恐精英", "counter-strike", "cs2"}, "cs2", new[] {@"game\bin\win64\cs2.exe", @"bin\win64\cs2.exe"}),
        new(new[] {"绝地求生", "pubg"}, "TslGame", new[] {@"TslGame\Binaries\Win64\TslGame.exe"}),
        new(new[] {"apex"}, "r5apex", new[] {"r5apex.exe"}),
        new(new[] {"守望先锋", "overwatch"}, "Overwatch", new[] {"Overwatch.exe"})
    };

    public static List<GameLibraryEntry> Scan(PerfBaselineState state)
    {
        var entries = new List<GameLibraryEntry>();
        try
        {
            // The eight are taken after ranking, so fewer entries result when some games resolve
            // to no process name.
            foreach (var game in GameScan.InstalledGames().Where(g => GameFilter.IsGame(g.Title, g.Exe))
                .OrderBy(GameScan.Rank).ThenBy(g => g.Title).Take(8).ToList())
            {
                var (exePath, process) = ResolveExecutable(game);
                // An empty process name, for example from an empty Exe with no profile match,
                // drops the game from the list.
                if (string.IsNullOrWhiteSpace(process)) continue;
                entries.Add(new GameLibraryEntry
                {
                    Title = Localization.GameTitle(string.IsNullOrWhiteSpace(game.Title) ? process : game.Title),
                    ExePath = exePath,
                    ProcessName = process,
                    Key = PerformanceBaseline.GameKey(process),
                    Running = IsRunning(process)
                });
            }
        }
        catch { }
        // Runs even when scanning threw, so any entries added before the failure still get their
        // history data.
        UpdateArchives(entries, state);
        return entries;
    }

    private static (string ExePath, string ProcessName) ResolveExecutable(GameItem game)
    {
        var text = (game.Title + " " + game.Exe).ToLowerInvariant();
        foreach (var profile in KnownProfiles)
        {
            // A matching profile whose file is not found falls through to the next profile, and
            // finally to the listed exe.
            if (!profile.Keys.Any(k => text.Contains(k, StringComparison.OrdinalIgnoreCase))) continue;
            var root = Path.GetDirectoryName(game.ExePath) ?? "";
            foreach (var relative in profile.RelativePaths)
            {
                var candidate = Path.Combine(root, relative);
                if (File.Exists(candidate)) return (candidate, profile.ProcessName);
            }
            // Searches four directory levels below the game's folder, then three levels below its
            // parent folder.
            var nested = FindUnder(root, profile.ProcessName + ".exe", 4);
            if (nested is not null) return (nested, profile.ProcessName);
            var parentNested = FindUnder(Path.GetDirectoryName(root) ?? "", profile.ProcessName + ".exe", 3);
            if (parentNested is not null) return (parentNested, profile.ProcessName);
        }
        return (game.ExePath, Path.GetFileNameWithoutExtension(game.Exe));
    }

    private static string? FindUnder(string root, string fileName, int depth)
    {
        // Depth zero still checks root itself, so a depth of 4 covers the root plus four levels of
        // subdirectories.
        if (depth < 0 || string.IsNullOrWhiteSpace(root) || !Directory.Exists(root)) return null;
        try
        {
            var direct = Path.Combine(root, fileName);
            if (File.Exists(direct)) return direct;
            foreach (var child in Directory.EnumerateDirectories(root))
            {
                var name = Path.GetFileName(child).ToLowerInvariant();
                // Skips these folders by name to keep the recursive search small.
                if (name is "logs" or "cache" or "temp" or "crashdumps" or "saved" or "config") continue;
                var found = FindUnder(child, fileName, depth - 1);
                if (found is not null) return found;
            }
        }
        catch { }
        return null;
    }

    public static void UpdateArchives(IEnumerable<GameLibraryEntry> entries, PerfBaselineState state)
    {
        foreach (var entry in entries)
        {
            var history = PerformanceBaseline.HistoryFor(state, entry.Key);
            entry.CaptureCount = history.Count;
            // Reports 0 when nothing has been captured yet, because Max would throw on an empty
            // sequence.
            entry.BestLowFps = history.Count == 0 ? 0 : history.Max(x => x.OnePercentLowFps);
            // A blank active key marks no entry as active.
            entry.IsActive = !string.IsNullOrWhiteSpace(state.ActiveGameKey) &&
                             string.Equals(entry.Key, state.ActiveGameKey, StringComparison.OrdinalIgnoreCase);
        }
    }

    public static string TitleFor(IEnumerable<GameLibraryEntry> entries, string processName)
    {
        var key = PerformanceBaseline.GameKey(processName);
        // Uses exact key equality and falls back to the raw process name when no entry matches.
        return entries.FirstOrDefault(x => x.Key == key)?.Title ?? processName;
    }

    public static string RunningProcess()
    {
        foreach (var profile in KnownProfiles)
        {
            // An error for one profile is ignored and checking continues, and the method returns
            // an empty string when none of the processes is running.
            try { if (Process.GetProcessesByName(profile.ProcessName).Length != 0) return profile.ProcessName; }
            catch { }
        }
        return "";
    }

    public static bool IsRunning(string processName)
    {
        try { return Process.GetProcessesByName(processName).Length != 0; }
        catch { return false; }
    }
}
