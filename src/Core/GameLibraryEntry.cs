/*
 * Row model for one library game, with display strings derived from its running flag and capture
 * history.
 */
namespace Obtetec.Core;

public sealed class GameLibraryEntry
{
    public bool Running { get; set; }
    public bool IsActive { get; set; }
    public int CaptureCount { get; set; }
    public double BestLowFps { get; set; }
    public string Title { get; set; } = "";
    public string ExePath { get; set; } = "";
    public string ProcessName { get; set; } = "";
    public string Key { get; set; } = "";

    public string StatusText => Localization.T(Running ? "运行中" : "未运行");

    /// <summary>
    /// Zero captures gives the no-archive text; otherwise the count and best 1% Low to one decimal,
    /// e.g. 3 and 87.24 show as 87.2.
    /// </summary>
    public string ArchiveText => CaptureCount == 0
        ? Localization.T("还没有性能档案")
        : Localization.T("档案 {0} 次 · 最佳 1% Low {1}", CaptureCount, BestLowFps.ToString("0.0"));
}
