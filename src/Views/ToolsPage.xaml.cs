/*
 * One page type serves two views, chosen in the constructor. The full view polls FpsMonitor every
 * second and shows display and tool details. The performance view loads saved captures and scans
 * for games when it loads. A single _busy flag lets only one install, uninstall or capture run at
 * a time and greys the game and capture buttons while it is set. Switching games and capturing
 * write into _perf and save it; both, like clearing, then refresh the archive text, drop the blind
 * round and redraw both panels.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Views;

public enum ToolsPageView
{
    Full,
    Performance
}

/// <summary>
/// Full is the tools desk (page 17, opened from the top bar; the back button returns to the page
/// it came from): live FPS through FpsMonitor, the display audit, shader-cache maintenance and the
/// external tools catalogue. Performance is the performance profile (page 22): game library,
/// 10-second captures recorded as baseline or comparison, their comparison, the match review with
/// the stutter black box, a blind A/B round and the active game's history.
/// </summary>
public partial class ToolsPage : UserControl
{
    /// <summary>
    /// Used only to navigate back.
    /// </summary>
    private readonly MainWindow _host;
    /// <summary>
    /// Ticks only in the full view: started on Loaded, stopped on Unloaded, each tick refreshing
    /// the FPS readout.
    /// </summary>
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>Set by 开始监测: the timer then keeps FpsMonitor attached to the running game.</summary>
    private bool _fpsOn;
    /// <summary>
    /// Time of the last background EnsureAuto call; the default value forces one on the next
    /// refresh.
    /// </summary>
    private DateTime _fpsEnsureAt;
    /// <summary>One install, uninstall or capture at a time.</summary>
    private bool _busy;
    /// <summary>
    /// Saved captures and active game, replaced on load and changed in place by capture, game
    /// switch and clear.
    /// </summary>
    private PerfBaselineState _perf = new();
    private List<GameLibraryEntry> _games = [];
    /// <summary>
    /// The current blind round, or null; any change to the baseline pair discards it.
    /// </summary>
    private BlindAbTrial? _blind;

    /// <summary>The page the back button opens; MainWindow sets it when it shows the tools desk.</summary>
    public int ReturnIndex { get; set; }

    public ToolsPage(MainWindow host, ToolsPageView view)
    {
        InitializeComponent();
        _host = host;
        // The performance view hides the tools panel and the back button and retitles the page.
        if (view == ToolsPageView.Performance)
        {
            FullPanel.Visibility = Visibility.Collapsed;
            PerfPanel.Visibility = Visibility.Visible;
            BackBtn.Visibility = Visibility.Collapsed;
            TitleText.Text = Localization.T("性能档案");
            SubtitleText.Text = Localization.T("每款游戏的基线、历史与差异对比");
        }
        _timer.Tick += (_, __) => RefreshFps();
        // Loaded fires again each time the page is shown, which reloads the profile or restarts
        // the timer.
        Loaded += (_, __) =>
        {
            if (view == ToolsPageView.Performance)
            {
                // The profile loads without blocking, and the timer is never started in this view.
                _ = LoadPerfAsync();
                return;
            }
            _timer.Start();
            RefreshFps();
            RefreshDisplayAudit();
            RefreshPlugins();
        };
        Unloaded += (_, __) => _timer.Stop();
    }

    internal void ClickBackForTest() => Back_Click(this, new RoutedEventArgs());

    private void Back_Click(object sender, RoutedEventArgs e) => _host.GoTo(ReturnIndex);

    // ===== FPS =====

    private void FpsStart_Click(object sender, RoutedEventArgs e)
    {
        _fpsOn = true;
        // Resetting to default makes the next RefreshFps start detection at once instead of after
        // 2 s.
        _fpsEnsureAt = default;
        RefreshFps();
    }

    private void FpsStop_Click(object sender, RoutedEventArgs e)
    {
        _fpsOn = false;
        FpsMonitor.Stop();
        RefreshFps();
    }

    private void RefreshFps()
    {
        // Detection enumerates processes, so it runs in the background and at most every 2 s.
        if (_fpsOn && (DateTime.Now - _fpsEnsureAt).TotalSeconds >= 2)
        {
            _fpsEnsureAt = DateTime.Now;
            // Exceptions are dropped here; the UI reads only the snapshot, which carries the
            // monitor's own message.
            _ = Task.Run(() => { try { FpsMonitor.EnsureAuto(); } catch { } });
        }
        var s = FpsMonitor.Snapshot;
        FpsValue.Text = s.FpsText;
        FpsLow.Text = "1% LOW " + s.LowText;
        FpsAvg.Text = "AVG " + (s.HasData ? s.AvgFps.ToString("0.0") : "—");
        FpsMessage.Text = Localization.T(s.Message);
        // Start is enabled only while not monitoring; Stop stays enabled while the monitor runs,
        // even if monitoring was not started here.
        FpsStartBtn.IsEnabled = !_fpsOn;
        FpsStopBtn.IsEnabled = _fpsOn || s.Running;
    }

    // ===== Display audit =====

    private void DisplayAudit_Click(object sender, RoutedEventArgs e) => RefreshDisplayAudit();

    private void RefreshDisplayAudit()
    {
        double dpi = 100;
        // The scale stays at 100% if the DPI can't be read; a DpiScaleX of 1.5 gives 150.
        try { dpi = VisualTreeHelper.GetDpi(this).DpiScaleX * 100; } catch { }
        var r = DisplayAudit.Collect(dpi);
        // Unknown parts show a dash, or "unknown" for the refresh rate, for example "2560 × 1440 ·
        // 144 Hz · 32-bit · 150% · " followed by the monitor count.
        DisplayModeText.Text = (r.Width > 0 && r.Height > 0 ? $"{r.Width} × {r.Height}" : "—") +
                               " · " + (r.RefreshHz > 0 ? $"{r.RefreshHz} Hz" : Localization.T("未知")) +
                               " · " + (r.BitsPerPel > 0 ? $"{r.BitsPerPel}-bit" : "—") +
                               $" · {r.ScalePercent:0}% · " + Localization.T("{0} 台", r.MonitorCount);
        DisplayVerdictText.Text = Localization.T(r.Verdict);
        // ToneBrush turns the result's tone into a theme brush key.
        DisplayVerdictText.Foreground = (Brush)FindResource(ToneBrush(r.Tone));
        DisplayDetailText.Text = Localization.T(r.Detail);
    }

    // ===== External tools =====

    private void RefreshPlugins()
    {
        WingetText.Text = Localization.T(Plugins.WingetAvailable
            ? "winget 可用：支持一键安装与卸载。"
            : "未检测到 winget：只能打开官网下载安装。");
        // Rebuilt from scratch, so the same method also refreshes the rows after each install or
        // uninstall.
        PluginList.Children.Clear();
        var list = Plugins.Load();
        // An empty catalogue is reported as a failure to read the tools data file.
        if (list.Count == 0)
        {
            PluginList.Children.Add(Line("工具目录读取失败（Data\\plugins.json）。", 11.5, "Danger"));
            return;
        }
        foreach (var p in list)
        {
            var head = new DockPanel();
            var state = Line(p.Available ? "已安装" : "未安装", 10.5, p.Available ? "Ok" : "InkFaint");
            state.FontFamily = (FontFamily)FindResource("FontMono");
            // Docked right before the name is added, so the name, as the last child, fills the
            // remaining width.
            DockPanel.SetDock(state, Dock.Right);
            head.Children.Add(state);
            var name = Line(p.Name, 14, "Ink");
            name.FontWeight = FontWeights.SemiBold;
            head.Children.Add(name);

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 8, 0, 0) };
            // Installed tools get Launch; uninstalled ones get Install only when CanInstall is
            // set.
            if (p.Available)
                buttons.Children.Add(MakeButton("启动", () => { var ok = Plugins.Launch(p, out var m); Say(m, ok); }));
            else if (p.CanInstall)
                buttons.Children.Add(MakeButton("安装", () => _ = PluginWorkAsync("安装 " + p.Name, () => (Plugins.Install(p, out var m), m))));
            // Uninstall appears for installed tools that have their own uninstaller or an install
            // route, and runs only after a Yes answer.
            if (p.Available && (p.HasUninstaller || p.CanInstall))
                buttons.Children.Add(MakeButton("卸载", () =>
                {
                    if (MessageBox.Show(Localization.T("确定卸载 {0} 吗？", p.Name), Localization.T("外部工具"),
                            MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes)
                        _ = PluginWorkAsync("卸载 " + p.Name, () => (Plugins.Uninstall(p, out var m), m));
                }));
            if (p.HasOfficialUrl)
                buttons.Children.Add(MakeButton("官网", () => { var ok = Plugins.OpenPage(p, out var m); Say(m, ok); }));

            var stack = new StackPanel();
            stack.Children.Add(head);
            stack.Children.Add(Line(p.Description, 11.5, "InkFaint"));
            stack.Children.Add(buttons);
            PluginList.Children.Add(new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(2, 9, 2, 9), Child = stack });
        }
    }

    /// <summary>
    /// Does nothing while another job runs, or when Admin.RequireAdmin returns false. Otherwise it
    /// runs the work off the UI thread with the list disabled, then shows the returned message
    /// coloured by its success flag.
    /// </summary>
    private async Task PluginWorkAsync(string what, Func<(bool ok, string message)> work)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin(what))
        {
            Say("安装和卸载需要管理员权限，请用管理员身份重启后再试。", false);
            return;
        }
        _busy = true;
        PluginList.IsEnabled = false;
        Say(Localization.T("正在{0}，可能需要几分钟…", what), null);
        var (ok, message) = await Task.Run(work);
        Say(message, ok);
        _busy = false;
        PluginList.IsEnabled = true;
        // Rebuilds the rows so installed states and buttons reflect the change.
        RefreshPlugins();
    }

    // ===== Performance profile =====

    private async Task LoadPerfAsync()
    {
        // Saved state appears at once, and the slower library scan fills the game list afterwards.
        _perf = PerformanceBaseline.Load();
        ShowPerf();
        GameList.Children.Clear();
        GameList.Children.Add(Line("正在扫描游戏库…", 11.5, "InkFaint"));
        var state = _perf;
        _games = await Task.Run(() => GameLibrary.Scan(state));
        ShowGames();
    }

    private void ShowGames()
    {
        GameList.Children.Clear();
        if (_games.Count == 0)
        {
            GameList.Children.Add(Line("没有在本机找到已安装的游戏；游戏运行时也可以直接采集。", 11.5, "InkFaint"));
            return;
        }
        foreach (var g in _games)
        {
            var row = new DockPanel();
            // Switching the active game saves, refreshes the archive text, drops the blind round
            // and redraws both panels.
            var pick = MakeButton(g.IsActive ? "当前" : "设为当前", () =>
            {
                PerformanceBaseline.ActivateGame(_perf, g.ProcessName, g.Title);
                PerformanceBaseline.Save(_perf);
                GameLibrary.UpdateArchives(_games, _perf);
                _blind = null;
                ShowGames();
                ShowPerf();
            });
            // Disabled for the game that is already active and while any job runs.
            pick.IsEnabled = !g.IsActive && !_busy;
            pick.Margin = new Thickness(8, 0, 0, 0);
            pick.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(pick, Dock.Right);
            row.Children.Add(pick);
            var text = new StackPanel();
            var title = Line(g.Title, 13, "Ink");
            title.FontWeight = FontWeights.SemiBold;
            text.Children.Add(title);
            // Running games are drawn in the Ok colour.
            text.Children.Add(Line(g.StatusText + " · " + g.ArchiveText, 11.5, g.Running ? "Ok" : "InkFaint"));
            row.Children.Add(text);
            GameList.Children.Add(new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(2, 7, 2, 7), Child = row });
        }
    }

    private void ShowPerf()
    {
        var key = _perf.ActiveGameKey;
        var history = PerformanceBaseline.HistoryFor(_perf, key);
        // An empty key means no game chosen; otherwise the title comes from the first history
        // entry, or from the library when there is no history.
        ActiveGameText.Text = string.IsNullOrWhiteSpace(key)
            ? Localization.T("还没有选择游戏：在游戏库里设为当前，或直接在游戏运行时采集。")
            : Localization.T("当前游戏：{0} · {1} 次采样", history.FirstOrDefault()?.GameTitle ?? GameLibrary.TitleFor(_games, key), history.Count);
        ClearGameBtn.IsEnabled = !_busy && !string.IsNullOrWhiteSpace(key);
        CaptureBaseBtn.IsEnabled = CaptureCurBtn.IsEnabled = !_busy;

        // A null comparison means the pair can't be compared yet; the fallback texts then say what
        // is needed.
        var cmp = PerformanceBaseline.Compare(_perf.Baseline, _perf.Current);
        CompareVerdict.Text = Localization.T(cmp?.Verdict ?? "还不能对比");
        CompareVerdict.Foreground = (Brush)FindResource(cmp is null ? "InkSoft" : ToneBrush(cmp.Tone));
        CompareDetail.Text = Localization.T(cmp?.Detail ?? "需要同一游戏的一次基线和一次对比采样。");

        // The review grades the newest capture of the pair against the one before it.
        var latest = _perf.Current ?? _perf.Baseline;
        // Null when there is no comparison capture, so a lone baseline is graded without a
        // previous one.
        var previous = _perf.Current is null ? null : _perf.Baseline;
        var mr = MatchReportLab.Build(latest, previous);
        MatchGrade.Text = mr.HasData ? mr.Grade : "—";
        MatchVerdict.Text = Localization.T(mr.Verdict);
        MatchNext.Text = Localization.T(mr.NextStep);
        MatchFooter.Text = mr.HasData ? Localization.T("{0} 分", mr.Score) + $" · {Localization.T(mr.Delta)} · {mr.Footer}" : "";
        var sr = StutterBlackBox.Analyze(latest);
        StutterText.Text = sr.HasData
            ? Localization.T("卡顿黑匣子 {0} · {1} 分 · {2} 次卡顿（严重 {3}）· {4}", sr.Grade, sr.Score, sr.Events, sr.Severe, sr.Summary)
            : Localization.T(sr.Summary);
        // One line per top stutter event: time, peak frame time and frames in a row, tagged when
        // severe.
        StutterTop.Text = string.Join("\n", sr.Top.Select(x =>
            Localization.T("第 {0} 秒 · 峰值 {1} ms · 连续 {2} 帧", x.AtSeconds.ToString("0.0"), x.PeakMs.ToString("0"), x.Frames) +
            (x.Severe ? " · " + Localization.T("严重") : "")));

        // A blind round needs both a baseline and a comparison capture.
        BlindStartBtn.IsEnabled = _perf.Baseline is not null && _perf.Current is not null;
        ShowBlind();

        HistoryList.Children.Clear();
        if (history.Count == 0)
            HistoryList.Children.Add(Line("还没有采样记录。", 11.5, "InkFaint"));
        foreach (var c in history)
        {
            // Marks the rows whose Id matches the baseline or the comparison; the baseline mark
            // wins if both match.
            var mark = c.Id == _perf.Baseline?.Id ? Localization.T("基线") + " · " : c.Id == _perf.Current?.Id ? Localization.T("对比") + " · " : "";
            var scene = string.IsNullOrWhiteSpace(c.Scene) ? "" : c.Scene + " · ";
            HistoryList.Children.Add(new Border
            {
                Style = (Style)FindResource("L2Row"),
                Padding = new Thickness(2, 6, 2, 6),
                Child = Line($"{mark}{c.CapturedAt:MM-dd HH:mm} · {scene}1% Low {c.OnePercentLowFps:0.0} · AVG {c.AvgFps:0.0} · P99 {c.P99Ms:0.0} ms · {c.Frames} " + Localization.T("帧"), 11.5, "InkSoft")
            });
        }
    }

    private void ShowBlind()
    {
        // Reveal is available only for a round not yet revealed; without a round the default A and
        // B labels show.
        BlindRevealBtn.IsEnabled = _blind is { Revealed: false };
        BlindLeftLabel.Text = _blind?.LeftLabel ?? "样本 A";
        BlindRightLabel.Text = _blind?.RightLabel ?? "样本 B";
        BlindLeftText.Text = _blind is null ? "—" : Metrics(_blind.Left);
        BlindRightText.Text = _blind is null ? "—" : Metrics(_blind.Right);
    }

    /// <summary>Only numbers, so neither side gives away its time or scene before the reveal.</summary>
    private static string Metrics(PerfCapture c) =>
        $"1% Low {c.OnePercentLowFps:0.0}\nAVG {c.AvgFps:0.0}\nP99 {c.P99Ms:0.0} ms\n" +
        Localization.T("卡顿 {0} 次", StutterBlackBox.Analyze(c).Events);

    private void BlindStart_Click(object sender, RoutedEventArgs e)
    {
        if (_perf.Baseline is null || _perf.Current is null) return;
        // Each start builds a fresh round from the current pair.
        _blind = BlindAbLab.Create(_perf.Baseline, _perf.Current);
        ShowBlind();
    }

    private void BlindReveal_Click(object sender, RoutedEventArgs e)
    {
        if (_blind is null) return;
        _blind.Revealed = true;
        ShowBlind();
    }

    private void CaptureBaseline_Click(object sender, RoutedEventArgs e) => _ = CaptureAsync(true);

    private void CaptureCurrent_Click(object sender, RoutedEventArgs e) => _ = CaptureAsync(false);

    /// <summary>
    /// Captures the running game for 10 s through FpsMonitor: the active library game when it
    /// runs, else the first known game running, else the game FpsMonitor already follows. The
    /// frame times it holds then become the capture, recorded and saved. A monitor this started is
    /// stopped again.
    /// </summary>
    private async Task CaptureAsync(bool baseline)
    {
        if (_busy) return;
        // Taken before starting, so live.Running records whether the monitor was already on; that
        // decides whether it is stopped afterwards.
        var live = FpsMonitor.Snapshot;
        var target = _games.FirstOrDefault(g => g.IsActive && GameLibrary.IsRunning(g.ProcessName))?.ProcessName;
        if (string.IsNullOrEmpty(target)) target = GameLibrary.RunningProcess();
        if (string.IsNullOrEmpty(target) && live.Running) target = live.ProcessName;
        if (string.IsNullOrEmpty(target))
        {
            Say("没有检测到运行中的游戏；先启动游戏，再回来采集。", false);
            return;
        }
        _busy = true;
        // Redrawing with _busy set greys the capture and clear buttons for the duration.
        ShowPerf();
        try
        {
            // Start runs off the UI thread; if it fails, the monitor's message is shown and
            // finally still clears _busy.
            if (!await Task.Run(() => FpsMonitor.Start(target)))
            {
                Say(FpsMonitor.Snapshot.Message, false);
                return;
            }
            // Counts down 10 to 1 with one-second delays, about ten seconds in all.
            for (int left = 10; left > 0; left--)
            {
                Say(Localization.T("正在采集 {0} · 还剩 {1} 秒…", target, left), null);
                await Task.Delay(1000);
            }
            // Read before any stop, so the recent frame times are kept.
            var snap = FpsMonitor.Snapshot;
            if (!live.Running) FpsMonitor.Stop();
            var capture = FrameCapture.FromFrames(target, snap.RecentFrameMs, SceneBox.Text.Trim(), GameLibrary.TitleFor(_games, target));
            // A null capture means no frames came through; the monitor's message explains why.
            if (capture is null)
            {
                Say(Localization.T("没有采到帧数据：{0}", Localization.T(snap.Message)), false);
                return;
            }
            // Record, save, refresh the archive text, reset the blind round: the same order as
            // switching games.
            PerformanceBaseline.Record(_perf, capture, baseline);
            PerformanceBaseline.Save(_perf);
            GameLibrary.UpdateArchives(_games, _perf);
            _blind = null;
            Say(Localization.T(baseline ? "已记为基线：{0} 帧 · 1% Low {1}" : "已记为对比：{0} 帧 · 1% Low {1}",
                capture.Frames, capture.OnePercentLowFps.ToString("0.0")), true);
        }
        finally
        {
            // Runs on every exit, the early returns included, so _busy is always cleared and both
            // panels are redrawn.
            _busy = false;
            ShowGames();
            ShowPerf();
        }
    }

    private void ClearGame_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(Localization.T("清空当前游戏的全部采样记录吗？"), Localization.T("性能档案"),
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        PerformanceBaseline.ClearActiveGame(_perf);
        GameLibrary.UpdateArchives(_games, _perf);
        _blind = null;
        ShowGames();
        ShowPerf();
    }

    // ===== Helpers =====

    private static string ToneBrush(string tone) => tone switch
    {
        "good" => "Ok",
        "bad" => "Danger",
        "warn" => "Accent2",
        _ => "InkSoft"
    };

    /// <summary>
    /// FindResource throws when the brush key is missing, so only theme keys are passed here.
    /// </summary>
    private TextBlock Line(string text, double size, string brush) => new()
    {
        Text = Localization.T(text),
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = (Brush)FindResource(brush)
    };

    private static Button MakeButton(string text, Action click)
    {
        // The right margin leaves 8 px after each button in a row.
        var b = new Button { Content = Localization.T(text), Margin = new Thickness(0, 0, 8, 0) };
        b.Click += (_, __) => click();
        return b;
    }

    /// <summary>A null ok shows the neutral colour for progress; true and false success and failure.</summary>
    private void Say(string text, bool? ok)
    {
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = (Brush)FindResource(ok is null ? "InkFaint" : ok.Value ? "Ok" : "Danger");
    }
}
