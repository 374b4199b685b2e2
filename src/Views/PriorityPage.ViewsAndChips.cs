/*
 * Holds the priority page's shared state and constructor, view switching and the CPU chip grid.
 * The constructor fills the level combos, builds the chips and presets, selects all cores, loads
 * the background and timer settings, and defers the first process load until Loaded. Chips are
 * stored in _chips keyed by logical CPU index. ToggleChip and SetMask edit _picked, and PaintChips
 * redraws every chip from that set and updates the selection count. AllCores and PhysicalMask
 * derive bitmasks from the layout, and the presets, detail loading and apply flows rely on them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;
using static Obtetec.Core.Localization;

namespace Obtetec.Views;

public partial class PriorityPage
{
    /// <summary>
    /// The process whose detail view is open; BackToList_Click sets it to null, and Ready refuses
    /// actions while it is null.
    /// </summary>
    private ProcRow? _selected;
    /// <summary>
    /// The snapshot taken when the detail view opens, which Restore writes back. _live is replaced
    /// after each successful apply, so the stats show current values.
    /// </summary>
    private ProcessTuner.ProcState? _original;
    private ProcessTuner.ProcState? _live;
    private List<ProcRow> _rows = new();
    /// <summary>
    /// The layout is read once at construction; the chips, presets and every mask are sized from
    /// its Count.
    /// </summary>
    private readonly CpuLayout _layout = Scheduler.Layout();
    /// <summary>
    /// Logical CPU indices currently selected; SetMask and ToggleChip both keep it non-empty.
    /// </summary>
    private readonly HashSet<int> _picked = new();
    private readonly Dictionary<int, Border> _chips = new();
    private List<ProcessTuner.ReclaimRow> _reclaimRows = new();
    /// <summary>
    /// Pairs each reclaim candidate's PID with its checkbox; it is rebuilt on each
    /// RenderReclaimRows.
    /// </summary>
    private readonly List<(int Pid, CheckBox Check)> _reclaimChecks = new();
    /// <summary>
    /// The timer ignore list lives in a JSON file under the roaming AppData folder.
    /// </summary>
    private readonly string _timerIgnorePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec", "timer_ignore.json");

    public PriorityPage()
    {
        InitializeComponent();
        // Only levels with values 1 to 5 are offered, and index 4 selects the fifth of those
        // entries.
        LevelCombo.ItemsSource = Priority.Levels.Where(l => l.Value > 0 && l.Value <= 5).Select(l => new LevelItem { Label = l.Label, Value = l.Value }).ToList();
        LevelCombo.SelectedIndex = 4;
        // Plain strings rather than LevelItems, so SelectComboValue does nothing here. IoLevel
        // maps index 0, 1 and 2 to 1, 2 and 3.
        IoCombo.ItemsSource = new[] { "低", "常规", "高" };
        IoCombo.SelectedIndex = 1;
        // -1 stands for "do not set". SelectComboValue falls back to this entry for any value the
        // list lacks.
        MemCombo.ItemsSource = new List<LevelItem>
        {
            new() { Label = "不设置", Value = -1 },
            new() { Label = "很低", Value = 1 },
            new() { Label = "低", Value = 2 },
            new() { Label = "中", Value = 3 },
            new() { Label = "低于常规", Value = 4 },
            new() { Label = "常规", Value = 5 },
        };
        MemCombo.SelectedIndex = 0;
        // 0 is a real GPU level here, so -1 rather than 0 is the "do not set" entry.
        GpuCombo.ItemsSource = new List<LevelItem>
        {
            new() { Label = "不设置", Value = -1 },
            new() { Label = "空闲", Value = 0 },
            new() { Label = "低于常规", Value = 1 },
            new() { Label = "常规", Value = 2 },
            new() { Label = "高于正常", Value = 3 },
            new() { Label = "高", Value = 4 },
        };
        GpuCombo.SelectedIndex = 0;
        // This list has no -1 entry. An unmatched value leaves SelectedItem null, and GpuPref then
        // reads 0.
        GpuPrefCombo.ItemsSource = new List<LevelItem>
        {
            new() { Label = "Windows 默认", Value = 0 },
            new() { Label = "省电 GPU", Value = 1 },
            new() { Label = "高性能 GPU", Value = 2 },
        };
        GpuPrefCombo.SelectedIndex = 0;
        RuleLevelCombo.ItemsSource = Priority.Levels.Where(l => l.Value > 0 && l.Value <= 5).Select(l => new LevelItem { Label = l.Label, Value = l.Value }).ToList();
        RuleLevelCombo.SelectedIndex = 4;

        // The chips must exist before SetMask runs, because SetMask calls PaintChips, which
        // iterates _chips.
        BuildChips();
        BuildPresets();
        SetMask(AllCores());
        LoadBgSettings();
        RenderTimerIgnores();
        // The process list is not read until the page is loaded.
        Loaded += (_, _) => RefreshAsync();

        var seed = Environment.GetEnvironmentVariable("OBTETEC_SEARCH");
        // Setting Search.Text raises Search_TextChanged, so Render first runs against the
        // still-empty _rows, then again once RefreshAsync finishes.
        if (!string.IsNullOrEmpty(seed)) Search.Text = seed;
    }

    private ulong AllCores()
    {
        // 64 个及以上逻辑处理器直接返回全 1：1UL << 64 的移位数会取模，减 1 后得到 0，而亲和性写 0 会被 Windows 拒绝。
        if (_layout.Count >= 64) return ulong.MaxValue;
        // For example, with 12 logical CPUs this returns (1 << 12) - 1 = 0xFFF.
        return (1UL << _layout.Count) - 1;
    }

    // ---- 视图切换 ----
    private void SetView(ScrollViewer view)
    {
        // Exactly one of the five scroll views is visible after each switch.
        foreach (var sv in new[] { ListView, DetailView, RulesView, TimerView, BackgroundView })
            sv.Visibility = ReferenceEquals(sv, view) ? Visibility.Visible : Visibility.Collapsed;
        view.ScrollToTop();
    }

    private void BackToList_Click(object sender, RoutedEventArgs e)
    {
        // Clearing the selection stops RefreshRules from updating a detail summary that is no
        // longer shown.
        _selected = null;
        SetView(ListView);
        RefreshAsync();
    }

    private void ShowRules_Click(object sender, RoutedEventArgs e)
    {
        // Prefills the rule path with the snapshot's full path when there is one, otherwise with
        // the exe name.
        if (_selected != null) RulePathBox.Text = string.IsNullOrWhiteSpace(_original?.Path) ? _selected.Exe : _original.Path;
        RefreshRules();
        SetView(RulesView);
    }

    private void ShowTimer_Click(object sender, RoutedEventArgs e)
    {
        RenderTimerIgnores();
        // The handlers ignore their arguments, so null is passed.
        DetectTimer_Click(null, null);
        SetView(TimerView);
    }

    private void ShowBg_Click(object sender, RoutedEventArgs e)
    {
        LoadBgSettings();
        Preview_Click(null, null);
        SetView(BackgroundView);
    }

    // ---- 芯片：物理核为主，SMT 线程、L3 组合为辅 ----
    private void BuildChips()
    {
        // Rebuilds one chip per logical CPU, labelled with core and thread numbers from CpuDetails
        // when a matching Index exists. Each chip stores its index in Tag and is registered in
        // _chips. The topology line then shows the CPU name, the counts and the physical mask in
        // hex.
        CoreChips.Children.Clear();
        _chips.Clear();
        var details = ProcessTuner.CpuDetails();
        for (int i = 0; i < _layout.Count; i++)
        {
            // A copy made for each iteration, so the lambdas and Tag do not share the loop
            // counter.
            int cpu = i;
            // CPUs missing from CpuDetails get "C? · T?" and a plain "CPU n" tooltip.
            var detail = details.FirstOrDefault(x => x.Index == cpu);
            var panel = new StackPanel { Margin = new Thickness(5, 3, 5, 3) };
            panel.Children.Add(new TextBlock { Text = "CPU " + cpu, FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 10.5, HorizontalAlignment = HorizontalAlignment.Center });
            panel.Children.Add(new TextBlock { Text = detail != null ? $"C{detail.Core} · T{detail.Thread}" : "C? · T?", FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 9.5, HorizontalAlignment = HorizontalAlignment.Center, Opacity = .72 });
            panel.Children.Add(new TextBlock { Text = detail?.Ccd ?? "", FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 9.0, HorizontalAlignment = HorizontalAlignment.Center, Opacity = .55 });
            var chip = new Border
            {
                Child = panel, Width = 64, Height = 48, Margin = new Thickness(0, 0, 6, 6), CornerRadius = new CornerRadius(6),
                BorderThickness = new Thickness(1), Cursor = System.Windows.Input.Cursors.Hand, Tag = cpu,
                ToolTip = detail != null
                    ? T("组 {0} · CPU {1}", detail.Group, detail.Index) + Environment.NewLine
                      + T("物理核 {0} · 线程 {1}", detail.Core, detail.Thread) + Environment.NewLine
                      + T("{0}（共享 L3 推定）", detail.Ccd) + Environment.NewLine
                      + T("L3 {0} MB · CPU Set ID {1}", detail.L3Mb, detail.SetId)
                    : "CPU " + cpu,
            };
            // The index is read back from Tag when the chip is clicked.
            chip.MouseLeftButtonUp += (_, _) => ToggleChip((int)chip.Tag);
            _chips[cpu] = chip;
            CoreChips.Children.Add(chip);
        }
        TopologyText.Text = T("{0} · {1} 个逻辑处理器 · {2} 个物理核 · 物理核掩码 0x{3:X}",
            Hardware.CpuName(), _layout.Count, _layout.Cores.Count, PhysicalMask());
        PaintChips();
    }

    /// <summary>
    /// Takes the lowest logical CPU of each core. For example, core masks 0x3 and 0xC give 0x1 |
    /// 0x4 = 0x5.
    /// </summary>
    private ulong PhysicalMask()
    {
        ulong mask = 0;
        foreach (var core in _layout.Cores)
            mask |= LowestBit(core);
        return mask;
    }

    private void ToggleChip(int index)
    {
        // 取消勾选不能把最后一个也清掉——亲和性掩码至少 1 位，否则申请会被内核拒绝。
        if (!_picked.Remove(index)) _picked.Add(index);
        if (_picked.Count == 0) _picked.Add(index);
        PaintChips();
    }

    /// <summary>
    /// Looks up the brushes once and colours each chip's background, border and every TextBlock
    /// from its membership in _picked. The CPU Set count is shown only while the CPU sets box is
    /// checked, which is why CpuSetsCheck_Click repaints.
    /// </summary>
    private void PaintChips()
    {
        var accent = (Brush)FindResource("Accent");
        var tint = (Brush)FindResource("AccentTint");
        var line = (Brush)FindResource("Line");
        var faint = (Brush)FindResource("InkFaint");
        foreach (var (index, chip) in _chips)
        {
            bool on = _picked.Contains(index);
            chip.Background = on ? tint : Brushes.Transparent;
            chip.BorderBrush = on ? accent : line;
            if (chip.Child is StackPanel sp)
                foreach (var tb in sp.Children.OfType<TextBlock>())
                    tb.Foreground = on ? accent : faint;
        }
        int threads = _picked.Count, sets = Scheduler.CpuSetIds(Mask()).Count;
        MaskText.Text = $"已选 {threads} / {_layout.Count}" + (UseCpuSets ? $" · {sets} 个 Set" : "");
    }
}
