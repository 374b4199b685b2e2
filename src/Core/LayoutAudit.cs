using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// Text dump of a window's laid-out visual tree, written next to the screenshots.
/// </summary>
public static class LayoutAudit
{
    /// <summary>
    /// Writes captures\layout_{suffix}.txt (characters invalid in a file name become '_'),
    /// replacing any earlier file. Each FrameworkElement gets one line, indented by depth: type,
    /// Name, ActualWidth × ActualHeight, the bounds of its render box in window coordinates
    /// (transforms included; 无法换算 where no 2D transform reaches the window, as inside 3D content),
    /// Visibility, and flags. Flags apply only to elements that are
    /// visible: 裁切 when layout cut the element down below the size it asked for, 越界 when it
    /// reaches outside the window, 零尺寸 when its width or height is under half a pixel. A summary
    /// of the flag counts heads the file. Failures are swallowed, so the capture still runs.
    /// </summary>
    public static void Dump(Window window, string suffix)
    {
        try
        {
            var bounds = new Rect(0, 0, window.ActualWidth, window.ActualHeight);
            var lines = new StringBuilder();
            int count = 0, clipped = 0, outside = 0, empty = 0;

            void Walk(DependencyObject node, int depth)
            {
                if (node is FrameworkElement fe)
                {
                    count++;
                    Rect? box = null;
                    try { box = fe.TransformToAncestor(window).TransformBounds(new Rect(fe.RenderSize)); }
                    catch (Exception) { }
                    var flags = new List<string>();
                    if (fe.IsVisible)
                    {
                        // A layout clip on an element that does not clip itself means its
                        // arranged size is smaller than its desired size.
                        if (!fe.ClipToBounds && LayoutInformation.GetLayoutClip(fe) != null) { flags.Add("裁切"); clipped++; }
                        if (box is Rect b && !b.IsEmpty && !Inside(bounds, b)) { flags.Add("越界"); outside++; }
                        if (fe.ActualWidth < 0.5 || fe.ActualHeight < 0.5) { flags.Add("零尺寸"); empty++; }
                    }
                    string where = box is Rect r && !r.IsEmpty
                        ? string.Create(CultureInfo.InvariantCulture, $"@({r.X:0.#},{r.Y:0.#})-({r.Right:0.#},{r.Bottom:0.#})")
                        : "@(无法换算)";
                    lines.Append(' ', depth * 2)
                        .Append(fe.GetType().Name)
                        .Append(string.IsNullOrEmpty(fe.Name) ? "" : " #" + fe.Name)
                        .Append(string.Create(CultureInfo.InvariantCulture, $" {fe.ActualWidth:0.#}×{fe.ActualHeight:0.#} "))
                        .Append(where).Append(' ').Append(fe.Visibility)
                        .Append(flags.Count > 0 ? " [" + string.Join(",", flags) + "]" : "")
                        .AppendLine();
                    depth++;
                }
                for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
                    Walk(VisualTreeHelper.GetChild(node, i), depth);
            }
            Walk(window, 0);

            var text = new StringBuilder()
                .AppendLine(string.Create(CultureInfo.InvariantCulture, $"布局审计 {window.GetType().Name} “{window.Title}” {DateTime.Now:yyyy-MM-dd HH:mm:ss}"))
                .AppendLine(string.Create(CultureInfo.InvariantCulture, $"窗口 {bounds.Width:0.#}×{bounds.Height:0.#}，元素 {count} 个，裁切 {clipped}，越界 {outside}，可见零尺寸 {empty}"))
                .AppendLine()
                .Append(lines);

            foreach (char c in Path.GetInvalidFileNameChars()) suffix = suffix.Replace(c, '_');
            File.WriteAllText(Path.Combine(AppPaths.Captures, $"layout_{suffix}.txt"), text.ToString(), Encoding.UTF8);
        }
        catch
        {
        }
    }

    /// <summary>Half a pixel of slack absorbs layout rounding at the window's edges.</summary>
    private static bool Inside(Rect window, Rect box) =>
        box.Left >= window.Left - 0.5 && box.Top >= window.Top - 0.5 &&
        box.Right <= window.Right + 0.5 && box.Bottom <= window.Bottom + 0.5;
}
