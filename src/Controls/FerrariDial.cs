/*
 * Draws a circular 0–100 gauge entirely in OnRender, and WPF repaints it whenever Value or any of
 * the three brush properties changes, because each is registered with AffectsRender. OnRender
 * clamps Value and takes every ring radius from the smaller side of the control. It then paints
 * back to front: shadow, bezel, band, chrome rings, progress arc, redline, ticks, labels, needle
 * and hub. Angles are in degrees, clockwise from straight up, with 0 at -135 and 100 at +135, and
 * Polar, DrawArc and the needle maths all share this convention.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace Obtetec.Controls;

/// <summary>
/// Ferrari-style ring tachometer: brushed champagne band around a charcoal field, inset
/// 0–100 scale with a redline zone, accent progress arc, red needle and dark center hub.
/// </summary>
public sealed class FerrariDial : FrameworkElement
{
    /// <summary>
    /// Value is not coerced here, so out-of-range numbers are stored as given and clamped only when
    /// drawn.
    /// </summary>
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(FerrariDial),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Colors the progress arc and its translucent glow underlay.
    /// </summary>
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(FerrariDial),
            new FrameworkPropertyMetadata(Brushes.Cyan, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty NumberBrushProperty =
        DependencyProperty.Register(nameof(NumberBrush), typeof(Brush), typeof(FerrariDial),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromRgb(28, 18, 6)), FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty = 
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(FerrariDial),
            new FrameworkPropertyMetadata(new SolidColorBrush(Color.FromArgb(64, 26, 17, 6)), FrameworkPropertyMetadataOptions.AffectsRender));

    private static readonly Brush RedlineBrush = new SolidColorBrush(Color.FromRgb(216, 43, 30));
    private static readonly Brush NeedleRed = new SolidColorBrush(Color.FromRgb(242, 74, 46));
    private static readonly Brush HubDark = new SolidColorBrush(Color.FromRgb(10, 8, 6));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }
    public Brush NumberBrush { get => (Brush)GetValue(NumberBrushProperty); set => SetValue(NumberBrushProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        double size = Math.Min(w, h);
        // Below 60 units nothing is drawn at all; for example, size 59 would give a radius of only
        // 3.5, while ticks reach 18 inward and rings sit up to 18 outward.
        if (size < 60) return;
        var c = new Point(w / 2, h / 2);
        // The 26-unit margin leaves room for the shadow disc at radius + 18 and its 5-unit
        // downward offset.
        double radius = size / 2 - 26;
        double value = Math.Clamp(Value, 0, 100);

        // For example, radius 100 gives face 62, bandWidth 38 and bandRadius 81, so a 38-wide
        // stroke centred at 81 covers exactly 62 to 100.
        double face = radius * 0.62;
        double bandWidth = radius - face;
        double bandRadius = (radius + face) / 2;

        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(102, 0, 0, 0)), null,
            new Point(c.X + 3, c.Y + 5), radius + 18, radius + 18);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(5, 6, 6)), null, c, radius + 10, radius + 10);

        var bezel = new RadialGradientBrush { Center = new Point(0.38, 0.32), GradientOrigin = new Point(0.38, 0.32), RadiusX = 0.9, RadiusY = 0.9 };
        bezel.GradientStops.Add(new GradientStop(Color.FromRgb(27, 20, 11), 0));
        bezel.GradientStops.Add(new GradientStop(Color.FromRgb(11, 8, 5), 0.62));
        bezel.GradientStops.Add(new GradientStop(Color.FromRgb(4, 3, 2), 1));
        bezel.Freeze();
        // Fills only the face plus 1.5; the band stroke drawn next covers the ring outside it.
        dc.DrawEllipse(bezel, null, c, face + 1.5, face + 1.5);

        var champagne = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        champagne.GradientStops.Add(new GradientStop(Color.FromRgb(196, 122, 18), 0));
        champagne.GradientStops.Add(new GradientStop(Color.FromRgb(244, 197, 90), 0.36));
        champagne.GradientStops.Add(new GradientStop(Color.FromRgb(231, 163, 43), 0.64));
        champagne.GradientStops.Add(new GradientStop(Color.FromRgb(141, 85, 8), 1));
        champagne.Freeze();
        // Flat caps end the band squarely at 0 and 100, leaving the bottom 90 degrees open.
        DrawArc(dc, c, bandRadius, -135, 270, new Pen(champagne, bandWidth)
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat
        });
        // A faint light line along the band's outer edge and a dark line along its inner edge
        // follow.
        DrawArc(dc, c, radius - 1.5, -135, 270, new Pen(new SolidColorBrush(Color.FromArgb(102, 255, 255, 255)), 0.9));
        DrawArc(dc, c, face + 1.2, -135, 270, new Pen(new SolidColorBrush(Color.FromArgb(153, 42, 26, 8)), 1.4));

        var chrome = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        chrome.GradientStops.Add(new GradientStop(Color.FromRgb(55, 57, 59), 0));
        chrome.GradientStops.Add(new GradientStop(Color.FromRgb(217, 216, 210), 0.35));
        chrome.GradientStops.Add(new GradientStop(Color.FromRgb(106, 107, 104), 0.64));
        chrome.GradientStops.Add(new GradientStop(Color.FromRgb(18, 19, 20), 1));
        chrome.Freeze();
        dc.DrawEllipse(null, new Pen(chrome, 3.4), c, radius + 17.5, radius + 17.5);
        dc.DrawEllipse(null, new Pen(new SolidColorBrush(Color.FromArgb(170, 0, 0, 0)), 1.2), c, radius + 14.6, radius + 14.6);

        // A value of 0.4 corresponds to a 1.08-degree sweep, so near-zero values show no arc
        // rather than a dot from the round caps.
        if (value > 0.4)
        {
            double sweep = 270 * value / 100;
            // A wide translucent stroke under a thin solid one gives a glow; value 50 gives sweep
            // 135, running from -135 to straight up.
            DrawArc(dc, c, radius + 6.5, -135, sweep, new Pen(WithOpacity(Accent, 0.18), 6.5)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
            DrawArc(dc, c, radius + 6.5, -135, sweep, new Pen(Accent, 2.0)
            { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round });
        }

        // Spans 85% to 100%: it starts at 0.85 × 270 − 135 = 94.5 degrees and sweeps 40.5 degrees
        // to end at 135.
        DrawArc(dc, c, radius - 4, 0.85 * 270 - 135, 0.15 * 270, new Pen(RedlineBrush, 4.2)
        { StartLineCap = PenLineCap.Flat, EndLineCap = PenLineCap.Flat });

        // 51 ticks sit every 2 units, and every fifth tick is major. Ticks from i = 43 (f = 0.86)
        // onward are red; i = 42 (f = 0.84) is not.
        for (int i = 0; i <= 50; i++)
        {
            double f = i / 50.0;
            double angle = -135 + 270 * f;
            bool major = i % 5 == 0;
            bool onRedline = f >= 0.85;
            double inner = radius - 5, outer = radius - (major ? 18 : 12);
            var tickPen = new Pen(onRedline ? WithOpacity(RedlineBrush, 0.95) : WithOpacity(NumberBrush, major ? 0.92 : 0.56), major ? 1.7 : 0.9);
            dc.DrawLine(tickPen, Polar(c, angle, outer), Polar(c, angle, inner));
        }

        // FormattedText needs pixels per DIP to lay out text at the correct size on scaled
        // displays.
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Six labels appear at 0, 20 … 100. Those at 80 and 100 use the redline brush, even though
        // 80 lies before the redline's 85 start.
        for (int label = 0; label <= 100; label += 20)
        {
            double angle = -135 + 270 * label / 100.0;
            var text = new FormattedText(label.ToString(System.Globalization.CultureInfo.InvariantCulture), System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                new Typeface(new FontFamily("Bahnschrift"), FontStyles.Italic, FontWeights.Bold, FontStretches.Normal), 17,
                label >= 80 ? RedlineBrush : NumberBrush, dpi);
            Point lp = Polar(c, angle, radius - 29);
            // Subtracting half the text's width and height centres the label on its polar point.
            dc.DrawText(text, new Point(lp.X - text.Width / 2, lp.Y - text.Height / 2));
        }

        // Uses the same direction formula as Polar; value 0 gives -135, so dir is (-0.707, 0.707),
        // pointing down-left in screen coordinates.
        double angleNow = -135 + 270 * value / 100;
        var dir = new Vector(Math.Sin(angleNow * Math.PI / 180), -Math.Cos(angleNow * Math.PI / 180));
        // perp is dir rotated 90 degrees. The base points 5.2 each side of the centre make the
        // needle 10.4 wide, and the tail extends 13 behind the centre.
        var perp = new Vector(-dir.Y, dir.X);
        Point tip = c + dir * (radius - 9);
        Point tail = c - dir * 13;
        Point baseL = c + perp * 5.2;
        Point baseR = c - perp * 5.2;

        // The shadow is the same kite shifted by (1.4, 1.6) and drawn first so the needle covers
        // it.
        var shadow = NeedleGeometry(new Point(c.X + 1.4, c.Y + 1.6), tip + new Vector(1.4, 1.6), tail + new Vector(1.4, 1.6), baseL + new Vector(1.4, 1.6), baseR + new Vector(1.4, 1.6));
        dc.DrawGeometry(new SolidColorBrush(Color.FromArgb(68, 0, 0, 0)), null, shadow);

        var needle = NeedleGeometry(c, tip, tail, baseL, baseR);
        dc.DrawGeometry(NeedleRed, new Pen(new SolidColorBrush(Color.FromArgb(170, 84, 18, 8)), 0.7), needle);
        dc.DrawLine(new Pen(new SolidColorBrush(Color.FromArgb(85, 255, 244, 224)), 0.8), c, tip);

        dc.DrawEllipse(HubDark, new Pen(WithOpacity(NumberBrush, 0.75), 1.2), c, 12.5, 12.5);
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(204, 233, 196, 137)), null, c, 2.6, 2.6);
    }

    /// <summary>
    /// Builds a closed, filled kite running tip, left base, tail, right base and back to tip,
    /// frozen before it is returned.
    /// </summary>
    private static StreamGeometry NeedleGeometry(Point center, Point tip, Point tail, Point baseL, Point baseR)
    {
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            ctx.BeginFigure(tip, isFilled: true, isClosed: true);
            ctx.LineTo(baseL, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(tail, isStroked: true, isSmoothJoin: false);
            ctx.LineTo(baseR, isStroked: true, isSmoothJoin: false);
        }
        g.Freeze();
        return g;
    }

    /// <summary>
    /// The sweep runs clockwise in degrees from startAngle, and sweeps of 0.1 or less draw nothing.
    /// The large-arc flag is set above 180 because ArcTo would otherwise pick the shorter of the
    /// two possible arcs, and the 270-degree band needs the longer one.
    /// </summary>
    private static void DrawArc(DrawingContext dc, Point center, double radius, double startAngle, double sweep, Pen pen)
    {
        if (sweep <= 0.1) return;
        var g = new StreamGeometry();
        using (StreamGeometryContext ctx = g.Open())
        {
            // The figure is neither filled nor closed, so only the pen's stroke appears.
            ctx.BeginFigure(Polar(center, startAngle, radius), false, false);
            ctx.ArcTo(Polar(center, startAngle + sweep, radius), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true, false);
        }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    /// <summary>
    /// Converts an angle measured clockwise from 12 o'clock to a point. Y is subtracted because
    /// screen y grows downward; for example, angle 90 with radius 10 gives (cx + 10, cy).
    /// </summary>
    private static Point Polar(Point center, double angle, double radius)
    {
        double a = angle * Math.PI / 180;
        return new Point(center.X + Math.Sin(a) * radius, center.Y - Math.Cos(a) * radius);
    }

    /// <summary>
    /// Returns a frozen clone of a solid brush with the new opacity and leaves the original
    /// untouched. Any other brush type is returned as is, so the opacity is not applied to it.
    /// </summary>
    private static Brush WithOpacity(Brush brush, double opacity)
    {
        if (brush is SolidColorBrush solid)
        {
            SolidColorBrush clone = solid.Clone();
            clone.Opacity = opacity;
            clone.Freeze();
            return clone;
        }
        return brush;
    }
}
