/*
 * Holds plain data types for driver setting reads, game entries and per-game configs, where -1
 * marks an unset value. NvDb finds whichever driver settings database copies exist and sets or
 * reads their read-only file attribute. IsLocked is true only when at least one copy exists and
 * every found copy is read-only. SetLocked tries every copy and gathers per-file errors rather
 * than stopping at the first.
 */
using System.IO;

namespace Obtetec.Core;

/// <summary>某个驱动设置字段的即时读取结果（id / 是否存在 / 是否预定义 / 当前值 / 状态）。</summary>
public class NvFieldState
{
    public uint Id { get; set; }
    public bool Exists { get; set; }
    public bool IsPredefined { get; set; }
    public uint Value { get; set; }
    public uint Status { get; set; }
}

/// <summary>驱动设置库里的一个游戏条目（名称 / 可执行文件 / 所属档案 / 是否用户档案）。</summary>
public class NvGameEntry
{
    public string Name { get; set; }
    public string Exe { get; set; }
    public string Profile { get; set; }
    public bool IsUserProfile { get; set; }
}

/// <summary>某个游戏的驱动配置，-1 表示未设置。</summary>
public class NvConfig
{
    public bool Found { get; set; }
    public string Preset { get; set; } = "";
    public int SrOverride { get; set; } = -1;
    public int SrMode { get; set; } = -1;
    public int RrOverride { get; set; } = -1;
    public int FgOverride { get; set; } = -1;
    public int AaTransparency { get; set; } = -1;
    public int TextureFilter { get; set; } = -1;
    public int PowerMode { get; set; } = -1;
}

/// <summary>NVIDIA 驱动设置数据库的文件属性只读锁：防止驱动更新覆盖游戏配置。
/// 需要保存配置时必须先解除。</summary>
public static class NvDb
{
    /// <summary>数据库文件可能有主/备两份，都要锁，否则驱动会拿没锁的那份覆盖回去。</summary>
    private static readonly string[] Names = ["nvdrsdb0.bin", "nvdrsdb1.bin"];

    private static string Dir => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
        + @"\NVIDIA Corporation\Drs";

    /// <summary>
    /// Returns only the copies present right now, in Names order; when neither exists the list is
    /// empty, so callers check Count first.
    /// </summary>
    private static List<string> Files()
    {
        var list = new List<string>();
        foreach (var n in Names)
        {
            var p = Path.Combine(Dir, n);
            if (File.Exists(p)) list.Add(p);
        }
        return list;
    }

    /// <summary>至少找到一份数据库文件。</summary>
    public static bool Available => Files().Count > 0;

    /// <summary>存在且所有副本都是只读。</summary>
    public static bool IsLocked()
    {
        var fs = Files();
        if (fs.Count == 0) return false;
        foreach (var f in fs)
        {
            // Any writable copy, or one whose attributes cannot be read, makes the result false;
            // for example, if nvdrsdb0.bin is read-only and nvdrsdb1.bin is writable, the result
            // is false.
            try { if ((File.GetAttributes(f) & FileAttributes.ReadOnly) == 0) return false; }
            catch { return false; }
        }
        return true;
    }

    public static (bool ok, string msg) SetLocked(bool locked)
    {
        var fs = Files();
        if (fs.Count == 0) return (false, "没找到 NVIDIA 驱动设置数据库（请确认已安装 NVIDIA 驱动）");
        var errs = new List<string>();
        foreach (var f in fs)
        {
            try
            {
                var attr = File.GetAttributes(f);
                // Only the ReadOnly bit is changed; every other attribute is kept as read.
                attr = locked ? (attr | FileAttributes.ReadOnly) : (attr & ~FileAttributes.ReadOnly);
                File.SetAttributes(f, attr);
            }
            catch (Exception e) { errs.Add(Path.GetFileName(f) + "：" + e.Message); }
        }
        // Copies already changed stay changed when another copy fails, so the files can end up
        // mixed.
        if (errs.Count > 0) return (false, string.Join("；", errs));
        return (true, locked ? "已锁定为只读，驱动更新不会覆盖游戏配置" : "已解除只读，可以正常保存配置");
    }
}
