/*
 * Runs a GPU tuning panel. It reads snapshots through GpuTuning on a background task, shows the
 * live clock, temperature, power and fan readings, and maps each snapshot onto five sliders with
 * matching text boxes: core offset, memory offset, power-limit percent, temperature target and fan
 * speed. Writing stays locked until the risk dialog is accepted, the process is elevated and not
 * browse-only, the read succeeded and no third-party tuning tool is active. Apply, Restore and
 * library profiles each confirm with the user, write on a background task, then re-read; Apply and
 * library profiles also take an experiment checkpoint when that mode is active. A 2.5-second timer
 * refreshes light readings, and two flags guard the sliders: _dirty keeps unsaved edits from being
 * overwritten by refreshes, and _sync marks changes made by code so handlers do not treat them as
 * user edits. Five local slots and a logon auto-apply entry store settings through GpuTuningStore
 * and GpuOcAutoApply.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class GpuTuningPage : UserControl
{
    /// <summary>
    /// Latest snapshot, or null before the first successful read; Render, the write paths and the
    /// slot code all read their ranges, defaults and gating facts from it.
    /// </summary>
    GpuTuningSnapshot? _snap;
    /// <summary>
    /// _loaded tracks whether the page is in the visual tree; _refreshBusy blocks overlapping
    /// reads; _sync marks slider changes made by code; _dirty marks unsaved user edits; _writeBusy
    /// blocks a second write while one runs; _advancedAccepted records the risk dialog result.
    /// </summary>
    bool _loaded, _refreshBusy, _sync, _dirty, _writeBusy, _advancedAccepted;
    /// <summary>
    /// Zero-based slot index. The default 0 matches Slot1 being checked in the constructor, and
    /// SaveSlot_Click writes to this index.
    /// </summary>
    int _selectedSlot;
    /// <summary>
    /// Created on the first Loaded event and reused afterwards, so reloading the page restarts the
    /// same timer instead of adding a second Tick handler.
    /// </summary>
    System.Windows.Threading.DispatcherTimer? _timer;

    /// <summary>
    /// Shows the risk dialog modally over owner and returns true only when the dialog result is
    /// true; a cancelled, closed or failed dialog leaves writing locked.
    /// </summary>
    public bool ConfirmAdvancedUse(Window owner)
    {
        // Diagnostic trace file in the roaming application data folder. It records each step of
        // the dialog so a dialog that never appears or closes at once can be followed afterwards.
        var logPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "risk_gate.log");
        void Trace(string s)
        {
            // Logging must never break the dialog flow, so directory and append failures are
            // swallowed.
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(logPath)!);
                File.AppendAllText(logPath, DateTime.Now.ToString("HH:mm:ss.fff") + " " + s + Environment.NewLine);
            }
            catch { }
        }
        // Acceptance is revoked before the dialog opens. If ShowDialog throws or returns false,
        // the page stays read-only instead of keeping an earlier acceptance.
        SetAdvancedAccepted(false);
        // owner may be null here, so the null-conditional reads log empty values instead of
        // throwing.
        Trace($"open owner={owner?.GetType().Name} visible={owner?.IsVisible} active={owner?.IsActive}");
        var dialog = new AdvancedTuningWarning { Owner = owner };
        dialog.ContentRendered += (_, _) => Trace("dialog rendered");
        dialog.Closed += (_, _) => Trace("dialog closed");
        bool ok;
        // ShowDialog returns bool?, so both null and false count as declined; any exception is
        // logged and treated as declined.
        try { ok = dialog.ShowDialog() == true; }
        catch (Exception ex) { Trace("dialog exception: " + ex); ok = false; }
        Trace("result=" + ok);
        // Reapplying the result updates the banner and re-renders, so the slider enablement
        // follows the new answer straight away.
        SetAdvancedAccepted(ok);
        return ok;
    }

    /// <summary>
    /// Central switch for the risk gate. The banner is hidden only while accepted, and a loaded
    /// page is either read for the first time or redrawn so that canWrite is recomputed.
    /// </summary>
    void SetAdvancedAccepted(bool accepted)
    {
        _advancedAccepted = accepted;
        RiskGateBanner.Visibility = accepted ? Visibility.Collapsed : Visibility.Visible;
        // Before Loaded, the Loaded handler does the first read itself, so nothing more is needed
        // here.
        if (!_loaded) return;
        // With no snapshot yet, a full read is started and not awaited; that read's own Render
        // picks up the new acceptance.
        if (_snap == null) RefreshAsync(true);
        else Render();
    }

    void RiskGate_Click(object sender, RoutedEventArgs e)
    {
        // The dialog needs an owner window that has already loaded; when the page is not hosted
        // yet, the click does nothing.
        var owner = Window.GetWindow(this);
        if (owner != null && owner.IsLoaded) ConfirmAdvancedUse(owner);
    }

    /// <summary>
    /// Set the gate directly without showing the dialog; the two methods differ only in the value
    /// passed.
    /// </summary>
    public void DevAcceptAdvanced() => SetAdvancedAccepted(true);
    public void DevDeclineAdvanced() => SetAdvancedAccepted(false);

    /// <summary>
    /// Index-aligned arrays for the five slot controls; they start empty so the fields are never
    /// null before the constructor fills them.
    /// </summary>
    RadioButton[] _slotButtons = Array.Empty<RadioButton>();
    TextBlock[] _slotNames = Array.Empty<TextBlock>();
    TextBlock[] _slotMetas = Array.Empty<TextBlock>();

    public GpuTuningPage()
    {
        InitializeComponent();
        // Power and temperature start linked, so moving one slider moves the other through
        // LinkedTempForPower and LinkedPowerForTemp.
        PowerTempLink.IsChecked = true;
        // The store is loaded before RefreshSlots, because RefreshSlots reads every slot from it.
        GpuTuningStore.Load();
        RiskGateBanner.Visibility = Visibility.Visible;
        // Each array holds the five controls in slot order. RefreshSlots walks indices 0 to 4, and
        // SaveSlot_Click indexes _slotButtons by _selectedSlot, so the order must match the slot
        // numbering.
        _slotButtons = new[] { Slot1, Slot2, Slot3, Slot4, Slot5 };
        _slotNames = new[] { Slot1Name, Slot2Name, Slot3Name, Slot4Name, Slot5Name };
        _slotMetas = new[] { Slot1Meta, Slot2Meta, Slot3Meta, Slot4Meta, Slot5Meta };
        Slot1.IsChecked = true;
        RefreshSlots();
        // The slot area reflows on every resize; the direct call after it covers the first layout
        // pass.
        SizeChanged += (_, _) => ApplyResponsiveLayout();
        ApplyResponsiveLayout();
        Loaded += (_, _) =>
        {
            _loaded = true;
            if (_timer == null)
            {
                _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(2.5) };
                // Only light reads (no thermal data) run on the timer, and they are skipped while
                // a read or write is in flight or while the user has unsaved edits, so live
                // polling never competes with a write or clobbers edited knobs.
                _timer.Tick += (_, _) => { if (_loaded && !_refreshBusy && !_dirty && !_writeBusy) RefreshAsync(false); };
            }
            _timer.Start();
            // The first load does a full read including thermal limits; later loads only restart
            // polling, because _snap is already set.
            if (_snap == null) RefreshAsync(true);
        };
        // Polling stops while the page is out of the tree and resumes in the Loaded handler.
        Unloaded += (_, _) => { _loaded = false; _timer?.Stop(); };
    }

    /// <summary>
    /// Looks up a brush resource by key. FindResource throws when the key is missing, so each key
    /// used in Render must exist in the resources.
    /// </summary>
    Brush Br(string key) => (Brush)FindResource(key);

    /// <summary>
    /// Reads a new snapshot off the UI thread and renders it. The continuation after await resumes
    /// on the dispatcher, so all the flags here are only touched on the UI thread.
    /// </summary>
    async Task RefreshAsync(bool includeThermal)
    {
        // A read already in flight wins; a request that overlaps it is dropped, not queued.
        if (_refreshBusy) return;
        _refreshBusy = true;
        // The button is disabled and the reading text shown only for full reads or the very first
        // read; timer ticks update silently.
        var showProgress = includeThermal || _snap == null;
        if (showProgress)
        {
            RefreshBtn.IsEnabled = false;
            StatusText.Text = "正在读取 GPU…";
        }
        try
        {
            var snap = await Task.Run(() => GpuTuning.Read(includeThermal));
            // A light read does not include the thermal limits, so the temperature target and its
            // range are carried over from the previous snapshot once one with a known target
            // exists. Otherwise the slider range would collapse on every tick.
            if (!includeThermal && _snap != null && _snap.TempTargetC > 0)
            {
                snap.TempTargetC = _snap.TempTargetC;
                snap.TempMinC = _snap.TempMinC;
                snap.TempMaxC = _snap.TempMaxC;
                snap.TempSupported = _snap.TempSupported;
            }
            _snap = snap;
            // Only a full read discards unsaved edits; light reads leave _dirty untouched so
            // Render keeps the user's knobs.
            if (includeThermal) _dirty = false;
            Render();
        }
        catch (Exception ex)
        {
            // On failure the old snapshot stays in place and only the status lines change.
            StatusText.Text = "读取失败：" + ex.Message;
            SaveStatusText.Text = "未写入 GPU。";
        }
        finally
        {
            // Cleared in finally so a failed read does not block later timer ticks or button
            // presses.
            _refreshBusy = false;
            if (showProgress) RefreshBtn.IsEnabled = true;
        }
    }

    /// <summary>
    /// Rebuilds every label, bar, slider range and enable flag from _snap. Apply and restore call
    /// it before and after a write to toggle buttons through _writeBusy.
    /// </summary>
    void Render()
    {
        var s = _snap;
        if (s == null) return;
        // Writing requires all five conditions: risk accepted, elevated, not browse-only, a
        // successful read and no active third-party tuner. MarkDirty, Slot_Checked and
        // FanMode_Changed repeat parts of this test without a full Render.
        var canWrite = _advancedAccepted && Admin.IsElevated && !Admin.BrowseOnly && s.Ok && !s.ThirdPartyActive;

        GpuNameText.Text = string.IsNullOrWhiteSpace(s.GpuName) ? "未检测到 NVIDIA GPU" : s.GpuName;
        DriverText.Text = string.IsNullOrWhiteSpace(s.Driver) ? "驱动 —" : "驱动 " + s.Driver;

        if (Admin.IsElevated && !Admin.BrowseOnly)
        {
            AdminChipText.Text = "管理员";
            AdminChipText.Foreground = Br("Ok");
            AdminChip.BorderBrush = Br("Ok");
            ElevateBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            AdminChipText.Text = "常规权限";
            AdminChipText.Foreground = Br("InkFaint");
            AdminChip.BorderBrush = Br("Line");
            ElevateBtn.Visibility = Visibility.Visible;
        }
        ModeChipText.Text = canWrite ? "可写入" : "只读";
        ModeChipText.Foreground = Br(canWrite ? "Ok" : "Accent");
        ClockModeText.Text = canWrite ? "可编辑" : "只读";

        CoreClockText.Text = s.CoreMhz > 0 ? s.CoreMhz.ToString() : "—";
        CoreSubText.Text = "最大 " + (s.MaxCoreMhz > 0 ? s.MaxCoreMhz + " MHz" : "—");
        SetBar(CoreBar, s.CoreMhz, s.MaxCoreMhz);
        MemClockText.Text = s.MemoryMhz > 0 ? s.MemoryMhz.ToString() : "—";
        MemSubText.Text = "最大 " + (s.MaxMemoryMhz > 0 ? s.MaxMemoryMhz + " MHz" : "—");
        SetBar(MemBar, s.MemoryMhz, s.MaxMemoryMhz);
        TempText.Text = s.TempC > 0 ? s.TempC.ToString() : "—";
        TempSubText.Text = s.HotspotC > 0 ? "热点 " + s.HotspotC + " °C" : "热点 —";
        SetBar(TempBar, s.TempC, 100);
        PowerText.Text = s.PowerW > 0 ? s.PowerW.ToString("0.0") : "—";
        // Falls back to 285 W when the driver reports no default power. The same fallback appears
        // in every power-percent conversion on this page, so percentages stay consistent.
        var defaultPower = s.DefaultPowerW > 0 ? s.DefaultPowerW : 285;
        // The power limit is shown and edited as a percent of default power. For example, a 320 W
        // limit with a 285 W default gives 320 / 285 × 100 = 112.28, which rounds to 112%.
        var powerPct = PercentOf(s.PowerLimitW, defaultPower);
        PowerSubText.Text = s.PowerLimitW > 0 ? $"墙 {powerPct}% · {s.PowerLimitW:0} W" : "墙 —";
        // The power bar scales against the maximum limit; with no maximum reported it uses 1, and
        // SetBar then clamps the reading to full.
        SetBar(PowerBar, s.PowerW, s.MaxPowerW > 0 ? s.MaxPowerW : 1);
        FanText.Text = s.FanPercent > 0 ? s.FanPercent.ToString() : "—";
        FanSubText.Text = s.FanAvgRpm > 0 ? s.FanAvgRpm + " RPM · " + s.FanCount + " 路" : "— RPM";
        SetBar(FanBar, s.FanPercent, 100);

        PStateText.Text = string.IsNullOrWhiteSpace(s.PState) ? "—" : s.PState;
        UtilText.Text = "利用率 " + s.Util + "%";
        VramText.Text = "显存 " + FormatVram(s.VramUsedMb) + "/" + FormatVram(s.VramTotalMb);
        FanRpmText.Text = "风扇 " + (s.FanAvgRpm > 0 ? s.FanAvgRpm + " RPM" : "—");
        OffsetStateText.Text = BuildOffsetState(s);

        // The core slider shows the snapshot's effective offset as computed by GpuTuningSnapshot.
        var frontCore = s.EffectiveCoreOffset;
        var boostMemKnown = s.BoostMemoryReadable;
        // Gap between the current and maximum memory clock. For example, 10500 MHz against 10000
        // MHz gives +500; it is used only when it is positive.
        var absMemOffset = s.MaxMemoryMhz > 0 ? s.MemoryMhz - s.MaxMemoryMhz : 0;
        // Memory shown on the slider: the Pstates20 offset when that channel is writable, else the
        // boost-table offset when readable, else a positive clock gap, else the Pstates offset.
        var frontMem = s.MemorySupported
            ? s.MemoryOffset                     // Pstates20 channel (Afterburner-style)
            : boostMemKnown ? s.BoostMemoryOffset : (absMemOffset > 0 ? absMemOffset : s.MemoryOffset);
        // Prefers the fan control level as the target and falls back to the measured fan percent
        // when no level is reported.
        var fanTarget = s.FanControlLevel > 0 ? s.FanControlLevel : s.FanPercent;
        // Everything until finally changes sliders by code, so _sync stops the Changed handlers
        // from marking the page dirty or re-linking power and temperature.
        _sync = true;
        try
        {
            // slider ranges expose the driver-reported safe envelope when available
            CoreSlider.Minimum = Math.Max(s.CoreOffsetMin, GpuTuning.SafeCoreMin);
            // Core range is the driver range intersected with the app's safe bounds. The Max call
            // keeps the maximum at least one above the minimum, so the slider never gets an empty
            // or inverted range; the memory range has no such guard.
            CoreSlider.Maximum = Math.Max(CoreSlider.Minimum + 1, Math.Min(s.CoreOffsetMax, GpuTuning.SafeCoreMax));
            MemSlider.Minimum = Math.Max(s.MemoryOffsetMin, GpuTuning.SafeMemoryMin);
            MemSlider.Maximum = Math.Min(s.MemoryOffsetMax, GpuTuning.SafeMemoryMax);
            // Power bounds are percents of default power. For example, 142.5 W to 342 W on a 285 W
            // default gives 50% to 120%.
            PowerSlider.Minimum = PercentOf(s.MinPowerW, defaultPower);
            PowerSlider.Maximum = Math.Max(PowerSlider.Minimum + 1, PercentOf(s.MaxPowerW, defaultPower));
            TempSlider.Minimum = s.TempMinC;
            TempSlider.Maximum = Math.Max(s.TempMinC + 1, s.TempMaxC);
            // Fan bounds fall back to 30–100 when the driver reports no usable minimum or maximum.
            FanSlider.Minimum = s.FanMin > 0 ? s.FanMin : 30;
            FanSlider.Maximum = s.FanMax > s.FanMin ? s.FanMax : 100;
            // normalize power and temp inputs to the driver-reported envelope on refresh
            var powerNorm = (int)Math.Round(Math.Clamp(PowerSlider.Value, PowerSlider.Minimum, PowerSlider.Maximum));
            // New ranges can leave the current power or temperature value outside them or
            // fractional. Each value is clamped, rounded, and the box rewritten only when it
            // actually moved by more than 0.01.
            if (Math.Abs(PowerSlider.Value - powerNorm) > 0.01)
            {
                PowerSlider.Value = powerNorm;
                PowerValueInput.Text = powerNorm.ToString();
            }
            var tempNorm = (int)Math.Round(Math.Clamp(TempSlider.Value, TempSlider.Minimum, TempSlider.Maximum));
            if (Math.Abs(TempSlider.Value - tempNorm) > 0.01)
            {
                TempSlider.Value = tempNorm;
                TempValueInput.Text = tempNorm.ToString();
            }
            // With no unsaved edits, every knob is reloaded from the live snapshot and clamped
            // into the new ranges.
            if (!_dirty)
            {
                CoreSlider.Value = Math.Clamp(frontCore, (int)CoreSlider.Minimum, (int)CoreSlider.Maximum);
                MemSlider.Value = Math.Clamp(frontMem, (int)MemSlider.Minimum, (int)MemSlider.Maximum);
                PowerSlider.Value = Math.Clamp(powerPct, (int)PowerSlider.Minimum, (int)PowerSlider.Maximum);
                TempSlider.Value = Math.Clamp(s.TempTargetC, (int)TempSlider.Minimum, (int)TempSlider.Maximum);
                FanSlider.Value = Math.Clamp(fanTarget, FanSlider.Minimum, FanSlider.Maximum);
                FanAutoRadio.IsChecked = !s.FanManual;
                FanManualRadio.IsChecked = s.FanManual;
                // When linked and the temperature target is known, the temperature is derived from
                // power instead of using the read target, so the pair shown always sits on the
                // link curve.
                if (PowerTempLink.IsChecked == true && s.TempTargetC > 0)
                {
                    var linkedTemp = LinkedTempForPower(PowerSlider.Value);
                    TempSlider.Value = Math.Clamp(linkedTemp, (int)TempSlider.Minimum, (int)TempSlider.Maximum);
                }
            }
            else
            {
                // keep knobs aligned with live readings without losing unsaved edits
                MemSlider.Value = Math.Clamp(frontMem, (int)MemSlider.Minimum, (int)MemSlider.Maximum);
            }
            // Rewrites all five boxes from the final slider values, since the sliders were changed
            // under _sync and their handlers did not update the text.
            SyncNumberInputsFromSliders();
            // A dash replaces values the driver did not report, rather than a number clamped to
            // the slider minimum.
            if (!_dirty && s.TempTargetC <= 0) TempValueInput.Text = "—";
            if (!_dirty && s.FanPercent <= 0) FanValueInput.Text = "—";
            CoreRangeText.Text = $"Obtetec 安全 {CoreSlider.Minimum:0} ~ +{CoreSlider.Maximum:0} MHz · 驱动 {s.CoreOffsetMin} ~ +{s.CoreOffsetMax}";
            MemRangeText.Text = $"驱动允许 {s.MemoryOffsetMin} ~ +{s.MemoryOffsetMax} MHz · Obtetec 安全 {GpuTuning.SafeMemoryMin} ~ +{GpuTuning.SafeMemoryMax} MHz";
            PowerRangeText.Text = $"默认 100% = {defaultPower:0} W · 范围 {PowerSlider.Minimum:0}–{PowerSlider.Maximum:0}%";
            TempRangeText.Text = $"驱动允许 {s.TempMinC}–{s.TempMaxC} °C · 默认 84 °C";
        }
        finally { _sync = false; }

        // The clock note names the channel each offset came from, following the same preference
        // order used for frontMem.
        if (s.MemorySupported)
            ClockNote.Text = $"ClockBoostTable 核心 {Signed(s.BoostCoreOffset)} MHz；Pstates20 显存 {Signed(s.MemoryOffset)} MHz（Afterburner 同通道）。";
        else if (s.BoostReadable && s.BoostCoreOffset != 0)
        {
            var memNote = s.BoostMemoryReadable ? Signed(s.BoostMemoryOffset) + " MHz" : "未在该表，" + Signed(frontMem) + " 为当前频率差，写入通道待确认";
            ClockNote.Text = $"ClockBoostTable：核心 {Signed(s.BoostCoreOffset)}；显存{memNote}。";
        }
        else
            ClockNote.Text = $"Pstates 偏移：核心 {Signed(s.CoreOffset)} / 显存 {Signed(s.MemoryOffset)} MHz。";
        FanNote.Text = $"实际 {s.FanPercent}% · {s.FanAvgRpm} RPM；" +
                       (canWrite
                           ? "自动/手动会写入同一风扇控制。"
                           : "只读状态下仅显示实际转速。");

        // The third-party banner shows both while that tool runs and after it exits when a nonzero
        // boost-table core offset remains.
        var afterburnerVisible = s.ThirdPartyActive || (s.BoostReadable && s.BoostCoreOffset != 0);
        AfterburnerBanner.Visibility = afterburnerVisible ? Visibility.Visible : Visibility.Collapsed;
        if (afterburnerVisible)
        {
            var absMem = s.MaxMemoryMhz > 0 ? s.MemoryMhz - s.MaxMemoryMhz : 0;
            var memNow = s.MemorySupported
                ? Signed(s.MemoryOffset) + " MHz（Pstates20）"
                : s.BoostMemoryReadable ? Signed(s.BoostMemoryOffset) + " MHz" : absMem > 0 ? $"+{absMem} MHz（{s.MemoryMhz} MHz）" : $"{s.MemoryMhz} MHz";
            AfterburnerTitle.Text = s.ThirdPartyActive
                ? "检测到 MSI Afterburner 正在运行"
                : "Afterburner 已退出，外部偏移仍保留";
            AfterburnerText.Text = s.ThirdPartyActive
                ? $"当前核心 {Signed(s.BoostCoreOffset)} MHz（ClockBoostTable），显存 {memNow}；先退出 Afterburner 才能写入。"
                : $"当前核心 {Signed(s.BoostCoreOffset)} MHz（ClockBoostTable），显存 {memNow}；显存 Pstates20 通道已接管，或恢复默认归零。";
        }

        // Status precedence: unsaved edits first, then read failure, missing acceptance, missing
        // elevation, an active third-party tool, and finally ready. Only the first matching reason
        // is shown.
        if (_dirty)
        {
            StatusText.Text = "编辑中：修改尚未写入。";
            SaveStatusText.Text = "提交前会弹出确认；写入后立即回读，不一致自动回滚。";
        }
        else if (!s.Ok)
        {
            StatusText.Text = "读取不完整：" + (string.IsNullOrWhiteSpace(s.Error) ? "未知原因" : s.Error);
            SaveStatusText.Text = "未写入 GPU。";
        }
        else if (!_advancedAccepted)
        {
            StatusText.Text = "风险未确认：当前只读，不会写入 GPU。";
            SaveStatusText.Text = "请点上方「阅读并同意」后再修改。";
        }
        else if (!Admin.IsElevated || Admin.BrowseOnly)
        {
            StatusText.Text = "只读：以管理员重启后开放写入。";
            SaveStatusText.Text = "常规权限不会写入 GPU。";
        }
        else if (s.ThirdPartyActive)
        {
            StatusText.Text = "Afterburner 正在运行：写入锁定。";
            SaveStatusText.Text = "先退出 Afterburner，再点“重新读取”。";
        }
        else
        {
            StatusText.Text = "已就绪：核心 / 显存 / 功耗 / 温度 / 风扇可写。";
            SaveStatusText.Text = "提交前确认，写入后立即回读；不一致自动回滚。";
        }

        // all knobs open once advanced risk is accepted; memory needs a proven writable channel
        CoreSlider.IsEnabled = canWrite;
        // Memory also needs MemorySupported, and the fan controls need FanSupported; the fan
        // slider and box open only in manual mode.
        MemSlider.IsEnabled = canWrite && s.MemorySupported;
        PowerSlider.IsEnabled = canWrite;
        TempSlider.IsEnabled = canWrite;
        PowerTempLink.IsEnabled = canWrite;
        FanAutoRadio.IsEnabled = canWrite && s.FanSupported;
        FanManualRadio.IsEnabled = canWrite && s.FanSupported;
        FanSlider.IsEnabled = canWrite && s.FanSupported && s.FanManual;
        CoreValueInput.IsEnabled = canWrite;
        MemValueInput.IsEnabled = canWrite && s.MemorySupported;
        PowerValueInput.IsEnabled = canWrite;
        TempValueInput.IsEnabled = canWrite;
        FanValueInput.IsEnabled = canWrite && s.FanSupported && s.FanManual;
        // Buttons are dimmed to 0.4 opacity while disabled, including during a write.
        ApplyBtn.IsEnabled = canWrite && !_writeBusy;
        RestoreBtn.IsEnabled = canWrite && !_writeBusy;
        ApplyBtn.Opacity = ApplyBtn.IsEnabled ? 1 : .4;
        RestoreBtn.Opacity = RestoreBtn.IsEnabled ? 1 : .4;

        var autoState = GpuOcAutoApply.State;
        // An auto-apply entry stored for a different model is labelled as a card change, so the
        // user sees that logon will skip it.
        var sameAutoModel = autoState.Enabled && GpuOcProfileCatalog.SameModel(s.GpuName, autoState.ModelKey);
        AutoApplyBtn.Content = autoState.Enabled
            ? (sameAutoModel ? "已开机自动" : "开机自动：换卡")
            : "开机自动";
        AutoApplyBtn.Foreground = autoState.Enabled ? Br("Accent") : Br("Ink");
        AutoApplyBtn.BorderBrush = autoState.Enabled ? Br("Accent") : Br("LineStrong");
        // Auto-apply needs only elevation here; AutoApply_Click checks acceptance and the snapshot
        // itself before saving a new entry.
        AutoApplyBtn.IsEnabled = Admin.IsElevated && !Admin.BrowseOnly;
        AutoApplyBtn.ToolTip = autoState.Enabled
            ? "已保存：" + autoState.Label + "\n登录 Windows 后自动应用；换卡或型号不匹配会跳过。再次点击可移除。"
            : "把当前滑杆配置注册为 Windows 登录后自动应用";
        // Saving a slot needs only a successful read, because slots store the live readings and
        // never write the GPU.
        SaveSlotBtn.IsEnabled = s.Ok && !_writeBusy;
    }

    /// <summary>
    /// Null-tolerant bar setter. A non-positive max becomes 1 and the value is clamped to 0..max,
    /// so a negative or oversized reading cannot overflow the bar.
    /// </summary>
    static void SetBar(ProgressBar? bar, double value, double max)
    {
        if (bar == null) return;
        if (max <= 0) max = 1;
        bar.Maximum = max;
        bar.Value = Math.Clamp(value, 0, max);
    }

    /// <summary>
    /// Prefers a nonzero boost-table core offset, the one actually in effect, over the Pstates core
    /// offset.
    /// </summary>
    static string BuildOffsetState(GpuTuningSnapshot s)
    {
        if (s.BoostReadable && s.BoostCoreOffset != 0)
            return "核心实际 " + Signed(s.BoostCoreOffset) + " MHz";
        return "核心偏移 " + Signed(s.CoreOffset) + " MHz";
    }

    /// <summary>
    /// Adds an explicit plus for positive values: 50 becomes "+50", -30 stays "-30", and 0 stays
    /// "0".
    /// </summary>
    static string Signed(int value) => value > 0 ? "+" + value : value.ToString();

    /// <summary>
    /// Rounds half away from zero, so 0.5% steps always round up in magnitude; a non-positive
    /// default falls back to 285 W.
    /// </summary>
    static int PercentOf(double watts, double defaultWatts)
    {
        if (defaultWatts <= 0) defaultWatts = 285;
        return (int)Math.Round(watts / defaultWatts * 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Inverse of PercentOf. For example, 110% of 285 W is 313.5, which rounds away from zero to
    /// 314 W.
    /// </summary>
    static int WattsOf(double percent, double defaultWatts)
    {
        if (defaultWatts <= 0) defaultWatts = 285;
        return (int)Math.Round(defaultWatts * percent / 100, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Values under 1024 MB stay in MB; larger ones are shown in GB with one decimal, so 8192
    /// becomes "8.0 GB" and 512 stays "512 MB".
    /// </summary>
    static string FormatVram(int mb)
    {
        if (mb <= 0) return "—";
        if (mb < 1024) return mb + " MB";
        return (mb / 1024.0).ToString("0.0") + " GB";
    }

    /// <summary>
    /// A manual refresh is always a full read with thermal limits, which also discards unsaved
    /// edits once it succeeds.
    /// </summary>
    void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAsync(true);

    /// <summary>Latest read snapshot.</summary>
    public GpuTuningSnapshot? CurrentSnapshot => _snap;

    /// <summary>
    /// Opens the profile library modally and passes this page to it.
    /// </summary>
    void OcLibrary_Click(object sender, RoutedEventArgs e)
    {
        var win = new GpuOcLibraryWindow(this) { Owner = Window.GetWindow(this) };
        win.ShowDialog();
    }

    /// <summary>
    /// Opens the library without blocking, pre-fills its search and returns the window so the
    /// caller can close it.
    /// </summary>
    public GpuOcLibraryWindow DevOpenOcLibraryForShot(string query)
    {
        var win = new GpuOcLibraryWindow(this) { Owner = Window.GetWindow(this) };
        win.DevSetSearch(query);
        win.Show();
        return win;
    }

    void Elevate_Click(object sender, RoutedEventArgs e)
    {
        // Elevation relaunch is attempted in a new instance; only a failed start is reported here.
        if (!Admin.RelaunchElevated(null))
            SaveStatusText.Text = "无法启动管理员实例；请从侧栏手动以管理员身份重启。";
    }

    /// <summary>
    /// Records a user edit. Programmatic changes under _sync are ignored; otherwise the page is
    /// flagged dirty and the Apply and Restore buttons are re-evaluated without a full Render.
    /// </summary>
    void MarkDirty()
    {
        if (_sync) return;
        _dirty = true;
        StatusText.Text = "编辑中：修改尚未写入。";
        SaveStatusText.Text = "点“应用设置”后才会写入 GPU。";
        // applying stays disabled until the advanced risk acknowledgement
        var canApply = _advancedAccepted && Admin.IsElevated && !Admin.BrowseOnly && _snap is { Ok: true, ThirdPartyActive: false };
        // The same gate as canWrite, applied here so edits made before any write still cannot
        // enable writing.
        ApplyBtn.IsEnabled = canApply;
        RestoreBtn.IsEnabled = canApply;
    }

    /// <summary>
    /// Formats each box from its slider: core and memory with a sign, the other three as plain
    /// rounded integers.
    /// </summary>
    void SyncNumberInputsFromSliders()
    {
        CoreValueInput.Text = Signed((int)Math.Round(CoreSlider.Value));
        MemValueInput.Text = Signed((int)Math.Round(MemSlider.Value));
        PowerValueInput.Text = ((int)Math.Round(PowerSlider.Value)).ToString();
        TempValueInput.Text = ((int)Math.Round(TempSlider.Value)).ToString();
        FanValueInput.Text = ((int)Math.Round(FanSlider.Value)).ToString();
    }

    /// <summary>
    /// ValueChanged can fire while InitializeComponent is still setting XAML values, so
    /// IsInitialized guards against touching controls that do not exist yet.
    /// </summary>
    void CoreSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized || _sync) return;
        CoreValueInput.Text = Signed((int)Math.Round(CoreSlider.Value));
        MarkDirty();
    }

    void MemSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized || _sync) return;
        MemValueInput.Text = Signed((int)Math.Round(MemSlider.Value));
        MarkDirty();
    }

    void PowerSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized || _sync) return;
        // Only the text is rounded; the slider keeps its raw value, and BuildDesired rounds again
        // when the settings are built.
        var power = (int)Math.Round(PowerSlider.Value);
        PowerValueInput.Text = power.ToString();
        // The linked temperature is set under _sync, so TempSlider_Changed does not fire back and
        // re-derive power from the rounded temperature.
        if (PowerTempLink.IsChecked == true)
        {
            var linkedTemp = LinkedTempForPower(PowerSlider.Value);
            _sync = true;
            TempSlider.Value = linkedTemp;
            TempValueInput.Text = linkedTemp.ToString();
            _sync = false;
        }
        MarkDirty();
    }

    /// <summary>
    /// Mirror of PowerSlider_Changed: when linked, power follows the new temperature through
    /// LinkedPowerForTemp.
    /// </summary>
    void TempSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized || _sync) return;
        var temp = (int)Math.Round(TempSlider.Value);
        TempValueInput.Text = temp.ToString();
        if (PowerTempLink.IsChecked == true)
        {
            var linkedPower = LinkedPowerForTemp(temp);
            _sync = true;
            PowerSlider.Value = linkedPower;
            PowerValueInput.Text = linkedPower.ToString();
            _sync = false;
        }
        MarkDirty();
    }

    /// <summary>
    /// Re-linking moves temperature to match current power; unlinking leaves both as they are.
    /// Either click counts as an edit.
    /// </summary>
    void PowerTempLink_Click(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized) return;
        // when re-linking, reconcile temp from current power
        if (PowerTempLink.IsChecked == true)
        {
            var linkedTemp = LinkedTempForPower(PowerSlider.Value);
            _sync = true;
            TempSlider.Value = linkedTemp;
            TempValueInput.Text = linkedTemp.ToString();
            _sync = false;
        }
        MarkDirty();
    }

    /// <summary>
    /// Blocks any text chunk containing a character other than a digit or sign, so decimals and
    /// unit letters cannot be typed into the boxes.
    /// </summary>
    void NumberInput_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // only digits and optional sign
        foreach (var ch in e.Text)
        {
            if (!(char.IsDigit(ch) || ch == '-' || ch == '+'))
            {
                e.Handled = true;
                return;
            }
        }
    }

    /// <summary>
    /// Select-all is deferred through the dispatcher so it runs after the current focus event has
    /// finished; disabled boxes are skipped.
    /// </summary>
    void NumberInput_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is TextBox box && box.IsEnabled)
            Dispatcher.BeginInvoke(new Action(box.SelectAll));
    }

    void NumberInput_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox box) CommitNumberInput(box);
    }

    /// <summary>
    /// Enter commits the box and Escape reverts it to the slider value; both mark the key handled.
    /// </summary>
    void NumberInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (sender is not TextBox box) return;
        if (e.Key == Key.Enter)
        {
            CommitNumberInput(box);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            RestoreNumberInput(box);
            e.Handled = true;
        }
    }

    /// <summary>
    /// Parses a box, clamps it to its slider and applies it. Disabled boxes and changes made under
    /// _sync are ignored, and unparsable text is reverted with a message.
    /// </summary>
    void CommitNumberInput(TextBox box)
    {
        if (box == null || _sync || !box.IsEnabled) return;
        if (!TryParseNumber(box.Text, out var raw))
        {
            SaveStatusText.Text = "请输入有效数字。";
            RestoreNumberInput(box);
            return;
        }
        // Maps the box to its slider by the XAML element name; a box outside the five gets no
        // slider and the commit stops.
        var slider = box.Name switch
        {
            "CoreValueInput" => CoreSlider,
            "MemValueInput" => MemSlider,
            "PowerValueInput" => PowerSlider,
            "TempValueInput" => TempSlider,
            "FanValueInput" => FanSlider,
            _ => null,
        };
        if (slider == null) return;
        var min = (int)Math.Round(slider.Minimum);
        var max = (int)Math.Round(slider.Maximum);
        // The bounds are rounded first, so the clamp works on integers. For example, typing 400 on
        // a core range of -200..+250 stores 250 and reports the out-of-range input.
        var clamped = Math.Clamp(raw, min, max);
        var wasOut = clamped != raw;
        // The slider change and the linked partner are both set under _sync, so the Changed
        // handlers neither mark dirty twice nor chain the link back.
        _sync = true;
        try
        {
            slider.Value = clamped;
            if (box == PowerValueInput && PowerTempLink.IsChecked == true)
            {
                var linkedTemp = LinkedTempForPower(clamped);
                TempSlider.Value = linkedTemp;
                TempValueInput.Text = linkedTemp.ToString();
            }
            else if (box == TempValueInput && PowerTempLink.IsChecked == true)
            {
                var linkedPower = LinkedPowerForTemp(clamped);
                PowerSlider.Value = linkedPower;
                PowerValueInput.Text = linkedPower.ToString();
            }
        }
        finally { _sync = false; }
        // Rewrites all boxes, which also normalizes formatting: typing "120" in the core box ends
        // up as "+120".
        SyncNumberInputsFromSliders();
        MarkDirty();
        if (wasOut)
            SaveStatusText.Text = $"输入 {raw} 超出范围，已按 {clamped} 处理。";
    }

    /// <summary>
    /// Reverts one box to its slider's current value in the same format the sync uses; names
    /// outside the five are left alone.
    /// </summary>
    void RestoreNumberInput(TextBox box)
    {
        switch (box.Name)
        {
            case "CoreValueInput": CoreValueInput.Text = Signed((int)Math.Round(CoreSlider.Value)); break;
            case "MemValueInput": MemValueInput.Text = Signed((int)Math.Round(MemSlider.Value)); break;
            case "PowerValueInput": PowerValueInput.Text = ((int)Math.Round(PowerSlider.Value)).ToString(); break;
            case "TempValueInput": TempValueInput.Text = ((int)Math.Round(TempSlider.Value)).ToString(); break;
            case "FanValueInput": FanValueInput.Text = ((int)Math.Round(FanSlider.Value)).ToString(); break;
        }
    }

    /// <summary>
    /// Strips the listed unit texts and spaces, then parses an invariant-culture integer. For
    /// example, "+120 MHz" becomes "+120", which parses to 120, and "75%" parses to 75. Empty text
    /// or a lone sign returns false.
    /// </summary>
    static bool TryParseNumber(string? raw, out int value)
    {
        value = 0;
        var text = (raw ?? string.Empty).Trim();
        if (text.Length == 0) return false;
        foreach (var unit in new[] { "MHz", "mhz", "%", "°C", "°c", "C", "c", " " })
            text = text.Replace(unit, string.Empty);
        if (text.Length == 0 || text == "-" || text == "+") return false;
        return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Piecewise-linear link pinned at 100% power ↔ 84 °C. Power above 100 scales toward the
    /// temperature maximum, and power below 100 scales toward the temperature minimum.
    /// </summary>
    int LinkedTempForPower(double powerPct)
    {
        var pMin = PowerSlider.Minimum;
        var pMax = PowerSlider.Maximum;
        var tMin = TempSlider.Minimum;
        var tMax = TempSlider.Maximum;
        double temp;
        // Example with power 50–120% and temperature 65–90 °C: 110% gives 84 + 10 × 6 / 20 = 87
        // °C, and 75% gives 84 − 25 × 19 / 50 = 74.5, which Math.Round takes to the even 74.
        if (powerPct >= 100 && pMax > 100)
            temp = 84 + (powerPct - 100) * (tMax - 84) / (pMax - 100);
        else if (powerPct < 100 && pMin < 100)
            temp = 84 - (100 - powerPct) * (84 - tMin) / (100 - pMin);
        else
            temp = 84;
        // The result is clamped to the temperature slider range; when a side of the range does not
        // extend past the pivot, the pivot 84 is used and then clamped.
        return (int)Math.Round(Math.Clamp(temp, tMin, tMax));
    }

    /// <summary>
    /// Inverse of LinkedTempForPower over the same pivot. Because each direction rounds separately,
    /// power → temperature → power can land one step from the starting value.
    /// </summary>
    int LinkedPowerForTemp(double tempC)
    {
        var pMin = PowerSlider.Minimum;
        var pMax = PowerSlider.Maximum;
        var tMin = TempSlider.Minimum;
        var tMax = TempSlider.Maximum;
        double power;
        // With the same ranges, 87 °C gives 100 + 3 × 20 / 6 = 110%, and 70 °C gives 100 − 14 × 50
        // / 19 ≈ 63.2, which rounds to 63%.
        if (tempC >= 84 && tMax > 84)
            power = 100 + (tempC - 84) * (pMax - 100) / (tMax - 84);
        else if (tempC < 84 && 84 > tMin)
            power = 100 - (84 - tempC) * (100 - pMin) / (84 - tMin);
        else
            power = 100;
        return (int)Math.Round(Math.Clamp(power, pMin, pMax));
    }

    void FanSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsInitialized || _sync) return;
        FanValueInput.Text = ((int)Math.Round(FanSlider.Value)).ToString();
        MarkDirty();
    }

    /// <summary>
    /// Switching fan mode re-gates the fan slider and box. Manual mode shows the slider value; auto
    /// mode shows the measured fan percent.
    /// </summary>
    void FanMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!IsInitialized || _sync) return;
        var manual = FanManualRadio.IsChecked == true;
        FanSlider.IsEnabled = manual && Admin.IsElevated && !Admin.BrowseOnly
                              && _snap is { Ok: true, ThirdPartyActive: false, FanSupported: true };
        FanValueInput.IsEnabled = FanSlider.IsEnabled;
        if (manual) FanValueInput.Text = ((int)Math.Round(FanSlider.Value)).ToString();
        else if (_snap != null) FanValueInput.Text = _snap.FanPercent.ToString();
        MarkDirty();
    }

    /// <summary>
    /// Converts the current sliders to settings. Power goes from percent to watts and is clamped to
    /// the driver's watt range when a maximum is known; the fan percent is included even in auto
    /// mode.
    /// </summary>
    GpuTuningSettings BuildDesired()
    {
        var defaultPower = _snap != null && _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
        var wattage = WattsOf(PowerSlider.Value, defaultPower);
        if (_snap != null && _snap.MaxPowerW > 0)
            wattage = (int)Math.Round(Math.Clamp(wattage, _snap.MinPowerW, _snap.MaxPowerW));
        return new GpuTuningSettings
        {
            CoreOffset = (int)Math.Round(CoreSlider.Value),
            MemoryOffset = (int)Math.Round(MemSlider.Value),
            PowerLimitW = wattage,
            TempLimitC = (int)Math.Round(TempSlider.Value),
            FanManual = FanManualRadio.IsChecked == true,
            FanPercent = (int)Math.Round(FanSlider.Value),
        };
    }

    /// <summary>
    /// Writes the sliders to the GPU after the same gates Render uses and a confirmation that
    /// defaults to No. A successful write clears edits and runs a full re-read.
    /// </summary>
    async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_writeBusy) return;
        if (_snap == null || !_snap.Ok)
        {
            SaveStatusText.Text = "还没有可用的 GPU 读数。";
            return;
        }
        if (!_advancedAccepted)
        {
            SaveStatusText.Text = "请先阅读并同意进阶调校风险。";
            return;
        }
        if (!Admin.IsElevated || Admin.BrowseOnly)
        {
            SaveStatusText.Text = "需要管理员权限；请点“管理员重启”。";
            return;
        }
        if (_snap.ThirdPartyActive)
        {
            SaveStatusText.Text = "请先退出 MSI Afterburner，再重新读取。";
            return;
        }
        var desired = BuildDesired();
        var defaultPower = _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
        var powerPct = PercentOf(desired.PowerLimitW, defaultPower);
        var powerWatts = desired.PowerLimitW;
        var fanText = desired.FanManual ? $"手动 {desired.FanPercent}%" : "自动";
        var msg =
            $"即将写入 GPU：\n\n" +
            $"核心偏移：{Signed(desired.CoreOffset)} MHz\n" +
            $"显存偏移：{Signed(desired.MemoryOffset)} MHz\n" +
            $"功耗墙：{powerPct}%（约 {powerWatts} W）\n" +
            $"温度墙：{desired.TempLimitC} °C\n" +
            $"风扇：{fanText}\n\n" +
            "写入后会立即回读；不一致自动回滚。继续？";
        // Nothing is written unless the user explicitly picks Yes.
        if (MessageBox.Show(msg, "确认写入 GPU", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // 实验模式下写入前必须先建立还原点，创建失败时绝不继续写 GPU。
        if (ExperimentMode.Active)
        {
            SaveStatusText.Text = "正在准备实验还原点…";
            // The checkpoint is created off the UI thread; a failed checkpoint stops the write
            // before _writeBusy is set.
            var (ok, note) = await Task.Run(() => ExperimentMode.EnsureCheckpoint("显卡调校"));
            if (!ok)
            {
                SaveStatusText.Text = note;
                MessageBox.Show(note + "\n\n本次 GPU 写入已中止。", "实验模式保护",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
        }
        // Setting _writeBusy and then calling Render disables Apply, Restore and slot saving for
        // the duration of the write.
        _writeBusy = true;
        Render();
        StatusText.Text = "正在写入并回读…";
        try
        {
            var result = await Task.Run(() => GpuTuning.Apply(desired));
            MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Detail) ? "" : "\n\n" + result.Detail),
                result.Success ? "GPU 设置已写入" : "GPU 写入未完成",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (result.Success)
            {
                _dirty = false;
                // The re-read shows the values the GPU actually holds after the write.
                await RefreshAsync(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("写入异常：" + ex.Message, "GPU 写入未完成", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            // Cleared in finally and followed by Render, so the buttons come back after success,
            // failure or an exception.
            _writeBusy = false;
            Render();
        }
    }

    /// <summary>
    /// Writes the fixed defaults shown in the message (zero offsets, 100% power, 84 °C, auto fan)
    /// through GpuTuning.RestoreDefault. Without a usable snapshot it returns silently.
    /// </summary>
    async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_writeBusy) return;
        if (_snap == null || !_snap.Ok) return;
        if (!_advancedAccepted)
        {
            SaveStatusText.Text = "请先阅读并同意进阶调校风险。";
            return;
        }
        if (!Admin.IsElevated || Admin.BrowseOnly)
        {
            SaveStatusText.Text = "需要管理员权限；请点“管理员重启”。";
            return;
        }
        if (_snap.ThirdPartyActive)
        {
            SaveStatusText.Text = "请先退出 MSI Afterburner，再恢复默认。";
            return;
        }
        var defaultPower = _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
        var msg =
            "恢复默认会写入：\n\n" +
            "核心偏移 0 MHz\n" +
            $"显存偏移 0 MHz\n" +
            $"功耗墙 100%（{defaultPower:0} W）\n" +
            "温度墙 84 °C\n" +
            "风扇 自动\n\n" +
            "确认恢复？";
        if (MessageBox.Show(msg, "确认恢复默认", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        _writeBusy = true;
        Render();
        StatusText.Text = "正在恢复默认并回读…";
        try
        {
            var result = await Task.Run(() => GpuTuning.RestoreDefault());
            MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Detail) ? "" : "\n\n" + result.Detail),
                result.Success ? "已恢复默认" : "恢复未完成",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            if (result.Success)
            {
                _dirty = false;
                await RefreshAsync(true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show("恢复异常：" + ex.Message, "恢复未完成", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            _writeBusy = false;
            Render();
        }
    }

    /// <summary>
    /// Apply a chosen library profile through the same advanced write path as
    /// manual tuning. Returns the same verified outcome; never writes if the
    /// safety gates (acceptance, elevation, model match) are not satisfied.
    /// </summary>
    public async Task<GpuTuningApplyResult> ApplyLibraryProfileAsync(GpuOcProfile profile)
    {
        // Each gate returns a failed result instead of throwing, so the library window can show
        // the outcome. The first two failures return quietly, and the rest go through LibraryFail
        // to show a message.
        if (profile == null)
            return new GpuTuningApplyResult { Success = false, Message = "没有选中方案。" };
        if (_writeBusy)
            return new GpuTuningApplyResult { Success = false, Message = "正在写入 GPU，请稍候。" };
        if (_snap == null || !_snap.Ok)
            return LibraryFail("还没有可用的 GPU 读数，不能应用方案。");
        if (!_advancedAccepted)
            return LibraryFail("请先在显卡调校页阅读并同意进阶调校风险。");
        if (!Admin.IsElevated || Admin.BrowseOnly)
            return LibraryFail("需要管理员权限；请先点“管理员重启”。");
        if (_snap.ThirdPartyActive)
            return LibraryFail("请先退出 MSI Afterburner，再重新读取。");

        // The catalog checks the profile against the current snapshot and supplies the wattage to
        // use for the profile's power percent.
        var check = GpuOcProfileCatalog.Check(profile, _snap);
        if (!check.Ok)
            return LibraryFail(check.Message);

        var desired = BuildLibraryDesired(profile, check.PowerWatts);
        var msg =
            $"即将从方案库写入 GPU：\n\n" +
            $"方案：{profile.Model} / {profile.Tier}\n" +
            $"核心偏移：+{desired.CoreOffset} MHz\n" +
            $"显存偏移：+{desired.MemoryOffset} MHz\n" +
            $"功耗墙：{profile.PowerLimit}%（约 {desired.PowerLimitW} W）\n" +
            $"温度墙 / 风扇：保持当前设置\n\n" +
            (profile.Tier == "极度" ? "极度档只建议短时验证，不建议日常使用。\n\n" : "") +
            "写入后会立即回读；不一致自动回滚。继续？";
        if (MessageBox.Show(msg, "确认应用方案", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return new GpuTuningApplyResult { Success = false, Message = "已取消。" };

        if (ExperimentMode.Active)
        {
            SaveStatusText.Text = "正在准备实验还原点…";
            var (ok, note) = await Task.Run(() => ExperimentMode.EnsureCheckpoint("显卡调校 · 方案库"));
            if (!ok)
            {
                SaveStatusText.Text = note;
                MessageBox.Show(note + "\n\n本次 GPU 写入已中止。", "实验模式保护",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return new GpuTuningApplyResult { Success = false, Message = note };
            }
        }

        _writeBusy = true;
        Render();
        StatusText.Text = "正在应用方案并回读…";
        try
        {
            var result = await Task.Run(() => GpuTuning.Apply(desired));
            MessageBox.Show(result.Message + (string.IsNullOrWhiteSpace(result.Detail) ? "" : "\n\n" + result.Detail),
                result.Success ? "GPU 方案已应用" : "GPU 方案未应用",
                MessageBoxButton.OK,
                result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
            // On success the written settings are stored as the last applied in GpuTuningStore,
            // loaded into the sliders and then re-read.
            if (result.Success)
            {
                _dirty = false;
                GpuTuningStore.State.LastApplied = desired;
                GpuTuningStore.Save();
                LoadSettingsToSliders(desired);
                await RefreshAsync(true);
            }
            return result;
        }
        catch (Exception ex)
        {
            MessageBox.Show("应用方案异常：" + ex.Message, "GPU 方案未应用", MessageBoxButton.OK, MessageBoxImage.Error);
            return new GpuTuningApplyResult { Success = false, Message = ex.Message };
        }
        finally
        {
            _writeBusy = false;
            Render();
        }
    }

    /// <summary>
    /// Toggles the logon auto-apply entry. When one exists: Yes replaces it, No removes it and
    /// Cancel leaves it. Removing it needs only elevation.
    /// </summary>
    void AutoApply_Click(object sender, RoutedEventArgs e)
    {
        if (_writeBusy) return;
        if (!Admin.IsElevated || Admin.BrowseOnly)
        {
            MessageBox.Show("需要管理员权限才能配置开机自动；请先点“管理员重启”。", "开机自动", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var state = GpuOcAutoApply.State;
        var replacing = false;
        if (state.Enabled)
        {
            var choice = MessageBox.Show(
                "当前开机方案：\n\n" + state.Label + "\n\n是：用当前滑杆配置覆盖开机方案\n否：移除开机自动\n取消：保持现状",
                "开机自动", MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
            if (choice == MessageBoxResult.Cancel) return;
            if (choice == MessageBoxResult.No)
            {
                if (!GpuOcAutoApply.Disable(out var error))
                {
                    MessageBox.Show(error, "移除开机方案失败", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                SaveStatusText.Text = "已移除开机自动应用。";
                Render();
                return;
            }
            replacing = true;
        }
        if (!_advancedAccepted)
        {
            MessageBox.Show("请先在显卡调校页阅读并同意进阶调校风险。", "开机自动", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_snap == null || !_snap.Ok)
        {
            MessageBox.Show("还没有可用的 GPU 读数，不能配置开机方案。", "开机自动", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        if (_snap.ThirdPartyActive)
        {
            MessageBox.Show("请先退出 MSI Afterburner，再配置开机方案。", "开机自动", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Saves the slider targets, not the GPU's current values; the confirmation warns about
        // this when unsaved edits exist.
        var desired = BuildDesired();
        var defaultPower = _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
        var powerPct = PercentOf(desired.PowerLimitW, defaultPower);
        var fanText = desired.FanManual ? $"手动 {desired.FanPercent}%" : "自动";
        var note = _dirty
            ? "\n\n注意：当前滑杆有尚未写入 GPU 的修改，开机方案会保存滑杆上的目标值，而不是 GPU 当前值。"
            : "";
        var msg = $"将把当前调校保存为开机方案：\n\n" +
                  $"核心偏移：{Signed(desired.CoreOffset)} MHz\n" +
                  $"显存偏移：{Signed(desired.MemoryOffset)} MHz\n" +
                  $"功耗墙：{powerPct}%（约 {desired.PowerLimitW} W）\n" +
                  $"温度墙：{desired.TempLimitC} °C\n" +
                  $"风扇：{fanText}\n\n" +
                  "Windows 登录后约 20 秒由最高权限计划任务应用；仅当显卡型号与现在一致时执行。" +
                  note + "\n\n继续？";
        if (MessageBox.Show(msg, "配置开机自动", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
            return;
        // Falls back to the main module path when ProcessPath is empty; an empty string is passed
        // if both are missing.
        var exePath = Environment.ProcessPath;
        if (string.IsNullOrWhiteSpace(exePath))
            exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        var label = $"当前调校 · 核心 {Signed(desired.CoreOffset)} / 显存 {Signed(desired.MemoryOffset)} · {powerPct}%";
        // Stores the raw GPU name together with a normalized model key; Render compares that key
        // against the current card to flag a model change.
        if (!GpuOcAutoApply.Enable(desired, _snap.GpuName, GpuOcProfileCatalog.Normalize(_snap.GpuName), label, exePath, out var err))
        {
            MessageBox.Show(err, "配置开机方案失败", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        SaveStatusText.Text = replacing
            ? "已更新开机自动；Windows 登录后自动应用。"
            : "已配置开机自动；Windows 登录后自动应用。";
        MessageBox.Show(
            (replacing ? "已用当前配置更新开机方案。\n\n" : "已保存为开机方案。\n\n") +
            "Windows 登录后约 20 秒自动应用；换卡或型号不匹配会跳过。",
            replacing ? "开机自动已更新" : "开机自动已配置",
            MessageBoxButton.OK,
            MessageBoxImage.Information);
        Render();
    }

    /// <summary>
    /// Reports a library failure both on the page and in a message box, and returns it as a failed
    /// result.
    /// </summary>
    GpuTuningApplyResult LibraryFail(string message)
    {
        SaveStatusText.Text = message;
        MessageBox.Show(message, "方案不可应用", MessageBoxButton.OK, MessageBoxImage.Warning);
        return new GpuTuningApplyResult { Success = false, Message = message };
    }

    GpuTuningSettings BuildLibraryDesired(GpuOcProfile profile, int powerWatts)
    {
        // Keep the user's current temp target and fan mode; only replace the
        // core/memory offsets and power-limit percentage from the profile.
        var snap = _snap!;
        // Manual fan mode is kept only when the fan is supported. The fan percent falls back from
        // the control level to the measured percent to the fan minimum.
        var manualFan = snap.FanSupported && snap.FanManual;
        var fanPercent = snap.FanControlLevel > 0 ? snap.FanControlLevel
            : snap.FanPercent > 0 ? snap.FanPercent
            : snap.FanMin;
        return new GpuTuningSettings
        {
            CoreOffset = profile.CoreOffset,
            MemoryOffset = profile.MemoryOffset,
            PowerLimitW = powerWatts,
            TempLimitC = snap.TempTargetC > 0 ? snap.TempTargetC : 84,
            FanManual = manualFan,
            FanPercent = fanPercent,
        };
    }

    /// <summary>
    /// Loads settings into the sliders under _sync, converting watts back to a percent of default
    /// power; it does not mark the page dirty.
    /// </summary>
    void LoadSettingsToSliders(GpuTuningSettings settings)
    {
        var snap = _snap;
        if (snap == null || settings == null) return;
        var defaultPower = snap.DefaultPowerW > 0 ? snap.DefaultPowerW : 285;
        _sync = true;
        try
        {
            CoreSlider.Value = Math.Clamp(settings.CoreOffset, (int)CoreSlider.Minimum, (int)CoreSlider.Maximum);
            MemSlider.Value = Math.Clamp(settings.MemoryOffset, (int)MemSlider.Minimum, (int)MemSlider.Maximum);
            PowerSlider.Value = Math.Clamp(PercentOf(settings.PowerLimitW, defaultPower), PowerSlider.Minimum, PowerSlider.Maximum);
            TempSlider.Value = Math.Clamp(settings.TempLimitC, (int)TempSlider.Minimum, (int)TempSlider.Maximum);
            FanSlider.Value = Math.Clamp(settings.FanPercent, (int)FanSlider.Minimum, (int)FanSlider.Maximum);
            FanAutoRadio.IsChecked = !settings.FanManual;
            FanManualRadio.IsChecked = settings.FanManual;
        }
        finally { _sync = false; }
        SyncNumberInputsFromSliders();
    }

    // slot selection is UI-only until Apply is pressed
    void Slot_Checked(object sender, RoutedEventArgs e)
    {
        // The radio Tag holds the zero-based slot index as text; a missing or unparsable tag
        // leaves the selection unchanged.
        if (sender is not RadioButton rb || rb.Tag is not string tag) return;
        if (!int.TryParse(tag, out var idx)) return;
        _selectedSlot = idx;
        var p = GpuTuningStore.Slot(idx);
        // Selecting an empty slot records the index for saving but leaves the sliders untouched.
        if (!p.Occupied)
        {
            SaveStatusText.Text = $"档位 {idx + 1} 为空；点“保存当前到档位”写入本地存档。";
            return;
        }
        var defaultPower = _snap != null && _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
        _sync = true;
        try
        {
            CoreSlider.Value = Math.Clamp(p.CoreOffset, (int)CoreSlider.Minimum, (int)CoreSlider.Maximum);
            MemSlider.Value = Math.Clamp(p.MemoryOffset, (int)MemSlider.Minimum, (int)MemSlider.Maximum);
            PowerSlider.Value = Math.Clamp(PercentOf(p.PowerLimitW, defaultPower), (int)PowerSlider.Minimum, (int)PowerSlider.Maximum);
            TempSlider.Value = Math.Clamp(p.TempLimitC, (int)TempSlider.Minimum, (int)TempSlider.Maximum);
            // A stored fan percent of zero leaves the fan slider where it is, and the box shows a
            // dash instead.
            if (p.FanPercent > 0)
                FanSlider.Value = Math.Clamp(p.FanPercent, (int)FanSlider.Minimum, (int)FanSlider.Maximum);
            FanAutoRadio.IsChecked = !p.FanManual;
            FanManualRadio.IsChecked = p.FanManual;
        }
        finally { _sync = false; }
        SyncNumberInputsFromSliders();
        if (p.FanPercent <= 0) FanValueInput.Text = "—";
        // _dirty is set directly, because the slider changes above ran under _sync and MarkDirty
        // would have ignored them; this also stops the timer from overwriting the loaded slot.
        _dirty = true;
        FanSlider.IsEnabled = _advancedAccepted && Admin.IsElevated && !Admin.BrowseOnly
                              && _snap is { Ok: true, ThirdPartyActive: false } && p.FanManual;
        FanValueInput.IsEnabled = FanSlider.IsEnabled;
        ApplyBtn.IsEnabled = _advancedAccepted && Admin.IsElevated && !Admin.BrowseOnly
                             && _snap is { Ok: true, ThirdPartyActive: false };
        RestoreBtn.IsEnabled = ApplyBtn.IsEnabled;
        StatusText.Text = Localization.T("已载入档位 {0}：修改尚未写入。", idx + 1);
        SaveStatusText.Text = "点“应用设置”后才会写入 GPU。";
    }

    // saving a slot writes only local settings, never the GPU
    void SaveSlot_Click(object sender, RoutedEventArgs e)
    {
        // The status line reports when no successful read exists yet.
        if (_snap == null || !_snap.Ok)
        {
            SaveStatusText.Text = "还没有可保存的 GPU 读数。";
            return;
        }
        // Slots save the live GPU readings, not the slider targets. Memory uses the Pstates20
        // offset when memory is writable, then the boost-table offset, then a positive clock gap,
        // then the Pstates offset, in the same order as Render.
        var memoryOffset = _snap.MemorySupported ? _snap.MemoryOffset
            : _snap.BoostMemoryReadable ? _snap.BoostMemoryOffset
            : (_snap.MaxMemoryMhz > 0 && _snap.MemoryMhz > _snap.MaxMemoryMhz
                ? _snap.MemoryMhz - _snap.MaxMemoryMhz : _snap.MemoryOffset);
        // Power is rounded from the live limit in watts; the temperature target and fan state come
        // straight from the snapshot.
        var s = new GpuTuningSettings
        {
            CoreOffset = _snap.EffectiveCoreOffset,
            MemoryOffset = memoryOffset,
            PowerLimitW = (int)Math.Round(_snap.PowerLimitW),
            TempLimitC = _snap.TempTargetC,
            FanManual = _snap.FanManual,
            FanPercent = _snap.FanControlLevel > 0 ? _snap.FanControlLevel : _snap.FanPercent,
        };
        // Overwrites the selected slot under a name built from its one-based number; a failed save
        // shows the store's error and leaves the slot list unchanged.
        if (!GpuTuningStore.SaveSlot(_selectedSlot, "档位 " + (_selectedSlot + 1), s, out var err))
        {
            SaveStatusText.Text = err;
            return;
        }
        // Redraws all five slot captions and reasserts the selected radio after saving.
        RefreshSlots();
        _slotButtons[_selectedSlot].IsChecked = true;
        SaveStatusText.Text = $"已保存到档位 {_selectedSlot + 1}（本地存档，未写 GPU）。";
    }

    /// <summary>
    /// Width-based reflow. For example, at 900 px the hint is hidden and 5 columns are used; at 700
    /// px it switches to 4 columns. A zero width before the first layout pass skips the update.
    /// </summary>
    void ApplyResponsiveLayout()
    {
        var w = ActualWidth;
        if (w <= 0 || SlotHint == null || SlotGrid == null) return;
        SlotHint.Visibility = w < 1080 ? Visibility.Collapsed : Visibility.Visible;
        SlotGrid.Columns = w < 760 ? 4 : 5;
    }

    /// <summary>
    /// Redraws all five slots from the store. Each slot's power percent uses the current snapshot's
    /// default power, or 285 W before the first read, so the captions can change after a read.
    /// </summary>
    void RefreshSlots()
    {
        for (var i = 0; i < 5; i++)
        {
            var p = GpuTuningStore.Slot(i);
            var defaultPower = _snap != null && _snap.DefaultPowerW > 0 ? _snap.DefaultPowerW : 285;
            _slotNames[i].Text = p.Occupied ? Localization.T(p.Name) : Localization.T("空档位");
            _slotMetas[i].Text = p.Occupied
                ? $"{Signed(p.CoreOffset)} / {Signed(p.MemoryOffset)} · {PercentOf(p.PowerLimitW, defaultPower)}%"
                : "—";
            _slotNames[i].Foreground = Br(p.Occupied ? "Ink" : "InkFaint");
        }
    }
}
