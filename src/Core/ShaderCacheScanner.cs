/*
 * Plain mutable data holders with no logic of their own. ShaderInfo gathers cache counts, byte
 * sizes, paths, driver strings and read-error text, and lists per-file entries as ShaderNvphFile
 * objects. ShaderHealth and ShaderDriverReport carry a level and badge text, and ShaderHealth adds
 * display rows.
 */
namespace Obtetec.Core;

/// <summary>
/// String properties start as empty strings and lists start as new empty lists, so readers need no
/// null checks unless a caller assigns null.
/// </summary>
public sealed class ShaderInfo
{
    public bool IsNvidia { get; set; }
    public bool PsoExists { get; set; }
    public bool DxCacheExists { get; set; }
    public int GameVerCount { get; set; }
    public long PsoBytes { get; set; }
    public int PsoFiles { get; set; }
    public int PsoDataFiles { get; set; }
    public int NvphCount { get; set; }
    public long NvphBytes { get; set; }
    public long UshaderBytes { get; set; }
    public DateTime LastWrite { get; set; }
    public string GameRoot { get; set; } = "";
    public string GameExe { get; set; } = "";
    public string PsoPath { get; set; } = "";
    public string VariantFolder { get; set; } = "";
    public string GameVersion { get; set; } = "";
    public string Adapter { get; set; } = "";
    public string DriverTag { get; set; } = "";
    public string CurrentGpu { get; set; } = "";
    public string GpuVendor { get; set; } = "";
    public string DriverVersion { get; set; } = "";
    public string DriverSource { get; set; } = "";
    public string DxCachePath { get; set; } = "";
    public List<string> GameVerFolders { get; set; } = new();
    public List<ShaderNvphFile> NvphFiles { get; set; } = new();
    public string PsoReadError { get; set; } = "";
    public string DxReadError { get; set; } = "";
}

public sealed class ShaderNvphFile
{
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public long Size { get; set; }
}

public sealed class ShaderHealthRow
{
    public string Label { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>
    /// IsBad and IsGood are separate flags, and nothing here stops both from being set or both from
    /// being clear.
    /// </summary>
    public bool IsBad { get; set; }
    public bool IsGood { get; set; }
}

public sealed class ShaderHealth
{
    /// <summary>
    /// Level is not initialized, so it starts at the enum's zero value.
    /// </summary>
    public ShaderHealthLevel Level { get; set; }
    /// <summary>
    /// Badge starts as fixed placeholder text, whereas ShaderDriverReport.Badge starts empty.
    /// </summary>
    public string Badge { get; set; } = "待检测";
    public string Summary { get; set; } = "";
    public string Advice { get; set; } = "";
    public List<ShaderHealthRow> Rows { get; set; } = new();
}

public sealed class ShaderDriverReport
{
    public ShaderHealthLevel Level { get; set; }
    public string Badge { get; set; } = "";
    public string Detail { get; set; } = "";
}
