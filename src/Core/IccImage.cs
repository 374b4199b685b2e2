using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Obtetec.Core;

/// <summary>
/// Preview images for the colour page. Apply renders what the monitor would show: the saturation
/// ScreenColor would set (IccDisplay.SaturationScale, same luma weights), then the gamma ramp
/// IccDisplay writes (IccDisplay.BuildRamp). Every bitmap returned is frozen, so it can be made
/// on a worker thread and shown on the UI thread.
/// </summary>
public static class IccImage
{
    /// <summary>
    /// Decodes Assets/Icc/{fileName} from the application's WPF resources at decodeWidth pixels
    /// wide. Null when the resource is missing or unreadable.
    /// </summary>
    public static BitmapSource? LoadResource(string fileName, int decodeWidth)
    {
        try
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.UriSource = new Uri("pack://application:,,,/Assets/Icc/" + fileName, UriKind.Absolute);
            image.DecodePixelWidth = decodeWidth;
            image.CacheOption = BitmapCacheOption.OnLoad;
            image.EndInit();
            image.Freeze();
            return image;
        }
        catch
        {
            return null;
        }
    }

    public static BitmapSource Apply(BitmapSource raw, IccSettings settings)
    {
        var source = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
        int w = source.PixelWidth, h = source.PixelHeight, stride = w * 4;
        var px = new byte[stride * h];
        source.CopyPixels(px, stride, 0);

        var ramp = IccDisplay.BuildRamp(settings);
        double s = IccDisplay.SaturationScale(settings);
        bool saturate = Math.Abs(s - 1d) > 0.005;
        for (int i = 0; i < px.Length; i += 4)
        {
            double b = px[i], g = px[i + 1], r = px[i + 2];
            if (saturate)
            {
                double l = 0.213 * r + 0.715 * g + 0.073 * b;
                r = l + (r - l) * s;
                g = l + (g - l) * s;
                b = l + (b - l) * s;
            }
            px[i + 2] = (byte)(ramp[Channel(r)] >> 8);
            px[i + 1] = (byte)(ramp[256 + Channel(g)] >> 8);
            px[i] = (byte)(ramp[512 + Channel(b)] >> 8);
        }
        var result = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, px, stride);
        result.Freeze();
        return result;
    }

    /// <summary>
    /// source scaled to cover width × height, cut to that size around its centre, then Apply'd.
    /// Null when source is null.
    /// </summary>
    public static BitmapSource? Thumbnail(BitmapSource? source, IccSettings settings, int width, int height)
    {
        if (source == null) return null;
        double scale = Math.Max((double)width / source.PixelWidth, (double)height / source.PixelHeight);
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        int x = Math.Max(0, (scaled.PixelWidth - width) / 2), y = Math.Max(0, (scaled.PixelHeight - height) / 2);
        var crop = new CroppedBitmap(scaled, new Int32Rect(x, y, Math.Min(width, scaled.PixelWidth - x), Math.Min(height, scaled.PixelHeight - y)));
        return Apply(crop, settings);
    }

    private static int Channel(double v) => (int)Math.Round(Math.Clamp(v, 0d, 255d));
}
