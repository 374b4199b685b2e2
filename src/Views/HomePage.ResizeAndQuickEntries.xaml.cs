/*
 * Handles drag-resizing of home-page widget hosts. Mouse moves only record the pointer, and a
 * per-frame render callback applies it: width snaps to quarter-column steps, and height snaps to
 * 4px steps or to a same-row neighbour's bottom edge. Releasing the button, or a cancel that finds
 * it already up, completes the drag. A real change animates to the target geometry, then saves the
 * layouts and rebuilds the widgets; no change or a cancel restores the start state. Shared
 * _resize* fields carry the drag between handlers, _resizeCommitting blocks a second completion,
 * and FinishWidgetResize clears all of it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Obtetec.Controls;
using Obtetec.Core;

namespace Obtetec.Views
{
    public partial class HomePage : UserControl
    {
        /// <summary>
        /// Only the latest position is stored here; layout work runs at most once per render frame
        /// through WidgetResizeFrame, so a burst of move events costs one resize. If the button
        /// reads as released, the drag ends through CancelWidgetResize, which completes rather than
        /// reverts when the button really is up.
        /// </summary>
        private void WidgetResizeMove(object sender, MouseEventArgs e)
        {
            if (_resizeWidgetId == null || _resizeHost == null) return;
            if (e.LeftButton != MouseButtonState.Pressed) { CancelWidgetResize(); return; }
            _resizePendingPoint = e.GetPosition(WidgetStack);
            if (!_resizeFrameHooked)
            {
                _resizeFrameHooked = true;
                CompositionTarget.Rendering += WidgetResizeFrame;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Unhooks itself once the drag state has been cleared elsewhere, so the Rendering handler
        /// does not outlive the drag.
        /// </summary>
        private void WidgetResizeFrame(object? sender, EventArgs e)
        {
            if (_resizeWidgetId == null || _resizeHost == null) { UnhookWidgetResizeFrame(); return; }
            ApplyWidgetResize(_resizePendingPoint);
        }

        /// <summary>
        /// Worked example: stackW 1080 with 3 columns gives unit 360. Start width 348 plus dx 200
        /// is 548; span = round((548+12)/360*4)/4 = round(6.22)/4 = 1.5; snapWidth = 360*1.5-12 =
        /// 528. The 12 offsets the gap between widgets, and 1080 stands in while the stack is
        /// unmeasured.
        /// </summary>
        private void ApplyWidgetResize(Point point)
        {
            if (_resizeWidgetId == null || _resizeHost == null) return;
            double dx = point.X - _resizeStartPoint.X, dy = point.Y - _resizeStartPoint.Y;
            double stackW = WidgetStack.ActualWidth > 0 ? WidgetStack.ActualWidth : 1080;
            double maxWidth = Math.Max(96, stackW - 12);
            int columns = Math.Max(1, _widgetColumns);
            double unit = stackW / columns;
            double width = Math.Clamp(_resizeStartWidth + dx, 96, maxWidth);
            double height = Math.Clamp(_resizeStartHeightPx + dy, 148, 460);
            double span = Math.Clamp(Math.Round((width + 12) / unit * 4) / 4, .5, columns);
            // A span that reaches the full column count takes the whole stack width minus the gap,
            // rather than unit*span.
            double snapWidth = span >= columns ? maxWidth : Math.Max(96, unit * span - 12);
            double snapHeight = SnapWidgetResizeHeight(height);
            _resizeHost.Width = snapWidth;
            _resizeHost.Height = snapHeight;
            if (_widgetRefs.TryGetValue(_resizeWidgetId, out WidgetRefs refs) && refs.Value != null && refs.ValueBaseFontSize > 0)
            {
                // Value text scales with height relative to the height at drag start, limited to
                // 0.82–1.28 times its base size.
                double ratio = Math.Clamp(snapHeight / _resizeBaseHeightPx, 0.82, 1.28);
                refs.Value.FontSize = refs.ValueBaseFontSize * ratio;
            }
            _resizeTargetWidth = snapWidth;
            _resizeTargetHeightPx = snapHeight;
            _resizeTargetWidthColumns = span;
            // Converts the quarter-column span into WidgetUnitsPerColumn units, never below 6
            // units and never beyond the full grid.
            _resizeTargetSpan = Math.Clamp((int)Math.Round(span * WidgetUnitsPerColumn, MidpointRounding.AwayFromZero), 6, columns * WidgetUnitsPerColumn);
            _resizeTargetSize = WidgetSizeForColumns(span, columns);
            _resizeTargetHeight = NearestWidgetHeight(snapHeight);
            SetWidgetResizeBadge(span, snapHeight);
        }

        /// <summary>
        /// Rounds to 4px, e.g. 301 becomes 300. Then, for each other visible host whose top lies
        /// within 3px of this one (same row), a bottom edge within 10px takes that host's height: a
        /// 306px neighbour turns 300 into 306. The last matching host wins, and _resizeSnapped
        /// drives the badge suffix.
        /// </summary>
        private double SnapWidgetResizeHeight(double height)
        {
            _resizeSnapped = false;
            double snapped = Math.Clamp(Math.Round(height / 4) * 4, 148, 460);
            if (_resizeHost == null) return snapped;
            double top = _resizeHost.TransformToAncestor(WidgetStack).Transform(new Point()).Y;
            foreach (Grid other in _widgetHosts)
            {
                if (other == _resizeHost || other.ActualHeight <= 0) continue;
                double otherTop = other.TransformToAncestor(WidgetStack).Transform(new Point()).Y;
                if (Math.Abs(otherTop - top) > 3) continue;
                double bottom = top + snapped;
                double otherBottom = otherTop + other.ActualHeight;
                if (Math.Abs(bottom - otherBottom) <= 10)
                {
                    snapped = Math.Round(other.ActualHeight);
                    _resizeSnapped = true;
                }
            }
            return Math.Clamp(snapped, 148, 460);
        }

        /// <summary>
        /// The flag keeps hook and unhook paired, so repeated calls from several end paths are
        /// harmless.
        /// </summary>
        private void UnhookWidgetResizeFrame()
        {
            if (!_resizeFrameHooked) return;
            _resizeFrameHooked = false;
            CompositionTarget.Rendering -= WidgetResizeFrame;
        }

        private void SetWidgetResizeBadge(double columns, double height)
        {
            if (_resizeBadge?.Child is not TextBlock label) return;
            // Columns show up to two decimals and height as whole pixels, with the extra tag when
            // a neighbour snap applied.
            label.Text = _resizeSnapped ? $"{columns:0.##} 列 · {height:0}px · 贴边" : $"{columns:0.##} 列 · {height:0}px";
        }

        private void WidgetResizeEnd(object sender, MouseButtonEventArgs e)
        {
            if (_resizeWidgetId == null || _resizeCommitting) return;
            e.Handled = true;
            // Applies the final pending point once more, because the last move may not have
            // reached a render frame yet.
            ApplyWidgetResize(_resizePendingPoint);
            UnhookWidgetResizeFrame();
            CompleteWidgetResize();
        }

        private void CompleteWidgetResize()
        {
            if (_resizeWidgetId == null || _resizeCommitting) return;
            _resizeCommitting = true;
            // Targets are copied into locals first, because FinishWidgetResize clears the fields
            // before the animation callback runs.
            string id = _resizeWidgetId;
            double targetColumns = _resizeTargetWidthColumns;
            double targetWidthPx = _resizeTargetWidth;
            double targetHeight = _resizeTargetHeightPx;
            double endWidth = _resizeHost?.Width ?? _resizeStartWidth, endHeight = _resizeHost?.Height ?? _resizeStartHeightPx;
            // Changes of half a pixel or less in both dimensions count as no resize.
            bool resized = Math.Abs(endWidth - _resizeStartWidth) > .5 || Math.Abs(endHeight - _resizeStartHeightPx) > .5;
            UnhookWidgetResizeFrame();
            if (_resizeGrip != null && Mouse.Captured == _resizeGrip) _resizeGrip.ReleaseMouseCapture();
            if (!resized)
            {
                // 没拖过——不触发 Rebuild，只做一次无声的属性回退。
                FinishWidgetResize(true);
                return;
            }
            // 先做几何动画过渡，动画结束后再落盘 + Rebuild。
            AnimateWidgetResize(targetWidthPx, targetHeight, completed: () => CommitWidgetResize(id, targetColumns, targetHeight));
        }

        /// <summary>
        /// Final local values are set before the animations start, so they remain once the
        /// animations are removed. Completion runs exactly once, from the height animation's
        /// Completed or the 280ms fallback timer, whichever comes first, guarded by done. A missing
        /// host invokes the callback immediately.
        /// </summary>
        private void AnimateWidgetResize(double targetWidth, double targetHeight, Action completed)
        {
            var host = _resizeHost;
            if (host == null) { completed(); return; }
            double startWidth = host.Width, startHeight = host.Height;
            host.Width = targetWidth;
            host.Height = targetHeight;
            bool done = false;
            var fallback = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(280) };
            var ease = new QuarticEase { EasingMode = EasingMode.EaseOut };
            var wAnim = new DoubleAnimation(startWidth, targetWidth, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            var hAnim = new DoubleAnimation(startHeight, targetHeight, TimeSpan.FromMilliseconds(170)) { EasingFunction = ease };
            hAnim.Completed += (_, _) => { if (done) return; done = true; fallback.Stop(); completed(); };
            fallback.Tick += (_, _) => { if (done) return; done = true; fallback.Stop(); completed(); };
            fallback.Start();
            host.BeginAnimation(FrameworkElement.WidthProperty, wAnim);
            host.BeginAnimation(FrameworkElement.HeightProperty, hAnim);
        }

        private void CommitWidgetResize(string id, double columns, double heightPx)
        {
            int columnCount = Math.Max(1, _widgetColumns);
            var size = WidgetSizeForColumns(columns, columnCount);
            var height = NearestWidgetHeight(heightPx);
            // Columns are stored clamped to 0.5–4 and height rounded into 148–460 px alongside the
            // derived size and height categories.
            var layout = new HomeWidgetLayout(id, size, height, Math.Clamp(columns, .5, 4), Math.Clamp(Math.Round(heightPx), 148, 460));
            int index = _widgetLayouts.FindIndex(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
            // An id not in the list leaves layouts unchanged, yet they are still saved and
            // rebuilt.
            if (index >= 0) _widgetLayouts[index] = layout;
            // Finishing with false collapses the old host before BuildWidgets replaces it.
            FinishWidgetResize(false);
            HomeWidgets.SaveLayouts(_widgetLayouts);
            BuildWidgets();
        }

        private void CancelWidgetResize()
        {
            if (_resizeWidgetId == null || _resizeCommitting) return;
            // 按鼠标键实时可能抖动到未按下，此时应正常完成而不是硬回退。
            if (Mouse.LeftButton != MouseButtonState.Pressed)
            {
                CompleteWidgetResize();
                return;
            }
            // Set before animating so moves and releases during the revert animation are ignored.
            _resizeCommitting = true;
            UnhookWidgetResizeFrame();
            if (_resizeGrip != null && Mouse.Captured == _resizeGrip) _resizeGrip.ReleaseMouseCapture();
            AnimateWidgetResize(_resizeStartWidth, _resizeStartHeightPx, completed: () => FinishWidgetResize(true));
        }

        /// <summary>
        /// Clearing both animations exposes the local values again, and clearing Width returns the
        /// host to stretch layout. With restoreStartHeight the host gets its start height (or
        /// WidgetHeight of the start category if no pixel height was recorded) and stays visible;
        /// otherwise it takes the target height and is collapsed awaiting rebuild. All drag fields
        /// are reset last, including _resizeCommitting.
        /// </summary>
        private void FinishWidgetResize(bool restoreStartHeight = true)
        {
            var host = _resizeHost;
            var widgetId = _resizeWidgetId;
            if (host != null)
            {
                host.BeginAnimation(FrameworkElement.WidthProperty, null);
                host.BeginAnimation(FrameworkElement.HeightProperty, null);
                host.ClearValue(FrameworkElement.WidthProperty);
                host.Height = restoreStartHeight ? (_resizeStartHeightPx > 0 ? _resizeStartHeightPx : WidgetHeight(_resizeStartHeight)) : _resizeTargetHeightPx;
                host.HorizontalAlignment = HorizontalAlignment.Stretch;
                host.Visibility = restoreStartHeight ? Visibility.Visible : Visibility.Collapsed;
                Panel.SetZIndex(host, 0);
            }
            if (widgetId != null && _widgetRefs.TryGetValue(widgetId, out WidgetRefs refs) && refs.Value != null && refs.ValueBaseFontSize > 0)
                refs.Value.FontSize = refs.ValueBaseFontSize;
            foreach (var other in _widgetHosts) other.Opacity = 1;
            if (_resizeBadge != null) _resizeBadge.Visibility = Visibility.Collapsed;
            if (_resizeGrip != null && Mouse.Captured == _resizeGrip) _resizeGrip.ReleaseMouseCapture();
            UnhookWidgetResizeFrame();
            _resizeWidgetId = null;
            _resizeHost = null;
            _resizeBadge = null;
            _resizeGrip = null;
            _resizeCommitting = false;
        }

        /// <summary>
        /// With gridColumns 3: 1 or 1.5 gives Small, 2 Medium, 2.5 Wide, 3 Large. With gridColumns
        /// 2, 2 columns gives Medium, since Large needs at least 3 grid columns.
        /// </summary>
        private static HomeWidgetSize WidgetSizeForColumns(double columns, int gridColumns)
        {
            if (columns <= 1.01) return HomeWidgetSize.Small;
            if (columns >= Math.Max(1, gridColumns) - .01 && gridColumns >= 3) return HomeWidgetSize.Large;
            if (columns >= 2.5) return HomeWidgetSize.Wide;
            if (columns >= 1.75) return HomeWidgetSize.Medium;
            return HomeWidgetSize.Small;
        }

        /// <summary>
        /// Whole-span variant: with 4 columns, spans 1, 2, 3, 4 map to Small, Medium, Wide, Large;
        /// a full span on a 2-column grid gives Medium.
        /// </summary>
        private static HomeWidgetSize WidgetSizeForSpan(int span, int columns)
        {
            if (columns <= 1 || span <= 1) return HomeWidgetSize.Small;
            if (span >= columns) return columns >= 3 ? HomeWidgetSize.Large : HomeWidgetSize.Medium;
            if (span >= 3) return HomeWidgetSize.Wide;
            return HomeWidgetSize.Medium;
        }

        /// <summary>
        /// Each quick-entry button forwards a fixed page number to _host.GoTo.
        /// </summary>
        private void QuickGpu_Click(object sender, RoutedEventArgs e) => _host.GoTo(2);
        private void QuickOptimize_Click(object sender, RoutedEventArgs e) => _host.GoTo(14);
        private void QuickNv_Click(object sender, RoutedEventArgs e) => _host.GoTo(3);
        private void QuickDlss_Click(object sender, RoutedEventArgs e) => _host.GoTo(4);
        private void QuickRuntime_Click(object sender, RoutedEventArgs e) => _host.GoTo(7);
        private void QuickSystem_Click(object sender, RoutedEventArgs e) => _host.GoTo(1);
        private void QuickBoost_Click(object sender, RoutedEventArgs e) => _host.GoTo(24);
        private void QuickGpuTune_Click(object sender, RoutedEventArgs e) => _host.GoTo(15);
        private void QuickPriority_Click(object sender, RoutedEventArgs e) => _host.GoTo(6);
        private void QuickIcc_Click(object sender, RoutedEventArgs e) => _host.GoTo(10);
        private void QuickPower_Click(object sender, RoutedEventArgs e) => _host.GoTo(5);

        private void Flow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = Flow.ActualWidth, h = Flow.ActualHeight;
            // Skipped before layout, when a zero size would build an empty clip.
            if (w <= 0 || h <= 0) return;
            Flow.Clip = new RectangleGeometry(new Rect(0, 0, w, h), 9, 9);
        }

        private void AuroraFrame_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            double w = AuroraFrame.ActualWidth, h = AuroraFrame.ActualHeight;
            if (w <= 0 || h <= 0) return;
            // Flow stays at least 1094 wide even when the frame is narrower, while the geometry
            // rect follows the frame exactly.
            Flow.Width = Math.Max(1094, w);
            AuroraGeo.Rect = new Rect(0, 0, w, h);
        }
    }
}
