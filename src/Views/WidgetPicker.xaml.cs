/*
 * A dialog that lets the user choose which home widgets to show and set each one's width in
 * columns and height in pixels. The constructor normalizes the incoming layouts and records their
 * sizes in two case-insensitive dictionaries keyed by widget id. It fills any id still missing
 * from the definition defaults, then builds one card per definition. Each card's sliders write
 * back into those dictionaries through a per-card Sync closure. Defaults_Click rewrites the
 * dictionaries and asks every card to re-read them, and Save_Click turns the checked cards plus
 * the dictionaries into SelectedLayouts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Views;

public partial class WidgetPicker : Window
{
    /// <summary>
    /// Per-card handle kept after building, so Defaults_Click can set the checkbox and push new
    /// sizes into that card's captured locals.
    /// </summary>
    private sealed class WidgetRow
    {
        public required string Id { get; init; }
        public required CheckBox Check { get; init; }
        /// <summary>
        /// Re-reads this id's width and height from the dictionaries into the card's locals, then
        /// runs the card's Sync.
        /// </summary>
        public required Action RefreshSize { get; init; }
    }

    /// <summary>
    /// Filled in HomeWidgets.All order, which is also the order Save_Click adds layouts before
    /// normalizing.
    /// </summary>
    private readonly List<WidgetRow> _rows = [];
    /// <summary>
    /// Width in columns per widget id; the ignore-case comparer makes ids that differ only in
    /// letter case share one entry.
    /// </summary>
    private readonly Dictionary<string, double> _widths = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, double> _heightsPx = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Built anew from SelectedLayouts on every read, so it reflects the list as of the last save,
    /// or the input if the dialog was never saved.
    /// </summary>
    public List<string> SelectedIds => SelectedLayouts.Select(x => x.Id).ToList();
    /// <summary>
    /// Holds the normalized input until Save_Click replaces it, so after Cancel it still contains
    /// what was passed in.
    /// </summary>
    public List<HomeWidgetLayout> SelectedLayouts { get; } = [];

    /// <summary>
    /// Input sizes are written first and TryAdd fills only ids not yet present, so caller sizes win
    /// over defaults. BuildChoices must run last because it indexes both dictionaries directly for
    /// every definition.
    /// </summary>
    public WidgetPicker(IEnumerable<HomeWidgetLayout> selected)
    {
        InitializeComponent();
        foreach (var layout in HomeWidgets.NormalizeLayouts(selected))
        {
            SelectedLayouts.Add(layout);
            _widths[layout.Id] = WidthOf(layout);
            _heightsPx[layout.Id] = HeightOf(layout);
        }
        foreach (var definition in HomeWidgets.All)
        {
            _widths.TryAdd(definition.Id, WidthOf(definition.DefaultSize));
            _heightsPx.TryAdd(definition.Id, HeightOf(definition.DefaultHeight));
        }
        BuildChoices();
    }

    /// <summary>
    /// Ids-only entry point: each id becomes a layout with its definition's default size and height
    /// and zero explicit sizes, so WidthOf and HeightOf fall back to the enum mapping.
    /// </summary>
    public WidgetPicker(IEnumerable<string> selected)
        : this(FromIds(selected)) { }

    private static IEnumerable<HomeWidgetLayout> FromIds(IEnumerable<string> selected) =>
        HomeWidgets.Normalize(selected).Select(id =>
        {
            // An id with no definition gets Small width and Regular height.
            var definition = HomeWidgets.Find(id);
            return new HomeWidgetLayout(
                id,
                definition?.DefaultSize ?? HomeWidgetSize.Small,
                definition?.DefaultHeight ?? HomeWidgetHeight.Regular,
                0, 0);
        });

    /// <summary>
    /// A positive explicit width is clamped to 0.5..4 columns, so 5 becomes 4. Zero or a negative
    /// value uses the size enum instead, so 0 with Medium gives 2.
    /// </summary>
    private static double WidthOf(HomeWidgetLayout layout) =>
        layout.WidthColumns > 0
            ? Math.Clamp(layout.WidthColumns, 0.5, 4)
            : WidthOf(layout.Size);

    /// <summary>
    /// Same rule for height: an explicit 100 becomes 148, while 0 with Tall gives 238.
    /// </summary>
    private static double HeightOf(HomeWidgetLayout layout) =>
        layout.HeightPx > 0
            ? Math.Clamp(layout.HeightPx, 148, 460)
            : HeightOf(layout.Height);

    /// <summary>
    /// Any size other than the three named maps to 4 columns.
    /// </summary>
    private static double WidthOf(HomeWidgetSize size) => size switch
    {
        HomeWidgetSize.Small => 1,
        HomeWidgetSize.Medium => 2,
        HomeWidgetSize.Wide => 3,
        _ => 4,
    };

    /// <summary>
    /// Any height other than the three named maps to 284px.
    /// </summary>
    private static double HeightOf(HomeWidgetHeight height) => height switch
    {
        HomeWidgetHeight.Compact => 158,
        HomeWidgetHeight.Regular => 196,
        HomeWidgetHeight.Tall => 238,
        _ => 284,
    };

    /// <summary>
    /// Each iteration builds a card whose width and heightPx locals are captured by its slider
    /// handlers, Sync and RefreshSize, so every card keeps its own live copy of its size.
    /// </summary>
    private void BuildChoices()
    {
        foreach (var definition in HomeWidgets.All)
        {
            // Membership is tested ignoring case, matching the dictionary comparers.
            var selected = SelectedLayouts.FirstOrDefault(x =>
                string.Equals(x.Id, definition.Id, StringComparison.OrdinalIgnoreCase)) is not null;
            var width = _widths[definition.Id];
            var heightPx = _heightsPx[definition.Id];

            // Snapping to ticks keeps slider values on the same grid Sync rounds to: 0.25 columns
            // or 4px, starting from the minimum.
            Slider MakeSlider(double min, double max, double tick)
            {
                var slider = new Slider
                {
                    Minimum = min,
                    Maximum = max,
                    TickFrequency = tick,
                    IsSnapToTickEnabled = true,
                    Width = 238,
                    Height = 18,
                    VerticalAlignment = VerticalAlignment.Center,
                    IsMoveToPointEnabled = true,
                    Focusable = false,
                };
                // 滑杆轨道 / 已选 / 滑块全部用点题金
                slider.SetResourceReference(Control.ForegroundProperty, "Accent");
                return slider;
            }

            var card = new Border
            {
                Style = TryFindResource("CardSunken") as Style,
                Padding = new Thickness(12, 9, 12, 9),
                Margin = new Thickness(0, 0, 0, 8),
            };

            // Three columns: a fixed 40px for the icon badge, the remaining space for text and
            // sliders, and an auto-sized column for the checkbox.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(40) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 图标徽章（与组件管理同款：IconBg 底 + IconLine 描边 + InkSoft 图标描边）
            var badge = new Border
            {
                Width = 32,
                Height = 32,
                CornerRadius = new CornerRadius(9),
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
            };
            badge.SetResourceReference(Border.BackgroundProperty, "IconBg");
            badge.SetResourceReference(Border.BorderBrushProperty, "IconLine");
            badge.BorderThickness = new Thickness(1);
            // The icon is drawn as an outline: fill is transparent and the stroke takes the
            // InkSoft brush. Geometry.Parse throws on path data it cannot read.
            var icon = new System.Windows.Shapes.Path
            {
                Data = Geometry.Parse(definition.IconData),
                Width = 16,
                Height = 16,
                Stretch = System.Windows.Media.Stretch.Uniform,
                StrokeThickness = 1.2,
                Fill = System.Windows.Media.Brushes.Transparent,
                StrokeLineJoin = System.Windows.Media.PenLineJoin.Round,
                StrokeStartLineCap = System.Windows.Media.PenLineCap.Round,
                StrokeEndLineCap = System.Windows.Media.PenLineCap.Round,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            icon.SetResourceReference(System.Windows.Shapes.Shape.StrokeProperty, "InkSoft");
            badge.Child = icon;
            Grid.SetColumn(badge, 0);
            grid.Children.Add(badge);

            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(10, 0, 12, 0) };
            var title = new TextBlock { Text = definition.Title, FontSize = 13.5, FontWeight = FontWeights.SemiBold };
            title.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
            var sub = new TextBlock
            {
                Text = definition.Subtitle,
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 0),
            };
            sub.SetResourceReference(TextBlock.ForegroundProperty, "InkFaint");
            text.Children.Add(title);
            text.Children.Add(sub);

            // One-line size summary, shown only while the widget is checked.
            var sizeText = new TextBlock
            {
                FontFamily = (FontFamily)FindResource("FontMono"),
                FontSize = 9,
                Margin = new Thickness(0, 7, 0, 0),
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed,
            };
            sizeText.SetResourceReference(TextBlock.ForegroundProperty, "InkFaint");
            text.Children.Add(sizeText);

            // 右侧展开：宽度与高度滑杆，分别吸附到 0.25 列与 4px。
            var sizePanel = new StackPanel
            {
                Margin = new Thickness(0, 5, 0, 0),
                Visibility = selected ? Visibility.Visible : Visibility.Collapsed,
            };
            var widthValueText = MakeMono("", 9);
            var heightValueText = MakeMono("", 9);
            // Per-card guard: setting slider values inside Sync raises ValueChanged, and the
            // handlers return early while this is true instead of feeding the value back in.
            bool updating = false;
            var widthSlider = MakeSlider(0.5, 4, 0.25);
            var heightSlider = MakeSlider(148, 460, 4);
            // Snaps width to quarter columns and height to multiples of 4px, clamps both, and
            // stores them. It then refreshes the labels and moves the sliders. Example: width 1.13
            // → round(4.52)=5 → 1.25; height 149 → round(37.25)=37 → 148.
            void Sync()
            {
                width = Math.Clamp(Math.Round(width * 4) / 4, 0.5, 4);
                heightPx = Math.Clamp(Math.Round(heightPx / 4) * 4, 148, 460);
                _widths[definition.Id] = width;
                _heightsPx[definition.Id] = heightPx;
                sizeText.Text = $"宽度 {width:0.##} 列 · 高度 {heightPx:0}px";
                widthValueText.Text = $"{width:0.##} 列";
                heightValueText.Text = $"{heightPx:0}px";
                if (updating) return;
                updating = true;
                widthSlider.Value = width;
                heightSlider.Value = heightPx;
                updating = false;
            }

            // A user drag copies the slider value into the card's width, then Sync snaps and
            // stores it.
            widthSlider.ValueChanged += (_, _) =>
            {
                if (updating) return;
                width = widthSlider.Value;
                Sync();
            };
            heightSlider.ValueChanged += (_, _) =>
            {
                if (updating) return;
                heightPx = heightSlider.Value;
                Sync();
            };

            // Lays out one slider row: an 18px caption, the slider filling the middle, and a 58px
            // right-aligned value label.
            Grid MakeSliderRow(string caption, Slider slider, TextBlock valueText)
            {
                var grid = new Grid { Margin = new Thickness(0, 0, 0, 4) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
                var label = MakeMono(caption, 8.5);
                label.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(label);
                Grid.SetColumn(slider, 1);
                grid.Children.Add(slider);
                Grid.SetColumn(valueText, 2);
                valueText.HorizontalAlignment = HorizontalAlignment.Right;
                valueText.VerticalAlignment = VerticalAlignment.Center;
                grid.Children.Add(valueText);
                return grid;
            }

            sizePanel.Children.Add(MakeSliderRow("宽", widthSlider, widthValueText));
            sizePanel.Children.Add(MakeSliderRow("高", heightSlider, heightValueText));
            // The hint text repeats the snap steps used by Sync and the sliders; change both
            // together.
            var sizeHint = MakeMono("拖动滑杆 · 宽度 0.25 列、高度 4px 吸附", 8.3);
            sizeHint.Margin = new Thickness(18, 1, 0, 0);
            sizePanel.Children.Add(sizeHint);

            // Tag carries the widget id on the checkbox.
            var check = new CheckBox
            {
                IsChecked = selected,
                Style = TryFindResource("WidgetCheck") as Style,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 2, 0, 0),
                Tag = definition.Id,
                ToolTip = "加入首页",
            };
            // Checking re-shows and enables the size panel, which starts disabled for cards
            // unchecked at open. Unchecking only collapses it, so the stored sizes survive and are
            // reused if the box is checked again.
            check.Checked += (_, _) => { sizeText.Visibility = Visibility.Visible; sizePanel.Visibility = Visibility.Visible; sizePanel.IsEnabled = true; sizePanel.Opacity = 1; };
            check.Unchecked += (_, _) => { sizeText.Visibility = Visibility.Collapsed; sizePanel.Visibility = Visibility.Collapsed; };

            sizePanel.IsEnabled = selected;
            // The first Sync snaps the starting values, writes them back to the dictionaries and
            // positions the sliders. The handlers are already attached but skip while the guard is
            // set.
            Sync();

            text.Children.Add(sizePanel);

            Grid.SetColumn(text, 1);
            grid.Children.Add(text);
            Grid.SetColumn(check, 2);
            grid.Children.Add(check);

            card.Child = grid;
            ChoiceList.Children.Add(card);

            _rows.Add(new WidgetRow
            {
                Id = definition.Id,
                Check = check,
                RefreshSize = () =>
                {
                    width = _widths[definition.Id];
                    heightPx = _heightsPx[definition.Id];
                    Sync();
                },
            });
        }
    }

    /// <summary>
    /// Resets every definition to its default size, then lets DefaultLayouts override those
    /// entries. It checks exactly the default widgets, and each row's RefreshSize pushes the new
    /// numbers into its card. Setting IsChecked raises Checked or Unchecked, which shows or hides
    /// the panels.
    /// </summary>
    private void Defaults_Click(object sender, RoutedEventArgs e)
    {
        _widths.Clear();
        _heightsPx.Clear();
        foreach (var definition in HomeWidgets.All)
        {
            _widths[definition.Id] = WidthOf(definition.DefaultSize);
            _heightsPx[definition.Id] = HeightOf(definition.DefaultHeight);
        }
        foreach (var layout in HomeWidgets.DefaultLayouts)
        {
            _widths[layout.Id] = WidthOf(layout);
            _heightsPx[layout.Id] = HeightOf(layout);
        }
        // Ignore-case set, so the default ids match rows whatever their letter case.
        var enabled = HomeWidgets.DefaultLayouts.Select(x => x.Id)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var row in _rows)
        {
            row.Check.IsChecked = enabled.Contains(row.Id);
            row.RefreshSize();
        }
    }

    /// <summary>
    /// Only checked rows whose id still resolves to a definition are saved. Each layout stores both
    /// the coarse size and height enums and the explicit snapped values, which WidthOf and HeightOf
    /// prefer when the layout is reopened.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        SelectedLayouts.Clear();
        foreach (var row in _rows)
        {
            if (row.Check.IsChecked != true) continue;
            var definition = HomeWidgets.Find(row.Id);
            if (definition is null) continue;
            var columns = _widths.TryGetValue(row.Id, out var w) ? w : WidthOf(definition.DefaultSize);
            var heightPx = _heightsPx.TryGetValue(row.Id, out var h) ? h : HeightOf(definition.DefaultHeight);
            SelectedLayouts.Add(new HomeWidgetLayout(
                row.Id,
                SizeForColumns(columns),
                HeightForPixels(heightPx),
                Math.Clamp(Math.Round(columns * 4) / 4, 0.5, 4),
                Math.Clamp(Math.Round(heightPx / 4) * 4, 148, 460)));
        }
        // The normalized result replaces the list, so callers see exactly what
        // HomeWidgets.NormalizeLayouts returns.
        var normalized = HomeWidgets.NormalizeLayouts(SelectedLayouts);
        SelectedLayouts.Clear();
        SelectedLayouts.AddRange(normalized);
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Left-button drag on the border moves the borderless window.
    /// </summary>
    private void Border_MouseDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton == MouseButton.Left) DragMove();
    }

    /// <summary>
    /// Buckets columns into a size: 0.5–1 → Small, 1.25–2.25 → Medium, 2.5–3.25 → Wide, 3.5 and
    /// above → Large. The default widths 1, 2, 3 and 4 map back to their own enum values.
    /// </summary>
    private static HomeWidgetSize SizeForColumns(double columns) => columns switch
    {
        <= 1.01 => HomeWidgetSize.Small,
        < 2.5 => HomeWidgetSize.Medium,
        < 3.5 => HomeWidgetSize.Wide,
        _ => HomeWidgetSize.Large,
    };

    /// <summary>
    /// Bounds are inclusive: 148–176 → Compact, 180–218 → Regular, 220–270 → Tall, above 270 →
    /// ExtraTall. The default heights 158, 196, 238 and 284 land on their own enum values.
    /// </summary>
    private static HomeWidgetHeight HeightForPixels(double height) => height switch
    {
        <= 176 => HomeWidgetHeight.Compact,
        <= 218 => HomeWidgetHeight.Regular,
        <= 270 => HomeWidgetHeight.Tall,
        _ => HomeWidgetHeight.ExtraTall,
    };

    /// <summary>
    /// Small label in the FontMono resource; FindResource throws if that key is absent. Its colour
    /// follows the InkFaint resource, so it tracks theme changes.
    /// </summary>
    private TextBlock MakeMono(string text, double size)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontFamily = (FontFamily)FindResource("FontMono"),
            FontSize = size,
        };
        tb.SetResourceReference(TextBlock.ForegroundProperty, "InkFaint");
        return tb;
    }
}
