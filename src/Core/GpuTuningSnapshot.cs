namespace Obtetec.Core;

/// <summary>
/// One reading of the GPU by GpuTuning.Read: the nvidia-smi telemetry this class inherits, the
/// NVAPI P-state and boost-table offsets, fan state and the temperature target, with the settings
/// now in force (Current) and the stock settings (Stock). Ok is false when neither nvidia-smi nor
/// NVAPI answered, as on a machine without an NVIDIA GPU; Error then says why.
/// </summary>
public sealed class GpuTuningSnapshot : SmiTelemetry
{
    public bool Ok { get; set; }
    public string Error { get; set; } = "";
    public bool Elevated { get; set; }

    /// <summary>The card's name as nvidia-smi reports it (the inherited Name).</summary>
    public string GpuName { get => Name; set => Name = value; }

    /// <summary>GPU utilisation in percent (the inherited Util).</summary>
    public int GpuUsagePercent => Util;

    public bool PowerSupported { get; set; }

    public bool OffsetSupported { get; set; }
    public bool MemorySupported { get; set; }
    public int CoreOffset { get; set; }
    public int CoreOffsetMin { get; set; }
    public int CoreOffsetMax { get; set; }
    public int MemoryOffset { get; set; }
    public int MemoryOffsetMin { get; set; }
    public int MemoryOffsetMax { get; set; }

    public bool BoostReadable { get; set; }
    public int BoostCoreOffset { get; set; }
    public bool BoostMemoryReadable { get; set; }
    public int BoostMemoryOffset { get; set; }

    /// <summary>The boost-table core offset when it is readable and non-zero, else the P-state offset.</summary>
    public int EffectiveCoreOffset { get; set; }

    public bool FanSupported { get; set; }
    public int FanCount { get; set; }
    public int FanAvgRpm { get; set; }
    public int FanMin { get; set; }
    public int FanMax { get; set; }
    public int FanControlLevel { get; set; }
    /// <summary>The driver's fan mode: 1 is manual, 0 automatic.</summary>
    public int FanMode { get; set; }

    /// <summary>True when fan control is readable and set to manual.</summary>
    public bool FanManual => FanSupported && FanMode == 1;

    public int TempTargetC { get; set; }
    public int TempMinC { get; set; }
    public int TempMaxC { get; set; }
    public bool TempSupported { get; set; }
    public int HotspotC { get; set; }

    /// <summary>True while another tuning tool (MSI Afterburner) runs; writes are refused then.</summary>
    public bool ThirdPartyActive { get; set; }
    public string ThirdPartyName { get; set; } = "";

    public GpuTuningSettings Current { get; set; } = new();
    public GpuTuningSettings Stock { get; set; } = new();
}
