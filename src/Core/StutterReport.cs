namespace Obtetec.Core;

/// <summary>
/// The stutter analysis of one capture (StutterBlackBox.Analyze). A default instance stands for
/// "no capture yet".
/// </summary>
public sealed class StutterReport
{
    /// <summary>One stutter: a run of consecutive slow frames.</summary>
    /// <param name="Frame">Index of its first frame in the capture.</param>
    /// <param name="Frames">How many frames in a row were slow.</param>
    /// <param name="PeakMs">The slowest of them.</param>
    /// <param name="AtSeconds">When it began, counted from the start of the capture.</param>
    public sealed record Spike(int Frame, int Frames, double PeakMs, double AtSeconds, bool Severe);

    /// <summary>False when the capture had no usable frame times.</summary>
    public bool HasData { get; init; }
    /// <summary>All stutters, severe ones included.</summary>
    public int Events { get; init; }
    public int Severe { get; init; }
    /// <summary>0–100; 100 means no stutter.</summary>
    public int Score { get; init; }
    /// <summary>S, A, B, C or D, on the same scale as the match report.</summary>
    public string Grade { get; init; } = "";
    public string Summary { get; init; } = "还没有带帧时间的采样。";
    /// <summary>The worst stutters, slowest first (at most five).</summary>
    public List<Spike> Top { get; init; } = [];
}
