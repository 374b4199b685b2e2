/*
 * Runs the home page's widget editing: applying presets, opening the widget picker, switching edit
 * mode, removing widgets, and drawing the per-widget overlay used to reorder and resize widgets.
 * The partial class's fields hold the shared state: `_widgetLayouts` is the ordered layout list,
 * `_widgetHosts` the on-screen hosts, and the `_drag*` and `_resize*` fields track an in-progress
 * gesture. Reordering is a press-and-hold: `BeginWidgetDragHold` captures the mouse and arms a 240
 * ms timer, `StartWidgetDrag` activates the drag, `UpdateWidgetDrag` moves a drop marker, and
 * release runs `CompleteWidgetDrag`, which moves the entry and clears the visuals. Resizing starts
 * at the grip with `BeginWidgetResize`, and a hold is refused while `_resizeWidgetId` is set.
 */
namespace Obtetec.Views;

using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using Obtetec.Core;

public partial class HomePage : System.Windows.Controls.UserControl
{
    /// <summary>
    /// Hint text shown whenever edit mode is switched on and again after a drag finishes while
    /// still in edit mode.
    /// </summary>
    private const string WidgetEditDefaultHint = "长按拖动排序 · 右下角自由缩放 · 边缘自动吸附";

    /// <summary>
    /// Maps a widget id to a short two-part caption. The string switch is case-sensitive, unlike
    /// the `OrdinalIgnoreCase` id comparisons used elsewhere. Any unlisted id gets the generic
    /// fallback caption.
    /// </summary>
    private static string WidgetEntryLabel(string id)
    {
        return id switch
        {
            "gpu-tune" => "频率 · 风扇",
            "system-tune" => "六项工具",
            "power-plan" => "平衡 · 高性能",
            "network-repair" => "DNS · 代理",
            "icc-color" => "加载 · 回退",
            "dlss-model" => "预设 · 模型",
            "nvidia-settings" => "低延迟 · 同步",
            "priority-scheduler" => "优先级 · 核心",
            "virt-repair" => "Hyper-V · WSL",
            "companion" => "手机 · 桌面",
            "deep-boost" => "电源 · 调度",
            "backup-restore" => "还原点 · 快照",
            "startup-manager" => "自启 · 延迟",
            "runtime-env" => "运行库 · 组件",
            "crash-report" => "事件 · 转储",
            "performance-profile" => "基线 · 历史",
            "appearance" => "主题 · 强调色",
            "app-settings" => "启动 · 通知",
            "quick-optimize" => "预检 · 撤销",
            "toolbox" => "基准 · 监测",
            "aurkyn" => "引擎 · 实验",
            "backup-point" => "创建 · 回滚",
            "fan-curve" => "转速 · 曲线",
            "driver-status" => "版本 · 延迟",
            "benchmark" => "基线 · 对比",
            "monitor-health" => "刷新 · HDR",
            "latency-check" => "输入 · 队列",
            _ => "查看详情",
        };
    }

    /// <summary>
    /// Ids listed here get a dedicated name. Every other id falls through to `WidgetEntryLabel`
    /// with " →" appended, so "fan-curve" yields its entry caption plus the arrow, and an unknown
    /// id yields the fallback caption plus the arrow.
    /// </summary>
    private static string WidgetOpenLabel(string id)
    {
        return id switch
        {
            "fps-live" => "帧率监测",
            "live-guard" => "直播守护",
            "perf-snapshot" => "性能快照",
            "frame-ecg" => "帧时间回放",
            "system-vitals" => "系统概览",
            "optimize" => "预检方案",
            "game-library" => "游戏档案",
            "stutter-box" => "卡顿归因",
            "quick-dock" => "快捷入口",
            _ => WidgetEntryLabel(id) + " →",
        };
    }

