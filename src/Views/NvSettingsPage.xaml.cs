/*
 * Builds a page that reads and writes per-game NVIDIA driver profile fields for ten options. On
 * load, Collect runs on a worker thread and gathers NVAPI availability, the driver version, the
 * GPU name and a deduplicated list of installed games. LoadAsync then picks a game, and
 * LoadGameAsync probes every id in AllIds and binds the results to combo boxes. Each Apply handler
 * builds (id, value) pairs, where a null value stands for the driver-default choice, and
 * ApplyAsync writes them through NvApi and rereads the states. The shared flags _busy and
 * _suppress stop overlapping operations and programmatic selection changes from starting reads or
 * writes, and _locked mirrors NvDb's read-only state, which blocks every write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class NvSettingsPage : UserControl
{
    // 各向异性的特殊值：应用程序控制
    private const long AnisoAppControl = 100;

    /// <summary>
    /// _busy guards LoadAsync, ApplyAsync and SetLockAsync against each other. _loadedOnce stops
    /// the Loaded event from rescanning. _failedLoad lets Game_Changed reload the same exe after a
    /// failed probe.
    /// </summary>
    bool _busy, _loadedOnce, _failedLoad;
    /// <summary>
    /// Mirrors NvDb.IsLocked(). It is reread after loading and after every lock change rather than
    /// taken from the result of SetLocked.
    /// </summary>
    bool _locked;
    /// <summary>
    /// Set only by LoadAsync from the environment scan. SetFieldsEnabled never enables editing
    /// while it is false.
    /// </summary>
    bool _nvapiOk;
    /// <summary>
    /// Separate from _busy, so a driver refresh can run while a game load or a write is in
    /// progress.
    /// </summary>
    bool _driverBusy;
    /// <summary>
    /// Starts true so that ApplyAsync and Game_Changed ignore events until the first game has been
    /// bound. It is raised around every programmatic SelectedItem change and every field rebind.
    /// </summary>
    bool _suppress = true;
    /// <summary>
    /// Rows shown in GameCombo. PickExe_Click can append to this list in place, after which the
    /// ItemsSource is reset to refresh the combo.
    /// </summary>
    List<GameRow> _games = new();
    /// <summary>
    /// Exe file name that all probes and writes target. An empty string means no game is selected,
    /// and ApplyAsync refuses to write.
    /// </summary>
    string _exe = "";

    /// <summary>
    /// In every option table, -1 is the driver-default choice: Pick turns it into null, which the
    /// Apply handlers pass as the value for the field.
    /// </summary>
    private static readonly OptionItem[] SysmemOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "偏好不使用共享内存", Value = 1 },
        new() { Label = "偏好使用共享内存", Value = 2 },
    ];

    /// <summary>
    /// Values are shown exactly as listed. BindField falls back to a hex label when the driver
    /// holds a value that is not in the table.
    /// </summary>
    private static readonly OptionItem[] PowerOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "自适应", Value = 0 },
        new() { Label = "最高性能优先", Value = 1 },
        new() { Label = "最佳能效", Value = 5 },
    ];

    /// <summary>
    /// AnisoAppControl is a page-only sentinel and is never written as a level. ApplyAniso_Click
    /// turns it into AnisoMode = 0, and BindAniso maps mode 0 back to it.
    /// </summary>
    private static readonly OptionItem[] AnisoOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "应用程序控制", Value = AnisoAppControl },
        new() { Label = "关闭", Value = 0 },
        new() { Label = "2x", Value = 2 },
        new() { Label = "4x", Value = 4 },
        new() { Label = "8x", Value = 8 },
        new() { Label = "16x", Value = 16 },
    ];

    /// <summary>
    /// Bound to AnisoFilterOptimization through the generic BindField path.
    /// </summary>
    private static readonly OptionItem[] AnisoOptOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "开启", Value = 1 },
        new() { Label = "关闭", Value = 0 },
    ];

    /// <summary>
    /// The order of entries here only sets the display order. Matching is always done by Value,
    /// never by position.
    /// </summary>
    private static readonly OptionItem[] MonitorOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "允许 G-SYNC", Value = 0 },
        new() { Label = "固定刷新率", Value = 4 },
        new() { Label = "ULMB（超低动态模糊）", Value = 3 },
        new() { Label = "强制关闭", Value = 1 },
    ];

    /// <summary>
    /// Used for RbarEnableV1, which is the only field bound with showPredefinedValue, so a
    /// driver-predefined value still shows its label in grey.
    /// </summary>
    private static readonly OptionItem[] RbarOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "开启", Value = 1 },
        new() { Label = "关闭", Value = 0 },
    ];

    /// <summary>
    /// Used for RbarEnableV2. Choosing 2 also writes RbarEnableV1 in ApplyRbar2_Click.
    /// </summary>
    private static readonly OptionItem[] RbarV2Options =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "关闭", Value = 0 },
        new() { Label = "自动", Value = 1 },
        new() { Label = "开启", Value = 2 },
    ];

    /// <summary>
    /// The labels are the raw hex values. ApplyRbarOpt_Click builds its own label with an X8 format
    /// instead of looking one up here.
    /// </summary>
    private static readonly OptionItem[] RbarOptOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "0x00000001", Value = 0x1 },
        new() { Label = "0x00000000", Value = 0x0 },
    ];

    /// <summary>
    /// Level 2 has no field of its own. It is the combination of MaxPrerenderedFrames = 1 and a
    /// user-set nonzero LowLatencyMode.
    /// </summary>
    private static readonly OptionItem[] LatencyOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "关闭（允许排队）", Value = 0 },
        new() { Label = "开启（限 1 帧）", Value = 1 },
        new() { Label = "超高（限 1 帧 + 私有位）", Value = 2 },
    ];

    /// <summary>
    /// Values are in MB, so 5 GB is 5 * 1024 = 5120. The unlimited entry holds 0xFFFFFFFF, which
    /// stays non-negative as a long, so Pick casts it to the same uint.
    /// </summary>
    private static readonly OptionItem[] ShaderOptions =
    [
        new() { Label = "跟随驱动默认", Value = -1 },
        new() { Label = "关闭", Value = 0 },
        new() { Label = "128 MB", Value = 128 },
        new() { Label = "256 MB", Value = 256 },
        new() { Label = "512 MB", Value = 512 },
        new() { Label = "1 GB", Value = 1024 },
        new() { Label = "5 GB", Value = 5 * 1024 },
        new() { Label = "10 GB", Value = 10 * 1024 },
        new() { Label = "无限制", Value = 0xFFFFFFFF },
    ];

    // 要读的字段全集：每次进页面或切游戏时一次读完
    private static readonly uint[] AllIds =
        [NvIds.CudaSysmemFallback, NvIds.PowerManagement, NvIds.AnisoLevel, NvIds.AnisoMode, NvIds.AnisoFilterOptimization,
         NvIds.MonitorTechnology, NvIds.RbarEnableV1, NvIds.RbarOptions, NvIds.RbarEnableV2, NvIds.LowLatencyMode, NvIds.MaxPrerenderedFrames, NvIds.ShaderCacheSize];

    /// <summary>
    /// Result of the background scan. Collect fills it off the UI thread, and LoadAsync copies it
    /// into the page fields. Error keeps only the first failure message recorded.
    /// </summary>
    private sealed class EnvInfo
    {
        public bool NvapiOk;
        public List<GameRow> Games = new();
        public string RunningExe = "";
        public string Gpu = "";
        public string Driver = "";
        public string Error = "";
    }

    /// <summary>
    /// Each combo gets its own static table as ItemsSource. SelectByValue relies on this, because
    /// it turns a table index straight into SelectedIndex.
    /// </summary>
    public NvSettingsPage()
    {
        InitializeComponent();

        SysmemCombo.ItemsSource = SysmemOptions;
        PwrCombo.ItemsSource = PowerOptions;
        AnisoCombo.ItemsSource = AnisoOptions;
        AnisoOptCombo.ItemsSource = AnisoOptOptions;
        MonitorCombo.ItemsSource = MonitorOptions;
        Rbar1Combo.ItemsSource = RbarOptions;
        Rbar2Combo.ItemsSource = RbarV2Options;
        RbarOptCombo.ItemsSource = RbarOptOptions;
        LatencyCombo.ItemsSource = LatencyOptions;
        ShaderCombo.ItemsSource = ShaderOptions;

        _locked = NvDb.IsLocked();
        ApplyLockState();

        // Loaded can fire again whenever the control is re-added to the visual tree. _loadedOnce
        // keeps that from rescanning, and only Refresh_Click clears it.
        Loaded += (_, _) =>
        {
            if (!_loadedOnce) _ = LoadAsync();
        };
    }

    // ───────────── 探测 ─────────────

    // 默认列表只列「本机装了且名字能认出是游戏」的
    private static EnvInfo Collect()
    {
        // Both lists stay null when NVAPI is unavailable or EnumGames throws. The game scan then
        // gets null and works from install folders alone.
        var env = new EnvInfo();
        List<string>? installedExes = null;
        List<NvGameEntry>? profiles = null;

        try
        {
            using var api = NvApi.Open(out var why);
            env.NvapiOk = api != null;
            if (api is { })
            {
                env.Driver = api.DriverVersion;
                try
                {
                    profiles = api.EnumGames();
                    // The exe names from driver profiles are handed to GameScan. The full profiles
                    // are kept to match names and flag HasProfile.
                    installedExes = profiles.Select(g => g.Exe).ToList();
                }
                catch { /* 退回只看安装目录 */ }
            }
            else if (env.Error.Length == 0) env.Error = why;
        }
        catch (Exception ex)
        {
            env.NvapiOk = false;
            if (env.Error.Length == 0) env.Error = ex.Message;
        }

        try
        {
            // Rows are filtered by GameFilter and mapped to a resolved exe. They are then grouped
            // by exe, case-insensitively, keeping the first row, so two titles resolving to one
            // exe appear once.
            env.Games = GameScan.InstalledGames(installedExes)
                .Where(g => GameFilter.IsGame(g.Title, g.Exe))
                .Select(g =>
                {
                    var exe = NvApi.ResolveGameExe(profiles, g.Exe);
                    // Profiles are matched on file name only, ignoring case. A matched profile
                    // supplies Name, and otherwise the installed title is used.
                    var profile = profiles?.FirstOrDefault(p =>
                        string.Equals(Path.GetFileName(p.Exe), exe,
                            StringComparison.OrdinalIgnoreCase));
                    return new GameRow
                    {
                        Display = Localization.GameTitle(g.Title),
                        Exe = exe,
                        Name = profile?.Name ?? g.Title,
                        Installed = true,
                        HasProfile = profile != null,
                    };
                })
                .GroupBy(g => g.Exe, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .ToList();

            // The running game is detected only among the listed games. An empty string means none
            // is running.
            env.RunningExe = FindRunning(env.Games);
        }
        catch (Exception ex) { if (env.Error.Length == 0) env.Error = ex.Message; }

        // 显卡型号单独读取，NVAPI 不可用时也能显示
        try
        {
            // Takes the first adapter whose name contains NVIDIA. It stays empty if there is none
            // or the call throws.
            env.Gpu = GpuSpoof.List().Select(a => a.Name ?? "")
                                     .FirstOrDefault(n => n.Contains("NVIDIA",
                                         StringComparison.OrdinalIgnoreCase)) ?? "";
        }
        catch { /* 读不到就不显示 */ }

        return env;
    }

    /// <summary>
    /// Returns the first listed game whose exe base name equals a running process name. It also
    /// matches when the base name starts with a process name of at least six characters: "eldenr"
    /// would match "eldenring.exe", but "game" would not. Any failure yields an empty string.
    /// </summary>
    static string FindRunning(List<GameRow> games)
    {
        try
        {
            var procNames = Process.GetProcesses().Select(p => p.ProcessName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            foreach (var g in games)
            {
                var baseName = Path.GetFileNameWithoutExtension(g.Exe);
                if (baseName.Length == 0) continue;
                if (procNames.Contains(baseName)
                    || procNames.Any(n => n.Length >= 6
                        && baseName.StartsWith(n, StringComparison.OrdinalIgnoreCase)))
                    return g.Exe;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// IsNvidia is true when the GPU name mentions NVIDIA. It is also true when no name was read
    /// but NVAPI opened, so a missing adapter name does not hide driver details.
    /// </summary>
    private static ShaderInfo BuildDriverInfo(EnvInfo env) => new()
    {
        CurrentGpu = env.Gpu,
        DriverVersion = env.Driver,
        IsNvidia = env.Gpu.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
                   || (env.Gpu.Length == 0 && env.NvapiOk),
    };

    // 显示的是当前 GPU/驱动，NVAPI 读取动作本身仍由后台任务完成。
    private void RenderDriver(ShaderInfo info)
    {
        // The badge, hint and health level come from ShaderMaintenance.DriverReport. This method
        // only maps them onto the controls.
        var drv = ShaderMaintenance.DriverReport(info);
        // A blank version shows "未读取" on an NVIDIA system and a dash otherwise.
        DrvVersionText.Text = string.IsNullOrWhiteSpace(info.DriverVersion)
            ? (info.IsNvidia ? "未读取" : "—")
            : info.DriverVersion;
        DrvBadgeText.Text = drv.Badge;
        DrvHintText.Text = drv.Detail;

        var tone = DriverBrush(drv.Level);
        DrvDot.Background = tone;
        DrvBadgeText.Foreground = tone;
    }

    /// <summary>
    /// Maps the report level to a theme brush. Any level not listed falls back to the faint ink
    /// brush.
    /// </summary>
    private System.Windows.Media.Brush DriverBrush(ShaderHealthLevel level) => level switch
    {
        ShaderHealthLevel.Normal => (System.Windows.Media.Brush)FindResource("Ok"),
        ShaderHealthLevel.Warning => (System.Windows.Media.Brush)FindResource("Accent"),
        ShaderHealthLevel.Abnormal => (System.Windows.Media.Brush)FindResource("Danger"),
        _ => (System.Windows.Media.Brush)FindResource("InkFaint"),
    };

    // 只读驱动版本，不写任何 NVIDIA 设置；独立保护，避免连点触发并发读取。
    private async void DriverRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Shows a reading state before the await so the user sees progress. The finally block
        // re-enables the button even if ScanDriver throws.
        if (_driverBusy) return;
        _driverBusy = true;
        DrvRefreshBtn.IsEnabled = false;
        DrvVersionText.Text = "读取中…";
        DrvBadgeText.Text = "读取中";
        DrvBadgeText.Foreground = (System.Windows.Media.Brush)FindResource("InkFaint");
        DrvDot.Background = (System.Windows.Media.Brush)FindResource("LineStrong");
        DrvHintText.Text = "正在读取当前 NVIDIA 驱动…";

        try
        {
            // ScanDriver runs on a worker thread, and RenderDriver runs back on the UI thread
            // after the await.
            var info = await Task.Run(ShaderMaintenance.ScanDriver);
            RenderDriver(info);
        }
        catch (Exception ex)
        {
            DrvVersionText.Text = "—";
            DrvBadgeText.Text = "读取失败";
            DrvBadgeText.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
            DrvDot.Background = (System.Windows.Media.Brush)FindResource("Danger");
            DrvHintText.Text = ex.Message;
        }
        finally
        {
            _driverBusy = false;
            DrvRefreshBtn.IsEnabled = true;
        }
    }

    private async Task LoadAsync()
    {
        // Returns at once while another load, write or lock change holds _busy. Every exit path
        // below clears it again.
        if (_busy) return;
        _busy = true;
        TargetName.Text = "检测中…";
        TargetExe.Text = "";
        HeaderState.Text = "正在读取驱动环境…";
        Say("正在读取驱动环境…");

        EnvInfo env;
        // An exception in the scan becomes an EnvInfo with only Error set, which leads to the
        // empty-list path.
        try { env = await Task.Run(Collect); }
        catch (Exception ex) { env = new() { Error = ex.Message }; }

        _nvapiOk = env.NvapiOk;
        _games = env.Games;
        _locked = NvDb.IsLocked();

        GpuText.Text = string.IsNullOrWhiteSpace(env.Gpu) ? "原型号未能确认" : env.Gpu;
        NvapiDot.Background = (System.Windows.Media.Brush)FindResource(env.NvapiOk ? "Ok" : "Danger");
        NvapiText.Text = env.NvapiOk ? "可用" : "不可用";
        RenderDriver(BuildDriverInfo(env));
        ApplyLockState();

        // Clearing ItemsSource first forces the combo to rebuild even when the same list instance
        // is assigned again.
        GameCombo.ItemsSource = null;
        GameCombo.ItemsSource = _games;
        GameCombo.IsEnabled = _games.Count > 0;

        // With no games, the page stays disabled until the user picks an exe. _suppress is left
        // true here, which also keeps Apply clicks ignored.
        if (_games.Count == 0)
        {
            EmptyPanel.Visibility = System.Windows.Visibility.Visible;
            TargetName.Text = "没找到已安装的游戏";
            TargetExe.Text = "";
            HeaderState.Text = "点右上角「选 exe」指定游戏主程序，装好游戏后点「刷新」会自动出现";
            _exe = "";
            _failedLoad = true;
            SetFieldsEnabled(false);
            Say("", null);
            _loadedOnce = true;
            _busy = false;
            return;
        }
        EmptyPanel.Visibility = System.Windows.Visibility.Collapsed;

        // 优先选环境变量指定的，其次是正在运行的游戏
        var forcedExe = Environment.GetEnvironmentVariable("OBTETEC_NV_EXE");
        // Choice order is the OBTETEC_NV_EXE variable, then the running game, then the first row.
        // The variable is matched by suffix, so "game.exe" also picks "mygame.exe".
        var selected = (!string.IsNullOrWhiteSpace(forcedExe)
                ? _games.FirstOrDefault(g => g.Exe.EndsWith(forcedExe, StringComparison.OrdinalIgnoreCase))
                : null)
            ?? _games.FirstOrDefault(g => g.Exe.Equals(env.RunningExe, StringComparison.OrdinalIgnoreCase))
            ?? _games[0];
        // Raising _suppress keeps Game_Changed from starting a second probe. LoadGameAsync below
        // loads the chosen game directly.
        _suppress = true;
        GameCombo.SelectedItem = selected;
        _suppress = false;

        TargetName.Text = selected.Display;
        // The running marker is added whenever any game is running, even if the selected one came
        // from the variable or the first row.
        TargetExe.Text = selected.Exe + (env.RunningExe.Length > 0 ? " · 运行中" : "");
        _loadedOnce = true;
        // _busy is cleared before the probe, because LoadGameAsync does not use the _busy guard.
        _busy = false;

        // envError is forwarded only to explain a failed probe that gives no message of its own.
        await LoadGameAsync(selected.Exe, env.Error);
    }

    private async Task LoadGameAsync(string exe, string envError = "")
    {
        _exe = exe;
        // The title is taken from the list when the exe is known. An exe that is not listed keeps
        // the current TargetName.
        var existing = _games.FirstOrDefault(g => g.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
        if (existing != null) TargetName.Text = existing.Display;
        TargetExe.Text = exe;

        // Fields stay disabled while the probe runs, so no Apply can target a game whose states
        // are not yet bound.
        SetFieldsEnabled(false);

        var (states, note) = await Task.Run<(Dictionary<uint, NvFieldState>?, string)>(() =>
        {
            try
            {
                using var api = NvApi.Open(out var why);
                if (api == null) return (null, why);
                // One Probe call reads every id in AllIds for this exe. A null result means NVAPI
                // could not be opened or threw.
                return (api.Probe(exe, AllIds), "");
            }
            catch (Exception ex) { return (null, ex.Message); }
        });

        // Binding sets SelectedIndex on the combos, so it happens under _suppress.
        _suppress = true;
        if (states == null)
        {
            ResetFields();
            // The message priority is: the probe's own note, then the earlier scan error, then a
            // fixed text.
            Say(note.Length > 0 ? note
                : envError.Length > 0 ? envError
                : "NVIDIA 驱动不可用，读不到配置", false);
        }
        else
        {
            BindFields(states);
            Say("");
        }
        _suppress = false;
        // Editing needs a successful probe, a working NVAPI and an unlocked database all at once.
        SetFieldsEnabled(states != null && _nvapiOk && !_locked);
        _failedLoad = states == null;
        UpdateHeader();
    }

    private void UpdateHeader()
    {
        HeaderDot.Background = (System.Windows.Media.Brush)FindResource(_locked ? "Danger" : "Accent");
        // The header always ends with the note that changes apply on the next launch.
        HeaderState.Text = (_locked ? "数据库已锁定为只读" : "数据库未锁定") + " · 改动对下次启动生效";
    }

    // ───────────── 找不到时的默认值 ─────────────

    private void ResetFields()
    {
        // SelectedIndex -1 leaves each combo blank rather than showing the driver-default entry,
        // which separates "unknown" from "default".
        foreach (var c in FieldCombos()) c.SelectedIndex = -1;
        foreach (var d in FieldDots()) d.Background = (System.Windows.Media.Brush)FindResource("LineStrong");
        SysmemNow.Text = PwrNow.Text = AnisoNow.Text = AnisoOptNow.Text = MonitorNow.Text =
            Rbar1Now.Text = Rbar2Now.Text = RbarOptNow.Text = LatencyNow.Text = ShaderNow.Text = "—";
    }

    /// <summary>
    /// The three sequences below list the ten fields in the same order. ResetFields and
    /// SetFieldsEnabled treat them as a set, and the lock buttons are not part of them.
    /// </summary>
    private IEnumerable<ComboBox> FieldCombos()
    {
        yield return SysmemCombo; yield return PwrCombo; yield return AnisoCombo;
        yield return AnisoOptCombo; yield return MonitorCombo; yield return Rbar1Combo;
        yield return Rbar2Combo; yield return RbarOptCombo; yield return LatencyCombo;
        yield return ShaderCombo;
    }

    private IEnumerable<System.Windows.Controls.Border> FieldDots()
    {
        yield return SysmemDot; yield return PwrDot; yield return AnisoDot;
        yield return AnisoOptDot; yield return MonitorDot; yield return Rbar1Dot;
        yield return Rbar2Dot; yield return RbarOptDot; yield return LatencyDot;
        yield return ShaderDot;
    }

    private IEnumerable<Button> ApplyButtons()
    {
        yield return SysmemApply; yield return PwrApply; yield return AnisoApply;
        yield return AnisoOptApply; yield return MonitorApply; yield return Rbar1Apply;
        yield return Rbar2Apply; yield return RbarOptApply; yield return LatencyApply;
        yield return ShaderApply;
    }

    /// <summary>
    /// Controls only the field combos and Apply buttons. The game combo and the lock buttons are
    /// handled elsewhere.
    /// </summary>
    private void SetFieldsEnabled(bool on)
    {
        foreach (var c in FieldCombos()) c.IsEnabled = on;
        foreach (var b in ApplyButtons()) b.IsEnabled = on;
    }

    // ───────────── 绑定 ─────────────

    private void BindFields(Dictionary<uint, NvFieldState> states)
    {
        // Each field is bound from the same probe result. An id missing from the dictionary is
        // treated like a field that does not exist.
        BindField(SysmemCombo, SysmemNow, SysmemDot, states,
            NvIds.CudaSysmemFallback, SysmemOptions);
        BindField(PwrCombo, PwrNow, PwrDot, states, NvIds.PowerManagement, PowerOptions);
        BindAniso(states);
        BindField(AnisoOptCombo, AnisoOptNow, AnisoOptDot, states,
            NvIds.AnisoFilterOptimization, AnisoOptOptions);
        BindField(MonitorCombo, MonitorNow, MonitorDot, states,
            NvIds.MonitorTechnology, MonitorOptions);
        BindField(Rbar1Combo, Rbar1Now, Rbar1Dot, states,
            NvIds.RbarEnableV1, RbarOptions, showPredefinedValue: true);
        BindField(Rbar2Combo, Rbar2Now, Rbar2Dot, states,
            NvIds.RbarEnableV2, RbarV2Options);
        BindField(RbarOptCombo, RbarOptNow, RbarOptDot, states,
            NvIds.RbarOptions, RbarOptOptions);
        BindField(LatencyCombo, LatencyNow, LatencyDot, states,
            NvIds.MaxPrerenderedFrames, LatencyOptions);
        // The ultra level is the on level with LowLatencyMode set as well.
        if (ValueOf(LatencyCombo) == 1 && states.TryGetValue(NvIds.LowLatencyMode, out var ultra) && ultra.Exists && !ultra.IsPredefined && ultra.Value != 0)
        {
            // This is reached only when BindField selected level 1 from a user-set value, so the
            // dot already shows the override colour and only the selection and text change.
            SelectByValue(LatencyCombo, 2, LatencyOptions);
            LatencyNow.Text = LabelOf(LatencyOptions, 2);
        }
        BindField(ShaderCombo, ShaderNow, ShaderDot, states,
            NvIds.ShaderCacheSize, ShaderOptions);
    }

    // 字段不存在时显示「驱动默认」，灯为灰色。
    // 预定义值是驱动自带的档，读到也显示为灰色，和用户改过的值区分开。
    private void BindField(ComboBox combo, System.Windows.Controls.TextBlock now,
        System.Windows.Controls.Border dot, Dictionary<uint, NvFieldState> states,
        uint id, OptionItem[] options, bool showPredefinedValue = false)
    {
        // A missing id leaves state null, which is handled the same as Exists being false.
        states.TryGetValue(id, out var state);
        if (state == null || !state.Exists)
        {
            SelectByValue(combo, -1);
            MarkDefault(now, dot);
            return;
        }
        // A predefined value is hidden behind the default entry unless the caller opts in with
        // showPredefinedValue.
        if (state.IsPredefined && !showPredefinedValue)
        {
            SelectByValue(combo, -1);
            MarkDefault(now, dot);
            return;
        }

        // The label is null when the value is not in the table. The combo is then left blank and
        // the text shows hex, so a value of 3 shows as "0x3".
        var label = LabelOf(options, state.Value);
        SelectByValue(combo, state.Value, options);
        // Predefined values reached here are shown with their label but in default colours, so
        // they do not look like user overrides.
        if (state.IsPredefined)
        {
            dot.Background = (System.Windows.Media.Brush)FindResource("LineStrong");
            now.Foreground = (System.Windows.Media.Brush)FindResource("InkFaint");
        }
        else MarkOverride(now, dot);
        now.Text = label ?? "0x" + state.Value.ToString("X");
    }

    // 各向异性有两个字段：模式为 0 时是应用程序控制，否则显示覆盖的倍数。
    private void BindAniso(Dictionary<uint, NvFieldState> states)
    {
        // Only non-predefined, existing entries count as user settings. Predefined level or mode
        // values are treated as absent.
        states.TryGetValue(NvIds.AnisoLevel, out var over);
        states.TryGetValue(NvIds.AnisoMode, out var mode);
        var hasOverride = over != null && over.Exists && !over.IsPredefined;
        var hasMode = mode != null && mode.Exists && !mode.IsPredefined;
        if (!hasOverride && !hasMode)
        {
            SelectByValue(AnisoCombo, -1);
            MarkDefault(AnisoNow, AnisoDot);
            return;
        }

        MarkOverride(AnisoNow, AnisoDot);
        // Mode 0 wins over any stored level. With mode 0 and level 8, the page still shows
        // application control.
        if (hasMode && mode!.Value == 0)
        {
            SelectByValue(AnisoCombo, AnisoAppControl);
            AnisoNow.Text = "应用程序控制";
            return;
        }
        // With a user mode but no user level, v falls back to 0, which selects the "关闭" entry.
        // Mode 1 with level 8 selects "8x". A level outside the table leaves the combo blank and
        // shows, for example, "3x".
        var v = hasOverride ? over!.Value : 0;
        var label = LabelOf(AnisoOptions, v);
        SelectByValue(AnisoCombo, v);
        AnisoNow.Text = label ?? $"{v}x";
    }

    private void MarkDefault(System.Windows.Controls.TextBlock now, System.Windows.Controls.Border dot)
    {
        dot.Background = (System.Windows.Media.Brush)FindResource("LineStrong");
        now.Foreground = (System.Windows.Media.Brush)FindResource("InkFaint");
        now.Text = "驱动默认";
    }

    private void MarkOverride(System.Windows.Controls.TextBlock now, System.Windows.Controls.Border dot)
    {
        dot.Background = (System.Windows.Media.Brush)FindResource("Accent");
        now.Foreground = (System.Windows.Media.Brush)FindResource("Ink");
    }

    /// <summary>
    /// Without options, it searches the combo's ItemsSource. With options, the index inside that
    /// array is used directly, so the array must be the one bound to this combo.
    /// </summary>
    private static void SelectByValue(ComboBox combo, long value, OptionItem[]? options = null)
    {
        var target = options?.FirstOrDefault(o => o.Value == value)
                     ?? (combo.ItemsSource as IEnumerable<OptionItem>)?
                         .FirstOrDefault(o => o.Value == value);
        if (target == null)
        {
            combo.SelectedIndex = -1;
            return;
        }
        var idx = options != null ? Array.IndexOf(options, target) : combo.Items.IndexOf(target);
        combo.SelectedIndex = idx >= 0 ? idx : -1;
    }

    private static string? LabelOf(OptionItem[] options, long value)
        => options.FirstOrDefault(o => o.Value == value)?.Label;

    /// <summary>
    /// No selection reads as -1, the same as the driver-default entry.
    /// </summary>
    private static long ValueOf(ComboBox combo) => (combo.SelectedItem as OptionItem)?.Value ?? -1;

    /// <summary>
    /// Turns the driver-default choice (-1) and an empty selection into null. Any other value,
    /// including 0, is returned as a uint.
    /// </summary>
    private static uint? Pick(ComboBox combo) => ValueOf(combo) is var v && v >= 0 ? (uint)v : null;

    // ───────────── 写入 ─────────────

    private async Task ApplyAsync(string label, IReadOnlyList<(uint Id, uint? Value)> fields,
        IReadOnlyCollection<uint>? bestEffort = null)
    {
        // _suppress drops writes that bound selections or early clicks would trigger. _busy drops
        // writes that overlap another operation.
        if (_suppress || _busy) return;
        if (_exe.Length == 0) { Say("先选一个游戏", false); return; }
        if (_locked) { Say("数据库锁定为只读，先解除只读再改", false); return; }
        if (!Admin.RequireAdmin("修改 NVIDIA 驱动配置"))
        {
            Say("未生效：需要管理员权限", false);
            return;
        }
        _busy = true;
        SetFieldsEnabled(false);
        Say("正在写入驱动…");
        // The target exe is copied before the worker starts, so the write uses the game selected
        // at click time.
        var capturedExe = _exe;
        var (ok, note, writeNote) = await Task.Run(() =>
        {
            try
            {
                using var api = NvApi.Open(out var why);
                if (api == null) return (false, why, "");
                // On success, the driver's extra note (LastNote) is appended to the status. On
                // failure, only the note from ApplyFields is shown.
                var writeOk = api.ApplyFields(capturedExe, fields, out var n, bestEffort);
                return (writeOk, n, api.LastNote);
            }
            catch (Exception ex)
            {
                return (false, ex.Message, "");
            }
        });
        _busy = false;
        // Any label containing rBAR gets a message that explains per-game ReBAR overrides, instead
        // of the generic message.
        var rbarDone = label.Contains("rBAR", StringComparison.OrdinalIgnoreCase);
        var done = rbarDone
            ? "已写入该游戏的驱动配置档，进游戏生效；NVIDIA App 只显示全局 ReBAR 状态，不显示逐游戏覆盖"
            : "已写入驱动，进游戏生效（NVIDIA App 仍显示默认时，切换页面或重开 App）";
        if (ok)
            Say($"{label}：{done}" + (writeNote.Length > 0 ? $"；{writeNote}" : ""), true);
        else Say($"{label}：未生效 · {note}", false);

        _suppress = true;
        // States are reread after both success and failure, so the combos reflect what the driver
        // actually holds.
        await ReloadStatesOnly();
        _suppress = false;
        // Unlike LoadGameAsync, this does not check whether the reread succeeded. Editing stays on
        // whenever NVAPI works and the database is unlocked.
        SetFieldsEnabled(_nvapiOk && !_locked);
    }

    /// <summary>
    /// Rebinds the current exe without touching the game list or the status text. A failed read
    /// blanks every field.
    /// </summary>
    private async Task ReloadStatesOnly()
    {
        if (_exe.Length == 0) return;
        var exe = _exe;
        var states = await Task.Run(() =>
        {
            try { using var api = NvApi.Open(out _); return api?.Probe(exe, AllIds); }
            catch { return null; }
        });
        _suppress = true;
        if (states != null) BindFields(states);
        else ResetFields();
        _suppress = false;
    }

    // ───────────── 各项选项 ─────────────

    private void ApplySysmem_Click(object sender, RoutedEventArgs e)
        => ApplyAsync($"显存回退 {LabelOf(SysmemOptions, ValueOf(SysmemCombo))}",
            [(NvIds.CudaSysmemFallback, Pick(SysmemCombo))]);

    private void ApplyPwr_Click(object sender, RoutedEventArgs e)
        => ApplyAsync($"电源模式 {LabelOf(PowerOptions, ValueOf(PwrCombo))}",
            [(NvIds.PowerManagement, Pick(PwrCombo))]);

    // 「跟随驱动默认」= 两个字段都撤掉；指定倍数时模式写 1、倍数写进覆盖字段
    private void ApplyAniso_Click(object sender, RoutedEventArgs e)
    {
        // Three cases: driver default removes both fields, application control removes the level
        // and sets mode 0, and a factor writes both fields.
        var v = ValueOf(AnisoCombo);
        if (v < 0)
        {
            ApplyAsync($"各向异性过滤 驱动默认",
                [(NvIds.AnisoLevel, null), (NvIds.AnisoMode, null)]);
            return;
        }
        if (v == AnisoAppControl)
        {
            ApplyAsync($"各向异性过滤 应用程序控制",
                [(NvIds.AnisoLevel, null), (NvIds.AnisoMode, 0)]);
            return;
        }
        // An explicit factor writes 1 to the mode field and the factor to the override field. For
        // example, 8x writes AnisoMode = 1 and AnisoLevel = 8.
        ApplyAsync($"各向异性过滤 {LabelOf(AnisoOptions, v)}",
            [(NvIds.AnisoMode, 1), (NvIds.AnisoLevel, (uint)v)]);
    }

    private void ApplyAnisoOpt_Click(object sender, RoutedEventArgs e)
        => ApplyAsync($"过滤优化 {LabelOf(AnisoOptOptions, ValueOf(AnisoOptCombo))}",
            [(NvIds.AnisoFilterOptimization, Pick(AnisoOptCombo))]);

    private void ApplyMonitor_Click(object sender, RoutedEventArgs e)
        => ApplyAsync($"监视器技术 {LabelOf(MonitorOptions, ValueOf(MonitorCombo))}",
            [(NvIds.MonitorTechnology, Pick(MonitorCombo))]);

    private void ApplyRbar1_Click(object sender, RoutedEventArgs e)
    {
        var v = ValueOf(Rbar1Combo);
        if (v < 0) { ApplyAsync("rBAR - Enable 驱动默认", [(NvIds.RbarEnableV1, null)]); return; }
        var list = new List<(uint, uint?)> { (NvIds.RbarEnableV1, (uint)v) };
        // Enabling also writes 1 to RbarEnableV2, the id bound to the v2 combo, and that id goes in the
        // bestEffort list. Choosing 0 leaves the v2 id out of the fields.
        if (v == 1) list.Add((NvIds.RbarEnableV2, 1));
        ApplyAsync($"rBAR - Enable {LabelOf(RbarOptions, v)}", list, [NvIds.RbarEnableV2]);
    }

    private void ApplyRbar2_Click(object sender, RoutedEventArgs e)
    {
        var v = ValueOf(Rbar2Combo);
        // The admin check comes before ApplyAsync so this item can show its own message.
        // ApplyAsync checks admin again.
        if (!Admin.RequireAdmin("修改 rBAR - Enable v2"))
        {
            Say("需要管理员权限：写这一项必须以管理员身份运行。用侧栏的「以管理员身份重启」再试。", false);
            return;
        }
        if (v < 0) { ApplyAsync("rBAR - Enable v2 驱动默认", [(NvIds.RbarEnableV2, null)]); return; }
        var list = new List<(uint, uint?)> { (NvIds.RbarEnableV2, (uint)v) };
        // Choosing 2 also writes 0 to RbarEnableV1, the id bound to the Enable combo, which is passed as
        // bestEffort.
        if (v == 2) list.Add((NvIds.RbarEnableV1, 0));
        ApplyAsync($"rBAR - Enable v2 {LabelOf(RbarV2Options, v)}", list, [NvIds.RbarEnableV1]);
    }

    private void ApplyRbarOpt_Click(object sender, RoutedEventArgs e)
    {
        var v = ValueOf(RbarOptCombo);
        // Same early admin check and message as rBAR v2, before the generic check inside
        // ApplyAsync.
        if (!Admin.RequireAdmin("修改 rBAR - Options"))
        {
            Say("需要管理员权限：写这一项必须以管理员身份运行。用侧栏的「以管理员身份重启」再试。", false);
            return;
        }
        if (v < 0) { ApplyAsync("rBAR - Options 驱动默认", [(NvIds.RbarOptions, null)]); return; }
        // The label shows the chosen value as eight hex digits, so 1 appears as 0x00000001.
        ApplyAsync($"rBAR - Options 0x{(uint)v:X8}", [(NvIds.RbarOptions, (uint)v)]);
    }

    // 恢复默认时两个低延迟字段都撤掉；其余档位写主字段的 0/1，超高档另把 LowLatencyMode 写 1，关闭 / 开启档撤掉它
    private void ApplyLatency_Click(object sender, RoutedEventArgs e)
    {
        var v = ValueOf(LatencyCombo);
        if (v < 0)
        {
            ApplyAsync("低延迟模式 驱动默认",
                [(NvIds.MaxPrerenderedFrames, null), (NvIds.LowLatencyMode, null)]);
            return;
        }
        // Levels 1 and 2 both write 1 to MaxPrerenderedFrames. Level 2 also writes 1 to LowLatencyMode,
        // and levels 0 and 1 clear it.
        ApplyAsync($"低延迟模式 {LabelOf(LatencyOptions, v)}",
            [(NvIds.MaxPrerenderedFrames, (uint)(v != 0 ? 1 : 0)), (NvIds.LowLatencyMode, v == 2 ? 1u : null)]);
    }

    private void ApplyShader_Click(object sender, RoutedEventArgs e)
        => ApplyAsync($"着色器缓存 {LabelOf(ShaderOptions, ValueOf(ShaderCombo))}",
            [(NvIds.ShaderCacheSize, Pick(ShaderCombo))]);

    // ───────────── 数据库只读 ─────────────

    private void Lock_Click(object sender, RoutedEventArgs e) => SetLockAsync(true);
    private void Unlock_Click(object sender, RoutedEventArgs e) => SetLockAsync(false);

    /// <summary>
    /// Uses _busy so a lock change cannot overlap a load or a write. Only the two lock buttons are
    /// disabled while it runs.
    /// </summary>
    private async Task SetLockAsync(bool locked)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin(locked ? "锁定驱动设置数据库" : "解除数据库只读"))
        {
            Say("未生效：需要管理员权限", false);
            return;
        }
        _busy = true;
        LockBtn.IsEnabled = false;
        UnlockBtn.IsEnabled = false;
        var (ok, note) = await Task.Run(() => NvDb.SetLocked(locked));
        _busy = false;

        // The lock state is read back from NvDb instead of trusting ok, so the page shows the real
        // state even after a partial failure.
        _locked = NvDb.IsLocked();
        ApplyLockState();
        UpdateHeader();
        LockStatus.Visibility = System.Windows.Visibility.Visible;
        LockStatus.Text = note;
        LockStatus.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Ok" : "Danger");
        // Fields are re-enabled only if a game is selected. After an unlock, the states are
        // reread, because writes made while locked were refused.
        SetFieldsEnabled(_nvapiOk && !_locked && _exe.Length > 0);
        if (!_locked && _exe.Length > 0) await ReloadStatesOnly();
    }

    private void ApplyLockState()
    {
        // The lock and unlock buttons are mutually exclusive: only the action that changes the
        // current state is enabled.
        DbDot.Background = (System.Windows.Media.Brush)FindResource(_locked ? "Danger" : "Ok");
        DbText.Text = _locked ? "数据库已锁定为只读，暂时无法保存配置" : "数据库未锁定，可以正常保存配置";
        DbText.Foreground = (System.Windows.Media.Brush)FindResource(_locked ? "Danger" : "InkSoft");
        LockBtn.IsEnabled = !_locked;
        UnlockBtn.IsEnabled = _locked;
        NoticeLock.Foreground = (System.Windows.Media.Brush)FindResource(_locked ? "Danger" : "InkFaint");
    }

    // ───────────── 游戏选择 ─────────────

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Clearing _loadedOnce lets LoadAsync run a full rescan. It does nothing while another
        // operation holds _busy.
        _loadedOnce = false;
        _ = LoadAsync();
    }

    private void PickExe_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "选择游戏主程序",
            Filter = "可执行文件 (*.exe)|*.exe",
        };
        if (dlg.ShowDialog() != true) return;

        // Only the file name is kept, so profiles are matched by exe name, not by folder.
        var exe = System.IO.Path.GetFileName(dlg.FileName);
        var row = _games.FirstOrDefault(g => g.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase))
                  ?? new GameRow
                  {
                      Display = System.IO.Path.GetFileNameWithoutExtension(exe),
                      Exe = exe,
                      Name = System.IO.Path.GetFileNameWithoutExtension(exe),
                      Installed = true,
                  };
        // A matched existing row is reused. Only a new row is appended, and it keeps HasProfile at
        // its default.
        if (!_games.Contains(row))
        {
            _games.Add(row);
            GameCombo.ItemsSource = null;
            GameCombo.ItemsSource = _games;
        }
        EmptyPanel.Visibility = System.Windows.Visibility.Collapsed;
        GameCombo.IsEnabled = true;
        // The selection is set under _suppress, so Game_Changed does not start a second load next
        // to the direct call below.
        _suppress = true;
        GameCombo.SelectedItem = row;
        _suppress = false;
        TargetName.Text = row.Display;
        TargetExe.Text = row.Exe;
        _failedLoad = false;
        _ = LoadGameAsync(row.Exe);
    }

    private void Game_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores programmatic selections and selections made while a load or write is running.
        if (_suppress || _busy) return;
        if (GameCombo.SelectedItem is not GameRow row) return;
        // 上次读取失败时，选同一个游戏也重新读取
        if (row.Exe.Equals(_exe, StringComparison.OrdinalIgnoreCase) && !_failedLoad) return;
        _failedLoad = false;
        _ = LoadGameAsync(row.Exe);
    }

    // ───────────── 交互 ─────────────

    private void Say(string text, bool? ok = null)
    {
        // A null or empty text hides the status line. The colour is neutral for null, green for
        // true and red for false.
        PageStatus.Text = text ?? "";
        PageStatus.Visibility = string.IsNullOrEmpty(text)
            ? System.Windows.Visibility.Collapsed : System.Windows.Visibility.Visible;
        PageStatus.Foreground = (System.Windows.Media.Brush)FindResource(
            ok == null ? "InkFaint" : ok == true ? "Ok" : "Danger");
    }
}
