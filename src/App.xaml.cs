using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace Obtetec;

public partial class App : Application
{
    public static bool CaptureWordmarkFrames;

    protected override void OnStartup(StartupEventArgs e)
    {
        // This headless path runs before the single-instance check, so it still works while
        // another copy is open. It shows no window and exits with 0 when the saved settings
        // applied and 2 when they did not.
        if (e.Args.Any(a => a.Equals("--apply-gpu-oc", StringComparison.OrdinalIgnoreCase)))
        {
            base.OnStartup(e);
            var r = Core.GpuOcAutoApply.ApplySaved();
            Shutdown(r.Ok ? 0 : 2);
            return;
        }
        // A second launch only asks the running copy to show itself and exits with 0. It returns
        // before any watcher or exception handler is set up.
        if (!Core.SingleInstance.TryAcquire())
        {
            Core.SingleInstance.ActivateExisting();
            Shutdown(0);
            return;
        }
        // A later launch signals this copy: the main window comes back from the tray or from behind
        // other windows (before it exists, the sign-in window comes forward).
        Core.SingleInstance.ListenForShow(() => Dispatcher.InvokeAsync(() =>
        {
            if (MainWindow is MainWindow main) main.RestoreFromTray();
            else MainWindow?.Activate();
        }));
        Core.StorageJanitor.Start();
        // Both handlers are attached before the rest of startup, so a throw from later
        // initialisation still reaches Log. A non-Exception object thrown across the domain
        // arrives here as null.
        DispatcherUnhandledException += OnUnhandled;
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log(args.ExceptionObject as Exception, "domain");
        base.OnStartup(e);
        Core.Localization.Initialize();
        // ProcessRenderMode is process-wide. It is set here, before any window exists, so every
        // window renders in software when GPU acceleration is turned off.
        if (!Core.AppPrefs.GpuAcceleration)
        {
            RenderOptions.ProcessRenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
        }
        Core.SmoothScroll.Install();
        Core.Hardware.StartGpuMonitor();
        Core.Scheduler.StartWatcher();
        Core.BackgroundReclaim.StartWatcher();
        try
        {
            var ifeo = Core.Scheduler.MigrateIfeo();
            // The migration is logged only when it changed or failed something. Any exception is
            // swallowed so startup continues.
            if (ifeo.migrated > 0 || ifeo.protectedSkip > 0 || ifeo.failed > 0)
            {
                Core.Hardware.GpuLog(
                    $"ifeo-migrate rule={ifeo.migrated} clean={ifeo.protectedSkip} failed={ifeo.failed}");
            }
        }
        catch { }
        Core.Hardware.GpuLog(
            $"tier={RenderCapability.Tier >> 16} mode={RenderOptions.ProcessRenderMode}");
        try { Core.ScreenColor.Reset(); } catch { }
        Core.PowerLock.LoadAndStart();
        var theme = Core.Theme.LoadSavedState();
        Core.Theme.Apply(theme.id, theme.dark, persist: false);
        Core.Theme.SetReduceMotion(theme.reduced, persist: false);

        if (Environment.GetEnvironmentVariable("OBTETEC_BROWSE") == "1")
            Core.Admin.BrowseOnly = true;

        // The runtime starts only with one of these switches. A start failure is logged and the
        // normal window gate still opens.
        if (e.Args.Contains("--aurkynstart") || e.Args.Contains("--pilotstart"))
        {
            try
            {
                Core.AurkynRuntime.Initialize();
                Core.AurkynRuntime.Start();
            }
            catch (Exception err)
            {
                Core.AurkynSettings.Log("AURKYN 启动失败: " + err.Message);
            }
        }
        _automation = AutomationRun(e.Args);
        ShowMainWithGate();
    }

    // The automation run named on the command line. It starts once the gate has opened a main
    // window (activated, or the read-only preview), so it never passes the licence gate.
    private Action? _automation;

