/*
 * Holds one snapshot of virtualization-related system state: raw probe values in settable
 * properties, plus derived flags computed on every read. A null boolean means the probe failed,
 * and derived checks treat null as not true. ConflictCount tallies active items, and SystemClean
 * also requires complete feature and boot data.
 */
using System;
using System.Linq;

namespace Obtetec.Core;

/// <summary>虚拟化相关状态快照。可空项为 null 表示探测失败。</summary>
public class VirtState
{
    public string BoardName { get; set; } = "";
    /// <summary>
    /// -1 means not probed; VbsOn counts any positive value.
    /// </summary>
    public int VbsStatus { get; set; } = -1;
    public string HvLaunchType { get; set; } = "";
    public bool? CpuVirt { get; set; }
    public bool? KernelDmaAvailable { get; set; }
    public string VmpFeature { get; set; } = "";
    public string HvpFeature { get; set; } = "";
    public string HyperVFeature { get; set; } = "";
    public string SandboxFeature { get; set; } = "";
    public bool? HypervisorRunning { get; set; }
    public bool HvciRunning { get; set; }
    /// <summary>
    /// 0 while HVCI still runs means pending reboot; 1 while not running means configured.
    /// </summary>
    public int? HvciFlag { get; set; }
    public bool CredentialGuardRunning { get; set; }
    public int? CredentialGuardFlag { get; set; }
    /// <summary>HVCI 仍在运行但策略已关闭，等待重启生效。</summary>
    public bool HvciPendingReboot { get => HvciFlag == 0 && HvciRunning; }
    public bool CredentialGuardPendingReboot { get => CredentialGuardFlag == 0 && CredentialGuardRunning; }
    /// <summary>
    /// A null flag matches neither 1 nor 2, so it is never configured.
    /// </summary>
    public bool CredentialGuardConfigured =>
        !CredentialGuardRunning && CredentialGuardFlag is 1 or 2;
    /// <summary>HVCI 策略已启用但尚未运行</summary>
    public bool HvciConfigured =>
        !HvciRunning && !HvciPendingReboot && (HvciFlag ?? 0) == 1;

    public bool UefiLock { get; set; }
    public string Raw { get; set; } = "";

    public bool LaunchIsAuto => HvLaunchType.Equals("Auto", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// True when the launch type is Auto even if the running state is unknown.
    /// </summary>
    public bool HypervisorActive => (HypervisorRunning == true) || LaunchIsAuto;
    public bool VmFeatureOn => VmpFeature == "Enabled" || HvpFeature == "Enabled"
        || HyperVFeature == "Enabled" || SandboxFeature == "Enabled";
    public bool HyperVOn => HyperVFeature == "Enabled";
    public bool SandboxOn => SandboxFeature == "Enabled";
    public bool VbsOn => VbsStatus > 0;
    public bool HvciOn => HvciRunning || HvciFlag == 1 || HvciPendingReboot;
    public bool CredentialGuardOn => CredentialGuardRunning || CredentialGuardConfigured;
    public bool HardwareReady => (CpuVirt == true) && (KernelDmaAvailable == true);

    /// <summary>
    /// 四项 Windows 功能的状态均已取得。
    /// </summary>
    public bool FeaturesKnown =>
        new[] { VmpFeature, HvpFeature, HyperVFeature, SandboxFeature }
            .All(x => x.Length > 0 && !x.Equals("unknown", StringComparison.OrdinalIgnoreCase));
    public bool BootConfigKnown => HvLaunchType.Length > 0;
    public bool SystemDataComplete => FeaturesKnown && BootConfigKnown;
    /// <summary>当前需要处理的冲突数量。</summary>
    public int ConflictCount
    {
        get
        {
            // Overlapping items count separately: an enabled Hyper-V feature with an active
            // hypervisor and VBS on gives 3.
            var count = 0;
            if (HypervisorActive) count++;
            if (VbsOn) count++;
            if (HvciOn) count++;
            if (CredentialGuardOn) count++;
            if (HyperVOn) count++;
            if (VmpFeature == "Enabled") count++;
            if (HvpFeature == "Enabled") count++;
            if (SandboxOn) count++;
            return count;
        }
    }
    /// <summary>
    /// With zero conflicts but incomplete data, SystemClean and NeedsWork are both false.
    /// </summary>
    public bool SystemClean => ConflictCount == 0 && SystemDataComplete;
    public bool NeedsWork => ConflictCount > 0;
}
