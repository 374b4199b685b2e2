using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Obtetec.Controls;

/// <summary>
/// Attached Enabled on a Border clips the border and its content to its own rounded rectangle
/// (the top-left CornerRadius), so images inside no longer poke out of the corners. The clip
/// follows the border's size; switching it off removes the clip.
/// </summary>
public static class RoundClip
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(RoundClip), new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(Border element, bool value) => element.SetValue(EnabledProperty, value);

    public static bool GetEnabled(Border element) => (bool)element.GetValue(EnabledProperty);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Border border) return;
        border.SizeChanged -= OnSizeChanged;
        if (e.NewValue is true)
        {
            border.SizeChanged += OnSizeChanged;
            Update(border);
        }
        else border.Clip = null;
    }

    private static void OnSizeChanged(object sender, SizeChangedEventArgs e) => Update((Border)sender);

    private static void Update(Border border)
    {
        double r = border.CornerRadius.TopLeft;
        border.Clip = new RectangleGeometry(new Rect(0, 0, border.ActualWidth, border.ActualHeight), r, r);
    }
}
