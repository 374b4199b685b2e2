/*
 * Diagnostic run modes for the application. Each Run method queues one async job on the UI
 * dispatcher. The job drives the MainWindow through a scripted sequence, captures or measures what
 * it shows, writes a log or image files, and then shuts the application down. RunSplashSeq
 * captures timed frames of the startup animation. RunThemeTest toggles light and dark and lists
 * whitish text. RunHomePerf times the home page while idle and while its width changes.
 * RunScrollTest injects wheel events into the page with the most scroll range. The static helpers
 * walk the visual tree, move the cursor through user32 SetCursorPos, and compute percentiles for
 * the timing lists.
 */
using Obtetec.Core;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;

namespace Obtetec;

/// <summary>应用入口。</summary>
public partial class App : System.Windows.Application
{

    /// <summary>把鼠标摆到指定位置。它只是移动光标，不会点击。</summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);

    /// <summary>
    /// 按固定时间点逐个截取启动动画的画面，写成 png，然后退出。
    /// 参数以逗号分隔：含 dark 表示深色，theme=&lt;id&gt; 指定主题。
    /// </summary>
    private void RunSplashSeq(string spec)
    {
        // The job is queued at ApplicationIdle so capture starts after the dispatcher has drained
        // pending startup work. Awaits resume on the dispatcher, so the window can be touched
        // directly between steps.
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // 用 token 序列传参：主题 ID 永不含逗号。
                string[] tokens = spec.Split(',', StringSplitOptions.RemoveEmptyEntries);
                // Tokens are matched case-insensitively. For example, "dark,theme=abc" gives dark
                // = true and themeId = "abc".
                bool dark = System.Linq.Enumerable.Any(tokens,
                    p => p.Equals("dark", StringComparison.OrdinalIgnoreCase));
                string? explicitTheme = System.Linq.Enumerable.FirstOrDefault(tokens,
                    p => p.StartsWith("theme=", StringComparison.OrdinalIgnoreCase));
                // The [6..] slice drops the six characters of "theme=". With no theme token,
                // themeId stays null. A blank value falls through to applying only the light or
                // dark mode.
                string? themeId = explicitTheme?[6..];
                if (!string.IsNullOrWhiteSpace(themeId)) Theme.Apply(themeId, dark, persist: false);
                else Theme.Apply(dark, persist: false);
                // The window is placed by hand so that a 1518 by 1192 area is centred on the
                // primary screen, clamped at 0 when the screen is smaller. It is kept topmost so
                // nothing covers the captured frames.
                var win = new MainWindow
                {
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Left = Math.Max(0, (System.Windows.SystemParameters.PrimaryScreenWidth - 1518) / 2),
                    Top = Math.Max(0, (System.Windows.SystemParameters.PrimaryScreenHeight - 1192) / 2),
                    ShowInTaskbar = true,
                    Topmost = true,
                };
                // Registering the window as Application.MainWindow matters here, because the other
                // runs and helpers find it through Application.Current.MainWindow.
                MainWindow = win;
                win.Show();
                win.Activate();
                // Waiting for ApplicationIdle lets the first layout and render pass finish before
                // the stop clock starts.
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);

                string outDir = Path.Combine(AppPaths.Captures, "splashseq");
                Directory.CreateDirectory(outDir);
                // The tag names every output of this run. With no theme token and dark set it is
                // current_dark. The millisecond value is padded to four digits so files sort by
                // time, as in splashseq_current_dark_0120.png.
                string tag = (themeId ?? "current") + "_" + (dark ? "dark" : "light");

