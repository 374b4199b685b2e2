/*
 * Holds per-executable scheduling settings and a CPU layout made of core masks, thread-pair masks
 * and labelled group masks.
 */
namespace Obtetec.Core;

public class SchedRule
{
    public string Exe { get; set; } = "";
    public string Path { get; set; } = "";
    public int Priority { get; set; }
    public ulong Affinity { get; set; }
    /// <summary>
    /// These priority and preference fields start at -1, while Priority and Affinity start at zero.
    /// </summary>
    public int IoPriority { get; set; } = -1;
    public int MemoryPriority { get; set; } = -1;
    public int GpuPriority { get; set; } = -1;
    public bool PriorityBoost { get; set; } = true;
    public int GpuPreference { get; set; } = -1;
    public bool Auto { get; set; }
    public bool UseCpuSets { get; set; }
    public bool EcoQos { get; set; }
}

public class CpuLayout
{
    /// <summary>
    /// Count starts at 1, not zero, before any layout is filled in.
    /// </summary>
    public int Count = 1;
    public List<ulong> Cores = new();
    public List<(ulong Low, ulong Next)> ThreadPairs = new();
    public List<(string Label, ulong Mask)> Groups = new();
}
