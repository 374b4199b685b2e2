using System;
using System.Windows;
using System.Windows.Media.Animation;
using Obtetec.Controls;
namespace Obtetec.Views;

/// <summary>
/// The dashboard landing page with its grid of resizable widgets.
/// </summary>
public partial class HomePage : System.Windows.Controls.UserControl
{
    private sealed class WidgetRefs
    {
        public System.Windows.Controls.TextBlock Value { get; init; } = default!;
        public System.Windows.Controls.TextBlock Detail { get; init; } = default!;
        public System.Windows.Controls.TextBlock Metric1 { get; init; } = default!;
        public System.Windows.Controls.TextBlock Metric2 { get; init; } = default!;
        public System.Windows.Controls.TextBlock Metric3 { get; init; } = default!;
        public System.Windows.Shapes.Polyline Spark { get; init; } = default!;
        public System.Windows.Controls.ProgressBar Bar { get; init; } = default!;
        public System.Windows.Controls.ProgressBar Bar2 { get; init; } = default!;
        public System.Windows.Controls.ProgressBar Bar3 { get; init; } = default!;
        public IGaugeCluster Cluster { get; init; } = default!;
        public double ValueBaseFontSize { get; init; }
    }

    /// <summary>
    /// NaN fails both comparisons and comes back unchanged; 1.3 gives 1 and -0.2 gives 0.
    /// </summary>
    internal static double Clamp01(double x) => x < 0 ? 0 : x > 1 ? 1 : x;

    internal static DoubleAnimationUsingKeyFrames BuildKeyFrames(double durationMs, params (double ms, double to, IEasingFunction? easing)[] frames)
    {
        var a = new DoubleAnimationUsingKeyFrames { Duration = TimeSpan.FromMilliseconds(durationMs) };
        foreach (var f in frames)
        {
            // Each frame's ms is measured from the start of the animation, not from the previous
            // frame.
            var kt = KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(f.ms));
            // A null easing gives a linear key frame, so frames can mix straight segments with
            // eased ones.
            a.KeyFrames.Add(f.easing != null ? new EasingDoubleKeyFrame(f.to, kt, f.easing) : new LinearDoubleKeyFrame(f.to, kt));
        }
        return a;
    }

    /// <summary>
    /// Starts <paramref name="animation"/> on <paramref name="target"/>'s property after
    /// <paramref name="beginMs"/>, once or (<paramref name="forever"/> true) repeating,
    /// holding its end value when done.
    /// </summary>
    internal static void SetAnimation(DependencyObject target, DependencyProperty property, DoubleAnimationUsingKeyFrames animation, bool forever = false, double beginMs = 0)
    {
        animation.BeginTime = TimeSpan.FromMilliseconds(beginMs);
        animation.RepeatBehavior = forever ? RepeatBehavior.Forever : new RepeatBehavior(1);
        // HoldEnd keeps the last key frame's value after the run ends.
        animation.FillBehavior = FillBehavior.HoldEnd;
        // A target that is neither a UIElement nor an Animatable gets no animation, and no error
        // is raised.
        if (target is UIElement ui) ui.BeginAnimation(property, animation);
        else if (target is Animatable anim) anim.BeginAnimation(property, animation);
    }

    /// <summary>Ease-in-out cubic -- gentle in/out on a 0..1 value.</summary>
    internal static double EaseInOutCubic(double x) => x < 0.5 ? 4 * x * x * x : 1 - Math.Pow(-2 * x + 2, 3) / 2;

    /// <summary>EaseInOutCubic on the value clamped to 0..1, so inputs past either end hold at 0 or 1.</summary>
    internal static double Ease01(double x) => EaseInOutCubic(Clamp01(x));

    /// <summary>Smoothstep on the value clamped to 0..1: x*x*(3-2x), flat at both ends.</summary>
    internal static double Smooth01(double x)
    {
        x = Clamp01(x);
        return x * x * (3 - 2 * x);
    }
}
