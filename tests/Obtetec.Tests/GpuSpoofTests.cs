using Obtetec.Core;
using Xunit;

namespace Obtetec.Tests;

public class GpuSpoofTests : TempDataTest
{
    private const string Rtx = @"PCI\VEN_10DE&DEV_2684&SUBSYS_16F310DE&REV_A1\4&2F9B1A3C&0&0019";

    private static GpuBackup Backup(string applied, string friendly) => new()
    {
        InstanceId = Rtx,
        DeviceDesc = "@oem42.inf,%nvidia_dev.2684%;NVIDIA GeForce RTX 4090",
        FriendlyName = friendly,
        ClassKey = @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}\0000",
        DriverDesc = "NVIDIA GeForce RTX 4090",
        AppliedName = applied,
        OriginalName = friendly,
        Time = new DateTime(2025, 3, 1, 20, 0, 0),
    };

    [Fact]
    public void TheBackupSavedForOneInstanceIsWhatRestoreReadsForIt()
    {
        GpuSpoof.SaveBackup(Backup("NVIDIA GeForce RTX 5090", "NVIDIA GeForce RTX 4090"));

        // Restore looks the backup up by the instance path, which Windows compares without case.
        var read = GpuSpoof.Backup(Rtx.ToLowerInvariant());
        Assert.NotNull(read);
        Assert.Equal(Rtx, read.InstanceId);
        Assert.Equal("NVIDIA GeForce RTX 4090", read.FriendlyName);
        Assert.Equal("NVIDIA GeForce RTX 4090", read.DriverDesc);
        Assert.Equal("NVIDIA GeForce RTX 5090", read.AppliedName);
        Assert.True(File.Exists(Path.Combine(Dir, "Obtetec", "gpu-spoof-backup.json")));

        Assert.Null(GpuSpoof.Backup(@"PCI\VEN_8086&DEV_A780&SUBSYS_00000000&REV_04\3&11583659&0&10"));
    }

    [Fact]
    public void RenamingAgainKeepsTheFirstOriginalSoRestoreStillGivesTheRealName()
    {
        GpuSpoof.SaveBackup(Backup("NVIDIA GeForce RTX 5090", "NVIDIA GeForce RTX 4090"));
        // The second rename finds the first fake name on the device.
        GpuSpoof.SaveBackup(Backup("NVIDIA GeForce RTX 5080", "NVIDIA GeForce RTX 5090"));

        var read = GpuSpoof.Backup(Rtx)!;
        Assert.Equal("NVIDIA GeForce RTX 4090", read.FriendlyName);
        Assert.Equal("NVIDIA GeForce RTX 4090", read.OriginalName);
        Assert.Equal("NVIDIA GeForce RTX 5080", read.AppliedName);
    }

    [Fact]
    public void NothingIsWrittenOrRestoredWithoutANameAnInstanceOrABackup()
    {
        var adapter = new GpuAdapter { Name = "NVIDIA GeForce RTX 4090", LiveName = "NVIDIA GeForce RTX 4090", InstanceId = Rtx, DeviceKey = "" };

        Assert.False(GpuSpoof.Apply(adapter, "   ", out var blank));
        Assert.Contains("显示名", blank);
        adapter.InstanceId = "";
        Assert.False(GpuSpoof.Apply(adapter, "NVIDIA GeForce RTX 5090", out var noId));
        Assert.Contains("实例路径", noId);
        Assert.False(GpuSpoof.Restore(Rtx, out var none));
        Assert.Contains("没有伪装备份", none);

        Assert.False(File.Exists(Path.Combine(Dir, "Obtetec", "gpu-spoof-backup.json")));
    }
}
