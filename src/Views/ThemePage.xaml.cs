/*
 * Builds a gallery with one card per entry in ThemeCatalog.All, each card holding a dark and a
 * light preview half in which a frozen static thumbnail sits under an AmbientBackdrop that starts
 * collapsed. Hovering a card configures and shows that card's two backdrops, but each becomes
 * opaque and hides its thumbnail only after its FirstFrame event fires. Leaving a card, or
 * unloading the page, collapses every backdrop again. _cards and _previews are filled once by
 * BuildCards and then read by the hover and selection code. The page listens to Theme.Changed only
 * while loaded, refreshing its status text and card borders.
 */
namespace Obtetec.Views;

using Obtetec.Controls;
using Obtetec.Core;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

/// <summary>
/// 主题画廊：每套主题一张卡片，深浅两张静态缩略图；悬停时换上实时背景，光标移走立即回收。
/// </summary>
public partial class ThemePage : UserControl
{
    /// <summary>
    /// Pairs the two layers of one preview half so ShowLive and HideLive can switch them together.
    /// </summary>
    private sealed record PreviewParts(Image StaticImage, AmbientBackdrop Live);

    private readonly MainWindow _owner;
    /// <summary>
    /// Keyed by theme id; RefreshSelection walks these borders to set the current card's stroke and
    /// chip.
    /// </summary>
    private readonly Dictionary<string, Border> _cards = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Tuple keys compare the string ordinally and case-sensitively, so ShowLive scans the entries
    /// and matches ids itself rather than looking one up.
    /// </summary>
    private readonly Dictionary<(string Id, bool Dark), PreviewParts> _previews = new();

    public ThemePage(MainWindow owner)
    {
        _owner = owner;
        // BuildCards and RefreshCopy use CardsHost and the named text and buttons, which exist
        // only after InitializeComponent.
        InitializeComponent();
        BuildCards();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        RefreshCopy();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Removing before adding keeps one subscription even when the page is loaded again after
        // being unloaded.
        Core.Theme.Changed -= OnThemeChanged;
        Core.Theme.Changed += OnThemeChanged;
        RefreshCopy();
        RefreshSelection();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // 切离主题页，实时预览绝不能继续占住 GPU。
        HideLive();
        // Detaches from the theme event so the page does not refresh while it is off screen.
        Core.Theme.Changed -= OnThemeChanged;
    }

    private void OnThemeChanged()
    {
        // Guards against an event raised after the page was detached but before OnUnloaded ran.
        if (!IsLoaded) return;
        RefreshCopy();
        RefreshSelection();
    }

    private void BuildCards()
    {
        // All three are cleared so a rebuild starts empty; AddPreview refills _previews as each
        // card is built.
        CardsHost.Children.Clear();
        _cards.Clear();
        _previews.Clear();
        foreach (var spec in ThemeCatalog.All)
        {
            var card = BuildCard(spec);
            _cards[spec.Id] = card;
            CardsHost.Children.Add(card);
        }
        // Called with no hover id, so only the current theme's card gets the accent stroke and
        // chip.
        RefreshSelection();
    }

