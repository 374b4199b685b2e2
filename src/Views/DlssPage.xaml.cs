/*
 * Code-behind for a WPF page that lists locally installed games matched against the NVIDIA
 * driver's game profiles and lets the user edit one game's DLSS and related driver settings.
 * ScanAsync fills _games on a worker thread, and ApplyFilter feeds the filtered list to GameList.
 * Selecting a row calls OpenConfig, which swaps the list for the config view and loads that game's
 * settings through LoadConfigAsync, using a per-exe cache. Every Apply button funnels into
 * RunAsync, which writes through NvApi, reads the config back, refreshes the cache and rebinds the
 * controls. _busy is shared by scanning and writing, so the two never overlap.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;
using static Obtetec.Core.Localization;

namespace Obtetec.Views;

/// <summary>
/// DLSS 配置页：开机 → 本机游戏 → 进一款 → 头部一张 DLSS 状态卡，下面各组设置。
/// 所有读写走 Obtetec.Core.NvApi。
/// </summary>
public partial class DlssPage : UserControl
{
    /// <summary>
    /// Full scan result in display order; ApplyFilter only ever narrows this list, and
    /// PickExe_Click may insert manual entries at the front.
    /// </summary>
    private readonly List<GameRow> _games = new();
    /// <summary>
    /// Keyed by exe file name, case-insensitively. Entries are added on a successful read or write
    /// and dropped only by ReloadConfig_Click.
    /// </summary>
    private readonly Dictionary<string, NvConfig> _configCache = new(StringComparer.OrdinalIgnoreCase);
    private string _driver = "";
    private int _profileCount;
    private bool _suppress;   // 程序化改动筛选/选中时不触发跳转
    /// <summary>
    /// Shared gate for ScanAsync and RunAsync; a second call while one is in flight simply returns.
    /// </summary>
    private bool _busy;
    private bool _loadedOnce; // 切走再切回不重新加载，返回是即时的
    private bool _indicatorInit = true; // 构造时写入 ToggleButton 会误触一次，先挡住
    /// <summary>
    /// Game whose config view is open; async loads and writes compare against it to discard results
    /// for a game the user has already left.
    /// </summary>
    private GameRow? _current;

    public DlssPage()
    {
        InitializeComponent();
        PresetCombo.ItemsSource = PresetOptions;
        SrCombo.ItemsSource = SrOptions;
        AaCombo.ItemsSource = AaOptions;
        TexCombo.ItemsSource = TexOptions;
        PowerCombo.ItemsSource = PowerOptions;
        // Preset index maps to letter as 'A' + index, so index 10 is option Value 11.
        PresetCombo.SelectedIndex = 10; // K = DLSS 4.5
        SrCombo.SelectedIndex = 0;      // 未设置
        AaCombo.SelectedIndex = 3;      // DLAA
        TexCombo.SelectedIndex = 0;
        PowerCombo.SelectedIndex = 0;
        // Setting IsChecked here raises the Toggled event, which _indicatorInit swallows so no
        // driver write happens at construction.
        IndicatorToggle.IsChecked = Indicator.Read();
        _indicatorInit = false;
        // Loaded fires each time the page is shown again, so the scan is limited to the first time
        // while the tier highlight is recomputed every time.
        Loaded += (_, _) =>
        {
            ListView.ScrollToVerticalOffset(0);
            if (!_loadedOnce) _ = ScanAsync();
            MarkTier();
        };
    }

    // 按本机 NVIDIA 显卡的代数高亮对应的档位卡
    private void MarkTier()
    {
        // The GPU query runs off the UI thread, and only the final brush and visibility changes
        // are marshalled back through Dispatcher.Invoke.
        _ = Task.Run(() =>
        {
            string name = "";
            // Any failure listing adapters leaves name empty, which yields tier 0 and no
            // highlight.
            try { name = GpuSpoof.List().Select(a => a.Name ?? "").FirstOrDefault(n => n.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)) ?? ""; }
            catch { }
            // RTX 50 is tested first and the first match wins; e.g. "NVIDIA GeForce RTX 4070"
            // gives 40, so TierCard40 and TierBadge40 are looked up by name.
            int tier = name.Contains("RTX 50", StringComparison.OrdinalIgnoreCase) ? 50
                     : name.Contains("RTX 40", StringComparison.OrdinalIgnoreCase) ? 40
                     : name.Contains("RTX 30", StringComparison.OrdinalIgnoreCase) ? 30
                     : name.Contains("RTX 20", StringComparison.OrdinalIgnoreCase) ? 20 : 0;
            Dispatcher.Invoke(() =>
            {
                if (tier == 0) return;
                if (FindName("TierCard" + tier) is Border card)
                {
                    card.Background = (Brush)FindResource("AccentSoft");
                    card.BorderBrush = (Brush)FindResource("Accent");
                }
                if (FindName("TierBadge" + tier) is Border badge) badge.Visibility = Visibility.Visible;
            });
        });
    }

    /// <summary>调试截图用：等列表扫完自动打开第一款游戏的配置页。</summary>
    public async void OpenFirstForShot()
    {
        // Polls up to 40 times at 200 ms, about 8 seconds, for the scan to populate the list.
        for (int i = 0; i < 40 && GameList.Items.Count == 0; i++) await Task.Delay(200);
        if (GameList.Items.Count == 0) return;
        if (GameList.Items[0] is GameRow row) OpenConfig(row);
    }

    // =====================================================================
    // 游戏列表
    // =====================================================================
    private async Task ScanAsync()
    {
        // Also refused while RunAsync is writing, because both use _busy.
        if (_busy) return;
        _busy = true;
        RefreshBtn.IsEnabled = false;
        GameCountText.Text = "读取中…";
        StageStatus.Text = "正在读取 NVIDIA 驱动里的游戏配置…";
        try
        {
            // The whole lookup runs on a worker thread and reports failure as an error string
            // instead of throwing, so the UI code below runs in every case.
            var (games, driver, error) = await Task.Run(() =>
            {
                try
                {
                    using var api = NvApi.Open(out string err);
                    // When the driver API cannot be opened, an empty list and its error message
                    // flow through to StageStatus.
                    if (api == null) return (new List<GameRow>(), "", err);
                    var profiles = api.EnumGames();                  // 全量档
                    // The profile exe list is handed to GameScan, presumably to help it match
                    // installs against driver profiles.
                    var installed = GameScan.InstalledGames(profiles.Select(p => p.Exe).ToList());

                    // 驱动里的档按「进程名去扩展名」索引；同名多条时优先有自定义设置的用户档
                    var profileByExe = new Dictionary<string, (string Name, string Exe, bool User)>(StringComparer.OrdinalIgnoreCase);
                    foreach (var p in profiles)
                    {
                        // Key is the process name without extension, e.g. "Game.exe" gives "Game";
                        // profiles without a usable exe are skipped.
                        string key = System.IO.Path.GetFileNameWithoutExtension(p.Exe);
                        if (key.Length == 0) continue;
                        // The first profile for a key is kept. It is replaced only when the stored
                        // one is a user profile and the new one is not.
                        if (!profileByExe.TryGetValue(key, out var old) || (old.User && !p.IsUserProfile))
                            profileByExe[key] = (p.Name, p.Exe, p.IsUserProfile);
                    }

                    var list = installed
                        .Select(g =>
                        {
                            // The exe reported by the scan is resolved against the profile list
                            // before the lookup by base name.
                            string exe = NvApi.ResolveGameExe(profiles, g.Exe);
                            string? name = null;
                            bool has = false;
                            if (profileByExe.TryGetValue(System.IO.Path.GetFileNameWithoutExtension(exe), out var prof))
                            {
                                has = true;
                                name = prof.Name;
                                exe = System.IO.Path.GetFileName(prof.Exe); // 档里记的主程序最准
                            }
                            return new GameRow
                            {
                                Display = Localization.GameTitle(g.Title), Exe = exe,
                                Name = has ? name! : g.Title,
                                Installed = true, HasProfile = has,
                            };
                        })
                        .GroupBy(g => g.Exe, StringComparer.OrdinalIgnoreCase) // 同主程序归并（多渠道安装只留一条）
                        .Select(g => g.First())
                        .OrderBy(g => GameScan.Rank(new GameItem { Title = g.Display, Exe = g.Exe }))
                        .ThenBy(g => g.Display)
                        .ToList();
                    // Written on the worker thread but read only after the await, back on the UI
                    // thread.
                    _profileCount = profiles.Count;
                    return (list, api.DriverVersion, "");
                }
                catch (Exception ex) { return (new List<GameRow>(), "", ex.Message); }
            });

            _driver = driver;
            _games.Clear();
            _games.AddRange(games);
            _loadedOnce = true;
            DriverText.Text = driver.Length > 0 ? T("驱动 {0}", driver) : T("驱动不可用");
            GameCountText.Text = games.Count == 0
                ? T("本机 0 个")
                : T("本机 {0} 个 · 驱动共 {1:N0} 个", games.Count, _profileCount);
            ApplyFilter();

            // The error text is shown only when no games were found; with a non-empty list it is
            // dropped.
            StageStatus.Text = games.Count == 0
                ? (error.Length > 0 ? error : T("没在本机找到装过的游戏，可以用「手动添加 exe」指定主程序。"))
                : "";
        }
        finally
        {
            _busy = false;
            // Runs even if the UI updates above throw, so the page is never stuck in busy state.
            RefreshBtn.IsEnabled = true;
        }
    }


    // 「7-ZIP」「Disney+」这类散名贴「.exe」太怪 → 拿掉扩展名；真有路径就取文件名
    private static string PrettyName(string name, string exe)
    {
        string n = (name ?? "").Trim();
        if (n.Length == 0) return exe;
        if (n.Contains('\\') || n.Contains('/') || n.Contains(':'))
        {
            string f = Path.GetFileName(n);
            if (string.IsNullOrWhiteSpace(f)) return exe;
            n = Path.GetFileNameWithoutExtension(f);
        }
        if (n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            n = Path.GetFileNameWithoutExtension(n);
        return n.Length == 0 ? exe : n;
    }

    private void ApplyFilter()
    {
        // The hint placeholder shows only when the box is empty and unfocused.
        string q = SearchBox.Text.Trim();
        SearchHint.Visibility = q.Length == 0 && !SearchBox.IsFocused ? Visibility.Visible : Visibility.Collapsed;
        IEnumerable<GameRow> rows = _games;
        if (q.Length > 0)
            rows = rows.Where(g => g.Display.Contains(q, StringComparison.OrdinalIgnoreCase)
                                || g.Exe.Contains(q, StringComparison.OrdinalIgnoreCase));
        var shown = rows.ToList();
        // Replacing ItemsSource raises SelectionChanged; _suppress keeps Game_Selected from
        // opening a config for that.
        _suppress = true;
        GameList.ItemsSource = shown;
        _suppress = false;
        ListHint.Text = q.Length > 0 ? T("筛选出 {0} 个游戏", shown.Count) : T("本机装着的 {0} 个游戏，点任意一个进入配置", shown.Count);
    }

    private void Search_Changed(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Before the first scan finishes there is nothing to filter, and ScanAsync calls
        // ApplyFilter itself when done.
        if (!_loadedOnce) return;
        ApplyFilter();
    }
    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = ScanAsync();

    /// <summary>没扫到或装在别处的游戏：指定任意 exe 进配置。</summary>
    private void PickExe_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择游戏主程序",
            Filter = "可执行文件 (*.exe)|*.exe",
        };
        if (dlg.ShowDialog() != true) return;
        // Only the file name is kept, so matching against existing rows is by exe name,
        // case-insensitively.
        string exe = System.IO.Path.GetFileName(dlg.FileName);
        var row = _games.FirstOrDefault(g => g.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
        if (row == null)
        {
            // A manual row is put at the top of _games, so it stays at the front of the list
            // across later filtering until the next rescan.
            row = new GameRow { Display = exe, Exe = exe, Name = exe, Installed = true };
            _games.Insert(0, row);
            ApplyFilter();
        }
        // Clearing the search refilters, which guarantees the row is in GameList before it is
        // selected.
        SearchBox.Text = "";
        // Selection is set programmatically under _suppress so OpenConfig is called once,
        // explicitly, below.
        _suppress = true;
        GameList.SelectedItem = row;
        _suppress = false;
        OpenConfig(row);
    }

    private void Game_Selected(object sender, SelectionChangedEventArgs e)
    {
        if (_suppress) return;
        if (GameList.SelectedItem is not GameRow row) return;
        OpenConfig(row);
    }

    private void Indicator_Toggled(object sender, RoutedEventArgs e)
    {
        if (_indicatorInit) return;
        bool on = IndicatorToggle.IsChecked == true;
        // The admin check comes before any write; if it fails, the toggle is flipped back to its
        // previous state.
        if (!Admin.RequireAdmin("开启 DLSS 指示器")) { RevertIndicator(on, "未生效：需要管理员权限"); return; }
        _ = WriteIndicatorAsync(on);
    }

    private async System.Threading.Tasks.Task WriteIndicatorAsync(bool on)
    {
        Say(IndicatorStatus, "正在写入驱动…", null);
        // The driver write runs on a worker thread. A failure reverts the toggle and shows the
        // error.
        var (ok, error) = await Task.Run(() => Indicator.Write(on));
        if (!ok) { RevertIndicator(on, "未生效：" + error); return; }
        Say(IndicatorStatus, on ? "已开启 · 进游戏看左下角是否有 DLSS 标识" : "已关闭", true);
    }

    private void RevertIndicator(bool wasOn, string message)
    {
        // Raising the guard keeps the programmatic uncheck from re-entering Indicator_Toggled and
        // writing again.
        _indicatorInit = true;
        IndicatorToggle.IsChecked = !wasOn;
        _indicatorInit = false;
        Say(IndicatorStatus, message, false);
    }

    // =====================================================================
    // 单游戏配置
    // =====================================================================
    private async void OpenConfig(GameRow row)
    {
        if (row == null) return;
        // Set before the async load so LoadConfigAsync can tell whether the user moved on.
        _current = row;
        ListView.Visibility = Visibility.Collapsed;
        ConfigView.Visibility = Visibility.Visible;
        GameName.Text = row.Display;
        GameExe.Text = row.Exe;
        ConfigState.Text = "读取中…";
        // Controls stay disabled until a config has been bound, so no Apply can run against stale
        // values.
        SetControlsEnabled(false);
        _suppress = true;
        // Clearing the selection lets a later click on the same row raise SelectionChanged again.
        GameList.SelectedItem = null; // 回列表时不自动选中
        _suppress = false;

        await LoadConfigAsync(row);
    }

    private async System.Threading.Tasks.Task LoadConfigAsync(GameRow row)
    {
        // 按进程缓存，重开时即时出
        NvConfig? cfg = null;
        string error = "";
        // A cache hit completes synchronously, so no stale-game check is needed on that path.
        if (_configCache.TryGetValue(row.Exe, out var hit)) cfg = hit;
        else
        {
            (cfg, error) = await Task.Run(() =>
            {
                try
                {
                    using var api = NvApi.Open(out string err);
                    if (api == null) return ((NvConfig?)null, err);
                    return (api.GetConfig(row.Exe), "");
                }
                catch (Exception ex) { return ((NvConfig?)null, ex.Message); }
            });
            // Failed reads are not cached, so reopening the game retries the driver. A read that
            // finishes late still fills the cache for next time.
            if (cfg != null) _configCache[row.Exe] = cfg;
            if (_current != row) return; // 读取期间已切到别的游戏
        }

        if (cfg == null)
        {
            ConfigState.Text = "读取失败";
            ConfigStatus.Text = error.Length > 0 ? error : "NVIDIA 驱动不可用。";
            SetControlsEnabled(false);
            return;
        }

        BindConfig(cfg);
        SetControlsEnabled(true);
        // After a load this text replaces the summary line that BindConfig just built. After a
        // write, RunAsync leaves the summary in place.
        ConfigState.Text = cfg.Found ? "已读到该游戏的驱动配置" : "该游戏还没有配置档，首次应用时自动创建";
        ConfigStatus.Text = "";
    }

    private void SetControlsEnabled(bool on)
    {
        PresetCombo.IsEnabled = on;
        PresetToggle.IsEnabled = on;
        SrCombo.IsEnabled = on;
        AaCombo.IsEnabled = on;
        TexCombo.IsEnabled = on;
        PowerCombo.IsEnabled = on;
    }

    private void BindConfig(NvConfig cfg)
    {
        // The override toggle is on only when SrOverride is exactly 1.
        PresetToggle.IsChecked = cfg.SrOverride == 1;
        // With no preset in the config the combo keeps whatever letter it showed before. Otherwise
        // the letter maps to an index, e.g. 'K' - 'A' = 10.
        if (!string.IsNullOrEmpty(cfg.Preset))
            PresetCombo.SelectedIndex = cfg.Preset[0] - 'A';
        SelectByValue(SrCombo, cfg.SrMode);
        SelectByValue(AaCombo, cfg.AaTransparency);
        SelectByValue(TexCombo, cfg.TextureFilter);
        SelectByValue(PowerCombo, cfg.PowerMode);
        BuildChips(cfg);
    }

    private void BuildChips(NvConfig cfg)
    {
        // Values absent from the option tables show as "—" via LabelOf.
        string line = $"预设 {(string.IsNullOrEmpty(cfg.Preset) ? "—" : cfg.Preset)}"
                    + $" · 超分 {ShortLabel(LabelOf(SrOptions, cfg.SrMode))}"
                    + $" · 抗锯齿 {ShortLabel(LabelOf(AaOptions, cfg.AaTransparency))}"
                    + $" · 纹理 {ShortLabel(LabelOf(TexOptions, cfg.TextureFilter))}"
                    + $" · 电源 {ShortLabel(LabelOf(PowerOptions, cfg.PowerMode))}";
        ConfigState.Text = cfg.Found ? line : line + " · 尚未配置";
    }

    private static string ShortLabel(string label)
    {
        // Cuts at the full-width parenthesis, e.g. "DLAA（最高质量）" becomes "DLAA". A label starting
        // with one is kept whole because paren must be above 0.
        int paren = label.IndexOf('（');
        return paren > 0 ? label[..paren] : label;
    }

    private static void SelectByValue(ComboBox combo, int value)
    {
        var option = (combo.ItemsSource as IEnumerable<OptionItem>)?.FirstOrDefault(o => o.Value == value);
        // No matching value clears the selection with index -1. This differs from the -1 option
        // Value, which is a real entry meaning not set.
        if (option != null) combo.SelectedItem = option;
        else combo.SelectedIndex = -1;
    }

    private static string LabelOf(OptionItem[] options, int value)
        => options.FirstOrDefault(o => o.Value == value)?.Label ?? "—";

    private void BackToList_Click(object sender, RoutedEventArgs e)
    {
        ConfigView.Visibility = Visibility.Collapsed;
        // _current is left set, so ReloadConfig and Apply still target the last opened game.
        ListView.Visibility = Visibility.Visible; // 筛选状态和滚动位置原样保留
    }

    private void ReloadConfig_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null) return;
        // Dropping only this entry forces the next load to hit the driver. LoadConfigAsync then
        // re-caches the fresh result.
        _configCache.Remove(_current.Exe); // 这一个点刷新才回源，切游戏仍走缓存
        ConfigState.Text = "读取中…";
        _ = LoadConfigAsync(_current);
    }

    // =====================================================================
    // 写入（统一走 RunAsync）
    // =====================================================================
    private static readonly OptionItem[] PresetOptions = "ABCDEFGHIJKLMNO".Select((c, i) => new OptionItem { Label = $"{c} 模型", Value = i + 1 }).ToArray();
    private static readonly OptionItem[] SrOptions =
    {
        new() { Label = "不设置（游戏默认）", Value = -1 },
        new() { Label = "游戏控制", Value = 3 },
        new() { Label = "DLAA（最高质量）", Value = 4 },
        new() { Label = "质量", Value = 2 },
        new() { Label = "平衡", Value = 1 },
        new() { Label = "性能", Value = 0 },
        new() { Label = "超级性能", Value = 5 },
        new() { Label = "自定义比例", Value = 6 },
    };
    private static readonly OptionItem[] AaOptions =
    {
        new() { Label = "未设置（跟随驱动）", Value = -1 },
        new() { Label = "关闭", Value = 0 },
        new() { Label = "多重采样", Value = 1 },
        new() { Label = "2x 超级采样", Value = 3 },
        new() { Label = "4x 超级采样", Value = 4 },
        new() { Label = "8x 超级采样", Value = 5 },
    };
    private static readonly OptionItem[] TexOptions =
    {
        new() { Label = "未设置（跟随驱动）", Value = -1 },
        new() { Label = "质量（默认）", Value = 0 },
        new() { Label = "性能", Value = 10 },
        new() { Label = "高性能", Value = 20 },
        new() { Label = "高质量", Value = unchecked((int)0xFFFFFFF6) }, // -10
    };
    private static readonly OptionItem[] PowerOptions =
    {
        new() { Label = "未设置（跟随驱动）", Value = -1 },
        new() { Label = "正常", Value = 5 },
        new() { Label = "最高性能优先", Value = 1 },
    };

    private void Say(TextBlock? sink, string text, bool? ok)
    {
        if (sink == null) return;
        sink.Text = text ?? "";
        sink.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        // ok null means in progress and uses the neutral brush. true and false pick the success
        // and danger brushes.
        sink.Foreground = (Brush)FindResource(ok == true ? "Ok" : ok == false ? "Danger" : "InkFaint");
    }

    /// <summary>所有「应用」钮走这里：读 → 改 → 读回核对。</summary>
    private async System.Threading.Tasks.Task RunAsync(Func<NvApi, GameRow, (bool Ok, string Detail)> work, TextBlock? sink, string action)
    {
        // The row is captured once. A write started for one game still targets it even if the user
        // opens another game meanwhile.
        var row = _current;
        if (row == null) { Say(sink, "先在列表里选一个游戏", false); return; }
        // The busy check precedes the admin prompt, so overlapping clicks never trigger an
        // elevation request.
        if (_busy) return;
        if (!Admin.RequireAdmin("修改 DLSS 配置")) { Say(sink, "未生效：需要管理员权限", false); return; }

        _busy = true;
        Say(sink, "正在写入驱动…", null);
        SetControlsEnabled(false);
        try
        {
            // work runs on the worker thread, so callers read every control value on the UI thread
            // beforehand and only capture the results.
            var (ok, error, cfg) = await Task.Run(() =>
            {
                try
                {
                    using var api = NvApi.Open(out string err);
                    if (api == null) return (false, err, (NvConfig?)null);
                    var (good, detail) = work(api, row);
                    if (!good) return (false, detail, (NvConfig?)null);
                    // The read-back after a successful write is what gets cached and bound, so the
                    // UI reflects what the driver now holds, not what was requested.
                    var after = api.GetConfig(row.Exe);
                    return (true, detail, after);
                }
                catch (Exception ex) { return (false, ex.Message, (NvConfig?)null); }
            });

            if (ok)
            {
                Say(sink, action + " · 已写入驱动（NVIDIA App 仍显示默认时，切换页面或重开 App）", true);
                if (cfg != null)
                {
                    _configCache[row.Exe] = cfg; // 缓存与驱动保持一致，不必回源
                    // The cache is always updated; the controls are rebound only if the same game
                    // is still open.
                    if (_current == row) BindConfig(cfg);
                }
            }
            else Say(sink, action + " · 未生效：" + error, false);
        }
        finally
        {
            _busy = false;
            // Re-enables controls even if the config view now shows a game whose load failed.
            SetControlsEnabled(true);
        }
    }

    private void ApplyPreset_Click(object sender, RoutedEventArgs e)
    {
        var option = PresetCombo.SelectedItem as OptionItem;
        // Value maps back to a letter as 'A' + Value - 1, e.g. 11 gives 'K'. "K" is used when
        // nothing is selected.
        string letter = option != null ? ((char)('A' + (int)option.Value - 1)).ToString() : "K";
        bool enabled = PresetToggle.IsChecked == true;
        _ = RunAsync((api, row) =>
        {
            if (!api.ApplyPreset(row.Exe, enabled, letter)) return (false, api.LastError);
            return (true, (enabled ? letter : "off") + (api.LastNote.Length > 0 ? "（" + api.LastNote + "）" : ""));
        }, PresetStatus, enabled ? "DLSS 预设锁定 " + letter + " 模型" : "已关闭预设覆盖");
    }

    private void ApplySr_Click(object sender, RoutedEventArgs e)
    {
        if (SrCombo.SelectedItem is not OptionItem option) return;
        int mode = (int)option.Value;
        // The slider value is rounded and sent along for every mode; the detail and action texts
        // mention it only for mode 6.
        int ratio = (int)Math.Round(RatioSlider.Value);
        _ = RunAsync((api, row) => api.ApplySrMode(row.Exe, mode, ratio)
            ? (true, mode == 6 ? ratio.ToString() : option.Label)
            : (false, api.LastError), SrStatus,
            mode == 6 ? "自定义渲染比例 " + ratio + "%" : "超分模式 " + option.Label);
    }

    private void SrCombo_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (CustomRatioRow == null) return; // 控件树未构建完，不操作
        // Only Value 6 reveals the custom ratio row, and the label is refreshed at that moment
        // because Ratio_Changed fires only on slider moves.
        bool custom = SrCombo.SelectedItem is OptionItem o && o.Value == 6;
        CustomRatioRow.Visibility = custom ? Visibility.Visible : Visibility.Collapsed;
        if (custom) RatioText.Text = ((int)Math.Round(RatioSlider.Value)) + "%";
    }

    private void Ratio_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (RatioText != null) RatioText.Text = (int)Math.Round(e.NewValue) + "%";
    }

    private void ApplyAa_Click(object sender, RoutedEventArgs e)
    {
        if (AaCombo.SelectedItem is not OptionItem option) return;
        _ = RunAsync((api, row) => api.ApplyAaTransparency(row.Exe, (int)option.Value)
            ? (true, option.Label)
            : (false, api.LastError), AaStatus,
            "透明抗锯齿 " + option.Label);
    }

    private void ApplyTex_Click(object sender, RoutedEventArgs e)
    {
        if (TexCombo.SelectedItem is not OptionItem option) return;
        // Casting to uint keeps the bit pattern, so the -1 not-set value becomes 0xFFFFFFFF. The
        // negative high-quality value is likewise passed through unchanged.
        _ = RunAsync((api, row) => api.ApplySetting(row.Exe, NvIds.TextureFilterQuality, (uint)option.Value)
            ? (true, option.Label) : (false, api.LastError), TexStatus,
            "纹理过滤 " + option.Label);
    }

    private void ApplyPower_Click(object sender, RoutedEventArgs e)
    {
        if (PowerCombo.SelectedItem is not OptionItem option) return;
        // Uses the same generic setting write as texture filtering, with the same uint conversion
        // of -1.
        _ = RunAsync((api, row) => api.ApplySetting(row.Exe, NvIds.PowerManagement, (uint)option.Value)
            ? (true, option.Label) : (false, api.LastError), PowerStatus,
            "电源模式 " + option.Label);
    }
}
