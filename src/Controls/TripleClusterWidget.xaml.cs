/*
 * Feeds CPU, GPU and memory readings to three SportsGauge dials through the IGaugeCluster Update
 * call, formatting clocks as text. The memory dial passes a null temperature with showTemp false,
 * so its frequency readout is centred.
 */
using System.Windows.Controls;

namespace Obtetec.Controls;

/// <summary>
/// Three SportsGauge units: CPU, GPU, MEM.
/// </summary>
public partial class TripleClusterWidget : UserControl, IGaugeCluster
{
    public TripleClusterWidget()
    {
        InitializeComponent();
    }

    public void Update(double cpuUsage, int? cpuTempC, double cpuGhz,
        double gpuUsage, int? gpuTempC, double gpuGhz,
        double memUsage, int memSpeedMt)
    {
        CpuGauge.SetReading("CPU", "PROCESSOR", cpuUsage, cpuTempC, FormatGhz(cpuGhz));
        GpuGauge.SetReading("GPU", "GRAPHICS", gpuUsage, gpuTempC, FormatGhz(gpuGhz));
        MemGauge.SetReading("MEM", "SYSTEM", memUsage, null, FormatMem(memSpeedMt), showTemp: false);
    }

    private static string FormatGhz(double ghz) => ghz > 0.05 ? $"{ghz:0.0} GHz" : "—";

    /// <summary>
    /// Zero or negative memory speed shows a dash; 6000 becomes "6000 MT/s".
    /// </summary>
    private static string FormatMem(int mt) => mt > 0 ? $"{mt} MT/s" : "—";
}
