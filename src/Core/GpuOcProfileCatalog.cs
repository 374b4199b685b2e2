using System.Linq;

namespace Obtetec.Core;

public static class GpuOcProfileCatalog
{
    public const string SourceUrl = "https://www.nvidia.com/en-us/geforce/graphics-cards/compare/";

    /// <summary>
    /// Clocks are in MHz and TgpW is in watts. Series selects the factor rows and must match a
    /// switch label exactly, or the default row is used.
    /// </summary>
    private sealed record Spec(
        string Model,
        string Series,
        int BoostMhz,
        int MemoryClockMhz,
        int TgpW);

    // 只保存有真实 Nvidia Boost 频率的消费级显卡。
    private static readonly Spec[] Specs =
    [
        new("RTX 2060", "RTX 20", 1650, 7000, 160),
        new("RTX 2060 SUPER", "RTX 20", 1650, 7000, 175),
        new("RTX 2070", "RTX 20", 1710, 7000, 185),
        new("RTX 2070 SUPER", "RTX 20", 1770, 7000, 215),
        new("RTX 2080", "RTX 20", 1800, 7000, 225),
        new("RTX 2080 SUPER", "RTX 20", 1820, 7750, 250),
        new("RTX 2080 Ti", "RTX 20", 1640, 7000, 260),

        new("RTX 3050", "RTX 30", 1780, 7000, 130),
        new("RTX 3060", "RTX 30", 1780, 7500, 170),
        new("RTX 3060 Ti", "RTX 30", 1670, 7000, 200),
        new("RTX 3070", "RTX 30", 1730, 7000, 220),
        new("RTX 3070 Ti", "RTX 30", 1770, 9500, 290),
        new("RTX 3080", "RTX 30", 1710, 9500, 320),
        new("RTX 3080 Ti", "RTX 30", 1670, 9500, 350),
        new("RTX 3090", "RTX 30", 1700, 9750, 350),
        new("RTX 3090 Ti", "RTX 30", 1860, 10500, 450),

        new("RTX 4060", "RTX 40", 2460, 8500, 115),
        new("RTX 4060 Ti", "RTX 40", 2540, 9000, 160),
        new("RTX 4070", "RTX 40", 2480, 10500, 200),
        new("RTX 4070 SUPER", "RTX 40", 2480, 10500, 220),
        new("RTX 4070 Ti", "RTX 40", 2610, 10500, 285),
        new("RTX 4070 Ti SUPER", "RTX 40", 2610, 10500, 285),
        new("RTX 4080", "RTX 40", 2510, 11200, 320),
        new("RTX 4080 SUPER", "RTX 40", 2550, 11500, 320),
        new("RTX 4090", "RTX 40", 2520, 10500, 450),

        new("RTX 5050", "RTX 50", 2570, 10000, 130),
        new("RTX 5060", "RTX 50", 2500, 14000, 145),
        new("RTX 5060 Ti", "RTX 50", 2570, 14000, 180),
        new("RTX 5070", "RTX 50", 2510, 14000, 250),
        new("RTX 5070 Ti", "RTX 50", 2450, 14000, 300),
        new("RTX 5080", "RTX 50", 2620, 15000, 360),
        new("RTX 5090", "RTX 50", 2410, 14000, 575),
    ];

    /// <summary>
    /// Built once when the type initialises, with three entries per spec in light, medium, extreme
    /// order.
    /// </summary>
    public static readonly IReadOnlyList<GpuOcProfile> All = Build();

    private static IReadOnlyList<GpuOcProfile> Build()
    {
        var list = new List<GpuOcProfile>(Specs.Length * 3);
        foreach (var spec in Specs)
        {
            var core = CoreFactors(spec.Series);
            var memory = MemoryFactors(spec.Series);
            // High-TGP cards get smaller core offsets. For RTX 4090: 2520 × 0.030 × 0.80 = 60.48,
            // truncated to 60, which stays 60 after rounding.
            var thermalReserve = spec.TgpW >= 450
                ? 0.80
                : spec.TgpW >= 320
                    ? 0.90
                    : 1.00;

            // Casting to int truncates before RoundTo. For RTX 3060: 1780 × 0.030 = 53.4, giving
            // 53, which rounds to 50.
            Add(list, spec, "轻度",
                RoundTo((int)(spec.BoostMhz * core.Light * thermalReserve), 10),
                RoundTo((int)(spec.MemoryClockMhz * memory.Light), 50),
                100);
            Add(list, spec, "中度",
                RoundTo((int)(spec.BoostMhz * core.Medium * thermalReserve), 10),
                RoundTo((int)(spec.MemoryClockMhz * memory.Medium), 50),
                105);
            // Only the extreme memory offset is clamped to 50..1000. For RTX 5080: 15000 × 0.075 =
            // 1125, which rounds to 1150 and is clamped to 1000. Medium tops out at 750, so
            // extreme never falls below it.
            Add(list, spec, "极度",
                RoundTo((int)(spec.BoostMhz * core.Extreme * thermalReserve), 10),
                Math.Clamp(RoundTo((int)(spec.MemoryClockMhz * memory.Extreme), 50), 50, 1000),
                110);
        }

        return list;
    }

