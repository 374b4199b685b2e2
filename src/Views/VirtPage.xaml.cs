using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// 实验性虚拟化修复：shows what Virt.Detect reads and offers Virt.Repair (Hyper-V, VBS, HVCI and
/// Credential Guard off) and Virt.Undo. The page detects again each time it is shown.
/// </summary>
public partial class VirtPage : UserControl
{
    /// <summary>Shared by detection, repair and undo, so only one of them runs at a time.</summary>
    private bool _busy;

    public VirtPage()
    {
        InitializeComponent();
        Loaded += (_, __) => _ = DetectAsync();
    }

    private async Task DetectAsync()
    {
        if (_busy) return;
        _busy = true;
        SetButtons(false);
        SummaryState.Text = Localization.T("检测中");
        var s = await Task.Run(() => Virt.Detect());
        Show(s);
        _busy = false;
        SetButtons(true);
    }

    private void Show(VirtState s)
    {
        string title, detail, brush;
        if (s.SystemClean)
        {
            (title, detail, brush) = ("系统层已收敛", "VBS / HVCI / Hyper-V 无冲突", "Ok");
        }
        else if (s.ConflictCount > 0)
        {
            title = Localization.T("发现 {0} 个虚拟化开关", s.ConflictCount);
            detail = "如确需关闭，请先读完下方风险说明再修复；默认不建议关闭。";
            brush = "Danger";
        }
        else
        {
            (title, detail, brush) = ("未发现冲突 · 部分项读不到", "启动配置需要管理员权限才能读取，以管理员身份运行可看到完整结果。", "InkSoft");
        }
        if (s.HvciPendingReboot || s.CredentialGuardPendingReboot) detail += " " + Localization.T("已关闭的防护仍在运行，重启后生效。");
        SummaryTitle.Text = Localization.T(title);
        SummaryDetail.Text = Localization.T(detail);
        SummaryState.Text = Localization.T(s.SystemClean ? "无冲突" : s.NeedsWork ? "需要处理" : "数据不全");
        SummaryState.Foreground = (Brush)FindResource(brush);
        LockNote.Visibility = s.UefiLock ? Visibility.Visible : Visibility.Collapsed;

        var running = s.HypervisorRunning switch { true => "运行中", false => "未运行", null => "读不到" };
        var launch = s.BootConfigKnown ? s.HvLaunchType : "读不到（需管理员）";
        HypervisorText.Text = Localization.T("{0} · 启动类型 {1}", Localization.T(running), Localization.T(launch));
        VbsText.Text = Localization.T(s.VbsStatus switch { < 0 => "读不到", 0 => "关闭", 1 => "已启用，未运行", _ => "运行中" });
        HvciText.Text = Localization.T(Guard(s.HvciRunning, s.HvciPendingReboot, s.HvciConfigured));
        CgText.Text = Localization.T(Guard(s.CredentialGuardRunning, s.CredentialGuardPendingReboot, s.CredentialGuardConfigured));
        FeatureText.Text = $"Hyper-V {Feature(s.HyperVFeature)} · {Localization.T("虚拟机平台")} {Feature(s.VmpFeature)} · " +
                           $"{Localization.T("虚拟机监控程序平台")} {Feature(s.HvpFeature)} · {Localization.T("沙盒")} {Feature(s.SandboxFeature)}";
        HardwareText.Text = Localization.T("CPU 虚拟化 {0} · DMA 保护 {1}", Flag(s.CpuVirt), Flag(s.KernelDmaAvailable));
        BoardText.Text = s.BoardName.Length > 0 ? s.BoardName : Localization.T("读不到");
    }

    private static string Guard(bool running, bool pendingReboot, bool configured) =>
        running ? (pendingReboot ? "运行中 · 已关闭，待重启" : "运行中") : configured ? "已配置，未运行" : "关闭";

    private static string Feature(string state) => Localization.T(state switch
    {
        "Enabled" => "开启",
        "Disabled" => "关闭",
        "Absent" => "未提供",
        _ => "读不到"
    });

    private static string Flag(bool? value) => Localization.T(value switch { true => "可用", false => "不可用", null => "读不到" });

    private void SetButtons(bool on)
    {
        RefreshBtn.IsEnabled = on;
        RepairBtn.IsEnabled = on;
        UndoBtn.IsEnabled = on && Virt.HasBackup;
    }

    private void Refresh_Click(object sender, RoutedEventArgs e) => _ = DetectAsync();

    private async void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("关闭虚拟化"))
        {
            Say("关闭虚拟化需要管理员权限，请用管理员身份重启后再试。", false);
            return;
        }
        var answer = MessageBox.Show(
            Localization.T("将关闭 Hyper-V 启动、VBS、内存完整性与 Credential Guard，原设置会先备份，可在本页撤销。\n\n关闭后 WSL2、沙盒与虚拟机无法运行，系统内核防护降低，重启后生效。\n\n确定继续吗？"),
            Localization.T("实验性虚拟化修复"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes) return;
        await RunAsync(() => (Virt.Repair(out var m), m), "正在关闭虚拟化…");
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("撤销虚拟化修复"))
        {
            Say("撤销需要管理员权限，请用管理员身份重启后再试。", false);
            return;
        }
        await RunAsync(() => (Virt.Undo(out var m), m), "正在恢复原设置…");
    }

    private async Task RunAsync(Func<(bool ok, string message)> work, string progress)
    {
        _busy = true;
        SetButtons(false);
        Say(progress, null);
        var (ok, message) = await Task.Run(work);
        Say(message, ok);
        // _busy is cleared first, or the follow-up detection would return at once.
        _busy = false;
        SetButtons(true);
        _ = DetectAsync();
    }

    /// <summary>A null ok shows the neutral colour for progress; true and false success and failure.</summary>
    private void Say(string text, bool? ok)
    {
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = (Brush)FindResource(ok is null ? "InkFaint" : ok.Value ? "Ok" : "Danger");
    }
}
