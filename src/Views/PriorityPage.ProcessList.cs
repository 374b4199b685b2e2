/*
 * Builds the CPU-mask preset buttons and the process list for the priority page. Preset clicks and
 * chip clicks both end in SetMask, which rewrites the shared _picked index set and repaints the
 * chips. Mask folds _picked back into a ulong bitmask that the apply flows read. RefreshAsync
 * loads running processes off the UI thread into _rows. Render then filters them by the search
 * box, sorts them and builds one clickable row per hit, and clicking a row opens the detail view.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Obtetec.Core;
using static Obtetec.Core.Localization;
using static Obtetec.Core.ProcessTuner;

namespace Obtetec.Views;

public partial class PriorityPage
{
    /// <summary>
    /// Rebuilds the preset row from the CPU layout. The physical-only preset is skipped when its
    /// mask is zero or equals all cores, as happens with no SMT, because it would duplicate the
    /// all-cores button. L3 group presets skip the "ALL" tag and any empty or whole-machine mask
    /// for the same reason. The invert button always comes last and carries a placeholder mask of
    /// 0.
    /// </summary>
    private void BuildPresets()
    {
        // Clearing first lets the method run again without doubling the buttons.
        PresetRow.Children.Clear();
        AddPreset("全核", AllCores());
        ulong physical = PhysicalMask();
        if (physical != 0 && physical != AllCores()) AddPreset("仅物理核", physical);
        ulong smt = 0;
        // Only the second member of each thread pair is ORed in. For example, odd members 0x2 and
        // 0x8 give an smt mask of 0xA.
        foreach (var (even, odd) in _layout.ThreadPairs) smt |= odd;
        if (smt != 0) AddPreset("仅 SMT 线程", smt);
        foreach (var (tag, mask) in _layout.Groups)
        {
            if (tag == "ALL" || mask == 0 || mask == AllCores()) continue;
            AddPreset(tag + " · L3", mask);
        }
        AddPreset("反选", 0);
    }

    private void AddPreset(string label, ulong mask)
    {
        var b = new Button
        {
            Content = label, Style = (Style)FindResource("BtnGhost"), Height = 26,
            FontSize = 11.5, Padding = new Thickness(9, 0, 9, 0), Margin = new Thickness(0, 0, 6, 0),
        };
        // The invert preset is recognised by its label rather than its mask. It reads the
        // selection at click time, so with 8 CPUs and CPUs 0–1 picked it sets 0xFF ^ 0x03 = 0xFC.
        // With every CPU picked the XOR is 0, and SetMask then falls back to CPU 0.
        b.Click += (_, _) =>
        {
            if (label == "反选")
            {
                SetMask(AllCores() ^ Mask());
                return;
            }
            SetMask(mask);
        };
        PresetRow.Children.Add(b);
    }

    private static ulong LowestBit(ulong mask)
    {
        // 返回 mask 中最低位作为新的最小掩码；LowestBit(0) 返回 0，调用方负责保证非零。
        for (int i = 0; i < 64; i++) if ((mask & (1UL << i)) != 0) return 1UL << i;
        return 0;
    }

    /// <summary>
    /// Bits at or above _layout.Count are dropped without notice. An empty result selects CPU 0, so
    /// the selection never holds zero bits, which is the same rule ToggleChip keeps.
    /// </summary>
    private void SetMask(ulong mask)
    {
        _picked.Clear();
        for (int i = 0; i < _layout.Count; i++) if ((mask & (1UL << i)) != 0) _picked.Add(i);
        if (_picked.Count == 0) _picked.Add(0);
        PaintChips();
    }

    /// <summary>
    /// Inverse of SetMask. For example, _picked {0, 2, 3} gives 0b1101 = 0xD.
    /// </summary>
    private ulong Mask()
    {
        ulong mask = 0;
        foreach (int i in _picked) mask |= 1UL << i;
        return mask;
    }

    // ---- 数据与列表 ----
    private async void RefreshAsync()
    {
        // The button stays disabled while loading, so repeated clicks cannot start overlapping
        // reads. Running(120) executes on a thread-pool thread, and _rows is assigned back on the
        // UI thread after the await, before Render and RefreshRules read it.
        RefreshBtn.IsEnabled = false;
        RefreshBtn.Content = T("读取中…");
        _rows = await Task.Run(() => Priority.Running(120));
        RefreshBtn.IsEnabled = true;
        RefreshBtn.Content = T("刷新进程");
        Render();
        RefreshRules();
    }

    /// <summary>
    /// The keyword is lowercased before it is checked against SearchText. A second pass strips
    /// spaces from both sides, so "my game" still matches a SearchText holding "mygame".
    /// </summary>
    private static bool Hit(ProcRow r, string keyword)
    {
        string key = keyword.ToLowerInvariant();
        if (r.SearchText.Contains(key)) return true;
        // 忽略空格再匹配一次。
        string compact = key.Replace(" ", "");
        // The length guard stops an empty compact key from matching everything, since Contains("")
        // is always true.
        return compact.Length > 0 && r.SearchText.Replace(" ", "").Contains(compact);
    }

    private void Render()
    {
        ProcPanel.Children.Clear();
        string keyword = (Search.Text ?? "").Trim();
        // An empty keyword keeps _rows itself and skips filtering.
        var hits = keyword.Length == 0 ? _rows : _rows.Where(r => Hit(r, keyword)).ToList();
        // Sorts the game main process first, then rows with an IFEO priority, then the rest;
        // within each group larger memory comes first, then the exe name case-insensitively. For
        // example, A(game, 100 MB), B(IFEO, 900 MB) and C(plain, 2000 MB) sort as A, B, C.
        hits = hits.OrderBy(r => r.IsGameMain ? 0 : (r.IfeoPriority > 0 ? 1 : 2))
                   .ThenByDescending(r => r.MemoryMB).ThenBy(r => r.Exe, StringComparer.OrdinalIgnoreCase).ToList();
        // The empty state tells "nothing loaded yet" apart from "search found nothing" by whether
        // a keyword was typed.
        if (hits.Count == 0)
        {
            CountText.Text = keyword.Length == 0 ? T("共 0 个进程") : T("匹配 0 / {0}", _rows.Count);
            ProcPanel.Children.Add(new TextBlock
            {
                Text = keyword.Length == 0 ? T("正在读取进程，稍等一秒。") : T("没有找到包含「{0}」的进程。游戏要先启动才会出现在这里。", keyword),
                Style = (Style)FindResource("L2Note"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(16, 12, 16, 12),
            });
            return;
        }
        CountText.Text = keyword.Length == 0 ? T("共 {0} 个进程", hits.Count) : T("匹配 {0} / {1}", hits.Count, _rows.Count);
        foreach (var row in hits) ProcPanel.Children.Add(BuildRow(row));
    }

    private static string BuildRowSubtitle(ProcRow row)
    {
        // A non-empty Desc wins; otherwise Instances decides between the running text and the
        // installed-but-not-running text.
        var detail = row.Desc.Length > 0 ? row.Desc : (row.Instances > 0 ? "运行中" : "已安装 · 未运行");
        var prefix = row.IsGameMain ? "游戏主进程 · " : "";
        // T receives the prefix and detail as one string.
        return T(prefix + detail);
    }

    /// <summary>
    /// Builds a fixed six-column row: name and subtitle (star width), instance count, run status,
    /// memory, scheduling state and an arrow. The state text is chosen in this order: protected,
    /// saved rule, legacy IFEO priority, then untouched. Protected and rule rows are coloured
    /// amber. Protected rows are dimmed but still open the detail view, where their action buttons
    /// are disabled.
    /// </summary>
    private Border BuildRow(ProcRow row)
    {
        var grid = new Grid { Height = 50 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(92) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(96) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(190) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(26) });
        var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        info.Children.Add(new TextBlock { Text = row.Exe, FontSize = 13.5, FontWeight = FontWeights.SemiBold, Foreground = (Brush)FindResource("Ink") });
        info.Children.Add(new TextBlock { Text = BuildRowSubtitle(row), FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 11.5, Foreground = (Brush)FindResource("InkFaint"), Margin = new Thickness(0, 2, 0, 0), TextTrimming = TextTrimming.CharacterEllipsis });
        grid.Children.Add(info);
        AddCell(grid, 1, row.Instances > 0 ? T("{0} 个", row.Instances) : T("未运行"));
        AddCell(grid, 2, row.Instances > 0 ? T("运行") : "—");
        AddCell(grid, 3, row.Instances > 0 ? row.MemoryMB + " MB" : "—");
        // The rule is looked up separately for each row on every Render.
        var rule = Scheduler.FindRule(row.Exe);
        var state = new TextBlock
        {
            Text = row.Protected ? T("受保护 · 不调度")
                 : rule != null ? T("规则 · {0} · {1}", T(Priority.Label(rule.Priority)), T(DescribeMask(rule.Affinity)))
                 : row.IfeoPriority > 0 ? T("旧 IFEO · {0}", T(Priority.Label(Priority.IfeoToLevel(row.IfeoPriority))))
                 : T("未干预"),
            FontSize = 12, Foreground = row.Protected || rule != null ? (Brush)FindResource("AuroraAmber")
                                         : row.IfeoPriority > 0 ? (Brush)FindResource("Accent") : (Brush)FindResource("InkFaint"),
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 6, 0), TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(state, 4);
        grid.Children.Add(state);
        var arrow = new TextBlock { Text = "›", FontSize = 20, Foreground = (Brush)FindResource("InkFaint"), VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center };
        Grid.SetColumn(arrow, 5);
        grid.Children.Add(arrow);
        var border = new Border
        {
            Child = grid, BorderBrush = (Brush)FindResource("Line"), BorderThickness = new Thickness(0, 0, 0, 1),
            Background = Brushes.Transparent, Cursor = System.Windows.Input.Cursors.Hand, Opacity = row.Protected ? 0.72 : 1,
        };
        // The hover tint is reset to transparent on leave, so only the row under the pointer is
        // highlighted.
        border.MouseEnter += (_, _) => border.Background = (Brush)FindResource("AccentTint");
        border.MouseLeave += (_, _) => border.Background = Brushes.Transparent;
        border.MouseLeftButtonUp += (_, _) => OpenDetail(row);
        return border;
    }

    /// <summary>
    /// Places one monospace, ellipsis-trimmed cell in the given grid column.
    /// </summary>
    private void AddCell(Grid grid, int column, string text)
    {
        var tb = new TextBlock
        {
            Text = text, FontFamily = (FontFamily)FindResource("FontMono"), FontSize = 12,
            Foreground = (Brush)FindResource("InkSoft"), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(tb, column);
        grid.Children.Add(tb);
    }

}
