namespace Obtetec.Core;

/// <summary>
/// 卡顿黑匣子：在一次采样的帧时间里找出卡顿事件、分出严重级别并打分。
/// </summary>
public static class StutterBlackBox
{
    /// <summary>
    /// A frame is slow when it takes at least twice the median frame time and at least 8 ms more
    /// than it (so sub-millisecond wobble at very high frame rates does not count); consecutive
    /// slow frames are one stutter. A stutter is severe when its slowest frame takes at least four
    /// times the median and at least 50 ms (under 20 FPS for that moment). Frame times of zero or
    /// less, or above 2 s (loading, pauses: what FpsMonitor drops too), are no evidence: they end a
    /// run and do not count. The score starts at 100 and loses 15 per severe and 5 per other
    /// stutter. A null capture or one without usable frames gives a report with HasData false.
    /// </summary>
    public static StutterReport Analyze(PerfCapture? capture)
    {
        var frames = capture?.FrameMs ?? [];
        var usable = frames.Where(Usable).Order().ToArray();
        if (usable.Length == 0) return new StutterReport();

        double median = usable[usable.Length / 2];
        double slow = Math.Max(median * 2, median + 8);
        double severe = Math.Max(median * 4, 50);

        var spikes = new List<StutterReport.Spike>();
        double elapsedMs = 0;
        for (int i = 0; i < frames.Length;)
        {
            if (!Usable(frames[i]) || frames[i] < slow)
            {
                elapsedMs += Math.Max(frames[i], 0);
                i++;
                continue;
            }
            int start = i;
            double at = elapsedMs, peak = 0;
            for (; i < frames.Length && Usable(frames[i]) && frames[i] >= slow; i++)
            {
                peak = Math.Max(peak, frames[i]);
                elapsedMs += frames[i];
            }
            spikes.Add(new StutterReport.Spike(start, i - start, peak, at / 1000, peak >= severe));
        }

        int severeCount = spikes.Count(s => s.Severe);
        int score = Math.Clamp(100 - severeCount * 15 - (spikes.Count - severeCount) * 5, 0, 100);
        var top = spikes.OrderByDescending(s => s.PeakMs).Take(5).ToList();
        return new StutterReport
        {
            HasData = true,
            Events = spikes.Count,
            Severe = severeCount,
            Score = score,
            Grade = score >= 90 ? "S" : score >= 78 ? "A" : score >= 65 ? "B" : score >= 50 ? "C" : "D",
            Summary = top.Count == 0
                ? $"{usable.Length} 帧内没有卡顿"
                : $"最重 {top[0].PeakMs:0}ms · 第 {top[0].AtSeconds:0.0} 秒",
            Top = top
        };
    }

    private static bool Usable(double ms) => ms > 0 && ms <= 2000;
}