    /// <summary>
    /// The Run* method for the first switch MainWindow.IsAutomationLaunch recognises, or null.
    /// </summary>
    private Action? AutomationRun(string[] args)
    {
        if (!Obtetec.MainWindow.IsAutomationLaunch()) return null;
        foreach (var arg in args)
        {
            Action? run = arg.ToLowerInvariant() switch
            {
                var a when a.StartsWith("--shot:") => () => RunShot(arg["--shot:".Length..]),
                "--selftest" => RunSelfTest,
                "--scrolltest" => RunScrollTest,
                "--scrollpages" => RunScrollTestPages,
                "--homeperf" => RunHomePerf,
                "--themetest" => RunThemeTest,
                "--navprobe" => RunNavProbe,
                "--uitest" => RunUiTest,
                var a when a.StartsWith("--l10naudit") => RunL10nAudit,
                "--fulltest" => RunFullTest,
                _ => null
            };
            if (run != null) return run;
        }
        return null;
    }

    private void StartAutomation()
    {
        var run = _automation;
        _automation = null;
        run?.Invoke();
    }

    private void RunSystemWriteCheck()
    {
        var root = @"C:\Users\Administrator\OBTETEC-Preview\round11\system-write";
        Directory.CreateDirectory(root);
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var report = new System.Text.StringBuilder();
        void Line(string value) => report.AppendLine(value);
        var sceneApplyOk = false;
        var sceneRollbackOk = false;
        var experimentStartedOk = false;
        var scene = "stream";
        var sceneBefore = "";
        var sceneApply = "";
        var sceneAfter = "";
        var sceneRollback = "";
        var experimentCheckpoint = "";
        var backupPoints = "";
        Line("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Line("elevated=" + Core.Admin.IsElevated + " browseOnly=" + Core.Admin.BrowseOnly);
        Line("user=" + Environment.UserName);
        // Without elevation only latest.txt is written, with BLOCKED, and the process exits with
        // 2. No scene or experiment call has run at that point.
        if (!Core.Admin.IsElevated)
        {
            Line("result=BLOCKED 当前进程不是管理员，未执行任何写入。");
            File.WriteAllText(Path.Combine(root, "latest.txt"), report.ToString(), System.Text.Encoding.UTF8);
            Shutdown(2);
            return;
        }

        // The steps are analyse, apply, analyse, roll back, analyse. The preset is always rolled
        // back within the same run, so the check leaves the system as it found it.
        try
        {
            var preset = Core.ScenePresets.Get(scene);
            var before = Core.ScenePresets.Analyze(preset);
            sceneBefore = $"conflicts={before.Conflicts} already={before.AlreadyApplied} pending={before.Pending} unreadable={before.Unreadable}";
            Line("scene.before " + sceneBefore);
            var applied = Core.ScenePresets.Apply(preset);
            sceneApply = $"ok={applied.Ok} applied={applied.Applied} failed={applied.Failed} restart={applied.NeedsRestart} rollback={applied.RollbackAvailable} message={applied.Message}";
            sceneApplyOk = applied.Ok;
            Line("scene.apply " + sceneApply);
            var afterApply = Core.ScenePresets.Analyze(preset);
            sceneAfter = $"conflicts={afterApply.Conflicts} already={afterApply.AlreadyApplied} pending={afterApply.Pending} unreadable={afterApply.Unreadable}";
            Line("scene.after " + sceneAfter);
            var rolled = Core.ScenePresets.Rollback(preset);
            // A rollback that restores nothing is counted as a failure, even if no exception was
            // thrown.
            sceneRollbackOk = rolled.restored > 0;
            sceneRollback = $"restored={rolled.restored} message={rolled.message}";
            Line("scene.rollback " + sceneRollback);
            var restored = Core.ScenePresets.Analyze(preset);
            Line("scene.restored conflicts=" + restored.Conflicts + " already=" + restored.AlreadyApplied + " pending=" + restored.Pending + " unreadable=" + restored.Unreadable);
        }
        catch (Exception ex)
        {
            Line("scene.exception " + ex.GetType().Name + ": " + ex.Message);
            // If apply or analyse threw, a second rollback is attempted so the preset is not left
            // applied. A failure here is only recorded in the report.
            try
            {
                var rolled = Core.ScenePresets.Rollback(Core.ScenePresets.Get(scene));
                sceneRollback = $"restored={rolled.restored} message={rolled.message}";
                Line("scene.rollback-after-exception " + sceneRollback);
            }
            catch (Exception rollbackEx)
            {
                Line("scene.rollback-exception " + rollbackEx.GetType().Name + ": " + rollbackEx.Message);
            }
        }

        // 实验模式测试要的是“启动链路与恢复点可用性”，不是制造一次即时 GPU 写入副作用。
        // 因此这里完成启动、检查点和恢复点列表后必须立即停止。
        try
        {
            Core.ExperimentMode.Start();
            var checkpoint = Core.ExperimentMode.EnsureCheckpoint("系统写入自检");
            experimentStartedOk = checkpoint.ok;
            experimentCheckpoint = $"ok={checkpoint.ok} message={checkpoint.message} state={Core.ExperimentMode.StatusText}";
            Line("experiment.checkpoint " + experimentCheckpoint);
            var list = Core.SystemBackup.ListPoints();
            backupPoints = $"ok={list.ok} count={list.points.Count} message={list.message}";
            Line("restore.points " + backupPoints);
            Core.ExperimentMode.Stop();
            Line("experiment.stopped state=" + Core.ExperimentMode.StatusText);
        }
        catch (Exception ex)
        {
            Line("experiment.exception " + ex.GetType().Name + ": " + ex.Message);
            // Stop is repeated here so an exception after Start cannot leave experiment mode
            // running.
            try { Core.ExperimentMode.Stop(); } catch { }
        }

        // PASS needs all three steps to succeed. The exit code is 0 for PASS, 1 for CHECK and 2
        // for the earlier non-elevated block.
        var pass = sceneApplyOk && sceneRollbackOk && experimentStartedOk;
        var status = pass ? "PASS" : "CHECK";
        Line("result=" + status);
        // latest.txt is overwritten on every run, while the time-stamped .txt and .json copies
        // accumulate.
        File.WriteAllText(Path.Combine(root, "latest.txt"), report.ToString(), System.Text.Encoding.UTF8);
        File.WriteAllText(Path.Combine(root, "syswrite-" + stamp + ".txt"), report.ToString(), System.Text.Encoding.UTF8);
        var json = System.Text.Json.JsonSerializer.Serialize(new
        {
            time=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"),
            elevated=Core.Admin.IsElevated,
            scene,
            sceneBefore,
            sceneApply,
            sceneAfter,
            sceneRollback,
            experimentCheckpoint,
            backupPoints,
            status
        }, new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(Path.Combine(root, "syswrite-" + stamp + ".json"), json, System.Text.Encoding.UTF8);
        Line("report=" + Path.Combine(root, "syswrite-" + stamp + ".txt"));
        Shutdown(status == "PASS" ? 0 : 1);
    }


    private void RunFullTest()
    {
        var sb = new System.Text.StringBuilder();
        void Line(string text) => sb.AppendLine(text);
        // Each section catches its own exception and writes it under its header, so one failing
        // probe does not stop the rest of the report.
        void Section(string title, Action body)
        {
            Line("[" + title + "]");
            try { body(); }
            catch (Exception ex) { Line("  exception=" + ex.GetType().Name + ": " + ex.Message); }
        }
        Line("time=" + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
        Line("elevated=" + Core.Admin.IsElevated + " browseOnly=" + Core.Admin.BrowseOnly + " theme=" + (Core.Theme.IsDark ? "dark" : "light"));

        Section("GPU", () =>
        {
            var g = Core.GpuTuning.Read(includeThermal: true);
            sb.AppendLine("  watts=" + g.PowerW);
            sb.AppendLine("  temp=" + g.TempC);
            sb.AppendLine("  core=" + g.CoreMhz);
            sb.AppendLine("  mem=" + g.MemoryMhz);
            sb.AppendLine("  usage=" + g.GpuUsagePercent + "%");
            sb.AppendLine("  mtHotspots=" + g.HotspotC + " mtTemps=" + g.TempC);
            sb.AppendLine("  blackwell=" + g.GpuName);
        });

        Section("进程", () =>
        {
            var procs = Core.Priority.Running().Where(p => p.IsGameMain).ToList();
            sb.AppendLine("  count=" + procs.Count);
        });

        Section("注册表", () =>
        {
            // A null (unknown) result is reported as false.
            var on = Core.DeepTune.Switches().FirstOrDefault(s => s.Key == "hwsch")?.On == true;
            sb.AppendLine("  hags=" + on);
        });

        Section("缓存", () =>
        {
            var cache = Core.Cache.Targets();
            sb.AppendLine("  warm=" + Core.Cache.Format(cache.Sum(c => c.Size)) + " items=" + cache.Sum(c => c.Files) + " scannedDirs=" + cache.Count);
        });

        Section("内存", () =>
        {
            sb.AppendLine("  speed=" + Core.Hardware.MemorySpeedMt() + "MT/s");
        });

        Section("开关/启动/安全", () =>
        {
            sb.AppendLine("  switches=" + string.Join(",", Core.DeepTune.Switches().Select(s => s.Key + "=" + s.On)));
            sb.AppendLine("  fastboot=" + (Core.DeepTune.ReadDword(Microsoft.Win32.RegistryHive.LocalMachine, @"SYSTEM\CurrentControlSet\Control\Session Manager\Power", "HiberbootEnabled") == 1));
            sb.AppendLine("  securityPolicy=" + string.Join(",", Core.DeepTune.Security().Select(i => i.Title + "=" + i.Enabled)));
        });

        Section("虚拟化", () =>
        {
            var virt = Core.Virt.Detect();
            sb.AppendLine("  hyperv=" + virt.HyperVOn);
            sb.AppendLine("  vbs=" + virt.VbsOn.ToString());
        });

        Section("电源", () =>
        {
            var active = Core.Power.Active();
            sb.AppendLine("  active=" + (active?.Guid ?? "无"));
            // 381b4222-... is the GUID Windows gives its built-in Balanced scheme.
            sb.AppendLine("  balanced=" + string.Equals(active?.Guid, "381b4222-f694-41f0-9685-ff5bb260df2e", StringComparison.OrdinalIgnoreCase));
        });

        Section("NVAPI", () =>
        {
            var nv = Core.NvApi.Open(out var err);
            sb.AppendLine("  open=" + (nv != null) + (err == null ? "" : " (" + err + ")"));
        });

        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "fulltest.txt"), sb.ToString(), System.Text.Encoding.UTF8);
        }
        catch { }
        Shutdown();
    }

