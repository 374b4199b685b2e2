/*
 * Checks the VC++ runtime and DX12 components on a background thread and shows each result with a
 * colored state. The repair buttons run their repair off the UI thread and rerun detection on
 * success. One _busy flag, together with SetButtons, keeps detection and repairs from overlapping.
 * All status messages go through Say, whose three-state flag picks the color.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class RuntimePage : UserControl
{
    /// <summary>
    /// Set during detection and repairs; a second call arriving meanwhile is dropped, not queued.
    /// </summary>
    private bool _busy;

    private const string VcHintSource =
        "装的是微软官方 2015-2022 x64 运行库：优先用 winget 静默安装，" +
        "装不了再下载官方安装包。已有更高版本会直接跳过，安装需要管理员权限。";

    public RuntimePage()
    {
        InitializeComponent();
        VcHint.Text = Localization.T(VcHintSource);
        // Only the hint is re-translated on a language change; the detection texts are translated
        // when detection runs.
        Localization.LanguageChanged += (_, __) => VcHint.Text = Localization.T(VcHintSource);

        Loaded += (_, __) => _ = DetectAsync();
    }

    private async Task DetectAsync()
    {
        if (_busy) return;
        _busy = true;
        SetButtons(false);
        VcState.Text = DxState.Text = "检测中";

        // Both checks run together in one thread-pool task and return as a tuple.
        var (vc, dx) = await Task.Run(() =>
            (RuntimeCheck.CheckVcRuntime(), RuntimeCheck.CheckDx12()));

        VcSummary.Text = Localization.T(vc.Summary);
        VcDetail.Text = Localization.T(vc.Detail);
        VcState.Text = vc.Ok ? Localization.T("已就绪") : Localization.T("需要处理");
        VcState.Foreground = (System.Windows.Media.Brush)FindResource(vc.Ok ? "Ok" : "Danger");

        DxSummary.Text = Localization.T(dx.Summary);
        DxDetail.Text = Localization.T(dx.Detail);
        DxState.Text = dx.Ok ? Localization.T("文件齐全") : Localization.T("需要修复");
        DxState.Foreground = (System.Windows.Media.Brush)FindResource(dx.Ok ? "Ok" : "Danger");

        SetButtons(true);
        _busy = false;
    }

    private void SetButtons(bool on)
    {
        RefreshBtn.IsEnabled = on;
        VcFix.IsEnabled = on;
        VcCheck.IsEnabled = on;
        DxFix.IsEnabled = on;
        DxUpdate.IsEnabled = on;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = DetectAsync();

    private void VcCheck_Click(object sender, RoutedEventArgs e)
    {
        // The message is set first and stays, because DetectAsync does not touch StatusText.
        Say("重新检测一次，只读取不写入。", true);
        _ = DetectAsync();
    }

    private async void VcFix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("安装 VC++ 运行库"))
        {
            Say("安装运行库需要管理员权限，请用管理员身份重启后再试。", false);
            return;
        }
        _busy = true;
        SetButtons(false);
        Say("正在安装 VC++ 2015-2022 x64 运行库，可能需要一两分钟…", null);

        var (ok, message) = await Task.Run(() =>
        {
            bool r = RuntimeCheck.RepairVcRuntime(out var msg);
            return (r, msg);
        });
        Say(ok ? $"{message}，检测结果已刷新。" : $"未完成：{message}", ok);
        // _busy is cleared before DetectAsync, or its busy check would drop the rescan.
        _busy = false;
        SetButtons(true);
        if (ok) _ = DetectAsync();
    }

    private async void DxFix_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("修复系统组件"))
        {
            Say("修复系统组件需要管理员权限，请用管理员身份重启后再试。", false);
            return;
        }
        var answer = MessageBox.Show(
            "将运行 DISM 组件存储校验，过程通常 5-15 分钟，期间请不要关闭软件。\n\n继续吗？",
            "修复 DX12 与游戏运行组件",
            MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Declining exits before _busy is set, so the buttons stay as they were.
        if (answer != MessageBoxResult.Yes) return;

        _busy = true;
        SetButtons(false);
        Say("正在修复系统组件（DISM），这一步会久一点…", null);

        var (ok, message) = await Task.Run(() =>
        {
            bool r = RuntimeCheck.RepairDx12Components(out var msg);
            return (r, msg);
        });
        Say(ok ? $"{message}，检测结果已刷新。" : $"未完成：{message}", ok);
        _busy = false;
        SetButtons(true);
        if (ok) _ = DetectAsync();
    }

    private void DxUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Opens the settings page through the shell; on any exception it shows how to open it by
        // hand.
        try { Process.Start(new ProcessStartInfo("ms-settings:windowsupdate") { UseShellExecute = true }); }
        catch { Say("打不开系统更新页，可以手动打开「设置 → Windows 更新」。", false); }
    }

    /// <summary>
    /// A null ok picks the neutral color for progress messages, true picks Ok and false picks
    /// Danger.
    /// </summary>
    private void Say(string text, bool? ok)
    {
        StatusText.Text = text;
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(
            ok is null ? "InkFaint" : ok.Value ? "Ok" : "Danger");
    }
}
