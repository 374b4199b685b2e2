namespace Obtetec.Core;

/// <summary>
/// 表示一个可选的 GPU 识别对象。<see cref="InstanceId"/> 是稳定设备实例路径，
/// 用于伪装判断与还原时只命中同一块物理显卡。
/// </summary>
public class GpuAdapter
{
    /// <summary>基础显示名。</summary>
    public string Name { get; set; }
    /// <summary>设备当前显示名。</summary>
    public string LiveName { get; set; }
    /// <summary>硬件源 OEM 字符串。</summary>
    public string HardwareName { get; set; }
    /// <summary>是否已伪装。</summary>
    public bool Spoofed { get; set; }
    /// <summary>物理设备实例路径。</summary>
    public string InstanceId { get; set; }
    public string DeviceKey { get; set; }
    public string Vendor { get; set; }
    /// <summary>
    /// Above zero, it makes a non-primary adapter show the integrated or secondary label in Tag.
    /// </summary>
    public long MemoryMb { get; set; }
    /// <summary>
    /// In Tag this outranks MemoryMb but not Spoofed.
    /// </summary>
    public bool IsPrimary { get; set; }
    /// <summary>用于列表展示的简短标签。</summary>
    public string Tag => Spoofed ? "已伪装为 " + LiveName :
        IsPrimary ? "独立显卡 · 优先" : MemoryMb > 0 ? "核显 / 副卡" : "显示适配器";
}

/// <summary>持久化的伪装备份，用于按设备实例路径级别的精确还原。</summary>
public class GpuBackup
{
    /// <summary>
    /// Restore looks up a backup by this path, so it stays tied to one physical card.
    /// </summary>
    public string InstanceId { get; set; }
    public string DeviceDesc { get; set; }
    public string FriendlyName { get; set; }
    public string ClassKey { get; set; }
    public string DriverDesc { get; set; }
    public string AppliedName { get; set; }
    public string OriginalName { get; set; }
    public DateTime Time { get; set; }
}
