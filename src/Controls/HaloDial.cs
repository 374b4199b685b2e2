/*
 * Draws a dial in OnRender from three dependency properties, each registered with AffectsRender,
 * so any change, including an animated Value, causes a fresh render. The scale spans 300°,
 * starting at -150° and running clockwise, with angles measured from straight up. A Value from 0
 * to 100 fills a glowing arc over part of that span. Polar turns angles into points, DrawArc
 * builds clockwise arc geometry from them, and WithOpacity makes translucent copies of solid
 * brushes for the glow layers.
 */
using System;
using System.Windows;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>300° dial: faint track, luminous signal arc, decorative scale ticks.</summary>
public sealed class HaloDial : FrameworkElement
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double), typeof(HaloDial),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty AccentProperty = DependencyProperty.Register(
        nameof(Accent), typeof(Brush), typeof(HaloDial),
        new FrameworkPropertyMetadata(Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(
        nameof(Track), typeof(Brush), typeof(HaloDial),
        new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(38, 255, 255, 255)),
            FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        double min = Math.Min(w, h);
        // Nothing is drawn when the shorter side is under 20 px.
        if (min < 20) return;

        Point center = new(w / 2, h / 2);
        // Leaves a 12 px margin inside the short edge, which is more than half of the widest 8 px
        // stroke; for a 200×160 control, r = 68.
        double r = (min / 2) - 12;
        double v = Math.Clamp(Value, 0, 100);
        // Value 50 gives a 150° sweep, and Value 120 is clamped to 100, giving the full 300°.
        double sweep = 300 * (v / 100.0);

        // A non-solid Accent falls back to cyan, but only for the background glow colour.
        var accentColor = (Accent as SolidColorBrush)?.Color ?? Colors.Cyan;
        var radial = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.5, 0.5),
            Center = new Point(0.5, 0.5),
            RadiusX = 0.5,
            RadiusY = 0.5,
        };
        // The glow fades from alpha 24 at the centre to fully transparent at radius r - 20.
        radial.GradientStops.Add(new GradientStop(Color.FromArgb(24, accentColor.R, accentColor.G, accentColor.B), 0));
        radial.GradientStops.Add(new GradientStop(Color.FromArgb(0, accentColor.R, accentColor.G, accentColor.B), 1));
        radial.Freeze();
        dc.DrawEllipse(radial, null, center, r - 20, r - 20);

        Pen trackPen = new(
            Track,
            1.2)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            DashStyle = new DashStyle(new[] { 2.0, 3.2 }, 0),
        };
        trackPen.Freeze();

        // The dashed track always covers the full 300°, and a thinner ring at 55% opacity sits 13
        // px inside it.
        DrawArc(dc, center, r, -150, 300, trackPen);
        DrawArc(dc, center, r - 13, -150, 300, new Pen(WithOpacity(Track, 0.55), 0.8));

        // Sweeps of 0.25° or less draw no arc and no tip dot; for example, Value 0.05 gives 0.15°.
        if (sweep > 0.25)
        {
            // Three strokes of the same arc, 8, 4.2 and 1.8 px wide at rising opacity, are layered
            // from wide to narrow to build the glow.
            DrawArc(dc, center, r, -150, sweep,
                new Pen(WithOpacity(Accent, 0.08), 8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            DrawArc(dc, center, r, -150, sweep,
                new Pen(WithOpacity(Accent, 0.24), 4.2) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            DrawArc(dc, center, r, -150, sweep,
                new Pen(Accent, 1.8) { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });

            Point tip = Polar(center, -150 + sweep, r);
            dc.DrawEllipse(WithOpacity(Accent, 0.18), null, tip, 6, 6);
            dc.DrawEllipse(Accent, null, tip, 2.4, 2.4);
        }

        // Scale tick markers at start, middle and end of the scale
        foreach (double t in new[] { 0.0, 0.5, 1.0 })
        {
            // t = 0, 0.5 and 1 give -150°, 0° (straight up) and 150°, placing dots at both ends
            // and the top of the scale.
            double a = -150 + 300 * t;
            Point p = Polar(center, a, r - 19);
            dc.DrawEllipse(WithOpacity(Accent, 0.55), null, p, 1.25, 1.25);
        }
    }

    private static void DrawArc(DrawingContext dc, Point center, double radius,
        double startAngle, double sweep, Pen pen)
    {
        // Sweeps of 0.1° or less return without drawing.
        if (sweep <= 0.1) return;
        var geo = new StreamGeometry();
        using (var ctx = geo.Open())
        {
            Point start = Polar(center, startAngle, radius);
            ctx.BeginFigure(start, isFilled: false, isClosed: false);
            Point end = Polar(center, startAngle + sweep, radius);
            // The large-arc flag is set above 180°; without it, ArcTo would take the shorter path
            // between the same endpoints, so the 300° track would render as 60°.
            ctx.ArcTo(end, new Size(radius, radius), 0, sweep > 180,
                SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    /// <summary>0° = up, positive clockwise.</summary>
    private static Point Polar(Point center, double angle, double radius)
    {
        // Screen Y grows downward, so Y subtracts the cosine; 90° maps to (center.X + radius,
        // center.Y), which is directly right.
        double rad = angle * Math.PI / 180;
        return new Point(center.X + Math.Sin(rad) * radius,
                         center.Y - Math.Cos(rad) * radius);
    }

    private static Brush WithOpacity(Brush brush, double opacity)
    {
        // The brush is cloned because a shared brush such as Brushes.Cyan is frozen and cannot be
        // changed. Non-solid brushes come back unchanged, at full opacity.
        if (brush is SolidColorBrush sb)
        {
            var clone = sb.Clone();
            clone.Opacity = opacity;
            clone.Freeze();
            return clone;
        }

        return brush;
    }
}
