using System;
using System.Linq;
using Avalonia;
using Ixritix.Launcher.Samples;
namespace Ixritix.Launcher;
/// <summary>
/// The process entry point, and the one place that sets up the Avalonia platform.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] argv)
    {
        // `--sample <name>`: the window opens in that screen instead of the live one.
        int i = Array.IndexOf(argv, "--sample");
        // A trailing `--sample` with no name after it counts as no sample, and the live screen
        // opens.
        string? sample = i >= 0 && i + 1 < argv.Length ? argv[i + 1] : null;
        // Unknown name: say so and stop, rather than open the real launcher.
        if (sample != null && !SampleStates.Names.Contains(sample))
        {
            Console.Error.WriteLine(
                $"No sample state '{sample}'. Known: {string.Join(", ", SampleStates.Names)}.");
            // Exit code 2 marks a bad argument, and no window is created.
            return 2;
        }
        // Both values are set before the lifetime starts, since App reads them once Avalonia
        // initialises it.
        App.StartSample = sample;
        // Remember the argv, so App can see it.
        App.Args = argv;
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(argv);
    }
    // Avalonia needs this exact shape, and the visual designer reads it to preview the
    // window without running it.
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        // Detect the platform rather than pinning one.
        // The X11 options block only takes effect where this ends up being X11.
        .UsePlatformDetect()
        .With(X11);
    /// <summary>
    /// Sets the window class name that X11 window managers see for this launcher.
    /// </summary>
    public static X11PlatformOptions X11 { get; } = new() { WmClass = "FoundersReachLauncher" };
}
