/*
 * Shows two images stacked in Stage, with AfterImage clipped to the region right of a split
 * position, so the raw image shows on the left and the after image on the right. Mouse down, move
 * and up drive a capture-based drag that updates the split fraction. Every change to sources, size
 * or split funnels into UpdateVisual, which recomputes the clips and repositions the divider,
 * handle and labels.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtetec.Controls;

/// <summary>Before/after image comparison stage with a draggable divider.</summary>
public partial class BeforeAfterStage : UserControl
{
    /// <summary>
    /// Changing either source re-runs UpdateVisual, which copies both sources into the images and
    /// redraws the clip.
    /// </summary>
    public static readonly DependencyProperty RawSourceProperty = DependencyProperty.Register(
        nameof(RawSource), typeof(ImageSource), typeof(BeforeAfterStage), new PropertyMetadata(null, OnVisualChanged));

    public static readonly DependencyProperty AfterSourceProperty = DependencyProperty.Register(
        nameof(AfterSource), typeof(ImageSource), typeof(BeforeAfterStage), new PropertyMetadata(null, OnVisualChanged));

    private double _split = 0.5;
    private bool _dragging;

    public BeforeAfterStage()
    {
        InitializeComponent();
        SizeChanged += (_, _) => UpdateVisual();
        MouseLeftButtonDown += OnDown;
        MouseMove += OnMove;
        MouseLeftButtonUp += OnUp;
        // While dragging, mouse capture keeps the drag alive, so leaving the control must not
        // reset the cursor.
        MouseLeave += (_, _) => { if (!_dragging) Cursor = Cursors.Hand; };
    }

    public ImageSource? RawSource
    {
        get => (ImageSource?)GetValue(RawSourceProperty);
        set => SetValue(RawSourceProperty, value);
    }

    public ImageSource? AfterSource
    {
        get => (ImageSource?)GetValue(AfterSourceProperty);
        set => SetValue(AfterSourceProperty, value);
    }

    private static void OnVisualChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((BeforeAfterStage)d).UpdateVisual();

    private void OnDown(object? sender, MouseButtonEventArgs e)
    {
        if (ActualWidth <= 1) return;
        _dragging = true;
        // Capturing the mouse lets OnMove and OnUp keep firing even if the pointer leaves the
        // control mid-drag.
        CaptureMouse();
        Cursor = Cursors.SizeWE;
        MoveTo(e.GetPosition(Stage).X);
        e.Handled = true;
    }

    private void OnMove(object? sender, MouseEventArgs e)
    {
        if (!_dragging) return;
        MoveTo(e.GetPosition(Stage).X);
    }

    private void OnUp(object? sender, MouseButtonEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        ReleaseMouseCapture();
        Cursor = Cursors.Hand;
        e.Handled = true;
    }

    private void MoveTo(double x)
    {
        if (Stage.ActualWidth <= 1) return;
        // The split is stored as a fraction of Stage width, which keeps the divider position
        // proportional across resizes. It is clamped so it never reaches either edge.
        _split = Math.Clamp(x / Stage.ActualWidth, 0.04, 0.96);
        UpdateVisual();
    }

    public string DebugInfo()
    {
        var raw = RawSource as BitmapSource; var aft = AfterSource as BitmapSource;
        var clip = AfterImage?.Clip as RectangleGeometry;
        return $"rawSrc={(raw == null ? "null" : $"{raw.PixelWidth}x{raw.PixelHeight}@{raw.DpiX}")} " +
               $"aftSrc={(aft == null ? "null" : $"{aft.PixelWidth}x{aft.PixelHeight}@{aft.DpiX}")} " +
               $"rawImg={RawImage?.ActualWidth:0.0}x{RawImage?.ActualHeight:0.0} " +
               $"aftImg={AfterImage?.ActualWidth:0.0}x{AfterImage?.ActualHeight:0.0} " +
               $"clip={(clip != null ? $" {clip.Rect.X:0.0} {clip.Rect.Y:0.0} {clip.Rect.Width:0.0} {clip.Rect.Height:0.0}" : "null")} " +
               $"split={_split:0.000}";
    }

    private void UpdateVisual()
    {
        // The named elements may not exist yet when a property callback fires, so the method bails
        // out until they do.
        if (RawImage == null || AfterImage == null) return;
        RawImage.Source = RawSource;
        AfterImage.Source = AfterSource;

        double width = Stage.ActualWidth; double height = Stage.ActualHeight;
        if (width <= 1 || height <= 1) return;

        Stage.Clip = new RectangleGeometry(new Rect(0, 0, width, height), 8, 8);
        double x = Math.Clamp(_split, 0.04, 0.96) * width;
        var dpi = VisualTreeHelper.GetDpi(this);
        // Snaps the divider to a whole device pixel. For example, at 125% scale, x = 133.2 becomes
        // 166.5 device pixels, which rounds to 166, giving x = 132.8 units.
        if (dpi.DpiScaleX > 0)
            x = Math.Round(x * dpi.DpiScaleX) / dpi.DpiScaleX;
        // Raw stays unclipped underneath; only the after image's right part is visible.
        AfterImage.Clip = new RectangleGeometry(new Rect(x, 0, Math.Max(0, width - x), height));

        Divider.Margin = new Thickness(x, 0, 0, 0);
        // Places the handle 15 units left of the divider and 15 above the vertical middle.
        Handle.Margin = new Thickness(x - 15, height / 2 - 15, 0, 0);
        BeforeLabel.Margin = new Thickness(11);
        AfterLabel.Margin = new Thickness(0, 11, 11, 0);
        DragHint.Margin = new Thickness(0, 0, 11, 11);
    }
}
