/*
 * Draws a value from 0 to 100 as a dial, entirely in OnRender. The dial has a 270-degree track
 * arc, a two-pass progress arc, 41 ticks, a faint inner ring and a needle with a hub. Value,
 * Accent and Track are registered with AffectsRender, so setting any of them redraws the dial.
 * Polar turns angles into points, DrawArc builds arcs and WithOpacity fades solid brushes. Every
 * angle shares one scale, with -135 degrees as zero and +135 as full.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// A minimal arc gauge. Draws a faint track arc, tick marks, a glowing progress arc and a
/// needle in the bound accent colour.
/// </summary>
public sealed class GaugeDial : FrameworkElement
{
    /// <summary>
    /// Nothing limits it when it is set; OnRender clamps it to 0–100, so 150 draws as a full dial
    /// and -5 as empty.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(GaugeDial),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(GaugeDial),
            new FrameworkPropertyMetadata(System.Windows.Media.Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(GaugeDial),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(48, 255, 255, 255)),
                FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    public Brush Track
    {
        get => (Brush)GetValue(TrackProperty);
        set => SetValue(TrackProperty, value);
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // The dial fits the shorter side, so a 300×200 element gets a 200-wide dial centred in it.
        var diameter = Math.Min(w, h);
        if (diameter < 16) return;

        var center = new Point(w / 2.0, h / 2.0);
        var radius = diameter / 2.0 - 10.0;
        // Ten pixels of margin come off the radius, so with the earlier check any element whose
        // shorter side is under 44 draws nothing.
        if (radius < 12) return;

        var value = Math.Clamp(Value, 0, 100);

        // Track arc (background).
        DrawArc(dc, center, radius, -135, 270,
            new Pen(Track, 1.6) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

        // Progress arc with soft glow, skipped for near-zero values.
        if (value > 0.3)
        {
            // Value 50 sweeps 135 degrees and ends straight up at angle 0. The wide faint pass
            // drawn first, with the thin full-strength pass on top, makes the glow.
            var sweep = 270 * value / 100.0;
            DrawArc(dc, center, radius, -135, sweep,
                new Pen(WithOpacity(Accent, 0.18), 6.5) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            DrawArc(dc, center, radius, -135, sweep,
                new Pen(Accent, 2.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        }

        // Tick marks (every 4th tick is a longer major tick).
        for (var i = 0; i <= 40; i++)
        {
            // The 41 ticks from i=0 to 40 sit 6.75 degrees apart. Every i divisible by 4 gives one
            // of 11 major ticks, one per 10 value units.
            var t = i / 40.0;
            var angle = -135 + 270 * t;
            var big = (i % 4 == 0);
            var inner = radius - (big ? 12 : 6);
            var outer = radius - 2;
            var pen = new Pen(big ? WithOpacity(Accent, 0.62) : Track, big ? 1.35 : 0.9);
            dc.DrawLine(pen, Polar(center, angle, inner), Polar(center, angle, outer));
        }

        // A second, very faint ring deepens the dial without changing its scale model.
        dc.DrawEllipse(null, new Pen(WithOpacity(Track, 0.55), 0.8), center, radius - 20, radius - 20);

        // Needle + hub.
        var needleAngle = -135 + 270 * value / 100.0;
        var needlePen = new Pen(Accent, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round };
        // The needle starts halfway out or at 24 pixels, whichever is less, and stops 7 pixels
        // inside the arc; at radius 90 it runs from 24 to 83.
        dc.DrawLine(needlePen, Polar(center, needleAngle, Math.Min(24, (radius - 7) / 2.0)), Polar(center, needleAngle, radius - 7));
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(204, 11, 15, 16)), new Pen(WithOpacity(Accent, 0.8), 1.0),
            center, 5.2, 5.2);
        dc.DrawEllipse(Accent, null, center, 1.7, 1.7);
    }

    private static void DrawArc(DrawingContext dc, Point center, double radius,
        double startAngle, double sweep, Pen pen)
    {
        // Near-zero sweeps are skipped so ArcTo never gets a start and end point that coincide.
        if (sweep <= 0.1) return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            var start = Polar(center, startAngle, radius);
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            var end = Polar(center, startAngle + sweep, radius);
            // ArcTo only knows the end point, so the large-arc flag picks the long way round once
            // the sweep passes 180 degrees (values above about 66.7). The 270-degree track always
            // needs it.
            ctx.ArcTo(end, new Size(radius, radius), 0, sweep > 180,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    private static Point Polar(Point center, double angleDegrees, double radius)
    {
        // 0 degrees = top, clockwise positive.
        var rad = (angleDegrees * Math.PI) / 180.0;
        // Sine gives x and minus cosine gives y because screen y grows downward: -135 degrees
        // lands lower left, 0 at the top and 135 lower right.
        return new Point(center.X + Math.Sin(rad) * radius, center.Y - Math.Cos(rad) * radius);
    }

    private static Brush WithOpacity(Brush brush, double opacity)
    {
        // Only solid brushes are faded, through a frozen clone so the bound brush stays untouched;
        // any other brush comes back at full opacity.
        if (brush is SolidColorBrush solid)
        {
            var clone = solid.Clone();
            clone.Opacity = opacity;
            clone.Freeze();
            return clone;
        }

        return brush;
    }
}
