/*
 * Reads the first GPU's state and writes its power limit, temperature target, fan mode and clock
 * offsets back, checking every write by reading it again. ReadCore merges nvidia-smi CSV and
 * temperature output with NvGpuApi offset, fan and boost reads into one GpuTuningSnapshot. Read,
 * Apply and RestoreDefault all hold the same lock and build snapshots through ReadCore, so calls
 * through these three never interleave. Apply checks the whole request against the snapshot taken
 * before writing. It then writes power, temperature, fan, core and memory in that order, and calls
 * Rollback on a failure once an earlier step has been written or on a read-back mismatch.
 * NvidiaSmi runs the nvidia-smi executable for queries and setters.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Obtetec.Core;

/// <summary>Core clock, memory clock, power limit, temperature target, and manual fan speed.</summary>
public static class GpuTuning
{
    /// <summary>
    /// These are Obtetec's own offset bounds in MHz. Apply checks them before the driver's reported
    /// range, so a request must fit both: a core offset of +300 fails here even if the driver
    /// allows +500.
    /// </summary>
    public const int SafeCoreMin = -100;
    public const int SafeCoreMax = 250;
    public const int SafeMemoryMin = -100;
    public const int SafeMemoryMax = 3000;

    /// <summary>
    /// The lock shared by Read, Apply and RestoreDefault. ReadCore and Rollback take no lock
    /// themselves and are only called while it is held.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// When includeThermal is false, the nvidia-smi temperature query is skipped and ReadCore's
    /// fixed defaults are used instead.
    /// </summary>
    public static GpuTuningSnapshot Read(bool includeThermal = false)
    {
        lock (Gate)
            return ReadCore(includeThermal);
    }

    /// <summary>
    /// Builds the snapshot from independent sources, and a failure in one does not stop the others.
    /// Ok becomes true if either the telemetry read or the offset read succeeds. Error keeps the
    /// first failure: the offset error is stored only when telemetry left no message.
    /// </summary>
    private static GpuTuningSnapshot ReadCore(bool includeThermal)
    {
        var s = new GpuTuningSnapshot
        {
            Elevated = Admin.IsElevated && !Admin.BrowseOnly,
            Error = "",
        };

        var smi = NvidiaSmi.ReadTelemetry(out var smiError);
        if (smi != null)
        {
            s.Ok = true;
            s.GpuName = smi.Name;
            s.Driver = smi.Driver;
            s.PState = smi.PState;
            s.CoreMhz = smi.CoreMhz;
            s.MemoryMhz = smi.MemoryMhz;
            s.MaxCoreMhz = smi.MaxCoreMhz;
            s.MaxMemoryMhz = smi.MaxMemoryMhz;
            s.TempC = smi.TempC;
            s.PowerW = smi.PowerW;
            s.PowerLimitW = smi.PowerLimitW;
            s.DefaultPowerW = smi.DefaultPowerW;
            s.MinPowerW = smi.MinPowerW;
            s.MaxPowerW = smi.MaxPowerW;
            s.FanPercent = smi.FanPercent;
            s.Util = smi.Util;
            s.VramUsedMb = smi.VramUsedMb;
            s.VramTotalMb = smi.VramTotalMb;
            // Power writes count as supported only with a real range and a default, so min 100 and
            // max 100 give false.
            s.PowerSupported = smi.MaxPowerW > smi.MinPowerW && smi.DefaultPowerW > 0;
        }
        else
            s.Error = smiError;

        var off = NvGpuApi.ReadOffsets();
        // The property pattern also rejects a null result.
        if (off is { Supported: true })
        {
            s.OffsetSupported = true;
            s.MemorySupported = off.MemoryEditable;
            s.CoreOffset = off.Core;
            s.CoreOffsetMin = off.CoreMin;
            s.CoreOffsetMax = off.CoreMax;
            s.MemoryOffset = off.Memory;
            s.MemoryOffsetMin = off.MemoryMin;
            s.MemoryOffsetMax = off.MemoryMax;
            s.Ok = true;
        }
        else if (string.IsNullOrWhiteSpace(s.Error))
            s.Error = off?.Error ?? NvGpuApi.LastError;

        var fan = NvGpuApi.ReadFan();
        if (fan is { Supported: true })
        {
            s.FanSupported = true;
            s.FanCount = fan.Count;
            s.FanAvgRpm = fan.AvgRpm;
            // Fan bounds of zero or less fall back to 30 to 100 percent. Apply range-checks manual
            // fan requests against these values.
            s.FanMin = fan.Min <= 0 ? 30 : fan.Min;
            s.FanMax = fan.Max <= 0 ? 100 : fan.Max;
            s.FanControlLevel = fan.ControlLevel;
            s.FanMode = fan.Mode;
        }

        // Read errors are discarded. A missing value only means Apply and Rollback use the plain
        // offset path instead of the boost path.
        var boost = NvGpuApi.ReadBoostCoreOffset(out _);
        if (boost.HasValue)
        {
            s.BoostReadable = true;
            s.BoostCoreOffset = boost.Value;
        }

        var boostMem = NvGpuApi.ReadBoostMemoryOffset(out _);
        if (boostMem.HasValue)
        {
            s.BoostMemoryReadable = true;
            s.BoostMemoryOffset = boostMem.Value;
        }

        // The boost offset wins when it is readable and nonzero; otherwise the plain offset is
        // used. Boost 0 with offset 75 gives 75, and boost 120 with offset 75 gives 120. Apply and
        // RestoreDefault compare read-backs against this value.
        s.EffectiveCoreOffset = s.BoostReadable && s.BoostCoreOffset != 0 ? s.BoostCoreOffset : s.CoreOffset;

        // Only whether a process is found matters; the returned handle is disposed at the end of
        // the using.
        using (var ab = TryFindProcess("MSIAfterburner"))
            if (ab != null)
            {
                s.ThirdPartyActive = true;
                s.ThirdPartyName = "MSI Afterburner";
            }

        if (includeThermal)
        {
            var thermal = NvidiaSmi.ReadThermalTarget(out _);
            if (thermal != null)
            {
                s.TempTargetC = thermal.TargetC;
                s.TempMinC = thermal.MinC;
                s.TempMaxC = thermal.MaxC;
                s.TempSupported = thermal.MaxC > thermal.MinC;
                s.HotspotC = thermal.HotspotC;
            }
        }
        else
        {
            // Fast path: skip the slow temperature query and assume the usual defaults.
            s.TempTargetC = 84;
            s.TempMinC = 65;
            s.TempMaxC = 88;
            s.TempSupported = true;
        }

        // Fills missing power values so the settings below get positive numbers. A missing limit
        // takes the default, and a missing max becomes the limit or 1 W. A missing min becomes
        // Math.Min of the limit and 1, which is 1 for a 250 W limit.
        if (s.PowerLimitW <= 0 && s.DefaultPowerW > 0)
            s.PowerLimitW = s.DefaultPowerW;
        if (s.MaxPowerW <= 0)
            s.MaxPowerW = Math.Max(s.PowerLimitW, 1);
        if (s.MinPowerW <= 0)
            s.MinPowerW = Math.Min(s.PowerLimitW, 1);

        // Apply compares requests against Current, and Rollback restores it. FanManual requires
        // mode 1. FanPercent uses the control level when it is positive, otherwise FanMin, and is
        // 0 without fan support.
        s.Current = new GpuTuningSettings
        {
            CoreOffset = s.EffectiveCoreOffset,
            MemoryOffset = s.MemoryOffset,
            PowerLimitW = (int)Math.Round(s.PowerLimitW),
            TempLimitC = s.TempTargetC,
            FanManual = s.FanSupported && s.FanMode == 1,
            FanPercent = s.FanSupported ? (s.FanControlLevel > 0 ? s.FanControlLevel : s.FanMin) : 0,
        };
        // RestoreDefault writes this target: zero offsets, the rounded default power (or the
        // current limit when there is no default), an 84 °C target and automatic fan.
        s.Stock = new GpuTuningSettings
        {
            CoreOffset = 0,
            MemoryOffset = 0,
            PowerLimitW = (int)Math.Round(s.DefaultPowerW > 0 ? s.DefaultPowerW : s.PowerLimitW),
            TempLimitC = 84,
            FanManual = false,
            FanPercent = 0,
        };

        // This fallback message is used only when no source succeeded and none left an error.
        if (!s.Ok && string.IsNullOrWhiteSpace(s.Error))
            s.Error = "没有读到可用的 GPU 数据";
        return s;
    }

    /// <summary>
    /// Checks every field first and then writes only the ones that differ from the current state,
    /// so a request rejected in the checks changes nothing. Every early exit goes through Fail,
    /// carrying the pre-write snapshot once one has been read.
    /// </summary>
    public static GpuTuningApplyResult Apply(GpuTuningSettings desired)
    {
        lock (Gate)
        {
            // This test returns before any nvidia-smi query runs. The snapshot's Elevated flag is
            // checked again below.
            if (!Admin.IsElevated || Admin.BrowseOnly)
                return Fail("需要管理员权限才能写入 GPU 设置。请先以管理员身份重启 Obtetec。");

            // includeThermal is true so the temperature range and target come from the card, not
            // from the fast-path defaults.
            var before = ReadCore(includeThermal: true);
            if (!before.Ok)
                return Fail("读取当前 GPU 状态失败：" + before.Error);
            if (!before.Elevated)
                return Fail("当前进程没有管理员权限。");
            // Refuses to start any write while that tool's process is running.
            if (before.ThirdPartyActive)
                return Fail("检测到 MSI Afterburner 正在运行；请先退出它，避免两套工具同时改 GPU。", before);

            var cur = before.Current;
            var changeCore = desired.CoreOffset != cur.CoreOffset;
            var changeMem = desired.MemoryOffset != cur.MemoryOffset;
            // A power difference of 1 W or less counts as unchanged: current 250 with desired 251
            // writes nothing, while desired 252 writes.
            var changePower = Math.Abs(cur.PowerLimitW - desired.PowerLimitW) > 1;
            var changeTemp = desired.TempLimitC != cur.TempLimitC;
            // The fan changes when the mode flips, or when it stays manual and the percent moves
            // by more than 1. Auto to auto never counts as a change.
            var changeFan = (cur.FanManual != desired.FanManual)
                            || (desired.FanManual && Math.Abs(cur.FanPercent - desired.FanPercent) > 1);

            // When nothing differs, returns success without touching the card.
            if (!changeCore && !changeMem && !changePower && !changeTemp && !changeFan)
                return new GpuTuningApplyResult { Success = true, Message = "当前设置与目标一致，未写入。", Snapshot = before };

            // The core offset is writable through either the boost interface or the plain offset
            // interface.
            if (changeCore && !before.BoostReadable && !before.OffsetSupported)
                return Fail("此卡没有可写的核心偏移接口。", before);
            // The range checks run whether or not the offset changed, so the desired value must
            // fit both windows on every call.
            if (desired.CoreOffset < SafeCoreMin || desired.CoreOffset > SafeCoreMax)
                return Fail($"核心偏移超出 Obtetec 安全范围（{SafeCoreMin} ~ +{SafeCoreMax} MHz）；驱动允许 {before.CoreOffsetMin} ~ +{before.CoreOffsetMax} MHz。", before);
            if (desired.CoreOffset < before.CoreOffsetMin || desired.CoreOffset > before.CoreOffsetMax)
                return Fail($"核心偏移超出驱动范围（{before.CoreOffsetMin} ~ +{before.CoreOffsetMax} MHz）。", before);
            if (changeMem && !before.MemorySupported)
                return Fail("此卡没有可写的显存偏移接口。", before);
            if (desired.MemoryOffset < SafeMemoryMin || desired.MemoryOffset > SafeMemoryMax)
                return Fail($"显存偏移超出 Obtetec 安全范围（{SafeMemoryMin} ~ +{SafeMemoryMax} MHz）；驱动允许 {before.MemoryOffsetMin} ~ +{before.MemoryOffsetMax} MHz。", before);
            if (desired.MemoryOffset < before.MemoryOffsetMin || desired.MemoryOffset > before.MemoryOffsetMax)
                return Fail($"显存偏移超出驱动范围（{before.MemoryOffsetMin} ~ +{before.MemoryOffsetMax} MHz）。", before);

            if (before.PowerSupported)
            {
                // There is 0.5 W of slack at each end: with a reported minimum of 100.3, a request
                // of 100 passes because 100 >= 99.8.
                if (desired.PowerLimitW < before.MinPowerW - 0.5 || desired.PowerLimitW > before.MaxPowerW + 0.5)
                    return Fail($"功耗墙超出范围（{before.MinPowerW:0} ~ {before.MaxPowerW:0} W）。", before);
            }
            else if (changePower)
                return Fail("此卡没有可用的功耗墙接口。", before);

            // Uses the range from the thermal read above. As with the offsets, it is checked even
            // when the target is unchanged.
            if (desired.TempLimitC < before.TempMinC || desired.TempLimitC > before.TempMaxC)
                return Fail($"温度墙超出范围（{before.TempMinC} ~ {before.TempMaxC} °C）。", before);
            if (!before.TempSupported && changeTemp)
                return Fail("此卡没有可用的温度墙接口。", before);

            // Switching to auto needs no range check; only manual requests are bounded by FanMin
            // and FanMax.
            if (desired.FanManual && !before.FanSupported)
                return Fail("此卡没有可写的风扇控制接口。", before);
            if (desired.FanManual && (desired.FanPercent < before.FanMin || desired.FanPercent > before.FanMax))
                return Fail($"风扇目标超出范围（{before.FanMin} ~ {before.FanMax}%）。", before);

            // done collects the text for the success message. anyApplied decides whether a later
            // write failure triggers Rollback.
            var done = new List<string>();
            var anyApplied = false;

            // 1. Power limit.
            if (before.PowerSupported && changePower)
            {
                // SetPowerLimit already confirms its own write by reading the limit back. This is
                // the first write, so a failure here needs no rollback.
                if (!NvidiaSmi.SetPowerLimit(desired.PowerLimitW, out var err))
                    return Fail("功耗墙写入失败：" + err, before);
                anyApplied = true;
                done.Add($"功耗墙 {desired.PowerLimitW} W");
            }

            // 2. Temperature target.
            if (changeTemp)
            {
                if (!NvidiaSmi.SetTempTarget(desired.TempLimitC, out var err))
                {
                    // Rollback writes every setting from before.Current, not only the ones written
                    // so far.
                    if (anyApplied)
                        Rollback(before.Current, before.BoostReadable, out _);
                    return Fail("温度墙写入失败：" + err, before);
                }
                anyApplied = true;
                done.Add($"温度墙 {desired.TempLimitC} °C");
            }

            // 3. Fan.
            if (before.FanSupported && changeFan)
            {
                // Both fan calls report success as 0, and err is assigned by whichever one runs.
                var rc = desired.FanManual ? NvGpuApi.SetFanManual(desired.FanPercent, out var err) : NvGpuApi.SetFanAuto(out err);
                if (rc != 0)
                {
                    if (anyApplied)
                        Rollback(before.Current, before.BoostReadable, out _);
                    return Fail("风扇写入失败：" + err, before);
                }
                // The read-back must show mode 1 with a control level within 1 percent of the
                // request, or mode 0 for auto.
                var fanNow = NvGpuApi.ReadFan();
                if (fanNow == null || !fanNow.Supported
                    || (desired.FanManual
                        ? (fanNow.Mode != 1 || Math.Abs(fanNow.ControlLevel - desired.FanPercent) > 1)
                        : fanNow.Mode != 0))
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("风扇写入后回读不一致，已尝试回滚。" + rb, before);
                }
                done.Add(desired.FanManual ? $"风扇手动 {desired.FanPercent}%" : "风扇自动");
            }

            // 4. Core offset — last, because earlier writes can reset it.
            if (changeCore)
            {
                // Uses the same path that ReadCore used for EffectiveCoreOffset: the boost call
                // when it was readable, otherwise SetOffsets with null for the memory part.
                int rc = before.BoostReadable
                    ? NvGpuApi.SetBoostCoreOffset(desired.CoreOffset, out var err)
                    : NvGpuApi.SetOffsets(desired.CoreOffset, null, out err);
                if (rc != 0)
                {
                    if (anyApplied)
                        Rollback(before.Current, before.BoostReadable, out _);
                    return Fail("核心偏移写入失败：" + err, before);
                }
                anyApplied = true;
                // Reads back through the same path it wrote, and requires an exact match with the
                // requested offset.
                var coreNow = before.BoostReadable
                    ? NvGpuApi.ReadBoostCoreOffset(out _)
                    : NvGpuApi.ReadOffsets()?.Core;
                if (coreNow == null || coreNow.Value != desired.CoreOffset)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("核心偏移写入后回读不一致，已尝试回滚。" + rb, before);
                }
                done.Add("核心 " + Signed(desired.CoreOffset) + " MHz");
            }

            // 5. Memory offset.
            if (changeMem)
            {
                // The memory offset is written by its own call, separate from the core path, and
                // is checked against ReadOffsets below.
                var rc = NvGpuApi.SetMemoryOffset(desired.MemoryOffset, out var err);
                if (rc != 0)
                {
                    if (anyApplied)
                        Rollback(before.Current, before.BoostReadable, out _);
                    return Fail("显存偏移写入失败：" + err, before);
                }
                anyApplied = true;
                var memNow = NvGpuApi.ReadOffsets()?.Memory;
                if (memNow == null || memNow.Value != desired.MemoryOffset)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("显存偏移写入后回读不一致，已尝试回滚。" + rb, before);
                }
                done.Add("显存 " + Signed(desired.MemoryOffset) + " MHz");
            }

            // A full re-read after all writes catches offsets reset by the later steps, and a
            // newly started third-party tool.
            var after = ReadCore(includeThermal: true);
            if (!after.Ok)
            {
                Rollback(before.Current, before.BoostReadable, out var rb);
                return Fail("写入后读取失败，已尝试回滚。" + rb, before);
            }

            var postNote = "";
            // Retries the core write once, because the core offset can be reset after its own
            // read-back. A second mismatch rolls everything back.
            if (changeCore && after.EffectiveCoreOffset != desired.CoreOffset)
            {
                // Something reset it. Re-apply and re-check once.
                var rc = before.BoostReadable
                    ? NvGpuApi.SetBoostCoreOffset(desired.CoreOffset, out var err)
                    : NvGpuApi.SetOffsets(desired.CoreOffset, null, out err);
                if (rc != 0)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("核心偏移被重置后重新写入失败：" + err + rb, before);
                }
                after = ReadCore(includeThermal: true);
                if (after.EffectiveCoreOffset != desired.CoreOffset)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("核心回读为 " + Signed(after.EffectiveCoreOffset) + " MHz，与请求不一致，已尝试回滚。" + rb, before);
                }
                postNote = "核心偏移曾被后续策略重置，已重新写入并确认。";
            }

            // Handles the memory offset the same way; its note is appended after any core note,
            // separated by a space.
            if (changeMem && after.MemoryOffset != desired.MemoryOffset)
            {
                var rc = NvGpuApi.SetMemoryOffset(desired.MemoryOffset, out var err);
                if (rc != 0)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("显存偏移被重置后重新写入失败：" + err + rb, before);
                }
                after = ReadCore(includeThermal: true);
                if (after.MemoryOffset != desired.MemoryOffset)
                {
                    Rollback(before.Current, before.BoostReadable, out var rb);
                    return Fail("显存回读为 " + Signed(after.MemoryOffset) + " MHz，与请求不一致，已尝试回滚。" + rb, before);
                }
                postNote = (postNote.Length == 0 ? "" : postNote + " ") + "显存偏移曾被后续策略重置，已重新写入并确认。";
            }

            // This check comes after the writes; a third-party tool that appeared meanwhile causes
            // a rollback.
            if (after.ThirdPartyActive)
            {
                Rollback(before.Current, before.BoostReadable, out var rb);
                return Fail("写入期间检测到 Afterburner 启动，已尝试回滚。" + rb, before);
            }

            // The written items are joined with full-width semicolons, in write order.
            var msg = done.Count == 0 ? "没有需要写入的改动。" : "已写入 " + string.Join("；", done) + "。";
            var detail = "已回读确认；显存偏移走 Pstates20 domain 4，与 Afterburner 同通道。设置会保留到重启或驱动重置，可随时“恢复默认”。"
                         + (postNote.Length == 0 ? "" : "\n" + postNote);
            return new GpuTuningApplyResult { Success = true, Message = msg, Detail = detail, Snapshot = after };
        }
    }

    /// <summary>
    /// Unlike Apply, this tries every supported reset even after one fails and collects the
    /// failures. It then judges success by that list and by a read-back of both offsets. Nothing is
    /// rolled back: a partial restore is reported, not undone.
    /// </summary>
    public static GpuTuningApplyResult RestoreDefault()
    {
        lock (Gate)
        {
            if (!Admin.IsElevated || Admin.BrowseOnly)
                return Fail("需要管理员权限才能恢复 GPU 默认值。");

            var before = ReadCore(includeThermal: true);
            if (!before.Ok)
                return Fail("读取当前 GPU 状态失败：" + before.Error);
            if (before.ThirdPartyActive)
                return Fail("检测到 MSI Afterburner 正在运行；请先退出它再恢复默认。", before);

            var stock = before.Stock;
            var failures = new List<string>();
            if (before.PowerSupported && !NvidiaSmi.SetPowerLimit(stock.PowerLimitW, out var e1))
                failures.Add("功耗：" + e1);
            if (before.TempSupported && !NvidiaSmi.SetTempTarget(stock.TempLimitC, out var e2))
                failures.Add("温度：" + e2);
            // The fan is set to auto whenever it is supported, whatever its current mode.
            if (before.FanSupported && NvGpuApi.SetFanAuto(out var e3) != 0)
                failures.Add("风扇：" + e3);
            // The core is reset through the boost interface when it is readable, otherwise through
            // the plain offset call.
            if (before.BoostReadable)
            {
                if (NvGpuApi.SetBoostCoreOffset(0, out var e4) != 0)
                    failures.Add("核心偏移：" + e4);
            }
            else if (before.OffsetSupported)
            {
                if (NvGpuApi.SetOffsets(0, null, out var e4) != 0)
                    failures.Add("核心偏移：" + e4);
            }
            if (before.MemorySupported)
            {
                if (NvGpuApi.SetMemoryOffset(0, out var e5) != 0)
                    failures.Add("显存偏移：" + e5);
            }

            var after = ReadCore(includeThermal: true);
            if (!after.Ok)
                failures.Add("恢复后读取失败：" + after.Error);
            else
            {
                // Compares the effective offset, so whichever path is in use must read 0.
                if (after.EffectiveCoreOffset != 0)
                    failures.Add("核心偏移回读为 " + Signed(after.EffectiveCoreOffset) + " MHz，未回到 0");
                if (after.MemorySupported && after.MemoryOffset != 0)
                    failures.Add("显存偏移回读为 " + Signed(after.MemoryOffset) + " MHz，未回到 0");
            }

            return new GpuTuningApplyResult
            {
                Success = failures.Count == 0,
                Message = failures.Count == 0
                    ? "已恢复默认：核心偏移 0 MHz、显存偏移 0 MHz、功耗与温度墙回默认、风扇自动。"
                    : "部分恢复失败：" + string.Join("；", failures),
                Detail = failures.Count == 0 ? "已回读确认；显存偏移走 Pstates20 domain 4。" : "失败项可能仍保留在驱动中，请重新以管理员启动后再试。",
                Snapshot = after,
            };
        }
    }

    /// <summary>
    /// Writes every field of previous, whatever Apply changed, and continues past failures. detail
    /// is empty on full success, or a list of failed items with a leading space, which callers
    /// append to their Fail message.
    /// </summary>
    private static void Rollback(GpuTuningSettings previous, bool boostPath, out string detail)
    {
        var errs = new List<string>();
        if (!NvidiaSmi.SetPowerLimit(previous.PowerLimitW, out var e1))
            errs.Add("功耗：" + e1);
        if (!NvidiaSmi.SetTempTarget(previous.TempLimitC, out var e2))
            errs.Add("温度：" + e2);
        int rc = previous.FanManual
            ? NvGpuApi.SetFanManual(previous.FanPercent, out var e3)
            : NvGpuApi.SetFanAuto(out e3);
        if (rc != 0)
            errs.Add("风扇：" + e3);
        rc = boostPath
            ? NvGpuApi.SetBoostCoreOffset(previous.CoreOffset, out var e4)
            : NvGpuApi.SetOffsets(previous.CoreOffset, null, out e4);
        if (rc != 0)
            errs.Add("核心：" + e4);
        if (NvGpuApi.SetMemoryOffset(previous.MemoryOffset, out var e5) != 0)
            errs.Add("显存：" + e5);
        detail = errs.Count == 0 ? "" : " 回滚失败项：" + string.Join("；", errs);
    }

    /// <summary>
    /// Returns the first matching process, or null; any error in the lookup counts as not running.
    /// </summary>
    private static Process? TryFindProcess(string name)
    {
        try
        {
            var list = Process.GetProcessesByName(name);
            return list.Length > 0 ? list[0] : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Every failure result carries the same detail text. The snapshot is null only when the
    /// failure comes before a state read.
    /// </summary>
    private static GpuTuningApplyResult Fail(string message, GpuTuningSnapshot? snapshot = null)
        => new()
        {
            Success = false,
            Message = message,
            Detail = "未完成写入；GPU 状态没有被确认修改。",
            Snapshot = snapshot,
        };

    /// <summary>
    /// Adds a "+" only for positive values: 50 gives "+50", 0 gives "0", and -30 gives "-30".
    /// </summary>
    public static string Signed(int value)
        => value > 0 ? "+" + value : value.ToString();
}

/// <summary>
/// Holds the raw fields of one telemetry query; any value that did not parse is left at 0.
/// </summary>
public class SmiTelemetry
{
    public string Name = "";
    public string Driver = "";
    public string PState = "";
    public int CoreMhz;
    public int MemoryMhz;
    public int MaxCoreMhz;
    public int MaxMemoryMhz;
    public int TempC;
    public double PowerW;
    public double PowerLimitW;
    public double DefaultPowerW;
    public double MinPowerW;
    public double MaxPowerW;
    public int FanPercent;
    public int Util;
    public int VramUsedMb;
    public int VramTotalMb;
}

/// <summary>
/// The defaults match ReadCore's fast path. ParseThermal overwrites only the lines it finds and
/// never changes MinC.
/// </summary>
public sealed class SmiThermal
{
    public int TargetC = 84;
    public int MinC = 65;
    public int MaxC = 88;
    public int HotspotC;
}

public static class NvidiaSmi
{
    /// <summary>
    /// A fixed path in the system directory; PATH is not searched.
    /// </summary>
    private static readonly string Exe = Path.Combine(Environment.SystemDirectory, "nvidia-smi.exe");

    /// <summary>
    /// Succeeds only when the process starts, exits within 6000 ms after both output streams have
    /// been read to the end, and returns exit code 0. On a timeout the process tree is killed; any
    /// exception becomes the stderr text.
    /// </summary>
    private static bool Run(string args, out string stdout, out string stderr)
    {
        stdout = "";
        stderr = "";
        try
        {
            using var p = Process.Start(new ProcessStartInfo
            {
                FileName = Exe,
                Arguments = args,
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            });
            if (p == null)
            {
                stderr = "无法启动 nvidia-smi";
                return false;
            }
            stdout = p.StandardOutput.ReadToEnd();
            stderr = p.StandardError.ReadToEnd();
            if (!p.WaitForExit(6000))
            {
                try { p.Kill(true); } catch { }
                stderr = "nvidia-smi 超时";
                return false;
            }
            return p.ExitCode == 0;
        }
        catch (Exception ex)
        {
            stderr = ex.Message;
            return false;
        }
    }

    public static SmiTelemetry? ReadTelemetry(out string error)
    {
        error = "";
        // Queries the first GPU for 17 fields, with no header and no units. ParseTelemetry reads
        // the fields by these positions, so the order must not change.
        if (!Run(
                "-i 0 --query-gpu=name,driver_version,pstate,clocks.current.graphics,clocks.current.memory,clocks.max.graphics,clocks.max.memory,power.draw,power.limit,power.default_limit,power.min_limit,power.max_limit,fan.speed,temperature.gpu,utilization.gpu,memory.used,memory.total --format=csv,noheader,nounits",
                out var stdout, out var stderr))
        {
            // When stderr is blank, a generic message is used so the caller always gets some error
            // text.
            error = string.IsNullOrWhiteSpace(stderr) ? "nvidia-smi 查询失败" : stderr.Trim();
            return null;
        }
        return ParseTelemetry(stdout, out error);
    }

    /// <summary>
    /// Reads the first line of the CSV query in ReadTelemetry; null with an error when there is no
    /// line or fewer than 17 fields.
    /// </summary>
    public static SmiTelemetry? ParseTelemetry(string stdout, out string error)
    {
        error = "";
        // Only the first non-empty line is used. A line holding only "\r" is caught by the
        // whitespace check, and S trims the trailing "\r" from the last field.
        var line = stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault();
        if (string.IsNullOrWhiteSpace(line))
        {
            error = "nvidia-smi 没有返回 GPU 行";
            return null;
        }

        var parts = line.Split(',');
        string S(int i) => parts[i].Trim();
        double D(int i) => Math.Round(double.TryParse(S(i), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : 0, 1);
        int I(int i) => int.TryParse(S(i), NumberStyles.Integer, CultureInfo.InvariantCulture, out var v) ? v : 0;

        // The count is checked before the helpers are first used, so every index below exists.
        if (parts.Length < 17)
        {
            error = "nvidia-smi 返回字段不足：" + line;
            return null;
        }

        return new SmiTelemetry
        {
            Name = S(0),
            Driver = S(1),
            PState = S(2),
            CoreMhz = I(3),
            MemoryMhz = I(4),
            MaxCoreMhz = I(5),
            MaxMemoryMhz = I(6),
            PowerW = D(7),
            PowerLimitW = D(8),
            DefaultPowerW = D(9),
            MinPowerW = D(10),
            MaxPowerW = D(11),
            FanPercent = I(12),
            TempC = (int)Math.Round(D(13)),
            Util = I(14),
            VramUsedMb = I(15),
            VramTotalMb = I(16),
        };
    }

    public static SmiThermal? ReadThermalTarget(out string error)
    {
        error = "";
        // Requests the temperature section of the full query output, which ParseThermal scans line
        // by line.
        if (!Run("-i 0 -q -d TEMPERATURE", out var stdout, out var stderr))
        {
            error = stderr.Trim();
            return null;
        }
        return ParseThermal(stdout);
    }

    /// <summary>Reads the target, maximum and hotspot lines of "nvidia-smi -q -d TEMPERATURE".</summary>
    public static SmiThermal ParseThermal(string stdout)
    {
        // Lines without a number after a colon are skipped, and the matching phrases are
        // case-insensitive.
        var result = new SmiThermal();
        foreach (var raw in stdout.Split('\n'))
        {
            var line = raw.Trim();
            var num = ParseIntAfterColon(line);
            if (num == null)
                continue;
            // The maximum is set 2 °C below the reported operating limit, with a floor of 65: 93
            // gives 91, and 60 gives 65.
            if (line.Contains("GPU Target Temperature Specification", StringComparison.OrdinalIgnoreCase))
                result.TargetC = num.Value;
            else if (line.Contains("GPU Max Operating Temp", StringComparison.OrdinalIgnoreCase))
                result.MaxC = Math.Max(65, num.Value - 2);
            else if (line.Contains("GPU Current Max Temp", StringComparison.OrdinalIgnoreCase))
                result.HotspotC = num.Value;
        }

        return result;
    }

    /// <summary>
    /// Takes the text after the last colon and returns its first signed integer: "Target : 83 C"
    /// gives 83. Returns null when there is no colon, nothing follows it, or the tail has no
    /// digits.
    /// </summary>
    private static int? ParseIntAfterColon(string line)
    {
        var idx = line.LastIndexOf(':');
        if (idx < 0 || idx == line.Length - 1)
            return null;
        var tail = line[(idx + 1)..].Trim();
        var m = System.Text.RegularExpressions.Regex.Match(tail, @"-?\d+");
        return m.Success && int.TryParse(m.Value, out var v) ? v : null;
    }

    /// <summary>
    /// Rejects zero or negative watts before running anything. After "-pl" succeeds, VerifyPower
    /// must confirm the new limit.
    /// </summary>
    public static bool SetPowerLimit(int watts, out string error)
    {
        error = "";
        if (watts <= 0)
        {
            error = "功耗值无效";
            return false;
        }
        if (!Run($"-i 0 -pl {watts.ToString(CultureInfo.InvariantCulture)}", out var so, out var se))
        {
            error = (se + " " + so).Trim();
            return false;
        }
        if (!VerifyPower(watts, out var verifyError))
        {
            error = verifyError;
            return false;
        }
        return true;
    }

    /// <summary>
    /// After "-gtt", re-reads the temperature section and allows 1 °C of difference. If the output
    /// lacks the target line, TargetC keeps its default of 84.
    /// </summary>
    public static bool SetTempTarget(int celsius, out string error)
    {
        error = "";
        if (!Run($"-i 0 -gtt {celsius.ToString(CultureInfo.InvariantCulture)}", out var so, out var se))
        {
            error = (se + " " + so).Trim();
            return false;
        }
        var thermal = ReadThermalTarget(out var readError);
        if (thermal == null)
        {
            error = readError;
            return false;
        }
        if (Math.Abs(thermal.TargetC - celsius) > 1)
        {
            error = $"温度墙回读为 {thermal.TargetC} °C，与请求的 {celsius} °C 不一致";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Runs a fresh telemetry query and allows 1.5 W of difference: a request of 250 passes at
    /// 251.4 and fails at 251.6.
    /// </summary>
    private static bool VerifyPower(int watts, out string error)
    {
        error = "";
        var t = ReadTelemetry(out var readError);
        if (t == null)
        {
            error = readError;
            return false;
        }
        if (Math.Abs(t.PowerLimitW - watts) > 1.5)
        {
            error = $"功耗墙回读为 {t.PowerLimitW:0} W，与请求的 {watts} W 不一致";
            return false;
        }
        return true;
    }
}

/// <summary>
/// GpuTuning uses this type for the snapshot's Current and Stock values and reads only the tuning
/// fields; Occupied and Name describe saved profile slots.
/// </summary>
public sealed class GpuTuningSettings
{
    /// <summary>True when the slot holds a profile; false is an empty slot.</summary>
    public bool Occupied { get; set; }
    public string Name { get; set; } = "";
    public int CoreOffset { get; set; }
    public int MemoryOffset { get; set; }
    public int PowerLimitW { get; set; }
    public int TempLimitC { get; set; }
    public bool FanManual { get; set; }
    public int FanPercent { get; set; }
}

/// <summary>
/// Holds the saved profile slots and the last applied settings; Updated is kept as a plain string.
/// </summary>
public sealed class GpuTuningSaveState
{
    public List<GpuTuningSettings> Profiles { get; set; } = new();
    public GpuTuningSettings LastApplied { get; set; } = new();
    public string Updated { get; set; } = "";
}
