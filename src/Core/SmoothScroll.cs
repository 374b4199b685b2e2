using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// Replaces the ScrollViewer's jump per wheel notch with a short glide: each notch moves a target
/// offset, and every rendered frame moves the offset part of the way there. Counters of that work
/// feed the scroll test's report.
/// </summary>
public static class SmoothScroll
{
    /// <summary>
    /// Time constant of the ease-out: a notch covers 63% of its distance in 75 ms and 95% in
    /// 225 ms, whatever the frame rate.
    /// </summary>
    private const double Tau = 0.075;

    /// <summary>A glide closer than this to its target snaps to it and ends.</summary>
    private const double SnapPx = 0.5;

    private sealed class Glide
    {
        public double Position;
        public double Target;
    }

    private static readonly Dictionary<ScrollViewer, Glide> Active = new();
    private static bool _installed;
    private static bool _hooked;
    private static TimeSpan _lastFrame;

    private static int _wheels;
    private static int _glides;
    private static int _frames;
    private static int _gaps;
    private static double _gapSumMs;
    private static double _gapMaxMs;
    private static int _gapsOver20;
    private static double _workSumMs;
    private static double _workMaxMs;
    private static double _distance;

    /// <summary>
    /// Registers the class handlers once; later calls do nothing. The preview handler serves real
    /// wheel input. The bubbling one catches wheel events raised straight on a ScrollViewer, or
    /// that reach it unhandled, before the ScrollViewer's own jump.
    /// </summary>
    public static void Install()
    {
        if (_installed) return;
        _installed = true;
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewWheel));
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.MouseWheelEvent,
            new MouseWheelEventHandler(OnWheel));
    }

    /// <summary>Zeroes every counter. Glides in progress carry on.</summary>
    public static void ResetPerf()
    {
        _wheels = _glides = _frames = _gaps = _gapsOver20 = 0;
        _gapSumMs = _gapMaxMs = _workSumMs = _workMaxMs = _distance = 0;
    }

    /// <summary>
    /// One line on the work since the last ResetPerf: wheel notches taken, glides started, frames
    /// animated, the gaps between consecutive animated frames, the time each frame's update took,
    /// and the distance moved.
    /// </summary>
    public static string PerfReport()
    {
        double gapAvg = _gaps > 0 ? _gapSumMs / _gaps : 0;
        double workAvg = _frames > 0 ? _workSumMs / _frames : 0;
        return $"平滑滚动：滚轮 {_wheels} 次，动画 {_glides} 段，动画帧 {_frames}，" +
               $"帧间隔 平均={gapAvg:0.0}ms 最大={_gapMaxMs:0.0}ms 超过20ms={_gapsOver20}，" +
               $"单帧计算 平均={workAvg:0.000}ms 最大={_workMaxMs:0.000}ms，累计位移 {_distance:0.0}px";
    }

    /// <summary>
    /// Tunnels from the outermost ScrollViewer down, so this one leaves the event alone when the
    /// pointer is over an inner ScrollViewer that can scroll vertically: that one takes it on its
    /// own turn. It also stays out when the source is not in its visual subtree, as for a popup's
    /// content routed through its owner.
    /// </summary>
    private static void OnPreviewWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer sv) return;
        var node = e.OriginalSource as DependencyObject;
        while (node != null && node != sv)
        {
            if (node is ScrollViewer inner && CanScrollVertically(inner)) return;
            node = node is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(node)
                : LogicalTreeHelper.GetParent(node);
        }
        if (node == sv) Take(sv, e);
    }

    /// <summary>Runs only for events still unhandled, after the elements inside had their turn.</summary>
    private static void OnWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv) Take(sv, e);
    }

    private static bool CanScrollVertically(ScrollViewer sv) =>
        sv.IsEnabled && sv.VerticalScrollBarVisibility != ScrollBarVisibility.Disabled && sv.ScrollableHeight > 0;

    /// <summary>
    /// Moves the target by the notch and marks the event handled. A notch is WheelScrollLines × 40
    /// px, so 120 px with the default 3 lines, or one viewport when Windows is set to scroll a
    /// screen at a time. Viewers that cannot scroll vertically, and those scrolling by item
    /// (CanContentScroll), whose offsets are not pixels, keep the default behaviour.
    /// </summary>
    private static void Take(ScrollViewer sv, MouseWheelEventArgs e)
    {
        if (e.Delta == 0 || sv.CanContentScroll || !CanScrollVertically(sv)) return;
        int lines = SystemParameters.WheelScrollLines;
        double notch = lines > 0 ? lines * 40.0 : sv.ViewportHeight;
        if (!Active.TryGetValue(sv, out var glide))
        {
            // A new glide starts from wherever the viewer is now, e.g. after a scrollbar drag.
            glide = new Glide { Position = sv.VerticalOffset, Target = sv.VerticalOffset };
            Active[sv] = glide;
            _glides++;
        }
        glide.Target = Math.Clamp(glide.Target - e.Delta / 120.0 * notch, 0, sv.ScrollableHeight);
        _wheels++;
        e.Handled = true;
        if (!_hooked)
        {
            _hooked = true;
            _lastFrame = TimeSpan.Zero;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    /// <summary>
    /// Advances every glide by one frame. Rendering can fire more than once per frame, so a
    /// repeated RenderingTime is skipped. The frame handler is removed once no glide is left.
    /// </summary>
    private static void OnRendering(object? sender, EventArgs e)
    {
        var now = e is RenderingEventArgs r ? r.RenderingTime : TimeSpan.Zero;
        if (now == _lastFrame) return;
        // The first frame of a run, or one after a long stall, counts as a 60 Hz frame so the
        // glide never leaps.
        double dt = _lastFrame == TimeSpan.Zero ? 1 / 60.0 : Math.Min((now - _lastFrame).TotalSeconds, 0.05);
        if (_lastFrame != TimeSpan.Zero)
        {
            double gap = (now - _lastFrame).TotalMilliseconds;
            _gaps++;
            _gapSumMs += gap;
            _gapMaxMs = Math.Max(_gapMaxMs, gap);
            if (gap > 20) _gapsOver20++;
        }
        _lastFrame = now;

        var work = Stopwatch.StartNew();
        double k = 1 - Math.Exp(-dt / Tau);
        foreach (var (sv, glide) in Active.ToList())
        {
            // A viewer that left the tree, or whose content shrank, is not driven past its end.
            if (!sv.IsLoaded) { Active.Remove(sv); continue; }
            glide.Target = Math.Min(glide.Target, sv.ScrollableHeight);
            double next = glide.Position + (glide.Target - glide.Position) * k;
            if (Math.Abs(glide.Target - next) < SnapPx)
            {
                next = glide.Target;
                Active.Remove(sv);
            }
            _distance += Math.Abs(next - glide.Position);
            glide.Position = next;
            sv.ScrollToVerticalOffset(next);
        }
        _frames++;
        double ms = work.Elapsed.TotalMilliseconds;
        _workSumMs += ms;
        _workMaxMs = Math.Max(_workMaxMs, ms);

        if (Active.Count == 0)
        {
            CompositionTarget.Rendering -= OnRendering;
            _hooked = false;
        }
    }
}
