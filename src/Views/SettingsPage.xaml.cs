/*
 * Code-behind for the settings page. The constructor copies stored preferences into the controls
 * while `_loading` is true, and the handlers then write user changes back to `AppPrefs`,
 * `ClosePrefs`, `ExperimentMode` or the current user's Run registry key. Update handling runs from
 * `CheckForUpdatesAsync` through `UpdateService.CheckAsync` into `RenderUpdate`. It caches the
 * result in `_updateResult`, which the language-change handler and the install button reuse later.
 * Most handlers report their outcome through `Say`, which localizes the message and colours
 * `StatusText` by success or failure.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Obtetec.Core;

namespace Obtetec.Views;

// 「设置」：界面语言、GPU 加速（关了下次启动走纯软件渲染）、关闭行为、开机自启、
// 实验模式、软件更新、健康评分与诊断包、错误日志与反馈。
public partial class SettingsPage : UserControl
{
    /// <summary>
    /// Per-user autostart location under HKCU; `RunName` is the value name that gets written, read
    /// and deleted there.
    /// </summary>
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunName = "Obtetec";
    /// <summary>
    /// True only while the constructor fills the controls. Setting `SelectedIndex` in code raises
    /// `SelectionChanged`, so this flag stops the combo handlers from saving or reloading during
    /// setup.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Blocks a second update check from starting while one is still awaiting `CheckAsync`.
    /// </summary>
    private bool _checkingUpdate;
    /// <summary>
    /// Latest update check result, null until the first check finishes. `OnLanguageChanged`
    /// re-renders it and `InstallUpdate_Click` takes its manifest.
    /// </summary>
    private UpdateCheckResult? _updateResult;

    private readonly MainWindow _host;

    public SettingsPage(MainWindow host)
    {
        InitializeComponent();
        _host = host;
        _loading = true;
        // "zh-Hant" maps to 1 and "en" to 2; any other value, including none, selects item 0.
        LanguageCombo.SelectedIndex = AppPrefs.Language switch
        {
            "zh-Hant" => 1,
            "en" => 2,
            _ => 0
        };
        // "tray" maps to 1 and "exit" to 2; anything else shows item 0, which `Close_Changed`
        // saves back as "ask".
        CloseCombo.SelectedIndex = ClosePrefs.Load() switch
        {
            "tray" => 1,
            "exit" => 2,
            _ => 0
        };
        BootSwitch.IsChecked = AutoStartEnabled();
        ExperimentSwitch.IsChecked = ExperimentMode.Active;
        ExperimentStatusText.Text = ExperimentMode.StatusText;
        UpdateAutoSwitch.IsChecked = AppPrefs.UpdateAutoCheck;
        _loading = false;
        GpuSwitch.IsChecked = AppPrefs.GpuAcceleration;
        UpdateTier();
        // These calls are deferred to `Loaded` because `CheckForUpdatesAsync` returns at once
        // while `IsLoaded` is false. Both tasks are started without being awaited.
        Loaded += (_, _) =>
        {
            _ = RefreshHealthScoreAsync();
            if (AppPrefs.UpdateAutoCheck)
                _ = CheckForUpdatesAsync(silent: true);
        };
        Localization.LanguageChanged += OnLanguageChanged;
    }

    private async Task CheckForUpdatesAsync(bool silent, bool force = false)
    {
        // Also exits quietly when the page is not loaded, so a check started too early is dropped
        // instead of queued.
        if (_checkingUpdate || !IsLoaded) return;
        _checkingUpdate = true;
        CheckUpdateBtn.IsEnabled = false;
        // Silent checks leave the current status text alone until a result arrives.
        if (!silent)
        {
            UpdateStatusText.Text = Localization.T("正在检查…");
            SetUpdateColor("InkSoft");
        }

        try
        {
            // The token cancels after 20 seconds. The finally block re-enables the button and
            // clears the flag even when `CheckAsync` throws.
            using var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(20));
            var result = await UpdateService.CheckAsync(force, cts.Token);
            _updateResult = result;
            RenderUpdate(result, silent);
        }
        finally
        {
            _checkingUpdate = false;
            CheckUpdateBtn.IsEnabled = true;
        }
    }

    private void RenderUpdate(UpdateCheckResult result, bool silent)
    {
        var manifest = result.Manifest;
        // The install button, notes and progress bar are hidden first, so only the elements the
        // matching branch turns back on are shown.
        InstallUpdateBtn.Visibility = Visibility.Collapsed;
        UpdateNotesText.Visibility = Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Collapsed;

        switch (result.Status)
        {
            case UpdateCheckStatus.UpToDate:
                UpdateStatusText.Text = Localization.T("已是最新版本 v{0}", AppVersion.Number);
                SetUpdateColor("Ok");
                break;
            // An Available status that carries no manifest falls through to the default failure
            // branch.
            case UpdateCheckStatus.Available when manifest != null:
                var date = "";
                // A parsable `PublishedAt` adds " · " plus the local date as yyyy-MM-dd; an
                // unparsable one leaves `date` empty and the text ends after the size.
                if (DateTimeOffset.TryParse(manifest.PublishedAt, out var dt))
                    date = " · " + dt.ToLocalTime().ToString("yyyy-MM-dd");
                UpdateStatusText.Text = Localization.T("发现 v{0} · {1}{2}", manifest.Version,
                    UpdateService.FormatSize(manifest.Size), date);
                SetUpdateColor("Accent");
                InstallUpdateBtn.Content = Localization.T("更新到 v{0}", manifest.Version);
                InstallUpdateBtn.Visibility = Visibility.Visible;
                if (!string.IsNullOrWhiteSpace(manifest.Notes))
                {
                    UpdateNotesText.Text = manifest.Notes.Trim();
                    UpdateNotesText.Visibility = Visibility.Visible;
                }
                break;
            default:
                // Automatic failures get muted colour and a retry hint; failures from a manual
                // check use the danger colour.
                UpdateStatusText.Text = silent
                    ? Localization.T("自动检查未完成：{0}（可手动重试）", result.Message)
                    : Localization.T("检查失败：{0}", result.Message);
                SetUpdateColor(silent ? "InkFaint" : "Danger");
                break;
        }
    }

    private void OnLanguageChanged(object? sender, EventArgs e)
    {
        // Status texts are localized when they are set, so the old message is cleared and the
        // cached update result is rendered again in the new language.
        StatusText.Text = "";
        if (_updateResult != null)
            RenderUpdate(_updateResult, silent: true);
        else
        {
            UpdateStatusText.Text = Localization.T("正在检查…");
            SetUpdateColor("InkSoft");
        }
    }

    private void SetUpdateColor(string key)
        => UpdateStatusText.Foreground = (Brush)FindResource(key);

    private void CheckUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Manual checks pass `force: true` through to `CheckAsync`, unlike the automatic ones.
        if (!_checkingUpdate) _ = CheckForUpdatesAsync(silent: false, force: true);
    }

    private async void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        var manifest = _updateResult?.Manifest;
        // Nothing happens until a check has produced a manifest with an installer address.
        if (manifest == null || manifest.InstallerUri == null) return;

        var notes = string.IsNullOrWhiteSpace(manifest.Notes) ? Localization.T("无更新说明。") : manifest.Notes.Trim();
        // Long notes are cut so the dialog stays readable: 900 characters become the first 600
        // plus "…".
        if (notes.Length > 600) notes = notes[..600] + "…";
        var answer = MessageBox.Show(
            Localization.T("安装 OBTETEC v{0}？\n\n{1}\n\n安装会关闭当前窗口，完成后自动重启。", manifest.Version, notes),
            Localization.T("OBTETEC · 软件更新"), MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.Yes);
        if (answer != MessageBoxResult.Yes) return;

        // Both buttons stay disabled during the download, so no check or second install can start
        // alongside it.
        CheckUpdateBtn.IsEnabled = false;
        InstallUpdateBtn.IsEnabled = false;
        InstallUpdateBtn.Content = Localization.T("下载中…");
        UpdateBar.Value = 0;
        UpdateBar.Visibility = Visibility.Visible;
        SetUpdateColor("InkSoft");

        try
        {
            // `Progress<T>` is created here on the UI thread, so its callback runs there and can
            // update the bar and text directly.
            var progress = new Progress<UpdateProgress>(p =>
            {
                UpdateBar.Value = p.Percent;
                UpdateStatusText.Text = Localization.T("正在下载 {0}", p.Text);
            });
            var path = await UpdateService.DownloadAsync(manifest, progress);
            UpdateBar.Value = 100;
            UpdateStatusText.Text = Localization.T("校验通过，正在启动安装程序…");
            SetUpdateColor("Ok");
            UpdateService.LaunchInstaller(path);
            UpdateStatusText.Text = Localization.T("安装程序已启动，OBTETEC 即将重启。");
            // The short pause lets the "installer started" message show before the application
            // shuts down.
            await Task.Delay(1200);
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            // On failure the buttons come back and the install button reads as a retry;
            // `_updateResult` is kept, so the retry reuses the same manifest.
            UpdateStatusText.Text = Localization.T("更新失败：{0}", ex.Message);
            SetUpdateColor("Danger");
            InstallUpdateBtn.Content = Localization.T("重试更新");
            InstallUpdateBtn.IsEnabled = true;
            CheckUpdateBtn.IsEnabled = true;
        }
    }

    private void UpdateAuto_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        var on = UpdateAutoSwitch.IsChecked == true;
        AppPrefs.SetUpdateAutoCheck(on);
        Say(on ? "已开启自动检查更新。" : "已关闭自动检查更新。", true);
        // Turning the option on only triggers a check if none has produced a result yet.
        if (on && _updateResult == null) _ = CheckForUpdatesAsync(silent: true);
    }

    private async Task RefreshHealthScoreAsync()
    {
        try
        {
            // The snapshot is collected on the thread pool. Any failure is swallowed and leaves
            // the previous score on screen.
            var report = await Task.Run(HealthSnapshot.Collect);
            HealthScoreText.Text = report.Score.ToString();
        }
        catch { }
    }

    private void Health_Click(object sender, RoutedEventArgs e)
    {
        var win = new HealthWindow { Owner = Window.GetWindow(this) };
        win.ShowDialog();
        // The score is refreshed only if the dialog exposes a report after it closes.
        if (win.Report is { } report)
            HealthScoreText.Text = report.Score.ToString();
    }

    private async void Diagnostic_Click(object sender, RoutedEventArgs e)
    {
        // The button is taken from `sender`, and its original content is restored in the finally
        // block whether or not collection succeeds.
        var button = (Button)sender;
        button.IsEnabled = false;
        var old = button.Content;
        button.Content = "采集中…";
        try
        {
            var report = await Task.Run(HealthSnapshot.Collect);
            // `Create` returns a success flag, the package path and a message; the path is shown
            // only on success.
            var (ok, path, message) = await Task.Run(() => DiagnosticPackage.Create(report));
            MessageBox.Show(ok ? $"{message}\n\n{path}" : message,
                ok ? "诊断包已生成" : "诊断包未生成",
                MessageBoxButton.OK, ok ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
        finally
        {
            button.Content = old;
            button.IsEnabled = true;
        }
    }

    private async void Experiment_Click(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Turning the switch off ends the mode at once and needs neither elevation nor
        // confirmation.
        if (ExperimentSwitch.IsChecked != true)
        {
            ExperimentMode.Stop();
            ExperimentStatusText.Text = ExperimentMode.StatusText;
            Say("已结束实验模式；已有还原点仍保留在备份还原页。", true);
            return;
        }

        if (!Admin.IsElevated)
        {
            // The click has already checked the switch, so every refusal path unchecks it again.
            ExperimentSwitch.IsChecked = false;
            MessageBox.Show("实验模式需要管理员权限才能创建系统还原点。请先以管理员身份重启。",
                "无法开启实验模式", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // The default button is No, so pressing Enter does not turn the mode on.
        var answer = MessageBox.Show(
            "开启实验模式？\n\n会先创建一个系统还原点；高风险写入前复用它。下次启动只提醒确认，不会自动还原系统。",
            "OBTETEC · 实验模式", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No);
        if (answer != MessageBoxResult.Yes)
        {
            ExperimentSwitch.IsChecked = false;
            return;
        }

        // `Start` runs before the checkpoint, and the switch stays disabled while the restore
        // point is created on a worker thread. A failed checkpoint calls `Stop` to undo the start.
        ExperimentSwitch.IsEnabled = false;
        ExperimentMode.Start();
        ExperimentStatusText.Text = "正在创建还原点…";
        Say("正在创建系统还原点，可能需要几十秒…", true);
        var result = await Task.Run(() => ExperimentMode.EnsureCheckpoint("设置页"));
        ExperimentSwitch.IsEnabled = true;
        if (!result.ok)
        {
            ExperimentMode.Stop();
            ExperimentSwitch.IsChecked = false;
            ExperimentStatusText.Text = ExperimentMode.StatusText;
            MessageBox.Show(result.message + "\n\n实验模式未开启。可在备份还原页手动创建还原点后重试。",
                "还原点未创建", MessageBoxButton.OK, MessageBoxImage.Warning);
            Say("实验模式未开启：还原点创建失败。", false);
            return;
        }

        ExperimentStatusText.Text = ExperimentMode.StatusText;
        Say("实验模式已开启；本次还原点已记录。", true);
    }

    // ---- 开机自启：写/删当前用户的 Run 键（HKCU，无需管理员）----

    private static bool AutoStartEnabled()
    {
        try
        {
            // Opened read-only. Autostart counts as enabled only when the value is a non-blank
            // string, and any registry exception reads as disabled.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, false);
            return key?.GetValue(RunName) is string s && !string.IsNullOrWhiteSpace(s);
        }
        catch
        {
            return false;
        }
    }

    private static string? ExecutablePath()
    {
        try
        {
            // Falls back when the process path is empty or cannot be read.
            var path = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(path)) return path;
        }
        catch { }
        // Falls back to Obtetec.exe in the app folder when the process path is unavailable.
        return Path.Combine(AppContext.BaseDirectory, "Obtetec.exe");
    }

    private void Boot_Click(object sender, RoutedEventArgs e)
    {
        var on = BootSwitch.IsChecked == true;
        try
        {
            // Creates the Run key if it does not exist yet.
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true)
                            ?? Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
            if (key == null) throw new InvalidOperationException("无法打开当前用户的启动项");
            if (on)
                key.SetValue(RunName, "\"" + ExecutablePath() + "\"");
            else
                key.DeleteValue(RunName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            // On failure the switch is flipped back so it matches the registry again.
            BootSwitch.IsChecked = !on;
            Say($"开机自启设置失败：{ex.Message}", false);
            return;
        }
        Say(on ? "已加入开机自启，登录后会自动启动。" : "已取消开机自启。", true);
    }

    private void UpdateTier()
    {
        // The note about software rendering is added only when the GPU preference is off.
        TierText.Text = "当前渲染：" + AppPrefs.RenderTierText()
                        + (AppPrefs.GpuAcceleration ? "" : "（已按设置关闭 GPU，重启后走软件渲染）");
        // Green only when the GPU is enabled and the tier text contains "Tier 2"; otherwise the
        // soft ink colour.
        TierText.Foreground = (Brush)FindResource(
            AppPrefs.GpuAcceleration && AppPrefs.RenderTierText().Contains("Tier 2") ? "Ok" : "InkSoft");
    }

    private void Gpu_Click(object sender, RoutedEventArgs e)
    {
        var on = GpuSwitch.IsChecked == true;
        // Saved right away, but it only takes effect on the next start, as the message says.
        AppPrefs.SetGpuAcceleration(on);
        UpdateTier();
        // Passing `on` as the flag shows the "disabled" message in the danger colour.
        Say(on ? "GPU 加速已打开，重启软件后生效。" : "GPU 加速已关闭，重启软件后改为软件渲染。", on);
    }

    private void Restart_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show("现在重启 Obtetec 让设置生效？", "重启软件",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        try
        {
            // A new instance is started through the shell before the current one shuts down. An
            // unreadable path leaves the app running.
            var exe = Process.GetCurrentProcess().MainModule?.FileName;
            if (string.IsNullOrEmpty(exe))
            {
                Say("读不到当前程序路径，手动重开一次即可。", false);
                return;
            }
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
            Application.Current.Shutdown();
        }
        catch (Exception ex)
        {
            Say($"重启失败：{ex.Message}", false);
        }
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // Only items whose `Tag` is a string change the language; the host then reloads its views
        // for it.
        if (LanguageCombo.SelectedItem is ComboBoxItem item && item.Tag is string code)
        {
            Localization.SetLanguage(code);
            _host.ReloadForLanguage();
        }
    }

    private void Close_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_loading) return;
        // This is the reverse of the constructor's mapping; any index other than 1 or 2 is saved
        // as "ask".
        var choice = CloseCombo.SelectedIndex switch
        {
            1 => "tray",
            2 => "exit",
            _ => "ask"
        };
        ClosePrefs.Save(choice);
        Say("关闭行为已更新。", true);
    }

    private void OpenLog_Click(object sender, RoutedEventArgs e)
    {
        // The log opens with whatever program the shell associates with it.
        var path = Path.Combine(AppPaths.Logs, "error.log");
        if (!File.Exists(path))
        {
            Say("目前没有错误日志（error.log 不存在）。", true);
            return;
        }
        try
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            Say($"打不开日志：{ex.Message}", false);
        }
    }

    private void Feedback_Click(object sender, RoutedEventArgs e)
    {
        // The dialog is modal and owned by the window that contains this page.
        new FeedbackWindow("设置") { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private void Say(string text, bool? ok)
    {
        // The text passes through `Localization.T`. Null selects the faint colour, true the ok
        // colour and false the danger colour.
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = (Brush)FindResource(ok == null ? "InkFaint" : (ok == true ? "Ok" : "Danger"));
    }
}
