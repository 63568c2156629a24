using System.Diagnostics;
using System.Globalization;

namespace Ixritix.Distribution;

/// <summary>
/// Marks a build as in use by the games started from it. Each start leaves a marker in the build's
/// .in-use folder naming the game's process and its start time, so the mark outlives the launcher
/// and lapses by itself once that process is gone.
/// </summary>
public static class BuildUse
{
    /// <summary>
    /// The build's lock, held while a game starts from it or while it is retired; null when
    /// someone else holds it.
    /// </summary>
    public static IDisposable? TryLock(LauncherPaths paths, string buildId)
    {
        var path = paths.Build(buildId) + ".lock";
        paths.CreateDirectory(paths.Builds);
        paths.Check(path);
        try
        {
            return Lock(path);
        }
        catch (IOException e) when (LauncherDataLock.IsContention(e))
        {
            return null;
        }
    }

    public static bool IsInUse(LauncherPaths paths, string buildId)
    {
        var markers = Markers(paths.Build(buildId));
        paths.Check(markers);
        if (!Directory.Exists(markers)) return false;
        bool used = false;
        foreach (var marker in Directory.GetFiles(markers))
        {
            if (Running(marker)) used = true;
            // A marker whose game has closed is removed, so it never keeps the build.
            else try { File.Delete(marker); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return used;
    }

    /// <summary>Starts a game from the build at buildPath and marks the build as in use for as long as it runs.</summary>
    public static Process Start(string buildPath, ProcessStartInfo info)
    {
        buildPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(buildPath));
        using var lease = Lock(buildPath + ".lock");
        // Checked under the lock, so a build retired meanwhile is never started.
        if (!Directory.Exists(buildPath)) throw new DirectoryNotFoundException("The build was removed. Press Install to get it again.");
        var process = Process.Start(info) ?? throw new InvalidOperationException("The game did not start.");
        try
        {
            var markers = Markers(buildPath);
            Directory.CreateDirectory(markers);
            File.WriteAllText(Path.Combine(markers, process.Id.ToString(CultureInfo.InvariantCulture)), StartTicks(process).ToString(CultureInfo.InvariantCulture));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            // The game runs whether or not the mark could be written.
        }
        return process;
    }

    static string Markers(string buildPath) => Path.Combine(buildPath, ".in-use");

    static FileStream Lock(string path) => new(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);

    static long StartTicks(Process process) => process.StartTime.ToUniversalTime().Ticks;

    /// <summary>
    /// The marker's process still runs, and is the same process, not a later one with its id. Each
    /// process works the start time out on its own, so the times match within a second.
    /// </summary>
    static bool Running(string marker)
    {
        try
        {
            if (!int.TryParse(Path.GetFileName(marker), NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return false;
            using var process = Process.GetProcessById(id);
            return !process.HasExited && long.TryParse(File.ReadAllText(marker).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var ticks)
                && Math.Abs(ticks - StartTicks(process)) < TimeSpan.TicksPerSecond;
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or IOException or System.ComponentModel.Win32Exception)
        {
            return false;
        }
    }
}
