namespace Obtetec.Core;

/// <summary>
/// Outcome of UpdateService.CheckAsync. Manifest is set for UpToDate and Available and null for
/// Failed; Message is the text shown for the outcome (the failure reason for Failed).
/// </summary>
public sealed class UpdateCheckResult
{
    public UpdateCheckStatus Status { get; set; }
    public UpdateManifest? Manifest { get; set; }
    public string Message { get; set; } = "";
}
