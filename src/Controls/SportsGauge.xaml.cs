/*
 * Drives one dial gauge from a single call. SetReading writes the label texts, clamps usage to
 * 0–100, animates the dial toward that value and fills the temperature and frequency readouts,
 * showing a dash when data is missing. Two fields carry state between calls: the last animated
 * usage and the current temperature visibility. Because of them, repeated calls redo the layout or
 * restart the animation only when something has changed.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Controls;

/// <summary>
/// Sports-style gauge: dial with numeric usage, temperature and frequency readouts.
/// </summary>
public partial class SportsGauge : UserControl
{
    public static readonly DependencyProperty AccentProperty =
        DependencyProperty.Register(nameof(Accent), typeof(Brush), typeof(SportsGauge),
            new FrameworkPropertyMetadata(Brushes.Cyan));

    public Brush Accent
    {
        get => (Brush)GetValue(AccentProperty);
        set => SetValue(AccentProperty, value);
    }

    /// <summary>
    /// -1 lies outside the clamped range, so the first reading always starts an animation.
    /// </summary>
    private double _lastUsage = -1;
    private bool _showTemp = true;

    public SportsGauge()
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
        // Skips tiny moves: going from 50 to 50.2 keeps the running animation, while the text
        // below still shows the new value.
        if (Math.Abs(u - _lastUsage) > 0.35)
        {
            _lastUsage = u;
            var anim = new DoubleAnimation(u, TimeSpan.FromMilliseconds(420))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            };
            Dial.BeginAnimation(GaugeDial.ValueProperty, anim);
        }

        ValueText.Text = u.ToString("0");
        TempText.Text = tempC != null && tempC.Value >= 0 ? $"{tempC.Value} °C" : "— °C";
        FreqText.Text = string.IsNullOrWhiteSpace(frequency) ? "—" : frequency;
    }

    public void SetAccent(Brush brush) => Accent = brush;
}
