namespace Obtetec.Core;

/// <summary>Installer download progress: bytes received so far out of the expected total.</summary>
public sealed record UpdateProgress(long Received, long Total)
{
    /// <summary>0–100; 0 while the total is unknown.</summary>
    public double Percent => Total > 0 ? Received * 100.0 / Total : 0;

    /// <summary>For example "1.5 MB / 40 MB".</summary>
    public string Text => UpdateService.FormatSize(Received) + " / " + UpdateService.FormatSize(Total);
}
