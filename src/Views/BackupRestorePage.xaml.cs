/*
 * A WPF page that lists Windows system restore points, creates new ones, packs the app's
 * configuration into a zip backup, and restores a chosen point together with its matching
 * configuration backup. Slow SystemBackup calls run through Task.Run, and each one is wrapped in
 * SetBusy. SetBusy sets the shared _busy flag and calls ApplyButtonState to lock the controls.
 * CanWrite gates every write action, and EnsureAdmin rechecks it on each click. A restore runs in
 * a fixed order (save current config, restore the matched config, then restore the Windows point)
 * and stops at the first failure.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// One-click Windows restore point + OBTETEC configuration bundle.
/// Restore points and Windows System Restore require administrator.
/// </summary>
public partial class BackupRestorePage : UserControl
{
    private readonly MainWindow _host;
    /// <summary>
    /// True while a background operation runs; ApplyButtonState reads it to disable every button,
    /// including OpenFolderBtn, so a second click cannot start overlapping work.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Loaded can fire again when the control re-enters the visual tree, so this flag limits the
    /// automatic point read to the first load, while admin state is recomputed every time.
    /// </summary>
    private bool _loadedOnce;

    public BackupRestorePage(MainWindow host)
    {
        InitializeComponent();
        _host = host;
        Loaded += (_, _) =>
        {
            UpdateAdminState();
            if (!_loadedOnce)
            {
                _loadedOnce = true;
                // Fire-and-forget is acceptable here because RefreshAsync catches its own
                // exceptions and resets the busy state in finally.
                _ = RefreshAsync();
            }
        };
    }

    /// <summary>
    /// Elevation alone is not enough: browse-only mode blocks writes even in an elevated process.
    /// </summary>
    private bool CanWrite => Obtetec.Core.Admin.IsElevated && !Obtetec.Core.Admin.BrowseOnly;

    private void UpdateAdminState()
    {
        // The restart button is visible only when writes are blocked, whether by missing elevation
        // or by browse-only mode.
        AdminRestartBtn.Visibility = CanWrite ? Visibility.Collapsed : Visibility.Visible;
        if (!CanWrite)
        {
            var reason = Obtetec.Core.Admin.BrowseOnly
                ? "当前是浏览模式，系统备份与还原被禁用。请以管理员身份重启后再操作。"
                : "系统备份与还原需要管理员权限。请点右上角“以管理员身份重启”。";
            Say(reason, false);
        }
        ApplyButtonState();
    }

    private async Task RefreshAsync()
    {
        // Without write rights the restore point list is not read at all; only the latest config
        // backup is still shown.
        if (!CanWrite)
        {
            PointDetailsText.Text = Obtetec.Core.Localization.T("需要管理员权限才能读取系统还原点。");
            UpdateLatestConfig();
            return;
        }
        SetBusy(true, "正在读取系统还原点…");
        try
        {
            // ListPoints runs off the UI thread; on failure the combo keeps whatever items it
            // already had.
            var result = await Task.Run(() => Obtetec.Core.SystemBackup.ListPoints());
            if (!result.ok)
            {
                Say(result.message, false);
                PointDetailsText.Text = result.message;
                UpdateLatestConfig();
                return;
            }
            FillPoints(result.points);
            Say(result.points.Count == 0
                ? "系统里还没有可用的还原点，点“创建还原点”先建一个。"
                : $"已读取 {result.points.Count} 个系统还原点。", true);
            UpdateLatestConfig();
        }
        catch (Exception ex) { Say("读取系统还原点失败：" + ex.Message, false); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Replacing ItemsSource drops the selection, so the old selection is captured first and
    /// matched by SequenceNumber rather than by reference. Example: if sequence 42 was selected and
    /// the refreshed list still contains 42, that entry is reselected; otherwise the first entry is
    /// chosen.
    /// </summary>
    private void FillPoints(List<RestorePointInfo> points)
    {
        var selected = PointCombo.SelectedItem as RestorePointInfo;
        PointCombo.ItemsSource = points;
        if (points.Count == 0)
        {
            PointCombo.SelectedItem = null;
            PointDetailsText.Text = "没有可用还原点。";
            ApplyButtonState();
            return;
        }
        var keep = selected is null
            ? points.First()
            : points.FirstOrDefault(x => x.SequenceNumber == selected.SequenceNumber) ?? points.First();
        PointCombo.SelectedItem = keep;
        ApplyButtonState();
    }

    private void Point_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Also covers a null selection, such as after FillPoints receives an empty list.
        if (PointCombo.SelectedItem is not RestorePointInfo p)
        {
            PointDetailsText.Text = "没有选中还原点。";
            ApplyButtonState();
            return;
        }
        // A null result means a restore would change only Windows, and the details text says so
        // before the user commits.
        var config = Obtetec.Core.SystemBackup.FindConfigBackupForPoint(p);
        PointDetailsText.Text = "目标：" + p.Display + (config is null
            ? "\n匹配配置备份：无（将只还原系统）"
            : "\n匹配配置备份：" + config.Display);
        ApplyButtonState();
    }

    private void UpdateLatestConfig()
    {
        var latest = Obtetec.Core.SystemBackup.LatestConfigBackup();
        if (latest is null)
        {
            LatestConfigText.Text = "还没有配置备份。";
            // Cleared so a hash from an earlier backup does not stay on screen.
            LatestConfigHash.Text = "";
            return;
        }
        LatestConfigText.Text = latest.Display + "\n备份目录：" + Path.GetDirectoryName(latest.ZipPath);
        LatestConfigHash.Text = "SHA-256  " + latest.Sha256 + "\n不含账号令牌，仍请勿公开分享。";
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private async void CreatePoint_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin()) return;
        // Any answer other than Yes returns before busy state is touched.
        if (MessageBox.Show("现在创建系统还原点？\n\n如果系统保护未开启，会先为系统盘开启系统保护。",
                "创建系统还原点", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        SetBusy(true, "正在创建系统还原点…");
        try
        {
            // The timestamp has minute precision, so two points created within the same minute get
            // identical descriptions.
            var desc = $"OBTETEC · 手动还原点 {DateTime.Now:yyyy-MM-dd HH:mm}";
            var result = await Task.Run(() => Obtetec.Core.SystemBackup.CreatePoint(desc));
            if (!result.ok)
            {
                Say(result.message, false);
                return;
            }
            FillPoints(result.points);
            // Selects the new point explicitly, overriding FillPoints, which would keep the
            // previous selection.
            if (result.created is not null) PointCombo.SelectedItem = result.created;
            // Falls back to the description when CreatePoint reports success but returns no
            // created entry.
            Say("已创建系统还原点：" + (result.created?.Display ?? desc), true);
        }
        catch (Exception ex) { Say("创建还原点失败：" + ex.Message, false); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Creates a restore point first, then a config zip tied to it; the config step runs even if
    /// the point failed, so the final message distinguishes three outcomes.
    /// </summary>
    private async void Backup_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin()) return;
        SetBusy(true, "正在创建系统还原点…");
        var pointOk = false;
        var pointMessage = "";
        ConfigBackupInfo? config = null;
        Exception? configError = null;
        RestorePointInfo? created = null;
        try
        {
            var desc = $"OBTETEC · 一键备份 {DateTime.Now:yyyy-MM-dd HH:mm}";
            var result = await Task.Run(() => Obtetec.Core.SystemBackup.CreatePoint(desc));
            pointOk = result.ok;
            pointMessage = result.message;
            created = result.created;
            // On failure the combo is left untouched, so the config can still attach to the
            // current selection.
            if (result.ok) FillPoints(result.points);

            SetBusy(true, "正在打包 OBTETEC 配置…");
            // The inner try keeps a config failure from masking the restore point result; the
            // exception is kept and reported in the final message.
            try
            {
                // Prefers the newly created point and otherwise uses the current selection, which
                // may be null and is then passed to CreateConfigBackup as null.
                var point = created ?? PointCombo.SelectedItem as RestorePointInfo;
                config = await Task.Run(() => Obtetec.Core.SystemBackup.CreateConfigBackup(point, "one-click"));
            }
            catch (Exception ex) { configError = ex; }

            UpdateLatestConfig();
            // A created point whose config step failed falls into the last branch, which reports
            // pointMessage plus the config error.
            if (config is not null && pointOk)
            {
                if (created is not null) PointCombo.SelectedItem = created;
                Say($"一键备份完成。\n系统还原点：{created?.Display ?? desc}\n配置备份：{config.ZipPath}", true);
            }
            else if (config is not null)
            {
                Say($"配置已备份，但系统还原点没有建成：{pointMessage}\n配置备份：{config.ZipPath}", false);
            }
            else
            {
                var extra = configError is null ? "" : "\n配置备份失败：" + configError.Message;
                Say($"备份未完成：{pointMessage}{extra}", false);
            }
        }
        catch (Exception ex) { Say("一键备份失败：" + ex.Message, false); }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Each step must succeed before the next, so Windows is never restored after a configuration
    /// step has failed.
    /// </summary>
    private async void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (!EnsureAdmin()) return;
        if (PointCombo.SelectedItem is not RestorePointInfo point)
        {
            Say("先选择一个系统还原点。", false);
            return;
        }
        var matched = Obtetec.Core.SystemBackup.FindConfigBackupForPoint(point);
        var matchedText = matched is null ? "匹配配置备份：无（只还原系统）" : "同时恢复配置：" + matched.Display;
        var answer = MessageBox.Show(
            $"将把 Windows 还原到：\n{point.Display}\n\n{matchedText}\n\n还原前会创建当前状态的安全点；电脑会自动重启，未保存的工作会丢失。\n\n继续吗？",
            "一键还原并重启", MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;

        SetBusy(true, "正在保存当前配置…");
        try
        {
            try
            {
                // If saving the current configuration throws, the whole restore is cancelled so
                // the present state is not lost.
                await Task.Run(() => Obtetec.Core.SystemBackup.CreateConfigBackup(point, "pre-restore"));
            }
            catch (Exception ex)
            {
                Say("还原前保存当前配置失败，已取消还原：" + ex.Message, false);
                return;
            }

            if (matched is not null)
            {
                SetBusy(true, "正在恢复配置备份…");
                var cfg = await Task.Run(() =>
                {
                    // RestoreConfig reports through a bool plus an out message, so both are packed
                    // into a tuple to come back from Task.Run.
                    var restored = Obtetec.Core.SystemBackup.RestoreConfig(matched, out var message, false);
                    return (ok: restored, message);
                });
                if (!cfg.ok)
                {
                    Say("配置还原失败，已取消系统还原：" + cfg.message, false);
                    return;
                }
            }

            SetBusy(true, "正在准备系统还原…");
            // On success the page only displays the message; the restart described in the
            // confirmation dialog is left to the restore itself.
            var prepared = await Task.Run(() => Obtetec.Core.SystemBackup.RestorePoint(point));
            if (!prepared.ok)
            {
                Say(prepared.message, false);
                return;
            }
            RestoreBtn.Content = "正在重启…";
            Say(prepared.message + "\n请等待电脑自动重启。", true);
        }
        catch (Exception ex) { Say("一键还原失败：" + ex.Message, false); }
        finally
        {
            SetBusy(false);
            ApplyButtonState();
        }
    }

    /// <summary>
    /// Shared guard for the write handlers: it reruns UpdateAdminState so the UI reflects the
    /// current rights, explains the reason in red, and returns false.
    /// </summary>
    private bool EnsureAdmin()
    {
        if (CanWrite) return true;
        UpdateAdminState();
        Say(Obtetec.Core.Admin.BrowseOnly
                ? "当前是浏览模式，无法执行系统备份与还原。"
                : "需要管理员权限。请点右上角“以管理员身份重启”。",
            false);
        return false;
    }

    private void AdminRestart_Click(object sender, RoutedEventArgs e)
    {
        // Returns false when the elevated relaunch does not start; on true nothing further happens
        // on this page.
        if (!Obtetec.Core.Admin.RelaunchElevated())
            Say("提权启动被取消，当前仍是浏览模式。", false);
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Creating the folder first gives the shell something to open even before any backup
            // exists.
            Directory.CreateDirectory(Obtetec.Core.SystemBackup.BackupRoot);
            // UseShellExecute lets the shell open the directory path instead of trying to start it
            // as an executable.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Obtetec.Core.SystemBackup.BackupRoot) { UseShellExecute = true });
        }
        catch (Exception ex) { Say("打不开备份目录：" + ex.Message, false); }
    }

    /// <summary>
    /// A null status leaves the current message in place, which is how SetBusy(false) keeps the
    /// final result text visible.
    /// </summary>
    private void SetBusy(bool busy, string? status = null)
    {
        _busy = busy;
        if (status is not null) Say(status);
        ApplyButtonState();
    }

    private void ApplyButtonState()
    {
        var enabled = CanWrite && !_busy;
        RefreshBtn.IsEnabled = enabled;
        CreatePointBtn.IsEnabled = enabled;
        BackupBtn.IsEnabled = enabled;
        // Opening the folder needs no write rights, so only busy state blocks it.
        OpenFolderBtn.IsEnabled = !_busy;
        // Restore also needs a selected point.
        RestoreBtn.IsEnabled = enabled && PointCombo.SelectedItem is RestorePointInfo;
        PointCombo.IsEnabled = enabled;
    }

    /// <summary>ok: true = 绿色成功, false = 红色错误, null = 灰色提示。</summary>
    private void Say(string text, bool? ok = null)
    {
        // Text goes through Localization.T before display; FindResource throws if the named brush
        // resource cannot be found.
        StatusText.Text = Obtetec.Core.Localization.T(text);
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            ok == true ? "Ok" : ok == false ? "Danger" : "InkFaint");
    }
}
