/*
 * Feeds one reading at a time into a HaloDial named Dial and text elements declared in XAML.
 * SetReading sets the labels, animates the dial toward the clamped usage, and formats the usage,
 * temperature and frequency text. The last animated usage and the temperature-visibility flag
 * persist between calls. Because of this, a new animation starts only on a change over 0.35, and
 * the layout changes only when showTemp flips.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Obtetec.Controls;

public partial class HaloGauge : UserControl
{
    public static readonly DependencyProperty AccentProperty = DependencyProperty.Register(
        nameof(Accent), typeof(Brush), typeof(HaloGauge),
        new FrameworkPropertyMetadata(Brushes.Cyan));

    public Brush Accent { get => (Brush)GetValue(AccentProperty); set => SetValue(AccentProperty, value); }

    /// <summary>
    /// -1 lies outside 0–100, so the first reading always differs by at least 1 and always
    /// animates.
    /// </summary>
    private double _lastUsage = -1;
    private bool _showTemp = true;

    public HaloGauge()
    {
        InitializeComponent();
    }

    public void SetReading(string label, string subLabel, double usage, int? tempC, string frequency,
        bool showTemp = true)
    {
        LabelText.Text = label;
        SubLabel.Text = subLabel;

        // When the temperature is hidden, the frequency text is centred in its place.
        if (_showTemp != showTemp)
        {
            _showTemp = showTemp;
            TempText.Visibility = showTemp ? Visibility.Visible : Visibility.Collapsed;
            FreqText.HorizontalAlignment = showTemp
                ? System.Windows.HorizontalAlignment.Right
                : System.Windows.HorizontalAlignment.Center;
            TempText.Text = "— °C";
        }

        double u = Math.Clamp(usage, 0, 100);
        // Going from 42.0 to 42.3 starts no new animation, and the text still shows "42".
        if (Math.Abs(u - _lastUsage) > 0.35)
        {
            _lastUsage = u;
            // With no From value, the animation starts at the dial's current, possibly
            // mid-animation, value; HoldEnd keeps the target after 500 ms.
            var anim = new DoubleAnimation(u, TimeSpan.FromMilliseconds(500))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
                FillBehavior = FillBehavior.HoldEnd,
            };
            Dial.BeginAnimation(HaloDial.ValueProperty, anim);
        }

        ValueText.Text = u.ToString("0");
        // A null or negative temperature fails the pattern and shows the placeholder.
        TempText.Text = tempC is >= 0 ? $"{tempC.Value} °C" : "— °C";
        FreqText.Text = string.IsNullOrWhiteSpace(frequency) ? "—" : frequency;
    }
}
