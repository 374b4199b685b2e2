using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace Obtetec.Core;

/// <summary>
/// Window-frame half of the preview scheme chosen before launch by OBTETEC_UI (PreviewUiScheme):
/// 1 transparent frame, 2 solid frame, 3 solid frame with a deck behind the pages. The frame is the title bar (TitleShell), the nav rail (NavShell) and the deck
/// behind the page host (ContentDeck). It reads only the FrameTitleFill, FrameNavFill,
/// FrameDeckFill and FrameLine resources, which ApplySurfaceOverrides writes.
/// </summary>
public static class PreviewFrameScheme
{
    private static int Current => PreviewUiScheme.Current;

    /// <summary>
    /// Scheme A leaves the XAML frame untouched: transparent title bar and rail, no deck. B and C
    /// give the title bar and the rail a fill and an edge line; C also shows the deck behind the
    /// page host, as wide as the page host and starting below the title bar. The properties hold
    /// resource references, so a theme switch that reruns ApplySurfaceOverrides recolours them.
    /// </summary>
    public static void Apply(Window window)
    {
        if (Current == 1) return;
        if (window.FindName("TitleShell") is not Border titleShell || window.FindName("NavShell") is not Border navShell
            || window.FindName("ContentDeck") is not Border deck || window.FindName("PageHost") is not FrameworkElement pageHost) return;
        titleShell.SetResourceReference(Border.BackgroundProperty, "FrameTitleFill");
        titleShell.SetResourceReference(Border.BorderBrushProperty, "FrameLine");
        titleShell.BorderThickness = new Thickness(1);
        navShell.SetResourceReference(Border.BackgroundProperty, "FrameNavFill");
        navShell.SetResourceReference(Border.BorderBrushProperty, "FrameLine");
        navShell.BorderThickness = new Thickness(0, 0, 1, 0);
        if (Current != 3) return;

        deck.SetResourceReference(Border.BackgroundProperty, "FrameDeckFill");
        deck.SetResourceReference(Border.BorderBrushProperty, "FrameLine");
        deck.BorderThickness = new Thickness(1);
        deck.CornerRadius = new CornerRadius(16);
        deck.HorizontalAlignment = HorizontalAlignment.Center;
        // The title bar ends at 54 (10 margin + 44 height); the deck keeps 8 below it.
        deck.Margin = new Thickness(0, 62, 0, 10);
        deck.SetBinding(FrameworkElement.WidthProperty,
            new Binding(nameof(FrameworkElement.ActualWidth)) { Source = pageHost });
        deck.IsHitTestVisible = false;
        // Above the backdrop, below the page host (8).
        Panel.SetZIndex(deck, 7);
        deck.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Rewrites the frame resources in Application.Current.Resources, after PreviewUiScheme has
    /// applied its own, so the fills follow both the theme and that scheme. Previous values are
    /// removed first, and scheme A, whose frame holds no references, writes nothing. B uses the
    /// near-opaque ChromeFill for title bar and rail; C uses the translucent HeaderDeckFill and
    /// NavDeckFill and a deck of C.Surface at half its alpha. Both edge with ChromeLine. If any base
    /// resource is missing, nothing is written and the frame looks like scheme A.
    /// </summary>
    public static void ApplySurfaceOverrides()
    {
        var app = Application.Current;
        if (app == null) return;
        foreach (var key in OverrideKeys) app.Resources.Remove(key);
        int scheme = Current;
        if (scheme == 1) return;

        if (app.TryFindResource(scheme == 2 ? "ChromeFill" : "HeaderDeckFill") is not Brush title ||
            app.TryFindResource(scheme == 2 ? "ChromeFill" : "NavDeckFill") is not Brush nav ||
            app.TryFindResource("ChromeLine") is not Brush line ||
            app.TryFindResource("C.Surface") is not Color surface)
        {
            return;
        }
        app.Resources["FrameTitleFill"] = title;
        app.Resources["FrameNavFill"] = nav;
        app.Resources["FrameLine"] = line;
        app.Resources["FrameDeckFill"] = new SolidColorBrush(Color.FromArgb((byte)(surface.A / 2), surface.R, surface.G, surface.B));
    }

    /// <summary>
    /// Background scrim opacity in 0..1, the unit of PreviewUiScheme.BackgroundScrim. Only scheme
    /// C darkens the background behind its translucent frame: 0.18 in dark mode, 0.08 in light
    /// mode, and 0 for the others.
    /// </summary>
    public static double Scrim(bool isDark) => Current == 3 ? (isDark ? 0.18 : 0.08) : 0;

    private static readonly string[] OverrideKeys = { "FrameTitleFill", "FrameNavFill", "FrameDeckFill", "FrameLine" };
}
