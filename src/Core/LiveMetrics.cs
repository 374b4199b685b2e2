using System.Diagnostics;
using System.Net.NetworkInformation;

namespace Obtetec.Core;

/// <summary>
/// Whole-machine network throughput and process count for the home dashboard. Neither throws:
/// a failed read gives 0.
/// </summary>
public static class LiveMetrics
{
    private static readonly object Gate = new();
    private static long _lastBytes = -1;
    private static DateTime _lastAt;

    /// <summary>
    /// Bytes sent plus received on every working, non-loopback interface since the previous call,
    /// in MB per second. The first call only takes the first sample and gives 0.
    /// </summary>
    public static double NetMbPerSec()
    {
        try
        {
            long bytes = 0;
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                var stats = nic.GetIPStatistics();
                bytes += stats.BytesReceived + stats.BytesSent;
            }
            var now = DateTime.UtcNow;
            lock (Gate)
            {
                long last = _lastBytes;
                double seconds = (now - _lastAt).TotalSeconds;
                _lastBytes = bytes;
                _lastAt = now;
                // A counter that went backwards (an adapter went away) gives 0 for this round.
                if (last < 0 || seconds <= 0 || bytes < last) return 0;
                return (bytes - last) / seconds / (1024 * 1024);
            }
        }
        catch { return 0; }
    }

    /// <summary>Number of running processes.</summary>
    public static int ProcessCount()
    {
        try
        {
            var all = Process.GetProcesses();
            foreach (var p in all) p.Dispose();
            return all.Length;
        }
        catch { return 0; }
    }
}
