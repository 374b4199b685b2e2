/*
 * Draws a fixed path geometry filled white, uniformly scaled and centered within the element's
 * actual size.
 */
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>Brand mark drawn from a single path geometry, scaled to fit.</summary>
public sealed class BrandGlyph : FrameworkElement
{
    private static readonly Geometry Glyph = Geometry.Parse(
        "M926 948Q951 948 968 946V936Q906 933 861 906Q810 875 788.5 848.5Q767 822 754.5 805.5Q742 789 730 766Q711 731 695 697L427 111Q381 12 378 -20H369L66 633Q51 661 28 675.5Q5 690 -19 690H-27V700H291V690H283Q261 690 250.5 676.5Q240 663 240 651Q240 639 244 627L414 214L621 697Q668 808 731 864Q824 948 926 948Z");

    public BrandGlyph()
    {
        SnapsToDevicePixels = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        Rect b = Glyph.Bounds;
        // Falls back to 16x16 before layout assigns a size.
        double w = ActualWidth > 0 ? ActualWidth : 16;
        double h = ActualHeight > 0 ? ActualHeight : 16;
        double s = Math.Min(w / b.Width, h / b.Height);
        double tx = (w - b.Width * s) / 2 - b.X * s;
        double ty = (h - b.Height * s) / 2 + (b.Y + b.Height) * s;
        // The negative y scale flips the glyph vertically. ty is chosen so the geometry's largest
        // y lands at the top margin, and tx centers it horizontally.
        dc.PushTransform(new MatrixTransform(s, 0, 0, -s, tx, ty));
        dc.DrawGeometry(Brushes.White, null, Glyph);
        dc.Pop();
    }
}
