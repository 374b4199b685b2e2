/*
 * Draws an editable tone curve for one channel in a square plot and lets the user drag its control
 * points up and down. SetPoints stores the array and the channel. OnRender draws a grid, a
 * reference diagonal, the sampled curve with a tinted fill, and a marker for each point. The mouse
 * handlers pick the nearest point on press, move it under mouse capture while keeping it between
 * its neighbours, and let it go on button up. The _drag index links press, move and release, and
 * each move writes into the stored array and raises PointsChanged.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Obtetec.Core;
using Application = System.Windows.Application;
using Color = System.Windows.Media.Color;
using Cursors = System.Windows.Input.Cursors;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Pen = System.Windows.Media.Pen;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;

namespace Obtetec.Controls;

/// <summary>Draggable curve for one channel (0 RGB, 1 R, 2 G, 3 B).</summary>
public sealed class CurveEditor : FrameworkElement
{
    /// <summary>
    /// Margin in device-independent pixels kept around the plot square on every side.
    /// </summary>
    private const double Pad = 14;
    private double[] _points = IccCurve.Identity();
    private int _channel;
    /// <summary>
    /// Index of the point being dragged, or -1 when no drag is active; OnRender also uses it to
    /// enlarge that point's marker.
    /// </summary>
    private int _drag = -1;

    public event Action? PointsChanged;

    public CurveEditor()
    {
        Focusable = false;
        Cursor = Cursors.Hand;
        SnapsToDevicePixels = true;
        MinHeight = 150;
    }

    /// <summary>
    /// Returns the stored array itself, so callers see drag edits, and any change they make shows
    /// on the next render.
    /// </summary>
    public double[] Points => _points;

    public void SetPoints(double[]? points, int channel)
    {
        // A null array or one with fewer than two entries is replaced by IccCurve.Identity();
        // otherwise the caller's array is kept without copying, so later drags write into it.
        _points = points is { Length: >= 2 } ? points : IccCurve.Identity();
        _channel = channel;
        InvalidateVisual();
    }

    public void SetChannel(int channel)
    {
        _channel = channel;
        InvalidateVisual();
    }

    /// <summary>
    /// Finds the largest square centred in the padded area. Example: a 300 by 200 control gives aw
    /// 272, ah 172 and side 172, so the square sits at x 64, y 14. Returns Rect.Empty when either
    /// size is 2 or less.
    /// </summary>
    private Rect PlotRect()
    {
        double w = ActualWidth, h = ActualHeight;
        if (w <= 2 || h <= 2)
            return Rect.Empty;

        double aw = Math.Max(1, w - Pad * 2);
        double ah = Math.Max(1, h - Pad * 2);
        double side = Math.Min(aw, ah);
        return new Rect(Pad + (aw - side) / 2, Pad + (ah - side) / 2, side, side);
    }

    protected override void OnRender(DrawingContext dc)
    {
        Rect plot = PlotRect();
        if (plot.IsEmpty || plot.Width <= 1)
            return;

        var grid = Brush("CardLine", Color.FromArgb(85, 138, 147, 160));
        var gridSoft = Brush("Line", Color.FromArgb(56, 138, 147, 160));
        var ch = ChannelBrush(_channel);
        var fill = new SolidColorBrush(Color.FromArgb(51, ch.Color.R, ch.Color.G, ch.Color.B));

        dc.DrawRectangle(Brush("SurfaceAlt", Color.FromArgb(12, 255, 255, 255)), new Pen(grid, 0.7), plot);

        // Draws five lines in each direction at quarter steps; the middle line (i == 2) uses the
        // stronger brush at 1 pixel width.
        for (int i = 0; i <= 4; i++)
        {
            double x = plot.X + plot.Width * i / 4;
            double y = plot.Y + plot.Height * i / 4;
            dc.DrawLine(new Pen(i == 2 ? grid : gridSoft, i == 2 ? 1 : 0.7), new Point(x, plot.Y), new Point(x, plot.Bottom));
            dc.DrawLine(new Pen(i == 2 ? grid : gridSoft, i == 2 ? 1 : 0.7), new Point(plot.Left, y), new Point(plot.Right, y));
        }

        // Identity diagonal for reference.
        var idPen = new Pen(gridSoft, 1) { DashStyle = new DashStyle(new double[] { 3, 5 }, 0) };
        dc.DrawLine(idPen, new Point(plot.Left, plot.Bottom), new Point(plot.Right, plot.Top));

        // Drawing uses IccCurve.Sanitize(_points), while hit testing and dragging use _points
        // directly.
        double[] pts = IccCurve.Sanitize(_points);
        var fillGeom = new StreamGeometry();
        using (var g = fillGeom.Open())
        {
            // Y is flipped because screen y grows downward: a sample of 1 maps to plot.Y and a
            // sample of 0 maps to plot.Bottom.
            g.BeginFigure(new Point(plot.Left, plot.Y + plot.Height * (1 - IccCurve.SampleCore(pts, 0))), true, true);
            // The curve is drawn from 97 samples at x = 0, 1/96, and so on up to 1.
            for (int i = 1; i <= 96; i++)
            {
                double x = i / 96.0;
                g.LineTo(new Point(plot.Left + plot.Width * x, plot.Y + plot.Height * (1 - IccCurve.SampleCore(pts, x))), true, false);
            }
            // Closing the filled figure joins this bottom-right corner back to the start point on
            // the left edge.
            g.LineTo(new Point(plot.Right, plot.Bottom), true, false);
        }
        fillGeom.Freeze();
        dc.DrawGeometry(fill, null, fillGeom);

        var lineGeom = new StreamGeometry();
        using (var g = lineGeom.Open())
        {
            g.BeginFigure(new Point(plot.Left, plot.Y + plot.Height * (1 - IccCurve.SampleCore(pts, 0))), false, false);
            for (int i = 1; i <= 96; i++)
            {
                double x = i / 96.0;
                g.LineTo(new Point(plot.Left + plot.Width * x, plot.Y + plot.Height * (1 - IccCurve.SampleCore(pts, x))), true, false);
            }
        }
        lineGeom.Freeze();
        dc.DrawGeometry(null, new Pen(ch, 2.1), lineGeom);

        int n = pts.Length;
        // Markers are smaller when there are more than eight points, and the dragged marker grows
        // by 1.4.
        double r = n > 8 ? 2.6 : 4.1;
        for (int i = 0; i < n; i++)
        {
            double cx = plot.Left + plot.Width * IccCurve.X(i);
            double cy = plot.Y + plot.Height * (1 - pts[i]);
            double rr = i == _drag ? r + 1.4 : r;
            dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(34, 0, 0, 0)), new Pen(ch, 1.0), new Point(cx, cy), rr + 2, rr + 2);
            dc.DrawEllipse(ch, null, new Point(cx, cy), rr, rr);
        }
    }

    private SolidColorBrush ChannelBrush(int channel) => channel switch
    {
        1 => new SolidColorBrush(Color.FromRgb(0xE2, 0x90, 0x7F)),
        2 => new SolidColorBrush(Color.FromRgb(0x6F, 0xD3, 0xA6)),
        3 => new SolidColorBrush(Color.FromRgb(0x6F, 0xE7, 0xFF)),
        _ => Brush("Accent", Color.FromRgb(0xF3, 0xB6, 0x5C)),
    };

    private SolidColorBrush Brush(string key, Color fallback)
    {
        if (TryFindResource(key) is SolidColorBrush f)
            return new SolidColorBrush(f.Color);
        if (Application.Current?.TryFindResource(key) is SolidColorBrush a)
            return new SolidColorBrush(a.Color);
        return new SolidColorBrush(fallback);
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        Rect plot = PlotRect();
        if (plot.IsEmpty || !plot.Contains(e.GetPosition(this)))
            return;

        int best = -1;
        // The hit radius is 11 with more than eight points and 18 otherwise. The nearest point
        // strictly inside it wins, and a press that is farther than that from every point starts
        // no drag.
        double bestD = _points.Length > 8 ? 11 : 18;
        for (int i = 0; i < _points.Length; i++)
        {
            double cx = plot.Left + plot.Width * IccCurve.X(i);
            double cy = plot.Y + plot.Height * (1 - _points[i]);
            Point m = e.GetPosition(this);
            double d = Math.Sqrt((cx - m.X) * (cx - m.X) + (cy - m.Y) * (cy - m.Y));
            if (d < bestD)
            {
                bestD = d;
                best = i;
            }
        }

        if (best < 0)
            return;

        _drag = best;
        // Capture keeps move events arriving when the cursor leaves the control; OnMouseMove
        // ignores input without capture.
        CaptureMouse();
        Cursor = Cursors.SizeNS;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (_drag < 0 || !IsMouseCaptured)
            return;

        Rect plot = PlotRect();
        if (plot.IsEmpty || plot.Height <= 1)
            return;

        // Maps cursor y to a value from 0 to 1. Example: with plot.Y 14 and height 200, a cursor
        // at y 64 gives 1 - 50/200 = 0.75.
        double raw = 1.0 - (e.GetPosition(this).Y - plot.Y) / plot.Height;
        raw = Math.Clamp(raw, 0, 1);

        // The first point stays within 0 to 0.18 and the last within 0.82 to 1; interior points
        // stay at least 0.012 from both neighbours. Example: neighbours at 0.40 and 0.60 clamp a
        // raw 0.75 to 0.588. If the neighbours are closer than 0.024, hi falls below lo and
        // Math.Max pins the point to lo.
        if (_drag == 0)
            raw = Math.Clamp(raw, 0, 0.18);
        else if (_drag == _points.Length - 1)
            raw = Math.Clamp(raw, 0.82, 1);
        else
        {
            double lo = _points[_drag - 1] + 0.012;
            double hi = _points[_drag + 1] - 0.012;
            raw = Math.Clamp(raw, lo, Math.Max(lo, hi));
        }

        _points[_drag] = raw;
        InvalidateVisual();
        // Raised on every move step, not only when the drag ends.
        PointsChanged?.Invoke();
        e.Handled = true;
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (_drag < 0)
            return;

        _drag = -1;
        ReleaseMouseCapture();
        Cursor = Cursors.Hand;
        InvalidateVisual();
        e.Handled = true;
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        // During a drag the cursor stays SizeNS until the button-up handler resets it.
        if (_drag < 0)
            Cursor = Cursors.Hand;
    }
}
