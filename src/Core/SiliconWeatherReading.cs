namespace Obtetec.Core;

/// <summary>
/// One sample of the CPU, GPU and memory readings that Controls/SiliconWeatherPanel draws. A
/// negative CpuUsage or GpuFanPercent, a null temperature and a zero total, limit or clock each
/// mean "no reading", and the panel shows a dash for it; the GPU fields count only while
/// GpuAvailable is true.
/// </summary>
public sealed class SiliconWeatherReading
{
    public int CpuUsage { get; init; } = -1;
    public int? CpuTempC { get; init; }
    public double CpuGhz { get; init; }
    public string CpuName { get; init; } = "";

    public bool GpuAvailable { get; init; }
    public string GpuName { get; init; } = "";
    public int GpuTempC { get; init; }
    public int GpuUtil { get; init; }
    public int GpuFanPercent { get; init; } = -1;
    public double GpuCoreMhz { get; init; }
    public double GpuMaxCoreMhz { get; init; }
    public int GpuPowerW { get; init; }
    public int GpuPowerLimitW { get; init; }
    /// <summary>GpuPowerW as a percentage of GpuPowerLimitW.</summary>
    public double GpuPowerPct { get; init; }

    public double MemUsedMb { get; init; }
    public double MemTotalMb { get; init; }
    public int MemPercent { get; init; }
    public int? MemTempC { get; init; }
}
