/*
 * Named uint constants for driver profile setting IDs, so callers can use a setting by name
 * instead of by number. The class holds no state and no logic; every value is fixed at compile
 * time.
 */
namespace Obtetec.Core;

/// <summary>NVIDIA driver profile setting identifiers.</summary>
public static class NvIds
{
    /// <summary>
    /// Override and preset IDs come in pairs, one pair for each feature named here.
    /// </summary>
    public const uint DlssSrOverride = 283385345u;
    public const uint DlssSrPreset = 283385331u;
    public const uint DlssRrOverride = 283385346u;
    public const uint DlssRrPreset = 283385335u;
    public const uint DlssFgOverride = 283385347u;
    public const uint DlssForcedModelPreset = 6505105u;
    public const uint SrMode = 279951208u;
    public const uint SrCustomRatio = 281532036u;
    public const uint AaTransparency = 284217130u;
    public const uint TextureFilterQuality = 13510289u;
    public const uint PowerManagement = 274197361u;
    public const uint CudaSysmemFallback = 283962569u;
    public const uint AnisoLevel = 270426537u;
    public const uint AnisoMode = 282245910u;
    public const uint AnisoFilterOptimization = 8703344u;
    public const uint AnisoSampleOptimization = 15151633u;
    public const uint MonitorTechnology = 279476687u;
    /// <summary>
    /// Two enable IDs, V1 and V2, sit side by side here.
    /// </summary>
    public const uint RbarEnableV1 = 983226u;
    public const uint RbarOptions = 983227u;
    public const uint RbarEnableV2 = 784929u;
    public const uint RbarExprModes = 12623113u;
    public const uint LowLatencyMode = 390467u;
    public const uint ShaderCacheSize = 11306135u;
    public const uint MaxPrerenderedFrames = 8102046u;
}
