using System.Text.Json;
using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class GpuTuningTests : TempDataTest
{
    /// <summary>A readable RTX 4090 with the driver ranges nvidia-smi and NVAPI would report.</summary>
    private static GpuTuningSnapshot Rtx4090() => new()
    {
        Ok = true,
        GpuName = "NVIDIA GeForce RTX 4090",
        OffsetSupported = true,
        CoreOffsetMin = -500,
        CoreOffsetMax = 1000,
        MemorySupported = true,
        MemoryOffsetMin = -1000,
        MemoryOffsetMax = 3000,
        PowerSupported = true,
        DefaultPowerW = 450,
        PowerLimitW = 450,
        MinPowerW = 150,
        MaxPowerW = 600,
    };

    [Fact]
    public void ModelNamesNormaliseToTheCatalogueKeyAndMatchOnlyTheSameModel()
    {
        Assert.Equal("4070TISUPER", GpuOcProfileCatalog.Normalize("NVIDIA GeForce RTX 4070 Ti SUPER"));
        Assert.Equal("4070TISUPER", GpuOcProfileCatalog.Normalize(" rtx 4070-ti_super "));
        // A suffix the catalogue does not know stays part of the key.
        Assert.Equal("4070LAPTOPGPU", GpuOcProfileCatalog.Normalize("NVIDIA GeForce RTX 4070 Laptop GPU"));

        Assert.True(GpuOcProfileCatalog.SameModel("NVIDIA GeForce RTX 4070 Ti", "4070TI"));
        Assert.False(GpuOcProfileCatalog.SameModel("NVIDIA GeForce RTX 4070 Ti", "4070"));
        Assert.False(GpuOcProfileCatalog.SameModel("", "4070"));
    }

    [Fact]
    public void SearchingAModelFindsItsThreeTiersAndTheCataloguePassesItsAudit()
    {
        var key = GpuOcProfileCatalog.Normalize("rtx 4090");
        var hits = GpuOcProfileCatalog.All.Where(p => p.ModelKey == key).ToList();

        Assert.Equal(new[] { "轻度", "中度", "极度" }, hits.Select(p => p.Tier));
        Assert.All(hits, p => Assert.Equal("RTX 4090", p.Model));
        Assert.Equal(new[] { 100, 105, 110 }, hits.Select(p => p.PowerLimit));
        Assert.Equal("4090|极度", hits[2].SearchKey);
        Assert.DoesNotContain(GpuOcProfileCatalog.All, p => p.ModelKey == GpuOcProfileCatalog.Normalize("RX 7900"));

        var audit = GpuOcProfileCatalog.AuditAll();
        Assert.Empty(audit.Issues);
        Assert.Equal(GpuOcProfileCatalog.All.Count, audit.Total);
    }

    [Fact]
    public void CheckPassesAProfileForTheSameCardAndGivesItsPowerInWatts()
    {
        var extreme = GpuOcProfileCatalog.All.Single(p => p.ModelKey == "4090" && p.Tier == "极度");

        var check = GpuOcProfileCatalog.Check(extreme, Rtx4090());

        Assert.True(check.Ok, check.Message);
        Assert.Equal(495, check.PowerWatts);
    }

    [Fact]
    public void CheckRefusesNoReadingAnotherModelAndLimitsTheDriverDoesNotAllow()
    {
        var light = GpuOcProfileCatalog.All.Single(p => p.ModelKey == "4090" && p.Tier == "轻度");
        var extreme = GpuOcProfileCatalog.All.Single(p => p.ModelKey == "4090" && p.Tier == "极度");

        Assert.False(GpuOcProfileCatalog.Check(light, null).Ok);
        Assert.False(GpuOcProfileCatalog.Check(light, new GpuTuningSnapshot()).Ok);

        var other = Rtx4090();
        other.GpuName = "NVIDIA GeForce RTX 4080";
        var mismatch = GpuOcProfileCatalog.Check(light, other);
        Assert.False(mismatch.Ok);
        Assert.Contains("不一致", mismatch.Message);

        var narrow = Rtx4090();
        narrow.CoreOffsetMax = 30;
        Assert.Contains("核心偏移", GpuOcProfileCatalog.Check(light, narrow).Message);

        // Without a power interface only the 100 % tier may be applied.
        var noPower = Rtx4090();
        noPower.PowerSupported = false;
        Assert.True(GpuOcProfileCatalog.Check(light, noPower).Ok);
        Assert.False(GpuOcProfileCatalog.Check(extreme, noPower).Ok);

        var lowCap = Rtx4090();
        lowCap.MaxPowerW = 460;
        Assert.False(GpuOcProfileCatalog.Check(extreme, lowCap).Ok);
    }

    [Fact]
    public void SavedSlotsRoundTripThroughTheFile()
    {
        GpuTuningStore.Load();
        var settings = new GpuTuningSettings
        {
            CoreOffset = 120, MemoryOffset = 800, PowerLimitW = 320, TempLimitC = 83, FanManual = true, FanPercent = 65,
        };

        Assert.True(GpuTuningStore.SaveSlot(2, "档位 3", settings, out var err), err);
        GpuTuningStore.Load();

        var slot = GpuTuningStore.Slot(2);
        Assert.True(slot.Occupied);
        Assert.Equal("档位 3", slot.Name);
        Assert.Equal((120, 800, 320, 83, true, 65),
            (slot.CoreOffset, slot.MemoryOffset, slot.PowerLimitW, slot.TempLimitC, slot.FanManual, slot.FanPercent));
        Assert.False(GpuTuningStore.Slot(0).Occupied);
        Assert.True(File.Exists(Path.Combine(Dir, "Obtetec", "gpu-tuning.json")));
    }

    [Fact]
    public void SlotsOutsideTheFiveAndABrokenFileReadAsEmpty()
    {
        GpuTuningStore.Load();
        Assert.False(GpuTuningStore.SaveSlot(5, "档位 6", new GpuTuningSettings(), out var err));
        Assert.NotEmpty(err);
        Assert.False(GpuTuningStore.Slot(-1).Occupied);

        Directory.CreateDirectory(Path.Combine(Dir, "Obtetec"));
        File.WriteAllText(Path.Combine(Dir, "Obtetec", "gpu-tuning.json"), "{ broken");
        GpuTuningStore.Load();
        Assert.False(GpuTuningStore.Slot(2).Occupied);
    }

    [Fact]
    public void LogonApplyRefusesASavedProfileForAnotherCard()
    {
        // This machine has no NVIDIA GPU: the read degrades to "no data" without throwing.
        Assert.False(GpuTuning.Read().Ok);

        Assert.False(GpuOcAutoApply.ApplySaved().Ok);

        Directory.CreateDirectory(Path.Combine(Dir, "Obtetec"));
        File.WriteAllText(Path.Combine(Dir, "Obtetec", "gpu-oc-autoapply.json"), JsonSerializer.Serialize(new GpuOcAutoApply.Saved
        {
            Enabled = true,
            Label = "当前调校",
            GpuName = "NVIDIA GeForce RTX 4090",
            ModelKey = "4090",
            Settings = new GpuTuningSettings { CoreOffset = 100, PowerLimitW = 450, TempLimitC = 84 },
        }));
        Assert.True(GpuOcAutoApply.State.Enabled);

        var r = GpuOcAutoApply.ApplySaved();

        Assert.False(r.Ok);
        Assert.Contains("不一致", r.Message);
    }

    [Fact]
    public void NvidiaSmiQueryLineParsesIntoTelemetry()
    {
        var t = NvidiaSmi.ParseTelemetry(
            "NVIDIA GeForce RTX 4070, 566.36, P2, 2610, 10501, 3105, 10501, 35.27, 200.00, 200.00, 100.00, 220.00, 30, 45, 12, 1024, 12282\r\n",
            out var err);

        Assert.NotNull(t);
        Assert.Equal("", err);
        Assert.Equal(("NVIDIA GeForce RTX 4070", "566.36", "P2"), (t!.Name, t.Driver, t.PState));
        Assert.Equal((2610, 10501, 3105, 10501), (t.CoreMhz, t.MemoryMhz, t.MaxCoreMhz, t.MaxMemoryMhz));
        Assert.Equal((35.3, 200.0, 200.0, 100.0, 220.0), (t.PowerW, t.PowerLimitW, t.DefaultPowerW, t.MinPowerW, t.MaxPowerW));
        Assert.Equal((30, 45, 12, 1024, 12282), (t.FanPercent, t.TempC, t.Util, t.VramUsedMb, t.VramTotalMb));
    }

    [Fact]
    public void NvidiaSmiFieldsItCannotReadBecomeZeroAndShortOrEmptyOutputFails()
    {
        var t = NvidiaSmi.ParseTelemetry(
            "NVIDIA GeForce RTX 3060, 560.94, P8, 210, 405, 2100, 7501, [N/A], 170.00, 170.00, 100.00, 212.00, [N/A], 38, 0, 512, 12288", out _);
        Assert.NotNull(t);
        Assert.Equal((0.0, 0), (t!.PowerW, t.FanPercent));

        Assert.Null(NvidiaSmi.ParseTelemetry("NVIDIA GeForce RTX 3060, 560.94, P8", out var shortErr));
        Assert.Contains("字段不足", shortErr);
        Assert.Null(NvidiaSmi.ParseTelemetry("\r\n", out var emptyErr));
        Assert.NotEmpty(emptyErr);
    }

    [Fact]
    public void NvidiaSmiTemperatureReportGivesTargetMaximumAndHotspot()
    {
        var thermal = NvidiaSmi.ParseThermal(
            "==============NVSMI LOG==============\n" +
            "    Temperature\n" +
            "        GPU Current Temp                  : 47 C\n" +
            "        GPU Max Operating Temp            : 90 C\n" +
            "        GPU Target Temperature Specification : 83 C\n" +
            "        GPU Current Max Temp              : 61 C\n");
        Assert.Equal((83, 65, 88, 61), (thermal.TargetC, thermal.MinC, thermal.MaxC, thermal.HotspotC));

        // Missing or unreadable lines keep the defaults.
        var none = NvidiaSmi.ParseThermal("        GPU Max Operating Temp            : N/A\n");
        Assert.Equal((84, 65, 88, 0), (none.TargetC, none.MinC, none.MaxC, none.HotspotC));
    }
}
