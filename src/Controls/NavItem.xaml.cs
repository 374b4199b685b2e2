using System.Windows;
using System.Windows.Controls;

namespace Obtetec.Controls;

/// <summary>
/// One entry of MainWindow's navigation rail: a radio button drawn as the IconData outline in a
/// fixed 50-wide cell, the Title beside it, and the one-character Glyph as a small kicker at the
/// icon's corner while ShowKicker is set (the rail turns kickers on when it hides its group
/// headers). IsCompact hides the title; ItemHeight is the row height the rail's density pass
/// hands out. Tag carries the one-based page number MainWindow opens on Click.
/// </summary>
public partial class NavItem : RadioButton
{
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(nameof(Glyph), typeof(string), typeof(NavItem), new PropertyMetadata(""));
    public static readonly DependencyProperty IconDataProperty =
        DependencyProperty.Register(nameof(IconData), typeof(string), typeof(NavItem), new PropertyMetadata(""));
    public static readonly DependencyProperty ShowKickerProperty =
        DependencyProperty.Register(nameof(ShowKicker), typeof(bool), typeof(NavItem), new PropertyMetadata(false));
    public static readonly DependencyProperty IsCompactProperty =
        DependencyProperty.Register(nameof(IsCompact), typeof(bool), typeof(NavItem), new PropertyMetadata(false));
    public static readonly DependencyProperty ItemHeightProperty =
        DependencyProperty.Register(nameof(ItemHeight), typeof(int), typeof(NavItem), new PropertyMetadata(36));

    public NavItem() => InitializeComponent();

    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    /// <summary>Path markup in a 24-unit box; text the geometry parser rejects leaves the icon empty.</summary>
    public string IconData { get => (string)GetValue(IconDataProperty); set => SetValue(IconDataProperty, value); }
    public bool ShowKicker { get => (bool)GetValue(ShowKickerProperty); set => SetValue(ShowKickerProperty, value); }
    public bool IsCompact { get => (bool)GetValue(IsCompactProperty); set => SetValue(IsCompactProperty, value); }
    public int ItemHeight { get => (int)GetValue(ItemHeightProperty); set => SetValue(ItemHeightProperty, value); }

    /// <summary>The label: it is the button's Content, so the template and automation show it.</summary>
    public string Title { get => Content as string ?? ""; set => Content = value; }
}
