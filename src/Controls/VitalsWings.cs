/*
 * Draws decorative side art and small text readouts around a wide panel, in a style picked by a
 * lowercase mode string: orbit, telemetry, rule or veil. SetAmbient formats system figures into
 * cached strings, and only the telemetry style draws them. Mode and SetAmbient both request a
 * redraw, and OnRender hands each frame to one drawing method for the current mode. Every brush
 * and pen is built again on each render from a resource colour looked up by key, with an alpha
 * applied, and is then frozen. Nothing is drawn below 720 by 120, or when the mode is empty or
 * unrecognised.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using Obtetec.Core;

namespace Obtetec.Controls;

/// <summary>Sculpted Aurora ambience behind the Home telemetry. It draws the style chosen by Mode and overlaps the telemetry panel cleanly.</summary>
public sealed class VitalsWings : FrameworkElement
{
    /// <summary>
    /// Empty means off: OnRender draws nothing until Mode is given a known style.
    /// </summary>
    private string _mode = "";
    /// <summary>
    /// Readouts drawn by the telemetry style; SetAmbient overwrites all six of them.
    /// </summary>
    private string _cpu = "9800X3D"; private string _threads = "16"; private string _memory = "32 GB";
    private string _processes = "214"; private string _net = "0.0"; private string _uptime = "00:00";
    /// <summary>
    /// Both faces name a fallback family; DisplayFace is the light weight used for the two large
    /// readouts.
    /// </summary>
    private static readonly Typeface MonoFace = new(new FontFamily("Cascadia Mono, Consolas"), FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
    private static readonly Typeface DisplayFace = new(new FontFamily("Cascadia Mono, Consolas"), FontStyles.Normal, FontWeights.Light, FontStretches.Normal);

    public string Mode
    {
        get => _mode;
        set
        {
            // Normalised so " Orbit " and "orbit" pick the same style; null becomes empty, which
            // turns drawing off.
            var next = (value ?? "").Trim().ToLowerInvariant();
            // Skips the redraw when the normalised value is unchanged.
            if (_mode == next) return;
            _mode = next;
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Formats every figure once here, so OnRender only has to draw ready strings.
    /// </summary>
    public void SetAmbient(string cpuName, int threads, int memoryGb, int processes,
        double netMbps, TimeSpan uptime)
    {
        _cpu = ShortCpu(cpuName);
        _threads = threads.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Zero or negative memory shows a dash; otherwise RoundCapacity tidies the figure, so 31
        // shows as 32 GB.
        _memory = memoryGb > 0 ? RoundCapacity(memoryGb) + " GB" : "—";
        _processes = processes > 0 ? processes.ToString(System.Globalization.CultureInfo.InvariantCulture) : "—";
        // Rates at or below 0.05 show as 0.0 instead of a tiny fraction.
        _net = netMbps > 0.05 ? netMbps.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) : "0.0";
        // From one hour up the form is hours:minutes, so 26 h 5 min gives 26:05; below an hour it
        // is minutes:seconds.
        _uptime = uptime.TotalHours >= 1
            ? $"{(int)uptime.TotalHours:00}:{uptime.Minutes:00}"
            : $"{uptime.Minutes:00}:{uptime.Seconds:00}";
        // With no mode nothing would be drawn, so the redraw is skipped; the new strings appear
        // once Mode is set.
        if (!string.IsNullOrEmpty(_mode)) InvalidateVisual();
    }

    /// <summary>
    /// Keeps the first whole word made of four digits plus trailing uppercase letters or digits, so
    /// "Model 1234K Chip" yields "1234K". With no match it keeps the trimmed full name, and blank
    /// input gives "CPU".
    /// </summary>
    private static string ShortCpu(string name)
    {
        if (string.IsNullOrWhiteSpace(name)) return "CPU";
        var m = Regex.Match(name, @"\b\d{4}[A-Z0-9]*\b");
        return m.Success ? m.Value : name.Trim();
    }

    /// <summary>
    /// Below 24 the value is kept as it is. From 24 up it rounds to the nearest multiple of 8: 31
    /// gives 32 and 44 gives 48. Math.Round sends midpoints to even, so 36 (4.5) gives 32.
    /// </summary>
    private static int RoundCapacity(int gb) => gb < 24 ? gb : (int)Math.Round(gb / 8.0) * 8;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var w = ActualWidth;
        var h = ActualHeight;
        // A surface that is too small, or an empty mode, draws nothing; an unrecognised mode falls
        // through the switch and also draws nothing.
        if (w < 720 || h < 120 || string.IsNullOrEmpty(_mode)) return;

        switch (_mode)
        {
            case "orbit": DrawOrbit(dc, w, h); break;
            case "telemetry": DrawTelemetry(dc, w, h); break;
            case "rule": DrawRule(dc, w, h); break;
            case "veil": DrawVeil(dc, w, h); break;
        }
    }

    private void DrawOrbit(DrawingContext dc, double w, double h)
    {
        var cx = w / 2.0;
        var cy = h * 0.50;

        // Concentric orbital rings behind the telemetry.
        for (var i = 0; i < 3; i++)
        {
            // Each ring adds 4.6% of the width and 5.2% of the height to its radii, so at 1000 px
            // wide the horizontal radii are 370, 416 and 462.
            var rx = w * (0.370 + i * 0.046); var ry = h * (0.380 + i * 0.052);
            // Rings 0 and 1 are solid at alpha 46 and 38; ring 2 is dashed at alpha 30.
            var pen = i == 2 ? DashedPen("Accent", 30, .9) : Pen("Accent", (byte)(46 - i * 8), .9);
            dc.DrawEllipse(null, pen, new Point(cx, cy), rx, ry);
        }

        // A short orbital sweep overlaps the telemetry panel's outer edge.
        var arc = Pen("Accent", 88, .9);
        // These are exactly the outer ring's radii (0.370 + 2 × 0.046 and 0.380 + 2 × 0.052), so
        // every tick starts on that ring.
        var arcX = w * 0.462; var arcY = h * 0.484;
        // Twelve angles in groups of three, spread around the left (158–202°) and right (338–22°)
        // sides; y grows downward, so a positive sine lies below the centre.
        foreach (var a in new[] { 158d, 166, 174, 186, 194, 202, 338, 346, 354, 6, 14, 22 })
        {
            var rad = a * Math.PI / 180.0;
            var p1 = new Point(cx + arcX * Math.Cos(rad), cy + arcY * Math.Sin(rad));
            // Each tick runs 7 px outward from the ring along its own angle.
            var p2 = new Point(cx + (arcX + 7) * Math.Cos(rad), cy + (arcY + 7) * Math.Sin(rad));
            dc.DrawLine(arc, p1, p2);
        }

        // DrawText localises both labels; the right one is right-aligned so that it ends 18 px
        // from the edge.
        DrawText(dc, "AURORA BUS  ·  01", new Point(18, h - 17), 7.2, Brush("Accent", 114), false);
        DrawText(dc, "TELEMETRY  ·  LIVE", new Point(w - 18, h - 17), 7.2, Brush("InkSoft", 114, Colors.Gray), true);
    }

    private void DrawTelemetry(DrawingContext dc, double w, double h)
    {
        // The vertical rules span the middle 48% of the height, 24 px in from each side; text
        // offsets below are measured from mid-height v.
        var v = h * 0.50;
        var top = h * 0.26; var bottom = h * 0.74;
        var rule = Pen("Accent", 70, 1);
        dc.DrawLine(rule, new Point(24, top), new Point(24, bottom));
        dc.DrawLine(rule, new Point(w - 24, top), new Point(w - 24, bottom));

        // Left column, top to bottom: label, large CPU model, then threads and memory.
        DrawText(dc, "PLATFORM", new Point(34, v - 37), 7.4, Brush("Accent", 168), false);
        DrawText(dc, _cpu, new Point(34, v - 27), 18, Brush("Ink", 232), false, DisplayFace);
        DrawText(dc, _threads + " THREADS  ·  " + _memory, new Point(34, v + 2), 8.0, Brush("InkSoft", 168, Colors.Gray), false);

        // The right column mirrors the left, right-aligned: uptime, then process count and network
        // rate.
        DrawText(dc, "SESSION", new Point(w - 34, v - 37), 7.4, Brush("Accent", 168), true);
        DrawText(dc, _uptime, new Point(w - 34, v - 27), 18, Brush("Ink", 232), true, DisplayFace);
        DrawText(dc, _processes + " PROC  ·  " + _net + " MB/s", new Point(w - 34, v + 2), 8.0, Brush("InkSoft", 168, Colors.Gray), true);
        // Small dot under the right column; the LIVE label is right-aligned to end 8 px left of
        // the dot's centre.
        dc.DrawEllipse(Brush("Accent", 170), null, new Point(w - 34, v + 20), 2.0, 2.0);
        DrawText(dc, "LIVE", new Point(w - 42, v + 14), 6.8, Brush("InkSoft", 112, Colors.Gray), true);
    }

    private void DrawRule(DrawingContext dc, double w, double h)
    {
        var y = h * 0.51;
        // r is half of the gap left open in the middle, capped by the height. With w 1000 and h
        // 200, min(275, 304) = 275, so the left arm ends at 217 and the right arm starts at 783.
        var r = Math.Min(w * 0.275, h * 1.52);
        var leftEnd = w / 2.0 - r - 8; var rightStart = w / 2.0 + r + 8;
        // If the gap leaves 40 px or less on either side, nothing is drawn at all.
        if (leftEnd <= 40 || rightStart >= w - 40) return;

        var line = Pen("Accent", 34, .8);
        dc.DrawLine(line, new Point(10, y), new Point(w - 10, y));
        var lower = Pen("Accent", 18, .7);
        dc.DrawLine(lower, new Point(10, y + 7), new Point(w - 10, y + 7));

        var arm = Pen("Accent", 102, 1); var tick = Pen("Accent", 116, .8);
        dc.DrawLine(arm, new Point(16, y), new Point(leftEnd, y));
        dc.DrawLine(arm, new Point(rightStart, y), new Point(w - 16, y));

        var i = 0;
        // A tick every 10 px. Every fifth tick is 10 long, the other even ones 5 and the odd ones
        // 3, each drawn 65% above the line and 35% below.
        for (var x = 26.0; x < leftEnd; x += 10, i++)
        {
            var maj = i % 5 == 0; var mid = i % 2 == 0;
            var len = maj ? 10 : mid ? 5 : 3;
            dc.DrawLine(tick, new Point(x, y - len * .65), new Point(x, y + len * .35));
        }

        // The count restarts so the right run also begins with a major tick.
        i = 0;
        for (var x = rightStart + 10; x < w - 20; x += 10, i++)
        {
            var maj = i % 5 == 0; var mid = i % 2 == 0;
            var len = maj ? 10 : mid ? 5 : 3;
            dc.DrawLine(tick, new Point(x, y - len * .65), new Point(x, y + len * .35));
        }

        // Deliberate marks at the telemetry panel boundaries.
        var edge = Pen("Accent", 128, 1);
        dc.DrawLine(edge, new Point(18, y - 6), new Point(18, y + 6));
        dc.DrawLine(edge, new Point(w - 18, y - 6), new Point(w - 18, y + 6));
        DrawDiamond(dc, new Point(18, y), 3.4, Brush("Accent", 160));
        DrawDiamond(dc, new Point(w - 18, y), 3.4, Brush("Accent", 160));

        DrawText(dc, "SYS  ·  01", new Point(18, y - 24), 7.4, Brush("Accent", 154), false);
        DrawText(dc, "LIVE  ·  02", new Point(w - 18, y - 24), 7.4, Brush("Accent", 154), true);
        DrawText(dc, "READ-ONLY TELEMETRY", new Point(18, y + 15), 6.8, Brush("InkSoft", 120, Colors.Gray), false);
        DrawText(dc, "AURORA CROWN / 2S", new Point(w - 18, y + 15), 6.8, Brush("InkSoft", 120, Colors.Gray), true);
    }

    private void DrawVeil(DrawingContext dc, double w, double h)
    {
        // Each curtain is 21% of the width but never more than 225 px; at the 720 px minimum that
        // is 151.2.
        var veilWidth = Math.Min(w * 0.21, 225);
        DrawVeilSide(dc, new Rect(0, 0, veilWidth, h), true);
        DrawVeilSide(dc, new Rect(w - veilWidth, 0, veilWidth, h), false);
    }

    private void DrawVeilSide(DrawingContext dc, Rect rect, bool left)
    {
        // Falls back to white when Accent is missing or is not a solid brush.
        var accent = (TryFindResource("Accent") as SolidColorBrush)?.Color ?? System.Windows.Media.Colors.White;
        // The glow is centred on the outer edge, at relative x 0 on the left and 1 on the right.
        var gradient = new RadialGradientBrush
        {
            Center = new Point(left ? 0 : 1, 0.50),
            GradientOrigin = new Point(left ? 0 : 1, 0.50),
            RadiusX = 0.96,
            RadiusY = 0.90
        };
        // Alpha falls from 25 at the edge to 8 at 55% of the radius, then to fully transparent.
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(25, accent.R, accent.G, accent.B), 0));
        gradient.GradientStops.Add(new GradientStop(Color.FromArgb(8, accent.R, accent.G, accent.B), 0.55));
        gradient.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
        gradient.Freeze();
        dc.DrawRectangle(gradient, null, rect);

        for (var i = 0; i < 3; i++)
        {
            // Three slanted bands. Band i starts at 10%, 32% and 54% of the width and is 26%, 21%
            // and 16% wide. Its bottom edge sits 16% of the width closer to the outer side.
            var outerStart = rect.Width * (0.10 + i * 0.22);
            var innerStart = outerStart - rect.Width * 0.16;
            var thickness = rect.Width * (0.26 - i * 0.05);
            // Reflecting across the rect maps a band [s, s+t] to [W−s−t, W−s], which flips the
            // slant toward the right edge.
            if (!left)
            {
                // A mirrored curtain, not a duplicate of the left form.
                outerStart = rect.Width - outerStart - thickness;
                innerStart = rect.Width - innerStart - thickness;
            }
            var geometry = new StreamGeometry();
            using (var g = geometry.Open())
            {
                // Closed, filled quad from the top edge at 10% of the height to the bottom edge at
                // 90%.
                g.BeginFigure(new Point(rect.Left + outerStart, rect.Top + rect.Height * 0.10), true, true);
                g.LineTo(new Point(rect.Left + outerStart + thickness, rect.Top + rect.Height * 0.10), true, false);
                g.LineTo(new Point(rect.Left + innerStart + thickness, rect.Top + rect.Height * 0.9), true, false);
                g.LineTo(new Point(rect.Left + innerStart, rect.Top + rect.Height * 0.9), true, false);
            }
            geometry.Freeze();
            var sheen = new LinearGradientBrush
            {
                StartPoint = new Point(0, 0),
                EndPoint = new Point(0, 1)
            };
            sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 0));
            // The sheen peaks at 42% of the height, and each later band is a little stronger:
            // alpha 16, 21, 26.
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(16 + i * 5), accent.R, accent.G, accent.B), .42));
            sheen.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(6 + i * 3), accent.R, accent.G, accent.B), .68));
            sheen.GradientStops.Add(new GradientStop(Colors.Transparent, 1));
            sheen.Freeze();
            dc.DrawGeometry(sheen, null, geometry);
        }
    }

    /// <summary>
    /// Takes the colour from the resource key, else the fallback, else white. It keeps only the
    /// RGB, applies the given alpha and freezes the brush so it is read-only.
    /// </summary>
    private Brush Brush(string key, byte alpha, Color? fallback = null)
    {
        var source = TryFindResource(key) as SolidColorBrush;
        var color = source?.Color ?? fallback ?? Colors.White;
        var b = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        b.Freeze();
        return b;
    }

    /// <summary>
    /// The optional fallback colour is passed through to Brush.
    /// </summary>
    private Pen Pen(string key, byte alpha, double thickness, Color? fallback = null)
    {
        var p = new Pen(Brush(key, alpha, fallback), thickness);
        p.Freeze();
        return p;
    }

    private Pen DashedPen(string key, byte alpha, double thickness)
    {
        // WPF dash lengths are multiples of the pen thickness: 2 on, 5 off.
        var p = new Pen(Brush(key, alpha), thickness) { DashStyle = new DashStyle(new[] { 2.0, 5.0 }, 0) };
        p.Freeze();
        return p;
    }

    private void DrawText(DrawingContext dc, string text, Point point, double size,
        Brush brush, bool rightAligned = false, Typeface? face = null)
    {
        // Every drawn string, readouts included, goes through Localization.T first.
        text = Localization.T(text);
        // Invariant culture and left-to-right flow whatever the UI language; PixelsPerDip matches
        // the text to the current DPI.
        var ft = new FormattedText(text, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, face ?? MonoFace, size, brush,
            VisualTreeHelper.GetDpi(this).PixelsPerDip);
        // Moving the origin left by the measured width makes the given point the text's right
        // edge.
        if (rightAligned) point.X -= ft.Width;
        dc.DrawText(ft, point);
    }

    /// <summary>
    /// A square turned 45°, with corners at radius distance above, right of, below and left of the
    /// centre.
    /// </summary>
    private static void DrawDiamond(DrawingContext dc, Point center, double radius, Brush brush)
    {
        var g = new StreamGeometry();
        using (var sg = g.Open())
        {
            sg.BeginFigure(new Point(center.X, center.Y - radius), true, true);
            sg.LineTo(new Point(center.X + radius, center.Y), true, false);
            sg.LineTo(new Point(center.X, center.Y + radius), true, false);
            sg.LineTo(new Point(center.X - radius, center.Y), true, false);
        }
        g.Freeze();
        dc.DrawGeometry(brush, null, g);
    }
}
