/*
 * Shows a checklist for the selected optimization plan and lets the user apply that plan or undo
 * the last run. On first load it reads the registry tweak states and the active power plan on a
 * background thread. RenderChecks then builds one row per plan item from that cached scan, so
 * switching plans redraws without rescanning. Apply and Undo share the _busy flag so only one of
 * them runs at a time, and each ends by redrawing the last-run panel. A refresh token lets a newer
 * scan make the results of an older one be dropped.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class QuickOptimizePage : UserControl
{
    /// <summary>
    /// Starts as the "balanced" plan; Plan_Checked replaces it when the user picks another.
    /// </summary>
    private OptimizePlan _plan = OptimizePlans.Get("balanced");
    /// <summary>
    /// Power plan found by the last scan; null when it could not be read, which the UI shows as
    /// unknown.
    /// </summary>
    private PowerPlan? _activePower;
    /// <summary>
    /// Set on the first Loaded event so the scan runs only once, although WPF raises Loaded again
    /// each time the page re-enters the visual tree.
    /// </summary>
    private bool _loaded;
    /// <summary>
    /// True while Apply or Undo runs. Refresh, Apply and Undo return early while it is set, and
    /// RenderChecks leaves the progress text alone.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Each scan increments this and keeps its own copy; only the scan whose copy still matches may
    /// write its results.
    /// </summary>
    private int _refreshToken;
    /// <summary>
    /// Results of the last scan. The list stays empty until the first scan finishes, and
    /// Plan_Checked uses that to skip rendering.
    /// </summary>
    private System.Collections.Generic.List<RegistryTweak> _specs = new();

    public QuickOptimizePage()
    {
        InitializeComponent();
        PlanList.ItemsSource = OptimizePlans.All;
        // The admin chip and the last-run panel are refreshed on every Loaded, but the scan runs
        // only on the first.
        Loaded += (_, _) =>
        {
            UpdateAdmin();
            UpdateLastRun();
            if (!_loaded)
            {
                _loaded = true;
                _ = RefreshChecksAsync();
            }
        };
    }

    /// <summary>
    /// FindResource throws when the key is missing, so every brush key passed here must exist in
    /// the resources.
    /// </summary>
    private Brush Br(string key) => (Brush)FindResource(key);

    private void UpdateAdmin()
    {
        if (Admin.IsElevated)
        {
            AdminChipText.Text = "管理员 · 可写入";
            AdminChipText.Foreground = Br("Ok");
            AdminChip.BorderBrush = Br("Ok");
            ElevateBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            AdminChipText.Text = Localization.T("受限 · 只读预检");
            AdminChipText.Foreground = Br("Danger");
            AdminChip.BorderBrush = Br("Danger");
            ElevateBtn.Visibility = Visibility.Visible;
        }
    }

    private void Plan_Checked(object sender, RoutedEventArgs e)
    {
        // Ignores events from anything that is not a RadioButton whose Tag holds a plan id string.
        if (sender is not RadioButton r || r.Tag is not string id) return;
        _plan = OptimizePlans.Get(id);
        UpdatePlanHeader();
        // Before the first scan there is nothing to list, so only the header changes.
        if (_specs.Count > 0) RenderChecks();
    }

    private void UpdatePlanHeader()
    {
        RunTitle.Text = _plan.Name + " · " + _plan.CountText;
        RunStatusText.Text = Localization.T(_plan.Description)
                             + (Admin.IsElevated ? "" : " " + Localization.T("当前为只读预检。"));
    }

    private async Task RefreshChecksAsync()
    {
        int token = ++_refreshToken;
        RefreshBtn.IsEnabled = false;
        PendingChip.Text = "扫描中…";
        PendingChip.Foreground = Br("InkFaint");

        // Both reads run on the thread pool, and the await resumes on the UI thread before the
        // controls are touched.
        var (specs, active) = await Task.Run(() => (RegistryTweaks.Scan(), Power.Active()));
        // If a newer scan started during the await, this result is stale. It returns without
        // re-enabling RefreshBtn, because the newer call will do that.
        if (token != _refreshToken) return;

        _specs = specs;
        _activePower = active;
        PowerNowText.Text = active?.Name ?? "未知";
        PowerNowText.Foreground = Br(QuickOptimize.IsProPlan(active) ? "Ok" : "Accent");
        RefreshBtn.IsEnabled = true;
        RenderChecks();
    }

    private void RenderChecks()
    {
        CheckList.Children.Clear();
        // Tweak Ids must be unique ignoring case, or ToDictionary throws.
        var tweaksById = _specs.ToDictionary(t => t.Id, StringComparer.OrdinalIgnoreCase);
        int pending = 0;

        // The power row counts as pending unless a pro plan is already active. Its target name
        // comes from the found plan, or else from the preset name for the pro plan key.
        if (_plan.UseProPlan)
        {
            bool proActive = QuickOptimize.IsProPlan(_activePower);
            var target = QuickOptimize.FindProPlan();
            string targetName = target?.Name ?? Power.PresetName(QuickOptimize.ProPlanKey());
            if (!proActive) pending++;
            CheckList.Children.Add(CheckRow(
                "专业电源方案",
                proActive ? $"已应用「{_activePower?.Name ?? targetName}」。"
                          : $"当前是「{_activePower?.Name ?? "未知"}」，执行时切到「{targetName}」。",
                proActive, proActive ? "已优化" : "待执行", false));
        }

        foreach (string id in _plan.TweakIds)
        {
            // Plan ids missing from the scan are skipped and are neither shown nor counted.
            if (!tweaksById.TryGetValue(id, out var t)) continue;
            var (title, stateWords) = OptimizePlans.Describe(id);
            // Any tweak not applied counts, unreadable ones included. For example, an inactive pro
            // plan plus three tweaks with one applied gives 3 pending.
            if (!t.Applied) pending++;
            // Unreadable takes precedence over the applied state and turns the row's dot and pill
            // the danger color.
            string status = !t.Readable ? "不可读" : t.Applied ? "已优化" : "待优化";
            string detail = t.Applied ? "已符合推荐值。" : stateWords;
            CheckList.Children.Add(CheckRow(title, detail, t.Applied, status, !t.Readable));
        }

        PendingChip.Text = pending == 0 ? "全部就绪" : $"{pending} 项待执行";
        PendingChip.Foreground = Br(pending == 0 ? "Ok" : "Accent");

        RunTitle.Text = _plan.Name + " · " + _plan.CountText;
        // While Apply or Undo runs, the status line keeps showing their progress message.
        if (!_busy)
        {
            RunStatusText.Text = Localization.T(_plan.Description)
                                 + (_plan.NeedsRestart ? " " + Localization.T("输入队列项需要重启后生效。") : "")
                                 + (Admin.IsElevated ? "" : " " + Localization.T("当前为只读预检。"));
        }
    }

    /// <summary>
    /// Lays out a fixed 12px dot column, a star-sized text column and an auto-sized status pill
    /// column. For the dot and pill colours, danger wins over applied.
    /// </summary>
    private Border CheckRow(string title, string detail, bool applied, string status, bool danger)
    {
        var border = new Border
        {
            Style = (Style)FindResource("L2Row"),
            Padding = new Thickness(2, 9, 2, 9),
        };

        var g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(12) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var dot = new Border
        {
            Width = 6, Height = 6, CornerRadius = new CornerRadius(3),
            Background = Br(danger ? "Danger" : applied ? "Ok" : "InkFaint"),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 0, 0),
        };
        g.Children.Add(dot);

        var stack = new StackPanel { Margin = new Thickness(8, 0, 12, 0) };
        var head = new TextBlock
        {
            Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Br("Ink"),
        };
        Localization.Track(head);
        stack.Children.Add(head);
        var sub = new TextBlock
        {
            Text = detail, FontSize = 11.5, Foreground = Br("InkFaint"), TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 3, 0, 0),
        };
        Localization.Track(sub);
        stack.Children.Add(sub);
        Grid.SetColumn(stack, 1);
        g.Children.Add(stack);

        var pill = new Border { Style = (Style)FindResource("L2Chip"), Padding = new Thickness(7, 2, 7, 2), VerticalAlignment = VerticalAlignment.Center };
        var pt = new TextBlock
        {
            Text = status, FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 10.5,
            Foreground = Br(danger ? "Danger" : applied ? "Ok" : "InkSoft"),
        };
        Localization.Track(pt);
        pill.Child = pt;
        Grid.SetColumn(pill, 2);
        g.Children.Add(pill);

        border.Child = g;
        return border;
    }

    /// <summary>
    /// Undo is offered only when a last run exists, and its text counts that run's tweak ids.
    /// </summary>
    private void UpdateLastRun()
    {
        var lr = OptimizePlans.LastRun;
        if (lr is null)
        {
            LastRunText.Text = "尚未执行优化";
            LastRunPlanText.Text = "当前没有活动方案";
            UndoBtn.Visibility = Visibility.Collapsed;
        }
        else
        {
            LastRunText.Text = lr.PlanName + " · " + lr.Time;
            LastRunPlanText.Text = $"统一撤销将恢复 {lr.TweakIds.Length} 项";
            UndoBtn.Visibility = Visibility.Visible;
        }
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        await RefreshChecksAsync();
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        // Without elevation it returns before _busy is set, so nothing needs restoring.
        if (!Admin.IsElevated)
        {
            RunStatusText.Text = "需要管理员权限。请先点「管理员重启」，再执行方案。";
            return;
        }

        _busy = true;
        ApplyBtn.IsEnabled = false;
        RefreshBtn.IsEnabled = false;
        RunStatusText.Text = "正在检查冲突…";
        PendingChip.Text = "检查中…";
        PendingChip.Foreground = Br("Accent");

        // Captured locally so a plan switch during the awaits cannot change what gets analyzed or
        // applied.
        var plan = _plan;
        var analysis = await Task.Run(() => OptimizePlans.Analyze(plan));
        if (analysis.HasConflicts)
        {
            // Shows at most three conflict titles and adds a suffix when there are more; five
            // conflicts list the first three plus the suffix.
            var names = string.Join("、", analysis.ConflictTitles.Take(3));
            if (analysis.ConflictTitles.Length > 3) names += " 等";
            var answer = MessageBox.Show(
                Window.GetWindow(this),
                $"检测到 {analysis.Conflicts} 项已被外部工具改过：\n{names}\n\n" +
                $"继续执行会写入本方案的推荐值，但原值会保留在回滚点里。仍要执行吗？",
                "优化方案 · 冲突",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Any answer other than Yes restores the buttons and writes nothing.
            if (answer != MessageBoxResult.Yes)
            {
                _busy = false;
                ApplyBtn.IsEnabled = true;
                RefreshBtn.IsEnabled = true;
                RunStatusText.Text = "已取消。外部改动没有被覆盖。";
                return;
            }
        }

        RunStatusText.Text = "正在备份并写入方案…";
        var r = await Task.Run(() => OptimizePlans.Apply(plan));
        // _busy is cleared before the rescan so RenderChecks may rewrite the status line, and the
        // apply result is then set afterwards so it stays visible.
        _busy = false;
        ApplyBtn.IsEnabled = true;
        RefreshBtn.IsEnabled = true;
        UpdateLastRun();
        await RefreshChecksAsync();
        RunStatusText.Text = r.Message;
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.IsElevated)
        {
            RunStatusText.Text = "撤销需要管理员权限。";
            return;
        }
        _busy = true;
        // Only UndoBtn is disabled. Apply and Refresh stay clickable but return early through
        // _busy.
        UndoBtn.IsEnabled = false;
        RunStatusText.Text = "正在按备份还原…";
        var (ok, _, msg) = await Task.Run(() => OptimizePlans.Undo());
        _busy = false;
        UndoBtn.IsEnabled = true;
        UpdateLastRun();
        // A failed undo leaves the list as it was and skips the rescan. The undo result message is
        // set after the rescan, which writes the plan description again.
        if (ok) await RefreshChecksAsync();
        RunStatusText.Text = msg;
    }

    private void Elevate_Click(object sender, RoutedEventArgs e)
    {
        Admin.RelaunchElevated(null);
    }
}
