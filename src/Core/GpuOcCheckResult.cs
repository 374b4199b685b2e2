namespace Obtetec.Core;

/// <summary>
/// Whether a profile can be applied to the card now read (GpuOcProfileCatalog.Check), or whether
/// the saved logon profile was applied (GpuOcAutoApply.ApplySaved). Message says why or what;
/// PowerWatts is the profile's power limit in watts for this card, set only when a check passes.
/// </summary>
public sealed class GpuOcCheckResult
{
    public bool Ok { get; set; }
    public string Message { get; set; } = "";
    public int PowerWatts { get; set; }
}
