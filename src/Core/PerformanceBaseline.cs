/*
 * Stores summaries of frame-time captures per game in one JSON file and compares a baseline
 * capture with a current one. `PerfBaselineState` holds a history for all games, capped at 80
 * entries, plus the baseline/current pair of the active game. `Load` migrates older files and
 * rebuilds the pair. `ActivateGame` and `Record` keep it consistent in memory, and `Save` writes
 * it through a temporary file. `Record` and `ActivateGame` do not persist anything;
 * `ClearActiveGame` does. `Compare` turns two captures into percentage changes, a verdict and a
 * tone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace Obtetec.Core;

// 性能基线 — 把「应用前 / 应用后」做成真实 PresentMon 采样的可比对记录。
// 只采集平均 FPS、1% Low、P50/P95/P99 与帧时间抖动，不采集游戏内容或输入。
// 按游戏分库保存，每个游戏各自有基线与当前记录。

public sealed class PerfCapture
{
    /// <summary>
    /// `Record` uses this random id to remove an older copy of the same capture from History before
    /// adding it again.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public DateTime CapturedAt { get; set; } = DateTime.Now;
    /// <summary>规范化进程名（去掉 .exe、小写）。老文件里可能没有这条 — 读的时候回退 ProcessName。</summary>
    public string GameKey { get; set; } = "";
    public string GameTitle { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string Scene { get; set; } = "";
    public int DurationSeconds { get; set; }
    public int Frames { get; set; }
    public double AvgFps { get; set; }
    public double OnePercentLowFps { get; set; }
    public double P50Ms { get; set; }
    public double P95Ms { get; set; }
    public double P99Ms { get; set; }
    public double FrameTimeStdDevMs { get; set; }
    public double WorstMs { get; set; }
    public string CsvPath { get; set; } = "";
    /// <summary>
    /// Raw frame times in milliseconds; the summary metrics above describe these.
    /// </summary>
    public double[] FrameMs { get; set; } = [];

    /// <summary>
    /// Builds a fresh capture with a new `Id`. A default `CapturedAt` becomes now, and a blank
    /// title falls back to the process name. `FrameMs` is assigned by reference, so both captures
    /// share the same array.
    /// </summary>
    public static PerfCapture FromReport(PerfCapture report, string scene, string gameTitle = "") => new()
    {
        CapturedAt = report.CapturedAt == default ? DateTime.Now : report.CapturedAt,
        GameKey = PerformanceBaseline.GameKey(report.ProcessName),
        GameTitle = string.IsNullOrWhiteSpace(gameTitle) ? report.ProcessName : gameTitle,
        ProcessName = report.ProcessName,
        Scene = scene,
        DurationSeconds = report.DurationSeconds,
        Frames = report.Frames,
        AvgFps = report.AvgFps,
        OnePercentLowFps = report.OnePercentLowFps,
        P50Ms = report.P50Ms,
        P95Ms = report.P95Ms,
        P99Ms = report.P99Ms,
        FrameTimeStdDevMs = report.FrameTimeStdDevMs,
        WorstMs = report.WorstMs,
        CsvPath = report.CsvPath,
        FrameMs = report.FrameMs
    };
}

/// <summary>per-game 分库：History 是所有游戏的记录（最多 80 条），Baseline/Current 是「当前激活游戏」的那一对。</summary>
public sealed class PerfBaselineState
{
    /// <summary>
    /// After `Record` or `ActivateGame`, these point to the same instances stored in History.
    /// </summary>
    public PerfCapture? Baseline { get; set; }
    public PerfCapture? Current { get; set; }
    public string ActiveGameKey { get; set; } = "";
    public List<PerfCapture> History { get; set; } = [];
    public DateTime UpdatedAt { get; set; } = DateTime.Now;
}

public sealed class PerfComparison
{
    public PerfCapture Baseline { get; init; } = new();
    public PerfCapture Current { get; init; } = new();
    public double LowDeltaPct { get; init; }
    public double P99DeltaPct { get; init; }
    public double AvgDeltaPct { get; init; }
    public string Verdict { get; init; } = "";
    public string Detail { get; init; } = "";
    public string Tone { get; init; } = "neutral";
}

public static class PerformanceBaseline
{
    public static string FilePath
    {
        get
        {
            // A non-blank OBTETEC_DATA_DIR replaces the application-data folder as the directory
            // for this file.
            var dataDir = Environment.GetEnvironmentVariable("OBTETEC_DATA_DIR");
            return Path.Combine(
                string.IsNullOrWhiteSpace(dataDir)
                    ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec")
                    : dataDir,
                "perf-baseline.json");
        }
    }

    /// <summary>
    /// Any exception gives an empty state. Migration runs only when History is empty: it archives
    /// the old Baseline, then Current unless it has the same Id.
    /// </summary>
    public static PerfBaselineState Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return new PerfBaselineState();
            var state = JsonSerializer.Deserialize<PerfBaselineState>(File.ReadAllText(FilePath), JsonOptions)
                        ?? new PerfBaselineState();
            state.History ??= [];

            // 1.1 老结构迁移：单一 Baseline/Current 对变成 History 存档；老文件没有 GameKey，按进程名派生
            if (state.History.Count == 0)
            {
                if (state.Baseline is not null) state.History.Add(state.Baseline);
                var oldCurrent = state.Current;
                if (oldCurrent is not null && state.History.All(x => x.Id != oldCurrent.Id))
                    state.History.Add(oldCurrent);
            }

            if (string.IsNullOrWhiteSpace(state.ActiveGameKey))
            {
                // 没有激活游戏时，按现有记录的进程名推出来
                var fallback = state.Baseline?.ProcessName
                               ?? state.Current?.ProcessName
                               ?? state.History.LastOrDefault()?.ProcessName;
                // With no record to derive from, the key stays an empty string and no game is
                // activated.
                state.ActiveGameKey = GameKey(fallback ?? "");
            }

            // ActiveGameKey 可能仍在磁盘但 Baseline/Current 被手工抹过：下一次启动时帮它重新推出来
            if (state.Baseline is null && state.Current is null && !string.IsNullOrWhiteSpace(state.ActiveGameKey))
                ActivateGame(state, state.ActiveGameKey);

            return state;
        }
        catch { return new PerfBaselineState(); }
    }

    /// <summary>规范化键：去首尾空白、去 .exe、小写。GameKey 和 PresentMon 的 ProcessName 统一走这个。</summary>
    public static string GameKey(string processName)
    {
        // The parameter is guarded with `??` as well, e.g. " Game.EXE " becomes "game".
        var s = (processName ?? "").Trim();
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4];
        return s.ToLowerInvariant();
    }

    /// <summary>兼容老记录 — 没有 GameKey 就直接用 ProcessName 派生。</summary>
    public static string EffectiveKey(PerfCapture capture) =>
        string.IsNullOrWhiteSpace(capture.GameKey) ? GameKey(capture.ProcessName) : GameKey(capture.GameKey);

    /// <summary>
    /// Returns a new list, newest first. The key is normalized, so "Game.exe" and "game" give the
    /// same result.
    /// </summary>
    public static IReadOnlyList<PerfCapture> HistoryFor(PerfBaselineState state, string gameKey)
    {
        var key = GameKey(gameKey);
        return state.History.Where(x => EffectiveKey(x) == key).OrderByDescending(x => x.CapturedAt).ToList();
    }

    /// <summary>切换（或首次识别出）游戏，把 Baseline/Current 指向该游戏最近的两条记录，不再混着放。</summary>
    public static void ActivateGame(PerfBaselineState state, string processName, string gameTitle = "")
    {
        // A blank key leaves the state untouched. Records are sorted oldest first: with A, B, C
        // the pair is B/C; with one record it is that record and null; with none both are null.
        var key = GameKey(processName);
        if (string.IsNullOrWhiteSpace(key)) return;
        state.ActiveGameKey = key;
        var runs = state.History.Where(x => EffectiveKey(x) == key).OrderBy(x => x.CapturedAt).ToList();
        state.Baseline = runs.Count >= 2 ? runs[^2] : runs.FirstOrDefault();
        state.Current = runs.Count >= 2 ? runs[^1] : null;
        // Only titles that are blank or equal to the process name get the new title, so titles set
        // earlier by hand are kept.
        if (!string.IsNullOrWhiteSpace(gameTitle))
        {
            foreach (var r in state.History.Where(x => EffectiveKey(x) == key))
                if (string.IsNullOrWhiteSpace(r.GameTitle) || r.GameTitle.Equals(r.ProcessName, StringComparison.OrdinalIgnoreCase))
                    r.GameTitle = gameTitle;
        }
        state.UpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// This does not save. A different game key clears the pair first. A baseline capture clears
    /// Current, and any other capture only replaces Current.
    /// </summary>
    public static void Record(PerfBaselineState state, PerfCapture capture, bool baseline)
    {
        capture.GameKey = string.IsNullOrWhiteSpace(capture.GameKey)
            ? GameKey(capture.ProcessName)
            : GameKey(capture.GameKey);
        if (string.IsNullOrWhiteSpace(capture.GameTitle)) capture.GameTitle = capture.ProcessName;

        // The comparison is ordinal, but both sides are already normalized by `GameKey`.
        if (state.ActiveGameKey != capture.GameKey)
        {
            // 身份变了：老的当前记录对新游戏无意义，丢掉，避免把不同游戏算成同一进程
            state.ActiveGameKey = capture.GameKey;
            state.Baseline = null;
            state.Current = null;
        }

        if (baseline)
        {
            state.Baseline = capture;
            state.Current = null;
        }
        else state.Current = capture;

        // 仍然在 History 里留一份，最多保留 80 条。
        state.History.RemoveAll(x => x.Id == capture.Id);
        state.History.Add(capture);
        // Trimming removes from the front, in order of insertion rather than `CapturedAt`. With 81
        // entries, index 0 goes.
        var overflow = state.History.Count - 80;
        if (overflow > 0) state.History.RemoveRange(0, overflow);
        state.UpdatedAt = DateTime.Now;
    }

    /// <summary>只清当前游戏的记录。</summary>
    public static void ClearActiveGame(PerfBaselineState state)
    {
        // With a blank active key, History is kept and only the pair is cleared.
        var key = state.ActiveGameKey;
        if (!string.IsNullOrWhiteSpace(key))
            state.History.RemoveAll(x => EffectiveKey(x) == GameKey(key));
        state.Baseline = null;
        state.Current = null;
        state.UpdatedAt = DateTime.Now;
        Save(state);
    }

    /// <summary>
    /// The data is written to a ".tmp" file and then moved over the real file, so a failed write
    /// leaves the previous file whole. Errors are swallowed.
    /// </summary>
    public static void Save(PerfBaselineState state)
    {
        try
        {
            state.UpdatedAt = DateTime.Now;
            var dir = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrWhiteSpace(dir)) Directory.CreateDirectory(dir);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state, JsonOptions));
            File.Move(tmp, FilePath, true);
        }
        catch { }
    }

    /// <summary>
    /// Only the file is deleted; any state already loaded in memory is untouched.
    /// </summary>
    public static void Clear()
    {
        try { if (File.Exists(FilePath)) File.Delete(FilePath); }
        catch { }
    }

    /// <summary>
    /// Returns null if either capture is missing or either 1% low is zero or below. A rise in P99
    /// is a longer frame time, which is worse.
    /// </summary>
    public static PerfComparison? Compare(PerfCapture? baseline, PerfCapture? current)
    {
        if (baseline is null || current is null) return null;
        if (baseline.OnePercentLowFps <= 0 || current.OnePercentLowFps <= 0) return null;

        // A zero base gives 0% instead of dividing by zero.
        double Pct(double c, double b) => b > 0 ? (c - b) / b * 100.0 : 0;
        var low = Pct(current.OnePercentLowFps, baseline.OnePercentLowFps);
        var p99 = Pct(current.P99Ms, baseline.P99Ms);
        var avg = Pct(current.AvgFps, baseline.AvgFps);

        string verdict;
        string tone = "neutral";
        bool lowQuiet = Math.Abs(low) < 2.0;
        bool p99Quiet = Math.Abs(p99) < 3.0;
        // Example: low +5, P99 -2 gives "提升" and good; low +5, P99 +4 gives the mixed warn case;
        // low -3, P99 +2 gives "变差"; low exactly 0 with P99 +5 reaches the last, unclear branch.
        if (lowQuiet && p99Quiet)
            verdict = "无显著变化";
        else if (low > 0 && p99 <= 1)
        {
            verdict = "提升";
            tone = "good";
        }
        else if (low < 0 && p99 >= -1)
        {
            verdict = "变差";
            tone = "bad";
        }
        else if (low > 0)
        {
            verdict = "局部提升 · 尖峰增加";
            tone = "warn";
        }
        else if (low < 0)
        {
            verdict = "局部变差 · 尖峰减少";
            tone = "warn";
        }
        else
        {
            verdict = "变化不明确";
        }

        var detail = $"1% Low {SignedPct(low)} · P99 帧时间 {SignedPct(p99)} · 平均帧 {SignedPct(avg)}";
        // Scenes are checked only when both are non-blank, trimmed and ignoring case. A mismatch
        // downgrades a good tone to warn.
        if (!string.IsNullOrWhiteSpace(baseline.Scene) && !string.IsNullOrWhiteSpace(current.Scene) &&
            !string.Equals(baseline.Scene.Trim(), current.Scene.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            detail += " · 场景标记不一致，仅作参考";
            if (tone == "good") tone = "warn";
            if (verdict == "提升") verdict = "提升 · 场景不同";
        }

        return new PerfComparison
        {
            Baseline = baseline,
            Current = current,
            LowDeltaPct = low,
            P99DeltaPct = p99,
            AvgDeltaPct = avg,
            Verdict = verdict,
            Detail = detail,
            Tone = tone
        };
    }

    /// <summary>
    /// Uses one decimal with invariant culture. Zero and positive values get "+", e.g. 3.456 gives
    /// "+3.5%" and -12.34 gives "-12.3%".
    /// </summary>
    public static string SignedPct(double value)
    {
        var s = value.ToString("0.0", CultureInfo.InvariantCulture);
        return value >= 0 ? "+" + s + "%" : s + "%";
    }

    /// <summary>
    /// The same options are used for reading in `Load` and writing in `Save`.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}
