/*
 * Drives the power page's plan list, preset imports, plan switching, deletion and plan lock, and
 * adds a page that only wraps the performance tools view. Plans are read from Power on a worker
 * thread into _plans and rebuilt as rows in PlanPanel, and the picked row is tracked in _selected.
 * Refresh, import, switch and delete share the _busy flag. Import, switch and delete also check
 * admin rights, run their Power call off the UI thread, and report through Say. Each then
 * refreshes while keeping that outcome on screen. The lock switch goes through PowerLock, whose
 * status events are handled on the dispatcher, and _suppressLock stops Lock_Click from acting
 * while RefreshLockUi sets the switch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// Holds a ToolsPage opened on its Performance view as its whole content, passing the host window
/// through.
/// </summary>
public sealed class PerformanceProfilePage : UserControl
{
    public PerformanceProfilePage(MainWindow host)
    {
        Content = new ToolsPage(host, ToolsPageView.Performance);
    }
}

public partial class PowerPage
{
    /// <summary>
    /// Last list read from Power.List; each successful refresh replaces it wholesale, and it is
    /// where the active plan is looked up.
    /// </summary>
    private List<PowerPlan> _plans = new();
    /// <summary>
    /// Plan picked through a row's radio button; if a refresh finds no active plan, the object from
    /// the previous list is kept.
    /// </summary>
    private PowerPlan? _selected;
    /// <summary>
    /// Lets only one refresh, import, switch or delete run at a time; each sets it before awaiting
    /// and clears it in finally.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// True only while RefreshLockUi writes LockSwitch.IsChecked, so Lock_Click ignores that
    /// change.
    /// </summary>
    private bool _suppressLock;
    /// <summary>
    /// Last text and success flag passed to Say, kept so RefreshKeepingOutcomeAsync can show them
    /// again.
    /// </summary>
    private string? _said;
    private bool _saidOk;

    /// <summary>
    /// Work is queued through the dispatcher so the controls are touched on the UI thread whichever
    /// thread raised the event; an empty message only resyncs the lock controls and leaves the
    /// status text.
    /// </summary>
    private void OnLockStatus(string message)
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            RefreshLockUi();
            if (!string.IsNullOrEmpty(message)) StatusText.Text = Localization.T(message);
        }));
    }

    /// <summary>
    /// Mirrors PowerLock state into the switch, description, colors and hint; every branch of
    /// Lock_Click ends here, so a switch the user flipped snaps back to the real state when the
    /// lock was refused.
    /// </summary>
    private void RefreshLockUi()
    {
        _suppressLock = true;
        LockSwitch.IsChecked = PowerLock.Enabled;
        _suppressLock = false;

        LockNow.Text = PowerLock.Describe();
        LockNow.Foreground = (System.Windows.Media.Brush)FindResource(PowerLock.Enabled ? "Ink" : "InkFaint");
        LockDot.Background = (System.Windows.Media.Brush)FindResource(PowerLock.Enabled ? "Ok" : "LineStrong");
        LockHint.Text = Localization.T(PowerLock.Enabled ? "已接管" : "锁定当前方案");
    }

    /// <summary>
    /// Turning the switch on locks to the plan flagged active in _plans, not to _selected; turning
    /// it off disables the lock with no admin check.
    /// </summary>
    private void Lock_Click(object sender, RoutedEventArgs e)
    {
        if (_suppressLock) return;

        if (LockSwitch.IsChecked == true)
        {
            var active = _plans.FirstOrDefault(p => p.Active);
            // Happens when _plans is empty or no plan is flagged active; the switch is reset and
            // nothing is locked.
            if (active == null)
            {
                StatusText.Text = Localization.T("还没读到当前方案，先点一次刷新。");
                RefreshLockUi();
                return;
            }

            if (!Admin.RequireAdmin("锁定电源方案"))
            {
                StatusText.Text = Localization.T("锁定需要管理员权限：请从侧栏用管理员身份重启后再打开这个开关。");
                RefreshLockUi();
                return;
            }

            // On failure the message PowerLock returned is shown localized; on success the plan
            // name is shown.
            var ok = PowerLock.Enable(active.Guid, DisplayNameOf(active), out var msg);
            StatusText.Text = ok ? Localization.T("已锁定至「{0}」，之后被改走会自动切回。",
                                   DisplayNameOf(active)) : Localization.T(msg);
            RefreshLockUi();
            return;
        }

        PowerLock.Disable();
        StatusText.Text = Localization.T("已解除锁定，电源方案不再被接管。");
        RefreshLockUi();
    }

    /// <summary>
    /// Reads plans on a worker thread, then rebuilds the rows, the active plan summary and the
    /// preset cards. It returns at once while _busy is set, so a refresh asked for mid-action is
    /// dropped. Refresh_Click and Loaded do not await it, so errors reach the user only through the
    /// catch below.
    /// </summary>
    private async Task RefreshAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshBtn.IsEnabled = false;
        StatusText.Text = Localization.T("正在读取系统电源方案…");

        try
        {
            _plans = await Task.Run(Power.List);
            // Prefers the active plan; with none flagged active the earlier selection is kept.
            _selected = _plans.FirstOrDefault(p => p.Active) ?? _selected;
            BuildPlans();

            var active = _plans.FirstOrDefault(p => p.Active);
            ActiveText.Text = active != null ? DisplayNameOf(active) : Localization.T("未读取到");
            // Shows only the first 8 characters of the GUID; a Guid shorter than 8 characters
            // makes Substring throw, and the catch reports it as a read failure.
            ActiveNote.Text = active != null ? "GUID " + active.Guid.Substring(0, 8) : Localization.T("当前方案");

            var amdFile = Power.PresetFile("AMD");
            var intelFile = Power.PresetFile("INTEL");
            // A preset counts as installed only when some plan's name equals the preset name
            // exactly.
            var amdExists = _plans.Any(p => p.Name == Power.PresetName("AMD"));
            var intelExists = _plans.Any(p => p.Name == Power.PresetName("INTEL"));
            // Each card shows one of three states: installed, file present and importable, or file
            // missing. The button reads as re-import once the preset is installed.
            AmdState.Text = Localization.T(amdExists ? "已在本机" : (File.Exists(amdFile) ? "可导入" : "文件缺失"));
            IntelState.Text = Localization.T(intelExists ? "已在本机" : (File.Exists(intelFile) ? "可导入" : "文件缺失"));
            AmdBtn.Content = Localization.T(amdExists ? "重新导入" : "导入并启用");
            IntelBtn.Content = Localization.T(intelExists ? "重新导入" : "导入并启用");

            // An empty list gets its own message instead of the plan count.
            StatusText.Text = _plans.Count == 0
                ? Localization.T("没有读到电源方案，powercfg 可能不可用。")
                : Localization.T("共 {0} 条系统方案。", _plans.Count);

            UpdateSelected();
        }
        catch (Exception ex)
        {
            StatusText.Text = Localization.T("读取失败：") + ex.Message;
        }
        finally
        {
            // Cleared in finally so a failed read does not leave every later action blocked.
            _busy = false;
            RefreshBtn.IsEnabled = true;
        }
    }

    private static string DisplayNameOf(PowerPlan plan) => plan.Name;

    /// <summary>
    /// Rebuilds all rows from scratch in list order. The active plan's row gets a tinted
    /// background, a bold name with an in-use tag, an accent chip and a disabled delete button.
    /// </summary>
    private void BuildPlans()
    {
        PlanPanel.Children.Clear();
        foreach (var plan in _plans)
        {
            var row = new Border
            {
                Style = (Style)FindResource("L2Row"),
                Background = plan.Active ? (System.Windows.Media.Brush)FindResource("AccentSoft") : System.Windows.Media.Brushes.Transparent,
                Padding = new Thickness(14, 8, 12, 8),
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // All radios share the group PlanPick, so checking one unchecks the rest.
            var radio = new RadioButton
            {
                Style = (Style)FindResource("Dot"),
                GroupName = "PlanPick",
                Tag = plan,
                VerticalAlignment = VerticalAlignment.Center,
            };
            radio.Checked += (_, _) => { _selected = plan; UpdateSelected(); };
            Grid.SetColumn(radio, 0);
            grid.Children.Add(radio);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = DisplayNameOf(plan) + (plan.Active ? "  · " + Localization.T("使用中") : ""),
                FontSize = 12.5,
                FontWeight = plan.Active ? FontWeights.SemiBold : FontWeights.Normal,
                Foreground = (System.Windows.Media.Brush)FindResource("Ink"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock
            {
                Text = plan.Guid,
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FontMono"),
                FontSize = 12.5,
                Foreground = (System.Windows.Media.Brush)FindResource("InkFaint"),
                Margin = new Thickness(0, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var chip = new Border { Style = (Style)FindResource("L2Chip"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
            chip.Child = new TextBlock
            {
                Text = Localization.T(plan.Active ? "当前" : "可切换"),
                FontSize = 12.5,
                Foreground = (System.Windows.Media.Brush)FindResource(plan.Active ? "Accent" : "InkSoft"),
            };
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);

            // Delete_Click reads the plan back from Tag; the active plan cannot be deleted from
            // its row.
            var del = new Button
            {
                Content = Localization.T("删除"),
                Style = (Style)FindResource("BtnQuiet"),
                Tag = plan,
                IsEnabled = !plan.Active,
                VerticalAlignment = VerticalAlignment.Center,
                MinHeight = 24,
                Padding = new Thickness(8, 0, 8, 0),
                FontSize = 12.5,
            };
            del.Click += Delete_Click;
            Grid.SetColumn(del, 3);
            grid.Children.Add(del);

            row.Child = grid;
            PlanPanel.Children.Add(row);

            // Checked after the Checked handler is wired, so this also sets _selected to the
            // active plan and updates the summary on every rebuild.
            if (plan.Active) radio.IsChecked = true;
        }
    }

    /// <summary>
    /// Shows the picked plan's name, marked current if active, with its GUID under it; with nothing
    /// picked it shows a prompt instead.
    /// </summary>
    private void UpdateSelected()
    {
        if (_selected == null)
        {
            SelectedText.Text = Localization.T("未选中方案");
            SelectedNote.Text = Localization.T("选中一条后可切换为当前方案");
            return;
        }

        SelectedText.Text = DisplayNameOf(_selected) + (_selected.Active ? Localization.T("（当前）") : "");
        SelectedNote.Text = _selected.Guid;
    }

    /// <summary>
    /// The returned task is not awaited; RefreshAsync's own catch is what reports errors.
    /// </summary>
    private void Refresh_Click(object sender, RoutedEventArgs e) => RefreshAsync();

    private void ImportAmd_Click(object sender, RoutedEventArgs e) => ImportAsync("AMD", "AMD 本机模板");
    private void ImportIntel_Click(object sender, RoutedEventArgs e) => ImportAsync("INTEL", "Intel 本机模板");

    /// <summary>
    /// Busy, admin and file checks come before _busy is claimed, so those early exits leave both
    /// preset buttons enabled. A null GUID from Power.Import means failure, with err as the reason.
    /// The refresh in finally runs after _busy is cleared, because RefreshAsync would otherwise
    /// return at once.
    /// </summary>
    private async Task ImportAsync(string key, string display)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("导入电源方案"))
        {
            StatusText.Text = Localization.T("需要管理员权限才能导入电源方案。");
            return;
        }

        var path = Power.PresetFile(key);
        if (!File.Exists(path))
        {
            StatusText.Text = Localization.T("方案文件缺失：") + path;
            return;
        }

        _busy = true;
        AmdBtn.IsEnabled = false;
        IntelBtn.IsEnabled = false;
        StatusText.Text = Localization.T("正在导入「{0}」…", Localization.T(display));

        try
        {
            // The out error cannot leave the lambda by itself, so the GUID and error come back
            // together as a tuple.
            var (guid, msg) = await Task.Run(() =>
            {
                var g = Power.Import(path, display, out var err);
                return (g, err);
            });
            Say(guid != null
                ? Localization.T("已导入并启用「{0}」", Localization.T(display))
                : Localization.T("导入失败：") + msg, guid != null);
        }
        finally
        {
            _busy = false;
            AmdBtn.IsEnabled = true;
            IntelBtn.IsEnabled = true;
            await RefreshKeepingOutcomeAsync();
        }
    }

    /// <summary>
    /// Works on target, a copy of _selected taken before the await, so picking another row
    /// meanwhile does not change what is switched or retargeted; a busy page and an empty selection
    /// both get the same pick-a-plan message.
    /// </summary>
    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _selected == null)
        {
            StatusText.Text = Localization.T("先选中一个方案。");
            return;
        }

        if (!Admin.RequireAdmin("切换电源方案"))
        {
            StatusText.Text = Localization.T("需要管理员权限才能切换电源方案。");
            return;
        }

        _busy = true;
        var target = _selected;
        StatusText.Text = Localization.T("正在切换到「{0}」…", DisplayNameOf(target));

        try
        {
            var (ok, msg) = await Task.Run(() =>
            {
                var r = Power.SetActive(target.Guid, out var err);
                return (r, err);
            });

            // Only after a successful switch with the lock on is the lock moved to the new plan,
            // so it follows the plan the user chose.
            if (ok && PowerLock.Enabled) PowerLock.Retarget(target.Guid, DisplayNameOf(target));

            Say(ok ? Localization.T("已切换到「{0}」", DisplayNameOf(target))
                   : Localization.T(msg), ok);
        }
        finally
        {
            _busy = false;
            await RefreshKeepingOutcomeAsync();
        }
    }

    /// <summary>
    /// Takes the plan from the clicked button's Tag and ignores clicks while busy; the user must
    /// answer Yes to the warning before the admin check runs.
    /// </summary>
    private async void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: PowerPlan plan } || _busy) return;

        var confirm = MessageBox.Show(
            "删除电源方案「" + DisplayNameOf(plan) + "」？\n\n只会移除这一条方案，不影响系统其它设置。",
            "删除方案", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (confirm != MessageBoxResult.Yes) return;

        if (!Admin.RequireAdmin("删除电源方案"))
        {
            StatusText.Text = Localization.T("需要管理员权限才能删除电源方案。");
            return;
        }

        _busy = true;
        try
        {
            var (ok, msg) = await Task.Run(() =>
            {
                var r = Power.Delete(plan.Guid, out var err);
                return (r, err);
            });
            Say(ok ? Localization.T("已删除「{0}」", DisplayNameOf(plan))
                   : Localization.T(msg), ok);
        }
        finally
        {
            _busy = false;
            await RefreshKeepingOutcomeAsync();
        }
    }

    // The refresh writes its own status line, so the outcome the action said is shown again
    // after it.
    private async Task RefreshKeepingOutcomeAsync()
    {
        await RefreshAsync();
        if (_said != null) Say(_said, _saidOk);
        // Cleared so a later refresh does not repeat an old outcome.
        _said = null;
    }

    /// <summary>
    /// Keeps the text as passed so it can be replayed after a refresh. The Ok or Danger color stays
    /// set through later status writes, because those change only Text and leave Foreground as it
    /// is.
    /// </summary>
    private void Say(string text, bool ok)
    {
        StatusText.Text = Localization.T(text);
        _said = text;
        _saidOk = ok;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "Ok" : "Danger");
    }
}