    private static void Add(List<GpuOcProfile> list, Spec spec, string tier, int core, int memory, int power)
    {
        var key = Normalize(spec.Model);
        list.Add(new GpuOcProfile
        {
            Model = spec.Model,
            Series = spec.Series,
            Tier = tier,
            CoreOffset = core,
            MemoryOffset = memory,
            PowerLimit = power,
            ModelKey = key,
            SearchKey = key + "|" + Normalize(tier),
        });
    }

    /// <summary>
    /// RTX 20 and RTX 30 fall through to the default row.
    /// </summary>
    private static (double Light, double Medium, double Extreme) CoreFactors(string series) => series switch
    {
        "RTX 50" => (0.035, 0.055, 0.080),
        "RTX 40" => (0.030, 0.045, 0.065),
        _ => (0.030, 0.050, 0.070),
    };

    private static (double Light, double Medium, double Extreme) MemoryFactors(string series)
    {
        return series == "RTX 50"
            ? (0.025, 0.050, 0.075)
            : (0.020, 0.040, 0.060);
    }

    /// <summary>
    /// Zero or negative input gives 0, which AuditAll then reports. Midpoints round away from zero,
    /// so 1125 with step 50 becomes 1150.
    /// </summary>
    private static int RoundTo(int value, int step)
    {
        if (value <= 0) return 0;
        return (int)(Math.Round(value / (double)step, MidpointRounding.AwayFromZero) * step);
    }

    /// <summary>
    /// Uppercasing must come first because the ordinal replaces only match upper case. "NVIDIA
    /// GeForce RTX 4070 Ti SUPER" becomes "4070TISUPER". Any other suffix is kept, so "RTX 4070
    /// Laptop GPU" does not give "4070".
    /// </summary>
    public static string Normalize(string value) => value.Trim()
        .ToUpperInvariant()
        .Replace("GEFORCE", "", StringComparison.Ordinal)
        .Replace("NVIDIA", "", StringComparison.Ordinal)
        .Replace("RTX", "", StringComparison.Ordinal)
        .Replace(" ", "", StringComparison.Ordinal)
        .Replace("-", "", StringComparison.Ordinal)
        .Replace("_", "", StringComparison.Ordinal);

    /// <summary>
    /// An unknown tier ranks 99 and sorts after the known three.
    /// </summary>
    private static int TierRank(string tier) => tier switch
    {
        "轻度" => 0,
        "中度" => 1,
        "极度" => 2,
        _ => 99,
    };

    public static GpuOcAuditResult AuditAll()
    {
        var result = new GpuOcAuditResult { Total = All.Count };
        if (All.Count != Specs.Length * 3)
            result.Issues.Add($"条数异常：{All.Count}，应为 {Specs.Length * 3}");

        // Groups on the raw tier, while SearchKey uses the normalized one.
        var duplicateModels = All.GroupBy(p => p.ModelKey + "|" + p.Tier)
            .Where(g => g.Count() > 1)
            .Select(g => g.Key)
            .ToList();
        foreach (var key in duplicateModels)
            result.Issues.Add("重复方案：" + key);

        foreach (var group in All.GroupBy(p => p.ModelKey))
        {
            var ordered = group.OrderBy(p => TierRank(p.Tier)).ToList();
            if (ordered.Count != 3)
            {
                result.Issues.Add($"{group.First().Model} 档位数为 {ordered.Count}，应为 3");
                continue;
            }
            if (ordered.Select(p => p.Tier).Distinct().Count() != 3)
                result.Issues.Add(group.First().Model + " 档位名称不完整");
            // Core offsets must strictly rise from tier to tier. Memory and power may stay equal
            // but must not drop.
            for (var i = 1; i < ordered.Count; i++)
            {
                var previous = ordered[i - 1];
                var current = ordered[i];
                if (current.CoreOffset <= previous.CoreOffset)
                    result.Issues.Add(current.Model + " " + current.Tier + " 核心偏移未递增");
                if (current.MemoryOffset < previous.MemoryOffset)
                    result.Issues.Add(current.Model + " " + current.Tier + " 显存偏移倒退");
                if (current.PowerLimit < previous.PowerLimit)
                    result.Issues.Add(current.Model + " " + current.Tier + " 功耗档位倒退");
            }
        }

        foreach (var profile in All)
        {
            var label = profile.Model + " / " + profile.Tier;
            if (string.IsNullOrWhiteSpace(profile.ModelKey) || string.IsNullOrWhiteSpace(profile.SearchKey))
                result.Issues.Add(label + " 缺少型号索引");
            // The audit requires catalogue offsets to be positive, while Check accepts offsets
            // down to -100.
            if (profile.CoreOffset <= 0 || profile.CoreOffset < GpuTuning.SafeCoreMin || profile.CoreOffset > GpuTuning.SafeCoreMax)
                result.Issues.Add($"{label} 核心偏移 {profile.CoreOffset} 超出安全范围");
            if (profile.MemoryOffset <= 0 || profile.MemoryOffset < GpuTuning.SafeMemoryMin || profile.MemoryOffset > GpuTuning.SafeMemoryMax)
                result.Issues.Add($"{label} 显存偏移 {profile.MemoryOffset} 超出安全范围");
            if (profile.CoreOffset % 10 != 0)
                result.Issues.Add(label + " 核心偏移不是 10 MHz 步进");
            if (profile.MemoryOffset % 50 != 0)
                result.Issues.Add(label + " 显存偏移不是 50 MHz 步进");
            if (profile.PowerLimit is not (100 or 105 or 110))
                result.Issues.Add(label + " 功耗档位不是 100 / 105 / 110%");
        }

        return result;
    }

