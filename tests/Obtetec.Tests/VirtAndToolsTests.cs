using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class VirtAndToolsTests : TempDataTest
{
    [Fact]
    public void VirtBackupRoundTripsThroughTheDataFolder()
    {
        Assert.False(Virt.HasBackup);
        Assert.Null(Virt.LoadBackup());

        var saved = new VirtBackup
        {
            LaunchType = "Auto",
            Values =
            [
                new(@"SYSTEM\CurrentControlSet\Control\DeviceGuard", "EnableVirtualizationBasedSecurity", 1),
                new(@"SYSTEM\CurrentControlSet\Control\Lsa", "LsaCfgFlags", null),
            ]
        };
        Virt.SaveBackup(saved);

        Assert.True(Virt.HasBackup);
        Assert.True(File.Exists(Path.Combine(Dir, "Obtetec", "virt-backup.json")));
        var loaded = Virt.LoadBackup()!;
        Assert.Equal("Auto", loaded.LaunchType);
        Assert.Equal(saved.Values, loaded.Values);
        Assert.Equal(saved.SavedAt, loaded.SavedAt);
    }

    [Fact]
    public void VirtWritesNothingWithoutElevationAndABrokenBackupReadsAsNone()
    {
        // This test expects the test process to run without elevation.
        Assert.False(Admin.IsElevated);
        Assert.False(Virt.Repair(out var repairMessage));
        Assert.Contains("管理员", repairMessage);
        Assert.False(Virt.HasBackup);

        Directory.CreateDirectory(Path.Combine(Dir, "Obtetec"));
        File.WriteAllText(Path.Combine(Dir, "Obtetec", "virt-backup.json"), "{ broken");
        // A corrupt file still counts as a backup, but it loads as null.
        Assert.True(Virt.HasBackup);
        Assert.Null(Virt.LoadBackup());
        // Undo fails on an unreadable backup and leaves the file where it is.
        Assert.False(Virt.Undo(out _));
        Assert.True(Virt.HasBackup);
    }

    [Fact]
    public void PluginCatalogueLoadsAndIsInstallableOnlyWithWinget()
    {
        var xdgData = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // The variable is process-wide, so it is restored in the finally block.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Dir, "local"));
        try
        {
            var catalogue = Plugins.Load();
            Assert.Contains(catalogue, p => p.Id == "presentmon" && p.Winget == "Intel.PresentMon.Console");
            Assert.All(catalogue, p => Assert.True(p.HasWinget && p.HasOfficialUrl && !p.Available));

            Assert.False(Plugins.WingetAvailable);
            Assert.All(catalogue, p => Assert.False(p.CanInstall));
            Assert.False(Plugins.Install(catalogue[0], out var message));
            Assert.Contains("winget", message);

            var winget = Path.Combine(Dir, "local", "Microsoft", "WindowsApps", "winget.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(winget)!);
            // An empty file is enough; this test only needs winget.exe to exist at that path.
            File.WriteAllText(winget, "");

            Assert.True(Plugins.WingetAvailable);
            Assert.All(catalogue, p => Assert.True(p.CanInstall));
            // A plugin with no winget id stays uninstallable even when winget is present.
            Assert.False(new PluginSpec { Name = "无 winget 编号" }.CanInstall);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdgData);
        }
    }

    [Fact]
    public void RecordedCapturesCompareAndGetAMatchReport()
    {
        // Baseline: 16.7 ms frames with six separated 120 ms hitches, plus two unusable readings.
        var baselineFrames = Enumerable.Range(0, 600).Select(i => i % 100 == 50 ? 120.0 : 16.7).Append(0).Append(2500).ToArray();
        var baseline = FrameCapture.FromFrames("cs2.exe", baselineFrames, "训练场", "反恐精英 2")!;
        var current = FrameCapture.FromFrames("cs2.exe", Enumerable.Repeat(15.0, 600).ToArray(), "训练场", "反恐精英 2")!;
        // Only 600 frames remain, so the 0 ms and 2500 ms readings were dropped rather than
        // counted.
        Assert.Equal(600, baseline.Frames);
        Assert.Equal("cs2", baseline.GameKey);

        var state = PerformanceBaseline.Load();
        PerformanceBaseline.Record(state, baseline, baseline: true);
        PerformanceBaseline.Record(state, current, baseline: false);
        PerformanceBaseline.Save(state);
        // Reloading means the comparison below runs on data that has been through a save and load.
        state = PerformanceBaseline.Load();

        var cmp = PerformanceBaseline.Compare(state.Baseline, state.Current)!;
        Assert.Equal("提升", cmp.Verdict);
        Assert.Equal("good", cmp.Tone);
        // 1000/15 = 66.67 fps against 8.33 fps is +700%, checked to one decimal place.
        Assert.Equal(700, cmp.LowDeltaPct, 1);

        var good = MatchReportLab.Build(state.Current, state.Baseline);
        Assert.True(good.HasData);
        Assert.Equal("S", good.Grade);
        Assert.Equal("+700.0% 对比上一场", good.Delta);
        // 600 frames × 15 ms = 9000 ms, shown as 9s.
        Assert.Equal("训练场 · 9s · 600 帧", good.Footer);

        var bad = MatchReportLab.Build(state.Baseline, null);
        Assert.Equal("D", bad.Grade);
        Assert.StartsWith("先复现最重卡顿", bad.NextStep);
        Assert.Equal("—", bad.Delta);
    }

    [Fact]
    public void NothingToCompareOrReportWithoutAUsableCapture()
    {
        Assert.Null(FrameCapture.FromFrames("cs2", [0, -1, 2500], "训练场"));
        var only = FrameCapture.FromFrames("cs2", Enumerable.Repeat(16.7, 60).ToArray(), "训练场");
        Assert.Null(PerformanceBaseline.Compare(only, null));
        Assert.False(MatchReportLab.Build(null, only).HasData);
    }

    [Fact]
    public void BlindAbHidesWhichSideIsTheBaselineUntilRevealed()
    {
        var baseline = new PerfCapture { OnePercentLowFps = 40 };
        var current = new PerfCapture { OnePercentLowFps = 50 };
        var trial = BlindAbLab.Create(baseline, current);

        // Before the reveal, both labels are neutral, so neither shows which side is the baseline.
        Assert.Equal(("样本 A", "样本 B"), (trial.LeftLabel, trial.RightLabel));
        trial.Revealed = true;
        var baselineLabel = ReferenceEquals(trial.Left, baseline) ? trial.LeftLabel : trial.RightLabel;
        var currentLabel = ReferenceEquals(trial.Left, current) ? trial.LeftLabel : trial.RightLabel;
        Assert.EndsWith("基线", baselineLabel);
        Assert.EndsWith("对比", currentLabel);
    }
}
