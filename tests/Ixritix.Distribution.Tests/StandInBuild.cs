using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;

namespace Ixritix.Distribution.Tests;

/// <summary>
/// Stand-in builds made by stubs/make-build.sh, once a commit in a test run (the first call waits for
/// the script); every call gives a copy of its own that the caller may change. The folders go when
/// the test run ends.
/// </summary>
public static class StandInBuild
{
    private static readonly string Script = FindScript();
    private static readonly TempFolder Builds = new();
    private static readonly ConcurrentDictionary<string, Lazy<string>> Made = new();
    private static int copies;

    static StandInBuild() => AppDomain.CurrentDomain.ProcessExit += (_, _) => Builds.Dispose();

    /// <summary>A new build folder for the 40-hex commit.</summary>
    public static string Make(string commit)
    {
        var folder = Path.Combine(Builds.Path, Interlocked.Increment(ref copies).ToString(CultureInfo.InvariantCulture));
        Copy(Made.GetOrAdd(commit, key => new(() => Run(key))).Value, folder);
        return folder;
    }

    private static string Run(string commit)
    {
        var folder = Path.Combine(Builds.Path, commit);
        var start = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { Script, commit, folder }) start.ArgumentList.Add(argument);
        using var script = Process.Start(start)!;
        var errors = script.StandardError.ReadToEndAsync();
        script.StandardOutput.ReadToEnd();
        script.WaitForExit();
        if (script.ExitCode != 0) throw new InvalidOperationException("stubs/make-build.sh failed: " + errors.Result);
        return folder;
    }

    // File.Copy keeps the Unix mode, so the program files stay executable.
    private static void Copy(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
        foreach (var directory in Directory.GetDirectories(from)) Copy(directory, Path.Combine(to, Path.GetFileName(directory)));
    }

    private static string FindScript()
    {
        for (var directory = new DirectoryInfo(AppContext.BaseDirectory); directory != null; directory = directory.Parent)
        {
            var script = Path.Combine(directory.FullName, "stubs", "make-build.sh");
            if (File.Exists(script)) return script;
        }
        throw new FileNotFoundException("No stubs/make-build.sh above " + AppContext.BaseDirectory);
    }
}
