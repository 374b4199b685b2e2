using System;
using System.Threading.Tasks;
using System.Windows;

namespace Obtetec.Views;

/// <summary>
/// Warning shown before enabling advanced tuning. The dialog only returns the user's
/// choice as its result; the caller acts on it after the dialog has closed.
/// </summary>
public partial class AdvancedTuningWarning : Window
{
    public AdvancedTuningWarning()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Preview support. Renders the dialog to a PNG at twice its size and logs the
    /// accept checkbox and button state before and after ticking the checkbox.
    /// </summary>
    public void CapturePreview(string imagePath, string logPath)
    {
        Show();
        // Render priority runs this after layout, so Root's ActualWidth and ActualHeight are set
        // before sizing the bitmap.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(async () =>
        {
            try
            {
                await Task.Delay(350);
                const double scale = 2.0;
                // Root is 460 wide, giving a 920-pixel-wide bitmap at 192 DPI. Math.Max keeps both
                // sizes at least 1.
                var bmp = new System.Windows.Media.Imaging.RenderTargetBitmap(
                    Math.Max(1, (int)(Root.ActualWidth * scale)),
                    Math.Max(1, (int)(Root.ActualHeight * scale)),
                    96 * scale, 96 * scale, System.Windows.Media.PixelFormats.Pbgra32);
                bmp.Render(Root);
                var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
                enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bmp));
                using (var fs = System.IO.File.Create(imagePath)) enc.Save(fs);

                System.IO.File.WriteAllText(logPath,
                    $"size={Root.ActualWidth:0}x{Root.ActualHeight:0}\r\n" +
                    $"before: checked={AcceptBox.IsChecked} acceptEnabled={AcceptBtn.IsEnabled}\r\n",
                    System.Text.Encoding.UTF8);
                AcceptBox.IsChecked = true;
                await Task.Delay(100);
                System.IO.File.AppendAllText(logPath,
                    $"after: checked={AcceptBox.IsChecked} acceptEnabled={AcceptBtn.IsEnabled}\r\n",
                    System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                // Failures while writing the error are swallowed so that Close in finally still
                // runs.
                try { System.IO.File.AppendAllText(logPath, $"error: {ex}\r\n"); } catch { }
            }
            finally
            {
                Close();
            }
        }));
    }

    private void Border_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is pressed.
        if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            DragMove();
    }

    private void AcceptBox_Changed(object sender, RoutedEventArgs e)
    {
        // The guard covers the handler running before AcceptBtn is connected.
        if (AcceptBtn != null)
            AcceptBtn.IsEnabled = AcceptBox.IsChecked == true;
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // DialogResult becomes true only while the box is ticked.
        if (AcceptBox.IsChecked != true) return;
        // Setting DialogResult closes a window opened with ShowDialog.
        DialogResult = true;
    }

    private void Browse_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
