/*
 * Self-driving test routines and app-level error hooks for the WPF application. Each test routine
 * steps the main window through its pages, reads back what was rendered or measured, and writes a
 * plain-text report. Most reports go to an Obtetec folder under roaming application data; the
 * localization audit writes to the temp folder. Each routine then ends the application. The scroll
 * and self tests queue their work on the dispatcher at ApplicationIdle priority and wait fixed
 * delays between steps, so layout and animations can settle before state is read. Recursive
 * visual-tree helpers find scroll viewers and count effects.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;

namespace Obtetec;

public partial class App : Application
{
    public static int WmFreezeMs = -1;

    /// <summary>
    /// For each page 0–11 this navigates and settles, then takes the scroll viewer with the tallest
    /// scrollable height. It raises ten synthetic wheel-down events while sampling every rendered
    /// frame, and appends timing and motion statistics per page. After the loop it writes
    /// scrolltest.log and shuts down.
    /// </summary>
    void RunScrollTestPages()
    {
        Dispatcher.InvokeAsync(async () =>
        {
            // An empty list returns 0 instead of the NaN that 0/0 would give, so pages without
            // movement still print a number.
            static double Avg(System.Collections.Generic.List<double> xs) => xs.Count == 0 ? 0 : xs.Sum() / xs.Count;

            var report = new System.Text.StringBuilder();
            // Without a MainWindow the report holds only this line, but it is still written and
            // the app still shuts down.
            if (Current.MainWindow is not MainWindow win) report.AppendLine("MainWindow 为空");
            else
            {
                report.AppendLine("渲染层级: " + RenderCapability.Tier.ToString("X") + "，实际模式: " + Core.AppPrefs.RenderTierText());
                foreach (int page in new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11 })
                {
                    win.GoTo(page);
                    // Yielding at ApplicationIdle lets queued layout and render work drain before
                    // the fixed 900 ms settle delay starts.
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(900);
                    // Only on page 2, 1.5 s of frames with no input are sampled, giving an idle
                    // frame-gap baseline to compare with the scroll figures.
                    if (page == 2)
                    {
                        var idle = new System.Collections.Generic.List<double>();
                        double idleLast = 0; var idleClock = Stopwatch.StartNew();
                        EventHandler idleRec = (_, _) => { double now = idleClock.Elapsed.TotalMilliseconds; idle.Add(now - idleLast); idleLast = now; };
                        CompositionTarget.Rendering += idleRec; await Task.Delay(1500); CompositionTarget.Rendering -= idleRec;
                        // The first sample is measured from the stopwatch start rather than from a
                        // previous frame, so it is dropped.
                        var idleGaps = idle.Skip(1).ToList();
                        double idleAvg = idleGaps.Count == 0 ? 0 : idleGaps.Sum() / idleGaps.Count;
                        report.AppendLine("空闲基线：帧 " + idleGaps.Count + " 平均=" + idleAvg.ToString("0.0") + "ms 最大=" + (idleGaps.Count > 0 ? idleGaps.Max().ToString("0.0") : "0") +
                                          "ms >20ms=" + idleGaps.Count(g => g > 20));
                    }
                    var sv = FindScrollViewer(Current.MainWindow);
                    int effects = 0; var svs = new System.Collections.Generic.List<System.Windows.Controls.ScrollViewer>(); Collect(Current.MainWindow, svs);
                    // Effects are summed over the subtree of every collected viewer, so effects
                    // under nested viewers add to the total once for each viewer containing them.
                    foreach (var s in svs) effects += CountEffects(s);
                    if (sv == null || sv.ScrollableHeight < 40) { report.AppendLine("页面 " + page + " 内容太短，跳过"); continue; }
                    // Scrolling to the top and waiting 150 ms makes each burst start from the same
                    // position, and start records that offset.
                    sv.ScrollToVerticalOffset(0); await Task.Delay(150);

                    var offsets = new System.Collections.Generic.List<double>();
                    double last = 0; double start = sv.VerticalOffset;
                    var clock = Stopwatch.StartNew();
                    var gapsAll = new System.Collections.Generic.List<double>();
                    // Each frame stores the gap since the previous frame and the current offset;
                    // offsets[i] pairs with gapsAll[i].
                    EventHandler render = (_, _) =>
                    {
                        double now = clock.Elapsed.TotalMilliseconds;
                        gapsAll.Add(now - last);
                        last = now; offsets.Add(sv.VerticalOffset);
                    };
                    CompositionTarget.Rendering += render;
                    // ResetPerf runs once before each page's wheel burst, and PerfReport is
                    // appended at the end of that page's block.
                    Core.SmoothScroll.ResetPerf();
                    for (int i = 0; i < 10; i++)
                    {
                        // A delta of -120 is one wheel notch toward the user, which scrolls down.
                        // Raising it on the viewer routes it from there, as a real wheel event
                        // would.
                        var ev = new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, -120)
                        { RoutedEvent = System.Windows.UIElement.MouseWheelEvent };
                        sv.RaiseEvent(ev);
                        await Task.Delay(90);
                    }
                    // Ten events 90 ms apart take about 900 ms; the extra 800 ms lets any easing
                    // animation finish before sampling stops.
                    await Task.Delay(800);
                    CompositionTarget.Rendering -= render;

                    var deltas = new System.Collections.Generic.List<double>();
                    for (int i = 1; i < offsets.Count; i++) deltas.Add(offsets[i] - offsets[i - 1]);
                    // Per-frame moves under 0.5 px count as standing still and are left out of the
                    // step statistics.
                    var step = deltas.Where(d => Math.Abs(d) >= 0.5).ToList();
                    int jumps = 0;
                    // A speed jump is two consecutive moving frames whose deltas differ by more
                    // than 4 px, e.g. 10 then 15 px counts, 10 then 13 px does not.
                    for (int i = 1; i < deltas.Count; i++)
                        if (Math.Abs(deltas[i]) >= 0.5 && Math.Abs(deltas[i - 1]) >= 0.5 && Math.Abs(deltas[i] - deltas[i - 1]) > 4) jumps++;
                    // 统计感/抖动所看的帧只计「滚动期间」——最后一次位移之后 2 帧，动画反弹一类的后续不算在内
                    int lastMove = deltas.FindLastIndex(d => Math.Abs(d) >= 0.5);
                    // deltas[k] spans frames k and k+1, so lastMove + 2 gaps cover the scroll
                    // period. Example: 100 gaps with lastMove 40 takes min(99, 42) = 42 gaps after
                    // the first. With no movement, lastMove is -1 and only one gap is kept.
                    var gaps = gapsAll.Skip(1).Take(Math.Min(gapsAll.Count - 1, lastMove + 2)).ToList();
                    report.AppendLine("==== 页面 " + page + "（可滚动 " + sv.ScrollableHeight.ToString("0") + "px，Effect " + effects + " 个）====");
                    report.AppendLine("帧间隔 平均=" + Avg(gaps).ToString("0.0") + "ms 最大=" + (gaps.Count > 0 ? gaps.Max().ToString("0.0") : "0") +
                                      "ms >20ms=" + gaps.Count(g => g > 20) + " >33ms=" + gaps.Count(g => g > 33));
                    report.AppendLine("单帧位移 平均=" + Avg(step).ToString("0.0") + "px 最大=" + (step.Count > 0 ? step.Max().ToString("0.0") : "0") +
                                      "px；速度突变帧=" + jumps + "；回弹帧=" + deltas.Count(d => d < -1) + "；突跳>45px=" + deltas.Count(d => d > 45));
                    report.AppendLine("位移 " + start.ToString("0.0") + " → " + sv.VerticalOffset.ToString("0.0"));
                    var cum = new System.Collections.Generic.List<string>();
                    double t = 0;
                    // Time accumulates from the second frame on, so the listed moments are
                    // relative to the first rendered frame. At most eight frames longer than 20 ms
                    // are listed.
                    for (int i = 1; i < gapsAll.Count; i++)
                    {
                        t += gapsAll[i];
                        if (gapsAll[i] > 20) cum.Add(t.ToString("0"));
                        if (cum.Count >= 8) break;
                    }
                    report.AppendLine("长帧时刻(ms)：" + string.Join(", ", cum));
                    report.AppendLine(Core.SmoothScroll.PerfReport());
                }
            }
            // Write failures are ignored so the app still shuts down.
            try
            {
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "scrolltest.log"), report.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Returns null for a null root or when no ScrollViewer exists. Among equal heights, the stable
    /// sort keeps the first one in visual-tree order.
    /// </summary>
    static System.Windows.Controls.ScrollViewer? FindScrollViewer(DependencyObject? root)
    {
        if (root == null) return null;
        var all = new System.Collections.Generic.List<System.Windows.Controls.ScrollViewer>();
        Collect(root, all);
        return all.OrderByDescending(s => s.ScrollableHeight).FirstOrDefault();
    }

    /// <summary>
    /// Depth-first, parent before children. It keeps descending into a found viewer, so nested
    /// viewers are collected too.
    /// </summary>
    static void Collect(DependencyObject node, System.Collections.Generic.List<System.Windows.Controls.ScrollViewer> into)
    {
        if (node is System.Windows.Controls.ScrollViewer sv) into.Add(sv);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            Collect(VisualTreeHelper.GetChild(node, i), into);
    }

    /// <summary>
    /// Collapses the node itself and every descendant of type T, and still walks into elements it
    /// has just collapsed.
    /// </summary>
    static void HideDescendants<T>(DependencyObject node) where T : UIElement
    {
        if (node is T t) t.Visibility = Visibility.Collapsed;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            HideDescendants<T>(VisualTreeHelper.GetChild(node, i));
    }

    /// <summary>
    /// Counts the node itself plus every descendant UIElement whose Effect is set.
    /// </summary>
    static int CountEffects(DependencyObject node)
    {
        int n = 0;
        if (node is UIElement el && el.Effect != null) n++;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            n += CountEffects(VisualTreeHelper.GetChild(node, i));
        return n;
    }

    /// <summary>
    /// Checks two specific UI states, then visits pages 0–25 in both light and dark themes and
    /// restores the starting theme. Results go to selftest.log before shutdown.
    /// </summary>
    void RunSelfTest()
    {
        var report = new System.Text.StringBuilder();
        // The handler stays attached for the rest of the run. It records any dispatcher exception
        // in the report and marks it handled, so one failing page does not end the sweep.
        DispatcherUnhandledException += (_, args) => { report.AppendLine("UI 异常: " + args.Exception.GetType().Name + " " + args.Exception.Message); args.Handled = true; };
        Dispatcher.InvokeAsync(async () =>
        {
            if (Current.MainWindow is not MainWindow win)
            {
                report.AppendLine("MainWindow 为空");
            }
            else
            {
                bool originalDark = Core.Theme.IsDark;
                string originalId = Core.Theme.CurrentId;
                report.AppendLine("原始主题：" + originalId + " · " + (originalDark ? "深色" : "浅色"));

                // 网络页若布局错位会看起来像「没有 MAC 地址」，这里用视觉树显式校验。
                try
                {
                    win.GoTo(8);
                    await Task.Delay(1200);
                    var mac = WalkDeep(win).OfType<System.Windows.Controls.TextBlock>().FirstOrDefault(t => t.Name == "MacText");
                    // The check passes only when MacText holds something other than the em-dash
                    // placeholder.
                    report.AppendLine("UI 检查 · 网络 MAC：" + (mac == null ? "未找到 MacText" : (mac.Text == "—" ? "失败（仍为 —）" : "通过（" + mac.Text + "）")));

                    win.GoTo(1);
                    await Task.Delay(500);
                    var dp = WalkDeep(win).OfType<Obtetec.Views.DeepOptimizePage>().FirstOrDefault();
                    // ShowStartup is a non-public instance method found by reflection. It is
                    // invoked with no arguments, so it must be parameterless; if it or the page is
                    // absent, the report says so instead of throwing.
                    var showStart = typeof(Obtetec.Views.DeepOptimizePage).GetMethod("ShowStartup",
                        System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                    if (dp != null && showStart != null)
                    {
                        showStart.Invoke(dp, null);
                        await Task.Delay(500);
                        // Locked startup items are found as buttons whose content is exactly the
                        // admin-required label; the report shows how many there are and how many
                        // are enabled.
                        var locked = WalkDeep(win).OfType<System.Windows.Controls.Button>()
                            .Where(b => b.Content as string == "需管理员").ToList();
                        report.AppendLine("UI 检查 · 启动项锁定：" + (locked.Count == 0
                            ? "未找到「需管理员」按钮" : "通过（" + locked.Count + " 项，启用 " + locked.Count(b => b.IsEnabled) + "）"));
                    }
                    else report.AppendLine("UI 检查 · 启动项锁定：未找到页面或入口");
                }
                catch (Exception ex) { report.AppendLine("UI 检查：失败 " + ex.GetType().Name + " " + ex.Message); }

                // Round 0 visits every page and then flips to the opposite theme. Round 1 visits
                // them again and switches back to originalDark, so each page is opened in both
                // themes.
                for (int round = 0; round < 2; round++)
                {
                    report.AppendLine("=== 第 " + (round + 1) + " 轮（" + (Core.Theme.IsDark ? "深色" : "浅色") + "）===");
                    for (int i = 0; i <= 25; i++)
                    {
                        try
                        {
                            win.GoTo(i);
                            await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                            await Task.Delay(600);
                            report.AppendLine("页面 " + i + "：打开成功");
                        }
                        catch (Exception ex)
                        {
                            report.AppendLine("页面 " + i + "：失败 " + ex.GetType().Name + " " + ex.Message);
                        }
                    }

                    try
                    {
                        bool targetDark = round == 0 ? !Core.Theme.IsDark : originalDark;
                        // persist: false keeps the test's theme changes out of saved settings;
                        // originalId keeps the theme id fixed, so only light or dark changes.
                        win.ApplyTheme(targetDark, persist: false, originalId);
                        await Task.Delay(300);
                        report.AppendLine("切换主题：" + (Core.Theme.IsDark == targetDark ? "完成并校验通过" : "校验失败") + "，当前 " + (Core.Theme.IsDark ? "深色" : "浅色"));
                    }
                    catch (Exception ex)
                    {
                        report.AppendLine("切换主题：失败 " + ex.GetType().Name + " " + ex.Message);
                    }
                }

                try
                {
                    // The theme is restored once more after the loop, which covers a round 1
                    // switch that threw before restoring it.
                    win.ApplyTheme(originalDark, persist: false, originalId);
                    await Task.Delay(200);
                    report.AppendLine("恢复原始主题：" + (Core.Theme.IsDark == originalDark ? "通过" : "失败") + "，当前 " + (Core.Theme.IsDark ? "深色" : "浅色"));
                }
                catch (Exception ex)
                {
                    report.AppendLine("恢复原始主题：失败 " + ex.GetType().Name + " " + ex.Message);
                }
            }

            try
            {
                var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "selftest.log"), report.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Runs synchronously. It forces the close preference to "ask", closes the main window, and
    /// lets a timer inspect the confirmation prompt. Then it restores the preference, writes
    /// closetest.log and exits.
    /// </summary>
    void RunCloseTest()
    {
        var sb = new System.Text.StringBuilder();
        // The previous preference is captured before overwriting it and is restored in finally,
        // including after the early return below.
        string saved = Core.ClosePrefs.Load();
        try
        {
            Core.ClosePrefs.Save("ask");
            if (Current.MainWindow is not MainWindow win) { sb.AppendLine("失败：主窗口不存在"); return; }

            // A DispatcherTimer tick runs on the dispatcher thread, so it can fire only while
            // Close() is pumping messages or after this method returns.
            var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(800) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                var prompt = Current.Windows.OfType<Views.ClosePrompt>().FirstOrDefault();
                sb.AppendLine("关闭确认弹窗：" + (prompt != null ? "出现" : "未出现"));
                // With no prompt the timer has already stopped, so nothing else is checked or
                // closed.
                if (prompt == null) return;
                sb.AppendLine("弹窗标题：" + prompt.Title);
                sb.AppendLine("弹窗出现时主窗口可见：" + win.IsVisible);
                try
                {
                    SaveWindowPng(prompt, "close_prompt.png");
                    sb.AppendLine("截图：close_prompt.png");
                }
                catch (Exception ex) { sb.AppendLine("截图失败：" + ex.GetType().Name + " " + ex.Message); }
                // Closing the prompt releases the close flow that is waiting on it.
                prompt.Close();
            };
            timer.Start();
            win.Close();
            sb.AppendLine("Close() 返回后主窗口可见：" + win.IsVisible);
            sb.AppendLine("ClosePrompt 残留：" + Current.Windows.OfType<Views.ClosePrompt>().Count());
        }
        catch (Exception ex) { sb.AppendLine("异常：" + ex.GetType().Name + " " + ex.Message); }
        finally
        {
            Core.ClosePrefs.Save(saved);
            try
            {
                var logs = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(logs);
                File.WriteAllText(Path.Combine(logs, "closetest.log"), sb.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            // ExitForReal is a non-public MainWindow method invoked by reflection; without a
            // MainWindow the application is shut down directly.
            if (Current.MainWindow is MainWindow m) typeof(MainWindow).GetMethod("ExitForReal", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.Invoke(m, null);
            else Current.Shutdown();
        }
    }

    /// <summary>
    /// Logs the exception under the "ui" scope and marks it handled so the application keeps
    /// running.
    /// </summary>
    void OnUnhandled(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        Log(e.Exception, "ui");
        e.Handled = true;
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Errors from IccDisplay.Shutdown are swallowed so base.OnExit still runs.
        try { Core.IccDisplay.Shutdown(); } catch { }
        base.OnExit(e);
    }

    /// <summary>
    /// Appends one timestamped line per exception, including its full ToString text with the stack
    /// trace. Any I/O failure is ignored so logging never throws.
    /// </summary>
    static void Log(Exception ex, string scope)
    {
        try
        {
            string dir = Core.AppPaths.Logs;
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "error.log"),
                DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + scope + "] " + ex + Environment.NewLine,
                System.Text.Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// This is async void, so the whole body is wrapped in try; any failure is logged under
    /// "l10naudit" and the app shuts down instead of the exception escaping.
    /// </summary>
    async void RunL10nAudit()
    {
        try
        {
            var win = EnsureMainWindow();
            if (win == null) { Shutdown(); return; }
            // Polls SplashDone up to 30 times at 100 ms, about 3 s, and continues even if the
            // splash has not finished.
            for (int i = 0; i < 30 && !win.SplashDone; i++) await Task.Delay(100);
            var auditArg = Environment.GetCommandLineArgs()
                           .FirstOrDefault(a => a.StartsWith("--l10naudit-lang=", StringComparison.OrdinalIgnoreCase));
            // The prefix match ignores case and the value is taken after it, e.g.
            // "--l10naudit-lang=zh-Hant" gives "zh-Hant"; without the argument the audit language
            // is "en".
            string auditLang = auditArg?["--l10naudit-lang=".Length..] ?? "en";
            // Setting zh-Hans first means every run switches to the audit language from the same
            // starting language.
            Core.Localization.SetLanguage("zh-Hans");
            Core.Localization.SetLanguage(auditLang);
            await Task.Delay(1200);
            string? only = Environment.GetCommandLineArgs()
                .FirstOrDefault(a => a.StartsWith("--l10naudit=", StringComparison.OrdinalIgnoreCase));
            // "--l10naudit=N" audits only page N. A missing or non-numeric value uses the default
            // list, which leaves out pages 11, 16 and 23.
            int[] indices = only != null && int.TryParse(only["--l10naudit=".Length..], out var o)
                ? new[] { o }
                : new[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9, 10,
                          12, 13, 14, 15,
                          17, 18, 19, 20, 21, 22,
                          24 };
            var lines = new List<string>();
            foreach (var page in indices)
            {
                try
                {
                    win.GoTo(page);
                    await Task.Delay(2500);
                    // A zh-Hant audit looks for simplified-Chinese text; every other language
                    // looks for any Chinese text. Duplicate strings on a page are reported once.
                    var misses = (auditLang == "zh-Hant"
                        ? Core.Localization.FindSimplified(win)
                        : Core.Localization.FindChinese(win)).Distinct().ToList();
                    lines.Add($"=== page {page} | misses {misses.Count} ===");
                    lines.AddRange(misses);
                }
                catch (Exception ex) { lines.Add($"=== page {page} | ERROR {ex} ==="); }
            }
            // Example: "--l10naudit=5" with en writes obtetec_l10n_audit_5.txt, and the same page
            // with zh-Hant writes obtetec_hant_audit_5.txt in the temp folder.
            string outPath = Path.Combine(Path.GetTempPath(), only != null ? $"obtetec_l10n_audit_{indices[0]}.txt" : "obtetec_l10n_audit.txt");
            if (auditLang == "zh-Hant") outPath = Path.Combine(Path.GetTempPath(), only != null ? $"obtetec_hant_audit_{indices[0]}.txt" : "obtetec_hant_audit.txt");
            File.WriteAllLines(outPath, lines, System.Text.Encoding.UTF8);
            Shutdown();
        }
        catch (Exception ex) { Log(ex, "l10naudit"); Shutdown(); }
    }
}
