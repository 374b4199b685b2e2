namespace Obtetec.Core;

/// <summary>
/// Outcome of GpuTuning.Apply or RestoreDefault: Success, a one-line Message, a Detail for the
/// dialog, and the snapshot read back after the writes (or the one read before a refusal; null
/// when nothing could be read).
/// </summary>
public sealed class GpuTuningApplyResult
{
    public bool Success { get; set; }
    public string Message { get; set; } = "";
    public string Detail { get; set; } = "";
    public GpuTuningSnapshot? Snapshot { get; set; }
}
