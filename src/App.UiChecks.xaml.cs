/*
 * Most of these methods are check and capture modes that queue one job on the dispatcher at
 * ApplicationIdle priority, so it runs after startup work queued at higher priority. Each job
 * either drives the main window from EnsureMainWindow or builds its own window, then steps through
 * fixed actions separated by timed delays. Results go to text or PNG files in the Obtetec folder
 * under roaming application data, or under AppPaths.Captures for theme hover. The application is
 * then shut down, with most jobs catching exceptions so they still reach the shutdown. They depend
 * on test hooks on the main window and on SaveWindowPng, Log and WalkDeep.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Obtetec.Controls;
using Obtetec.Core;
using Obtetec.Views;

namespace Obtetec;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Records NavProbe output for the navigation in its collapsed state and then after
    /// DemoNavExpanded. If OBTETEC_NAVPROBE_SIZE is set to "WxH", the window is first resized; for
    /// example "1280x720" splits into ["1280","720"] and gives Width 1280 and Height 720.
    /// </summary>
    private void RunNavProbe()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // When there is no main window, the early return also skips the Shutdown call at
                // the end of the lambda.
                var win = EnsureMainWindow(); if (win == null) return;
                await Task.Delay(800);
                // 可选：先把窗口缩到指定尺寸再刷新导航密度
                var set = System.Environment.GetEnvironmentVariable("OBTETEC_NAVPROBE_SIZE");
                if (!string.IsNullOrWhiteSpace(set))
                {
                    // Splitting is only on a lowercase 'x', so "1280X720" yields one part and the
                    // resize is skipped. double.TryParse uses the current culture.
                    var parts = set.Split('x');
                    if (parts.Length == 2 && double.TryParse(parts[0], out var nw) && double.TryParse(parts[1], out var nh))
                    {
                        // The 500 ms pause lets the resize lay out before the navigation density
                        // is recomputed for the new size.
                        win.Width = nw; win.Height = nh; await Task.Delay(500); win.RefreshNavDensityForShot();
                        await Task.Delay(300);
                    }
                }
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, "navprobe.txt");
                // WriteAllText replaces any earlier file, so each run starts fresh and the
                // expanded line is appended after it. Both labels pad to ten characters so the
                // probe values line up.
                File.WriteAllText(file, "collapsed " + win.NavProbe() + System.Environment.NewLine, Encoding.UTF8);
                win.DemoNavExpanded();
                // Waits a full second after expanding so the second probe samples the settled
                // layout.
                await Task.Delay(1000);
                File.AppendAllText(file, "expanded  " + win.NavProbe() + System.Environment.NewLine, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // After logging, control falls through to Shutdown, so a failed probe still ends
                // the process.
                Log(ex, "navprobe");
            }
            Shutdown();
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Scripted navigation test that compares CurrentPageForTest against expected page indices
    /// after each action. Results are collected in a text log instead of stopping at the first
    /// failure.
    /// </summary>
    private void RunUiTest()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var log = new StringBuilder();
            // Formats one result line; for example Check("initial-home", false, "current=3")
            // appends "FAIL initial-home [current=3]", and an empty detail drops the brackets.
            void Check(string name, bool pass, string detail = "")
            {
                log.AppendLine($"{(pass ? "OK" : "FAIL")} {name}" + (string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]"));
            }
            try
            {
                var win = EnsureMainWindow();
                if (win == null)
                {
                    log.AppendLine("FAIL no main window");
                }
                else
                {
                    // Gives startup 1400 ms before the first check expects page 0.
                    await Task.Delay(1400);

                    Check("initial-home", win.CurrentPageForTest == 0, "current=" + win.CurrentPageForTest);

                    // The tools button acts as a toggle here: the first click must land on page 17
                    // and the second must return to page 0.
                    win.ClickToolsForTest();
                    await Task.Delay(450);
                    Check("toolbox-open", win.CurrentPageForTest == 17, "current=" + win.CurrentPageForTest);
                    win.ClickToolsForTest();
                    await Task.Delay(450);
                    Check("toolbox-return", win.CurrentPageForTest == 0, "current=" + win.CurrentPageForTest);

                    // Starting from page 1 rather than home checks that the toolbox back action
                    // returns to the page it was opened from.
                    win.GoTo(1);
                    await Task.Delay(450);
                    win.ClickToolsForTest();
                    await Task.Delay(450);
                    win.ClickToolsBackForTest();
                    await Task.Delay(450);
                    Check("toolbox-back", win.CurrentPageForTest == 1, "current=" + win.CurrentPageForTest);

                    win.GoTo(12);
                    await Task.Delay(450);
                    Check("settings-open", win.CurrentPageForTest == 12, "current=" + win.CurrentPageForTest);
                    win.GoTo(22);
                    await Task.Delay(550);
                    Check("performance-profile", win.CurrentPageForTest == 22, "current=" + win.CurrentPageForTest);

                    win.GoTo(19);
                    await Task.Delay(450);
                    Check("theme-open", win.CurrentPageForTest == 19, "current=" + win.CurrentPageForTest);
                    // Leaving page 19 and coming back checks re-entry. The later ClickThemeForTest
                    // is expected to go to home (0) rather than stay on the theme page.
                    win.GoTo(1);
                    await Task.Delay(450);
                    win.GoTo(19);
                    await Task.Delay(450);
                    Check("theme-reenter", win.CurrentPageForTest == 19, "current=" + win.CurrentPageForTest);
                    win.ClickThemeForTest();
                    await Task.Delay(450);
                    Check("theme-second-click-home", win.CurrentPageForTest == 0, "current=" + win.CurrentPageForTest);

                    // Each tuple pairs a page index with the check name, so each page is visited
                    // and named in one pass.
                    foreach (var (index, name) in new[] { (20, "lab-crash"), (21, "lab-companion"), (24, "registry") })
                    {
                        win.GoTo(index);
                        await Task.Delay(550);
                        Check(name, win.CurrentPageForTest == index, "current=" + win.CurrentPageForTest);
                    }
                    // Page 24 is visited again so the nav item state and its label text are read
                    // while that page is current.
                    win.GoTo(24);
                    await Task.Delay(550);
                    Check("registry-nav", win.NavRegistryCheckedForTest, "checked=" + win.NavRegistryCheckedForTest);
                    Check("registry-name", win.NavRegistryContentForTest == "注册表调优", "content=" + win.NavRegistryContentForTest);

                    win.GoTo(0);
                    await Task.Delay(450);
                    Check("lab-home", win.CurrentPageForTest == 0, "current=" + win.CurrentPageForTest);

                    win.OpenAuthForTest();
                    await Task.Delay(900);
                    Check("auth-host-visible", win.AuthHostVisibleForTest, "host=" + win.AuthHostVisibleForTest);
                    // Only the exact value "1" turns on the small variant, which resizes to
                    // 960x640 and adds "_small" to both screenshot names.
                    var smallAuthShot = Environment.GetEnvironmentVariable("OBTETEC_UITEST_SMALL") == "1";
                    if (smallAuthShot)
                    {
                        win.Width = 960;
                        win.Height = 640;
                        // UpdateLayout forces a layout pass at the new size before the extra wait
                        // and the capture.
                        win.UpdateLayout();
                        await Task.Delay(650);
                    }
                    SaveWindowPng(win, smallAuthShot ? "uitest_auth_small.png" : "uitest_auth.png");
                    win.OpenAuthLoginForTest();
                    await Task.Delay(650);
                    SaveWindowPng(win, smallAuthShot ? "uitest_auth_login_small.png" : "uitest_auth_login.png");
                    win.DismissAuthForTest();
                    await Task.Delay(300);
                    Check("auth-host-dismissed", !win.AuthHostVisibleForTest, "host=" + win.AuthHostVisibleForTest);
                }
            }
            catch (Exception ex)
            {
                // An exception ends the script at that point; the checks already logged are kept
                // and one FAIL line names the exception type and message.
                log.AppendLine("FAIL exception " + ex.GetType().Name + ": " + ex.Message);
            }
            // Write failures are swallowed so the job always reaches Shutdown(0). The exit code is
            // 0 even when checks fail, so the result must be read from uitest.txt.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "uitest.txt"), log.ToString(), Encoding.UTF8);
            }
            catch
            {
            }

            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Runs synchronous checks of the analysis and settings classes on synthetic captures, writing
    /// OK/FAIL lines to labtest.txt in the same format as the UI test.
    /// </summary>
    private void RunLabTest()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var log = new StringBuilder();
            void Check(string name, bool pass, string detail = "") =>
                log.AppendLine($"{(pass ? "OK" : "FAIL")} {name}" + (string.IsNullOrEmpty(detail) ? "" : " [" + detail + "]"));
            try
            {
                // synthetic capture: mostly 60fps with a 118ms hitch and a 74ms pulse
                var frames = Enumerable.Repeat(16.7, 360).ToArray();
                // Indices 100 and 101 are adjacent and form one storm, while index 200 stands
                // alone. This gives two separated events, which the stutter check below requires.
                frames[100] = 96;  frames[101] = 118;  // a 2-frame hitch
                frames[200] = 74;                       // an isolated spike
                var baseline = new PerfCapture
                {
                    CapturedAt = DateTime.Now.AddMinutes(-8), Scene = "训练场", DurationSeconds = 10,
                    Frames = frames.Length, AvgFps = 60, OnePercentLowFps = 47, P50Ms = 16.7, P95Ms = 22, P99Ms = 74, WorstMs = 118,
                    FrameMs = frames
                };
                var current = new PerfCapture
                {
                    CapturedAt = DateTime.Now, Scene = "训练场", DurationSeconds = 10,
                    Frames = frames.Length, AvgFps = 62, OnePercentLowFps = 54, P50Ms = 16.2, P95Ms = 20, P99Ms = 62, WorstMs = 62,
                    FrameMs = Enumerable.Repeat(16.2, 360).Select((v, i) => i == 140 ? 62.0 : v).ToArray()
                };

                // 1) Stutter black box finds the two separated storms and ranks the worst.
                var sr = StutterBlackBox.Analyze(baseline);
                Check("coach-stutter", sr.HasData && sr.Events >= 2 && sr.Top.Count > 0, sr.Summary);

                // 2) Blind compare hides the labels until revealed.
                var bl = BlindAbLab.Create(baseline, current);
                // Before Revealed is set, both labels must contain the neutral sample marker.
                // After it is set, the left label must carry either the baseline or the comparison
                // wording.
                Check("coach-blind-hidden", bl.LeftLabel.Contains("样本") && bl.RightLabel.Contains("样本"));
                bl.Revealed = true;
                Check("coach-blind-reveal", bl.LeftLabel.Contains("基线") || bl.LeftLabel.Contains("对比"));

                // 3) Match report grades the capture against the baseline with a score.
                var mr = MatchReportLab.Build(current, baseline);
                // Any of the five grades S to D passes; the detail logs the grade and score for
                // inspection.
                Check("coach-match", mr.HasData && (mr.Grade == "S" || mr.Grade == "A" || mr.Grade == "B" || mr.Grade == "C" || mr.Grade == "D"), mr.Grade + " " + mr.Score);

                // 4) Platform audit reports its boundaries and scores the stack.
                var pa = PlatformAudit.Collect();
                Check("coach-audit", pa.Boundaries.Count >= 4 && pa.Score >= 0 && pa.Score <= 100, pa.Summary);

                // 5) Companion coaching gives a line for a live snapshot with low 1% lows.
                var seriousSignal = new CompanionSnapshot { FpsLive = true, Fps = 100, AvgFps = 100, LiveAvgFps = 100, LiveLowFps = 38, GpuTemp = 70, Cpu = 45, Gpu = 80, MemPercent = 50 };
                var risk = CompanionCoach.Line(seriousSignal);
                // Live 1% lows of 38 against an average of 100 are the signal under test. The
                // returned line passes if it contains either of the two expected phrases.
                Check("coach-companion", risk.Contains("1% Low") || risk.Contains("可控"), "");

                // 6) When a data dir is set, the latest real capture goes through the stutter analysis too.
                var dataDir = Environment.GetEnvironmentVariable("OBTETEC_DATA_DIR") ?? "";
                // Without OBTETEC_DATA_DIR this step is skipped entirely and logs nothing.
                if (!string.IsNullOrWhiteSpace(dataDir))
                {
                    // Takes the newest capture by CapturedAt. If history is empty, real is null
                    // and the null-conditional makes the frame-count comparison fail.
                    var real = PerformanceBaseline.Load().History.OrderByDescending(c => c.CapturedAt).FirstOrDefault();
                    var realReport = StutterBlackBox.Analyze(real);
                    Check("coach-data-load", real?.FrameMs.Length == 360 && realReport.Events > 0,
                        $"{real?.FrameMs.Length} frames · {realReport.Summary}");
                }

                // 7) Crash attribution scans without depending on any installed driver.
                var crashes = CrashAttribution.Collect(7);
                // Passes when no event's App contains either name, compared case-insensitively,
                // with a null App treated as empty. With zero events, All returns true.
                Check("crash-scan", crashes.Events.All(e => !(e.App ?? "").Contains("gpu_preview", StringComparison.OrdinalIgnoreCase) && !(e.App ?? "").Contains("pwsh", StringComparison.OrdinalIgnoreCase)), "events=" + crashes.Events.Count);

                // 8) Registry drift scan is robust and reports structured differences.
                var drift = DeepBoost98Drift.Scan();
                // Every reported drift entry must name an item and list at least one difference.
                // An empty entry list passes.
                Check("drift-scan", drift.BaselineCount >= 0 && drift.Entries.All(e => e.Item != null && e.Differences.Count > 0),
                    $"baseline={drift.BaselineCount} drift={drift.Entries.Count}");

                // A load-then-save round trip; the check only tests that companion.json exists
                // afterwards.
                var prefs = CompanionPrefs.Load(); prefs.Save();
                Check("companion-config", File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "companion.json")));

                // Expects duplicates and unknown ids removed with first-seen order kept:
                // live-guard, live-guard, missing, perf-snapshot becomes live-guard,
                // perf-snapshot.
                var widgets = HomeWidgets.Normalize(new[] { "live-guard", "live-guard", "missing", "perf-snapshot" });
                Check("home-widgets", widgets.SequenceEqual(new[] { "live-guard", "perf-snapshot" }), string.Join(",", widgets));

                // 9) Creator mode detects the same processes the UI lists.
                var creator = CreatorMode.Snapshot;
                // The app list must have exactly seven entries; the running count is only checked
                // to be non-negative.
                Check("creator-scan", creator.Apps.Count == 7 && creator.RunningCount >= 0, $"{creator.RunningCount}/{creator.Apps.Count}");
            }
            catch (Exception ex)
            {
                log.AppendLine("FAIL exception " + ex.GetType().Name + ": " + ex.Message);
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "labtest.txt"), log.ToString(), Encoding.UTF8);
            }
            catch
            {
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Navigates the main window to page 15 after a 12-second delay instead of running a fixed
    /// script. This mode does not shut the application down.
    /// </summary>
    private void RunGpuTuningWarn()
    {
        // Open gpu tuning once the window has had time to render.
        var win = EnsureMainWindow();
        var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        // Stopping the timer inside its own Tick makes it fire once.
        timer.Tick += (_, _) => { timer.Stop(); win.GoTo(15); };
        timer.Start();
    }
    /// <summary>
    /// Builds the advanced tuning warning dialog and has it write its own preview image and text
    /// file.
    /// </summary>
    private void RunWarnShot()
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            var dlg = new AdvancedTuningWarning();
            // The Closed handler is attached before CapturePreview, so the handler is in place
            // whenever the dialog closes, and closing it ends the application.
            dlg.Closed += (_, _) => Shutdown();
            dlg.CapturePreview(Path.Combine(dir, "warn_dialog.png"), Path.Combine(dir, "warn_dialog.txt"));
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Shows the feedback window on its own, made MainWindow so the application has a main window
    /// while it is open. Waits 700 ms for rendering, saves feedback_dialog.png, then closes it and
    /// exits with code 0.
    /// </summary>
    private void RunFeedbackShot()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            var dlg = new FeedbackWindow("设置");
            MainWindow = dlg;
            dlg.Show();
            await Task.Delay(700);
            SaveWindowPng(dlg, "feedback_dialog.png");
            dlg.Close();
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Captures the command palette in dark or light theme. ApplyTheme takes the dark flag first,
    /// so passing !light selects dark when light is false.
    /// </summary>
    private void RunCmdkShot(bool light)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var win = EnsureMainWindow(); if (win == null) return;
                // 2200 ms lets startup finish before the theme is switched and the palette opened.
                await Task.Delay(2200);
                win.ApplyTheme(!light, false, Theme.CurrentId);
                await Task.Delay(450);
                win.ShowCommandPaletteForShot();
                await Task.Delay(550);
                SaveWindowPng(win, light ? "cmdk_light.png" : "cmdk.png");
            }
            catch (Exception ex)
            {
                Log(ex, "cmdkshot");
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    private void RunTransitionShot()
    {
        // Captures three frames of a page switch: right after it starts, at t=45 ms and at t=115 ms.
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var win = EnsureMainWindow(); if (win == null) return;
                await Task.Delay(5000);  // splash + ambient fade done
                win.GoTo(1);             // the transition under test
                // Saved straight after GoTo with no await, so this frame shows the first moment of
                // the switch.
                SaveWindowPng(win, "trans_0.png");
                await Task.Delay(45);
                SaveWindowPng(win, "trans_70.png");
                await Task.Delay(70);
                SaveWindowPng(win, "trans_160.png");
            }
            catch (Exception ex)
            {
                Log(ex, "transitionshot");
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Shows HealthWindow alone as MainWindow and captures it after 4.5 seconds, allowing its data
    /// to fill in before the shot.
    /// </summary>
    private void RunHealthShot()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var win = new HealthWindow();
                MainWindow = win;
                win.Show();
                await Task.Delay(4500);
                SaveWindowPng(win, "health.png");
                win.Close();
            }
            catch (Exception ex)
            {
                Log(ex, "healthshot");
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Collects a health snapshot and builds a diagnostic package, then writes diagtest.txt with
    /// three lines: OK or FAIL, the outcome message and the package path.
    /// </summary>
    private void RunDiagTest()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Both steps run on the thread pool so the dispatcher stays free. Each await
                // resumes on the dispatcher thread, so the second step starts only after the first
                // completes.
                var report = await System.Threading.Tasks.Task.Run(() => HealthSnapshot.Collect());
                var outcome = await System.Threading.Tasks.Task.Run(() => DiagnosticPackage.Create(report));
                File.WriteAllText(Path.Combine(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec"),
                    "diagtest.txt"), (outcome.ok ? "OK" : "FAIL") + Environment.NewLine + outcome.message + Environment.NewLine + outcome.path);
            }
            catch (Exception ex)
            {
                Log(ex, "diagtest");
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Applies the built-in "vt-punch" preset through IccDisplay, logging its state after apply,
    /// after 900 ms and after Stop. It then repeats the apply with the "Obtetec.exe" argument and
    /// the flag set to true.
    /// </summary>
    private void RunIccTest()
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            var log = new System.Text.StringBuilder();
            try
            {
                var win = EnsureMainWindow();
                // The window is activated and given time to settle before applying.
                if (win != null) { win.Activate(); await Task.Delay(1200); }
                var preset = IccCatalog.BuiltIn().First(p => p.Id == "vt-punch");
                var ok = IccDisplay.Apply(preset.Settings.Clone(), "", false, out var error);
                log.AppendLine("apply.ok=" + ok);
                log.AppendLine("apply.error=" + error);
                log.AppendLine("enabled=" + IccDisplay.Enabled);
                log.AppendLine("applied=" + IccDisplay.Applied);
                log.AppendLine("target=" + IccDisplay.TargetDisplay);
                log.AppendLine("message=" + IccDisplay.LastMessage);
                log.AppendLine("original=" + RampSummary(IccDisplay.SnapshotOriginal()));
                log.AppendLine("original.monotonic=" + RampIsMonotonic(IccDisplay.SnapshotOriginal()));
                log.AppendLine("written=" + RampSummary(IccDisplay.SnapshotRamp()));
                // The 900 ms wait shows whether the applied state and message still hold a moment
                // after the first reading.
                await Task.Delay(900);
                log.AppendLine("after900ms.applied=" + IccDisplay.Applied);
                log.AppendLine("after900ms.message=" + IccDisplay.LastMessage);
                IccDisplay.Stop();
                log.AppendLine("stopped.enabled=" + IccDisplay.Enabled);
                log.AppendLine("stopped.applied=" + IccDisplay.Applied);
                log.AppendLine("stopped.restore=" + IccDisplay.LastRestoreResult);
                log.AppendLine("stopped.message=" + IccDisplay.LastMessage);

                // The window is activated again before the second apply, which passes the process
                // name and true and is logged under onlygame.
                if (win != null) { win.Activate(); await Task.Delay(250); }
                var onlyGameOk = IccDisplay.Apply(preset.Settings.Clone(), "Obtetec.exe", true, out var onlyGameError);
                log.AppendLine("onlygame.ok=" + onlyGameOk);
                log.AppendLine("onlygame.error=" + onlyGameError);
                log.AppendLine("onlygame.applied=" + IccDisplay.Applied);
                log.AppendLine("onlygame.message=" + IccDisplay.LastMessage);
                IccDisplay.Stop();
            }
            catch (Exception ex)
            {
                // The full exception text, including its stack trace, goes into the log, and the
                // same exception is also passed to Log.
                log.AppendLine("exception=" + ex);
                Log(ex, "icctest");
            }
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "icctest.txt"), log.ToString());
            }
            catch
            {
            }
            Shutdown(0);
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Reads a 768-entry ramp as three 256-entry channels and samples indices 64, 128 and 192 of
    /// each, with offsets 0, 256 and 512. The result looks like "a,b,c/d,e,f/g,h,i", or "null" when
    /// there is no ramp.
    /// </summary>
    private static string RampSummary(ushort[]? ramp)
    {
        if (ramp == null) return "null";
        return string.Join("/", new[] { $"{ramp[64]},{ramp[128]},{ramp[192]}", $"{ramp[320]},{ramp[384]},{ramp[448]}", $"{ramp[576]},{ramp[640]},{ramp[704]}" });
    }
    /// <summary>
    /// Every channel must be non-decreasing, and equal neighbours are allowed. Any length other
    /// than 768, or null, returns false. For example a channel starting 0,10,10,5 fails when index
    /// 3 is compared with index 2.
    /// </summary>
    private static bool RampIsMonotonic(ushort[]? ramp)
    {
        if (ramp == null || ramp.Length != 768) return false;
        for (var channel = 0; channel < 3; channel++)
        {
            var offset = channel * 256;
            for (var index = 1; index < 256; index++)
                if (ramp[offset + index] < ramp[offset + index - 1]) return false;
        }
        return true;
    }
    /// <summary>
    /// Renders the ambient backdrop for one theme id in a bare 480x377 window and saves it. The
    /// argument is "id" or "id,light": "07,light" gives id 07 in light mode and "07" stays dark,
    /// producing bg_07_light.png or bg_07_dark.png.
    /// </summary>
    private void RunBgShot(string arg)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var parts = arg.Split(',');
                var id = parts.Length > 0 ? parts[0] : "05";
                var dark = !parts.Skip(1).Any(p => p.Equals("light", StringComparison.OrdinalIgnoreCase));
                Theme.Apply(id, dark, false);
                // Render the backdrop in a bare window and save it as a PNG.
                var win = new Window
                {
                    Width = 480,
                    Height = 377,
                    WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize,
                    Background = System.Windows.Media.Brushes.Black,
                    ShowInTaskbar = false,
                    Left = 80,
                    Top = 80
                };
                var backdrop = new AmbientBackdrop();
                win.Content = backdrop;
                win.Show();
                await Task.Delay(1500);
                // The bitmap matches the window size at 96 DPI, so each device-independent pixel
                // maps to one image pixel.
                var rtb = new RenderTargetBitmap(480, 377, 96, 96, PixelFormats.Pbgra32);
                rtb.Render(win);
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                var file = Path.Combine(dir, $"bg_{id}_{(dark ? "dark" : "light")}.png");
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(rtb));
                // The using block closes the file stream before the window is closed.
                using (var fs = File.Create(file)) png.Save(fs);
                win.Close();
            }
            catch (Exception ex)
            {
                Log(ex, "bgshot");
            }
            Shutdown();
        }, DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Hovers one theme row on the theme page and captures it twice, 1200 ms apart, into the
    /// captures folder. Unlike the backdrop shot, dark mode is chosen only when "dark" is passed,
    /// so "07" alone is light.
    /// </summary>
    private void RunThemeHover(string arg)
    {
        _ = Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var parts = arg.Split(',');
                var id = parts.Length > 0 ? parts[0] : "05";
                var dark = parts.Skip(1).Any(p => p.Equals("dark", StringComparison.OrdinalIgnoreCase));
                var win = EnsureMainWindow();
                if (win == null) { Shutdown(); return; }
                // Polls SplashDone at most 60 times every 100 ms, giving up to 6 seconds, then
                // continues whether or not the splash has finished.
                for (var i = 0; i < 60 && !win.SplashDone; i++) await Task.Delay(100);
                win.ApplyTheme(dark, false, id);
                win.GoTo(19);
                // Let the page settle before hovering its row.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                await Task.Delay(600);
                // WalkDeep searches the window's element tree for the ThemePage. If none is found,
                // the null-conditional skips the hover and the shots are still taken.
                WalkDeep(win).OfType<ThemePage>().FirstOrDefault()?.DevHover(id);
                await Dispatcher.Yield(DispatcherPriority.Render);
                await Task.Delay(700);
                var dir = AppPaths.Captures;
                Directory.CreateDirectory(dir);
                // The _a and _b shots are 1200 ms apart, so both the early and the settled hover
                // state are recorded.
                SaveWindowPng(win, Path.Combine(dir, $"themehover_{id}_{(dark ? "dark" : "light")}_a.png"));
                await Task.Delay(1200);
                SaveWindowPng(win, Path.Combine(dir, $"themehover_{id}_{(dark ? "dark" : "light")}_b.png"));
                Shutdown();
            }
            catch (Exception ex)
            {
                Log(ex, "themehover");
                // Exits with code 1 on failure, while the success path and the missing-window path
                // call Shutdown with no code.
                Shutdown(1);
            }
        }, DispatcherPriority.ApplicationIdle);
    }
}
