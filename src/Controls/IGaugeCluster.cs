/*
 * Contract for a gauge display that takes CPU, GPU and memory readings in one call, where either
 * temperature may be absent.
 */
using System.Windows;
using System.Windows.Media.Effects;
using Obtetec.Controls;
using Obtetec.Core;

namespace Obtetec.Controls;

public interface IGaugeCluster
{
    void Update(double cpuUsage, int? cpuTempC, double cpuGhz,
                double gpuUsage, int? gpuTempC, double gpuGhz,
                double memUsage, int memSpeedMt);
}
