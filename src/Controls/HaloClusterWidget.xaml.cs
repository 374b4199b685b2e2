/*
 * Passes CPU, GPU and memory readings to three child gauges, turning clock and memory speed into
 * text first; the memory gauge gets no temperature.
 */
using System.Windows;
using System.Windows.Controls;

namespace Obtetec.Controls;

public partial class HaloClusterWidget : UserControl, IGaugeCluster
{
    public HaloClusterWidget()
    {
        InitializeComponent();
    }

    public void Update(
        double cpuUsage, int? cpuTempC, double cpuGhz,
        double gpuUsage, int? gpuTempC, double gpuGhz,
        double memUsage, int memSpeedMt)
    {
        CpuGauge.SetReading("CPU", "PROCESSOR", cpuUsage, cpuTempC, FormatGhz(cpuGhz), true);
        GpuGauge.SetReading("GPU", "GRAPHICS", gpuUsage, gpuTempC, FormatGhz(gpuGhz), true);
        MemGauge.SetReading("MEM", "SYSTEM", memUsage, null, FormatMem(memSpeedMt), false);
    }

    /// <summary>
    /// The negated comparison also turns NaN into the dash; 3.46 becomes "3.5 GHz".
    /// </summary>
    private static string FormatGhz(double ghz) => !(ghz > 0.05) ? "—" : $"{ghz:0.0} GHz";
    private static string FormatMem(int mt) => mt <= 0 ? "—" : $"{mt} MT/s";
}
