/*
 * Deletes build folders that no server still needs, plus unneeded staging folders, and reports how
 * many distinct builds were removed and how many bytes were freed. Run first trims LauncherState
 * to the servers passed in, then keeps every build a server last saw, adding the newest installed
 * build as a fallback when a needed build is not installed. Folders are not deleted in place:
 * Retire takes a BuildUse lock, moves the folder under .retired and deletes it there, and
 * RetryRetired clears whatever an earlier pass left behind. Errors are logged per folder so one
 * failure does not stop the rest.
 */
using System.Security.Cryptography;

namespace Ixritix.Distribution;

public sealed record BuildRetentionResult(int BuildsRemoved, long BytesFreed);

public sealed class BuildRetention
{
    LauncherPaths paths;
    /// <summary>
    /// Replaceable from within the assembly; defaults to Directory.Move and is called for each
    /// folder moved into .retired.
    /// </summary>
    internal Action<string, string> MoveBuild { get; set; }

    public BuildRetention(LauncherPaths paths)
    {
        this.paths = paths;
        MoveBuild = Directory.Move;
    }

    /// <summary>
    /// Mutates state by dropping servers not in servers, matched case-insensitively. If a listed
    /// server has no recorded build, nothing is deleted and the result is zero. With part set, a
    /// build counts as installed only when that part's folder and its .json file both exist;
    /// without it, any default part suffices.
    /// </summary>
    public BuildRetentionResult Run(LauncherState state, IEnumerable<string> servers, string part = null, Action<string> log = null)
    {
        state.Validate();
        if (part != null) Parts.Validate(part);
        var listed = servers.ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var id in state.LastSeenBuilds.Keys.Where(s => !listed.Contains(s)).ToArray()) state.RemoveServer(id);
        if (listed.Any(s => !state.LastSeenBuilds.ContainsKey(s))) return new BuildRetentionResult(0, 0);
        var needed = state.LastSeenBuilds.Values.ToHashSet(StringComparer.Ordinal);
        var kept = new HashSet<string>(needed, StringComparer.Ordinal);
        var removed = new HashSet<string>(StringComparer.Ordinal);
        long freed = 0;
        try
        {
            var builds = BuildFolders(paths.Builds);
            var installed = builds.Where(id => (part == null ? Defaults.Parts : [part]).Any(part => { var root = Path.Combine(paths.Build(id), part); var json = root + ".json"; paths.Check(root); paths.Check(json); return Directory.Exists(root) && File.Exists(json); }))
                .ToHashSet(StringComparer.Ordinal);
            // When a needed build is missing, the installed build with the latest write time is
            // also kept, ties broken by ordinal id order, so one installed build survives.
            if (needed.Any(id => !installed.Contains(id))) {
                var latest = installed.OrderByDescending(id => Directory.GetLastWriteTimeUtc(paths.Build(id))).ThenBy(id => id, StringComparer.Ordinal).FirstOrDefault();
                if (latest != null) kept.Add(latest);
            }
            // removed is a set, so an id deleted from both builds and staging counts once while
            // its bytes are added on each deletion.
            void Record(string id, long bytes)
            {
                removed.Add(id);
                freed += bytes;
            }
            RetryRetired(log, Record);
            foreach (var id in builds.Where(id => !kept.Contains(id))) Attempt(() => Retire(paths.Build(id), id, log, Record), log);
            // Staging folders are compared against needed, not kept, so the fallback build is not
            // preserved in staging.
            foreach (var id in BuildFolders(paths.Staging).Where(id => !needed.Contains(id))) Attempt(() => Retire(Path.Combine(paths.Staging, id), id, log, Record), log);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { log?.Invoke("old builds: " + error.Message); }
        return new BuildRetentionResult(removed.Count, freed);
    }

    string Retired => Path.Combine(paths.Root, ".retired");
    /// <summary>
    /// Returns builds that no server last saw and that BuildUse does not report in use, in ordinal
    /// order; leftovers in .retired are cleared first.
    /// </summary>
    public IReadOnlyList<string> Removable(LauncherState state)
    {
        state.Validate();
        paths.Check(paths.Builds);
        RetryRetired();
        var retained = state.LastSeenBuilds.Values.ToHashSet(StringComparer.Ordinal);
        return [..BuildFolders(paths.Builds).Where(id => { paths.Check(paths.Build(id)); return !retained.Contains(id) && !BuildUse.IsInUse(paths, id); }).OrderBy(id => id, StringComparer.Ordinal)];
    }

