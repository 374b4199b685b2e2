using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// A side readout of the Ferrari cluster: Value in large type, Sub beneath it at reduced opacity,
/// and, once Progress is set, a 118-wide amber bar filled to Progress percent (clamped 0–100), as
/// the cluster's "Mono" layout draws its own bars. Text takes the inherited Foreground.
/// </summary>
public sealed class LuxuryPod : Control
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(string), typeof(LuxuryPod),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty SubProperty =
        DependencyProperty.Register(nameof(Sub), typeof(string), typeof(LuxuryPod),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));
    /// <summary>NaN (the default) draws no bar, so pods that never get a Progress show text only.</summary>
    public static readonly DependencyProperty ProgressProperty =
        DependencyProperty.Register(nameof(Progress), typeof(double), typeof(LuxuryPod),
            new FrameworkPropertyMetadata(double.NaN, FrameworkPropertyMetadataOptions.AffectsRender));

    private const double BarWidth = 118;
    private static readonly Brush BarTrack = Frozen(Color.FromArgb(0x22, 0xFF, 0xFF, 0xFF));
    private static readonly Brush BarFill = Frozen(Color.FromRgb(0xF3, 0xB6, 0x5C));

    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public string Sub { get => (string)GetValue(SubProperty); set => SetValue(SubProperty, value); }
    public double Progress { get => (double)GetValue(ProgressProperty); set => SetValue(ProgressProperty, value); }

    protected override Size MeasureOverride(Size constraint) => new(BarWidth, 56);

    protected override void OnRender(DrawingContext dc)
    {
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var value = new FormattedText(Value ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.SemiBold, FontStretches.Normal), 20, Foreground, dpi);
        dc.DrawText(value, new Point(0, 0));
        double y = value.Height + 4;
        if (!double.IsNaN(Progress))
        {
            dc.DrawRectangle(BarTrack, null, new Rect(0, y, BarWidth, 4));
            dc.DrawRectangle(BarFill, null, new Rect(0, y, BarWidth * Math.Clamp(Progress, 0, 100) / 100, 4));
            y += 8;
        }
        var sub = new FormattedText(Sub ?? "", CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            new Typeface(FontFamily, FontStyles.Normal, FontWeights.Normal, FontStretches.Normal), 11, Foreground, dpi);
        dc.PushOpacity(0.7);
        dc.DrawText(sub, new Point(0, y));
        dc.Pop();
    }

    private static Brush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
