/*
 * Starts Avalonia's headless platform for the test assembly. The tests check that every named
 * sample state builds, and that an unknown name makes Main return 2 and list the valid names on
 * standard error. They also open MainWindow on some samples and check that their rows show with no
 * binding warnings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Logging;
using Avalonia.Threading;
using Avalonia.VisualTree;
using Ixritix.Launcher.Samples;
using Ixritix.Launcher.Tests;
using Ixritix.Launcher.Views;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace Ixritix.Launcher.Tests;

public static class TestApp
{
    /// <summary>
    /// The entry point named by the assembly attribute; it runs the real App on the headless
    /// platform.
    /// </summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}

public class WindowTests
{
    [Fact]
    public void Every_sample_builds_its_state_and_an_unknown_one_exits_2()
    {
        foreach (string name in SampleStates.Names)
            Assert.NotEmpty(SampleStates.Create(name).Status);
        Assert.Throws<ArgumentException>(() => SampleStates.Create("no-such-state"));

        // Standard error is swapped for a writer and restored in the finally block, even if the
        // assertion fails.
        TextWriter before = Console.Error;
        StringWriter said = new();
        Console.SetError(said);
        try
        {
            Assert.Equal(2, Program.Main(["--sample", "no-such-state"]));
        }
        finally
        {
            Console.SetError(before);
        }
        // The error output must list every valid sample name, comma-separated.
        Assert.Contains(string.Join(", ", SampleStates.Names), said.ToString());
    }

    // Each sample fills other lists: server cards and added rows, the host row, test pilots.
    [AvaloniaTheory]
    [InlineData("own-server")]
    [InlineData("local-picked")]
    [InlineData("host-running")]
    public void The_window_opens_on_a_sample_and_shows_its_rows_without_binding_errors(string sample)
    {
        BindingLog log = new();
        // The logger is global; this sink collects binding warnings raised while the window is
        // built.
        Logger.Sink = log;
        var view = SampleStates.Create(sample);
        MainWindow window = new() { DataContext = view };
        window.Show();
        // Runs pending UI work, so bindings and layout have settled before the tree is read.
        Dispatcher.UIThread.RunJobs();

        // Only elements that are effectively visible count as shown.
        var shown = window.GetVisualDescendants().Where(v => v.IsEffectivelyVisible).ToList();
        var texts = shown.OfType<TextBlock>().Select(t => t.Text).ToList();
        var typed = shown.OfType<TextBox>().Select(t => t.Text).ToList();
        // Outside the play view, the test pilots' names must appear in text boxes instead.
        if (view.IsPlay)
        {
            foreach (var row in view.Servers.Concat(view.HostServers))
                Assert.Contains(row.Name, texts);
            Assert.Contains(view.Status, texts);
            Assert.Contains(view.PrimaryLabel, texts);
        }
        else
        {
            Assert.NotEmpty(view.TestPilots);
            foreach (var pilot in view.TestPilots)
                Assert.Contains(pilot.Name, typed);
        }
        // Any binding warning fails the test.
        Assert.Empty(log.Lines);
        window.Close();
    }

    private sealed class BindingLog : ILogSink
    {
        public List<string> Lines { get; } = new();

        /// <summary>
        /// Only binding messages at Warning level or higher are kept.
        /// </summary>
        public bool IsEnabled(LogEventLevel level, string area) => level >= LogEventLevel.Warning && area == LogArea.Binding;

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate) =>
            Log(level, area, source, messageTemplate, []);

        public void Log(LogEventLevel level, string area, object? source, string messageTemplate, params object?[] propertyValues)
        {
            if (IsEnabled(level, area))
                Lines.Add($"{messageTemplate} {string.Join(" | ", propertyValues)}");
        }
    }
}
