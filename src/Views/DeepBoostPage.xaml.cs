using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// 注册表调优: DeepBoost98's items by cumulative tier, applied and reverted one at a time or per
/// tier; plus the read-only drift scan, the compatibility baseline for legacy writes and the
/// restore of snapshots left by retired items.
/// </summary>
public partial class DeepBoostPage : UserControl
{
    private DeepBoost98Tier _tier = DeepBoost98Tier.Light;
    private DeepBoost98Item? _selected;
    /// <summary>The item rows' pick buttons, in list order.</summary>
    private readonly List<RadioButton> _radios = [];
    private bool _busy;

    /// <summary>ShowPage passes the main window; this page needs nothing from it.</summary>
    public DeepBoostPage(MainWindow host)
    {
        InitializeComponent();
        // Loaded fires each time the page is shown again, so the states are re-read then.
        Loaded += (_, _) => Reload();
    }

    private void Reload()
    {
        BuildItems();
        ShowSelected();
        ShowTools();
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        Reload();
        Say("已重新读取注册表当前值。", true);
    }

    private void Tier_Changed(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag }) return;
        _tier = (DeepBoost98Tier)int.Parse(tag);
        // The first tab is checked while InitializeComponent runs, before the list exists.
        if (ItemList != null) Reload();
    }

    /// <summary>For captures: selects the first item of the shown tier.</summary>
    public void SelectFirstForShot()
    {
        if (_radios.Count > 0) _radios[0].IsChecked = true;
    }

    // —— Items ——

    private void BuildItems()
    {
        ItemList.Children.Clear();
        _radios.Clear();
        var items = DeepBoost98.Items.Where(i => i.Tier <= _tier).ToList();
        // A selection outside the shown tier is dropped.
        if (_selected != null && !items.Contains(_selected)) _selected = null;
        // Items come sorted by group, so GroupBy keeps that order.
        foreach (var group in items.GroupBy(i => i.Group))
        {
            ItemList.Children.Add(new TextBlock
            {
                Text = Localization.T(group.Key),
                Style = (Style)FindResource("ObtetecSectionLabel"),
                Margin = new Thickness(14, 12, 14, 2),
            });
            foreach (var item in group) ItemList.Children.Add(ItemRow(item));
        }
        TierText.Text = Localization.T("本档已优化 {0} / {1} 项", DeepBoost98.DoneFor(_tier), DeepBoost98.TotalFor(_tier));
    }

    private Border ItemRow(DeepBoost98Item item)
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var radio = new RadioButton { Style = (Style)FindResource("Dot"), GroupName = "BoostPick", VerticalAlignment = VerticalAlignment.Center };
        radio.Checked += (_, _) => { _selected = item; ShowSelected(); };
        grid.Children.Add(radio);
        _radios.Add(radio);

        var text = new StackPanel { Margin = new Thickness(0, 0, 12, 0) };
        text.Children.Add(new TextBlock
        {
            Text = Localization.T(item.Title),
            FontSize = 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = Br("Ink"),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        text.Children.Add(new TextBlock
        {
            Text = Localization.T(item.Desc),
            FontSize = 12,
            Foreground = Br("InkFaint"),
            Margin = new Thickness(0, 3, 0, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var risk = Chip(RiskName(item.Risk), item.Risk == RiskLevel.High ? "Danger" : "InkSoft");
        Grid.SetColumn(risk, 2);
        grid.Children.Add(risk);
        var optimized = item.Optimized;
        var state = Chip(optimized ? "已优化" : "未优化", optimized ? "Accent" : "InkSoft");
        Grid.SetColumn(state, 3);
        grid.Children.Add(state);

        // Set after the handler is attached, so a kept selection shows its details.
        if (item == _selected) radio.IsChecked = true;
        return new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(14, 8, 12, 8), Child = grid };
    }

    private void ShowSelected()
    {
        var item = _selected;
        if (item == null)
        {
            DetailTitle.Text = Localization.T("未选中条目");
            DetailMeta.Text = DetailTargets.Text = DetailNote.Text = "";
            DetailDesc.Text = Localization.T("在上面的列表里选中一项，查看它写入的注册表值。");
            ItemApplyBtn.IsEnabled = ItemRevertBtn.IsEnabled = false;
            return;
        }
        var optimized = item.Optimized;
        DetailTitle.Text = Localization.T(item.Title);
        DetailMeta.Text = string.Join(" · ", new[] { item.Group, TierName(item.Tier), RiskName(item.Risk), item.Admin ? "需管理员" : "当前用户" }.Select(Localization.T));
        DetailDesc.Text = Localization.T(item.Desc);
        DetailTargets.Text = string.Join("\n", item.Targets.Select(t => $"{t.Hive}\\{t.Path} · {t.Name} = {t.Desired}"));

        var notes = new List<string>();
        if (item.Ace == AceImpact.Caution) notes.Add("部分反作弊（ACE）会检查这一项，运行对应游戏前请留意。");
        notes.Add(!item.HasSnapshot
            ? optimized ? "已是优化值但没有原值快照（旧版写入），先在下方补建兼容基线才能恢复。" : "尚未记录原值；应用前会先记录，之后可随时恢复。"
            : item.HasCompatBaseline ? "原值为兼容基线（按系统默认值补建）。" : "原值已记录，可随时恢复。");
        DetailNote.Text = string.Join("\n", notes.Select(Localization.T));

        // Applying over a value that is already optimized would record the tweak as the original,
        // so Apply is offered only for items not yet optimized.
        ItemApplyBtn.IsEnabled = !optimized;
        ItemRevertBtn.IsEnabled = item.IsApplied;
    }

    private void ItemApply_Click(object sender, RoutedEventArgs e) => RunItem(true);

    private void ItemRevert_Click(object sender, RoutedEventArgs e) => RunItem(false);

    private void RunItem(bool apply)
    {
        var item = _selected;
        if (item == null || _busy) return;
        if (!Admin.RequireAdmin(apply ? "应用注册表优化" : "恢复注册表原值"))
        {
            Say("修改注册表需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var message = apply ? item.Apply() : item.Revert();
        Say(message, message.StartsWith(apply ? "已应用" : "已恢复"));
        Reload();
    }

    private void TierApply_Click(object sender, RoutedEventArgs e) => RunTier(true);

    private void TierRevert_Click(object sender, RoutedEventArgs e) => RunTier(false);

    /// <summary>
    /// Applies every item of the shown tier not yet optimized, or reverts every applied one, and
    /// reports how many succeeded and the first failure.
    /// </summary>
    private void RunTier(bool apply)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin(apply ? "应用本档注册表优化" : "恢复本档注册表原值"))
        {
            Say("修改注册表需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var items = DeepBoost98.Items.Where(i => i.Tier <= _tier && (apply ? !i.Optimized : i.IsApplied)).ToList();
        if (items.Count == 0)
        {
            Say(apply ? "本档的项都已是优化值。" : "本档没有已应用的项。", true);
            return;
        }
        var messages = items.Select(i => apply ? i.Apply() : i.Revert()).ToList();
        var done = messages.Count(m => m.StartsWith(apply ? "已应用" : "已恢复"));
        var failed = messages.FirstOrDefault(m => !m.StartsWith(apply ? "已应用" : "已恢复"));
        Say(Localization.T(apply ? "已应用 {0} / {1} 项" : "已恢复 {0} / {1} 项", done, items.Count)
            + (failed != null ? Localization.T("；未完成：{0}", failed) : "。"), failed == null);
        Reload();
    }

    // —— Checks and repairs ——

    private void ShowTools()
    {
        var legacy = DeepBoost98.LegacyCount;
        LegacyText.Text = legacy > 0
            ? Localization.T("{0} 项已是优化值却没有原值快照，补建兼容基线后才能恢复。", legacy)
            : Localization.T("没有旧版写入项。");
        RepairBtn.IsEnabled = legacy > 0;

        var orphans = DeepBoost98SnapshotStore.OrphanCount();
        OrphanText.Text = orphans > 0
            ? Localization.T("{0} 份快照属于已下线的条目且仍处于已应用状态，可一键写回原值。", orphans)
            : Localization.T("没有遗留快照。");
        OrphanBtn.IsEnabled = orphans > 0;
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ScanBtn.IsEnabled = false;
        Say("正在比对已应用的项与注册表当前值…");
        var report = await Task.Run(DeepBoost98Drift.Scan);

        DriftList.Children.Clear();
        foreach (var entry in report.Entries)
        {
            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = Localization.T(entry.Item.Title) + " · " + Localization.T(entry.KindLabel),
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Br("Ink"),
            });
            foreach (var d in entry.Differences)
                text.Children.Add(new TextBlock
                {
                    Text = Localization.T("{0}：当前 {1}，目标 {2}，原值 {3}", d.TargetLabel, d.Current, d.Desired, d.Original),
                    FontFamily = (FontFamily)FindResource("FontMono"),
                    FontSize = 11.5,
                    Foreground = Br("InkSoft"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                });
            DriftList.Children.Add(new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(14, 8, 12, 8), Child = text });
        }
        DriftSummary.Text = Localization.T("{0:HH:mm} 检查了 {1} 项已应用基线，{2} 项有漂移。", report.ScannedAt, report.BaselineCount, report.Entries.Count)
            + (report.Environment.Length > 0 ? "（" + report.Environment + "）" : "");
        Say(report.Entries.Count == 0
            ? "没有发现漂移：已应用的项都保持着写入值。"
            : Localization.T("发现 {0} 项漂移，可选中对应条目重新应用或恢复原值。", report.Entries.Count), report.Entries.Count == 0);
        ScanBtn.IsEnabled = true;
        _busy = false;
        Reload();
    }

    private void Repair_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("补建兼容基线"))
        {
            Say("补建兼容基线需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var message = DeepBoost98.RepairLegacy();
        Say(message, message.StartsWith("已为"));
        Reload();
    }

    private void Orphans_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (!Admin.RequireAdmin("恢复遗留快照"))
        {
            Say("恢复遗留快照需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var (restored, failed) = DeepBoost98SnapshotStore.RestoreOrphans();
        Say(Localization.T("已恢复 {0} 份遗留快照", restored) + (failed > 0 ? Localization.T("，{0} 份失败，下次再试。", failed) : "。"), failed == 0);
        Reload();
    }

    // —— Labels ——

    private static string TierName(DeepBoost98Tier tier) => tier switch
    {
        DeepBoost98Tier.Light => "轻度",
        DeepBoost98Tier.Deep => "深度",
        _ => "极限",
    };

    private static string RiskName(RiskLevel risk) => risk switch
    {
        RiskLevel.High => "高风险",
        RiskLevel.Medium => "软风险",
        _ => "低风险",
    };

    private Border Chip(string text, string brush) => new()
    {
        Style = (Style)FindResource("L2Chip"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(8, 0, 0, 0),
        Child = new TextBlock { Text = Localization.T(text), FontSize = 12, Foreground = Br(brush) },
    };

    private Brush Br(string key) => (Brush)FindResource(key);

    /// <summary>A null ok shows the neutral colour; true and false show success and failure.</summary>
    private void Say(string text, bool? ok = null)
    {
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = Br(ok is null ? "InkFaint" : ok == true ? "Ok" : "Danger");
    }
}
