/*
 * Draws a crescent-like emblem entirely in OnRender: a gradient-filled glow shape, three faint
 * contour arcs, three stacked rim strokes and a row of short ticks, all under one pushed Layout
 * transform. Every dependency property is registered with AffectsRender, so setting any of them
 * reruns OnRender. The Arc overloads build a right-hand half-circle StreamGeometry about (CenterX,
 * CenterY), optionally closed into a filled shape. Make turns a packed ARGB number into a frozen
 * pen. Radii below 10 draw nothing.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// The Obtetec crescent emblem: a soft glow, thin contour arcs and a layered bright rim.
/// It is drawn in code so it stays crisp at any size.
/// </summary>
public sealed class CrownEmblem : FrameworkElement
{
    /// <summary>
    /// Default 400; with the default centre of (0, 0) the arc's top point lies 400 units above the
    /// element's origin.
    /// </summary>
    public static readonly DependencyProperty RadiusProperty =
        DependencyProperty.Register(nameof(Radius), typeof(double), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(400.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CenterXProperty =
        DependencyProperty.Register(nameof(CenterX), typeof(double), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CenterYProperty =
        DependencyProperty.Register(nameof(CenterY), typeof(double), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// OnRender clamps this to between 0.02 and π/2 and uses it only to spread the rim ticks.
    /// </summary>
    public static readonly DependencyProperty HalfSweepProperty =
        DependencyProperty.Register(nameof(HalfSweep), typeof(double), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(Math.PI / 2, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The hairline drawn on top of the bright rim.</summary>
    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(0xF4, 0xFB, 0xFF)), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty =
        DependencyProperty.Register(nameof(StrokeThickness), typeof(double), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(1.7, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>The tint of the outermost contour arc, drawn at its own faint alpha.</summary>
    public static readonly DependencyProperty ColorProperty =
        DependencyProperty.Register(nameof(Color), typeof(Color), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(Color.FromRgb(0x63, 0xE0, 0xFF), FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>A transform applied to the whole drawing, about the element's origin.</summary>
    public static readonly DependencyProperty LayoutProperty =
        DependencyProperty.Register(nameof(Layout), typeof(Transform), typeof(CrownEmblem),
            new FrameworkPropertyMetadata(Transform.Identity, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Upper bound for the HalfSweep clamp, a quarter turn each side of the right apex.
    /// </summary>
    private const double Half = Math.PI / 2;

    public double HalfSweep { get => (double)GetValue(HalfSweepProperty); set => SetValue(HalfSweepProperty, value); }
    public double Radius { get => (double)GetValue(RadiusProperty); set => SetValue(RadiusProperty, value); }
    public double CenterX { get => (double)GetValue(CenterXProperty); set => SetValue(CenterXProperty, value); }
    public double CenterY { get => (double)GetValue(CenterYProperty); set => SetValue(CenterYProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public Color Color { get => (Color)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public Transform Layout { get => (Transform)GetValue(LayoutProperty); set => SetValue(LayoutProperty, value); }

    /// <summary>
    /// Draws back to front, so later layers sit on top: glow, contour arcs, soft rim, bright rim,
    /// hairline, ticks.
    /// </summary>
    protected override void OnRender(DrawingContext dc)
    {
        double radius = Radius;
        // Returning here, before PushTransform, keeps the transform stack balanced without a Pop.
        if (radius < 10)
        {
            return;
        }

        // Matched by the Pop at the end; everything between is drawn through Layout.
        dc.PushTransform(Layout);
        double cx = CenterX;
        double cy = CenterY;
        // For example, a HalfSweep of 3 becomes π/2 and 0 becomes 0.02.
        double half = Math.Max(0.02, Math.Min(Half, HalfSweep));

        // A soft radial vanish behind the mark keeps it from a hard disc edge.
        var fade = new RadialGradientBrush
        {
            MappingMode = BrushMappingMode.Absolute,
            Center = new Point(cx + radius * 0.55, cy),
            GradientOrigin = new Point(cx + radius * 0.55, cy),
            RadiusX = radius * 0.9,
            RadiusY = radius * 1.05
        };
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0x22, 0xA8, 0xDC, 0xFF), 0.0));
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0x08, 0x46, 0x86, 0xB4), 0.45));
        // Alpha falls from 0x22 at the centre to zero at offset 0.95 of the two radii, so the glow
        // has no visible edge.
        fade.GradientStops.Add(new GradientStop(Color.FromArgb(0x00, 0x03, 0x09, 0x10), 0.95));
        fade.Freeze();
        // Fill only, no pen; the fill path closes through the short vertical edge added in Arc.
        Arc(dc, cx, cy, radius, half, fade, null);

        // Thin concentric contour arcs inside the rim.
        double outer = Math.Max(0.9, radius * 0.0032);
        // At radius 400 the width is max(0.9, 1.28) = 1.28.
        Arc(dc, cx, cy, radius * 0.80, half, Make(0x12FFFFFF, outer));
        Arc(dc, cx, cy, radius * 0.90, half, Make(0x24C9A268, Math.Max(1.0, radius * 0.0038)));
        // Packs the Color property under alpha 0x3C; the default 63E0FF gives 0x3C63E0FF.
        Arc(dc, cx, cy, radius * 0.952, half, Make(0x3C000000u | (uint)Color.R << 16 | (uint)Color.G << 8 | Color.B, Math.Max(1.0, radius * 0.0038)));

        // The mark itself: a thick soft rim, a brighter narrower stroke, and a hairline on top.
        Arc(dc, cx, cy, radius, half, Make(0x38FFFFFF, Math.Min(18.0, Math.Max(7.0, radius * 0.030))));
        // At radius 400 the soft rim below is 12 wide (clamped to 7–18) and this one 4.4 (clamped
        // to 2.4–5).
        Arc(dc, cx, cy, radius, half, Make(0x7CFFFFFF, Math.Min(5.0, Math.Max(2.4, radius * 0.011))));
        // Uses the Stroke and StrokeThickness properties directly, drawn last so the hairline sits
        // above both wider rim strokes.
        Arc(dc, cx, cy, radius, half, new Pen(Stroke, StrokeThickness));

        // Short ticks along the bright rim.
        var sparkle = Make(0xB4EAF6FF);
        // Inclusive bounds give 29 ticks, the first and last at the ends of the spread.
        for (int i = 0; i <= 28; i++)
        {
            // With half = π/2 the step is π/28, about 6.4°, from straight up to straight down
            // through the apex.
            double theta = -half + 2 * half * i / 28.0;
            double x = cx + radius * Math.Cos(theta);
            double y = cy + radius * Math.Sin(theta);
            // Same for every tick: at radius 400, max(5, 8.8) = 8.8.
            double d = Math.Max(5.0, radius * 0.022);
            // Horizontal line reaching a quarter of d left of the rim point and a full d right of
            // it.
            dc.DrawLine(sparkle, new Point(x - d * 0.25, y), new Point(x + d, y));
        }
        dc.Pop();
    }

    /// <summary>Half-circle arc from (cx, cy-r) to (cx, cy+r) through the right apex at (cx+r, cy).</summary>
    private static void Arc(DrawingContext dc, double cx, double cy, double radius, double sweep, Pen? pen)
        => Arc(dc, cx, cy, radius, sweep, null, pen);

    /// <summary>
    /// Returns without drawing for radius 5 or less. OnRender's cutoff of 10 keeps its smallest
    /// arc, 0.80 × radius, at 8 or more.
    /// </summary>
    private static void Arc(DrawingContext dc, double cx, double cy, double radius, double sweep, Brush? fill, Pen? pen)
    {
        if (radius <= 5)
        {
            return;
        }

        var geometry = new StreamGeometry();
        using (var ctx = geometry.Open())
        {
            // Unfilled arcs stay open so the pen strokes only the curve, not a closing chord.
            ctx.BeginFigure(new Point(cx, cy - radius), isFilled: fill is not null, isClosed: fill is not null);
            // The endpoints are diametrically opposite, so this is exactly a half circle;
            // clockwise with y pointing down passes through (cx + r, cy).
            ctx.ArcTo(new Point(cx, cy + radius), new Size(radius, radius), 0, true, SweepDirection.Clockwise, true, false);
            if (fill is not null)
            {
                // Close the filled shape with a short vertical edge right of the centre.
                double chord = radius * 0.28;
                // At radius 400 the edge runs from (cx + 112, cy + 136) to (cx + 112, cy − 136),
                // then the figure closes back to the top point.
                ctx.LineTo(new Point(cx + chord, cy + radius * 0.34), true, false);
                ctx.LineTo(new Point(cx + chord, cy - radius * 0.34), true, false);
            }
        }

        // Freezing makes the geometry read-only before it is handed to the drawing context.
        geometry.Freeze();
        dc.DrawGeometry(fill, pen, geometry);
    }

    private static Pen Make(uint argb, double thickness = 1)
    {
        // Each byte is taken by shifting and truncating: 0x3C63E0FF gives alpha 0x3C, red 0x63,
        // green 0xE0, blue 0xFF.
        var pen = new Pen(
            new SolidColorBrush(Color.FromArgb(
                (byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb)),
            thickness);
        pen.Freeze();
        return pen;
    }
}