    private void ShowAuthPreview()
    {
        var auth = new Views.AuthWindow();
        MainWindow = auth;
        auth.PreviewRequested += OpenReadOnlyPreview;
        auth.Authenticated += OpenAuthenticatedMain;
        auth.Show();
    }

    private void RunHoverDemo()
    {
        // ApplicationIdle delays this until startup work on the dispatcher is done. The waits give
        // the window time to render before the popup opens and its screen point is read.
        Dispatcher.InvokeAsync(async () =>
        {
            Core.Admin.BrowseOnly = true;
            var win = new MainWindow { PreviewMode = true };
            MainWindow = win;
            win.Show();
            await Task.Delay(2600);
            win.ShowAccountPopupForCapture();
            await Task.Delay(800);
            var btn = win.AccountButtonScreenPoint();
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "hover_probe.txt"),
                $"x={btn.X:0},y={btn.Y:0},title={win.Title}");
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>Test the upgrade-to-full window swap: open the trial window, then open
    /// the full main window in its place — exactly what logging in does.</summary>
    private void RunUpgradeTest()
    {
        Dispatcher.InvokeAsync(async () =>
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            Directory.CreateDirectory(dir);
            try
            {
                Core.Admin.BrowseOnly = true;
                var old = new MainWindow { PreviewMode = true }; // stands in for the trial window
                MainWindow = old;
                old.Show();
                await Task.Delay(1400);

                // Same order as OpenAuthenticatedMain(): create + show the full window
                // FIRST, then close the old one.
                var full = new MainWindow();
                MainWindow = full;
                full.Show();
                old.CloseForAccountUpgrade();
                await Task.Delay(1200);

                // Windows are counted after the swap settles, so the report shows whether exactly
                // one main window stayed visible and whether a close prompt appeared.
                int visible = System.Windows.Application.Current.Windows.OfType<MainWindow>()
                    .Count(w => w.IsVisible);
                int prompt = System.Windows.Application.Current.Windows.OfType<System.Windows.Window>()
                    .Count(w => w.GetType().Name == "ClosePrompt");
                File.WriteAllText(Path.Combine(dir, "upgradetest.txt"),
                    $"visibleMains={visible}\nclosePrompt={prompt}\noldClosed={!old.IsVisible}");
            }
            catch (Exception e)
            {
                File.WriteAllText(Path.Combine(dir, "upgradetest.txt"), "FAIL " + e);
            }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private void OpenAuthenticatedMain()
    {
        // Capture the current window before MainWindow is reassigned, or it can no longer be found
        // to close.
        var older = MainWindow;
        var main = new MainWindow();
        MainWindow = main;
        main.Show();
        StartAutomation();
        // Only a previous MainWindow is closed here, and only after the new one is shown.
        // ReferenceEquals stops the window that was just opened from being closed. An AuthWindow
        // that was the previous MainWindow is left for its own handler to close.
        if (older is MainWindow oldMain && !ReferenceEquals(oldMain, main)) oldMain.CloseForAccountUpgrade();
    }

    private void OpenReadOnlyPreview()
    {
        // Set before the window is created so the new window starts in read-only mode.
        Core.Admin.BrowseOnly = true;
        // Only the check and the scheduling are inside the try. Stop runs on the thread pool, is
        // not awaited, and any exception it throws is not caught here.
        try { if (Core.AurkynRuntime.IsRunning) Task.Run(() => Core.AurkynRuntime.Stop()); } catch { }
        var main = new MainWindow { PreviewMode = true };
        MainWindow = main;
        main.Show();
        StartAutomation();
    }

    /// <summary>Render the auth window in the given state to a PNG and exit. Used to
    /// verify the login / in-app activation surfaces headlessly.</summary>
    private void RunAuthShot(string state)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                var auth = new Views.AuthWindow();
                MainWindow = auth;
                auth.Show();
                await Task.Delay(700);
                // Any unrecognised state still captures the default login view. The file name uses
                // the lower-cased state.
                if (state.Equals("activate", StringComparison.OrdinalIgnoreCase) ||
                    state.Equals("activate-filled", StringComparison.OrdinalIgnoreCase))
                    auth.ShowActivationForCapture(state.Contains("filled", StringComparison.OrdinalIgnoreCase));
                else if (state.Equals("success", StringComparison.OrdinalIgnoreCase))
                {
                    auth.ShowSuccessForCapture();
                    await Task.Delay(120);
                    auth.ScrollFormToEndForTest();
                }
                else if (state.Equals("register", StringComparison.OrdinalIgnoreCase))
                    auth.ShowRegisterForCapture();
                else if (state.Equals("account", StringComparison.OrdinalIgnoreCase))
                    auth.ShowAccountStatus();
                await Task.Delay(350);
                SaveWindowPng(auth, "auth-" + state.ToLowerInvariant() + ".png");
                auth.Close();
            }
            catch (Exception e) { Log(e, "authshot"); }
            Shutdown(0);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private static void SaveWindowPng(Window win, string fileName)
    {
        // RenderTargetBitmap needs a size of at least 1x1, and ActualWidth/ActualHeight are 0
        // until layout has run. Sizes round up, so a window 800.4 units wide gives 801 pixels.
        int w = Math.Max(1, (int)Math.Ceiling(win.ActualWidth));
        int h = Math.Max(1, (int)Math.Ceiling(win.ActualHeight));
        // At 96 DPI one pixel maps to one device-independent unit, so the PNG is captured at 100%
        // scale whatever the screen scaling is.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(win);
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, fileName);
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
        using (var fs = File.Create(path)) enc.Save(fs);
    }

    /// <summary>Drive the auth window through login -> in-app activation headlessly
    /// and record each stage.</summary>
    private void RunAuthFlowTest()
    {
        Dispatcher.InvokeAsync(async () =>
        {
            var log = new System.Text.StringBuilder();
            try
            {
                var auth = new Views.AuthWindow();
                MainWindow = auth;
                auth.Show();
                await Task.Delay(500);
                // Login visibility is inferred from the activation panel being hidden.
                log.AppendLine("start loginVisible=" + (auth.ActivationVisibleForTest ? "no" : "yes"));

                auth.FillMockLoginForTest();
                var smsReady = await auth.PrepareDevLoginForTestAsync();
                log.AppendLine("smsReady=" + (smsReady ? "yes" : "no"));
                auth.ClickLoginForTest();
                await Task.Delay(1600);
                log.AppendLine("afterLogin activationVisible=" + auth.ActivationVisibleForTest);

                auth.FillLicenseForTest();
                auth.ClickActivateForTest();
                await Task.Delay(500);
                log.AppendLine("afterActivate successVisible=" + auth.SuccessVisibleForTest);
                auth.Close();
            }
            catch (Exception e) { log.AppendLine("FAIL " + e.GetType().Name + ": " + e.Message); }
            // The log is written even after a failure, and the process exits with 0 either way.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "authflow.txt"), log.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            Shutdown(0);
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    private MainWindow EnsureMainWindow()
    {
        // An existing main window is reused. A creation failure is written to startup-error.txt
        // and then rethrown, so the caller still sees it.
        if (Current.MainWindow is MainWindow main) return main;
        try
        {
            var created = new MainWindow();
            MainWindow = created;
            created.Show();
            return created;
        }
        catch (Exception e)
        {
            try
            {
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "startup-error.txt"), e.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            throw;
        }
    }

    /// <summary>Startup elevation choice first, then login (activation-aware), then main.</summary>
    private void ShowMainWithGate()
    {
        // The environment switch skips the elevation gate entirely, even when the process is not
        // elevated.
        if (System.Environment.GetEnvironmentVariable("OBTETEC_BROWSE") == "1")
        {
            Core.Admin.BrowseOnly = true;
        }
        else if (!Core.Admin.IsElevated)
        {
            // Informed startup choice. Skipped when the user opted for always-admin
            // (AppPrefs.ElevateAlways); if elevation does not happen, the app
            // continues read-only.
            if (Core.AppPrefs.ElevateAlways || Core.Hardware.HasAsusAcpiSensor)
            {
                // Elevation is attempted without asking when always-admin is saved or the ASUS
                // ACPI sensor is present. A true result means this instance opens no window.
                if (Core.Admin.RelaunchElevated()) return;
            }
            // The gate is the only window while it is shown, so its closing must not end the
            // application; the last-window rule applies again once it is closed.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var gate = new Views.StartupGate { };
            if (gate.ShowDialog() == true)
            {
                if (gate.Remember) Core.AppPrefs.SetElevateAlways(true);
                if (Core.Admin.RelaunchElevated()) return;
            }
            ShutdownMode = ShutdownMode.OnLastWindowClose;
            // Every path that does not return ends in read-only mode. This covers a declined gate
            // and a relaunch that failed.
            Core.Admin.BrowseOnly = true;
        }
        // Logged in AND activated -> straight to the full app.
        if (Core.AuthState.IsLoggedIn && Core.AuthState.IsActivated)
        {
            OpenAuthenticatedMain();
            return;
        }
        // Trial / not activated -> auth window; the user opens the read-only preview or activates from there.
        var auth = new Views.AuthWindow();
        MainWindow = auth;
        auth.PreviewRequested += OpenReadOnlyPreview;
        auth.Authenticated += OpenAuthenticatedMain;
        // A user who is logged in but not activated opens straight on the activation view instead
        // of the login form.
        if (Core.AuthState.IsLoggedIn) auth.ShowActivationForAccount();
        auth.Show();
    }

    private void RunNvPreset(string exe, string letter)
    {
        var sb = new System.Text.StringBuilder();
        var nv = Core.NvApi.Open(out var err);
        if (nv == null)
        {
            sb.AppendLine("open failed: " + err);
        }
        else
        {
            var ok = nv.ApplyPreset(exe, true, letter);
            sb.AppendLine("exe=" + exe + " ok=" + ok);
            sb.AppendLine("trace=" + nv.Trace);
            sb.AppendLine("error=" + nv.LastError);
            sb.AppendLine("note=" + nv.LastNote);
        }
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
        Directory.CreateDirectory(dir);
        // No encoding is passed, so this file is UTF-8 without a BOM. The other reports pass
        // Encoding.UTF8 and start with a BOM.
        File.WriteAllText(Path.Combine(dir, "nvpreset.txt"), sb.ToString());
        Shutdown();
    }

    private void RunGpuTuneProbe()
    {
        Dispatcher.InvokeAsync(() =>
        {
            try
            {
                var snapshot = Core.GpuTuning.Read(includeThermal: true);
                var sb = new System.Text.StringBuilder();
                sb.AppendLine("ok=" + snapshot.Ok);
                sb.AppendLine("error=" + snapshot.Error);
                sb.AppendLine("name=" + snapshot.GpuName);
                sb.AppendLine("driver=" + snapshot.Driver);
                sb.AppendLine("pstate=" + snapshot.PState);
                sb.AppendLine($"clock={snapshot.CoreMhz}/{snapshot.MaxCoreMhz} mem={snapshot.MemoryMhz}/{snapshot.MaxMemoryMhz}");
                sb.AppendLine($"temp={snapshot.TempC} hotspot={snapshot.HotspotC} power={snapshot.PowerW} limit={snapshot.PowerLimitW} default={snapshot.DefaultPowerW} min={snapshot.MinPowerW} max={snapshot.MaxPowerW}");
                sb.AppendLine($"fan={snapshot.FanPercent}% rpm={snapshot.FanAvgRpm} count={snapshot.FanCount} min={snapshot.FanMin} max={snapshot.FanMax} mode={snapshot.FanMode}");
                sb.AppendLine($"offset={snapshot.CoreOffset} [{snapshot.CoreOffsetMin},{snapshot.CoreOffsetMax}] mem={snapshot.MemoryOffset} [{snapshot.MemoryOffsetMin},{snapshot.MemoryOffsetMax}] supported={snapshot.OffsetSupported}");
                sb.AppendLine($"boost={snapshot.BoostReadable} core={snapshot.BoostCoreOffset} mem={snapshot.BoostMemoryOffset} effective={snapshot.EffectiveCoreOffset} thirdparty={snapshot.ThirdPartyActive} name={snapshot.ThirdPartyName}");
                var boost = Core.NvGpuApi.ReadBoostEntries(out var boostErr);
                sb.AppendLine("boostEntries=" + (boost == null ? boostErr : string.Join("; ", boost.Select(x => $"{x.Index}:{x.Type}:{x.DeltaMhz}"))));
                // Independent NVML cross-check.
                var nvml = Core.NvmlApi.ReadOffsets();
                sb.AppendLine($"nvmlOk={nvml.Ok} gpc={nvml.GpcSupported}:{nvml.GpcOffset} [{nvml.GpcMin},{nvml.GpcMax}] mem={nvml.MemSupported}:{nvml.MemOffset} [{nvml.MemMin},{nvml.MemMax}] err={nvml.Error}");
                sb.AppendLine($"tempTarget={snapshot.TempTargetC} [{snapshot.TempMinC},{snapshot.TempMaxC}] supported={snapshot.TempSupported}");
                sb.AppendLine($"powerSupported={snapshot.PowerSupported} fanSupported={snapshot.FanSupported} elevated={snapshot.Elevated}");
                sb.AppendLine($"stock=core {snapshot.Stock.CoreOffset} mem {snapshot.Stock.MemoryOffset} power {snapshot.Stock.PowerLimitW} temp {snapshot.Stock.TempLimitC}");
                var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
                System.IO.Directory.CreateDirectory(dir);
                System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "gputune.txt"), sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch (Exception e)
            {
                try
                {
                    var dir = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "Obtetec");
                    System.IO.Directory.CreateDirectory(dir);
                    // On an exception the report is replaced by the exception text alone, and the
                    // process still shuts down.
                    System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "gputune.txt"), "exception=" + e, System.Text.Encoding.UTF8);
                }
                catch { }
            }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