    private void WidgetPreset_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The preset button only toggles the popup; the preset itself is applied by
        // `WidgetPresetApply_Click`.
        WidgetPresetPopup.IsOpen = !WidgetPresetPopup.IsOpen;
    }

    private void WidgetPresetApply_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Each preset button carries its preset id in `Tag`; a click from any other sender, or
        // with a non-string `Tag`, is ignored.
        if (sender is not Button button || button.Tag is not string presetId)
        {
            return;
        }

        HomeWidgetPreset preset = HomeWidgets.FindPreset(presetId);
        // An unknown preset id leaves the current layout untouched.
        if (preset == null)
        {
            return;
        }

        // The preset replaces the whole layout list. Each entry keeps its id, size and height, and
        // the last two constructor arguments are passed as 0.
        _widgetLayouts = preset.Layouts
            .Select(x => new HomeWidgetLayout(x.Id, x.Size, x.Height, 0, 0))
            .ToList();
        // The list is saved before rebuilding, so the stored layout matches what is drawn.
        HomeWidgets.SaveLayouts(_widgetLayouts);
        WidgetPresetPopup.IsOpen = false;
        BuildWidgets();
        // Outside edit mode the hint is collapsed, so its text is only updated while editing.
        if (_widgetEditMode)
        {
            WidgetEditHint.Text = "已应用「" + preset.Title + "」· 长按拖动，右下角自由缩放";
        }
    }

    private void WidgetEdit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // With no widgets and edit mode off, the button opens the picker instead of entering an
        // empty edit mode.
        if (_widgetLayouts.Count == 0 && !_widgetEditMode)
        {
            OpenWidgetPicker();
            return;
        }

        SetWidgetEditMode(!_widgetEditMode);
    }

    private void WidgetAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenWidgetPicker();
    }

    private void WidgetEmptyAdd_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OpenWidgetPicker();
    }

    private void OpenWidgetPicker()
    {
        // The picker starts from the current layouts. Only a confirmed dialog saves its
        // `SelectedLayouts` and rebuilds; cancelling changes nothing.
        var picker = new WidgetPicker(_widgetLayouts)
        {
            Owner = Window.GetWindow(this),
            WindowStartupLocation = WindowStartupLocation.CenterOwner
        };
        if (picker.ShowDialog() == true)
        {
            HomeWidgets.SaveLayouts(picker.SelectedLayouts);
            BuildWidgets();
        }
    }

    private void SetWidgetEditMode(bool on)
    {
        _widgetEditMode = on;
        WidgetEditButton.Content = on ? "完成" : "自定义 +";
        WidgetAddButton.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        WidgetEditHint.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The hint text is reset only when turning on; when turning off the hint is collapsed
        // anyway.
        if (on)
        {
            WidgetEditHint.Text = WidgetEditDefaultHint;
        }

        // Both calls run so the widgets are laid out again with or without the edit overlay. A
        // removal and a completed move run the same pair.
        RebuildWidgetLayout();
        RefreshWidgetsLive(true);
    }

    /// <summary>
    /// Public entry point that switches edit mode on without a button click.
    /// </summary>
    public void EnterWidgetEditForTest()
    {
        SetWidgetEditMode(true);
    }

    private void RemoveWidget(string id)
    {
        // Removal matches ids case-insensitively and removes every matching entry. If nothing
        // matched, nothing is saved or rebuilt.
        if (_widgetLayouts.RemoveAll(x => string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase)) == 0)
        {
            return;
        }

        HomeWidgets.SaveLayouts(_widgetLayouts);
        // Once the last widget is gone, edit mode is left by setting the fields directly rather
        // than through `SetWidgetEditMode`, so the rebuild below runs only once.
        if (_widgetLayouts.Count == 0)
        {
            _widgetEditMode = false;
            WidgetEditButton.Content = "自定义 +";
            WidgetAddButton.Visibility = Visibility.Collapsed;
            WidgetEditHint.Visibility = Visibility.Collapsed;
        }

        RebuildWidgetLayout();
        RefreshWidgetsLive(true);
    }

    /// <summary>
    /// Builds the overlay laid over a widget host in edit mode. It sits at z-index 30 with a faint
    /// translucent fill. Layers, bottom to top: a dashed accent outline, a full-size drag surface,
    /// a top-centre handle, a remove button at top-left, a size badge at bottom-left (hidden until
    /// a resize starts), and a resize grip at bottom-right. Purely decorative layers have
    /// `IsHitTestVisible` off, so presses over them reach the drag surface.
    /// </summary>
    private Grid BuildWidgetEditChrome(HomeWidgetDefinition def, HomeWidgetLayout layout, Grid host)
    {
        var chrome = new Grid
        {
            Background = new SolidColorBrush(Color.FromArgb(10, 0, 0, 0))
        };
        Panel.SetZIndex(chrome, 30);

        var outline = new Rectangle
        {
            RadiusX = 14,
            RadiusY = 14,
            StrokeThickness = 1.35,
            StrokeDashArray = new DoubleCollection { 2.4, 1.8 },
            StrokeDashCap = PenLineCap.Round,
            IsHitTestVisible = false,
            Margin = new Thickness(0.5)
        };
        outline.SetResourceReference(Shape.StrokeProperty, "Accent");
        chrome.Children.Add(outline);

        // A transparent brush, unlike a null background, makes the whole border area hit-testable,
        // so a press anywhere on the widget can start a hold.
        var dragSurface = new Border
        {
            Background = Brushes.Transparent,
            Cursor = Cursors.SizeAll,
            ToolTip = "长按拖动位置"
        };
        // Press arms the hold, move either cancels the hold or tracks the drag, and release
        // commits or cancels.
        dragSurface.PreviewMouseLeftButtonDown += (_, e) => BeginWidgetDragHold(e, def.Id, host, dragSurface);
        dragSurface.PreviewMouseMove += WidgetDragHoldMove;
        dragSurface.PreviewMouseLeftButtonUp += WidgetDragHoldEnd;
        // If capture is lost, the pending hold or drag is abandoned without reordering.
        dragSurface.LostMouseCapture += (_, _) => CancelWidgetDragHold();
        chrome.Children.Add(dragSurface);

        var dragHandle = new Border
        {
            Width = 34,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 5, 0, 0),
            BorderThickness = new Thickness(1),
            IsHitTestVisible = false,
            Opacity = 0.72
        };
        dragHandle.SetResourceReference(Border.BackgroundProperty, "Surface");
        dragHandle.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        var dragGlyph = new TextBlock
        {
            Text = "⋮⋮",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -3, 0, 0)
        };
        dragGlyph.SetResourceReference(TextBlock.ForegroundProperty, "InkSoft");
        dragHandle.Child = dragGlyph;
        chrome.Children.Add(dragHandle);

        var minus = new Border
        {
            Width = 24,
            Height = 24,
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(7),
            Cursor = Cursors.Hand,
            ToolTip = "从首页移除"
        };
        minus.SetResourceReference(Border.BackgroundProperty, "Surface");
        minus.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        var minusGlyph = new TextBlock
        {
            Text = "−",
            FontSize = 16,
            FontWeight = FontWeights.SemiBold,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, -2, 0, 0)
        };
        minusGlyph.SetResourceReference(TextBlock.ForegroundProperty, "Ink");
        minus.Child = minusGlyph;
        minus.MouseEnter += (_, _) => minus.SetResourceReference(Border.BorderBrushProperty, "Accent");
        minus.MouseLeave += (_, _) => minus.SetResourceReference(Border.BorderBrushProperty, "LineStrong");
        // Removal happens on button release. The event is marked handled so it does not travel
        // further up the tree.
        minus.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            RemoveWidget(def.Id);
        };
        chrome.Children.Add(minus);

        // The badge's initial text shows width in columns (up to two decimals) and height in whole
        // pixels; for example, 1.5 columns and 240 px give "1.5 列 · 240px". `_widgetColumns` is
        // floored at 1 before use.
        TextBlock sizeText = MakeMono($"{WidgetWidthColumns(layout, Math.Max(1, _widgetColumns)):0.##} 列 · {WidgetHeightPx(layout):0}px", 9.5, "Ink");
        var sizeBadge = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8, 0, 0, 8),
            Padding = new Thickness(8, 3, 8, 3),
            CornerRadius = new CornerRadius(7),
            BorderThickness = new Thickness(1),
            Child = sizeText,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false
        };
        sizeBadge.SetResourceReference(Border.BackgroundProperty, "Surface");
        sizeBadge.SetResourceReference(Border.BorderBrushProperty, "IconLine");
        chrome.Children.Add(sizeBadge);

        var grip = new Border
        {
            Width = 38,
            Height = 38,
            CornerRadius = new CornerRadius(19),
            BorderThickness = new Thickness(1),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(8),
            Cursor = Cursors.SizeNWSE,
            ToolTip = "拖动右下角自由缩放；靠近列线会自动吸附",
            Opacity = 0.9
        };
        grip.SetResourceReference(Border.BackgroundProperty, "AccentTint");
        grip.SetResourceReference(Border.BorderBrushProperty, "IconLine");
        var gripIcon = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse("M8,21 C14,21 21,14 21,8 M13,22 C18,22 22,18 22,13"),
            Width = 26,
            Height = 26,
            Stretch = Stretch.Uniform,
            StrokeThickness = 1.6,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            IsHitTestVisible = false
        };
        gripIcon.SetResourceReference(Shape.StrokeProperty, "Accent");
        grip.Child = gripIcon;
        grip.MouseEnter += (_, _) => grip.Opacity = 1;
        // While a resize is running the grip stays fully opaque even when the pointer leaves it;
        // otherwise it drops back to 0.9.
        grip.MouseLeave += (_, _) =>
        {
            if (_resizeWidgetId == null)
            {
                grip.Opacity = 0.9;
            }
        };
        // These handlers mirror the drag surface: press begins the resize, move and release drive
        // it, and lost capture cancels it.
        grip.PreviewMouseLeftButtonDown += (_, e) => BeginWidgetResize(e, def.Id, layout, host, grip, sizeBadge);
        grip.PreviewMouseMove += WidgetResizeMove;
        grip.PreviewMouseLeftButtonUp += WidgetResizeEnd;
        grip.LostMouseCapture += (_, _) => CancelWidgetResize();
        chrome.Children.Add(grip);

        return chrome;
    }

    /// <summary>
    /// Ignored outside edit mode, for buttons other than left, or while a resize is in progress.
    /// Any earlier hold is cleared first. The start point is stored in `WidgetStack` coordinates,
    /// and the surface captures the mouse so move and release events keep arriving even after the
    /// pointer leaves it.
    /// </summary>
    private void BeginWidgetDragHold(MouseButtonEventArgs e, string id, Grid host, Border surface)
    {
        if (!_widgetEditMode || e.ChangedButton != MouseButton.Left || _resizeWidgetId != null)
        {
            return;
        }

        CancelWidgetDragHold();
        _dragWidgetId = id;
        _dragHost = host;
        _dragSurface = surface;
        _dragStartPoint = e.GetPosition(WidgetStack);
        _dragActive = false;
        _dragTargetIndex = -1;
        surface.CaptureMouse();

        // The timer stops itself on its first tick. It activates the drag only if the hold is
        // still pending (`_dragWidgetId` is set) and the left button is still down. A release
        // before 240 ms goes through `WidgetDragHoldEnd`, which cancels the hold.
        _dragHoldTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(240) };
        _dragHoldTimer.Tick += (_, _) =>
        {
            _dragHoldTimer?.Stop();
            if (_dragWidgetId == null || Mouse.LeftButton != MouseButtonState.Pressed)
            {
                return;
            }

            StartWidgetDrag();
        };
        _dragHoldTimer.Start();
    }

    private void WidgetDragHoldMove(object sender, MouseEventArgs e)
    {
        // Once the drag is active, every move only updates the drop target.
        if (_dragActive)
        {
            UpdateWidgetDrag(e.GetPosition(WidgetStack));
            return;
        }

        // With no pending hold, moves are ignored.
        if (_dragHoldTimer == null || _dragSurface == null)
        {
            return;
        }

        // Moving more than 6 px on either axis before the timer fires cancels the hold. From a
        // start of (100,50), a move to (107,50) cancels, while (105,55) keeps the hold.
        Point position = e.GetPosition(WidgetStack);
        if (Math.Abs(position.X - _dragStartPoint.X) > 6 || Math.Abs(position.Y - _dragStartPoint.Y) > 6)
        {
            CancelWidgetDragHold();
        }
    }

    private void WidgetDragHoldEnd(object sender, MouseButtonEventArgs e)
    {
        // For an active drag, the final pointer position is applied before committing, and the
        // release is marked handled.
        if (_dragActive)
        {
            e.Handled = true;
            UpdateWidgetDrag(e.GetPosition(WidgetStack));
            CompleteWidgetDrag();
            return;
        }

        // A release before activation is a plain click and only clears the hold.
        CancelWidgetDragHold();
    }

    private void StartWidgetDrag()
    {
        if (_dragWidgetId == null || _dragHost == null)
        {
            return;
        }

        // The dragged host is dimmed to 0.42 until `EndWidgetDragVisual` restores it.
        _dragActive = true;
        _dragHost.Opacity = 0.42;
        WidgetEditHint.Text = "拖动到目标位置，松开完成 · 自动对齐列边";
        int currentIndex = _widgetLayouts.FindIndex(x => string.Equals(x.Id, _dragWidgetId, StringComparison.OrdinalIgnoreCase));
        // The target starts at the widget's own index (0 if its id is not found), so the first
        // marker points at its current slot.
        _dragTargetIndex = currentIndex < 0 ? 0 : currentIndex;
        SetWidgetDropMarker(_dragTargetIndex);
    }

    private void UpdateWidgetDrag(Point point)
    {
        if (!_dragActive || _dragHost == null)
        {
            return;
        }

        int index = WidgetDropIndex(point);
        // The marker is rebuilt only when the target index actually changes.
        if (index == _dragTargetIndex)
        {
            return;
        }

        _dragTargetIndex = index;
        SetWidgetDropMarker(index);
    }

    /// <summary>
    /// Returns an insertion index from 0 to `_widgetHosts.Count`, where Count means "after the last
    /// widget". It finds the host whose centre is nearest, comparing squared distances, which gives
    /// the same order as real distances. If the pointer is right of or below that centre, it
    /// inserts after that host. With centres (100,50) and (300,50), pointer (320,40) gives 2 and
    /// pointer (90,40) gives 0. Hosts with zero height are skipped, and if every host is skipped
    /// the result is 0.
    /// </summary>
    private int WidgetDropIndex(Point point)
    {
        if (_widgetHosts.Count == 0)
        {
            return 0;
        }

        int bestIndex = 0;
        double bestDistance = double.MaxValue;
        for (int i = 0; i < _widgetHosts.Count; i++)
        {
            Grid candidate = _widgetHosts[i];
            if (candidate.ActualHeight <= 0)
            {
                continue;
            }

            // The host's top-left corner is converted into `WidgetStack` coordinates, the same
            // space as the pointer.
            Point origin = candidate.TransformToAncestor(WidgetStack).Transform(new Point(0, 0));
            var center = new Point(origin.X + candidate.ActualWidth / 2, origin.Y + candidate.ActualHeight / 2);
            double distance = (point.X - center.X) * (point.X - center.X) + (point.Y - center.Y) * (point.Y - center.Y);
            if (distance >= bestDistance)
            {
                continue;
            }

            bestDistance = distance;
            bestIndex = i;
            if (point.X > center.X || point.Y > center.Y)
            {
                bestIndex = i + 1;
            }
        }

        return Math.Clamp(bestIndex, 0, _widgetHosts.Count);
    }

    /// <summary>
    /// Removes the previous marker, then adds a 3 px accent bar to the grid that holds the target
    /// host, on that host's row and row span. For an index inside the list, the bar sits at the
    /// left edge of that host's column, pulled 5 px left. For the end index, the anchor is the last
    /// host and the bar is right-aligned in its last spanned column, so a host at column 1 with
    /// span 2 puts it in column 2. If the anchor's parent is not a `Grid`, no marker is shown.
    /// </summary>
    private void SetWidgetDropMarker(int index)
    {
        if (_dropMarker != null && _dropMarkerParent != null)
        {
            _dropMarkerParent.Children.Remove(_dropMarker);
            _dropMarker = null;
            _dropMarkerParent = null;
        }

        if (_widgetHosts.Count == 0)
        {
            return;
        }

        Grid anchor = _widgetHosts[Math.Clamp(index, 0, _widgetHosts.Count - 1)];
        if (anchor.Parent is not Grid parent)
        {
            return;
        }

        bool atEnd = index >= _widgetHosts.Count;
        var marker = new Border
        {
            Width = 3,
            CornerRadius = new CornerRadius(1.5),
            Margin = new Thickness(atEnd ? 0 : -5, 5, 0, 5),
            HorizontalAlignment = atEnd ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            IsHitTestVisible = false
        };
        marker.SetResourceReference(Border.BackgroundProperty, "Accent");
        // Z-index 80 keeps the marker above the edit overlay, which sits at 30.
        Panel.SetZIndex(marker, 80);
        Grid.SetColumn(marker, atEnd
            ? Math.Max(0, Grid.GetColumn(anchor) + Grid.GetColumnSpan(anchor) - 1)
            : Grid.GetColumn(anchor));
        Grid.SetRow(marker, Grid.GetRow(anchor));
        Grid.SetRowSpan(marker, Math.Max(1, Grid.GetRowSpan(anchor)));
        parent.Children.Add(marker);
        _dropMarker = marker;
        _dropMarkerParent = parent;
    }

    /// <summary>
    /// Applies the drop. `_dragTargetIndex` counts gaps before the item is removed, so a forward
    /// move is decremented by one. With A,B,C: dropping A at 3 gives 2 and the order B,C,A.
    /// Dropping A at 1 gives 0, its own slot, so nothing moves. Dropping C at 1 gives A,C,B. The
    /// index was computed over `_widgetHosts` and is applied here to `_widgetLayouts`.
    /// </summary>
    private void CompleteWidgetDrag()
    {
        if (!_dragActive || _dragWidgetId == null)
        {
            return;
        }

        int fromIndex = _widgetLayouts.FindIndex(x => string.Equals(x.Id, _dragWidgetId, StringComparison.OrdinalIgnoreCase));
        int toIndex = Math.Clamp(_dragTargetIndex, 0, _widgetLayouts.Count);
        if (toIndex > fromIndex)
        {
            toIndex--;
        }

        // If the dragged id is no longer in the list, `fromIndex` is -1 and nothing moves.
        bool moved = fromIndex >= 0 && toIndex >= 0 && toIndex != fromIndex;
        if (moved)
        {
            HomeWidgetLayout item = _widgetLayouts[fromIndex];
            _widgetLayouts.RemoveAt(fromIndex);
            _widgetLayouts.Insert(toIndex, item);
            HomeWidgets.SaveLayouts(_widgetLayouts);
        }

        // Drag visuals are cleared in every case; saving and rebuilding happen only on a real
        // move.
        EndWidgetDragVisual();
        if (moved)
        {
            RebuildWidgetLayout();
            RefreshWidgetsLive(true);
        }
    }

    /// <summary>
    /// Clears all hold and drag fields and removes the marker. Capture is released only if the
    /// surface still holds it, so a call coming from `LostMouseCapture` does not release twice.
    /// </summary>
    private void CancelWidgetDragHold()
    {
        _dragHoldTimer?.Stop();
        _dragHoldTimer = null;
        _dragActive = false;
        _dragWidgetId = null;
        _dragStartPoint = default;
        if (_dragSurface != null)
        {
            if (Mouse.Captured == _dragSurface)
            {
                _dragSurface.ReleaseMouseCapture();
            }

            _dragSurface = null;
        }

        _dragHost = null;
        if (_dropMarker != null && _dropMarkerParent != null)
        {
            _dropMarkerParent.Children.Remove(_dropMarker);
        }

        _dropMarker = null;
        _dropMarkerParent = null;
    }

    private void EndWidgetDragVisual()
    {
        _dragHoldTimer?.Stop();
        _dragHoldTimer = null;
        if (_dragHost != null)
        {
            _dragHost.Opacity = 1;
        }

        if (_dropMarker != null && _dropMarkerParent != null)
        {
            _dropMarkerParent.Children.Remove(_dropMarker);
        }

        _dropMarker = null;
        _dropMarkerParent = null;

        // The field is cleared before releasing. Releasing capture raises `LostMouseCapture`,
        // which calls `CancelWidgetDragHold`, and that nested call then finds no surface to
        // release.
        Border surface = _dragSurface;
        _dragSurface = null;
        if (surface != null && Mouse.Captured == surface)
        {
            surface.ReleaseMouseCapture();
        }

        _dragActive = false;
        _dragWidgetId = null;
        _dragHost = null;
        _dragTargetIndex = -1;
        // The hint is restored only in edit mode, replacing the drag instructions set in
        // `StartWidgetDrag`.
        if (_widgetEditMode)
        {
            WidgetEditHint.Text = WidgetEditDefaultHint;
        }
    }

    /// <summary>
    /// Refused unless the left button was pressed and is still down, and while another resize is
    /// active. It snapshots the start size both in layout units and in pixels, and sets the target
    /// fields equal to these start values. The base height is at least 120 px, and the column count
    /// is floored at 1.
    /// </summary>
    private void BeginWidgetResize(MouseButtonEventArgs e, string id, HomeWidgetLayout layout, Grid host, FrameworkElement grip, Border sizeBadge)
    {
        if (e.ChangedButton != MouseButton.Left || Mouse.LeftButton != MouseButtonState.Pressed || _resizeWidgetId != null)
        {
            return;
        }

        _resizeWidgetId = id;
        _resizeStartPoint = e.GetPosition(WidgetStack);
        _resizeStartSize = layout.Size;
        _resizeStartHeight = layout.Height;
        _resizeTargetSize = layout.Size;
        _resizeTargetHeight = layout.Height;
        _resizeStartWidth = host.ActualWidth;
        _resizeStartHeightPx = host.ActualHeight;
        _resizeBaseHeightPx = Math.Max(120, WidgetHeightPx(layout));
        _resizeTargetWidth = host.ActualWidth;
        _resizeTargetHeightPx = host.ActualHeight;
        _resizeTargetWidthColumns = WidgetWidthColumns(layout, Math.Max(1, _widgetColumns));
        _resizeTargetSpan = WidgetUnits(layout, Math.Max(1, _widgetColumns));
        _resizeHost = host;
        _resizeGrip = grip;
        _resizeBadge = sizeBadge;
        _resizeCommitting = false;
        _resizeSnapped = false;
        _resizePendingPoint = _resizeStartPoint;
        UnhookWidgetResizeFrame();

        // Pins the host to its current pixel size and left alignment, so later width changes grow
        // it from its left edge instead of stretching it. Z-index 80 lifts it above its
        // neighbours.
        host.Width = host.ActualWidth;
        host.Height = host.ActualHeight;
        host.HorizontalAlignment = HorizontalAlignment.Left;
        Panel.SetZIndex(host, 80);
        // Every other host is dimmed to 0.56 so the widget being resized stands out.
        foreach (Grid other in _widgetHosts)
        {
            if (other != host)
            {
                other.Opacity = 0.56;
            }
        }

        SetWidgetResizeBadge(_resizeTargetWidthColumns, _resizeTargetHeightPx);
        sizeBadge.Visibility = Visibility.Visible;
        // Capture keeps move and release events on the grip while the pointer travels beyond it.
        // Marking the press handled keeps it from also reaching elements further along the route.
        grip.CaptureMouse();
        e.Handled = true;
    }
}
