/*
 * Headless diagnostic routines on the App class. Each runs one hardware probe, writes a plain-text
 * report, and then shuts the application down. The GPU tuning tests take a snapshot with
 * GpuTuning.Read and stop unless the data is valid, the process is elevated and not browse-only,
 * and no third-party tuner is flagged. They then change one setting through GpuTuning.Apply and
 * apply the captured values back, calling NvGpuApi or NvidiaSmi directly when that restore reports
 * failure. The driver-profile routines open NvApi and probe or write a fixed set of numeric ids
 * for one executable. The remaining routines dump preset LUTs, feed a synthetic drop to the ICC
 * page decoder, and push a scheduler setting live.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using Obtetec.Core;

namespace Obtetec;

public partial class App : Application
{
    /// <summary>
    /// Probes the core clock offset alone: every other field of the probe is copied from the
    /// snapshot taken first. The report goes to gputune_test.txt under the roaming AppData Obtetec
    /// folder. The restore step uses that same snapshot. targetArg, when given, overrides the
    /// default target with the integer after its first '='.
    /// </summary>
    private void RunGpuTuneTest(string targetArg = null)
    {
        // Queued at ApplicationIdle so it runs only once the dispatcher has finished
        // higher-priority startup work. The returned operation is discarded, so the caller returns
        // at once and the work happens later on the UI thread.
        _ = Dispatcher.InvokeAsync(() =>
        {
            var sb = new System.Text.StringBuilder();
            string outFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Obtetec", "gputune_test.txt");
            try
            {
                // This snapshot is the only source of restore values, so it must be taken before
                // any Apply call.
                var before = GpuTuning.Read(includeThermal: true);
                // The logged flag is the same elevated-and-not-browse-only condition that gates
                // the apply below.
                sb.AppendLine($"admin={Admin.IsElevated && !Admin.BrowseOnly}");
                sb.AppendLine($"before.ok={before.Ok}");
                sb.AppendLine($"before.error={before.Error}");
                sb.AppendLine($"before.core={before.CoreMhz} effective={before.EffectiveCoreOffset} boost={before.BoostReadable}:{before.BoostCoreOffset}");
                sb.AppendLine($"before.power={before.PowerLimitW:0.0} temp={before.TempTargetC} fan={before.FanPercent}%/{before.FanControlLevel} mode={before.FanMode} thirdparty={before.ThirdPartyActive}");
                // Checks run in order: data, then privilege, then the third-party flag. Only the
                // first failing reason is logged, and no setting is touched on any abort.
                if (!before.Ok) { sb.AppendLine("result=aborted:no_gpu_data"); }
                else if (!Admin.IsElevated || Admin.BrowseOnly) { sb.AppendLine("result=aborted:not_admin"); }
                else if (before.ThirdPartyActive) { sb.AppendLine("result=aborted:afterburner_running"); }
                else
                {
                    // The default target always differs from the live value. A current offset of
                    // 10 gives 20, and any other value (for example 0 or 50) gives 10.
                    int target = before.EffectiveCoreOffset == 10 ? 20 : 10;
                    if (!string.IsNullOrWhiteSpace(targetArg))
                    {
                        // eq > 0 needs at least one character before '='. For example, "x=35" sets
                        // the target to 35, while "35", "=35" or "x=abc" keep the default.
                        int eq = targetArg.IndexOf('=');
                        if (eq > 0 && int.TryParse(targetArg.Substring(eq + 1), out int parsedTarget)) target = parsedTarget;
                    }
                    // FanPercent prefers FanControlLevel when it is positive and otherwise uses
                    // the reported FanPercent. For example, a level of 0 with a reading of 45
                    // sends 45. Power is rounded to whole watts.
                    var probe = new GpuTuningSettings
                    {
                        CoreOffset = target,
                        MemoryOffset = before.Current.MemoryOffset,
                        PowerLimitW = (int)Math.Round(before.PowerLimitW),
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                    };
                    sb.AppendLine($"test.target={target}");
                    // The returned Snapshot may be null, so it is logged only when present.
                    var result = GpuTuning.Apply(probe);
                    sb.AppendLine($"apply.success={result.Success}");
                    sb.AppendLine($"apply.message={result.Message}");
                    sb.AppendLine($"apply.detail={result.Detail}");
                    if (result.Snapshot != null)
                        sb.AppendLine($"after.apply core={result.Snapshot.CoreMhz} effective={result.Snapshot.EffectiveCoreOffset} power={result.Snapshot.PowerLimitW:0.0} temp={result.Snapshot.TempTargetC}");
                    // The restore is attempted only after a successful apply. A failed apply
                    // instead goes to a live readback and a conditional fallback.
                    if (result.Success)
                    {
                        // Restore exactly what was there before the probe.
                        var restore = GpuTuning.Apply(new GpuTuningSettings
                        {
                            CoreOffset = before.EffectiveCoreOffset,
                            MemoryOffset = before.Current.MemoryOffset,
                            PowerLimitW = (int)Math.Round(before.PowerLimitW),
                            TempLimitC = before.TempTargetC,
                            FanManual = before.Current.FanManual,
                            FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                        });
                        sb.AppendLine($"restore.success={restore.Success}");
                        sb.AppendLine($"restore.message={restore.Message}");
                        sb.AppendLine($"restore.detail={restore.Detail}");
                        if (restore.Snapshot != null)
                            sb.AppendLine($"after.restore effective={restore.Snapshot.EffectiveCoreOffset}");
                        if (!restore.Success)
                        {
                            // This fallback resets only the core offset; power, temperature and
                            // fan are left as the failed restore left them. It uses the
                            // boost-offset call when the snapshot found the boost offset readable,
                            // and SetOffsets with a null second argument otherwise. Both branches
                            // share the single nvErr declared in the first one.
                            int st = before.BoostReadable
                                ? NvGpuApi.SetBoostCoreOffset(before.EffectiveCoreOffset, out string nvErr)
                                : NvGpuApi.SetOffsets(before.EffectiveCoreOffset, null, out nvErr);
                            sb.AppendLine($"fallback.core.status={st} err={nvErr}");
                        }
                    }
                    else
                    {
                        // Even a "failed" call may have partially applied; read back what is actually live.
                        var live = GpuTuning.Read(includeThermal: true);
                        sb.AppendLine($"after.failure effective={live.EffectiveCoreOffset}");
                        // The direct core reset runs only when the live offset actually moved away
                        // from the captured one.
                        if (live.EffectiveCoreOffset != before.EffectiveCoreOffset)
                        {
                            int st = before.BoostReadable
                                ? NvGpuApi.SetBoostCoreOffset(before.EffectiveCoreOffset, out string nvErr)
                                : NvGpuApi.SetOffsets(before.EffectiveCoreOffset, null, out nvErr);
                            sb.AppendLine($"fallback.core.status={st} err={nvErr}");
                        }
                    }
                }
                // The final readback runs on every path that does not throw, aborts included. So
                // each report that gets that far ends with the state the card is left in.
                var final = GpuTuning.Read(includeThermal: true);
                sb.AppendLine($"final.core={final.CoreMhz} effective={final.EffectiveCoreOffset} power={final.PowerLimitW:0.0} temp={final.TempTargetC} fan={final.FanPercent}%");
                sb.AppendLine($"final.ok={final.Ok} err={final.Error}");
            }
            catch (Exception ex)
            {
                // ToString on the exception records the type, message and stack trace in the
                // report.
                sb.AppendLine($"exception={ex}");
            }
            finally
            {
                // The inner try swallows directory and file errors, so a failed write still
                // reaches Shutdown.
                try
                {
                    Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile));
                    File.WriteAllText(outFile, sb.ToString(), System.Text.Encoding.UTF8);
                }
                catch { }
                // Shutdown runs on every path, so a test invocation never leaves the application
                // open.
                Shutdown();
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Probes the memory offset alone and logs to gputune_mem_test.txt. It follows the same shape
    /// as the core test, but it also aborts when the snapshot reports no memory support. It
    /// restores unconditionally, whether or not the apply succeeded. The target can come from
    /// targetArg or from the OBTETEC_MEM_TEST_TARGET environment variable.
    /// </summary>
    private void RunGpuTuneMemoryTest(string targetArg = null)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var sb = new System.Text.StringBuilder();
            string outFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Obtetec", "gputune_mem_test.txt");
            try
            {
                var before = GpuTuning.Read(includeThermal: true);
                sb.AppendLine($"admin={Admin.IsElevated && !Admin.BrowseOnly}");
                sb.AppendLine($"before.ok={before.Ok}");
                sb.AppendLine($"before.error={before.Error}");
                // Logs the supported range next to the current offset, so an out-of-range target
                // can be spotted when reading the report.
                sb.AppendLine($"before.memorySupported={before.MemorySupported} offset={before.MemoryOffset} range={before.MemoryOffsetMin}..{before.MemoryOffsetMax}");
                sb.AppendLine($"before.core={before.EffectiveCoreOffset} power={before.PowerLimitW:0.0} temp={before.TempTargetC} thirdparty={before.ThirdPartyActive}");
                if (!before.Ok || !before.MemorySupported) sb.AppendLine("result=aborted:no_memory_channel");
                else if (!Admin.IsElevated || Admin.BrowseOnly) sb.AppendLine("result=aborted:not_admin");
                else if (before.ThirdPartyActive) sb.AppendLine("result=aborted:afterburner_running");
                else
                {
                    // The default target flips between 10 and 20 in the same way as the core test,
                    // but keyed on the current memory offset.
                    int target = before.MemoryOffset == 10 ? 20 : 10;
                    if (!string.IsNullOrWhiteSpace(targetArg))
                    {
                        int eq = targetArg.IndexOf('=');
                        if (eq > 0 && int.TryParse(targetArg.Substring(eq + 1), out int parsedTarget))
                            target = parsedTarget;
                    }
                    // The environment variable is checked after targetArg, so a parsable value
                    // there wins over both the default and the argument. An unset or non-numeric
                    // variable is ignored.
                    if (int.TryParse(Environment.GetEnvironmentVariable("OBTETEC_MEM_TEST_TARGET"), out int envTarget))
                        target = envTarget;
                    // The core offset is taken from the snapshot, so only the memory offset
                    // differs from the live state.
                    var probe = new GpuTuningSettings
                    {
                        CoreOffset = before.EffectiveCoreOffset,
                        MemoryOffset = target,
                        PowerLimitW = (int)Math.Round(before.PowerLimitW),
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                    };
                    sb.AppendLine("test.target=" + target);
                    var result = GpuTuning.Apply(probe);
                    sb.AppendLine($"apply.success={result.Success}");
                    sb.AppendLine($"apply.message={result.Message}");
                    sb.AppendLine($"apply.detail={result.Detail}");
                    if (result.Snapshot != null)
                        sb.AppendLine($"after.apply.memory={result.Snapshot.MemoryOffset} core={result.Snapshot.EffectiveCoreOffset}");
                    // The restore runs even when the probe apply failed, because a failed apply
                    // may still have changed something.
                    var restore = GpuTuning.Apply(new GpuTuningSettings
                    {
                        CoreOffset = before.EffectiveCoreOffset,
                        MemoryOffset = before.MemoryOffset,
                        PowerLimitW = (int)Math.Round(before.PowerLimitW),
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                    });
                    sb.AppendLine($"restore.success={restore.Success}");
                    sb.AppendLine($"restore.message={restore.Message}");
                    sb.AppendLine($"restore.detail={restore.Detail}");
                    if (restore.Snapshot != null)
                        sb.AppendLine($"after.restore.memory={restore.Snapshot.MemoryOffset}");
                    // The fallback restores only the memory offset, directly through NvGpuApi.
                    if (!restore.Success)
                    {
                        int st = NvGpuApi.SetMemoryOffset(before.MemoryOffset, out string nvErr);
                        sb.AppendLine($"fallback.memory.status={st} err={nvErr}");
                    }
                }
                var final = GpuTuning.Read(includeThermal: true);
                sb.AppendLine($"final.memorySupported={final.MemorySupported} offset={final.MemoryOffset} core={final.EffectiveCoreOffset} power={final.PowerLimitW:0.0} temp={final.TempTargetC}");
                sb.AppendLine($"final.ok={final.Ok} err={final.Error}");
            }
            catch (Exception ex) { sb.AppendLine($"exception={ex}"); }
            finally
            {
                try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile)); File.WriteAllText(outFile, sb.ToString(), System.Text.Encoding.UTF8); } catch { }
                Shutdown();
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // Applies core +150 and a raised power limit in one combined Apply, logs the readback, then restores.
    private void RunGpuTuneComboTest(int? wattsOverride = null)
    {
        // Unlike the other tests, the probe raises the temperature limit to TempMaxC and takes
        // FanPercent straight from Current without the FanControlLevel preference. The restore
        // runs unconditionally and has no direct fallback. The report goes to
        // gputune_combo_test.txt.
        _ = Dispatcher.InvokeAsync(() =>
        {
            var sb = new System.Text.StringBuilder();
            string outFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Obtetec", "gputune_combo_test.txt");
            try
            {
                var before = GpuTuning.Read(includeThermal: true);
                // A non-positive default power is replaced by 285 W, so the percentage math below
                // always has a base.
                double dflt = before.DefaultPowerW > 0 ? before.DefaultPowerW : 285.0;
                // With no override, the target is the smaller of the maximum power and the default
                // plus 10%. For example, a default of 300 with a max of 350 gives 330, and a max
                // of 320 gives 320. With no max reported, dflt * 1.1 stands in as the cap.
                double target = wattsOverride ?? Math.Min(before.MaxPowerW > 0 ? before.MaxPowerW : dflt * 1.1,
                    Math.Round(dflt * 1.10, MidpointRounding.AwayFromZero));
                sb.AppendLine($"admin={Admin.IsElevated && !Admin.BrowseOnly}");
                sb.AppendLine($"before.ok={before.Ok} core={before.EffectiveCoreOffset} mem={before.MemoryOffset} power={before.PowerLimitW:0.0} max={before.MaxPowerW:0.0} default={dflt:0.0} temp={before.TempTargetC} tempMax={before.TempMaxC} thirdparty={before.ThirdPartyActive}");
                // All four abort conditions collapse into a single "result=aborted" line. The
                // before line above is what tells them apart.
                if (!before.Ok || !Admin.IsElevated || Admin.BrowseOnly || before.ThirdPartyActive)
                {
                    sb.AppendLine("result=aborted");
                }
                else
                {
                    // The core offset is a fixed 150 whatever the current value is. Power is
                    // rounded to whole watts with default rounding: for example, 313.5 becomes
                    // 314.
                    var probe = new GpuTuningSettings
                    {
                        CoreOffset = 150,
                        MemoryOffset = before.MemoryOffset,
                        PowerLimitW = (int)Math.Round(target),
                        TempLimitC = before.TempMaxC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.Current.FanPercent,
                    };
                    sb.AppendLine($"test.target core={probe.CoreOffset} power={probe.PowerLimitW}W temp={probe.TempLimitC}C");
                    var result = GpuTuning.Apply(probe);
                    sb.AppendLine($"apply.success={result.Success}");
                    sb.AppendLine($"apply.message={result.Message}");
                    sb.AppendLine($"apply.detail={result.Detail}");
                    if (result.Snapshot != null)
                        sb.AppendLine($"after.apply core={result.Snapshot.EffectiveCoreOffset} mem={result.Snapshot.MemoryOffset} power={result.Snapshot.PowerLimitW:0.0} temp={result.Snapshot.TempTargetC}");
                    // The restore uses TempTargetC, which puts back the temperature target raised
                    // to TempMaxC by the probe.
                    var restore = GpuTuning.Apply(new GpuTuningSettings
                    {
                        CoreOffset = before.EffectiveCoreOffset,
                        MemoryOffset = before.MemoryOffset,
                        PowerLimitW = (int)Math.Round(before.PowerLimitW),
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.Current.FanPercent,
                    });
                    sb.AppendLine($"restore.success={restore.Success}");
                    sb.AppendLine($"restore.message={restore.Message}");
                    sb.AppendLine($"restore.detail={restore.Detail}");
                    if (restore.Snapshot != null)
                        sb.AppendLine($"after.restore core={restore.Snapshot.EffectiveCoreOffset} mem={restore.Snapshot.MemoryOffset} power={restore.Snapshot.PowerLimitW:0.0} temp={restore.Snapshot.TempTargetC}");
                }
                var final = GpuTuning.Read(includeThermal: true);
                sb.AppendLine($"final core={final.EffectiveCoreOffset} mem={final.MemoryOffset} power={final.PowerLimitW:0.0} temp={final.TempTargetC} ok={final.Ok}");
            }
            catch (Exception ex) { sb.AppendLine($"exception={ex}"); }
            finally
            {
                try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile)); File.WriteAllText(outFile, sb.ToString(), System.Text.Encoding.UTF8); } catch { }
                Shutdown();
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // Moves the power limit to 105% or 110% of the default, reads it back, then restores.
    private void RunGpuTunePowerTest()
    {
        // The report goes to gputune_power_test.txt. The target is computed before the abort
        // checks, so it is logged even when the test aborts. Only a failed restore triggers the
        // NvidiaSmi fallback, and that fallback resets power alone.
        _ = Dispatcher.InvokeAsync(() =>
        {
            var sb = new System.Text.StringBuilder();
            string outFile = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Obtetec", "gputune_power_test.txt");
            try
            {
                var before = GpuTuning.Read(includeThermal: true);
                // A default of 285 W stands in when none is reported, and every percentage in this
                // method is relative to it.
                double dflt = before.DefaultPowerW > 0 ? before.DefaultPowerW : 285.0;
                // The current limit as a whole percent of the default. For example, 300 W over 300
                // W gives 100, and 330 W gives 110.
                int pctNow = (int)Math.Round(before.PowerLimitW / dflt * 100.0, MidpointRounding.AwayFromZero);
                // The target percentage always differs from the current one. At 100% the target is
                // 110, giving 330 W on a 300 W default. At 110% the target is 105, giving 315 W.
                int targetPct = pctNow > 106 ? 105 : 110;
                int targetWatts = (int)Math.Round(dflt * targetPct / 100.0, MidpointRounding.AwayFromZero);
                sb.AppendLine($"admin={Admin.IsElevated && !Admin.BrowseOnly}");
                sb.AppendLine($"before.power={before.PowerLimitW:0.0} default={dflt:0.0} pct={pctNow}%");
                sb.AppendLine($"test.targetPct={targetPct}% targetW={targetWatts}");
                sb.AppendLine($"before.thirdparty={before.ThirdPartyActive} core={before.EffectiveCoreOffset} temp={before.TempTargetC} fan={before.FanPercent}%");
                if (!before.Ok) sb.AppendLine("result=aborted:no_gpu_data");
                else if (!Admin.IsElevated || Admin.BrowseOnly) sb.AppendLine("result=aborted:not_admin");
                else if (before.ThirdPartyActive) sb.AppendLine("result=aborted:afterburner_running");
                else
                {
                    var probe = new GpuTuningSettings
                    {
                        CoreOffset = before.EffectiveCoreOffset,
                        MemoryOffset = before.Current.MemoryOffset,
                        PowerLimitW = targetWatts,
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                    };
                    var result = GpuTuning.Apply(probe);
                    sb.AppendLine($"apply.success={result.Success}");
                    sb.AppendLine($"apply.message={result.Message}");
                    sb.AppendLine($"apply.detail={result.Detail}");
                    // This is a separate readback rather than the apply snapshot, so it shows the
                    // limit the card reports after the call.
                    var afterApply = GpuTuning.Read(includeThermal: true);
                    sb.AppendLine($"after.apply power={afterApply.PowerLimitW:0.0} pct={(int)Math.Round(afterApply.PowerLimitW / dflt * 100.0, MidpointRounding.AwayFromZero)}%");
                    // Restore to exactly what was there before.
                    var restore = GpuTuning.Apply(new GpuTuningSettings
                    {
                        CoreOffset = before.EffectiveCoreOffset,
                        MemoryOffset = before.Current.MemoryOffset,
                        PowerLimitW = (int)Math.Round(before.PowerLimitW),
                        TempLimitC = before.TempTargetC,
                        FanManual = before.Current.FanManual,
                        FanPercent = before.FanControlLevel > 0 ? before.FanControlLevel : before.FanPercent,
                    });
                    sb.AppendLine($"restore.success={restore.Success}");
                    sb.AppendLine($"restore.message={restore.Message}");
                    sb.AppendLine($"restore.detail={restore.Detail}");
                    if (!restore.Success)
                    {
                        // The fallback passes the captured limit rounded to whole watts, and logs
                        // its boolean result and error text.
                        bool fb = NvidiaSmi.SetPowerLimit((int)Math.Round(before.PowerLimitW), out string nvErr);
                        sb.AppendLine($"fallback.power={fb} err={nvErr}");
                    }
                }
                var final = GpuTuning.Read(includeThermal: true);
                // Uses the same rounding as pctNow, so the before and final percentages can be
                // compared directly.
                int finalPct = (int)Math.Round(final.PowerLimitW / dflt * 100.0, MidpointRounding.AwayFromZero);
                sb.AppendLine($"final.power={final.PowerLimitW:0.0} pct={finalPct}% core={final.EffectiveCoreOffset} temp={final.TempTargetC} fan={final.FanPercent}%");
            }
            catch (Exception ex) { sb.AppendLine($"exception={ex}"); }
            finally
            {
                try { Directory.CreateDirectory(System.IO.Path.GetDirectoryName(outFile)); File.WriteAllText(outFile, sb.ToString(), System.Text.Encoding.UTF8); } catch { }
                Shutdown();
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Defers RunGpuTuneProbe at the same idle priority as the other GPU tests. This method itself
    /// writes nothing and does not call Shutdown.
    /// </summary>
    private void RunGpuTuneRestTest()
    {
        // Same idle deferral as the other GPU tests; the probe beside it in App.xaml.cs does the work.
        _ = Dispatcher.InvokeAsync(RunGpuTuneProbe, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs synchronously rather than through the dispatcher and has no try/catch. An exception
    /// here propagates before the report is written and before Shutdown. When NvApi.Open returns
    /// null, only the error line is written to rbarstate.txt.
    /// </summary>
    private void RunRbarState(string exe)
    {
        var sb = new System.Text.StringBuilder();
        var nv = NvApi.Open(out string err);
        if (nv == null) { sb.AppendLine("open failed: " + err); }
        else
        {
            sb.AppendLine("ready, driver=" + nv.DriverVersion + " elevated=" + Admin.IsElevated);
            // The same three ids are read back by RunRbarRestore and RunRbarFix, so their reports
            // can be compared with this one. Keys and statuses are printed as eight hex digits.
            foreach (var kv in nv.Probe(exe, new uint[] { 983226, 784929, 12623113 }))
            {
                var f = kv.Value;
                sb.AppendLine($"id=0x{kv.Key:X8} exists={f.Exists} value={f.Value} predefined={f.IsPredefined} status=0x{f.Status:X8}");
            }
        }
        string od = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
        System.IO.Directory.CreateDirectory(od);
        System.IO.File.WriteAllText(System.IO.Path.Combine(od, "rbarstate.txt"), sb.ToString());
        Shutdown();
    }

    /// <summary>
    /// Writes a single field for the executable's profile, passing a null value and null as the
    /// last argument. It then appends the raw probe of the three ids to rbarrestore.txt. Like
    /// RunRbarState, it has no exception handling.
    /// </summary>
    private void RunRbarRestore(string exe)
    {
        var sb = new System.Text.StringBuilder();
        var nv = NvApi.Open(out string err);
        if (nv == null) { sb.AppendLine("open failed: " + err); }
        else
        {
            sb.AppendLine("ready, driver=" + nv.DriverVersion + " elevated=" + Admin.IsElevated);
            // Put this game's rebar_state back to "no opinion" and leave the cap alone.
            bool r = nv.ApplyFields(exe, new (uint, uint?)[]
            {
                (784929u, null),
            }, out string e2, null);
            // Logs the boolean result and error text from ApplyFields, followed by LastNote on the
            // next line.
            sb.AppendLine("restore v2=default => " + r + " " + e2);
            sb.AppendLine("note=" + nv.LastNote);
            sb.AppendLine(nv.ProbeRaw(exe, new uint[] { 983226, 784929, 12623113 }));
        }
        string od = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
        System.IO.Directory.CreateDirectory(od);
        System.IO.File.WriteAllText(System.IO.Path.Combine(od, "rbarrestore.txt"), sb.ToString());
        Shutdown();
    }

    /// <summary>
    /// Writes two fields in one ApplyFields call, 784929 as 2 and 983226 as 0, and passes 983226
    /// again in the last argument. It then logs the raw probe of the same three ids to rbarfix.txt.
    /// </summary>
    private void RunRbarFix(string exe)
    {
        var sb = new System.Text.StringBuilder();
        var nv = NvApi.Open(out string err);
        if (nv == null) { sb.AppendLine("open failed: " + err); }
        else
        {
            sb.AppendLine("ready, driver=" + nv.DriverVersion + " elevated=" + Admin.IsElevated);
            bool r = nv.ApplyFields(exe, new (uint, uint?)[]
            {
                (784929u, 2u),
                (983226u, 0u),
            }, out string e2, new uint[] { 983226 });
            // The label lists the values in the same order as the array above.
            sb.AppendLine("apply v2=2, v1=0 => " + r + " " + e2);
            sb.AppendLine("note=" + nv.LastNote);
            sb.AppendLine(nv.ProbeRaw(exe, new uint[] { 983226, 784929, 12623113 }));
        }
        string od = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
        System.IO.Directory.CreateDirectory(od);
        System.IO.File.WriteAllText(System.IO.Path.Combine(od, "rbarfix.txt"), sb.ToString());
        Shutdown();
    }

    /// <summary>
    /// Builds nvdiag.txt in three passes: raw ids on the executable's profile, ids on the base
    /// profile plus the profile config, and then a write test per id. Each pass appends whatever
    /// text NvApi returns.
    /// </summary>
    private void RunNvDiag(string exe)
    {
        var sb = new System.Text.StringBuilder();
        var nv = NvApi.Open(out string err);
        if (nv == null) { sb.AppendLine("open failed: " + err); }
        else
        {
            sb.AppendLine("ready, driver=" + nv.DriverVersion + " elevated=" + Admin.IsElevated);
            // first: which driver ids does THIS game's profile carry?
            sb.AppendLine(nv.ProbeRaw(exe, new uint[] { 283385345, 283385331, 983226, 983227, 784929, 390467, 11306135, 8102046 }));
            // second: ids against the base (global) profile
            sb.AppendLine("--- base profile ---");
            // This id list overlaps the profile list only in part, so an id can appear in one
            // section and not the other.
            sb.AppendLine(nv.ProbeBase(new uint[] { 983226, 983227, 784929, 390467, 11306135, 8102046, 6505105, 12623113 }));
            sb.AppendLine("config=" + Describe(nv.GetConfig(exe)));
            // then: a write test per id
            sb.AppendLine("--- write test ---");
            // Calls WriteTest with the value 1 on the executable's profile for each of the seven
            // ids, and appends each returned line.
            foreach (uint id in new uint[] { 283385345, 283385331, 283385346, 283385335, 6505105, 784929, 12623113 })
                sb.AppendLine(nv.WriteTest(exe, id, 1));
        }
        string od = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
        System.IO.Directory.CreateDirectory(od);
        System.IO.File.WriteAllText(System.IO.Path.Combine(od, "nvdiag.txt"), sb.ToString());
        Shutdown();
    }

    /// <summary>
    /// A null config prints "null". Otherwise only the Found flag is reported.
    /// </summary>
    private static string Describe(NvConfig cfg) => cfg == null ? "null" : ("found=" + cfg.Found);

    // Builds the LUTs of the built-in presets headless and writes a dump file.
    private void RunCurveCheck()
    {
        // Dumps, for each built-in preset, its temperature, saturation and master knots. It then
        // samples the three channel LUTs. curvecheck.txt is written beside the executable, not
        // under AppData.
        var sb = new System.Text.StringBuilder();
        foreach (var p in IccCatalog.BuiltIn())
        {
            var s = p.Settings;
            sb.AppendLine($"[{p.Id}] {p.Name} temp={s.Temperature:0.0} sat={s.Saturation:0.0}");
            sb.AppendLine("  knots = " + string.Join(", ", s.Master.Select(v => v.ToString("0.000"))));
            // Channel 0 maps to R and 1 to G; any other value falls to B in the switch below.
            foreach (var ch in new[] { 0, 1, 2 })
            {
                var lut = s.BuildLut(ch);
                // Seven fixed sample points. Indexing up to 255 here and in the scan below relies
                // on each LUT having at least 256 entries.
                int[] idx = { 0, 18, 71, 130, 179, 230, 255 };
                string nm = ch switch { 0 => "R", 1 => "G", _ => "B" };
                // Each sample is printed as index:value, both zero-padded to three digits. For
                // example, 018:023.
                sb.AppendLine("  " + nm + " " + string.Join("  ", idx.Select(i => $"{i:000}:{lut[i]:000}")));
                // monotonicity check
                for (int i = 1; i < 256; i++) if (lut[i] < lut[i - 1])
                    { sb.AppendLine($"  !! {nm} 非单调 @{i}"); break; }
            }
        }
        File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "curvecheck.txt"), sb.ToString(), System.Text.Encoding.UTF8);
        Shutdown();
    }

    /// <summary>
    /// An empty or null path writes only the usage line. Otherwise the file's bytes become a
    /// FileContents stream with a 4-byte descriptor. dragtest.txt, written beside the executable,
    /// records the formats the DataObject lists and what IccPage.DebugReadDrop returns for it.
    /// </summary>
    private void RunDragTest(string path)
    {
        var sb = new System.Text.StringBuilder();
        try
        {
            if (string.IsNullOrEmpty(path)) { sb.AppendLine("用法：--dragtest image.png"); }
            else
            {
                // A missing or unreadable file throws here, and the catch below logs it. The
                // report is still written afterwards.
                byte[] bytes = File.ReadAllBytes(path);
                var data = new System.Windows.DataObject();
                data.SetData("FileContents", new MemoryStream(bytes));
                // empty descriptor on purpose
                data.SetData("FileGroupDescriptorW", new byte[4]);
                // Lists the formats the DataObject reports after both SetData calls,
                // comma-separated.
                sb.AppendLine("formats " + string.Join(", ", data.GetFormats()));
                sb.AppendLine("FileContents present " + data.GetDataPresent("FileContents"));
                sb.AppendLine("decode " + Views.IccPage.DebugReadDrop(data));
            }
        }
        catch (Exception ex) { sb.AppendLine("失败：" + ex); }
        File.WriteAllText(System.IO.Path.Combine(AppContext.BaseDirectory, "dragtest.txt"), sb.ToString(), System.Text.Encoding.UTF8);
        Shutdown();
    }

    // Runtime probe for scheduler behavior.
    // Spec: "<exe>|<level>|<mask>" e.g. "ffxiv_dx11.exe|5|0". Writes result to AppData/Obtetec/sched.txt.
    private void RunSchedProbe(string spec)
    {
        string result = "";
        try
        {
            // Splitting on '|' gives up to three fields, and a missing field falls back to its
            // default.
            var parts = spec.Split('|');
            string exe = parts[0];
            // int.Parse and ulong.Parse throw on non-numeric text, and the catch then logs "ERR"
            // with the message. A null spec also lands there.
            int level = parts.Length > 1 ? int.Parse(parts[1]) : 5;
            // The mask is read as decimal but logged in hex. For example, "game.exe|3|15" logs
            // mask=0xF.
            ulong mask = parts.Length > 2 ? ulong.Parse(parts[2]) : 0;
            // The three -1 arguments and false are passed as fixed values, so only exe, level and
            // mask vary between runs.
            var (ok, skipped, err) = Scheduler.ApplyLive(exe, level, mask, -1, -1, -1, false);
            result = $"exe={exe} level={level} mask=0x{mask:X} ok={ok} skipped={skipped} err={err}";
        }
        catch (Exception ex) { result = "ERR " + ex.Message; }
        try
        {
            string dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            // Written without an explicit encoding, so File.WriteAllText's default UTF-8 applies.
            File.WriteAllText(System.IO.Path.Combine(dir, "sched.txt"), result);
        }
        catch { }
        Shutdown();
    }
}
