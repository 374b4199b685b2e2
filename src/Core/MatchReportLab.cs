/*
 * Turns the latest performance capture, plus an optional earlier one, into a graded report: a
 * 0-100 score, an S-to-D grade, a verdict, one next step and the change in 1% low. Stutter counts
 * come from StutterBlackBox.Analyze, and with no latest capture only a placeholder report is
 * returned.
 */
namespace Obtetec.Core;

/// <summary>
/// 把性能基线滚成一局之后的可执行结论。只摘要可用的帧时间样本，
/// 不把断档、状态和超长事件当作停顿证据。
/// </summary>
public static class MatchReportLab
{
    public static MatchReport Build(PerfCapture? latest, PerfCapture? previous)
    {
        if (latest == null)
        {
            return new MatchReport
            {
                HasData = false,
                Verdict = "还没有可复盘的采样。",
                NextStep = "先在性能基线里采一次当前状态。"
            };
        }

        // Average FPS falls back to the median frame time, so a P50 of 8 ms gives 125 FPS; with
        // neither available the ratio stays 0 and no ratio penalty applies.
        double avgFps = latest.AvgFps > 0 ? latest.AvgFps : latest.P50Ms > 0 ? 1000.0 / latest.P50Ms : 0;
        double low = latest.OnePercentLowFps;
        double ratio = avgFps > 0 ? low / avgFps : 0;
        double p99 = latest.P99Ms;
        var stutter = StutterBlackBox.Analyze(latest);

        int score = 100;
        if (ratio > 0)
        {
            if (ratio < 0.45) score -= 34;
            else if (ratio < 0.55) score -= 24;
            else if (ratio < 0.65) score -= 14;
            else if (ratio < 0.72) score -= 7;
        }
        if (p99 > 0 && latest.P50Ms > 0)
        {
            double tail = p99 / latest.P50Ms;
            if (tail >= 3.2) score -= 20;
            else if (tail >= 2.5) score -= 12;
            else if (tail >= 2.0) score -= 5;
        }
        // Severe stutters cost 8 each and other events 3 each, capped at 20. For example, ratio
        // 0.5 costs 24, P99 20 ms over P50 8 ms is 2.5 and costs 12, and 1 severe in 3 events
        // costs 14, leaving 50, grade C.
        score -= Math.Min(20, stutter.Severe * 8 + Math.Max(0, stutter.Events - stutter.Severe) * 3);
        score = Math.Clamp(score, 0, 100);

        string grade = score >= 90 ? "S" : score >= 78 ? "A" : score >= 65 ? "B" : score >= 50 ? "C" : "D";
        string verdict;
        string nextStep;

        if (ratio >= 0.70) verdict = "低帧与平均帧同步，当前设置可以继续打。";
        else if (ratio >= 0.55) verdict = "平均帧尚可，但 1% Low 偏低，团战/复杂场景会先掉。";
        else verdict = "低帧明显落后，先处理后台占用、显存或画质，不要继续加超频。";

        if (stutter.Severe > 0)
            nextStep = "先复现最重卡顿：记下发生时间、场景与当时负载，再采一次同场景对比。";
        else if (p99 > 0 && latest.P50Ms > 0 && p99 / latest.P50Ms >= 2.5)
            nextStep = "尾帧偏长：优先降阴影、体积雾和光追，再观察 P99。";
        else if (ratio > 0 && ratio < 0.65)
            nextStep = "先固定帧率上限并降低 CPU 侧负载，再看 1% Low 是否抬升。";
        else
            nextStep = "保持当前设置，下一局用同一场景再采一次确认稳定。";

        string delta = "—";
        if (previous != null && previous.OnePercentLowFps > 0 && low > 0)
        {
            // Gives the percent change in 1% low against the previous capture; the format always
            // prints a sign, so 55 against 50 gives +10.0%.
            double d = (low - previous.OnePercentLowFps) * 100.0 / previous.OnePercentLowFps;
            delta = $"{d:+0.0;-0.0;0.0}% 对比上一场";
        }

        return new MatchReport
        {
            HasData = true,
            Grade = grade,
            Score = score,
            Verdict = verdict,
            NextStep = nextStep,
            Delta = delta,
            Footer = $"{latest.Scene} · {latest.DurationSeconds:0}s · {latest.Frames} 帧"
        };
    }
}
