using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

/// <summary>
/// 显卡伪装: lists the display adapters (GpuSpoof.List), renames the selected one's shown name
/// and restores it from the backup GpuSpoof saved before the rename.
/// </summary>
public partial class GpuPage : UserControl
{
    private List<GpuAdapter> _adapters = [];
    private GpuAdapter? _selected;
    /// <summary>The rows' pick buttons, in _adapters order.</summary>
    private readonly List<RadioButton> _radios = [];
    private bool _busy;

    public GpuPage()
    {
        InitializeComponent();
        ShowSelected();
        // Loaded fires each time the page is shown again, so the list is re-read every time.
        Loaded += (_, _) => _ = ReloadAsync();
    }

    private async Task ReloadAsync()
    {
        if (_busy) return;
        _busy = true;
        RefreshBtn.IsEnabled = false;
        // List queries WMI, which can take a moment, so it runs off the UI thread.
        _adapters = await Task.Run(GpuSpoof.List);
        // The same card stays selected across a reload; otherwise the first (primary) one is.
        _selected = _adapters.FirstOrDefault(a => a.InstanceId == _selected?.InstanceId) ?? _adapters.FirstOrDefault();
        BuildAdapters();
        ShowSelected();
        if (_adapters.Count == 0) Say("没有读到显示适配器。", false);
        RefreshBtn.IsEnabled = true;
        _busy = false;
    }

    private void BuildAdapters()
    {
        AdapterPanel.Children.Clear();
        _radios.Clear();
        foreach (var adapter in _adapters)
        {
            var row = new Border { Style = (Style)FindResource("L2Row"), Padding = new Thickness(14, 8, 12, 8) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var radio = new RadioButton
            {
                Style = (Style)FindResource("Dot"),
                GroupName = "GpuPick",
                VerticalAlignment = VerticalAlignment.Center,
            };
            radio.Checked += (_, _) => { _selected = adapter; ShowSelected(); };
            grid.Children.Add(radio);
            _radios.Add(radio);

            var text = new StackPanel();
            text.Children.Add(new TextBlock
            {
                Text = adapter.LiveName,
                FontSize = 12.5,
                FontWeight = FontWeights.SemiBold,
                Foreground = Br("Ink"),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            text.Children.Add(new TextBlock
            {
                Text = adapter.Vendor + (adapter.MemoryMb > 0 ? " · " + adapter.MemoryMb + " MB" : ""),
                FontSize = 12,
                Foreground = Br("InkFaint"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(text, 1);
            grid.Children.Add(text);

            var chip = new Border { Style = (Style)FindResource("L2Chip"), VerticalAlignment = VerticalAlignment.Center };
            chip.Child = new TextBlock
            {
                Text = Localization.T(adapter.Tag),
                FontSize = 12,
                Foreground = Br(adapter.Spoofed ? "Accent" : "InkSoft"),
            };
            Grid.SetColumn(chip, 2);
            grid.Children.Add(chip);

            row.Child = grid;
            AdapterPanel.Children.Add(row);
            // Set after the handler is attached, so the selected card's details show.
            if (adapter == _selected) radio.IsChecked = true;
        }
    }

    private void ShowSelected()
    {
        var a = _selected;
        ApplyBtn.IsEnabled = a != null;
        if (a == null)
        {
            DriverText.Text = LiveText.Text = HardwareText.Text = InstanceText.Text = "—";
            NameBox.Text = "";
            BackupText.Text = "";
            RestoreBtn.IsEnabled = false;
            return;
        }
        DriverText.Text = a.Name;
        LiveText.Text = a.LiveName;
        HardwareText.Text = string.IsNullOrEmpty(a.HardwareName) ? "—" : a.HardwareName;
        InstanceText.Text = string.IsNullOrEmpty(a.InstanceId) ? "—" : a.InstanceId;
        NameBox.Text = a.LiveName;

        var backup = GpuSpoof.Backup(a.InstanceId ?? "");
        RestoreBtn.IsEnabled = backup != null;
        BackupText.Text = backup != null
            ? Localization.T("原名「{0}」已于 {1:yyyy-MM-dd HH:mm} 备份，点「还原原名」即可改回。", backup.OriginalName, backup.Time)
            : Localization.T("填写新名称后应用；应用前会先备份当前显示名。");
    }

    private void Refresh_Click(object sender, RoutedEventArgs e)
    {
        _ = ReloadAsync();
        Say("已重新读取显示适配器。", true);
    }

    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        var adapter = _selected;
        if (adapter == null || _busy) return;
        if (!Admin.RequireAdmin("修改显卡显示名"))
        {
            Say("修改显卡显示名需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var ok = GpuSpoof.Apply(adapter, NameBox.Text, out var message);
        Say(message, ok);
        if (ok) _ = ReloadAsync();
    }

    private void Restore_Click(object sender, RoutedEventArgs e)
    {
        var adapter = _selected;
        if (adapter == null || _busy) return;
        if (!Admin.RequireAdmin("还原显卡显示名"))
        {
            Say("还原显卡显示名需要管理员权限，请以管理员身份重启后再试。", false);
            return;
        }
        var ok = GpuSpoof.Restore(adapter.InstanceId, out var message);
        Say(message, ok);
        if (ok) _ = ReloadAsync();
    }

    /// <summary>
    /// For captures (App.Shots.xaml.cs "gpu"/"gpuN"): waits up to 8 s for the list, then step 1 selects the
    /// first adapter and step 2 or later also fills the name box with a sample name. Nothing is
    /// written.
    /// </summary>
    public async void DemoStepForShot(int step)
    {
        for (int i = 0; i < 40 && _radios.Count == 0; i++) await Task.Delay(200);
        if (_radios.Count == 0) return;
        _radios[0].IsChecked = true;
        if (step >= 2) NameBox.Text = "NVIDIA GeForce RTX 4090";
    }

    private Brush Br(string key) => (Brush)FindResource(key);

    /// <summary>A null ok shows the neutral colour; true and false show success and failure.</summary>
    private void Say(string text, bool? ok = null)
    {
        StatusText.Text = Localization.T(text);
        StatusText.Foreground = Br(ok is null ? "InkFaint" : ok == true ? "Ok" : "Danger");
    }
}
