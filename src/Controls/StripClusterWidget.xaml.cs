/*
 * Feeds CPU, GPU and memory readings to three StripGauge units through the IGaugeCluster Update
 * call, turning clock speeds into display strings first. Memory gets no temperature, so that
 * readout is hidden.
 */
using System.Windows.Controls;

namespace Obtetec.Controls;

/// <summary>
/// Three StripGauge units: CPU, GPU, MEM.
/// </summary>
public partial class StripClusterWidget : UserControl, IGaugeCluster
{
    public StripClusterWidget()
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

    /// <summary>
    /// Clocks at or below 0.05 GHz show a dash; 3.456 becomes "3.5 GHz".
    /// </summary>
    private static string FormatGhz(double ghz) => ghz > 0.05 ? $"{ghz:0.0} GHz" : "—";

    private static string FormatMem(int mt) => mt > 0 ? $"{mt} MT/s" : "—";
}
