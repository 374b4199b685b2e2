/*
 * Gives a button a radial glow in the accent colour that fades in while the pointer is over it and
 * follows the cursor. OnApplyTemplate builds one brush per instance on the template's Glow border.
 * ApplyAccent fills its stops, and runs again whenever Core.Theme.Changed fires while the tile is
 * loaded. The mouse handlers animate the border's opacity and move the brush centre.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Controls;

/// <summary>
/// The hover treatment for dashboard tiles. While the pointer is inside a tile a glow in
/// the accent colour eases in beneath it and drifts toward the cursor.
/// </summary>
public sealed class GlowTile : Button
{
    private Border? _glow;
    private RadialGradientBrush? _brush;
    /// <summary>
    /// Tracks the theme subscription so repeated Loaded events add the handler once and Unloaded
    /// removes it only if it was added.
    /// </summary>
    private bool _themeHooked;

    public GlowTile()
    {
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_themeHooked) return;
        Core.Theme.Changed += OnThemeChanged;
        _themeHooked = true;
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_themeHooked) return;
        Core.Theme.Changed -= OnThemeChanged;
        _themeHooked = false;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _glow = GetTemplateChild("Glow") as Border;
        if (_glow is null)
        {
            _brush = null;
            return;
        }

        // The glow is unique to this instance, so its brush can follow the spectrum.
        _brush = new RadialGradientBrush
        {
            RadiusX = 0.78,
            RadiusY = 0.78,
            Center = new Point(0.5, 0.42),
            GradientOrigin = new Point(0.5, 0.42)
        };
        _glow.Background = _brush;
        // The glow starts invisible; only the enter and leave animations change its opacity
        // afterwards.
        _glow.Opacity = 0;
        ApplyAccent();
    }

    private void OnThemeChanged() => ApplyAccent();

    private void ApplyAccent()
    {
        if (_brush is null) return;
        var accent = AccentColor();
        // Stops are rebuilt on the same brush, so a theme change recolours a glow already on
        // screen: alpha 64 at the centre, 26 at 0.52, fully clear at the rim.
        _brush.GradientStops.Clear();
        _brush.GradientStops.Add(new GradientStop(Color.FromArgb(64, accent.R, accent.G, accent.B), 0.0));
        _brush.GradientStops.Add(new GradientStop(Color.FromArgb(26, accent.R, accent.G, accent.B), 0.52));
        _brush.GradientStops.Add(new GradientStop(Color.FromArgb(0, accent.R, accent.G, accent.B), 1.0));
    }

    private Color AccentColor()
    {
        // A Color resource under C.Accent wins over the Accent brush, and a fixed colour covers
        // the case where neither resolves.
        if (TryFindResource("C.Accent") is Color c) return c;
        return (TryFindResource("Accent") as SolidColorBrush)?.Color
               ?? Color.FromRgb(143, 216, 236);
    }

    protected override void OnMouseEnter(MouseEventArgs e)
    {
        base.OnMouseEnter(e);
        if (_glow is null) return;
        // Fades in over 170 ms. BeginAnimation replaces any running fade-out, and with no From
        // value set the fade continues from the current opacity.
        _glow.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(170))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_brush is null || ActualWidth <= 0 || ActualHeight <= 0) return;
        // Drift the light toward the cursor so the tile feels alive under it.
        var point = e.GetPosition(this);
        // The cursor position becomes a fraction of the tile size, kept between 0.04 and 0.96 so
        // the centre stays inside the edges; x=150 on a 300-wide tile gives 0.5.
        var x = Math.Clamp(point.X / ActualWidth, 0.04, 0.96);
        var y = Math.Clamp(point.Y / ActualHeight, 0.04, 0.96);
        _brush.Center = new Point(x, y);
        _brush.GradientOrigin = new Point(x, y);
    }

    protected override void OnMouseLeave(MouseEventArgs e)
    {
        base.OnMouseLeave(e);
        if (_glow is null) return;
        // Fades out over 200 ms, slightly slower than the fade-in.
        _glow.BeginAnimation(OpacityProperty, new DoubleAnimation(0, TimeSpan.FromMilliseconds(200))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        });
    }
}
