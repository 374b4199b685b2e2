/*
 * Lets the user configure a background engine that changes the display mode when a chosen game
 * runs, and shows that engine's live status. On load it clones the runtime settings into `_cfg`
 * and fills the combos for display, game, game resolution and refresh rate, desktop resolution,
 * delay and poll interval. The combo handlers keep aspect, resolution and rate choices in step,
 * and the shared `_loading` flag stops handlers that code itself triggers. The button handlers
 * copy the UI into `_cfg` through `CollectConfig` and push it with `AurkynRuntime.Apply` before
 * starting, stopping or restoring. A 900 ms timer redraws status, and a game scan runs at load
 * when its cache file is missing or older than 24 hours.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec.Views
{
    public partial class ProductPage : UserControl
    {
        /// <summary>
        /// Label/value pair for the plain combos; `ToString` returns `Label` so the combo shows it
        /// without a template. `Value` is in milliseconds for delay and poll, and in Hz for
        /// refresh, where 0 means follow the system.
        /// </summary>
        private sealed class AurkynOption
        {
            public string Label { get; init; } = "";
            public int Value { get; init; }
            public override string ToString() => Label;
        }

        /// <summary>
        /// Working copy of the settings: edits land here and reach the runtime only through
        /// `AurkynRuntime.Apply` in `ApplyToRuntime`.
        /// </summary>
        private AurkynSettings _cfg = new();
        private List<AurkynGameInfo> _games = new();
        private List<AurkynDisplay.DisplayOption> _displays = new();
        /// <summary>
        /// Modes of the selected display, shared by the game and desktop resolution combos and by
        /// every `BestForAspect` lookup.
        /// </summary>
        private List<AurkynDisplay.ResOption> _modes = new();
        /// <summary>
        /// Created once and kept across Loaded/Unloaded so the Tick handler is attached only once.
        /// </summary>
        private DispatcherTimer? _timer;
        /// <summary>
        /// True while code sets selections itself; the selection handlers and `RefreshStatus`
        /// return early, so setup cannot write half-built choices back into `_cfg`.
        /// </summary>
        private bool _loading;
        private bool _scanning;
        /// <summary>
        /// Re-entry guard for the async buttons; `RefreshStatus` also uses it to disable the watch
        /// and pause buttons.
        /// </summary>
        private bool _busy;

        public ProductPage()
        {
            InitializeComponent();
            Loaded += Page_Loaded;
            Unloaded += Page_Unloaded;
        }

        /// <summary>
        /// Runs on every Loaded, so showing the page again re-clones the runtime settings and drops
        /// any edits that were never applied.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            AurkynRuntime.Initialize();
            _cfg = AurkynRuntime.Settings.Clone();
            _displays = AurkynDisplay.Devices();
            _games = MergeGames(AurkynGameScanner.LoadCache(), _cfg);

            // The finally clears the flag even if population throws; otherwise every handler and
            // the status refresh would stay muted.
            _loading = true;
            try
            {
                DisplayCombo.ItemsSource = _displays;
                // An empty `DisplayDevice` stands for the primary display, matching how
                // `CollectConfig` and the display handler store it.
                var dev = string.IsNullOrWhiteSpace(_cfg.DisplayDevice) ? PrimaryDevice() : _cfg.DisplayDevice;
                // If the saved device is gone, the first display is used. With no displays the
                // selection is null, and `SelectedDevice` falls back to `PrimaryDevice`.
                DisplayCombo.SelectedItem = _displays.FirstOrDefault(d => d.Device == dev) ?? _displays.FirstOrDefault();
                RefreshModeLists(SelectedDevice());
                PopulateFields();
                RefreshDisplayAudit();
            }
            finally { _loading = false; }

            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(900) };
                _timer.Tick += (_, _) => RefreshStatus();
            }
            _timer.Start();
            // Immediate refresh so the status fields don't wait for the first 900 ms tick.
            RefreshStatus();

            if (!File.Exists(AurkynSettings.ScanCachePath) ||
                (DateTime.Now - File.GetLastWriteTime(AurkynSettings.ScanCachePath)).TotalHours > 24)
            {
                // Started without awaiting; failures inside the scan only change `ScanHint`.
                _ = ScanGamesAsync(silent: true);
            }
        }

        /// <summary>
        /// Stops polling while hidden; the next Loaded restarts the same timer.
        /// </summary>
        private void Page_Unloaded(object sender, RoutedEventArgs e) => _timer?.Stop();

        /// <summary>
        /// Tries, in order: a display whose label starts with the fixed prefix, the native primary
        /// device, then a fixed device name.
        /// </summary>
        private string PrimaryDevice() =>
            _displays.FirstOrDefault(d => d.Label.StartsWith("主屏", StringComparison.Ordinal))?.Device ??
            AurkynNative.PrimaryDevice() ?? @"\\.\DISPLAY1";

        private string SelectedDevice() =>
            (DisplayCombo.SelectedItem as AurkynDisplay.DisplayOption)?.Device ?? PrimaryDevice();

        /// <summary>
        /// Case-insensitive compare against `AurkynDisplay.PrimaryDevice`, which decides whether
        /// the device is stored as empty.
        /// </summary>
        private bool IsPrimary(string dev) =>
            string.Equals(dev, AurkynDisplay.PrimaryDevice(), StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Both the game and desktop combos get the same mode and aspect lists; callers re-select
        /// sizes afterwards for the new device.
        /// </summary>
        private void RefreshModeLists(string dev)
        {
            _modes = AurkynDisplay.Resolutions(dev);
            var aspects = AurkynDisplay.Aspects(_modes);
            GameAspectCombo.ItemsSource = aspects;
            DeskAspectCombo.ItemsSource = aspects;
            GameResCombo.ItemsSource = _modes;
            DeskResCombo.ItemsSource = _modes;
        }

        private void PopulateFields()
        {
            // Game priority: the first entry of the comma-separated `GameExes`, trimmed and
            // matched case-insensitively, then a `SelectedGame` name match, then the first game.
            // Example: `GameExes` "a.exe, b.exe" selects the game whose exe is "a.exe".
            var game = _games.FirstOrDefault(g =>
                          !string.IsNullOrWhiteSpace(_cfg.GameExes) &&
                          g.Exe.Equals(_cfg.GameExes.Split(',')[0].Trim(), StringComparison.OrdinalIgnoreCase)) ??
                      _games.FirstOrDefault(g => g.Name == _cfg.SelectedGame) ??
                      _games.FirstOrDefault();

            GameCombo.ItemsSource = _games;
            GameCombo.SelectedItem = game;
            // A saved exe list is kept whole; only when none is saved does the field take the
            // chosen game's single exe.
            GameExeField.Text = string.IsNullOrWhiteSpace(_cfg.GameExes) ? (game?.Exe ?? "") : _cfg.GameExes;
            // `MergeGames`' three fixed entries alone give a count of three, so three or fewer
            // games show the not-scanned hint.
            ScanHint.Text = _games.Count > 3 ? Localization.T("{0} 个可选", _games.Count) : Localization.T("未扫描");

            DelayCombo.ItemsSource = new[]
            {
                new AurkynOption { Label = "立即", Value = 0 },
                new AurkynOption { Label = "1 秒", Value = 1000 },
                new AurkynOption { Label = "2 秒", Value = 2000 },
                new AurkynOption { Label = "3 秒", Value = 3000 },
                new AurkynOption { Label = "4 秒", Value = 4000 },
                new AurkynOption { Label = "5 秒", Value = 5000 },
                new AurkynOption { Label = "6 秒", Value = 6000 },
                new AurkynOption { Label = "8 秒", Value = 8000 },
                new AurkynOption { Label = "10 秒", Value = 10000 }
            };
            PollCombo.ItemsSource = new[]
            {
                new AurkynOption { Label = "0.5 秒", Value = 500 },
                new AurkynOption { Label = "1 秒", Value = 1000 },
                new AurkynOption { Label = "2 秒", Value = 2000 },
                new AurkynOption { Label = "3 秒", Value = 3000 },
                new AurkynOption { Label = "5 秒", Value = 5000 }
            };

            // The fallbacks 3000 and 2000 match the defaults in `CollectConfig`, so a saved value
            // that isn't offered falls to the same option either way.
            SelectOption(DelayCombo, _cfg.DelayMs, 3000);
            SelectOption(PollCombo, _cfg.PollMs, 2000);
            SelectGameMode(_cfg.GameW, _cfg.GameH, _cfg.GameHz);
            SelectDeskMode(_cfg.DeskW, _cfg.DeskH);
            RefreshModeHint();
        }

        private void SelectOption(ComboBox combo, int value, int fallback)
        {
            // Only `AurkynOption` sequences can be searched; any other source clears the
            // selection.
            if (combo.ItemsSource is not IEnumerable<AurkynOption> items)
            {
                combo.SelectedItem = null;
                return;
            }
            combo.SelectedItem = items.FirstOrDefault(x => x.Value == value) ??
                                 items.FirstOrDefault(x => x.Value == fallback) ??
                                 items.FirstOrDefault();
        }

        /// <summary>
        /// Matches width and height exactly, ignoring Hz. Otherwise it takes the highest mode with
        /// the same ratio key, then the first mode, then syncs the aspect combo and rebuilds the
        /// rates with the saved Hz.
        /// </summary>
        private void SelectGameMode(int w, int h, int hz)
        {
            var exact = _modes.FirstOrDefault(r => r.W == w && r.H == h);
            var selected = exact ??
                           AurkynDisplay.BestForAspect(_modes, AurkynDisplay.RatioKey(w, h), preferHigh: true) ??
                           _modes.FirstOrDefault();
            GameResCombo.SelectedItem = selected;
            if (selected != null) GameAspectCombo.SelectedItem = AurkynDisplay.RatioKey(selected.W, selected.H);
            RefreshGameRates(hz);
        }

        /// <summary>
        /// Same lookup as the game side, but `preferHigh: false`, and there are no refresh rates to
        /// rebuild.
        /// </summary>
        private void SelectDeskMode(int w, int h)
        {
            var exact = _modes.FirstOrDefault(r => r.W == w && r.H == h);
            var selected = exact ??
                           AurkynDisplay.BestForAspect(_modes, AurkynDisplay.RatioKey(w, h), preferHigh: false) ??
                           _modes.FirstOrDefault();
            DeskResCombo.SelectedItem = selected;
            if (selected != null) DeskAspectCombo.SelectedItem = AurkynDisplay.RatioKey(selected.W, selected.H);
        }

        /// <summary>
        /// Option 0 is always follow-system; the rates come from the driver for the selected device
        /// at this size. Example: preferred 144 with rates [60, 120] selects follow-system.
        /// </summary>
        private void RefreshGameRates(int preferred)
        {
            var res = GameResCombo.SelectedItem as AurkynDisplay.ResOption;
            var rates = res == null ? new List<int>() : AurkynDisplay.RefreshRates(SelectedDevice(), res.W, res.H);
            var options = new List<AurkynOption> { new() { Label = "跟随系统", Value = 0 } };
            options.AddRange(rates.Select(r => new AurkynOption { Label = $"{r} Hz", Value = r }));
            GameHzCombo.ItemsSource = options;
            GameHzCombo.SelectedItem = options.FirstOrDefault(o => o.Value == preferred) ??
                                       options.FirstOrDefault(o => o.Value == 0) ??
                                       options.FirstOrDefault();
        }

        /// <summary>
        /// The hint reflects only the game resolution and the mode count of the current display.
        /// </summary>
        private void RefreshModeHint()
        {
            var res = GameResCombo.SelectedItem as AurkynDisplay.ResOption;
            ModeHintText.Text = res == null
                ? Localization.T("未选择")
                : Localization.T("当前显示器真实支持 {0} 种分辨率 · 已选 {1}；刷新率来自该分辨率下的驱动模式。", _modes.Count, res.Label);
        }

        /// <summary>
        /// Picking a game replaces the exe field with that game's single exe, dropping any extra
        /// comma entries typed there.
        /// </summary>
        private void GameCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || GameCombo.SelectedItem is not AurkynGameInfo game) return;
            _cfg.SelectedGame = game.Name;
            GameExeField.Text = game.Exe;
        }

        /// <summary>
        /// A new aspect picks the highest mode of that ratio. `_loading` wraps the assignment so
        /// the resolution handler doesn't write back to the aspect. Rates use the saved
        /// `_cfg.GameHz`, which changes only in `CollectConfig`.
        /// </summary>
        private void GameAspectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || GameAspectCombo.SelectedItem is not string key) return;
            var best = AurkynDisplay.BestForAspect(_modes, key, preferHigh: true);
            if (best == null) return;
            _loading = true;
            GameResCombo.SelectedItem = best;
            _loading = false;
            RefreshGameRates(_cfg.GameHz);
            RefreshModeHint();
        }

        /// <summary>
        /// Syncs the aspect under `_loading`; otherwise the aspect handler would replace the user's
        /// resolution with the best mode for that ratio.
        /// </summary>
        private void GameResCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || GameResCombo.SelectedItem is not AurkynDisplay.ResOption res) return;
            _loading = true;
            GameAspectCombo.SelectedItem = AurkynDisplay.RatioKey(res.W, res.H);
            _loading = false;
            RefreshGameRates(_cfg.GameHz);
            RefreshModeHint();
        }

        private void DisplayCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading) return;
            var dev = SelectedDevice();
            // The primary display is stored as empty, so the setting still means the primary if
            // device names change.
            _cfg.DisplayDevice = IsPrimary(dev) ? "" : dev;
            _loading = true;
            try
            {
                // Reloads the new display's modes and re-fits the saved sizes to them; `_loading`
                // keeps these programmatic selections from firing the handlers.
                RefreshModeLists(dev);
                SelectGameMode(_cfg.GameW, _cfg.GameH, _cfg.GameHz);
                SelectDeskMode(_cfg.DeskW, _cfg.DeskH);
            }
            finally { _loading = false; }
            RefreshModeHint();
            // Called after `_loading` is cleared, because `RefreshStatus` does nothing while it is
            // set.
            RefreshStatus();
        }

        private void DeskAspectCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_loading || DeskAspectCombo.SelectedItem is not string key) return;
            // The desktop side prefers the lowest mode of the ratio, unlike the game side.
            var best = AurkynDisplay.BestForAspect(_modes, key, preferHigh: false);
            if (best == null) return;
            _loading = true;
            DeskResCombo.SelectedItem = best;
            _loading = false;
            RefreshModeHint();
        }

        /// <summary>
        /// Both checks run before any write, so a failed call leaves `_cfg` untouched. Missing
        /// combo choices fall back to 0 Hz, 3000 ms and 2000 ms, and `SelectedGame` is kept when no
        /// game is selected.
        /// </summary>
        private bool CollectConfig(out string? error)
        {
            error = null;
            var game = GameCombo.SelectedItem as AurkynGameInfo;
            var gameRes = GameResCombo.SelectedItem as AurkynDisplay.ResOption;
            var deskRes = DeskResCombo.SelectedItem as AurkynDisplay.ResOption;

            if (string.IsNullOrWhiteSpace(GameExeField.Text))
            {
                error = "请先填写目标进程。";
                return false;
            }
            if (gameRes == null || deskRes == null)
            {
                error = "显示器模式尚未加载完成。";
                return false;
            }

            _cfg.GameW = gameRes.W;
            _cfg.GameH = gameRes.H;
            _cfg.GameHz = (GameHzCombo.SelectedItem as AurkynOption)?.Value ?? 0;
            _cfg.DeskW = deskRes.W;
            _cfg.DeskH = deskRes.H;
            _cfg.DelayMs = (DelayCombo.SelectedItem as AurkynOption)?.Value ?? 3000;
            _cfg.PollMs = (PollCombo.SelectedItem as AurkynOption)?.Value ?? 2000;
            _cfg.GameExes = GameExeField.Text.Trim();
            _cfg.SelectedGame = game?.Name ?? _cfg.SelectedGame;
            var dev = SelectedDevice();
            _cfg.DisplayDevice = IsPrimary(dev) ? "" : dev;
            return true;
        }

        /// <summary>
        /// Returns false, with the reason shown in the run detail, when the form is incomplete or
        /// `AurkynRuntime.Apply` fails.
        /// </summary>
        private bool ApplyToRuntime()
        {
            if (!CollectConfig(out var error))
            {
                SetRunDetail(error);
                return false;
            }
            if (!AurkynRuntime.Apply(_cfg))
            {
                SetRunDetail("配置写入失败，请检查配置目录权限。");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Public entry that applies the form and redraws status, ignoring whether the apply
        /// succeeded.
        /// </summary>
        public void DemoApplyForShot()
        {
            ApplyToRuntime();
            RefreshStatus();
        }

        /// <summary>
        /// `_busy` is cleared before the pause, so the refresh after 250 ms already re-enables the
        /// buttons. `RefreshStatus` rewrites `RunDetailText` on each call, so a message set here
        /// stays only until the next refresh.
        /// </summary>
        private async void Apply_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                if (ApplyToRuntime())
                    SetRunDetail(AurkynRuntime.IsRunning ? "设置已应用，监听线程已按新配置更新。" : "设置已保存，启动巡航后生效。");
            }
            finally { _busy = false; }
            await Task.Delay(250);
            RefreshStatus();
        }

        private async void Watch_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                if (AurkynRuntime.IsRunning)
                {
                    SetRunDetail("正在停止监听并恢复桌面…");
                    // Stopping runs on the thread pool so the UI thread stays free; starting below
                    // runs on the UI thread.
                    var ok = await Task.Run(() => AurkynRuntime.Stop());
                    SetRunDetail(ok ? "内嵌巡航已停止，桌面模式已恢复。" : "停止失败，请查看日志。");
                }
                else
                {
                    // Returning inside the try still clears `_busy` in the finally, but it skips
                    // the delayed status refresh.
                    if (!ApplyToRuntime()) return;
                    var result = AurkynRuntime.Start();
                    SetRunDetail(result switch
                    {
                        AurkynRuntime.StartResult.Started => "内嵌巡航已启动，正在 OBTETEC 进程内监听。",
                        AurkynRuntime.StartResult.AlreadyRunning => "内嵌巡航已在运行。",
                        AurkynRuntime.StartResult.AnotherInstance => "另一个 OBTETEC 实例已占用内嵌引擎。",
                        _ => "启动失败，请查看日志。"
                    });
                }
            }
            finally { _busy = false; }
            await Task.Delay(500);
            RefreshStatus();
        }

        private void Pause_Click(object sender, RoutedEventArgs e)
        {
            if (!AurkynRuntime.IsRunning) return;
            // The state is read before toggling, so the message describes the new state: if it was
            // paused, it reports resumed.
            var paused = AurkynRuntime.Engine.Paused;
            AurkynRuntime.Pause(!paused);
            SetRunDetail(paused ? "监听已恢复。" : "监听已暂停，当前不会切换分辨率。");
            RefreshStatus();
        }

        private async void Restore_Click(object sender, RoutedEventArgs e)
        {
            if (_busy) return;
            _busy = true;
            try
            {
                // Applies the form first, so the restore uses the desktop size currently shown.
                if (!ApplyToRuntime()) return;
                // Pauses only when a game is active; otherwise the engine could switch straight
                // back. The pause is left in place after restoring.
                var pausedForRestore = AurkynRuntime.IsRunning && AurkynRuntime.Engine.GameRunning;
                if (pausedForRestore) AurkynRuntime.Pause(true);
                SetRunDetail(pausedForRestore ? "正在暂停监听并恢复桌面…" : "正在恢复桌面分辨率…");
                var ok = await Task.Run(() => AurkynRuntime.RestoreDesktop());
                SetRunDetail(ok
                    ? (pausedForRestore ? "已恢复桌面；监听已暂停，继续监听后会重新切换。" : "已提交桌面恢复。")
                    : "恢复失败，请查看日志。");
            }
            finally { _busy = false; }
            await Task.Delay(400);
            RefreshStatus();
        }

        /// <summary>
        /// Silent scans still disable the button but keep its caption. An empty result keeps both
        /// the current list and the cache.
        /// </summary>
        private async Task ScanGamesAsync(bool silent)
        {
            if (_scanning) return;
            _scanning = true;
            ScanBtn.IsEnabled = false;
            if (!silent) ScanBtn.Content = Localization.T("扫描中");
            ScanHint.Text = Localization.T("正在扫描");
            try
            {
                var scanned = await Task.Run(() => AurkynGameScanner.Scan());
                if (scanned.Count > 0)
                {
                    AurkynGameScanner.SaveCache(scanned);
                    // The current choice is remembered by exe, so it can be re-selected in the
                    // rebuilt list.
                    var current = (GameCombo.SelectedItem as AurkynGameInfo)?.Exe ??
                                  _cfg.GameExes.Split(',')[0].Trim();
                    _games = MergeGames(scanned, _cfg);
                    _loading = true;
                    // Clearing `ItemsSource` before reassigning makes the combo rebuild from the
                    // new list. `_loading` stops the game handler from overwriting `_cfg` and the
                    // exe field during the re-selection.
                    GameCombo.ItemsSource = null;
                    GameCombo.ItemsSource = _games;
                    GameCombo.SelectedItem = _games.FirstOrDefault(g =>
                        g.Exe.Equals(current, StringComparison.OrdinalIgnoreCase)) ?? _games.FirstOrDefault();
                    _loading = false;
                    ScanHint.Text = Localization.T("{0} 个发现", scanned.Count);
                }
                else ScanHint.Text = Localization.T("未发现新游戏");
            }
            catch { ScanHint.Text = Localization.T("扫描失败"); }
            finally
            {
                _scanning = false;
                ScanBtn.IsEnabled = true;
                ScanBtn.Content = Localization.T("扫描本机");
            }
        }

        private async void Scan_Click(object sender, RoutedEventArgs e) => await ScanGamesAsync(false);

        private void Log_Click(object sender, RoutedEventArgs e)
        {
            AurkynSettings.OpenLog();
            SetRunDetail("已打开内嵌 AURKYN 日志。");
        }

        /// <summary>
        /// Null becomes an empty string before translation; the control check covers calls made
        /// before the visual tree exists.
        /// </summary>
        private void SetRunDetail(string? text)
        {
            if (RunDetailText != null) RunDetailText.Text = Localization.T(text ?? "");
        }

        private void RefreshStatus()
        {
            // Skipped while the code sets selections, so it never reads a device from a
            // half-updated combo.
            if (_loading) return;
            var dev = SelectedDevice();
            AurkynDisplay.Current(dev, out var w, out var h, out var hz);
            CurResText.Text = w > 0 ? $"{w} × {h}" : "—";
            var display = _displays.FirstOrDefault(d => d.Device == dev);
            // The display name is the label text before the first '·'; a missing label falls back
            // to the primary-screen text.
            CurHzText.Text = hz > 0
                ? $"{hz} Hz · {(display?.Label.Split('·').FirstOrDefault()?.Trim() ?? Localization.T("主屏"))}"
                : Localization.T("无法读取当前模式");

            var engine = AurkynRuntime.Engine;
            // The engine may be null, so it counts as running only if `IsRunning` is exactly true.
            var running = engine?.IsRunning == true;
            var accent = (Brush)FindResource("Accent");
            var faint = (Brush)FindResource("InkFaint");
            var danger = (Brush)FindResource("Danger");

            if (running)
            {
                var paused = engine!.Paused;
                var gameRunning = engine.GameRunning;
                AurkynDot.Background = paused ? danger : accent;
                RunDot.Background = paused ? danger : accent;
                // State priority: paused, then game running, then listening.
                AurkynStateText.Text = paused ? Localization.T("已暂停") : gameRunning ? Localization.T("游戏运行中") : Localization.T("监听中");
                AurkynSubText.Text = Localization.T("OBTETEC 进程内 · 独立引擎");
                RunStateText.Text = paused ? Localization.T("内嵌引擎已暂停") : Localization.T("内嵌引擎正在巡航");
                EngineKindChip.Visibility = Visibility.Visible;
                EngineKindText.Text = Localization.T("内嵌");
                WatchBtn.Content = Localization.T("停止巡航");
                WatchBtn.IsEnabled = !_busy;
                PauseBtn.IsEnabled = !_busy;
                PauseBtn.Content = paused ? Localization.T("继续监听") : Localization.T("暂停监听");
                RunDetailText.Text = paused
                    ? Localization.T("监听已暂停；恢复后继续轮询目标进程。")
                    : gameRunning
                        ? Localization.T("已检测到 {0} · {1}", engine!.GameProcName, _cfg.SelectedGame)
                        : Localization.T("监听中 · 等待 {0} 启动", _cfg.SelectedGame);
            }
            else
            {
                AurkynDot.Background = faint;
                RunDot.Background = faint;
                AurkynStateText.Text = Localization.T("引擎未启动");
                AurkynSubText.Text = Localization.T("内嵌线程未启动");
                RunStateText.Text = Localization.T("引擎未启动");
                EngineKindChip.Visibility = Visibility.Collapsed;
                WatchBtn.Content = Localization.T("启动巡航");
                WatchBtn.IsEnabled = !_busy;
                PauseBtn.IsEnabled = false;
                PauseBtn.Content = Localization.T("暂停监听");
                RunDetailText.Text = Localization.T("启动后会在 OBTETEC 进程内监听目标游戏，不启动独立进程。");
            }

            // The last message is shown only while running; the switch count reads 0 when there is
            // no engine.
            LastActionText.Text = running ? CleanLogText(engine!.LastMsg) : Localization.T("暂无记录");
            SwitchCountText.Text = Localization.T("本次运行 {0} 次切换", engine?.SwitchCount ?? 0);
            // Reads five log lines, cleans and translates them, drops any that end up empty, and
            // shows at most the last four.
            var tail = AurkynSettings.ReadLogTail(5);
            LogText.Text = tail.Length == 0
                ? Localization.T("暂无事件")
                : string.Join(Environment.NewLine, tail.Select(x => Localization.T(CleanLogText(x))).Where(x => x.Length > 0).TakeLast(4));
        }

        private void DisplayAudit_Click(object sender, RoutedEventArgs e) => RefreshDisplayAudit();

        private void RefreshDisplayAudit()
        {
            double dpi = 100;
            try
            {
                // `DpiScaleX` 1.25 gives 125; if the lookup throws, 100 is kept.
                dpi = VisualTreeHelper.GetDpi(this).DpiScaleX * 100;
            }
            catch { }

            var report = DisplayAudit.Collect(dpi);
            DisplayResolutionText.Text = report.Width > 0 && report.Height > 0 ? $"{report.Width} × {report.Height}" : "—";
            DisplayRefreshText.Text = report.RefreshHz > 0 ? $"{report.RefreshHz} Hz" : Localization.T("未知");
            DisplayScaleText.Text = report.BitsPerPel > 0 ? $"{report.BitsPerPel}-bit · {report.ScalePercent:0}%" : $"— · {report.ScalePercent:0}%";
            DisplayMonitorText.Text = Localization.T("{0} 台", report.MonitorCount);
            DisplayVerdictText.Text = Localization.T(report.Verdict) + " ·";
            // Maps the report tone to a brush key; any unknown tone uses `InkSoft`.
            DisplayVerdictText.Foreground = (Brush)FindResource(report.Tone switch
            {
                "good" => "Ok",
                "bad" => "Danger",
                "warn" => "Accent2",
                _ => "InkSoft"
            });
            DisplayDetailText.Text = Localization.T(report.Detail);
        }

        private static string CleanLogText(string raw)
        {
            // Removes a leading "digits-digits-digits digits:digits:digits " timestamp, then
            // everything up to the last ']' if text follows it. Example: "[engine] switched"
            // becomes "switched"; "abc]" is kept as it is, because nothing follows the ']'. Null
            // becomes "".
            var text = System.Text.RegularExpressions.Regex.Replace(raw ?? "", @"^\d{4}-\d{2}-\d{2}\s+\d{2}:\d{2}:\d{2}\s+", "");
            var end = text.LastIndexOf(']');
            if (end >= 0 && end < text.Length - 1) text = text[(end + 1)..].Trim();
            return text.Trim();
        }

        /// <summary>
        /// Order decides which entry wins, since duplicates by exe (case-insensitive) are dropped:
        /// the saved game, then custom entries, then scanned games, then three fixed fallbacks.
        /// Entries with an empty exe or name are skipped.
        /// </summary>
        private static List<AurkynGameInfo> MergeGames(IEnumerable<AurkynGameInfo>? scanned, AurkynSettings cfg)
        {
            var list = new List<AurkynGameInfo>();
            void Add(AurkynGameInfo? g)
            {
                if (g == null || string.IsNullOrWhiteSpace(g.Exe) || string.IsNullOrWhiteSpace(g.Name)) return;
                if (list.Any(x => x.Exe.Equals(g.Exe, StringComparison.OrdinalIgnoreCase))) return;
                list.Add(g);
            }

            if (!string.IsNullOrWhiteSpace(cfg.SelectedGame) && !string.IsNullOrWhiteSpace(cfg.GameExes))
                Add(new AurkynGameInfo { Name = cfg.SelectedGame, Exe = cfg.GameExes.Split(',')[0].Trim() });

            // Custom games take the form "exe|name" separated by ';'; an entry with no '|', or
            // starting with '|', is ignored. Example: "a.exe|Alpha;b.exe" adds only Alpha.
            foreach (var item in (cfg.CustomGames ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                var p = item.Trim(); var sep = p.IndexOf('|');
                if (sep > 0) Add(new AurkynGameInfo { Exe = p[..sep].Trim(), Name = p[(sep + 1)..].Trim() });
            }
            foreach (var g in scanned ?? Enumerable.Empty<AurkynGameInfo>()) Add(g);
            Add(new AurkynGameInfo { Name = "三角洲行动", Exe = "deltaforceclient-win64-shipping.exe" });
            Add(new AurkynGameInfo { Name = "无畏契约", Exe = "VALORANT-Win64-Shipping.exe" });
            Add(new AurkynGameInfo { Name = "英雄联盟", Exe = "League of Legends.exe" });
            return list;
        }
    }
}
