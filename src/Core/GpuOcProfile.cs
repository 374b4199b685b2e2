namespace Obtetec.Core;

/// <summary>
/// One built-in overclock profile of GpuOcProfileCatalog: a card model, a tier (轻度 / 中度 /
/// 极度), core and memory offsets in MHz and a power limit in percent of the card's default.
/// ModelKey is the normalised model name a GPU name is matched against; SearchKey adds the tier.
/// The *Text members are what the library window shows.
/// </summary>
public sealed class GpuOcProfile
{
    public string Model { get; set; } = "";
    public string Series { get; set; } = "";
    public string Tier { get; set; } = "";
    public int CoreOffset { get; set; }
    public int MemoryOffset { get; set; }
    public int PowerLimit { get; set; }
    public string ModelKey { get; set; } = "";
    public string SearchKey { get; set; } = "";

    public string TierLabel => Tier + "档";
    public string SeriesLabel => "GeForce " + Series + " 系列";
    public string CoreText => GpuTuning.Signed(CoreOffset) + " MHz";
    public string MemoryText => GpuTuning.Signed(MemoryOffset) + " MHz";
    public string PowerText => PowerLimit + "%";
    public string OffsetText => GpuTuning.Signed(CoreOffset) + " / " + GpuTuning.Signed(MemoryOffset) + " MHz";

    /// <summary>What the tier is meant for; the extreme tier is for short checks only.</summary>
    public string Note => Tier switch
    {
        "轻度" => "小幅偏移，适合日常使用。",
        "中度" => "更高偏移，应用后请用游戏或压力测试确认稳定。",
        "极度" => "只建议短时验证，不建议日常使用。",
        _ => "",
    };
}
