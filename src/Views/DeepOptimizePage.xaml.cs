using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// 系统调优: DeepTune's switches, startup items, security status, foreground scheduling
/// (Win32PrioritySeparation) and working-set trim, one module per tab.
/// </summary>
public partial class DeepOptimizePage : UserControl
{
    /// <summary>Windows-security settings page keys, in DeepTune.Security's row order.</summary>
    private static readonly string[] SecurityKeys = ["uac", "hvci", "vbs", "wdac"];

    private bool _busy;

    /// <summary>ShowPage passes the main window; this page needs nothing from it.</summary>
    public DeepOptimizePage(MainWindow host)
    {
        InitializeComponent();
        // Loaded fires each time the page is shown again, so every module is re-read then.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        BuildSwitches();
        BuildStartup();
        BuildSecurity();
        ShowMouse();
        ShowMemory();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        Say("已重新读取当前系统状态。", true);
    }

    // —— Modules ——

    private void Tab_Changed(object sender, RoutedEventArgs e)
    {
        // The first tab is checked while InitializeComponent runs, before ModuleHost exists.
        if (ModuleHost == null || sender is not RadioButton { Tag: string module }) return;
        foreach (FrameworkElement panel in ModuleHost.Children)
            panel.Visibility = panel.Tag as string == module ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// For captures: a token naming a module (switches, startup, security, mouse, memory, any
    /// case) opens its tab; any other token changes nothing.
    /// </summary>
    public void OpenModuleForShot(string part)
    {
        var tab = TabBar.Children.OfType<RadioButton>()
            .FirstOrDefault(t => string.Equals(t.Tag as string, part, StringComparison.OrdinalIgnoreCase));
        if (tab != null) tab.IsChecked = true;
    }

    /// <summary>Opens the startup-items tab (App.SelfTests.xaml.cs finds this by name).</summary>
    private void ShowStartup() => TabStartup.IsChecked = true;

    // —— Switches ——

    private void BuildSwitches()
    {
        SwitchList.Children.Clear();
        foreach (var item in DeepTune.Switches())
        {
            var button = RowButton(item.On ? "还原默认" : "开启", item.On ? "BtnGhost" : "BtnAccent");
            button.Click += (_, _) => ToggleSwitch(item);
            SwitchList.Children.Add(Row(item.Title + (item.NeedRestart ? Localization.T("（需重启）") : ""), item.Desc,
                item.On ? "已开启" : "未开启", item.On, button));
        }
    }

    private void ToggleSwitch(DeepTune.SwitchItem item)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin(item.Title))
        {
            Say("修改系统开关需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var message = item.On ? DeepTune.RevertSwitch(item.Key) : DeepTune.ApplySwitch(item.Key);
        // DeepTune reports only a message; its failures all say 失败.
        Say(message, !message.Contains("失败"));
        BuildSwitches();
    }

    // —— Startup items ——

    private void BuildStartup()
    {
        StartupList.Children.Clear();
        var items = DeepTune.Startup();
        if (items.Count == 0)
        {
            StartupList.Children.Add(new TextBlock { Text = Localization.T("没有读到开机启动项。"), Margin = new Thickness(14, 10, 14, 10), Foreground = Br("InkFaint") });
            return;
        }
        foreach (var item in items)
        {
            // System-wide items can be changed only by an elevated, writable run (as ToggleStartup
            // itself checks), so elsewhere their button is locked.
            var locked = item.Hive == "HKLM" && !(Admin.IsElevated && !Admin.BrowseOnly);
            var button = RowButton(locked ? "需管理员" : item.Enabled ? "禁用" : "恢复", item.Enabled ? "BtnGhost" : "BtnAccent");
            button.IsEnabled = !locked;
            button.Click += (_, _) => ToggleStartup(item);
            StartupList.Children.Add(Row(item.Name, item.Command, item.Source + " · " + Localization.T(item.Enabled ? "开机启动" : "已禁用"),
                item.Enabled, button, mono: true));
        }
    }

    private void ToggleStartup(DeepTune.StartupItem item)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin(item.Enabled ? "禁用启动项" : "恢复启动项"))
        {
            Say("修改启动项需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var message = DeepTune.ToggleStartup(item, !item.Enabled);
        Say(message, message.StartsWith("已"));
        BuildStartup();
    }

    // —— Security status ——

    private void BuildSecurity()
    {
        SecurityList.Children.Clear();
        var items = DeepTune.Security();
        for (int i = 0; i < items.Count; i++)
        {
            var key = SecurityKeys[i];
            var button = RowButton("打开设置", "BtnGhost");
            button.Click += (_, _) => DeepTune.OpenSecuritySettings(key);
            SecurityList.Children.Add(Row(items[i].Title, items[i].Desc, items[i].Enabled ? "已开启" : "已关闭", items[i].Enabled, button));
        }
    }

    // —— Foreground scheduling ——

    private void ShowMouse()
    {
        var value = DeepTune.MouseSeparation();
        MouseNow.Text = value < 0
            ? Localization.T("当前未设置，按系统默认处理。")
            : Localization.T("当前值：{0}（0x{0:X2}）", value);
    }

    private void Mouse_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || sender is not Button { Tag: string tag } || !int.TryParse(tag, out var value)) return;
        if (!Admin.RequireAdmin("修改前台调度"))
        {
            Say("修改前台调度需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var message = DeepTune.ApplyMouseSeparation(value);
        Say(message, !message.StartsWith("写入失败"));
        ShowMouse();
    }

    // —— Memory ——

    private void ShowMemory()
    {
        var m = DeepTune.Memory();
        MemNow.Text = m.TotalGb > 0
            ? Localization.T("已用 {0:0.0} / {1:0.0} GB（{2}%）", m.UsedGb, m.TotalGb, m.UsedPercent)
            : Localization.T("读不到内存状态。");
    }

    private async void Trim_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("整理内存"))
        {
            Say("整理内存需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        _busy = true;
        TrimBtn.IsEnabled = false;
        Say("正在整理后台进程的内存…");
        // Every process is visited and the result is read after a short pause, so this runs off
        // the UI thread.
        var (cleaned, skipped, freedMb) = await Task.Run(DeepTune.TrimWorkingSets);
        Say(Localization.T("已整理 {0} 个进程，跳过 {1} 个，释放约 {2} MB。", cleaned, skipped, freedMb), true);
        ShowMemory();
        TrimBtn.IsEnabled = true;
        _busy = false;
    }

    // —— Rows ——

    /// <summary>A list row: title, detail line, state chip (accent when on) and one action button.</summary>
    private Border Row(string title, string detail, string state, bool on, Button action, bool mono = false)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = Localization.T(title),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Br("Ink"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        var sub = new TextBlock
        {
            Text = mono ? detail : Localization.T(detail),
            FontSize = mono ? 11.5 : 12,
            Foreground = Br("InkFaint"),
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
            ToolTip = detail,
        };
        if (mono) sub.FontFamily = (FontFamily)FindResource("FontMono");
        text.Children.Add(sub);
        grid.Children.Add(text);

        var chip = new Border { Style = (Style)FindResource("L2Chip"), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 10, 0) };
        chip.Child = new TextBlock { Text = Localization.T(state), FontSize = 12, Foreground = Br(on ? "Accent" : "InkSoft") };
        Grid.SetColumn(chip, 1);
        grid.Children.Add(chip);

        Grid.SetColumn(action, 2);
        grid.Children.Add(action);

        return new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(14, 9, 12, 9), Child = grid };
    }

    private Button RowButton(string text, string style) => new()
    {
        Content = Localization.T(text),
        Style = (Style)FindResource(style),
        VerticalAlignment = VerticalAlignment.Center,
        MinHeight = 26,
        Padding = new Thickness(12, 0, 12, 0),
        FontSize = 12.5,
    };

    private Brush Br(string key) => (Brush)FindResource(key);

    /// <summary>A null ok shows the neutral colour; true and false show success and failure.</summary>
    private void Say(string text, bool? ok = null)
    {
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = Br(ok is null ? "InkFaint" : ok == true ? "Ok" : "Danger");
    }
}
