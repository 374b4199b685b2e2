/*
 * Uses the same reading logic as the dial gauge, but the clamped usage animates a segmented
 * meter's Value over 420 ms with ease-out. _lastUsage and _showTemp carry state between SetReading
 * calls, so the layout changes only when temperature visibility flips and the animation restarts
 * only on meaningful usage changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Controls;

/// <summary>
/// Sports readout with a segmented LED meter.
/// </summary>
public partial class StripGauge : UserControl
{
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(StripGauge),
            new FrameworkPropertyMetadata(Brushes.Cyan));

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    private double _lastUsage = -1;
    private bool _showTemp = true;

    public StripGauge()
    {
        InitializeComponent();
    }

    public void SetReading(string label, string subLabel, double usage, int? tempC,
        string frequency, bool showTemp = true)
    {
        LabelText.Text = label;
        SubLabel.Text = subLabel;

        if (_showTemp != showTemp)
        {
            _showTemp = showTemp;
            TempText.Visibility = showTemp ? Visibility.Visible : Visibility.Collapsed;
            FreqText.HorizontalAlignment = showTemp ? HorizontalAlignment.Right : HorizontalAlignment.Center;
            TempText.Text = "— °C";
        }

        var u = Math.Clamp(usage, 0, 100);
        // Usage must move more than 0.35 points from the last animated value. The -1 start makes
        // the first call always animate, and HoldEnd keeps the meter at the target afterward.
        if (Math.Abs(u - _lastUsage) > 0.35)
        {
            _lastUsage = u;
            var anim = new DoubleAnimation(u, TimeSpan.FromMilliseconds(420))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            };
            Meter.BeginAnimation(LinearMeter.ValueProperty, anim);
        }

        ValueText.Text = u.ToString("0");
        // Null or negative temperatures show a dash; for example, -1 gives "— °C".
        TempText.Text = tempC != null && tempC.Value >= 0 ? $"{tempC.Value} °C" : "— °C";
        FreqText.Text = string.IsNullOrWhiteSpace(frequency) ? "—" : frequency;
    }
}
