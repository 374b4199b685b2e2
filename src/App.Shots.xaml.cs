/*
 * Drives the main window through scripted states and saves screenshots as PNG files. Each of the
 * three entry points queues one async job on the dispatcher at ApplicationIdle priority. The job
 * sets up the window, then lets it settle with Dispatcher.Yield plus fixed Task.Delay pauses,
 * renders it to a RenderTargetBitmap, encodes a PNG and finally calls Shutdown. RunShot reads a
 * comma-separated spec: the first item is a page index, and the later items are tokens applied in
 * the order given. RunSplashShot and RunSplashFrame instead build a fresh MainWindow and capture
 * its launch splash. Exceptions inside a job are logged, and Shutdown runs after the catch, so the
 * app exits whether or not a capture was written.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Obtetec.Core;

namespace Obtetec;

public partial class App : Application
{
    // Diagnostic capture: runs the requested scenario tokens against the main window, renders it
    // off-screen and saves the result as a PNG in the captures folder, then shuts down.
    private void RunShot(string page)
    {
        // ApplicationIdle priority means this job runs only after higher-priority dispatcher work
        // already queued, such as layout and rendering. Because the lambda is async, each await
        // hands the dispatcher back to the UI until the pause ends.
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // When EnsureMainWindow gives null, the whole script is skipped and the job goes
                // straight to Shutdown without writing a file.
                if (EnsureMainWindow() is { } win)
                {
                    // There is no RemoveEmptyEntries, so "3,dark,wait=900" gives
                    // ["3","dark","wait=900"], and a doubled comma leaves an empty token in the
                    // list.
                    var parts = page.Split(',');
                    // int.Parse throws on a non-numeric first item. The catch below logs it, and
                    // the app shuts down with no capture.
                    int idx = int.Parse(parts[0]);
                    // This is the default settling pause before the audit and the capture. Either
                    // pass below can replace it through a wait= token.
                    int waitMs = 1800;
                    // The gate flag is read here but used only just before the capture, so the
                    // prompt appears on top of the final state.
                    bool showPreviewGate = parts.Skip(1).Any(p => p.Equals("gate", StringComparison.OrdinalIgnoreCase));

                    // preview: browse-only for the whole run.
                    if (parts.Skip(1).Any(p => p.Equals("preview", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Both flags are set before the theme change and the first GoTo, and
                        // nothing in this method clears them during the run.
                        Obtetec.Core.Admin.BrowseOnly = true;
                        win.PreviewMode = true;
                    }

                    // First pass: wait=ms and size=WxH.
                    foreach (var part in parts.Skip(1))
                    {
                        // This pass accepts whole milliseconds from 0 to 20000 only. "wait=2.5"
                        // fails here and leaves 1800 until the second pass reads it as seconds.
                        if (part.StartsWith("wait=", StringComparison.OrdinalIgnoreCase) &&
                            int.TryParse(part.Substring(5), out int w) && w >= 0 && w <= 20000)
                            waitMs = w;
                        else if (part.StartsWith("size=", StringComparison.OrdinalIgnoreCase))
                        {
                            // "size=1280x720" splits into ["1280","720"]. The parse uses the
                            // current culture. A size under 800 by 500, or a malformed one, is
                            // ignored silently and the window keeps its size.
                            var dim = part.Substring(5).Split('x');
                            if (dim.Length == 2 && double.TryParse(dim[0], out double dw) &&
                                double.TryParse(dim[1], out double dh) && dw >= 800 && dh >= 500)
                            {
                                win.MinWidth = 0; win.MinHeight = 0; // let narrow/short test sizes through for reshape shots
                                win.Width = dw; win.Height = dh;
                                // Centre on the primary screen.
                                win.WindowStartupLocation = WindowStartupLocation.Manual;
                                // For example, a 1920-wide screen with dw=1280 gives Left=320.
                                // There is no clamp here, so a window wider than the screen gets a
                                // negative Left.
                                win.Left = (SystemParameters.PrimaryScreenWidth - dw) / 2;
                                win.Top = (SystemParameters.PrimaryScreenHeight - dh) / 2;
                            }
                        }
                    }

                    // Appearance shots: dark/light, optionally with theme=<id>.
                    bool darkShot = parts.Skip(1).Any(p => p.Equals("dark", StringComparison.OrdinalIgnoreCase)),
                         lightShot = parts.Skip(1).Any(p => p.Equals("light", StringComparison.OrdinalIgnoreCase));
                    // A theme= token is used only when dark or light is also given. Without one of
                    // those, it has no effect in this method.
                    string? themeToken = parts.Skip(1).FirstOrDefault(p => p.StartsWith("theme=", StringComparison.OrdinalIgnoreCase));
                    // This flag is assigned on every run, so a run without "risk" sets it to
                    // false.
                    win.DevDeclineTuning = parts.Skip(1).Any(p => p.Equals("risk", StringComparison.OrdinalIgnoreCase));
                    if (darkShot || lightShot)
                    {
                        // The Length > 6 check turns a bare "theme=" into null instead of an empty
                        // id.
                        string? themeId = themeToken != null && themeToken.Length > 6 ? themeToken.Substring(6) : null;
                        // If both dark and light are given, dark wins, because ApplyTheme receives
                        // darkShot as its dark flag. persist: false leaves the saved preference
                        // untouched.
                        win.ApplyTheme(darkShot, persist: false, id: themeId);
                        // The yield lets queued higher-priority dispatcher work run first. The
                        // delay then adds a fixed wall-clock pause on top of it.
                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                        await Task.Delay(500);
                    }

                    // Navigation happens after the theme is applied, so the page opens in the
                    // chosen appearance.
                    win.GoTo(idx);
                    await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    await Task.Delay(600);

                    // Tokens act in the order they appear, and most of them await. So
                    // "nav,scroll=300" expands the navigation before scrolling, while
                    // "scroll=300,nav" scrolls first.
                    foreach (var part in parts.Skip(1))
                    {
                        // This second pass matches "wait=" case-sensitively. A value the first pass
                        // took as milliseconds is kept; any other value is read as seconds and
                        // replaces it. "wait=2.5" gives 2500 ms;
                        // anything under 0.12 s, or an unparsable value (s becomes 0), gives 120
                        // ms.
                        if (part.StartsWith("wait="))
                        {
                            double.TryParse(part[5..], out double s);
                            if (!(int.TryParse(part[5..], out int wm) && wm >= 0 && wm <= 20000))
                                waitMs = Math.Max(120, (int)(s * 1000));
                        }
                        else if (part.Equals("reentry", StringComparison.OrdinalIgnoreCase))
                        {
                            // Leave the requested page and come back to it.
                            win.GoTo(idx == 0 ? 1 : 0);
                            // For reentry, page 0 bounces through page 1 and every other page
                            // bounces through page 0. The two delays let each navigation take
                            // effect before the next one.
                            await Task.Delay(420);
                            win.GoTo(idx);
                            await Task.Delay(250);
                        }
                        // Navigation-shell states
                        else if (part.Equals("nav", StringComparison.OrdinalIgnoreCase))
                        { win.DemoNavExpanded(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(700); }
                        else if (part.Equals("apply", StringComparison.OrdinalIgnoreCase))
                        { win.DemoApplyAurkyn(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(700); }
                        else if (part.Equals("compact", StringComparison.OrdinalIgnoreCase))
                        { win.DemoNavCollapsed(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(700); }
                        // scroll=N / bottom scroll the window's scroll viewer.
                        else if (part.StartsWith("scroll=", StringComparison.OrdinalIgnoreCase) &&
                                 double.TryParse(part[7..], out double sc))
                        { FindScrollViewer(win)?.ScrollToVerticalOffset(sc); await Task.Delay(400); }
                        else if (part.Equals("bottom", StringComparison.OrdinalIgnoreCase))
                        { FindScrollViewer(win)?.ScrollToEnd(); await Task.Delay(400); }
                        // bg0..bg3 pick a background style.
                        else if (part.Length == 3 && part.StartsWith("bg", StringComparison.OrdinalIgnoreCase))
                        {
                            // Character arithmetic turns "bg2" into '2' - '0' = 2. A token like
                            // "bgx" gives a value outside 0–3, and the bounds check below drops
                            // it.
                            int bg = part[2] - '0';
                            if (bg >= 0 && bg <= 3)
                            {
                                win.DemoBackground(bg);
                                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                await Task.Delay(500);
                            }
                        }
                        else if (part.Equals("widgetedit", StringComparison.OrdinalIgnoreCase))
                        { win.EnterWidgetEditForTest(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(500); }
                        else if (!part.Equals("dark", StringComparison.OrdinalIgnoreCase) &&
                                 !part.Equals("light", StringComparison.OrdinalIgnoreCase)) // "light" is consumed by the pre-loop theme block above
                        {
                            // Every token not handled above reaches this chain, and the tests run
                            // in order. Anything not matched by a prefix or keyword falls through
                            // to the page walk at the end.
                            if (part.StartsWith("rule=", StringComparison.OrdinalIgnoreCase))
                            {
                                // rule=<spec>: create a scheduled rule on the Priority page and record the result.
                                foreach (var w in WalkDeep(win))
                                    if (w is Obtetec.Views.PriorityPage pp)
                                    {
                                        // Only the first PriorityPage that WalkDeep yields is
                                        // used, because the break ends the walk. The text after
                                        // "rule=" is passed on unchanged.
                                        string msg = pp.DevCreateRule(part.Substring(5));
                                        // Each rule=, unrule= and sched= overwrites the same
                                        // sched_ui.txt, so only the last result survives. The
                                        // Obtetec folder is not created here; if WriteAllText
                                        // throws, the outer catch skips the rest of the run.
                                        System.IO.File.WriteAllText(System.IO.Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            "Obtetec", "sched_ui.txt"), msg);
                                        // These pauses run inside the loop body before the break,
                                        // so the next token waits for the rule result to settle.
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(500);
                                        break;
                                    }
                            }
                            // langcycle=<code>: switch the language on page 12, then return to the requested page.
                            else if (part.StartsWith("langcycle=", StringComparison.OrdinalIgnoreCase))
                            {
                                // The language combo is searched for only after moving to page 12.
                                // If no combo named LanguageCombo is found, the language stays as
                                // it was, and the run still returns to idx.
                                string code = part.Substring(10);
                                win.GoTo(12);
                                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                await Task.Delay(500);
                                foreach (var w in WalkDeep(win))
                                    if (w is System.Windows.Controls.ComboBox cb && cb.Name == "LanguageCombo")
                                    {
                                        // zh-Hant selects index 1, en selects index 2, and any
                                        // other code selects index 0. For example, "langcycle=fr"
                                        // picks index 0.
                                        cb.SelectedIndex = code.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) ? 1 :
                                                           code.Equals("en", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(700);
                                        break;
                                    }
                                // The return trip is needed because later tokens and the capture
                                // target the requested page, not page 12.
                                win.GoTo(idx); // return to the requested page
                                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                await Task.Delay(700);
                            }
                            else if (part.StartsWith("lang=", StringComparison.OrdinalIgnoreCase))
                            {
                                // Unlike langcycle=, lang= does not navigate. It changes the
                                // language only if LanguageCombo is already in the window's
                                // current tree.
                                string code = part.Substring(5);
                                foreach (var w in WalkDeep(win))
                                    if (w is System.Windows.Controls.ComboBox cb && cb.Name == "LanguageCombo")
                                    {
                                        cb.SelectedIndex = code.Equals("zh-Hant", StringComparison.OrdinalIgnoreCase) ? 1 :
                                                           code.Equals("en", StringComparison.OrdinalIgnoreCase) ? 2 : 0;
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(500);
                                        break;
                                    }
                            }
                            // page=<id>: open the given page through the Priority page.
                            else if (part.StartsWith("page=", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var w in WalkDeep(win))
                                    if (w is Obtetec.Views.PriorityPage pp)
                                    {
                                        // The raw text after "page=" is passed on, and only the
                                        // first PriorityPage found receives it.
                                        pp.DevOpenPage(part.Substring(5));
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(500);
                                        break;
                                    }
                            }
                            else if (part.StartsWith("unrule=", StringComparison.OrdinalIgnoreCase))
                            {
                                foreach (var w in WalkDeep(win))
                                    if (w is Obtetec.Views.PriorityPage pp)
                                    {
                                        // unrule= writes the same sched_ui.txt file as rule= and
                                        // sched=. It only yields and adds no fixed delay.
                                        string msg = pp.DevRemoveRule(part.Substring(7));
                                        System.IO.File.WriteAllText(System.IO.Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            "Obtetec", "sched_ui.txt"), msg);
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        break;
                                    }
                            }
                            else if (part.StartsWith("sched=", StringComparison.OrdinalIgnoreCase))
                            {
                                // sched=<spec>: apply through the Priority page and record the result.
                                foreach (var w in WalkDeep(win))
                                    if (w is Obtetec.Views.PriorityPage pp)
                                    {
                                        // The text after "sched=" is passed unchanged to DevApply,
                                        // and the returned message is what gets written to the
                                        // file.
                                        string msg = pp.DevApply(part.Substring(6));
                                        System.IO.File.WriteAllText(System.IO.Path.Combine(
                                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                            "Obtetec", "sched_ui.txt"), msg);
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                            }
                            else if (part.Equals("select", StringComparison.OrdinalIgnoreCase))
                            {
                                // Like the other Demo calls, this is followed by an idle yield and
                                // a pause so the selection is visible before the next token.
                                win.DemoSelectDeepBoost();
                                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                await Task.Delay(400);
                            }
                            else if (part.Equals("away", StringComparison.OrdinalIgnoreCase))
                            { win.GoTo(idx == 0 ? 10 : 0); await Task.Delay(500); }
                            // Return to the requested page.
                            else if (part.Equals("back", StringComparison.OrdinalIgnoreCase))
                            { win.GoTo(idx); await Task.Delay(700); }
                            else if (part.StartsWith("oc=", StringComparison.OrdinalIgnoreCase))
                            {
                                // oc=<arg>: open the GPU OC library dialog, capture it, then close it.
                                foreach (var w in WalkDeep(win))
                                    if (w is Obtetec.Views.GpuTuningPage gtp)
                                    {
                                        // The dialog is a separate window, so it is captured from
                                        // its own visual rather than from the main window render.
                                        var dlg = gtp.DevOpenOcLibraryForShot(part.Substring(3));
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(900);
                                        // A dialog that has not been laid out yet has zero size.
                                        // In that case its capture is skipped, but it is still
                                        // closed below.
                                        int dw = (int)dlg.ActualWidth, dh = (int)dlg.ActualHeight;
                                        if (dw > 0 && dh > 0)
                                        {
                                            // At 96 DPI, one pixel maps to one device-independent
                                            // unit, so the image has the dialog's logical size
                                            // whatever the screen scaling is.
                                            var dbmp = new RenderTargetBitmap(dw, dh, 96, 96, PixelFormats.Pbgra32);
                                            dbmp.Render(dlg);
                                            // With an audit token, the dialog layout is also
                                            // dumped under a name such as "15_oc_abc_640x480",
                                            // built from the argument and the pixel size.
                                            if (parts.Skip(1).Any(p => p.StartsWith("audit", StringComparison.OrdinalIgnoreCase)))
                                                LayoutAudit.Dump(dlg, $"15_oc_{part.Substring(3)}_{dw}x{dh}");
                                            string ddir = System.IO.Path.Combine(
                                                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                                            System.IO.Directory.CreateDirectory(ddir);
                                            // "oc=abc" becomes "shot_15_oc_abc.png", written under
                                            // ApplicationData\Obtetec rather than the captures
                                            // folder.
                                            string dname = part.Replace("=", "_");
                                            // The file name comes straight from the token text
                                            // after "=" is replaced. File.Create overwrites an
                                            // earlier shot with the same argument.
                                            string dout = System.IO.Path.Combine(ddir, $"shot_15_{dname}.png");
                                            var denc = new PngBitmapEncoder();
                                            denc.Frames.Add(BitmapFrame.Create(dbmp));
                                            // The stream is disposed when the enclosing if block
                                            // ends, so the PNG is flushed before the dialog
                                            // closes.
                                            using var dfs = System.IO.File.Create(dout);
                                            denc.Save(dfs);
                                        }
                                        // The dialog is closed whether or not it was captured, so
                                        // it does not stay open during the main window capture.
                                        dlg.Close();
                                        await Task.Delay(400);
                                        break;
                                    }
                            }
                            else
                                foreach (var w in WalkDeep(win))
                                {
                                    // "gpu" means step 1 and "gpu3" means step 3. A non-numeric
                                    // tail such as "gpux" makes int.Parse throw, and the outer
                                    // catch then ends the run with no main capture.
                                    if (w is Obtetec.Views.GpuPage gp && part.StartsWith("gpu", StringComparison.OrdinalIgnoreCase))
                                    {
                                        int gi = part.Length > 3 ? int.Parse(part.Substring(3)) : 1;
                                        gp.DemoStepForShot(gi);
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                                    // A DeepOptimizePage accepts any token that gets this far, as
                                    // its full text. Checks run per element in tree order, so
                                    // whichever matching page comes first takes the token, and
                                    // break ends the walk.
                                    if (w is Obtetec.Views.DeepOptimizePage dop)
                                    {
                                        dop.OpenModuleForShot(part);
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                                    // The DLSS page reacts only to the exact word "config". Other
                                    // tokens keep walking past it.
                                    if (w is Obtetec.Views.DlssPage dp && part.Equals("config", StringComparison.OrdinalIgnoreCase))
                                    {
                                        dp.OpenFirstForShot();
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                                    // The same IccPage instance is tested three times below under
                                    // different names. Each test needs its own token form:
                                    // workshop, icc=, or guide.
                                    if (w is Obtetec.Views.IccPage iccWorkshop && part.Equals("workshop", StringComparison.OrdinalIgnoreCase))
                                    {
                                        iccWorkshop.OpenWorkshopForShot();
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                                    // "icc=name:1.5" gives key "name" and value 1.5, parsed with
                                    // the invariant culture, so a decimal point works on every
                                    // locale.
                                    if (w is Obtetec.Views.IccPage iccParam && part.StartsWith("icc=", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Exactly one colon is required. If there are more or
                                        // fewer, or the number fails to parse, there is no break
                                        // and the walk goes on.
                                        var kv = part.Substring(4).Split(':');
                                        if (kv.Length == 2 && double.TryParse(kv[1],
                                            System.Globalization.NumberStyles.Float,
                                            System.Globalization.CultureInfo.InvariantCulture, out double dv))
                                        {
                                            iccParam.DemoSetParamForShot(kv[0], dv);
                                            await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                            await Task.Delay(700);
                                            break;
                                        }
                                    }
                                    // guide is the last handler in this walk. A token that matches
                                    // none of the handlers leaves the UI unchanged.
                                    if (w is Obtetec.Views.IccPage iccGuide && part.Equals("guide", StringComparison.OrdinalIgnoreCase))
                                    {
                                        iccGuide.OpenGuideForShot();
                                        await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                                        await Task.Delay(600);
                                        break;
                                    }
                                }
                        }
                    }

                    // Park the pointer (OBTETEC_CURSOR overrides the default) so no hover state shows in the capture.
                    PlaceCursor(Environment.GetEnvironmentVariable("OBTETEC_CURSOR") ?? "outside");
                    // Let the final frame settle before the audit and the capture.
                    await Task.Delay(waitMs);

                    // audit: dump the layout for inspection.
                    if (parts.Skip(1).Any(p => p.StartsWith("audit", StringComparison.OrdinalIgnoreCase)))
                    {
                        // With "size=1280x720" and idx 4, the dump name is "page4_1280x720".
                        // Without a size token it is just "page4".
                        string sfx = parts.Skip(1).FirstOrDefault(p => p.StartsWith("size=", StringComparison.OrdinalIgnoreCase))
                            is string sz ? $"page{idx}_{sz.Substring(5)}" : $"page{idx}";
                        LayoutAudit.Dump(win, sfx);
                    }

                    // navhold is applied after the settling wait and the audit, so the audit dump
                    // reflects the layout before the navigation expands.
                    if (parts.Skip(1).Any(p => p.Equals("navhold", StringComparison.OrdinalIgnoreCase)))
                    { win.DemoNavExpanded(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(400); }
                    // This runs on every shot, after all token actions, just before the capture.
                    win.RefreshNavDensityForShot();
                    // gate: show the preview-exit prompt for the capture.
                    if (showPreviewGate) { win.ShowPreviewGateForCapture(); await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle); await Task.Delay(300); }

                    // One more idle yield lets the gate prompt, or any late change, render before
                    // the size is read.
                    await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                    // The sizes are truncated to whole pixels. A window with zero actual size
                    // makes the bitmap constructor throw, which the catch logs.
                    int W = (int)win.ActualWidth, H = (int)win.ActualHeight;
                    var bmp = new RenderTargetBitmap(W, H, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(win);

                    // Suffix the filename with the shot parameters (e.g. "size=1920x1080") so
                    // multiple shots of the same page at different sizes do not overwrite one file.
                    string dir = AppPaths.Captures;
                    Directory.CreateDirectory(dir);
                    // "3,dark,size=1280x720" gives the suffix "dark_size=1280x720". '=' is a valid
                    // file name character, so the name becomes "shot_3_dark_size=1280x720.png".
                    string suffix = parts.Length > 1 ? string.Join("_", parts.Skip(1)) : "";
                    // Characters not allowed in file names, such as ':' from an icc= token, become
                    // '_'. Cutting the suffix to 60 characters can make two long specs share a
                    // file name.
                    foreach (char c in Path.GetInvalidFileNameChars()) suffix = suffix.Replace(c, '_');
                    if (suffix.Length > 60) suffix = suffix.Substring(0, 60);
                    string outPath = Path.Combine(dir, "shot_" + idx + (suffix.Length > 0 ? "_" + suffix : "") + ".png");
                    var enc = new PngBitmapEncoder();
                    enc.Frames.Add(BitmapFrame.Create(bmp));
                    // File.Create replaces any existing file, so repeating the same spec
                    // overwrites the earlier shot.
                    using var fs = File.Create(outPath);
                    enc.Save(fs);
                }
            }
            catch (Exception ex) { Log(ex, "shot"); }
            // Shutdown sits outside the try block, so it runs after a logged failure as well as
            // after a successful save.
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    // Splash capture: shows the main window as at launch and saves it as a PNG.
    private void RunSplashShot(string mode)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Any mode other than "dark", including an empty string, produces the light
                // capture.
                bool dark = mode.Equals("dark", StringComparison.OrdinalIgnoreCase);
                Theme.Apply(dark, persist: false);
                // Left and Top centre a 1518 by 1192 area on the primary screen, and are clamped
                // to 0 when the screen is smaller than that.
                var win = new MainWindow{ WindowStartupLocation=WindowStartupLocation.Manual,
                    Left=Math.Max(0,(SystemParameters.PrimaryScreenWidth-1518)/2),
                    Top=Math.Max(0,(SystemParameters.PrimaryScreenHeight-1192)/2) };
                // Assigning Application.MainWindow makes this new window the application's main
                // window before it is shown.
                MainWindow = win;
                win.Show();
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(420); // settle the startup stage
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Obtetec");
                Directory.CreateDirectory(dir);
                // The file goes to ApplicationData\Obtetec as splash_dark.png or splash_light.png,
                // so each mode keeps only its latest capture.
                SaveWindowPng(win, Path.Combine(dir, "splash_" + (dark ? "dark" : "light") + ".png"));
            }
            catch (Exception ex) { Log(ex, "splashshot"); }
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }

    /// <summary>
    /// Renders one splash frame at a chosen animation age. An example spec is
    /// "dark,theme=x,age=1500,land=600,landwait=120". Optionally it starts the shrink and captures
    /// partway through, then writes the PNG and a text file of visibility values to a splashseq
    /// folder.
    /// </summary>
    private void RunSplashFrame(string spec)
    {
        Dispatcher.InvokeAsync(async () =>
        {
            try
            {
                // Empty entries are dropped. Each option is found with FirstOrDefault, so only the
                // first copy of a repeated token counts.
                var parts = spec.Split(',', StringSplitOptions.RemoveEmptyEntries);
                bool dark = parts.Any(p => p.Equals("dark", StringComparison.OrdinalIgnoreCase));
                string? themeToken = parts.FirstOrDefault(p => p.StartsWith("theme=", StringComparison.OrdinalIgnoreCase));
                // A bare "theme=" gives an empty id. IsNullOrWhiteSpace below sends that case to
                // the plain dark/light Apply.
                string? themeId = themeToken is null ? null : themeToken.Substring(6);
                string? ageToken = parts.FirstOrDefault(p => p.StartsWith("age=", StringComparison.OrdinalIgnoreCase));
                int ageMs = 2200;
                // A failed TryParse still writes its out value, so "age=abc" sets ageMs to 0, not
                // 2200. The same applies to land= and landwait=.
                if (ageToken != null) int.TryParse(ageToken.Substring(4), out ageMs);
                string? landToken = parts.FirstOrDefault(p => p.StartsWith("land=", StringComparison.OrdinalIgnoreCase));
                int landMs = 0;
                if (landToken != null) int.TryParse(landToken.Substring(5), out landMs);
                string? landWaitToken = parts.FirstOrDefault(p => p.StartsWith("landwait=", StringComparison.OrdinalIgnoreCase));
                int landWait = 90;
                if (landWaitToken != null) int.TryParse(landWaitToken.Substring(9), out landWait);
                // themeId is known to be non-empty here, and the ! only quiets the nullable
                // warning.
                if (!string.IsNullOrWhiteSpace(themeId)) Theme.Apply(themeId!, dark, persist: false);
                else Theme.Apply(dark, persist: false);
                var win = new MainWindow{ WindowStartupLocation=WindowStartupLocation.Manual,
                    Left=Math.Max(0,(SystemParameters.PrimaryScreenWidth-1518)/2),
                    Top=Math.Max(0,(SystemParameters.PrimaryScreenHeight-1192)/2) };
                MainWindow = win;
                win.Show();
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                await Task.Delay(220);
                // Pin the splash at the requested age, fully visible.
                win.SplashCrown.IntroAge = ageMs / 1000.0;
                win.SplashCrown.DevTime = ageMs / 1000.0;
                win.SplashCrown.GroundFade = 0;
                win.SplashCrown.Opacity = 1;
                win.SplashContent.Opacity = 1;
                // UpdateLayout forces the layout pass now, and InvalidateVisual makes the crown
                // redraw with the pinned values.
                win.UpdateLayout(); win.SplashCrown.InvalidateVisual();
                // Render priority waits only until the next render pass, which is shorter than the
                // ApplicationIdle yields used elsewhere.
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                await Task.Delay(35);
                // land=ms starts the shrink; the frame is captured landwait ms later.
                if (landMs > 0)
                {
                    // A landwait of 0 or less, including an unparsable value, is raised to 1 ms by
                    // Math.Max.
                    win.ShrinkStartup(landMs);
                    await Task.Delay(Math.Max(1, landWait));
                    await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.Render);
                }
                // Frames go to the captures folder, unlike RunSplashShot, which writes under
                // ApplicationData\Obtetec.
                string dir = Path.Combine(AppPaths.Captures, "splashseq");
                Directory.CreateDirectory(dir);
                // With no theme, dark, and land=600, the tag is "current_dark_land". At age 500
                // the frame becomes "frame_current_dark_land_0500.png" because of the "0000"
                // format.
                string tag = (themeId ?? "current") + "_" + (dark ? "dark" : "light") + (landMs > 0 ? "_land" : "");
                // Visibility diagnostics written beside the frame.
                double chw = win.SplashCrown.ActualWidth, chh = win.SplashCrown.ActualHeight;
                // The diagnostics file name has no age in it, so frames at different ages with the
                // same tag overwrite one diagnostics file.
                File.WriteAllText(Path.Combine(dir, "frame_diag_" + tag + ".txt"),
                    "crownVisible=" + win.SplashCrown.IsVisible + " crown=" + chw + "x" + chh +
                    " opacity=" + win.SplashCrown.Opacity + " clip=" + win.CrownClipHost.ActualWidth + "x" + win.CrownClipHost.ActualHeight +
                    " stage=" + win.StartupStage.ActualWidth + "x" + win.StartupStage.ActualHeight +
                    " layer=" + win.StartupLayer.Visibility + Environment.NewLine + "state=" + win.SplashCrown.DebugState + Environment.NewLine);
                // The age in the name is zero-padded to four digits, so frames under ten seconds
                // sort in age order by file name.
                SaveWindowPng(win, Path.Combine(dir, "frame_" + tag + "_" + ageMs.ToString("0000") + ".png"));
            }
            catch (Exception ex) { Log(ex, "splashframe"); }
            // As in the other entry points, Shutdown follows the catch, so a failed frame still
            // ends the app.
            Shutdown();
        }, System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
}
