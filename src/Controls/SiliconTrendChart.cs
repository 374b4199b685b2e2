/*
 * Draws a small trend chart of a numeric series as a non-interactive WPF element. SetSeries copies
 * the values and the vertical range, then asks for a redraw; resizing also forces one. OnRender
 * maps each value to a point and draws, in order: a faint quarter grid, a gradient fill under the
 * curve, a dashed average line with an "AVG" label, a glow stroke and the main stroke, a diamond
 * at the peak, and a dot at the latest value. With fewer than two values, only the grid and a
 * dashed placeholder line are drawn. Colours follow Theme.IsDark at the moment of rendering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Controls;

public sealed class SiliconTrendChart : FrameworkElement
{
    /// <summary>
    /// The chart keeps its own copy of the series, so later changes to the caller's list only show
    /// after another SetSeries call.
    /// </summary>
    private double[] _values = Array.Empty<double>();
    /// <summary>
    /// Default vertical range of 30 to 90, used until SetSeries supplies one.
    /// </summary>
    private double _min = 30;
    private double _max = 90;
    private Color _line = Color.FromRgb(233, 196, 137);

    public SiliconTrendChart()
    {
        SnapsToDevicePixels = true;
        IsHitTestVisible = false;
    }

    /// <summary>
    /// A line needs at least two points; OnRender uses the same threshold to choose the
    /// placeholder.
    /// </summary>
    public bool HasData => _values.Length >= 2;

    public void SetSeries(IReadOnlyList<double> values, double min, double max, Color line)
    {
        _values = values.Count == 0 ? Array.Empty<double>() : values.ToArray();
        _min = min;
        // Keeps the range at least one unit tall so the span used in OnRender is never zero or
        // negative, e.g. min 50 and max 40 become max 51.
        _max = Math.Max(min + 1, max);
        _line = line;
        InvalidateVisual();
    }

    /// <summary>
    /// Every coordinate scales with ActualWidth and ActualHeight, so a resize must redraw.
    /// </summary>
    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        var w = ActualWidth;
        var h = ActualHeight;
        // Below this size nothing is drawn at all, not even the grid.
        if (w < 20 || h < 12) return;

        var dark = Theme.IsDark;
        Brush axisBrush = new SolidColorBrush(dark ? Color.FromArgb(18, 255, 255, 255) : Color.FromArgb(20, 11, 14, 20));
        var axisPen = new Pen(axisBrush, 1);
        axisPen.Freeze();

        // Three lines in each direction at the quarter marks, e.g. h = 80 gives horizontal lines
        // at y = 20, 40 and 60.
        for (var i = 1; i <= 3; i++)
        {
            var y = h * i / 4;
            dc.DrawLine(axisPen, new Point(0, y), new Point(w, y));
            var x = w * i / 4;
            dc.DrawLine(axisPen, new Point(x, 0), new Point(x, h));
        }

        if (_values.Length < 2)
        {
            Brush emptyBrush = new SolidColorBrush(dark ? Color.FromArgb(55, 255, 255, 255) : Color.FromArgb(45, 11, 14, 20));
            var emptyPen = new Pen(emptyBrush, 1) { DashStyle = new DashStyle(new[] { 3d, 4d }, 0) };
            emptyPen.Freeze();
            // The placeholder sits at 72% of the height, near where a low series would run.
            dc.DrawLine(emptyPen, new Point(0, h * 0.72), new Point(w, h * 0.72));
            return;
        }

        var pts = new Point[_values.Length];
        var span = _max - _min;
        for (var i = 0; i < _values.Length; i++)
        {
            // The first value lands at x = 0 and the last at x = w, with even spacing between.
            var x = w * i / (_values.Length - 1.0);
            var clamped = Math.Clamp(_values[i], _min, _max);
            // Out-of-range values are clamped, 3 px is kept free at the bottom, and the usable
            // height is h - 8, so the maximum lands at y = 5; e.g. h = 60, range 30 to 90, value
            // 60 gives 57 - 0.5 * 52 = 31.
            var y = h - 3 - (clamped - _min) / span * (h - 8);
            pts[i] = new Point(x, y);
        }

        var fill = new StreamGeometry();
        using (var ctx = fill.Open())
        {
            // The fill runs from the bottom-left corner through every point to the bottom-right
            // corner, then closes back along the bottom edge.
            ctx.BeginFigure(new Point(0, h), isFilled: true, isClosed: true);
            ctx.PolyLineTo(pts, isStroked: true, isSmoothJoin: true);
            ctx.LineTo(new Point(w, h), isStroked: true, isSmoothJoin: true);
        }
        fill.Freeze();

        // The gradient runs vertically, from a translucent line colour at the top to fully
        // transparent at the bottom.
        var grad = new LinearGradientBrush(
            Color.FromArgb(dark ? (byte)62 : (byte)50, _line.R, _line.G, _line.B),
            Color.FromArgb(0, _line.R, _line.G, _line.B),
            new Point(0, 0), new Point(0, 1));
        grad.Freeze();
        dc.DrawGeometry(grad, null, fill);

        // The average uses the raw values, then is clamped and mapped like a single point, so a
        // series running past the range can still put the line at an edge.
        var avg = Math.Clamp(_values.Average(), _min, _max);
        var avgY = h - 3 - (avg - _min) / span * (h - 8);
        Brush avgBrush = new SolidColorBrush(Color.FromArgb(dark ? (byte)70 : (byte)86, _line.R, _line.G, _line.B));
        var avgPen = new Pen(avgBrush, 0.9) { DashStyle = new DashStyle(new[] { 2d, 4d }, 0) };
        avgPen.Freeze();
        dc.DrawLine(avgPen, new Point(0, avgY), new Point(w - 2, avgY));
        // The label sits about 22 px from the right edge and 8 px above the line; Math.Max keeps
        // it inside the top and left bounds.
        DrawText(dc, "AVG", new Point(Math.Max(2, w - 22), Math.Max(0, avgY - 8)),
            new SolidColorBrush(Color.FromArgb(dark ? (byte)95 : (byte)115, _line.R, _line.G, _line.B)));

        var line = new Pen(new SolidColorBrush(_line), 1.5)
        {
            LineJoin = PenLineJoin.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
        };
        line.Freeze();
        var lineGeom = new StreamGeometry();
        using (var ctx = lineGeom.Open())
        {
            ctx.BeginFigure(pts[0], isFilled: false, isClosed: false);
            // Skip(1) is needed because BeginFigure has already placed the first point.
            ctx.PolyLineTo(pts.Skip(1).ToList(), isStroked: true, isSmoothJoin: true);
        }
        lineGeom.Freeze();
        var glow = new Pen(new SolidColorBrush(Color.FromArgb(dark ? (byte)42 : (byte)32, _line.R, _line.G, _line.B)), 4.2)
        {
            LineJoin = PenLineJoin.Round,
        };
        glow.Freeze();
        // The wide glow is drawn first so the 1.5 px stroke stays on top of it.
        dc.DrawGeometry(null, glow, lineGeom);
        dc.DrawGeometry(null, line, lineGeom);

        var peak = 0;
        // The comparison is strict, so when values tie the earliest maximum is the peak.
        for (var i = 1; i < _values.Length; i++) if (_values[i] > _values[peak]) peak = i;
        // There is no marker when the peak is the latest point, because that point already gets
        // the dot, and none for series shorter than eight values.
        if (peak != _values.Length - 1 && _values.Length >= 8)
        {
            var peakPoint = pts[peak];
            var marker = new StreamGeometry();
            using (var ctx = marker.Open())
            {
                // The diamond is 6 px wide and 8 px tall, centred on the peak point.
                ctx.BeginFigure(new Point(peakPoint.X, peakPoint.Y - 4), isFilled: true, isClosed: true);
                ctx.LineTo(new Point(peakPoint.X + 3, peakPoint.Y), isStroked: true, isSmoothJoin: true);
                ctx.LineTo(new Point(peakPoint.X, peakPoint.Y + 4), isStroked: true, isSmoothJoin: true);
                ctx.LineTo(new Point(peakPoint.X - 3, peakPoint.Y), isStroked: true, isSmoothJoin: true);
            }
            marker.Freeze();
            var markerBrush = new SolidColorBrush(Color.FromArgb(dark ? (byte)170 : (byte)190, _line.R, _line.G, _line.B));
            markerBrush.Freeze();
            dc.DrawGeometry(markerBrush, null, marker);
        }

        // The latest value is shown as a 2.8 px solid dot inside a faint 7 px halo.
        var last = pts[^1];
        var outer = new SolidColorBrush(Color.FromArgb(dark ? (byte)44 : (byte)32, _line.R, _line.G, _line.B));
        outer.Freeze();
        dc.DrawEllipse(outer, null, last, 7, 7);
        var inner = new SolidColorBrush(_line);
        inner.Freeze();
        dc.DrawEllipse(inner, null, last, 2.8, 2.8);
    }

    /// <summary>
    /// Renders tiny Consolas text in the invariant culture, scaled by this element's PixelsPerDip
    /// so it stays sharp on high-DPI screens.
    /// </summary>
    private void DrawText(DrawingContext dc, string text, Point p, Brush brush)
    {
        var ft = new FormattedText(
            text,
            CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal),
            5.8,
            brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, p);
    }
}