    /// <summary>
    /// Checks run in order and the first failure is returned. PowerWatts is set only on success.
    /// </summary>
    public static GpuOcCheckResult Check(GpuOcProfile profile, GpuTuningSnapshot? snapshot)
    {
        if (snapshot == null || !snapshot.Ok)
            return new GpuOcCheckResult { Ok = false, Message = "尚未读到当前显卡状态，不能应用方案。" };

        if (!SameModel(snapshot.GpuName, profile.ModelKey))
            return new GpuOcCheckResult { Ok = false, Message = $"当前显卡为 {snapshot.GpuName}，与方案型号 {profile.Model} 不一致。" };

        if (profile.CoreOffset < GpuTuning.SafeCoreMin || profile.CoreOffset > GpuTuning.SafeCoreMax)
            return new GpuOcCheckResult { Ok = false, Message = $"核心偏移 {profile.CoreOffset} MHz 超出 OBTETEC 安全范围（-100 ~ +250 MHz）。" };

        if (profile.MemoryOffset < GpuTuning.SafeMemoryMin || profile.MemoryOffset > GpuTuning.SafeMemoryMax)
            return new GpuOcCheckResult { Ok = false, Message = $"显存偏移 {profile.MemoryOffset} MHz 超出 OBTETEC 安全范围（-100 ~ +3000 MHz）。" };

        // When the driver reports no offset support, only the fixed -100..250 range applies to the
        // core.
        if (snapshot.OffsetSupported &&
            (profile.CoreOffset < snapshot.CoreOffsetMin || profile.CoreOffset > snapshot.CoreOffsetMax))
            return new GpuOcCheckResult
            {
                Ok = false,
                Message = $"当前驱动只允许核心偏移 {snapshot.CoreOffsetMin} ~ +{snapshot.CoreOffsetMax} MHz，方案要求 +{profile.CoreOffset} MHz。",
            };

        // A zero memory offset still passes without a memory interface.
        if (profile.MemoryOffset > 0 && !snapshot.MemorySupported)
            return new GpuOcCheckResult { Ok = false, Message = "当前显卡没有可写的显存偏移接口。" };

        if (snapshot.MemorySupported &&
            (profile.MemoryOffset < snapshot.MemoryOffsetMin || profile.MemoryOffset > snapshot.MemoryOffsetMax))
            return new GpuOcCheckResult
            {
                Ok = false,
                Message = $"当前驱动只允许显存偏移 {snapshot.MemoryOffsetMin} ~ +{snapshot.MemoryOffsetMax} MHz，方案要求 +{profile.MemoryOffset} MHz。",
            };

        // Falls back from the default limit to the current limit, then to a fixed 285 W. For
        // example, 320 W at 110% gives 352 W.
        var baseWatts = snapshot.DefaultPowerW > 0
            ? snapshot.DefaultPowerW
            : snapshot.PowerLimitW > 0
                ? snapshot.PowerLimitW
                : 285.0;
        var targetWatts = (int)Math.Round(baseWatts * profile.PowerLimit / 100.0, MidpointRounding.AwayFromZero);
        // Without a power interface only the 100% tier passes. Otherwise the target must lie
        // within the driver's range, with 0.5 W slack on each side.
        if (!snapshot.PowerSupported)
        {
            if (profile.PowerLimit != 100)
                return new GpuOcCheckResult { Ok = false, Message = "当前显卡没有可用的功耗墙接口，只能使用 100% 档。" };
        }
        else if (targetWatts < snapshot.MinPowerW - 0.5 || targetWatts > snapshot.MaxPowerW + 0.5)
        {
            return new GpuOcCheckResult
            {
                Ok = false,
                Message = $"方案需要 {profile.PowerLimit}%（约 {targetWatts} W），当前驱动功耗墙只允许 {snapshot.MinPowerW:0} ~ {snapshot.MaxPowerW:0} W。",
            };
        }

        return new GpuOcCheckResult
        {
            Ok = true,
            PowerWatts = targetWatts,
            Message = $"可应用：核心 +{profile.CoreOffset} MHz，显存 +{profile.MemoryOffset} MHz，功耗 {profile.PowerLimit}%（约 {targetWatts} W）。",
        };
    }

    /// <summary>
    /// Exact key equality, so a "4070" key does not match a "4070 Ti" card.
    /// </summary>
    public static bool SameModel(string gpuName, string modelKey)
    {
        if (string.IsNullOrWhiteSpace(gpuName) || string.IsNullOrWhiteSpace(modelKey))
            return false;
        return Normalize(gpuName) == modelKey;
    }
}