    /// <summary>
    /// No log is passed, so a failed move returns silently, while an InvalidDataException from the
    /// tree walk reaches the caller.
    /// </summary>
    public void Remove(string buildId) => Retire(paths.Build(buildId), buildId);

    /// <summary>
    /// Does nothing when the path is gone, the lock cannot be taken or the build is in use; the
    /// lease is held until the method returns.
    /// </summary>
    void Retire(string path, string buildId, Action<string> log = null, Action<string, long> removed = null)
    {
        paths.Check(path);
        if (!Directory.Exists(path) && !LauncherFileSystem.IsLink(path)) return;
        using var retiredLease = BuildUse.TryLock(paths, buildId);
        if (retiredLease == null || BuildUse.IsInUse(paths, buildId)) return;
        // A link is deleted directly and recorded with zero bytes, so its target is neither walked
        // nor counted.
        if (LauncherFileSystem.IsLink(path))
        {
            Directory.Delete(path);
            removed?.Invoke(buildId, 0);
        }
        else
        {
            // The tree is walked before the move so an error in the walk stops retirement while
            // the folder is still in place.
            var bytes = ValidateTree(path);
            paths.CreateDirectory(Retired);
            var destination = Path.Combine(Retired, buildId);
            paths.Check(destination);
            // A leftover with the same id in .retired is cleared first; if it survives, the move
            // is skipped.
            if (Directory.Exists(destination)) { DeleteRetired(destination, log, removed); if (Directory.Exists(destination)) return; }
            // On Linux, a move failing with 18 in the low 16 bits of HResult falls back to
            // deleting the folder where it is; other I/O or access errors are logged and the
            // folder stays.
            try { MoveBuild.Invoke(path, destination); }
            catch (IOException error) when (OperatingSystem.IsLinux() && (error.HResult & 0xffff) is 18) { DeleteRetired(path, log, removed); return; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { log?.Invoke("old builds: could not retire " + buildId + ": " + error.Message); return; }
            // Deleting after the move means a partial delete leaves debris only under .retired,
            // for RetryRetired to finish on a later pass.
            DeleteRetired(destination, log, removed);
        }
    }

    string[] BuildFolders(string root)
    {
        paths.Check(root);
        // Only direct subfolders named like a build id are returned; a missing root gives an empty
        // array.
        return Directory.Exists(root) ? [..Directory.EnumerateDirectories(root).Select(Path.GetFileName).OfType<string>().Where(IsBuildId)] : [];
    }
    /// <summary>
    /// Same rule as BuildId.Validate, but a null id is not checked.
    /// </summary>
    internal static bool IsBuildId(string id) => id.Length == 40 && id.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c));
    /// <summary>
    /// Catches the same three exception kinds as Run, so one failing folder is logged and the loop
    /// moves on.
    /// </summary>
    static void Attempt(Action action, Action<string> log) { try { action(); } catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException) { log?.Invoke("old builds: " + error.Message); } }

    void RetryRetired(Action<string> log = null, Action<string, long> removed = null)
    {
        // Each retired folder is deleted only while holding its BuildUse lease and when not
        // reported in use; otherwise it waits for a later pass.
        foreach (var id in BuildFolders(Retired)) Attempt(() => { using var lease = BuildUse.TryLock(paths, id); if (lease != null && !BuildUse.IsInUse(paths, id)) DeleteRetired(Path.Combine(Retired, id), log, removed); }, log);
    }

    void DeleteRetired(string path, Action<string> log = null, Action<string, long> removed = null)
    {
        // Bytes are measured before deletion and reported under the folder name;
        // InvalidDataException is not caught here and passes to the caller.
        try { paths.Check(path); var bytes = ValidateTree(path); Directory.Delete(path, true); removed?.Invoke(Path.GetFileName(path), bytes); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { log?.Invoke("old builds: could not delete " + path + ": " + error.Message); }
    }

    long ValidateTree(string root)
    {
        long total = 0;
        paths.Check(root);
        // Links are neither followed nor counted: a tree with a 100-byte file, a subfolder holding
        // a 20-byte file, and a link totals 120.
        if (LauncherFileSystem.IsLink(root)) return 0;
        foreach (var child in Directory.EnumerateFileSystemEntries(root))
            if (!LauncherFileSystem.IsLink(child))
        {
            paths.Check(child);
            total += Directory.Exists(child) ? ValidateTree(child) : new FileInfo(child).Length;
        }
        return total;
    }
}
