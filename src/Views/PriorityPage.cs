/*
 * Wires the detail, rules, timer and background-reclaim views of the priority page to the core
 * scheduling helpers. Opening a process snapshots its state into _original and _live, then loads
 * the controls from a saved rule when one exists and from that snapshot otherwise. Each
 * detail-view action checks Ready and administrator rights, runs its blocking work through
 * Task.Run, then resnapshots on success and redraws the stats and status line. Rules are persisted
 * through Scheduler, the timer ignore list through a JSON file, and reclaim settings through
 * BackgroundReclaim. The public Dev methods drive the same paths synchronously.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;
using static Obtetec.Core.Localization;
using static Obtetec.Core.ProcessTuner;

namespace Obtetec.Views;

public partial class PriorityPage
{
    // 测试注入：OBTETEC_SEARCH 预填进程列表的搜索框，供 UI 探针查看匹配结果。
    #region 列表、搜索与详情
    private void Search_TextChanged(object sender, TextChangedEventArgs e) => Render();

    /// <summary>
    /// Reloads the process list without changing the current view.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAsync();

    /// <summary>
    /// Sets up the detail view for one row. _live starts as the same snapshot as _original and
    /// changes only after a successful apply. Stats and controls are filled before the view is
    /// shown.
    /// </summary>
    private void OpenDetail(ProcRow row)
    {
        _selected = row;
        // The snapshot is taken synchronously on the UI thread.
        _original = Snapshot(row.Exe);
        _live = _original;
        SelectedText.Text = row.Exe;
        // Falls back to the row's description when the snapshot has no path.
        SelectedPathText.Text = string.IsNullOrWhiteSpace(_original.Path) ? row.Desc : _original.Path;
        GuardBadge.Visibility = row.Protected ? Visibility.Visible : Visibility.Collapsed;
        DetailNote.Text = row.Protected ? "反作弊 / 安全组件：代码层硬性排除，不打开句柄，也不允许调度。"
                        : (row.Instances <= 0 ? "已安装 · 当前未运行；可以只保存规则，等它启动再套用。"
                                              : $"{row.Instances} 个实例 · {row.MemoryMB} MB · 修改前先记录原值");
        DetailNote.Foreground = (Brush)FindResource(row.Protected ? "AuroraAmber" : "InkSoft");
        RefreshStats();
        LoadControls();
        // For protected rows every listed action button is disabled, and Ready rejects them as
        // well.
        bool managed = !row.Protected;
        foreach (FrameworkElement el in new FrameworkElement[] { ApplyBtn, SaveRuleBtn, RestoreBtn, ApplyAffinityBtn,
                 ApplySetBtn, ClearSetBtn, ClearAffinityBtn, ApplyExtrasBtn, ManageRulesBtn, ClearRuleBtn })
            el.IsEnabled = managed;
        SetView(DetailView);
    }

    /// <summary>
    /// Each control takes the saved rule's value first, then the snapshot's, then a default. For
    /// example, a level of 0 in both rule and snapshot gives 5. Does nothing when no process is
    /// selected.
    /// </summary>
    private void LoadControls()
    {
        if (_selected == null) return;
        var rule = Scheduler.FindRule(_selected.Exe);
        int level = rule != null && rule.Priority > 0 ? rule.Priority
                  : (_original.Priority > 0 ? _original.Priority : 5);
        SelectComboValue(LevelCombo, level);
        // With no rule, io is -1, so the IO box is unchecked and the combo rests on index 1. Rule
        // values 1, 2 and 3 select indices 0, 1 and 2.
        int io = rule?.IoPriority ?? -1;
        IoCheck.IsChecked = io >= 0;
        IoCombo.SelectedIndex = io > 0 ? Math.Min(2, io - 1) : 1;
        IoCombo.IsEnabled = io >= 0;
        // A rule's memory value is used as stored, even -1. The snapshot's value counts only when
        // it is above 0.
        SelectComboValue(MemCombo, rule?.MemoryPriority ?? (_original.MemoryPriority > 0 ? _original.MemoryPriority : -1));
        // The snapshot's GPU level is used only when it was readable.
        SelectComboValue(GpuCombo, rule?.GpuPriority ?? (_original.GpuReadable ? _original.GpuPriority : -1));
        SelectComboValue(GpuPrefCombo, rule != null && rule.GpuPreference >= 0 ? rule.GpuPreference : _original.GpuPreference);
        EcoCheck.IsChecked = rule?.EcoQos ?? _original.EcoQos;
        // Priority boost defaults to on when there is no rule and the snapshot could not read it.
        BoostCheck.IsChecked = rule?.PriorityBoost ?? (_original.BoostReadable ? _original.PriorityBoost : true);
        CpuSetsCheck.IsChecked = rule?.UseCpuSets ?? (_original.CpuSets.Length > 0);
        // An affinity of 0 counts as unset. For example, a rule affinity of 0 with a snapshot of
        // 0x0F picks 0x0F, and 0 in both picks all cores.
        ulong mask = rule != null && rule.Affinity > 0
            ? rule.Affinity
            : (_original.Affinity > 0 ? _original.Affinity : AllCores());
        SetMask(mask);
        UpdateRuleSummary(rule);
    }

    /// <summary>
    /// A null rule shows "not set" and hides the clear-rule button; otherwise the button is shown
    /// beside the level and mask summary.
    /// </summary>
    private void UpdateRuleSummary(SchedRule rule)
    {
        if (rule == null)
        {
            DetailRuleText.Text = "未设置";
            RuleNoteText.Text = "当前只在本次运行生效时，不会写入规则；保存后下次启动自动套用。";
            ClearRuleBtn.Visibility = Visibility.Collapsed;
            return;
        }
        DetailRuleText.Text = Priority.Label(rule.Priority) + " · " + DescribeMask(rule.Affinity);
        RuleNoteText.Text = "总是规则已启用：exe 一启动就套用。下方「移除当前规则」会同时把运行实例恢复到常规优先级。";
        ClearRuleBtn.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Prefers _live over _original. With no snapshot, or an unreadable one, it shows nine dash
    /// cards and the snapshot's Note or a "no running instance" hint. Unreadable GPU, efficiency
    /// and boost values are flagged in amber.
    /// </summary>
    private void RefreshStats()
    {
        StatsGrid.Children.Clear();
        if (_selected == null) return;
        var s = _live ?? _original;
        if (s == null || !s.Readable)
        {
            CurrentHint.Text = s?.Note ?? "没有运行实例";
            AddStat("CPU 优先级", "—", false);
            AddStat("CPU 亲和性", "—", false);
            AddStat("CPU 集合", "—", false);
            AddStat("内存优先级", "—", false);
            AddStat("I/O 优先级", "—", false);
            AddStat("GPU 调度", "—", false);
            AddStat("GPU 首选项", "—", false);
            AddStat("效率模式", "—", false);
            AddStat("动态提升", "—", false);
            return;
        }
        CurrentHint.Text = $"PID {s.Pid} · 读取于当前实例";
        AddStat("CPU 优先级", s.Priority > 0 ? Priority.Label(s.Priority) : "—", false);
        // When any CPU sets are bound, the affinity card shows the set constraint instead of the
        // mask.
        AddStat("CPU 亲和性", s.CpuSets.Length > 0 ? "由 CPU 集合约束" : DescribeMask(s.Affinity), false);
        AddStat("CPU 集合", s.CpuSets.Length > 0 ? $"已绑定 · {s.CpuSets.Length} 组" : "系统默认", false);
        AddStat("内存优先级", MemLabel(s.MemoryPriority), false);
        AddStat("I/O 优先级", IoLabel(s.IoPriority), false);
        AddStat("GPU 调度", s.GpuReadable ? GpuLabel(s.GpuPriority) : "驱动不支持/不可读", !s.GpuReadable);
        AddStat("GPU 首选项", PrefLabel(s.GpuPreference), false);
        AddStat("效率模式", s.EcoReadable ? (s.EcoQos ? "开启" : "高性能") : "不可读", !s.EcoReadable);
        AddStat("动态提升", s.BoostReadable ? (s.PriorityBoost ? "开启" : "关闭") : "不可读", !s.BoostReadable);
    }

    private void AddStat(string label, string value, bool warn)
    {
        var border = new Border
        {
            BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(8),
            Margin = new Thickness(0, 0, 8, 8), Padding = new Thickness(10, 8, 10, 8), Background = Brushes.Transparent,
        };
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = label, FontFamily = (FontFamily)FindResource("FontMono"),
            FontSize = 10.5, Foreground = (Brush)FindResource("InkFaint") });
        panel.Children.Add(new TextBlock { Text = value, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource(warn ? "AuroraAmber" : "Ink"), Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis });
        border.Child = panel;
        StatsGrid.Children.Add(border);
    }

    /// <summary>
    /// Works only on LevelItem lists. An unmatched value selects the -1 entry, or null when the
    /// list has none.
    /// </summary>
    private static void SelectComboValue(ComboBox combo, int value)
    {
        var items = combo.ItemsSource as IEnumerable<LevelItem>;
        if (items == null) return;
        var pick = items.FirstOrDefault(x => x.Value == value) ?? items.FirstOrDefault(x => x.Value == -1);
        combo.SelectedItem = pick;
    }

    private string DescribeMask(ulong mask)
    {
        ulong all = AllCores();
        // Zero and the full mask both read as all cores. Otherwise the set bits are counted, so
        // 0x0F on 8 CPUs gives 4.
        if (mask == 0 || mask == all) return "全核";
        int count = 0;
        for (int i = 0; i < 64; i++) if ((mask & (1UL << i)) != 0) count++;
        return count + " 线程";
    }

    /// <summary>
    /// Values outside each table show a dash, except PrefLabel, which maps everything but 1 and 2
    /// to the Windows default.
    /// </summary>
    private static string MemLabel(int v) => v switch { 1 => "很低", 2 => "低", 3 => "中", 4 => "低于常规", 5 => "常规", _ => "—" };
    private static string IoLabel(int v) => v switch { 1 => "低", 2 => "常规", 3 => "高", _ => "—" };
    private static string GpuLabel(int v) => v switch { 0 => "空闲", 1 => "低于常规", 2 => "常规", 3 => "高于正常", 4 => "高", _ => "—" };
    private static string PrefLabel(int v) => v switch { 1 => "省电 GPU", 2 => "高性能 GPU", _ => "Windows 默认" };

    /// <summary>
    /// The fallbacks when nothing is selected are level 5, memory and GPU -1, and preference 0.
    /// IoLevel is -1 unless the IO box is checked.
    /// </summary>
    private int Level => LevelCombo.SelectedItem is LevelItem l ? l.Value : 5;
    private int IoLevel => IoCheck.IsChecked == true ? IoCombo.SelectedIndex + 1 : -1;
    private int MemLevel => MemCombo.SelectedItem is LevelItem l ? l.Value : -1;
    private int GpuLevel => GpuCombo.SelectedItem is LevelItem l ? l.Value : -1;
    private int GpuPref => GpuPrefCombo.SelectedItem is LevelItem l ? l.Value : 0;
    private bool UseCpuSets => CpuSetsCheck.IsChecked == true;

    private void IoCheck_Click(object sender, RoutedEventArgs e) => IoCombo.IsEnabled = IoCheck.IsChecked == true;
    /// <summary>
    /// Repaints so the CPU Set count in MaskText appears or disappears.
    /// </summary>
    private void CpuSetsCheck_Click(object sender, RoutedEventArgs e) => PaintChips();
    #endregion

    #region 应用与还原
    private async void Apply_Click(object sender, RoutedEventArgs e) => await ApplyFlow(false);

    private async void Save_Click(object sender, RoutedEventArgs e) => await ApplyFlow(true);

    /// <summary>
    /// Reads every control on the UI thread before any Task.Run, so the background work never
    /// touches controls. The rule is saved before the live apply, so it is kept even when no
    /// instance is running.
    /// </summary>
    private async Task ApplyFlow(bool saveRule)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("调整进程调度")) { SayDetail("需要管理员权限才能改别的进程。", true); return; }
        int level = Level;
        ulong mask = Mask();
        int io = IoLevel, mem = MemLevel, gpu = GpuLevel;
        bool sets = UseCpuSets, eco = EcoCheck.IsChecked == true, boost = BoostCheck.IsChecked == true;
        int pref = GpuPref;
        string prefPath = _original?.Path;
        if (saveRule)
        {
            // The rule path comes from the snapshot, then from an existing rule, then is left
            // empty.
            string path = string.IsNullOrWhiteSpace(_original?.Path) ? (Scheduler.FindRule(exe)?.Path ?? "") : _original.Path;
            Scheduler.UpsertRule(new SchedRule
            {
                Exe = exe, Path = path, Priority = level, Affinity = mask, Auto = true,
                IoPriority = io, MemoryPriority = mem, GpuPriority = gpu,
                UseCpuSets = sets, EcoQos = eco, PriorityBoost = boost, GpuPreference = pref,
            });
        }

        // ApplyLive returns the number of instances applied, the number skipped and an error text.
        var (ok, skipped, err) = await Task.Run(() => Scheduler.ApplyLive(exe, level, mask, io, mem, gpu, sets));
        // When CPU sets are unchecked, any CPU sets on the process are cleared after the apply.
        if (!sets) await Task.Run(() => ClearCpuSets(exe));
        // Efficiency mode, boost and GPU preference are written only when at least one instance
        // took the main apply. GPU preference also needs a known executable path.
        if (ok > 0)
            await Task.Run(() =>
            {
                SetEcoQos(exe, eco); SetPriorityBoost(exe, boost);
                if (pref >= 0 && !string.IsNullOrWhiteSpace(prefPath)) WriteGpuPreference(prefPath, pref);
            });

        // For example, ok 2 with skipped 1 reports two instances applied and one refused, and any
        // error text is appended.
        string result = ok > 0
            ? $"已应用到 {exe} 的 {ok} 个实例（{Priority.Label(level)} · {DescribeMask(mask)}）"
              + (skipped > 0 ? $"，{skipped} 个被系统拒绝。" : "。") + (err.Length > 0 ? " " + err : "")
            : (err.Length > 0 ? err : "没有正在运行的实例；保存规则后下次启动自动套用。");
        SayDetail(result, ok == 0);
        if (saveRule) DetailRuleText.Text = Priority.Label(level) + " · " + DescribeMask(mask);
        // The process is resnapshotted only on success; otherwise the stats keep the previous
        // _live.
        if (ok > 0) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        UpdateRuleSummary(Scheduler.FindRule(exe));
    }

    /// <summary>
    /// Requires a readable original snapshot. After restoring, both _original and _live become a
    /// fresh snapshot, so a second restore writes back the restored values.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (_original == null || !_original.Readable)
        {
            SayDetail("没有可还原的原值记录（进程未运行或读取失败）。", true);
            return;
        }
        if (!Admin.RequireAdmin("还原进程调度")) return;
        int restored = await Task.Run(() => Restore(_original));
        string note = $"已还原 {restored} 项原值；外部改过的属性以记录为准，不覆盖无法读取的值。";
        SayDetail(note, false);
        _original = await Task.Run(() => Snapshot(exe));
        _live = _original;
        RefreshStats();
        LoadControls();
    }

    private async void ClearRule_Click(object sender, RoutedEventArgs e)
    {
        // Ready and the admin check run here because RemoveRuleFlow checks neither.
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("移除调度规则")) return;
        await RemoveRuleFlow(exe);
    }
    #endregion

    #region 高级动作（亲和性 / CPU 集合 / 效率模式）
    /// <summary>
    /// Writes only the chip mask. Level is passed as 0 and IO, memory and GPU as -1, the page's
    /// "not set" value, with CPU sets off.
    /// </summary>
    private async void ApplyAffinity_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("应用 CPU 亲和性")) return;
        var (ok, _, err) = await Task.Run(() => Scheduler.ApplyLive(exe, 0, Mask(), -1, -1, -1, false));
        if (ok > 0) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        SayDetail(ok > 0 ? $"亲和性已写入 {ok} 个实例（{DescribeMask(Mask())}）。" : (err.Length > 0 ? err : "没有正在运行的实例。"), ok == 0);
    }

    /// <summary>
    /// Writes the chip selection as CPU sets to the current instance and reports a single success
    /// flag.
    /// </summary>
    private async void ApplySet_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("应用 CPU 集合")) return;
        bool ok = await Task.Run(() => ApplyCpuSets(exe, Mask()));
        if (ok) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        SayDetail(ok ? "CPU 集合已写入当前实例。" : "CPU 集合写入失败：需要管理员权限，且目标进程未被反作弊保护。", !ok);
    }

    /// <summary>
    /// Clears CPU sets on the running instance and resnapshots only when that succeeded.
    /// </summary>
    private async void ClearSet_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("清除 CPU 集合")) return;
        bool ok = await Task.Run(() => ClearCpuSets(exe));
        if (ok) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        SayDetail(ok ? "已清除当前实例的 CPU 集合限制。" : "清除失败：没有运行实例或权限不足。", !ok);
    }

    /// <summary>
    /// Clears CPU sets first, then writes an all-core mask, both inside one background task. The
    /// chips reset to all cores whatever the result.
    /// </summary>
    private async void ClearAffinity_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("解除亲和性限制")) return;
        var (ok, _, err) = await Task.Run(() => { ClearCpuSets(exe); return Scheduler.ApplyLive(exe, 0, AllCores(), -1, -1, -1, false); });
        SetMask(AllCores());
        if (ok > 0) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        SayDetail(ok > 0 ? "已解除亲和性 / CPU 集合限制，恢复全核。" : (err.Length > 0 ? err : "没有正在运行的实例。"), ok == 0);
    }

    /// <summary>
    /// Both setters always run, because a and b are assigned before the OR. The result counts as
    /// success if either succeeded.
    /// </summary>
    private async void ApplyExtras_Click(object sender, RoutedEventArgs e)
    {
        if (!Ready(out string exe)) return;
        if (!Admin.RequireAdmin("设置效率模式")) return;
        bool eco = EcoCheck.IsChecked == true, boost = BoostCheck.IsChecked == true;
        bool ok = await Task.Run(() =>
        {
            bool a = SetEcoQos(exe, eco), b = SetPriorityBoost(exe, boost);
            return a || b;
        });
        if (ok) _live = await Task.Run(() => Snapshot(exe));
        RefreshStats();
        SayDetail(ok ? "效率模式 / 动态提升已写入当前实例。" : "写入失败：没有运行实例或权限不足。", !ok);
    }

    /// <summary>
    /// Removes the rule, then writes level 3 and all cores to the running instances, which the
    /// status message reports as normal priority and all cores. The ApplyLive result is not
    /// inspected.
    /// </summary>
    private async Task RemoveRuleFlow(string exe)
    {
        Scheduler.RemoveRule(exe);
        await Task.Run(() => Scheduler.ApplyLive(exe, 3, AllCores(), -1, -1, -1, false));
        SayDetail("已移除 " + exe + " 的规则，运行实例恢复常规优先级与全核。", false);
        RefreshRules();
        DetailRuleText.Text = "未设置";
        ClearRuleBtn.Visibility = Visibility.Collapsed;
        RefreshStats();
    }

    /// <summary>
    /// exe is assigned before the checks so the out parameter always has a value, empty when
    /// nothing is selected.
    /// </summary>
    private bool Ready(out string exe)
    {
        exe = _selected?.Exe ?? "";
        if (_selected == null)
        {
            SayDetail("先选中一个进程。", true);
            return false;
        }
        if (_selected.Protected)
        {
            SayDetail("该进程是反作弊 / 安全组件，已硬性排除。", true);
            return false;
        }
        return true;
    }

    /// <summary>
    /// Error messages use the Danger brush; others use InkSoft.
    /// </summary>
    private void SayDetail(string text, bool error)
    {
        DetailStatus.Text = text;
        DetailStatus.Foreground = (Brush)FindResource(error ? "Danger" : "InkSoft");
    }
    #endregion

    #region 规则页
    /// <summary>
    /// Redraws the rule list. It also shows both IFEO cleanup buttons with a shared count when
    /// legacy entries exist, and refreshes the open detail summary. Returns early when the host
    /// element is absent.
    /// </summary>
    private void RefreshRules()
    {
        if (RulesHost == null) return;
        RulesHost.Children.Clear();
        var rules = Scheduler.Rules();
        RuleCountText.Text = rules.Count == 0 ? "0 条" : rules.Count + " 条";
        var orphans = Scheduler.IfeoEntries();
        IfeoBtn.Visibility = orphans.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        IfeoBtn2.Visibility = orphans.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        IfeoBtn.Content = $"清理旧 IFEO 条目（{orphans.Count}）";
        IfeoBtn2.Content = IfeoBtn.Content;
        if (_selected != null) UpdateRuleSummary(Scheduler.FindRule(_selected.Exe));
        if (rules.Count == 0)
        {
            RulesHost.Children.Add(new TextBlock
            {
                Text = "规则库为空。创建规则后，目标 exe 每次启动都会被套用。",
                Style = (Style)FindResource("L2Note"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 2, 0, 0),
            });
            return;
        }
        foreach (var rule in rules)
        {
            var grid = new Grid { Margin = new Thickness(0, 3, 0, 3) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(170) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 2, 0, 2) };
            info.Children.Add(new TextBlock { Text = rule.Exe, FontSize = 12.5, TextTrimming = TextTrimming.CharacterEllipsis, Foreground = (Brush)FindResource("InkSoft") });
            // The full path line is shown only when it differs from the exe name.
            if (!string.IsNullOrWhiteSpace(rule.Path) && !rule.Path.Equals(rule.Exe, StringComparison.OrdinalIgnoreCase))
                info.Children.Add(new TextBlock { Text = rule.Path, FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 9.5,
                                                  Foreground = (Brush)FindResource("InkFaint"), TextTrimming = TextTrimming.CharacterEllipsis,
                                                  Margin = new Thickness(0, 2, 0, 0) });
            Grid.SetColumn(info, 0);
            grid.Children.Add(info);
            var summary = new TextBlock
            {
                Text = Priority.Label(rule.Priority) + " · " + DescribeMask(rule.Affinity) + (rule.UseCpuSets ? " · 集合" : ""),
                FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 10.5, Foreground = (Brush)FindResource("InkFaint"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(summary, 1);
            grid.Children.Add(summary);
            // Tag carries the exe name that RuleRemove_Click reads.
            var rm = new Button { Content = "移除", Style = (Style)FindResource("BtnGhost"), MinHeight = 20, Padding = new Thickness(7, 0, 7, 0), FontSize = 11, Tag = rule.Exe, VerticalAlignment = VerticalAlignment.Center };
            rm.Click += RuleRemove_Click;
            Grid.SetColumn(rm, 2);
            grid.Children.Add(rm);
            RulesHost.Children.Add(grid);
        }
    }

    /// <summary>
    /// Trims spaces and surrounding quotes, so "\"C:\\Games\\x.exe\"" becomes C:\Games\x.exe with
    /// exe name x.exe. Protected names and paths are refused. The new rule uses all cores and
    /// default extras and is applied to running instances at once.
    /// </summary>
    private async void CreateRule_Click(object sender, RoutedEventArgs e)
    {
        string path = (RulePathBox.Text ?? "").Trim().Trim('"');
        if (path.Length == 0) { SayRule("先填完整的 exe 路径。", true); return; }
        string exe = Path.GetFileName(path);
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) { SayRule("路径必须指向 .exe。", true); return; }
        if (Scheduler.IsProtectedName(exe) || Scheduler.IsProtectedPath(path)) { SayRule("反作弊 / 安全组件不允许创建调度规则。", true); return; }
        int level = (RuleLevelCombo.SelectedItem as LevelItem)?.Value ?? 5;
        Scheduler.UpsertRule(new SchedRule
        {
            Exe = exe, Path = path, Priority = level, Affinity = AllCores(), Auto = true,
            IoPriority = -1, MemoryPriority = -1, GpuPriority = -1,
            UseCpuSets = false, EcoQos = false, PriorityBoost = true, GpuPreference = -1,
        });
        var (ok, _, err) = await Task.Run(() => Scheduler.ApplyLive(exe, level, AllCores(), -1, -1, -1, false));
        SayRule(ok > 0 ? $"规则已创建并套用到 {ok} 个运行实例。"
            : "规则已创建；当前没有运行实例，下次启动自动套用。" + (err.Length > 0 ? " " + err : ""), false);
        RulePathBox.Text = "";
        RefreshRules();
    }

    private async void RuleRemove_Click(object sender, RoutedEventArgs e)
    {
        // Removes the rule named in the button's Tag; other senders are ignored.
        if (sender is Button b && b.Tag is string exe) await RemoveRuleFlow(exe);
    }

    private void SayRule(string text, bool error)
    {
        RulePageStatus.Text = text;
        RulePageStatus.Foreground = (Brush)FindResource(error ? "Danger" : "InkSoft");
    }

    /// <summary>
    /// Requires the process to be elevated already rather than prompting. The migration runs
    /// synchronously, then both the rule list and the process list are refreshed, since row state
    /// shows legacy IFEO values.
    /// </summary>
    private async void IfeoClean_Click(object sender, RoutedEventArgs e)
    {
        if (!Admin.IsElevated) { SayRule("清理旧 IFEO 要写注册表，需要管理员权限：以管理员身份重新打开本程序。", true); return; }
        var (migrated, removed, failed) = Scheduler.MigrateIfeo();
        SayRule($"旧 IFEO 清理完成：迁移 {migrated} 条，清理 {removed} 条安全组件条目"
            + (failed > 0 ? $"，{failed} 条失败。" : "。"), failed > 0);
        RefreshRules();
        RefreshAsync();
        await Task.CompletedTask;
    }
    #endregion

    #region 计时器页
    private void DetectTimer_Click(object sender, RoutedEventArgs e)
    {
        // Times are shown with up to three decimals, so 15.625 reads 15.625 and 0.5 reads 0.5.
        var (maximum, minimum, current, ok) = TimerResolution();
        TimerInfoText.Text = ok
            ? $"当前 {current:0.###} ms\n可调范围 {minimum:0.###} – {maximum:0.###} ms\n系统内存负载 {MemoryLoadPercent()}%"
            : "读取失败：当前系统不暴露计时器分辨率。";
    }

    /// <summary>
    /// Keeps only the file name and adds .exe when it is missing, so "C:\\x\\game" becomes
    /// game.exe. Duplicates are skipped case-insensitively, and the file is loaded, changed and
    /// saved on each add.
    /// </summary>
    private void AddTimerIgnore_Click(object sender, RoutedEventArgs e)
    {
        string input = (TimerIgnoreBox.Text ?? "").Trim();
        if (input.Length == 0) return;
        string exe = Path.GetFileName(input);
        if (!exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) exe += ".exe";
        var list = LoadTimerIgnores();
        if (!list.Contains(exe, StringComparer.OrdinalIgnoreCase)) list.Add(exe);
        SaveTimerIgnores(list);
        TimerIgnoreBox.Text = "";
        RenderTimerIgnores();
    }

    private List<string> LoadTimerIgnores()
    {
        // A missing file, unreadable JSON or a null result all yield an empty list; exceptions are
        // discarded.
        try { if (File.Exists(_timerIgnorePath)) return System.Text.Json.JsonSerializer.Deserialize<List<string>>(File.ReadAllText(_timerIgnorePath)) ?? new List<string>(); } catch { }
        return new List<string>();
    }

    /// <summary>
    /// Creates the folder before writing. Any exception is discarded, so a failed write leaves the
    /// old file in place.
    /// </summary>
    private void SaveTimerIgnores(List<string> list)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_timerIgnorePath)!);
            File.WriteAllText(_timerIgnorePath, System.Text.Json.JsonSerializer.Serialize(list, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Rebuilds the list from disk on every call.
    /// </summary>
    private void RenderTimerIgnores()
    {
        if (TimerIgnoreHost == null) return;
        TimerIgnoreHost.Children.Clear();
        var list = LoadTimerIgnores();
        if (list.Count == 0)
        {
            TimerIgnoreHost.Children.Add(new TextBlock { Text = "忽略清单为空。加入只记录 exe 名，不会拦截它的计时器请求。",
                Style = (Style)FindResource("L2Note"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var exe in list)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var name = new TextBlock { Text = exe, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            name.SetResourceReference(TextBlock.ForegroundProperty, "InkSoft");
            Grid.SetColumn(name, 0);
            grid.Children.Add(name);
            var del = new Button { Content = "移除", Style = (Style)FindResource("BtnGhost"), MinHeight = 20, Padding = new Thickness(7, 0, 7, 0), FontSize = 11, Tag = exe };
            // Re-reads the file at click time, removes every case-insensitive match, saves, then
            // re-renders.
            del.Click += (_, _) =>
            {
                var current = LoadTimerIgnores();
                current.RemoveAll(x => x.Equals(exe, StringComparison.OrdinalIgnoreCase));
                SaveTimerIgnores(current);
                RenderTimerIgnores();
            };
            Grid.SetColumn(del, 1);
            grid.Children.Add(del);
            TimerIgnoreHost.Children.Add(grid);
        }
    }
    #endregion

    #region 后台回收页
    private void LoadBgSettings()
    {
        // Fills the form from the saved settings and shows the current memory load.
        var s = BackgroundReclaim.Load();
        AutoReclaimCheck.IsChecked = s.Auto;
        ThresholdBox.Text = s.Threshold.ToString();
        BatchBox.Text = s.Batch.ToString();
        CooldownBox.Text = s.CooldownMinutes.ToString();
        MemLoadText.Text = T("当前内存 {0}%", MemoryLoadPercent());
    }

    private void SaveBg_Click(object sender, RoutedEventArgs e)
    {
        // Each value must parse and lie within its range, for example a threshold of 96 is
        // rejected. Nothing is saved unless all three pass.
        if (!int.TryParse(ThresholdBox.Text, out int threshold) || threshold < 30 || threshold > 95
            || !int.TryParse(BatchBox.Text, out int batch) || batch < 1 || batch > 256
            || !int.TryParse(CooldownBox.Text, out int cooldown) || cooldown < 1 || cooldown > 1440)
        {
            BgStatus.Text = "参数范围：阈值 30–95，批次 1–256，冷却 1–1440 分钟。";
            BgStatus.Foreground = (Brush)FindResource("Danger");
            return;
        }
        BackgroundReclaim.Save(new BackgroundReclaim.Settings
        {
            Auto = AutoReclaimCheck.IsChecked == true, Threshold = threshold, Batch = batch, CooldownMinutes = cooldown,
        });
        BgStatus.Text = "后台参数已保存；自动回收只在内存压力高、游戏未运行且不在冷却期时执行。";
        BgStatus.Foreground = (Brush)FindResource("InkSoft");
        MemLoadText.Text = T("当前内存 {0}%", MemoryLoadPercent());
    }

    private async void Preview_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled during the scan, and ReclaimCandidates(30) runs off the UI
        // thread.
        PreviewBtn.IsEnabled = false;
        PreviewBtn.Content = "扫描中…";
        _reclaimRows = await Task.Run(() => ReclaimCandidates(30));
        RenderReclaimRows();
        PreviewBtn.IsEnabled = true;
        PreviewBtn.Content = "预览候选";
        MemLoadText.Text = T("当前内存 {0}%", MemoryLoadPercent());
    }

    /// <summary>
    /// Rebuilds the checkbox rows in the order of _reclaimRows and records each PID with its
    /// checkbox for RecycleSelected_Click.
    /// </summary>
    private void RenderReclaimRows()
    {
        ReclaimHost.Children.Clear();
        _reclaimChecks.Clear();
        if (_reclaimRows.Count == 0)
        {
            ReclaimHost.Children.Add(new TextBlock { Text = "没有符合条件的后台进程（前台窗口、ACE、游戏、本工具自身都已排除）。", Style = (Style)FindResource("L2Note"), TextWrapping = TextWrapping.Wrap });
            return;
        }
        foreach (var row in _reclaimRows)
        {
            var grid = new Grid { Margin = new Thickness(0, 2, 0, 2) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            var cb = new CheckBox { Style = (Style)FindResource("Tick"), VerticalAlignment = VerticalAlignment.Center, Tag = row.Pid };
            Grid.SetColumn(cb, 0);
            grid.Children.Add(cb);
            var exe = new TextBlock { Text = row.Exe, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
            exe.SetResourceReference(TextBlock.ForegroundProperty, "InkSoft");
            Grid.SetColumn(exe, 1);
            grid.Children.Add(exe);
            var size = new TextBlock { Text = row.WorkingMb + " MB",
                                       FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 11.5,
                                       Foreground = (Brush)FindResource("InkFaint"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(size, 2);
            grid.Children.Add(size);
            _reclaimChecks.Add((row.Pid, cb));
            ReclaimHost.Children.Add(grid);
        }
    }

    private async void RecycleSelected_Click(object sender, RoutedEventArgs e)
    {
        // Only checked rows are used; TrimWorkingSet returns how many processes it trimmed.
        var pids = _reclaimChecks.Where(x => x.Check.IsChecked == true).Select(x => x.Pid).ToList();
        if (pids.Count == 0) { BgStatus.Text = "先勾选要回收的后台进程。"; BgStatus.Foreground = (Brush)FindResource("Danger"); return; }
        int trimmed = await Task.Run(() => TrimWorkingSet(pids));
        BgStatus.Text = $"已回收 {trimmed} 个后台进程的工作集，未结束任何进程。";
        BgStatus.Foreground = (Brush)FindResource("InkSoft");
        MemLoadText.Text = T("当前内存 {0}%", MemoryLoadPercent());
    }

    private async void RecycleAll_Click(object sender, RoutedEventArgs e)
    {
        if (_reclaimRows.Count == 0) { BgStatus.Text = "先点「预览候选」。"; BgStatus.Foreground = (Brush)FindResource("Danger"); return; }
        // Uses every PID from the last preview without rescanning.
        var pids = _reclaimRows.Select(x => x.Pid).ToList();
        int trimmed = await Task.Run(() => TrimWorkingSet(pids));
        BgStatus.Text = $"已回收 {trimmed} 个后台进程的工作集，未结束任何进程。";
        BgStatus.Foreground = (Brush)FindResource("InkSoft");
        MemLoadText.Text = T("当前内存 {0}%", MemoryLoadPercent());
    }
    #endregion

    #region 设计预览

    /// <summary>
    /// Unknown page names do nothing; the background page scans synchronously.
    /// </summary>
    public void DevOpenPage(string page)
    {
        if (page == "rules") { RulesHost.Children.Clear(); RefreshRules(); SetView(RulesView); return; }
        if (page == "timer") { RenderTimerIgnores(); DetectTimer_Click(null, null); SetView(TimerView); return; }
        if (page == "bg") { LoadBgSettings(); _reclaimRows = ReclaimCandidates(30); RenderReclaimRows(); SetView(BackgroundView); }
    }

    /// <summary>以编程方式应用一次（供探针用：spec = exe|level|affinityMask|io|mem|gpu|sets|eco|boost|pref）。</summary>
    public string DevApply(string spec)
    {
        // Missing trailing fields take defaults, and int.Parse throws on non-numeric fields. An
        // unparsable mask becomes 0, which selects all cores. For example, "game.exe|4|15" gives
        // level 4, mask 0xF, IO, memory and GPU -1, CPU sets off, and leaves efficiency and boost
        // untouched.
        var p = spec.Split('|');
        string exe = p[0];
        int level = p.Length > 1 ? int.Parse(p[1]) : 5;
        ulong mask = p.Length > 2 && ulong.TryParse(p[2], out ulong m) ? m : 0;
        int io = p.Length > 3 ? int.Parse(p[3]) : -1;
        int mem = p.Length > 4 ? int.Parse(p[4]) : -1;
        int gpu = p.Length > 5 ? int.Parse(p[5]) : -1;
        bool sets = p.Length > 6 && p[6] == "1";
        bool haveExtra = p.Length > 7;
        bool eco = haveExtra && p[7] == "1";
        // Boost stays on unless field 8 exists and is "0".
        bool boost = !haveExtra || p.Length <= 8 || p[8] != "0";
        int pref = p.Length > 9 ? int.Parse(p[9]) : -1;
        // Loads the process list synchronously when it is still empty.
        if (_rows.Count == 0) _rows = Priority.Running(120);
        Render();
        var row = _rows.FirstOrDefault(r => r.Exe.Equals(exe, StringComparison.OrdinalIgnoreCase));
        if (row == null) return "no row: " + exe;
        OpenDetail(row);
        SelectComboValue(LevelCombo, level);
        SetMask(mask == 0 ? AllCores() : mask);
        if (io >= 0) { IoCheck.IsChecked = true; IoCombo.SelectedIndex = Math.Min(2, io - 1); } else IoCheck.IsChecked = false;
        IoCombo.IsEnabled = IoCheck.IsChecked == true;
        SelectComboValue(MemCombo, mem);
        SelectComboValue(GpuCombo, gpu);
        CpuSetsCheck.IsChecked = sets;
        if (haveExtra) { EcoCheck.IsChecked = eco; BoostCheck.IsChecked = boost; }
        if (pref >= 0) SelectComboValue(GpuPrefCombo, pref);
        PaintChips();

        // Values are read back through the control properties, so unmatched inputs fall back. For
        // example, memory 7 matches no item, selects the -1 entry, and MemLevel reads -1.
        var (ok, skipped, err) = Scheduler.ApplyLive(exe, level, Mask(), IoLevel, MemLevel, GpuLevel, UseCpuSets);
        if (!UseCpuSets) ClearCpuSets(exe);
        if (haveExtra) { SetEcoQos(exe, eco); SetPriorityBoost(exe, boost); }
        if (pref >= 0 && !string.IsNullOrWhiteSpace(_original?.Path)) WriteGpuPreference(_original.Path, pref);
        if (ok > 0) _live = Snapshot(exe);
        RefreshStats();
        SayDetail(ok > 0 ? $"已应用到 {exe} 的 {ok} 个运行实例（{Priority.Label(level)} · {DescribeMask(Mask())}）。" : (err.Length > 0 ? err : "没有正在运行的实例。"), ok == 0);
        // The returned text shows what the controls actually hold after the apply, alongside the
        // counts and status.
        return $"ok={ok} skipped={skipped} err={err} | mask=0x{Mask():X} | io={IoLevel} mem={MemLevel} gpu={GpuLevel} sets={UseCpuSets} | eco={eco} boost={boost} pref={pref} | status={DetailStatus.Text}";
    }

    /// <summary>以编程方式创建一条 .exe 规则（供探针用：spec = 路径|level）。</summary>
    public string DevCreateRule(string spec)
    {
        // Fills the rule controls and calls the click handler. UpsertRule runs before the
        // handler's first await, so the returned count already includes the new rule even while
        // the live apply is still running.
        var p = spec.Split('|');
        string path = p.Length > 0 ? p[0] : "";
        int level = p.Length > 1 ? int.Parse(p[1]) : 5;
        RulePathBox.Text = path;
        SelectComboValue(RuleLevelCombo, level);
        CreateRule_Click(null, null);
        RefreshRules();
        return "created " + Path.GetFileName(path) + " / 规则数 " + Scheduler.Rules().Count;
    }

    /// <summary>
    /// Removes the rule and resets running instances like RemoveRuleFlow, but synchronously and
    /// without touching the detail rule summary.
    /// </summary>
    public string DevRemoveRule(string exe)
    {
        Scheduler.RemoveRule(exe);
        Scheduler.ApplyLive(exe, 3, AllCores(), -1, -1, -1, false);
        RefreshRules();
        SayDetail("已移除 " + exe + " 的规则。", false);
        return "removed " + exe + " / 剩余规则 " + Scheduler.Rules().Count;
    }
    #endregion
}
