using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// A quick-access tile. Its surface carries a soft spectral glow in the accent colour,
/// and a drifting radial light follows the cursor.
/// </summary>
public sealed class FunctionCard : Button
{
    private Border? _glow;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _glow = GetTemplateChild("Glow") as Border;
        if (_glow is null) return;

        // A restrained spectral bloom whose colour follows the accent resource.
        var accent = (TryFindResource("Accent") as SolidColorBrush)?.Color
                     ?? Color.FromRgb(143, 216, 236);
        var brush = new RadialGradientBrush
        {
            RadiusX = 0.68,
            RadiusY = 0.68,
            Center = new Point(0.5, 0.32),
            GradientOrigin = new Point(0.5, 0.32)
        };
        // Alpha falls from 78 to 28 to 0, so the bloom has faded out completely at the brush
        // radius.
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(78, accent.R, accent.G, accent.B), 0.0));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(28, accent.R, accent.G, accent.B), 0.55));
        brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1.0));
        _glow.Background = brush;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        base.OnMouseMove(e);
        // The glow brush exists only when the template has a "Glow" border, so without one mouse
        // moves change nothing.
        if (_glow?.Background is not RadialGradientBrush brush) return;
        if (ActualWidth <= 0 || ActualHeight <= 0) return;

        // Gently drag the light toward the cursor.
        var p = e.GetPosition(this);
        // Clamped to 0.04–0.96 so the light never sits exactly on an edge. A cursor at x=300 on a
        // 250-wide tile gives 1.2, which is clamped to 0.96.
        var cx = Math.Clamp(p.X / ActualWidth, 0.04, 0.96);
        var cy = Math.Clamp(p.Y / ActualHeight, 0.04, 0.96);
        brush.Center = new Point(cx, cy);
        // The origin moves with the centre so the bright spot stays in the middle of the gradient
        // instead of skewing toward one side.
        brush.GradientOrigin = new Point(cx, cy);
    }
}
