using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Ixritix.Distribution;
using Ixritix.Launcher.Logic;

using AvaloniaApplication = Avalonia.Application;

namespace Ixritix.Launcher.Views;

public sealed partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
#if DEBUG
        this.AttachDevTools();
#endif
        Closed += (_, _) =>
        {
            if (AvaloniaApplication.Current is App app)
            {
                app.Keepalive.Release();
                app.Shutdown();
            }
        };
        PointerPressed += (_, e) =>
        {
            if (e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)
                BeginMoveDrag(e);
        };

        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
            && AvaloniaApplication.Current?.ActualThemeVariant == Avalonia.Styling.ThemeVariant.Dark)
        {
            if (!InIxritixHost())
                Content = new NSVisualEffectView { Child = (Control)Content! };
        }
        else if (TryExtendGlassBelow())
            Background = Brushes.Transparent;
    }

    internal static bool InIxritixHost() =>
        Environment.GetEnvironmentVariable("IS_IXRITIX_HOST") is "1" or "true"
        && Environment.GetEnvironmentVariable("UIDRIVEN") != "noupdate";

    bool TryExtendGlassBelow() =>
        GlassWindow.TryGlassWindow(
            TryGetPlatformHandle()?.Handle ?? IntPtr.Zero,
            new NSApplication.GlassBelow(0 / RenderScaling, 248, 20, 47),
            err => Trace.WriteLine($"glass: {err}"));
}
