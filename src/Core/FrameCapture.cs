namespace Obtetec.Core;

/// <summary>
/// Turns a run of frame times (milliseconds between presents, as FpsMonitor reads them from
/// PresentMon) into a performance-baseline capture.
/// </summary>
public static class FrameCapture
{
    /// <summary>
    /// Frame times of zero or less or above 2 s are dropped, as FpsMonitor does; with none left the
    /// result is null. Average FPS is 1000 over the mean frame time and 1% Low is 1000 over the
    /// mean of the slowest 1% (at least one frame), as in FpsMonitor; P50/P95/P99 are nearest-rank
    /// percentiles, the deviation is the population one, and the duration is the frame times'
    /// sum in whole seconds.
    /// </summary>
    public static PerfCapture? FromFrames(string processName, IReadOnlyList<double> frameMs, string scene, string gameTitle = "")
    {
        var frames = frameMs.Where(ms => ms > 0 && ms <= 2000).ToArray();
        if (frames.Length == 0) return null;
        var sorted = frames.Order().ToArray();
        double mean = frames.Average();
        int lowCount = Math.Max(1, (int)Math.Ceiling(sorted.Length * 0.01));
        double Percentile(double q) => sorted[Math.Clamp((int)Math.Ceiling(q * sorted.Length) - 1, 0, sorted.Length - 1)];

        var report = new PerfCapture
        {
            CapturedAt = DateTime.Now,
            ProcessName = processName,
            DurationSeconds = (int)Math.Round(frames.Sum() / 1000),
            Frames = frames.Length,
            AvgFps = 1000 / mean,
            OnePercentLowFps = 1000 / sorted[^lowCount..].Average(),
            P50Ms = Percentile(0.50),
            P95Ms = Percentile(0.95),
            P99Ms = Percentile(0.99),
            FrameTimeStdDevMs = Math.Sqrt(frames.Average(f => (f - mean) * (f - mean))),
            WorstMs = sorted[^1],
            FrameMs = frames
        };
        return PerfCapture.FromReport(report, scene, gameTitle);
    }
}
