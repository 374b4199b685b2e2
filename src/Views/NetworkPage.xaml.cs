/*
 * Shows the network adapters returned by NetFix.List in a combo box, along with the selected
 * adapter's IPv4, gateway, MAC and DNS, and offers DNS presets, a network-stack reset, a DNS cache
 * flush and a DNS restore. _selected ties the preset cards, the apply button label and the option
 * that ApplyDns_Click sends together. _busy keeps handlers from starting while a background reset
 * or DNS change is running. _suppress keeps the combo box quiet while it is being refilled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class NetworkPage : UserControl
{
    /// <summary>
    /// Set for the duration of the awaited reset or DNS apply; every action handler returns early
    /// while it is true.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Card index i must line up with Options[i], because Highlight and ApplyDns_Click use the same
    /// _selected index for both.
    /// </summary>
    private readonly Border[] _cards = new Border[4];

    // 备选 DNS 方案。列表顺序就是卡片顺序；最后一张是“切回自动获取”。
    private static readonly DnsOption[] Options =
    [
        new() { Name = "阿里 DNS", Servers = ["223.5.5.5", "223.6.6.6"] },
        new() { Name = "腾讯 DNS", Servers = ["119.29.29.29", "182.254.116.116"] },
        new() { Name = "114 DNS", Servers = ["114.114.114.114", "114.114.115.115"] },
        new() { Name = "自动获取", Servers = [] },
    ];

    /// <summary>
    /// The combo box is refilled from this list in the same order, so SelectedIndex indexes
    /// straight into it.
    /// </summary>
    private List<NetAdapter> _adapters = [];
    /// <summary>
    /// True while Reload refills the combo box, so Adapter_Changed ignores the intermediate
    /// selection events and Current returns null; ShowAdapter then runs once afterwards.
    /// </summary>
    private bool _suppress;
    /// <summary>
    /// Starts on the last card, which means automatic DNS.
    /// </summary>
    private int _selected = 3;

    public NetworkPage()
    {
        InitializeComponent();
        _cards[0] = DnsCard0;
        _cards[1] = DnsCard1;
        _cards[2] = DnsCard2;
        _cards[3] = DnsCard3;
        // Paints the default selection before any adapter is read; Reload runs later on each
        // Loaded event.
        Highlight();
        RestoreBtn.IsEnabled = NetFix.HasBackup;

        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        _suppress = true;
        _adapters = NetFix.List();
        AdapterCombo.Items.Clear();
        foreach (var a in _adapters)
            AdapterCombo.Items.Add(a.Display + (a.Connection.Length > 0 ? " · " + a.Connection : ""));
        // With no adapters the index stays at -1, so Current is null and ShowAdapter shows dashes
        // and the "no adapter" note.
        if (_adapters.Count > 0) AdapterCombo.SelectedIndex = 0;
        _suppress = false;

        ShowAdapter();
        RestoreBtn.IsEnabled = NetFix.HasBackup;
    }

    /// <summary>
    /// Null while suppressed or when the index is outside the list, for example -1 when nothing is
    /// selected.
    /// </summary>
    private NetAdapter? Current => !_suppress && AdapterCombo.SelectedIndex >= 0
                                   && AdapterCombo.SelectedIndex < _adapters.Count
        ? _adapters[AdapterCombo.SelectedIndex]
        : null;

    private void ShowAdapter()
    {
        var a = Current;
        if (a is null)
        {
            IpText.Text = GwText.Text = DnsText.Text = MacText.Text = "—";
            IpNote.Text = _adapters.Count == 0 ? "没有找到已联网的网卡" : "";
            DnsNote.Text = "";
            return;
        }

        IpText.Text = a.Ipv4;
        IpNote.Text = a.Dhcp ? "自动获取 · DHCP" : "手动配置";
        GwText.Text = a.Gateway.Length > 0 ? a.Gateway : "—";
        MacText.Text = string.IsNullOrWhiteSpace(a.Mac) ? "—" : a.Mac;
        DnsText.Text = a.Dns.Count > 0 ? string.Join("，", a.Dns) : "由路由器 / 网络自动分配";
        DnsNote.Text = a.Dns.Count > 0 ? "手动 IPv4 DNS" : "";

        // 当前 DNS 直接对上某个方案时，卡片跟着亮起来。
        var match = a.Dns.Count == 0
            ? 3
            : Array.FindIndex(Options, o => o.Servers.Count == a.Dns.Count
                                            && o.Servers.Zip(a.Dns).All(p => p.First == p.Second));
        if (match >= 0) _selected = match;
        Highlight();
    }

    private void Highlight()
    {
        for (var i = 0; i < _cards.Length; i++)
        {
            var on = i == _selected;
            _cards[i].BorderBrush = (Brush)FindResource(on ? "Accent" : "CardLine");
            _cards[i].BorderThickness = new Thickness(on ? 1.4 : 1);
        }

        // Index 3 is the automatic option, so it gets its own label instead of "apply" plus a
        // name.
        DnsApplyBtn.Content = _selected == 3 ? "切回自动获取" : "应用 " + Options[_selected].Name;
    }

    private void DnsCard_Click(object sender, MouseButtonEventArgs e)
    {
        // The card's Tag string is parsed as an index into Options and _cards; a non-numeric Tag
        // is ignored.
        if (sender is not Border { Tag: string tag } || !int.TryParse(tag, out var index)) return;
        _selected = index;
        Highlight();
    }

    private void Adapter_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_suppress) ShowAdapter();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        Say("已重新读取网卡状态。", true);
    }

    // —— 重置网络栈 ——

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        var adapter = Current;
        if (adapter is null || _busy) return;
        if (!Admin.RequireAdmin("重置网络栈"))
        {
            Say("重置网络栈需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }

        if (!NetFix.SaveBackup(adapter, out var backupResult))
        {
            Say(backupResult, false);
            return;
        }

        var confirm = MessageBox.Show(
            "将重置 Winsock 与 TCP/IP 协议栈，并清空 DNS 缓存。\n" +
            "网络可能短暂中断，浏览器与游戏需要重开；完成后建议重启一次。\n\n继续吗？",
            "一键网络重置", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        _busy = true;
        ResetBtn.IsEnabled = false;
        Say("正在重置网络栈…");

        // The adapter is captured before the await, so a selection change during the reset does
        // not change its target.
        var (ok, message) = await Task.Run(() =>
        {
            var success = NetFix.ResetStack(adapter, out var msg);
            return (success, msg);
        });

        // Execution resumes on the UI thread, which makes it safe to touch controls and clear
        // _busy.
        Say(message, ok);
        _busy = false;
        ResetBtn.IsEnabled = true;

        if (ok)
            MessageBox.Show("Winsock 重置已完成，建议手动重启一次让改动彻底生效。\n（软件不会自动帮你重启）",
                "一键网络重置", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void Flush_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        var ok = NetFix.FlushDns(out var message);
        Say(message, ok);
    }

    // —— DNS ——

    private async void ApplyDns_Click(object sender, RoutedEventArgs e)
    {
        var adapter = Current;
        if (adapter is null || _busy) return;
        // netsh finds the adapter by its connection name, so without one there is nothing to
        // target.
        if (adapter.Connection.Length == 0)
        {
            Say("没读到网卡的连接名，netsh 无法定位，先点刷新重试。", false);
            return;
        }
        if (!Admin.RequireAdmin("修改 DNS"))
        {
            Say("修改 DNS 需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }

        _busy = true;
        DnsApplyBtn.IsEnabled = false;
        var option = Options[_selected];
        Say("正在应用 " + option.Name + "…");

        var (ok, message) = await Task.Run(() =>
        {
            // An empty server list is passed as null, which is how the automatic option is
            // requested.
            var success = NetFix.ApplyDns(adapter, option.Servers.Count > 0 ? option.Servers : null, out var msg);
            return (success, msg);
        });

        Say(message, ok);
        _busy = false;
        DnsApplyBtn.IsEnabled = true;
        if (ok)
        {
            // Re-reading the adapters updates the shown DNS, the card highlight and the restore
            // button before the cache is flushed; the flush result is discarded.
            Reload();
            _ = NetFix.FlushDns(out _);
        }
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!NetFix.HasBackup)
        {
            Say("还没有 DNS 备份记录，改过一次 DNS 之后才会有。", false);
            return;
        }
        if (!Admin.RequireAdmin("还原 DNS"))
        {
            Say("还原 DNS 需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }

        // Runs synchronously on the UI thread, unlike reset and apply.
        var ok = NetFix.Restore(out var message);
        Say(message, ok);
        if (ok)
        {
            Reload();
            _ = NetFix.FlushDns(out _);
        }
    }

    private void Say(string text, bool? ok = null)
    {
        StatusText.Text = text;
        // A null ok picks the neutral brush for progress messages; true and false pick the success
        // and failure brushes.
        StatusText.Foreground = (Brush)FindResource(ok is null ? "InkFaint" : ok == true ? "Ok" : "Danger");
    }

    private class DnsOption
    {
        public string Name = "";
        public List<string> Servers = [];
        public override string ToString() => Name;
    }
}
