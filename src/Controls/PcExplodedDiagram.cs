using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// A static exploded line drawing of a PC under the Ferrari cluster: case, motherboard, graphics
/// card and processor as four slanted layers pulled apart left to right, joined by dashed guide
/// lines and labelled beneath. It takes the full width it is given and is 90 high.
/// </summary>
public sealed class PcExplodedDiagram : FrameworkElement
{
    private static readonly string[] Labels = ["机箱", "主板", "显卡", "处理器"];
    private static readonly Pen Outline = FrozenPen(Color.FromArgb(0x99, 0xFF, 0xFF, 0xFF), 1, null);
    private static readonly Pen Guide = FrozenPen(Color.FromArgb(0x44, 0xFF, 0xFF, 0xFF), 0.8, DashStyles.Dash);
    private static readonly Brush Face = Frozen(Color.FromArgb(0x14, 0xFF, 0xFF, 0xFF));
    private static readonly Brush Accent = Frozen(Color.FromArgb(0x55, 0xF3, 0xB6, 0x5C));

    protected override Size MeasureOverride(Size availableSize) => new(0, 90);

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 80 || h < 40) return;
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Each layer is a parallelogram leaning right by half its height; the layers get smaller
        // towards the processor.
        double slot = w / Labels.Length, top = 6, bottom = h - 22;
        Point? lastRight = null;
        for (int i = 0; i < Labels.Length; i++)
        {
            double scale = 1 - i * 0.15;
            double lh = (bottom - top) * scale, lw = slot * 0.5 * scale, lean = lh * 0.5;
            double x = i * slot + (slot - lw - lean) / 2, y = top + (bottom - top - lh) / 2;
            var layer = new StreamGeometry();
            using (var g = layer.Open())
            {
                g.BeginFigure(new Point(x + lean, y), true, true);
                g.LineTo(new Point(x + lean + lw, y), true, false);
                g.LineTo(new Point(x + lw, y + lh), true, false);
                g.LineTo(new Point(x, y + lh), true, false);
            }
            layer.Freeze();
            dc.DrawGeometry(i == 2 ? Accent : Face, Outline, layer);
            var mid = new Point(x + lean / 2, y + lh / 2);
            if (lastRight is { } from) dc.DrawLine(Guide, from, mid);
            lastRight = new Point(x + lw + lean / 2, y + lh / 2);
            var text = new FormattedText(Labels[i], CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                new Typeface("Microsoft YaHei UI"), 10, Outline.Brush, dpi);
            dc.DrawText(text, new Point(i * slot + (slot - text.Width) / 2, h - text.Height));
        }
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double thickness, DashStyle? dash)
    {
        var p = new Pen(Frozen(c), thickness) { DashStyle = dash ?? DashStyles.Solid };
        p.Freeze();
        return p;
    }
}