                // 开头密、之后疏。
                int[] stops = { 0, 120, 240, 400, 600, 800, 1000, 1200, 1400, 1600,
                                1800, 2000, 2200, 2400, 2600, 2800, 3000 };
                // The stops are absolute offsets from this stopwatch, not gaps between frames, so
                // a slow capture does not push later stops back.
                var clock = Stopwatch.StartNew();
                foreach (int ms in stops)
                {
                    // Example: at the 400 stop with 310 ms already elapsed, the loop waits 90 ms.
                    // If a capture overran the stop, wait is zero or negative and the frame is
                    // taken at once.
                    int wait = ms - (int)clock.ElapsedMilliseconds;
                    if (wait > 0) await Task.Delay(wait);
                    // 每个时间点都强制重绘一次，除非环境变量关掉它。
                    if (Environment.GetEnvironmentVariable("OBTETEC_SEQ_NOFORCE") != "1")
                        win.SplashCrown.InvalidateVisual();
                    // UpdateLayout flushes pending measure and arrange passes, so the saved image
                    // reflects the layout at this stop.
                    win.UpdateLayout();
                    SaveWindowPng(win, Path.Combine(outDir, $"splashseq_{tag}_{ms:0000}.png"));
                }
                // 诊断：唯冕元素的尺寸和可见性——一眼分清“画歪了”和“压根没进界面树”。
                File.WriteAllText(Path.Combine(outDir, $"diag_{tag}.txt"),
                    $"crown={win.SplashCrown.IsVisible} actual={win.SplashCrown.ActualWidth}x{win.SplashCrown.ActualHeight} " +
                    $"opacity={win.SplashCrown.Opacity} clip={win.CrownClipHost.ActualWidth}x{win.CrownClipHost.ActualHeight} " +
                    $"dir={win.StartupLayer.Visibility}{Environment.NewLine}state={win.SplashCrown.DebugState}{Environment.NewLine}");
            }
            catch (Exception ex) { Log(ex, "splashseq"); }
            // This call sits after the catch, so a failed capture still ends the process.
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// 在浅色和深色之间切换，检查仍然发白的文字，把结果写进报告。
    /// 结束后恢复原来的主题并退出。
    /// </summary>
    private void RunThemeTest()
    {
        // The original theme id and mode are read first, so the finally block can restore them
        // even when the test throws or finds no window.
        Dispatcher.InvokeAsync(async () =>
        {
            var report = new System.Text.StringBuilder();
            bool originalDark = Theme.IsDark;
            string originalId = Theme.CurrentId;
            string logDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
            string logPath = Path.Combine(logDir, "themetest.log");

            // Each call rewrites the whole report to themetest.log, so a run that hangs or crashes
            // still leaves the steps reached so far. IO errors are swallowed so logging cannot
            // interrupt the test.
            void FlushReport()
            {
                try
                {
                    Directory.CreateDirectory(logDir);
                    File.WriteAllText(logPath, report.ToString(), System.Text.Encoding.UTF8);
                }
                catch { }
            }

            try
            {
                var win = System.Windows.Application.Current.MainWindow as MainWindow;
                // Returning here still runs the finally block, which restores the theme, flushes
                // the report and shuts down.
                if (win == null) { report.AppendLine("MainWindow 为空"); return; }

                report.AppendLine($"原始主题：{originalId} · {(originalDark ? "深色" : "浅色")}");
                FlushReport();

                // 打开页面 7，切到浅色，再找出仍然发白的文字。
                win.GoTo(7);
                report.AppendLine("已打开页面 7，等待渲染");
                FlushReport();
                // These fixed delays give the page and the theme switch time to render before the
                // tree is inspected. They are timings, not waits on a signal.
                await Task.Delay(1200);
                // The second argument is the persist flag, as the named call in the finally block
                // shows, so this test switch is not saved.
                win.ApplyTheme(false, false, originalId);
                report.AppendLine($"已切到浅色，当前 {(Theme.IsDark ? "深色" : "浅色")}");
                FlushReport();
                await Task.Delay(500);

                var overLight = new System.Collections.Generic.List<string>();
                // Only the first 12 hits are listed, but the reported count covers every hit.
                ScanTextBlocks(win, overLight);
                report.AppendLine($"切换后仍是浅色（在白底上发白）的文字：{overLight.Count}");
                foreach (var s in overLight.Take(12)) report.AppendLine("  " + s);
                FlushReport();
                win.ApplyTheme(true, false, originalId);
                report.AppendLine($"已切回深色，当前 {(Theme.IsDark ? "深色" : "浅色")}");
                FlushReport();
                await Task.Delay(500);

                // ① 冻结画刷的源键
                var keys = typeof(Theme).GetField("BrushKeys", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                                        ?.GetValue(null) as System.Collections.IDictionary;
                // BrushKeys is a private static field read by reflection. If the field is missing
                // or is not an IDictionary, the line reports that it cannot be read instead of
                // throwing.
                report.AppendLine($"Theme.BrushKeys 数量：{keys?.Count.ToString() ?? "无法读取"}");
                // The page cache count below is read the same way from the private _pages field
                // and shows n/a when it cannot be read.
                report.AppendLine($"冻结画刷替换：{Theme.FrozenSwaps}，原地改色：{Theme.MutableInPlace}");

                // ② 页面缓存
                report.AppendLine($"页面缓存数：{(typeof(MainWindow).GetField("_pages", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.GetValue(win) as System.Collections.IDictionary)?.Count.ToString() ?? "n/a"}");
                FlushReport();
            }
            catch (Exception ex) { report.AppendLine($"异常：{ex.GetType().Name} {ex.Message}"); }
            finally
            {
                // 无论成功与否都恢复原来的主题和明暗。
                try
                {
                    // The theme is restored through the window when one exists and through Theme
                    // directly otherwise. Both paths pass persist: false.
                    if ((System.Windows.Application.Current.MainWindow as MainWindow) is { } recoverWin)
                        recoverWin.ApplyTheme(originalDark, persist: false, id: originalId);
                    else
                        Theme.Apply(originalId, originalDark, persist: false);
                    report.AppendLine($"恢复原始主题：当前 {(Theme.IsDark ? "深色" : "浅色")}");
                }
                catch (Exception ex) { report.AppendLine($"恢复原始主题失败：{ex.Message}"); }

                FlushReport();
                // Shutdown is posted at Background priority instead of being called here, so it
                // runs after work already queued at higher priority.
                Dispatcher.BeginInvoke((Action)(() => Shutdown()), System.Windows.Threading.DispatcherPriority.Background);
            }
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }


    /// <summary>找出所有发白（R、G、B 都高于 190）的文字，按钮里的除外。</summary>
    private static void ScanTextBlocks(DependencyObject root, System.Collections.Generic.List<string> stale)
    {
        // Each TextBlock that Walk finds is skipped if any visual ancestor is a Button, if its
        // Foreground is not a SolidColorBrush, if any channel is 190 or below, or if its trimmed
        // text is empty.
        Walk(root, tb =>
        {
            // 按钮里的文字不算。
            var p = VisualTreeHelper.GetParent(tb);
            // The loop climbs the parent chain to the root, so a Button at any depth above the
            // text excludes it.
            while (p != null) { if (p is System.Windows.Controls.Button) return; p = VisualTreeHelper.GetParent(p); }

            if (tb.Foreground is not System.Windows.Media.SolidColorBrush sb) return;
            // 发白：R、G、B 都高于 190。
            if (!(sb.Color.R > 190 && sb.Color.G > 190 && sb.Color.B > 190)) return;
            var txt = (tb.Text ?? "").Trim();
            if (txt.Length == 0) return;
            // Each entry keeps at most 18 characters of text. Color.ToString gives #AARRGGBB, and
            // Substring(3) drops the # and the alpha pair, so a white foreground is listed as its
            // text followed by #FFFFFF.
            stale.Add(txt[..Math.Min(18, txt.Length)] + "  #" + sb.Color.ToString().Substring(3));
        });
    }

    /// <summary>全树遍历可视树，逐个返回元素。</summary>
    private static System.Collections.Generic.IEnumerable<DependencyObject> WalkDeep(DependencyObject root)
    {
        // This is a lazy pre-order traversal: the root comes first, then each child subtree in
        // index order. Items are produced only as the caller enumerates them.
        yield return root;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            foreach (var d in WalkDeep(VisualTreeHelper.GetChild(root, i)))
                yield return d;
    }

    /// <summary>遍历可视树里所有 TextBlock。</summary>
    private static void Walk(DependencyObject node, Action<System.Windows.Controls.TextBlock> visit)
    {
        // The traversal is pre-order: a TextBlock is visited before its own children, which are
        // still walked.
        if (node is System.Windows.Controls.TextBlock tb) visit(tb);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
            Walk(VisualTreeHelper.GetChild(node, i), visit);
    }

    /// <summary>遍历可视树里所有元素。</summary>
    private static void Descendants(DependencyObject root, Action<DependencyObject> visit)
    {
        // The root itself is visited first, then every descendant, depth first.
        visit(root);
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(root); i++)
            Descendants(VisualTreeHelper.GetChild(root, i), visit);
    }

    /// <summary>把鼠标放到窗口中央、导航项上或主屏右下角。</summary>
    private static void PlaceCursor(string where)
    {
        var win = System.Windows.Application.Current.MainWindow as MainWindow;
        // The method does nothing when the main window is not a MainWindow.
        if (win == null) return;
        if (where == "inside")
        {
            // PointToScreen turns the window-relative centre into screen coordinates. The doubles
            // are truncated to ints for SetCursorPos.
            var p = win.PointToScreen(new System.Windows.Point(win.ActualWidth / 2, win.ActualHeight / 2));
            SetCursorPos((int)p.X, (int)p.Y);
        }
        else if (where == "nav")
        {
            // The point is 20 units in from the left edge of NavGpuTune, at half its height.
            var p = win.NavGpuTune.PointToScreen(new System.Windows.Point(20, win.NavGpuTune.ActualHeight / 2));
            SetCursorPos((int)p.X, (int)p.Y);
        }
        else
        {
            // Any value other than inside or nav lands here: 4 pixels in from the right and bottom
            // edges of the primary screen bounds.
            var r = System.Windows.Forms.Screen.PrimaryScreen!.Bounds;
            SetCursorPos(r.Right - 4, r.Bottom - 4);
        }
    }

    /// <summary>测量切回首页的耗时、首页空闲时的帧与 CPU 占用，以及连续改宽时的帧间隔，写报告后退出。</summary>
    private void RunHomePerf()
    {
        // The phases run in sequence: switch timing, a 12 second idle window, then a width sweep.
        // The report is then written to homeperf.log before Shutdown.
        Dispatcher.InvokeAsync(async () =>
        {
            var report = new System.Text.StringBuilder();
            try
            {
                var win = System.Windows.Application.Current.MainWindow as MainWindow;
                if (win == null) { report.AppendLine("MainWindow 为空"); return; }

                // OBTETEC_HOMEPERF_SIZE has the form WIDTHxHEIGHT, for example 1280x900. Anything
                // that does not split into two parsable numbers leaves the window size and
                // position unchanged.
                string[] size = (Environment.GetEnvironmentVariable("OBTETEC_HOMEPERF_SIZE") ?? "1600x1200").Split('x');
                if (size.Length == 2 && double.TryParse(size[0], out double width) && double.TryParse(size[1], out double height))
                {
                    win.Width = width;
                    win.Height = height;
                    win.Left = 40;
                    win.Top = 40;
                }
                win.GoTo(1);                          // 先离开首页，让返回的路完整走一遍
                await Task.Delay(500);

                // The switch time includes the ApplicationIdle yield and the fixed 1200 ms settle
                // delay below. The reported figure is therefore that delay plus the switch itself.
                var switchClock = Stopwatch.StartNew();
                win.GoTo(0);
                win.Activate();
                win.Topmost = true;                   // 置顶一下把窗口拉到前台
                win.Topmost = false;
                win.Focus();

                // The environment flags collapse parts of HomePage before measuring, so each
                // part's share of the cost can be compared. They apply only when the page host
                // holds a HomePage.
                if (win.PageHost.Content is Obtetec.Views.HomePage home)
                {
                    if (Environment.GetEnvironmentVariable("OBTETEC_HIDEFLOW") == "1")
                        home.Flow.Visibility = Visibility.Collapsed;
                    if (Environment.GetEnvironmentVariable("OBTETEC_HIDEWIDGETS") == "1")
                        home.WidgetStack.Visibility = Visibility.Collapsed;
                    if (Environment.GetEnvironmentVariable("OBTETEC_HIDETREND") == "1")
                        HideDescendants<Obtetec.Controls.SiliconTrendChart>(home);
                }
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(1200);
                switchClock.Stop();
                report.AppendLine($"窗口 {win.ActualWidth:0}x{win.ActualHeight:0}，切回首页并稳定 {switchClock.ElapsedMilliseconds}ms");

                // 看起来是静的，CPU 应当为零
                var frames = new List<double>();
                double lastFrame = 0;
                // Rendering fires once per composed frame. The first call only stores a timestamp,
                // so n frames yield n - 1 intervals in milliseconds.
                EventHandler render = (_, _) =>
                {
                    double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency * 1000;
                    if (lastFrame > 0) frames.Add(now - lastFrame);
                    lastFrame = now;
                };
                System.Windows.Media.CompositionTarget.Rendering += render;

                // 另外看主线程的定时器有没有按时回来——这才是用户会感觉到的。
                var beats = new List<double>();
                var beatClock = Stopwatch.StartNew();
                double lastBeat = 0;
                // Ticks are posted at Send, the highest dispatcher priority, so a late tick shows
                // the UI thread was busy rather than queued behind other work. With a 50 ms
                // interval, a tick at 230 ms after one at 50 ms records 180 ms.
                var beatTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Send)
                {
                    Interval = TimeSpan.FromMilliseconds(50),
                };
                beatTimer.Tick += (_, _) =>
                {
                    double now = beatClock.Elapsed.TotalMilliseconds;
                    // The first tick is measured from the moment beatClock started, because
                    // lastBeat begins at 0.
                    beats.Add(now - lastBeat);
                    lastBeat = now;
                };

                beatTimer.Start();
                var proc = System.Diagnostics.Process.GetCurrentProcess();
                // Refresh makes the Process object re-read its values, so the two snapshots
                // bracket the idle window instead of repeating a cached reading.
                proc.Refresh();
                var cpu0 = proc.TotalProcessorTime;
                long mem0 = proc.WorkingSet64;
                var sw = Stopwatch.StartNew();
                // The measured window is this 12 second delay. sw records the real elapsed time,
                // which the rates below divide by.
                await Task.Delay(12000);
                sw.Stop();
                beatTimer.Stop();
                System.Windows.Media.CompositionTarget.Rendering -= render;
                proc.Refresh();
                var cpu1 = proc.TotalProcessorTime;
                long mem1 = proc.WorkingSet64;
                // The gaps are sorted ascending so the maximum is the last element and Pct can
                // index percentiles directly.
                var gaps = frames.Where(x => x > 0).OrderBy(x => x).ToList();
                double avg = gaps.Count == 0 ? 0 : gaps.Average();
                double max = gaps.Count == 0 ? 0 : gaps[^1];
                report.AppendLine($"空闲 {sw.Elapsed.TotalSeconds:0.0}s：渲染帧 {gaps.Count}，平均 {avg:0.0}ms，P95 {Pct(gaps, 0.95):0.0}ms，P99 {Pct(gaps, 0.99):0.0}ms，最大 {max:0.0}ms");
                report.AppendLine($"长帧：>20ms {gaps.Count(x => x > 20)}，>33ms {gaps.Count(x => x > 33)}，>50ms {gaps.Count(x => x > 50)}，>100ms {gaps.Count(x => x > 100)}");

                var b = beats.Where(x => x > 0).OrderBy(x => x).ToList();
                double bAvg = b.Count == 0 ? 0 : b.Average();
                double bMax = b.Count == 0 ? 0 : b[^1];
                // The counts above 80 ms and 150 ms mark ticks that arrived at least 30 ms or 100
                // ms later than the 50 ms interval.
                report.AppendLine($"UI 心跳 {50}ms：{b.Count} 次，平均 {bAvg:0.0}ms，最大 {bMax:0.0}ms，>80ms {b.Count(x => x > 80)}，>150ms {b.Count(x => x > 150)}");
                double cpuMs = (cpu1 - cpu0).TotalMilliseconds;
                // The CPU share is measured against one core. 600 ms of processor time over 12000
                // ms reads 5.0%, and several busy threads can push it past 100%.
                report.AppendLine($"CPU 时间 {cpuMs:0}ms / {sw.Elapsed.TotalMilliseconds:0}ms = {cpuMs / sw.Elapsed.TotalMilliseconds * 100:0.0}% 单核");
                // The working set is shown in whole MB by integer division. The GC counts are
                // totals since process start, not for this window alone.
                report.AppendLine($"工作集 {mem0 / 1024 / 1024}MB → {mem1 / 1024 / 1024}MB，GC {GC.CollectionCount(0)}/{GC.CollectionCount(1)}/{GC.CollectionCount(2)}");

                // 改变窗口尺寸
                var resizeFrames = new List<double>();
                double resizeLast = 0;
                EventHandler resizeRender = (_, _) =>
                {
                    double now = System.Diagnostics.Stopwatch.GetTimestamp() / (double)System.Diagnostics.Stopwatch.Frequency * 1000;
                    if (resizeLast > 0) resizeFrames.Add(now - resizeLast);
                    resizeLast = now;
                };
                System.Windows.Media.CompositionTarget.Rendering += resizeRender;
                // The width drops in four steps 420 ms apart, each forcing a relayout, and frames
                // are collected across the whole sweep. This list is not sorted, so Max is taken
                // directly.
                foreach (double target in new[] { 1500.0, 1350, 1200, 1050 })
                {
                    win.Width = target;
                    await Task.Delay(420);
                }
                System.Windows.Media.CompositionTarget.Rendering -= resizeRender;
                var rs = resizeFrames.Where(x => x > 0).ToList();
                report.AppendLine($"连续改宽：帧 {rs.Count}，平均 {(rs.Count == 0 ? 0 : rs.Average()):0.0}ms，最大 {(rs.Count == 0 ? 0 : rs.Max()):0.0}ms，>50ms {rs.Count(x => x > 50)}");
            }
            catch (Exception ex) { report.AppendLine($"探针异常：{ex}"); }

            // When a probe throws, its exception text is already in the report written here. Write
            // errors are ignored, so Shutdown still follows.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "homeperf.log"), report.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>线性插值百分位（v 是已排序序列）。</summary>
    private static double Pct(List<double> v, double p)
    {
        // An empty list gives 0.
        if (v.Count == 0) return 0;
        // r is a fractional index. For 7 values at p = 0.5, r = 3.5, lo = 3 and hi = 4, and the
        // result is v[3] + (v[4] - v[3]) * 0.5.
        double r = v.Count * p;
        // hi is capped at the last index. For 10 values at p = 0.95, r = 9.5 and lo = hi = 9, so
        // v[9], the maximum, is returned.
        int lo = (int)Math.Floor(r), hi = Math.Min((int)Math.Ceiling(r), v.Count - 1);
        // A p of 1 or more puts lo past the end, and the maximum is returned.
        if (lo >= v.Count) return v[^1];
        // When r is a whole number, lo equals hi and that element is returned without
        // interpolation.
        if (lo >= hi) return v[lo];
        return v[lo] + (v[hi] - v[lo]) * (r - lo);
    }

    /// <summary>
    /// 找到可滚动高度最大的页面，注入 10 次滚轮事件，逐帧记录帧间隔和位移。
    /// 用 RaiseEvent 在 ScrollViewer 上触发 MouseWheel，写报告后退出。
    /// </summary>
    private void RunScrollTest()
    {
        // The job surveys pages 0 to 11 and moves to the one with the most scroll range. It then
        // optionally strips effects, injects wheel input, analyses per-frame offsets and writes
        // scrolltest.log before Shutdown.
        Dispatcher.InvokeAsync(async () =>
        {
            // This returns 0 for an empty list instead of letting Enumerable.Average throw.
            static double Avg(List<double> v) => v.Count == 0 ? 0 : v.Average();

            var report = new System.Text.StringBuilder();
            var win = System.Windows.Application.Current.MainWindow as MainWindow;
            if (win == null)
            {
                report.AppendLine("MainWindow 为空");
            }
            else
            {
                // 逐页看哪页可滚动的高度最大。
                int bestPage = 0;
                double bestHeight = 0;
                // Each page gets an idle yield plus 320 ms to lay out before its height is read.
                // The strict > keeps the earlier page on ties, and page 0 stays chosen if no page
                // can scroll.
                for (int i = 0; i <= 11; i++)
                {
                    win.GoTo(i);
                    await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    await Task.Delay(320);
                    // The height comes from the ScrollViewer that FindScrollViewer returns for the
                    // window. No viewer counts as 0.
                    var s = FindScrollViewer(System.Windows.Application.Current.MainWindow)?.ScrollableHeight ?? 0;
                    report.AppendLine($"页面 {i} 可滚动 {s:0}px");
                    if (s > bestHeight) { bestHeight = s; bestPage = i; }
                }
                win.GoTo(bestPage);
                await System.Windows.Threading.Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(400);

                // Without OBTETEC_CURSOR the value is "outside", which puts the cursor in the
                // screen corner.
                PlaceCursor(Environment.GetEnvironmentVariable("OBTETEC_CURSOR") ?? "outside");
                await Task.Delay(120);

                // 对照实验：去掉所有 Effect
                if (Environment.GetEnvironmentVariable("OBTETEC_NOFX") == "1")
                {
                    int stripped = 0;
                    // Every UIElement in the window tree loses its Effect. The count goes into the
                    // report, so runs with and without the flag can be compared.
                    Descendants(System.Windows.Application.Current.MainWindow!, d =>
                    {
                        if (d is System.Windows.UIElement ue && ue.Effect != null)
                        {
                            ue.Effect = null;
                            stripped++;
                        }
                    });
                    report.AppendLine($"对照实验：已清掉 {stripped} 个 Effect");
                }

                var sv = FindScrollViewer(System.Windows.Application.Current.MainWindow);
                int effects = 0;
                var scrollers = new List<System.Windows.Controls.ScrollViewer>();
                if (System.Windows.Application.Current.MainWindow != null)
                    Collect(System.Windows.Application.Current.MainWindow, scrollers);
                // effects sums CountEffects over every ScrollViewer that Collect gathered, so the
                // header shows how many effects sit inside scrolled content.
                foreach (var s in scrollers)
                    effects += CountEffects(s);
                // RenderCapability.Tier keeps the tier level in its high word, so in hex a tier 2
                // system reads 20000.
                report.AppendLine("渲染层级: " + System.Windows.Media.RenderCapability.Tier.ToString("X") + "，实际模式: " + AppPrefs.RenderTierText());
                report.AppendLine($"==== 测量页面 {bestPage}，可滚动 {sv?.ScrollableHeight ?? 0:0}px，带 Effect 的元素 {effects} 个 ====");
                // The SmoothScroll counters are reset just before measuring, so PerfReport at the
                // end covers only this run.
                SmoothScroll.ResetPerf();
                // Pages with less than 40 px of scroll range are reported as too short instead of
                // being measured.
                if (sv == null || sv.ScrollableHeight < 40)
                {
                    report.AppendLine("内容太短，无法测量");
                }
                else
                {
                    // Starting from the top leaves room for all ten notches to move downward.
                    sv.ScrollToVerticalOffset(0);
                    await Task.Delay(120);

                    var frames = new List<double>();
                    var offsets = new List<double>();
                    double last = 0;
                    double start = sv.VerticalOffset;
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    // Each rendered frame records the gap since the previous frame and the current
                    // offset. The first gap is measured from the clock start, because last begins
                    // at 0.
                    EventHandler render = (_, _) =>
                    {
                        double now = clock.Elapsed.TotalMilliseconds;
                        frames.Add(now - last);
                        last = now;
                        offsets.Add(sv.VerticalOffset);
                    };
                    System.Windows.Media.CompositionTarget.Rendering += render;

                    for (int i = 0; i < 10; i++)
                    {
                        // A delta of -120 is one wheel notch downward. Raising the event directly
                        // on the ScrollViewer bypasses hit testing, so the cursor position does
                        // not decide where it goes.
                        var evt = new System.Windows.Input.MouseWheelEventArgs(System.Windows.Input.Mouse.PrimaryDevice, Environment.TickCount, -120)
                        {
                            RoutedEvent = System.Windows.UIElement.MouseWheelEvent,
                        };
                        sv.RaiseEvent(evt);
                        await Task.Delay(90);
                    }
                    // The 900 ms after the last notch lets the scroll settle before the final
                    // offset is read.
                    await Task.Delay(900);
                    System.Windows.Media.CompositionTarget.Rendering -= render;
                    double end = sv.VerticalOffset;

                    var valid = frames.Where(f => f > 0).ToList();
                    var moves = new List<double>();
                    // moves[i] is the offset change between frames i and i + 1. Changes under 0.5
                    // px count as standing still.
                    for (int i = 1; i < offsets.Count; i++) moves.Add(offsets[i] - offsets[i - 1]);
                    var moved = moves.Where(d => Math.Abs(d) >= 0.5).ToList();

                    // While scrolling down, offsets should only grow. A step back of more than 1
                    // px counts as a bounce, and a forward step over 45 px in one frame counts as
                    // a jump.
                    int bounce = moves.Count(d => d < -1);
                    int bigJump = moves.Count(d => d > 45);
                    // lastMove is -1 when nothing moved, and the Take below then keeps one gap.
                    // For lastMove = 30 it keeps the first 32 gaps, through the frame that made
                    // that move.
                    int lastMove = moves.FindLastIndex(d => Math.Abs(d) >= 0.5);
                    // 衰减阶段天然会出现大帧间隔（移动趋近于 0 时），那不算卡。
                    // 只看真正在动的那一段：从滚动开始到最后一次明显移动为止。
                    var movingGaps = valid.Take(Math.Min(valid.Count, lastMove + 2)).ToList();
                    report.AppendLine($"帧数(全程) {valid.Count}，运动帧 {moved.Count}");
                    report.AppendLine($"帧间隔 平均={Avg(movingGaps):0.0}ms 最大={(movingGaps.Count > 0 ? movingGaps.Max().ToString("0.0") : "0")}ms 超过20ms={movingGaps.Count(g => g > 20)} 超过33ms={movingGaps.Count(g => g > 33)}");
                    report.AppendLine($"单帧位移 平均={Avg(moved):0.0}px 最大={(moved.Count > 0 ? moved.Max().ToString("0.0") : "0")}px 最小={(moved.Count > 0 ? moved.Min().ToString("0.0") : "0")}px");
                    report.AppendLine($"回弹帧 {bounce} / 单帧突跳>45px {bigJump}");
                    report.AppendLine($"位移 {start:0.0} → {end:0.0}（预期约 1173px）");
                    report.AppendLine(SmoothScroll.PerfReport());
                }
            }
            // The log is also written when there was no MainWindow, and then holds just that line.
            // IO errors are ignored and Shutdown still runs.
            try
            {
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "scrolltest.log"), report.ToString(), System.Text.Encoding.UTF8);
            }
            catch { }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
