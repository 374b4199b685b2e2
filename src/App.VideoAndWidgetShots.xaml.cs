/*
 * Captures screenshots from the App class and then ends the process. Each routine is queued on the
 * dispatcher at Background priority, builds and shows a window, waits for it to settle, renders it
 * to PNG with RenderTargetBitmap and calls Shutdown. RunBgVideo lays out one AmbientBackdrop per
 * ThemeCatalog entry in a three-column grid and saves a numbered frame sequence to a tag-named
 * capture folder. RunWidgetShot saves a single image of the widget picker under the roaming
 * application data folder. On failure RunBgVideo logs the error and exits with code 1, while
 * RunWidgetShot logs it and still exits with 0.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Obtetec.Core;
using Obtetec.Views;

namespace Obtetec;

public partial class App : System.Windows.Application
{
    private void RunBgVideo(string arg)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // The first comma-separated entry is skipped; the rest are options such as light,
                // seconds=, fps=, speed= and tag=, and unrecognised entries are ignored.
                var cfg = arg.Split(',');
                // Dark mode is the default and only an exact, case-insensitive "light" entry turns
                // it off.
                bool dark = !cfg.Skip(1).Any(p => p.Equals("light", StringComparison.OrdinalIgnoreCase));
                double seconds = 10; int fps = 12; double speed = 3; string tag = "run";
                foreach (var p in cfg.Skip(1))
                {
                    // A failed TryParse sets its out value to 0, which the clamp below then lifts
                    // to the minimum, so "seconds=abc" ends up as 2 seconds.
                    if (p.StartsWith("seconds=", StringComparison.OrdinalIgnoreCase)) double.TryParse(p[8..], out seconds);
                    else if (p.StartsWith("fps=", StringComparison.OrdinalIgnoreCase)) int.TryParse(p[4..], out fps);
                    else if (p.StartsWith("speed=", StringComparison.OrdinalIgnoreCase)) double.TryParse(p[6..], out speed);
                    else if (p.StartsWith("tag=", StringComparison.OrdinalIgnoreCase)) tag = p[4..];
                }
                // The limits are 2–30 seconds, 6–24 fps and a motion speed of 0.5–8.
                seconds = Math.Clamp(seconds, 2, 30); fps = Math.Clamp(fps, 6, 24); speed = Math.Clamp(speed, 0.5, 8);

                var win = new Window { Width = 1440, Height = 930, WindowStyle = WindowStyle.None,
                    ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = System.Windows.Media.Brushes.Black,
                    WindowStartupLocation = WindowStartupLocation.Manual, Left = 0, Top = 0 };
                var grid = new System.Windows.Controls.Grid ();
                grid.Background = System.Windows.Media.Brushes.Black;
                for (int r = 0; r < 3; r++) { grid.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) }); grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); }
                var specs = ThemeCatalog.All.ToArray();
                for (int i = 0; i < specs.Length; i++)
                {
                    // Seed(dark) supplies the colours for the chosen mode, and they tint the cell,
                    // its border, the backdrop and the label.
                    var s = specs[i]; var seed = s.Seed(dark);
                    var cell = new System.Windows.Controls.Border { Margin = new Thickness(6), Background = new System.Windows.Media.SolidColorBrush(ThemeSpec.Parse(seed.Chrome)),
                        BorderBrush = new System.Windows.Media.SolidColorBrush(ThemeSpec.Parse(seed.Line)), BorderThickness = new Thickness(1) };
                    var panel = new System.Windows.Controls.Grid ();
                    panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                    panel.RowDefinitions.Add(new System.Windows.Controls.RowDefinition { Height = GridLength.Auto });
                    var bd = new Obtetec.Controls.AmbientBackdrop { ThemeOverride = s.Id, DarkOverride = dark, MotionScale = speed,
                        BaseTopColor = ThemeSpec.Parse(seed.Chrome), BaseBottomColor = ThemeSpec.Parse(seed.Surface),
                        AccentColor = ThemeSpec.Parse(seed.Accent), Accent2Color = ThemeSpec.Parse(seed.Accent2), InkColor = ThemeSpec.Parse(seed.Ink) };
                    panel.Children.Add(bd);
                    var label = new System.Windows.Controls.TextBlock { Text = s.Name + "  /  " + s.EnglishName, Margin = new Thickness(12, 6, 12, 8),
                        FontFamily = new System.Windows.Media.FontFamily("Consolas"), FontSize = 13, Foreground = new System.Windows.Media.SolidColorBrush(ThemeSpec.Parse(seed.Ink)) };
                    System.Windows.Controls.Grid.SetRow(label, 1);
                    panel.Children.Add(label);
                    cell.Child = panel;
                    // Cells fill three per row, so i = 4 lands in row 1, column 1.
                    System.Windows.Controls.Grid.SetRow(cell, i / 3); System.Windows.Controls.Grid.SetColumn(cell, i % 3);
                    grid.Children.Add(cell);
                }
                win.Content = grid;
                win.Show();
                await Task.Delay(2200);   // let every device finish its intro

                string dir = Path.Combine(AppPaths.Captures, "bgvideo_" + tag);
                Directory.CreateDirectory(dir);
                // Old PNGs are removed so a shorter run under the same tag leaves no stale frames
                // from an earlier, longer one.
                foreach (var old in Directory.GetFiles(dir, "*.png")) File.Delete(old);
                // With the defaults this gives 10 × 12 = 120 frames, about 83 ms apart. Rendering
                // and encoding time is added on top of each delay, so the real run lasts longer
                // than seconds.
                int total = (int)Math.Round(seconds * fps);
                // Because fps is clamped to at most 24, the interval never drops below 42 ms, so
                // the 30 ms floor is not reached.
                int interval = Math.Max(30, (int)Math.Round(1000.0 / fps));
                for (int f = 0; f < total; f++)
                {
                    // The bitmap is a fixed 1440×930 at 96 DPI, matching the window size.
                    var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(1440, 930, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    rtb.Render(win);
                    var enc = new System.Windows.Media.Imaging.PngBitmapEncoder { };
                    enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(rtb));
                    // The four-digit zero padding (frame_0000, frame_0001, …) keeps the frames in
                    // order when sorted by name.
                    using (var fs = File.Create(Path.Combine(dir, $"frame_{f:0000}.png"))) enc.Save(fs);
                    await Task.Delay(interval);
                }
                win.Close();
                // The parameterless Shutdown exits with code 0.
                Shutdown();
            }
            catch (Exception e) { Log(e, "bgvideo"); Shutdown(1); }
        }, System.Windows.Threading.DispatcherPriority.Background);
    }

    private void RunWidgetShot()
    {
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                Theme.Apply(true, false);
                var picker = new WidgetPicker(HomeWidgets.LoadLayouts()) { WindowStartupLocation = WindowStartupLocation.Manual, Left = 180, Top = 100 };
                MainWindow = picker;
                picker.Show();
                // The pause lets the picker load and lay out, and UpdateLayout makes sure
                // ActualWidth and ActualHeight are measured before they are read.
                await Task.Delay(650);
                picker.UpdateLayout();
                // Sizes are rounded up so that fractional layout sizes are not cropped.
                int width = (int)Math.Ceiling(picker.ActualWidth);
                int height = (int)Math.Ceiling(picker.ActualHeight);
                // If the picker has no size, no image is written, but the window is still closed
                // and the app still shuts down.
                if (width > 0 && height > 0)
                {
                    var target = new System.Windows.Media.Imaging.RenderTargetBitmap(width, height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                    target.Render(picker);
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                    Directory.CreateDirectory(folder);
                    var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                    encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
                    // The using declaration closes the file at the end of the block, after Save
                    // has written it.
                    using var file = File.Create(Path.Combine(folder, "widget_picker.png"));
                    encoder.Save(file);
                }
                picker.Close();
            }
            catch (Exception e)
            {
                Log(e, "widgetshot");
            }
            // This call sits outside the try, so the exit code is 0 even after a logged failure.
            Shutdown(0);
        }, System.Windows.Threading.DispatcherPriority.Background);
    }
}
