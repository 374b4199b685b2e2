/*
 * Holds one snapshot of a frame-rate monitor, plus display texts that show a dash when the sample
 * is missing or stale.
 */
namespace Obtetec.Core;

/// <summary>Snapshot of the FPS monitor.</summary>
public sealed class FpsState
{
    public bool Running { get; set; }
    public bool NeedsElevation { get; set; }
    public string ProcessName { get; set; } = "";
    public double Fps { get; set; }
    public double OnePercentLow { get; set; }
    public double AvgFps { get; set; }
    public double[] RecentFrameMs { get; set; } = Array.Empty<double>();
    public string Message { get; set; } = "";
    public DateTime At { get; set; }

    /// <summary>
    /// Data counts as live only when FPS is positive and the sample was taken under three seconds
    /// ago. A 144 FPS sample from four seconds ago therefore shows as a dash.
    /// </summary>
    public bool HasData => Fps > 0 && (DateTime.Now - At).TotalSeconds < 3;
    public string FpsText => HasData ? Fps.ToString("0") : "—";
    /// <summary>
    /// The 1% low also needs its own positive value before it is shown.
    /// </summary>
    public string LowText => HasData && OnePercentLow > 0 ? OnePercentLow.ToString("0.0") : "—";
}
