using System;
using System.IO;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core;
using Avalonia.Data.Core.Plugins;
using System.Linq;
using Avalonia.Markup.Xaml;

namespace Ixritix.Launcher;

public sealed partial class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        // Publish the launcher's own icon as the per-user file handler for this
        // key, so otherwise-unclaimed manifests show OUR Founder's Knot icon
        // when a handler is present (HKCU shadows HKCR).
        FhReg.EnsureSelfHandler();

        Avalonia.Controls.Window window;

        // `FoundersReachLauncher.exe ExtractAppIcon "<exe>" "<out.png>"` —
        // render an executable's own icon to PNG (headless host) and exit.
        string[] args = Environment.GetCommandLineArgs();
        // args[0] is the executable, so exactly three user arguments are required. The verb is
        // matched case-insensitively.
        if (args.Length == 4 && string.Equals(args[1], "ExtractAppIcon", StringComparison.OrdinalIgnoreCase))
        {
            Exe.SaveIconPng(args[2], args[3]);
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { } ext)
                ext.Shutdown(0);
            // Returns before any main window is set, and base initialisation is skipped.
            return;
        }

        // `launcher <manifest.json>` opens that manifest (alone, never beside a
        // game it describes); a bare `launcher` opens the picker. Anything else
        // — a relative, missing or wrong-suffix arg — is a usage error.
        string[] fa = Environment.GetCommandLineArgs();
        // `FoundersReachLauncher.exe --debug-panel` — open the Settings window
        // hosting the live debug WebView (diagnostic): reveal the overlay and
        // screenshot /tmp/debug-panel.png for editor verification.
        if (fa.Contains("--debug-panel"))
        {
            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { } dp)
            {
                var dw = new Ixritix.Launcher.SettingsWin();
                dw.Show();
                dw.DebugForTesting();
                // The capture waits 2 s after showing the panel, then renders a fixed 900×720
                // image and exits with code 0.
                dw.DispatcherTimer("Tick", TimeSpan.FromMilliseconds(2000), (_, _) =>
                {
                    string o = "/tmp/debug-panel.png";
                    var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                        new Avalonia.PixelSize(900, 720));
                    rtb.Render(dw);
                    using (var fs = System.IO.File.Create(o))
                        rtb.Save(fs);
                    Console.Error.WriteLine("debug-panel screenshot -> " + o);
                    dp.Shutdown(0);
                });
                // Leaves before the normal open modes, so --debug-panel overrides any manifest
                // argument.
                return;
            }
        }
        // Decide is evaluated again for each branch and for screenshot mode. It must return the
        // same mode for the same args.
        if (FrOpen.Decide(fa) is FrOpen.ModeDebugOpen)
        {
            var dw = new Ixritix.Launcher.DebugWindow();
            window = dw;
            // The X11 RMB capture, continuous while the debug overlay is
            // revealed (left-down victory confirm fires only when shown).
            Console.Error.WriteLine($"BUILDPROBE {Ixritix.Launcher.BuildProbe.Tag}");

            // Runs roughly every frame at 60 Hz. The environment and panel state are re-read on
            // each tick.
            dw.DispatcherTimer("Tick", TimeSpan.FromMilliseconds(16), (_, _) =>
            {
                bool streaming = Environment.GetEnvironmentVariable("FR_DEBUG_STREAM") == "1";
                string panelOpen = dw.PanelOpenValue;                   // trim-safe (no reflection)
                bool revealed = string.Equals(panelOpen, "true", StringComparison.OrdinalIgnoreCase);
                bool hasX11 = false;
                // Any failure probing the overlay counts as "no X11". The tick keeps running
                // instead of throwing on every frame.
                try { hasX11 = X11MouseWatcher.OverlayHandle() != IntPtr.Zero; } catch { }
                // FR_DEBUG_STREAM=1 forces polling even when the panel is hidden or no overlay
                // exists.
                if (streaming || (revealed && hasX11))
                {
                    bool held = X11MouseWatcher.PollRmbHeld();
                    bool edge = X11MouseWatcher.PollRisingEdge();
                    var w = X11MouseWatcher.OverlayDips();
                    dw.PostRmb(held, w.W, w.H);
                    if (edge)
                    {
                        var wn = dw.DebugWinPx();
                        Console.Error.WriteLine($"P logical={wn.W}x{wn.H}");
                    }
                    // InvariantCulture keeps '.' as the decimal separator. A comma locale would
                    // otherwise produce invalid JSON for the page.
                    if (edge) dw.CallPage("onLeftDown",
                        "{\"x\":" + dw.Lx.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                        ",\"y\":" + dw.Ly.ToString(System.Globalization.CultureInfo.InvariantCulture) + "}");
                }
                return new DebugTickPlan(revealed, hasX11, VerifyPlumbing.OverlayInputCaptureForPanel(revealed));
            });

            if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime { } dlife)
                dlife.Exit += (_, _) =>
                {
                    // Each watcher is stopped in its own try. One failing teardown never skips the
                    // others.
                    try { X11MouseWatcher.Dispose(); } catch { }
                    try { RawRmbWatcher.Stop(); } catch { }
                    try { RawScrollWatcher.Stop(); } catch { }
                };
        }
        else if (FrOpen.Decide(fa) is FrOpen.ModeFileHandler fh)
        {
            string manifest = fh.ManifestPath;
            var main = new ManifestOpenWindow(manifest);
            window = main;
            // The window used to open hard against the monitor's left/top edges,
            // clipped and off-centre. Centre on the leftmost real monitor,
            // clamped to the remaining work area — and placement must happen
            // AFTER show, because Centre reads the live window size.
            main.Opened += (_, _) =>
            {
                try
                {
                    var screens = window.Screens.All;
                    Avalonia.PixelRect R;
                    if (screens.Count > 0)
                    {
                        // Leftmost monitor wins. Ties on X go to the one with the smaller Y, so
                        // the choice is deterministic when monitors are stacked vertically.
                        var sorted = screens.OrderBy(s => s.WorkingArea.X).ThenBy(s => s.WorkingArea.Y).ToList();
                        R = sorted[0].WorkingArea;
                    }
                    else R = new Avalonia.PixelRect(0, 0, 1920, 1080);

                    double sx = window.Screens.Primary?.Scaling ?? 1.0;
                    int ww = main.LogicalWidth(), wh = main.LogicalHeight();
                    // Centre within the work area. Math.Max(0, …) pins a window wider or taller
                    // than the area to its left or top edge rather than a negative offset. Integer
                    // division drops odd pixels.
                    var cx = R.X + Math.Max(0, (R.Width - ww) / 2);
                    var cy = R.Y + Math.Max(0, (R.Height - wh) / 2);
                    // Example: R.X = 0, R.Width = 1920 and ww = 1000 give cx = 460. With primary
                    // scaling 1.5 the window lands at x = 690. Scaling is always taken from the
                    // primary screen, even when R comes from another monitor.
                    window.Position = new Avalonia.PixelPoint((int)Math.Round(cx * sx), (int)Math.Round(cy * sx));
                }
                catch { }
            };
        }
        else
            window = new PickerWindow();
        // Without a classic desktop lifetime no MainWindow is assigned, and no screenshot is
        // taken.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = window;

            // Screenshot mode (FR_SCREENSHOT=1): an Avalonia RenderTargetBitmap
            // snapshot works on the headless X11 host where Xvfb's root-window
            // grab does not (empty root display).
            if (FrOpen.Decide(fa) is not FrOpen.ModeDebugOpen &&
                Environment.GetEnvironmentVariable("FR_SCREENSHOT") == "1")
            {
                window.Show();
                window.DispatcherTimer("Tick", TimeSpan.FromMilliseconds(500), (_, _) =>
                {
                    // FR_SHOT_OUT overrides the path. Otherwise the file name uses the last
                    // namespace segment, "Launcher" here.
                    string o = Environment.GetEnvironmentVariable("FR_SHOT_OUT") ??
                               "/root/fr-self/shots/launcher-" +
                               (typeof(App).Namespace ?? "base")
                                   .Split('.')[^1] + ".png";
                    var rtb = new Avalonia.Media.Imaging.RenderTargetBitmap(
                        new Avalonia.PixelSize(1100, 800));
                    rtb.Render(window);
                    using (var fs = System.IO.File.Create(o))
                        rtb.Save(fs);
                    // Closing the main window after the single capture ends the application.
                    window.Close();
                });
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
