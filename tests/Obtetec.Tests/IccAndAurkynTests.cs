using System.Buffers.Binary;
using System.Text;
using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class IccAndAurkynTests : TempDataTest
{
    private static IccSettings Preset(string id) => IccCatalog.BuiltIn().First(p => p.Id == id).Settings;

    private static uint U32(byte[] b, int at) => BinaryPrimitives.ReadUInt32BigEndian(b.AsSpan(at));

    private static string Sig(byte[] b, int at) => Encoding.ASCII.GetString(b, at, 4);

    [Fact]
    public void ExportedProfileReadsBackAsAnIccV2DisplayProfileWithThePresetsCurves()
    {
        var settings = Preset("vt-punch");
        var file = Path.Combine(Dir, "punch.icc");

        IccProfileWriter.Save(file, "Obtetec vt-punch", settings);

        var b = File.ReadAllBytes(file);
        Assert.Equal((uint)b.Length, U32(b, 0));
        Assert.Equal(2, b[8]);
        Assert.Equal(("mntr", "RGB ", "XYZ ", "acsp"), (Sig(b, 12), Sig(b, 16), Sig(b, 20), Sig(b, 36)));

        int count = (int)U32(b, 128);
        var tags = Enumerable.Range(0, count)
            .ToDictionary(i => Sig(b, 132 + i * 12), i => (Offset: (int)U32(b, 136 + i * 12), Size: (int)U32(b, 140 + i * 12)));
        foreach (var sig in new[] { "desc", "wtpt", "rXYZ", "gXYZ", "bXYZ", "rTRC", "gTRC", "bTRC" }) Assert.True(tags.ContainsKey(sig), sig);
        foreach (var (offset, size) in tags.Values)
        {
            Assert.Equal(0, offset % 4);
            Assert.True(offset >= 132 + count * 12 && offset + size <= b.Length);
        }

        var desc = tags["desc"].Offset;
        Assert.Equal("Obtetec vt-punch", Encoding.ASCII.GetString(b, desc + 12, (int)U32(b, desc + 8) - 1));

        var ramp = IccDisplay.BuildRamp(settings);
        string[] trc = { "rTRC", "gTRC", "bTRC" };
        for (int c = 0; c < 3; c++)
        {
            var at = tags[trc[c]].Offset;
            Assert.Equal("curv", Sig(b, at));
            Assert.Equal(256u, U32(b, at + 8));
            var curve = Enumerable.Range(0, 256).Select(i => BinaryPrimitives.ReadUInt16BigEndian(b.AsSpan(at + 12 + i * 2))).ToArray();
            Assert.Equal(ramp.Skip(c * 256).Take(256), curve);
        }
    }

    [Fact]
    public void NeutralPresetGivesTheIdentityRampAndEveryBuiltInRampRisesMonotonically()
    {
        var identity = Enumerable.Range(0, 768).Select(i => (ushort)(i % 256 * 257));
        Assert.Equal(identity, IccDisplay.BuildRamp(Preset("neutral")));
        Assert.NotEqual(identity, IccDisplay.BuildRamp(Preset("vt-punch")));

        foreach (var preset in IccCatalog.BuiltIn())
        {
            var ramp = IccDisplay.BuildRamp(preset.Settings);
            for (int c = 0; c < 3; c++)
                for (int i = 1; i < 256; i++)
                    Assert.True(ramp[c * 256 + i] >= ramp[c * 256 + i - 1], $"{preset.Id} channel {c} at {i}");
        }
    }

    [Fact]
    public void AurkynSettingsStartAtDefaultsAndRoundTripUnderTheDataDir()
    {
        var fresh = AurkynSettings.Load();
        Assert.Equal((3000, 2000, 0, 0, 0, ""), (fresh.DelayMs, fresh.PollMs, fresh.GameHz, fresh.DeskW, fresh.DeskH, fresh.DisplayDevice));
        Assert.Equal(Path.Combine(Dir, "Obtetec", "aurkyn"), AurkynSettings.RootDir);

        var edited = fresh.Clone();
        edited.SelectedGame = "无畏契约";
        edited.GameExes = "VALORANT-Win64-Shipping.exe";
        edited.GameW = 1280;
        edited.GameH = 960;
        edited.GameHz = 240;
        edited.DeskW = 2560;
        edited.DeskH = 1440;
        edited.DelayMs = 0;
        edited.DisplayDevice = @"\\.\DISPLAY2";
        Assert.True(edited.Save());

        var back = AurkynSettings.Load();
        Assert.Equal(
            (edited.SelectedGame, edited.GameExes, 1280, 960, 240, 2560, 1440, 0, 2000, @"\\.\DISPLAY2"),
            (back.SelectedGame, back.GameExes, back.GameW, back.GameH, back.GameHz, back.DeskW, back.DeskH, back.DelayMs, back.PollMs, back.DisplayDevice));
        Assert.Equal(1920, fresh.GameW);
    }

    [Fact]
    public void BrokenAurkynSettingsFallBackToDefaultsAndTheLogTellsWhy()
    {
        File.WriteAllText(Path.Combine(AurkynSettings.RootDir, "aurkyn.json"), "{ broken");

        Assert.Equal(3000, AurkynSettings.Load().DelayMs);

        AurkynSettings.Log("第二行");
        var tail = AurkynSettings.ReadLogTail(5);
        Assert.Equal(2, tail.Length);
        Assert.Contains("配置读取失败", tail[0]);
        Assert.Matches(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2} 第二行$", tail[1]);
    }

    [Fact]
    public void ScannedGameCacheReadsBackOnePerExecutable()
    {
        AurkynGameScanner.SaveCache(new[]
        {
            new AurkynGameInfo { Name = "Alpha", Exe = "Alpha-Win64-Shipping.exe", Dir = @"D:\Games\Alpha" },
            new AurkynGameInfo { Name = "Alpha again", Exe = "alpha-win64-shipping.exe" },
            new AurkynGameInfo { Name = "No exe", Exe = "" },
            new AurkynGameInfo { Name = "Beta", Exe = "beta.exe" },
        });

        var games = AurkynGameScanner.LoadCache();

        Assert.Equal(new[] { ("Alpha", "alpha-win64-shipping.exe", @"D:\Games\Alpha"), ("Beta", "beta.exe", "") },
            games.Select(g => (g.Name, g.Exe, g.Dir)));
        Assert.Equal(AurkynSettings.ScanCachePath, Path.Combine(Dir, "Obtetec", "aurkyn", "games.txt"));
    }

    [Fact]
    public void CruiseStartIsRefusedWithoutElevationAndSaysWhy()
    {
        try
        {
            Admin.BrowseOnly = true;
            Assert.Equal(AurkynRuntime.StartResult.ElevationDeclined, AurkynRuntime.Start());
            Admin.BrowseOnly = false;
            if (!Admin.IsElevated) Assert.Equal(AurkynRuntime.StartResult.ElevationFailed, AurkynRuntime.Start());
            Assert.False(AurkynRuntime.IsRunning);
        }
        finally { Admin.BrowseOnly = false; }
    }

    [Fact]
    public void TheCruiseEngineKeepsItsOwnCopyOfAppliedSettings()
    {
        // ProductPage goes on editing the object it applied; the engine sees edits only on Apply.
        var applied = new AurkynSettings { GameExes = "applied.exe" };
        var engine = new AurkynEngine(new AurkynSettings { GameExes = "first.exe" });
        engine.ApplySettings(applied);
        applied.GameExes = "edited.exe";

        engine.Start();
        try { Assert.Equal("监听已启动: applied.exe", engine.LastMsg); }
        finally { engine.Stop(); }
    }
}
