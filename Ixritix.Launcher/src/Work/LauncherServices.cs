using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Ixritix.Distribution;
namespace Ixritix.Launcher.Work;
/// <summary>
/// The contract behind the window: what a player presses and what it is connected to.
/// The window keeps the controls, the text, the timer and the tray; every rule behind
/// them is one of the functions this passes on.
/// </summary>
public sealed partial class LauncherServices
{
    public required LauncherPaths Paths { get; init; }
    /// <summary>Where the newest directory is fetched from.</summary>
    public required Func<CancellationToken, Task<DirectoryFetchResult>> FetchDirectory { get; init; }
    /// <summary>
    /// Optional; while it is null the launcher does not update itself. The Action&lt;long&gt;
    /// reports progress as a count.
    /// </summary>
    public Func<LauncherDirectory, CancellationToken, Action<long>, Task<LauncherUpdateResult>>? SelfUpdate { get; init; }
    public Func<LauncherDirectory, CancellationToken, Task<LauncherLook>>? LookLauncher { get; init; }
    public Func<CancellationToken, Task<LauncherSettled>>? SettleLauncher { get; init; }
    public bool ReplaceLauncherAtStart { get; }
    public Action<string>? Restart { get; init; }
    public StatusClient Status { get; } = new();
    public Fetcher Fetcher { get; init; } = new();
    /// <summary>
    /// The part name passed to StartGame with every launch.
    /// </summary>
    public string Part { get; } = "client-windows";
    /// <summary>The game's start route, switches and log file included.</summary>
    public Func<GameLaunch, CancellationToken, Task<Process>> StartGame { get; } =
        async (start, ct) => await GameStart.StartAsync(
            start.BuildPath, start.Part, start.Observed, start.PilotName, start.Slot,
            start.Switches, start.LogFile, start.Status, ct,
            start.ServerName, start.ServerAddress);
    public TimeSpan LookInterval { get; } = TimeSpan.FromMinutes(5);
    /// <summary>The build on disk, read once.</summary>
    public string? LauncherBuild { get; } = OwnBuild();
    /// <summary>The executable actually running.</summary>
    public string? RunningPath { get; } = Environment.ProcessPath;
    /// <summary>
    /// By default the action runs at once on the caller's thread; a host can supply one that queues
    /// it instead.
    /// </summary>
    public Action<Action> Post { get; init; } = action => action();
    public Action? Progressed { get; }
    public Action<string> OpenFolder { get; } = OpenInFileManager;
    public Func<Uri, Task<bool>> OpenLink { get; init; } = OpenInBrowser;
    /// <summary>
    /// Passing the folder through ArgumentList quotes it as one argument, so spaces in the path do
    /// not split it.
    /// </summary>
    static void OpenInFileManager(string folder)
    {
        var startInfo = new ProcessStartInfo("explorer.exe");
        startInfo.ArgumentList.Add(folder);
        startInfo.UseShellExecute = false;
        Process.Start(startInfo)?.Dispose();
    }
    /// <summary>
    /// Opened through the shell so the system's default handler takes the link. The result is
    /// always true, even when Start returns no process.
    /// </summary>
    static Task<bool> OpenInBrowser(Uri link)
    {
        var startInfo = new ProcessStartInfo(link.AbsoluteUri);
        startInfo.UseShellExecute = true;
        Process.Start(startInfo)?.Dispose();
        return Task.FromResult(true);
    }
    public TimeProvider Clock { get; } = TimeProvider.System;
    /// <summary>
    /// One tenth of a second.
    /// </summary>
    public TimeSpan ProgressInterval { get; } = TimeSpan.FromMilliseconds(100);
}