    private Border BuildCard(ThemeSpec spec)
    {
        var card = new Border
        {
            Style = (Style)FindResource("L2Card"),
            Width = 330,
            Height = 216,
            Margin = new Thickness(0, 0, 12, 12),
            Padding = new Thickness(12, 10, 12, 11),
            Cursor = Cursors.Hand,
            Tag = spec.Id
        };
        RoundClip.SetEnabled(card, true);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

        // 名称区
        var header = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var names = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        names.Children.Add(new TextBlock
        {
            Text = spec.Name,
            FontSize = 13.5,
            FontWeight = FontWeights.SemiBold,
            Foreground = (Brush)FindResource("Ink")
        });
        names.Children.Add(new TextBlock
        {
            Text = spec.EnglishName,
            FontFamily = (FontFamily)FindResource("FontMono"),
            FontSize = 10.5,
            Foreground = (Brush)FindResource("InkFaint"),
            Margin = new Thickness(0, 1, 0, 0)
        });
        // RefreshSelection finds the chip as header.Children[1] inside grid.Children[0], so header
        // must be the first row child and names must be added before the chip.
        Grid.SetColumn(names, 0);
        header.Children.Add(names);

        var chip = new Border
        {
            Style = (Style)FindResource("L2Chip"),
            Padding = new Thickness(6, 1, 6, 1),
            VerticalAlignment = VerticalAlignment.Top,
            Visibility = Visibility.Collapsed
        };
        chip.Child = new TextBlock
        {
            Text = "当前",
            FontSize = 10.5,
            Foreground = (Brush)FindResource("Accent")
        };
        Grid.SetColumn(chip, 1);
        header.Children.Add(chip);
        grid.Children.Add(header);

        // 预览：同一卡片里固定生成深色与浅色一对，不存在状态切换后换成另一套预览。
        var pair = new Grid { Height = 132 };
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(8) });
        pair.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddPreview(pair, spec, dark: true, column: 0);
        AddPreview(pair, spec, dark: false, column: 2);
        Grid.SetRow(pair, 1);
        grid.Children.Add(pair);

        card.Child = grid;
        card.MouseLeftButtonUp += (_, e) =>
        {
            // Marks the click handled, then applies this card's theme while keeping the current
            // dark or light mode and persisting the choice.
            e.Handled = true;
            _owner.ApplyTheme(Core.Theme.IsDark, persist: true, id: spec.Id);
        };
        card.MouseEnter += (_, _) =>
        {
            // On the current card this briefly replaces its Accent stroke; MouseLeave restores it
            // through RefreshSelection.
            card.SetResourceReference(Border.BorderBrushProperty, "AccentSoft");
            ShowLive(spec.Id);
        };
        card.MouseLeave += (_, _) =>
        {
            HideLive();
            // 当前卡的描边不能被移走消掉。
            RefreshSelection();
        };
        return card;
    }

    /// <summary>注视某张卡片的预览，把动的那一侧交给真实图案；静态图退居保留背景。</summary>
    private void ShowLive(string id)
    {
        // Colors are reapplied on every hover, repeating the setup done in AddPreview.
        var spec = ThemeCatalog.Get(id);
        foreach (var ((key, dark), parts) in _previews)
        {
            // Case-insensitive match, so the ids "Sea" and "sea" select the same card's halves.
            if (key.Equals(id, StringComparison.OrdinalIgnoreCase))
            {
                var seed = spec.Seed(dark);
                parts.Live.ThemeOverride = spec.Id;
                parts.Live.DarkOverride = dark;
                parts.Live.MotionScale = 2.4;
                parts.Live.BaseTopColor = ThemeSpec.Parse(seed.Chrome);
                parts.Live.BaseBottomColor = ThemeSpec.Parse(seed.Surface);
                parts.Live.AccentColor = ThemeSpec.Parse(seed.Accent);
                parts.Live.Accent2Color = ThemeSpec.Parse(seed.Accent2);
                // The backdrop stays transparent, with the thumbnail still showing, until its
                // FirstFrame handler makes it opaque, so the half never goes blank while rendering
                // starts.
                parts.Live.Opacity = 0;
                parts.Live.Visibility = Visibility.Visible;
                parts.StaticImage.Visibility = Visibility.Visible;
            }
            else
            {
                // Every other card's backdrop is collapsed, so at most one card's pair is shown at
                // a time.
                parts.Live.Opacity = 0;
                parts.Live.Visibility = Visibility.Collapsed;
                parts.StaticImage.Visibility = Visibility.Visible;
            }
        }
    }

    /// <summary>收起全部实时预览，回到静态缩略图。</summary>
    private void HideLive()
    {
        foreach (var parts in _previews.Values)
        {
            parts.Live.Opacity = 0;
            parts.Live.Visibility = Visibility.Collapsed;
            parts.StaticImage.Visibility = Visibility.Visible;
        }
    }

    /// <summary>开发用：模拟悬停某张卡片。</summary>
    public void DevHover(string id) => ShowLive(id);

    /// <summary>
    /// 把一张主题预览放进卡片的指定列：左深右浅。
    /// 静态图与实时背景各自铺满；实时背景出第一帧后接过静态图。角上的标签
    /// 压一道自带底色的遮罩，保证文字在任何一侧都可读。
    /// </summary>
    private void AddPreview(Grid host, ThemeSpec spec, bool dark, int column)
    {
        var frame = new Border
        {
            CornerRadius = new CornerRadius(8),
            BorderThickness = new Thickness(1),
            BorderBrush = (Brush)FindResource(dark ? "Line" : "LineStrong"),
            Background = (Brush)FindResource(dark ? "SurfaceSolid" : "Surface")
        };
        RoundClip.SetEnabled(frame, true);

        var image = new Image
        {
            Stretch = Stretch.UniformToFill,
            Source = LoadThumb(spec.Id, dark)
        };
        // 实时背景按这一半的主题与深浅单独指定。
        var live = new AmbientBackdrop
        {
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
            Opacity = 0,
            ThemeOverride = spec.Id,
            DarkOverride = dark,
            MotionScale = 2.4
        };
        var seed = spec.Seed(dark);
        live.BaseTopColor = ThemeSpec.Parse(seed.Chrome);
        live.BaseBottomColor = ThemeSpec.Parse(seed.Surface);
        live.AccentColor = ThemeSpec.Parse(seed.Accent);
        live.Accent2Color = ThemeSpec.Parse(seed.Accent2);

        var layers = new Grid();
        layers.Children.Add(image);
        layers.Children.Add(live);
        frame.Child = layers;
        _previews[(spec.Id, dark)] = new PreviewParts(image, live);

        // The visibility check stops a frame that arrives after HideLive from showing a collapsed
        // backdrop or hiding the thumbnail again.
        live.FirstFrame += () =>
        {
            if (live.Visibility != Visibility.Visible) return;
            live.Opacity = 1;
            image.Visibility = Visibility.Collapsed;
        };

        // The label uses fixed translucent colors rather than theme resources, so it reads the
        // same on its half whatever the app theme is; it is not hit-testable, so clicks still
        // reach the card.
        var tag = new Border
        {
            Background = new SolidColorBrush(dark
                ? Color.FromArgb(0xCC, 0x04, 0x08, 0x0B)
                : Color.FromArgb(0xD8, 0xFB, 0xFD, 0xFE)),
            CornerRadius = new CornerRadius(5),
            Padding = new Thickness(5, 1, 5, 1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(6, 0, 0, 6),
            IsHitTestVisible = false
        };
        tag.Child = new TextBlock
        {
            Text = dark ? "DARK" : "LIGHT",
            FontFamily = (FontFamily)FindResource("FontMono"),
            FontSize = 9.5,
            Foreground = dark ? new SolidColorBrush(Color.FromRgb(0xEF, 0xF8, 0xFA))
                : new SolidColorBrush(Color.FromRgb(0x0B, 0x21, 0x27))
        };

        // Stacks the label over the framed preview in one cell and places it in the requested
        // column.
        var overlay = new Grid();
        overlay.Children.Add(frame);
        overlay.Children.Add(tag);
        Grid.SetColumn(overlay, column);
        host.Children.Add(overlay);
    }

    /// <summary>
    /// 预览图嵌为资源，随程序一起发布，不依赖工作目录。
    /// </summary>
    private static ImageSource LoadThumb(string id, bool dark)
    {
        // For id "sea" with dark true this resolves to /Assets/ThemeThumbs/sea-dark.png inside the
        // application's resources.
        var uri = new Uri($"pack://application:,,,/Assets/ThemeThumbs/{id}-{(dark ? "dark" : "light")}.png", UriKind.Absolute);
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.UriSource = uri;
        // OnLoad decodes the image during EndInit, and IgnoreImageCache skips WPF's shared image
        // cache; Freeze makes the bitmap read-only.
        bitmap.CacheOption = BitmapCacheOption.OnLoad;
        bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>当前主题卡始终带描边，悬停卡只做提示。</summary>
    private void RefreshSelection(string? hoveredId = null)
    {
        foreach (var (id, border) in _cards)
        {
            // 描边走资源引用，随主题切换更新。
            var current = id.Equals(Core.Theme.CurrentId, StringComparison.OrdinalIgnoreCase);
            var hover = id.Equals(hoveredId, StringComparison.OrdinalIgnoreCase);
            // For example, the current card gets a 2px Accent stroke, a hovered card 1px
            // AccentSoft, and all others 1px CardLine; a null hoveredId matches no card.
            border.BorderThickness = new Thickness(current ? 2 : 1);
            border.SetResourceReference(Border.BorderBrushProperty,
                current ? "Accent" : hover ? "AccentSoft" : "CardLine");
            // The chip is found by position in the tree built in BuildCard; if that layout
            // changes, the lookup fails quietly and the chip keeps its visibility.
            var grid = (border.Child as Grid);
            if (grid != null && grid.Children.Count > 0 && grid.Children[0] is Grid header && header.Children.Count > 1
                && header.Children[1] is Border chip)
            {
                chip.Visibility = current ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }

    /// <summary>当前主题与动效的状态文案。</summary>
    private void RefreshCopy()
    {
        // Copy and chip text follow the current theme, and the motion note follows ReduceMotion.
        var spec = ThemeCatalog.Get(Core.Theme.CurrentId);
        CurrentChip.Text = spec.Name;
        SelectionNote.Text = $"当前 {spec.EnglishName}，{spec.Tag}。";
        MotionNote.Text = Core.Theme.ReduceMotion
            ? "已关闭九套背景的漂移与呼吸，换页直接切换。"
            : "九套背景持续缓慢漂移与呼吸；换页保留 120–160ms 的淡入与轻微位移。";
        // Keeps the switch in step when ReduceMotion is changed somewhere other than this page.
        ReduceSwitch.IsChecked = Core.Theme.ReduceMotion;
        // The button for the active mode gets the BtnApply style and the other gets BtnQuiet.
        LightModeBtn.Style = (Style)FindResource(Core.Theme.IsDark ? "BtnQuiet" : "BtnApply");
        DarkModeBtn.Style = (Style)FindResource(Core.Theme.IsDark ? "BtnApply" : "BtnQuiet");
    }

    private void Reduce_Click(object sender, RoutedEventArgs e)
    {
        var on = ReduceSwitch.IsChecked == true;
        // Saves the setting, then rewrites the motion note and switch state straight away.
        Core.Theme.SetReduceMotion(on, persist: true);
        RefreshCopy();
    }

    /// <summary>
    /// Unlike a card click, these pass only the dark flag, with persist set.
    /// </summary>
    private void LightMode_Click(object sender, RoutedEventArgs e) => _owner.ApplyTheme(false, persist: true);
    private void DarkMode_Click(object sender, RoutedEventArgs e) => _owner.ApplyTheme(true, persist: true);
}
