/*
 * Self-updates the launcher executable and recovers from a replacement that a crash or failure
 * interrupted. LookAsync and CheckAsync fetch the published record for this OS and compare its
 * size and SHA-256 with the running file. CheckAsync then downloads the candidate to path.update,
 * writes path.update.json (the journal) and calls Finish. Finish installs the candidate with a
 * rename on Unix, or with move-aside-then-move on Windows. RecoverAsync and SettleAsync use the
 * journal plus hashes of path, .update and .old to decide whether to clean up, complete the
 * install or restore the original. The constructor's delegates and checkpoint let callers
 * substitute file operations and observe each step.
 */
using System.Net;
using System.Text.Json;

namespace Ixritix.Distribution;

// Replaces a running executable. On Windows it may be renamed while in use.
public sealed partial class LauncherUpdate
{
    private readonly Fetcher fetcher;
    private readonly Action<LauncherUpdateStep>? checkpoint;
    private readonly Action<string, string> replace;
    private readonly bool windows;
    private readonly Action<string, string, bool> move;
    private readonly Action<string> delete;

    /// <summary>
    /// Uses the real platform, File.Move and File.Delete, and reports no checkpoints.
    /// </summary>
    public LauncherUpdate(Fetcher fetcher) : this(fetcher, null)
    {
    }

    /// <summary>
    /// Caches the size and hash of each running executable by full path, so repeated looks hash the
    /// file once. Keys compare case-insensitively when the actual OS is Windows.
    /// </summary>
    private readonly Dictionary<string, (long Size, string Hash)>
        runningFiles = new(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

    // Only one caller may use the running file cache at a time.
    private readonly SemaphoreSlim runningFileGate = new(1, 1);

    /// <summary>
    /// Any omitted delegate falls back to the real file system. The default replace is an
    /// overwriting move, which on Unix is a single rename over the destination.
    /// </summary>
    internal LauncherUpdate(
        Fetcher fetcher,
        Action<LauncherUpdateStep>? checkpoint,
        Action<string, string>? replace = null,
        bool? windows = null,
        Action<string, string, bool>? move = null,
        Action<string>? delete = null)
    {
        this.fetcher = fetcher;
        this.checkpoint = checkpoint;
        this.windows = windows ?? OperatingSystem.IsWindows();
        this.move = move ?? File.Move;
        this.delete = delete ?? File.Delete;
        this.replace = replace
            ?? ((source, destination) => this.move(source, destination, true));
    }

    /// <summary>
    /// Returns the cached pair if present; otherwise hashes the file and stores the result. The
    /// cache holds that result for every later call on the same path.
    /// </summary>
    private async Task<(long Size, string Hash)> RunningFile(
        string path,
        CancellationToken ct)
    {
        await runningFileGate.WaitAsync(ct);
        try
        {
            if (runningFiles.TryGetValue(path, out var cached)) return cached;

            await using var input = File.OpenRead(path);
            var size = input.Length;
            var hash = await Fetcher.HashAsync(input, ct);
            var result = (size, hash);
            runningFiles.Add(path, result);
            return result;
        }
        finally
        {
            runningFileGate.Release();
        }
    }

    /// <summary>
    /// Whether the launcher published for this OS is another file than the running one, its size
    /// and where it downloads from; a failure comes back with its reason.
    /// </summary>
    public async Task<LauncherLook> LookAsync(
        Uri launcherBase,
        string runningPath,
        IEnumerable<string>? arguments = null,
        CancellationToken ct = default)
    {
        // Only a cancellation the caller asked for escapes. Other exceptions, such as network, I/O
        // or validation errors, come back inside the result.
        try
        {
            var record = await PublishedAsync(launcherBase, ct);
            if (record == null)
                return new LauncherLook(false) { State = LauncherLookState.NotPublished };
            var running = await RunningFile(Path.GetFullPath(runningPath), ct);
            // Compares the (size, hash) tuple field by field. A different size or hash reports an
            // update as available.
            return new LauncherLook(running != (record.Size, record.Sha256), record.Size)
            {
                DownloadUrl = Fetcher.Resolve(launcherBase, record.Path),
            };
        }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            return new LauncherLook(false, 0, e.Message, e);
        }
    }

    /// <summary>
    /// At start: finishes or rolls back a replacement an earlier run left. Updated when the
    /// running file is the new launcher the journal names; RestartNeeded when recovery moved
    /// another launcher onto the running path.
    /// </summary>
    public async Task<LauncherSettled> SettleAsync(
        string runningPath,
        CancellationToken ct = default)
    {
        // Evaluated before RecoverAsync runs, so "updated" reflects the state the earlier run
        // left. If the running file already matches the journal's new size and hash, recovery then
        // only cleans up and returns false.
        var path = Path.GetFullPath(runningPath);
        try
        {
            var journal = path + ".update.json";
            // The `is var state` pattern always succeeds. It exists only to bind the journal
            // inside the && chain, so the journal is read only when the file exists.
            var updated = File.Exists(journal)
                && await ReadJournal(journal, ct) is var state
                && await Matches(path, state.NewSize, state.NewHash, ct);
            var moved = await RecoverAsync(path, ct);
            return new LauncherSettled(updated, moved);
        }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            return new LauncherSettled(false, false, e.Message, e);
        }
    }

    /// <summary>
    /// Downloads the published launcher beside the running one as .update, verified by size and
    /// hash, writes the journal and swaps it in; the answer asks for a restart into the path.
    /// </summary>
    public async Task<LauncherUpdateResult> CheckAsync(
        Uri launcherBase,
        string runningPath,
        IEnumerable<string>? arguments = null,
        CancellationToken ct = default,
        Action<long>? received = null)
    {
        var path = Path.GetFullPath(runningPath);
        try
        {
            // A recovery that moved a launcher onto the path asks the caller to restart into it,
            // without checking for a newer publication.
            if (await RecoverAsync(path, ct))
                return new LauncherUpdateResult(true, path);

            // A leftover candidate is discarded once no journal needs it, so the fetch below always
            // starts from a path it owns.
            var update = path + ".update";
            if (File.Exists(update)) delete(update);

            var record = await PublishedAsync(launcherBase, ct);
            var running = await RunningFile(path, ct);
            // A missing publication or an identical file means there is nothing to do. In that
            // case no download and no journal are written.
            if (record == null || running == (record.Size, record.Sha256))
                return new LauncherUpdateResult(false, null);

            // FetchAsync receives the expected size and hash so it can verify the download.
            await fetcher.FetchAsync(Fetcher.Resolve(launcherBase, record.Path), update, record.Size, record.Sha256, received, null, ct);
            // Copies the running file's permission bits onto the candidate so the executable bit
            // survives.
            if (!OperatingSystem.IsWindows())
                File.SetUnixFileMode(update, File.GetUnixFileMode(path));
            checkpoint?.Invoke(LauncherUpdateStep.Downloaded);

            // The journal records both generations. That lets recovery tell old from new purely by
            // content, whichever file sits at the path.
            var state = new Replacement(running.Size, running.Hash, record.Size, record.Sha256);
            // Only after this journal write does a leftover .update count as an install in
            // progress rather than a stale candidate.
            LauncherFileSystem.AtomicText(Path.GetDirectoryName(path)!, path + ".update.json",
                DistributionJson.Serialize(state));
            checkpoint?.Invoke(LauncherUpdateStep.JournalSaved);
            await Finish(path, state, ct);
            return new LauncherUpdateResult(true, path);
        }
        catch (Exception e) when (!(e is OperationCanceledException && ct.IsCancellationRequested))
        {
            return new LauncherUpdateResult(false, null, e.Message, e);
        }
    }

    /// <summary>
    /// The record FileHostStore.PublishLauncher wrote for this OS, or null when the file host has
    /// none.
    /// </summary>
    private async Task<LauncherRecord?> PublishedAsync(Uri launcherBase, CancellationToken ct)
    {
        // An HTTP 404 means no launcher has been published. Any other HTTP or JSON error
        // propagates to the public caller's catch.
        string text;
        try
        {
            text = await fetcher.GetTextAsync(
                Fetcher.Resolve(launcherBase, $"launcher/{(windows ? "windows" : "linux")}.json"), null, ct);
        }
        catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
        {
            return null;
        }

        LauncherRecord record;
        try { record = DistributionJson.Deserialize<LauncherRecord>(text); }
        catch (JsonException e) { throw new InvalidDataException("Invalid launcher record.", e); }
        DistributionJson.ValidateRelativePath(record.Path);
        DistributionJson.ValidateHash(record.Sha256);
        // Rejects a record whose download path lies outside launcher/, and any record with a zero
        // or negative size.
        if (!record.Path.StartsWith("launcher/", StringComparison.Ordinal) || record.Size <= 0)
            throw new InvalidDataException("Invalid launcher record.");
        return record;
    }

    private static async Task<Replacement> ReadJournal(string journal, CancellationToken ct)
    {
        // A JSON literal null deserializes to null and is reported as an empty journal.
        var state = JsonSerializer.Deserialize(
            await File.ReadAllTextAsync(journal, ct),
            DistributionJsonContext.Default.Replacement)
            ?? throw new InvalidDataException("Empty launcher replacement journal.");
        DistributionJson.ValidateHash(state.OldHash);
        DistributionJson.ValidateHash(state.NewHash);
        if (state.OldSize <= 0 || state.NewSize <= 0)
            throw new InvalidDataException("Invalid launcher replacement sizes.");
        return state;
    }

    // Recovery and interrupted installation use the same journal checks.
    internal async Task<bool> RecoverAsync(string path, CancellationToken ct = default)
    {
        // Checks cancellation before any file is touched. Later steps may move files, and stopping
        // between them would leave a half-recovered state.
        ct.ThrowIfCancellationRequested();

        var journal = path + ".update.json";
        var update = path + ".update";
        string[] scratch = { path + ".old", path + ".old.pending", path + ".restore"};
        // Validate path shape before trusting a journal left by another writer.
        foreach (var candidate in new[] { path, journal, update }.Concat(scratch))
            CheckPath(candidate);

        // Without a journal, no install is in progress. Only the scratch names are removed;
        // .update is left for CheckAsync to discard.
        if (!File.Exists(journal))
        {
            Sweep(path);
            return false;
        }
        var state = await ReadJournal(journal, ct);

        // The path already holds the new launcher, so the install committed and only leftovers
        // remain.
        if (await Matches(path, state.NewSize, state.NewHash, ct))
        {
            // The Unix rename is the install commit point. Later work only
            // removes the exact candidate and recovery scratch files it names.
            Cleanup(path);
            return false;
        }

        // The path still holds the original: either the install never reached the rename, or the
        // candidate is gone.
        if (await Matches(path, state.OldSize, state.OldHash, ct))
        {
            if (await Matches(update, state.NewSize, state.NewHash, ct))
            {
                // A repeated recovery must not overwrite an older backup.
                await Finish(path, state, ct);
                return true;
            }

            // A stale journal cannot name a completely different replacement
            // from another operation with the same hashes. Leave the original
            // untouched and discard only the old pair plus exact scratch files.
            Cleanup(path);
            return false;
        }

        // Reached only when the path holds neither generation. A missing path is the Windows gap
        // between moving the original aside and moving the candidate in.
        if (!File.Exists(path))
        {
            if (await Matches(update, state.NewSize, state.NewHash, ct))
            {
                // The journal is not removed here. The next recovery finds the path matching the
                // new hash and cleans up then.
                MoveIntoPlace(
                    update,
                    path,
                    LauncherReplaceStep.MoveUpdate);
                checkpoint?.Invoke(LauncherUpdateStep.Replaced);
                return true;
            }

            if (await Matches(path + ".old", state.OldSize, state.OldHash, ct))
            {
                MoveIntoPlace(
                    path + ".old",
                    path,
                    LauncherReplaceStep.RestoreOriginal);
                checkpoint?.Invoke(LauncherUpdateStep.Restored);
                Cleanup(path);
                return true;
            }

            // Nothing verified can be put back, so the journal and every file stay for manual
            // recovery.
            throw new IOException("The launcher replacement needs recovery, but no verified launcher is available. Keep its .old and .update files.");
        }

        // The path holds an unknown file and no verified backup exists. The journal is dropped,
        // but a verified .update is kept.
        if (!await Matches(path + ".old", state.OldSize, state.OldHash, ct))
        {
            Cleanup(path, await Matches(update, state.NewSize, state.NewHash, ct));
            return false;
        }

        // Restores .old over an unknown file at the path. On Windows the unknown file goes to
        // .restore; on Unix a copy of .old is renamed over the path, keeping .old until cleanup
        // succeeds.
        if (windows)
        {
            MoveAsideAndInstall(
                path + ".old",
                path,
                path + ".restore",
                LauncherReplaceStep.RestoreOriginal);
        }
        else
        {
            await DurableCopy(path + ".old", path + ".restore", ct);
            ReplaceIntoPlace(
                path + ".restore",
                path,
                LauncherReplaceStep.RestoreOriginal);
        }

        checkpoint?.Invoke(LauncherUpdateStep.Restored);
        Cleanup(path);
        return true;
    }

    private async Task Finish(
        string path,
        Replacement state,
        CancellationToken ct)
    {
        // Both files are re-verified immediately before moving them, so a candidate changed after
        // download is never installed.
        if (!await Matches(path, state.OldSize, state.OldHash, ct)
            || !await Matches(path + ".update", state.NewSize, state.NewHash, ct))
            throw new InvalidDataException("Launcher replacement files failed verification.");

        ct.ThrowIfCancellationRequested();
        if (windows)
        {
            MoveAsideAndInstall(
                path + ".update",
                path,
                path + ".old",
                LauncherReplaceStep.MoveUpdate);
            checkpoint?.Invoke(LauncherUpdateStep.Replaced);
            return;
        }

        // Writes the backup only if no verified .old exists. The copy goes to .old.pending first
        // and is then moved to .old, so .old only ever appears complete.
        if (!await Matches(path + ".old", state.OldSize, state.OldHash, ct))
        {
            await DurableCopy(path, path + ".old.pending", ct);
            checkpoint?.Invoke(LauncherUpdateStep.BackupWritten);
            move(path + ".old.pending", path + ".old", true);
            checkpoint?.Invoke(LauncherUpdateStep.BackupSaved);
        }

        ct.ThrowIfCancellationRequested();
        // This rename is the commit point. Before it, recovery sees the old hash at the path;
        // after it, recovery sees the new hash.
        ReplaceIntoPlace(path + ".update", path, LauncherReplaceStep.MoveUpdate);
        checkpoint?.Invoke(LauncherUpdateStep.Replaced);
    }

    private void Cleanup(string path, bool preserveUpdate = false)
    {
        // Scratch-file errors are swallowed by Sweep. Deleting .update and the journal can still
        // throw.
        Sweep(path);
        checkpoint?.Invoke(LauncherUpdateStep.OldRemoved);
        if (!preserveUpdate)
        {
            delete(path + ".update");
            checkpoint?.Invoke(LauncherUpdateStep.UpdateRemoved);
        }

        // The journal goes last, so an interruption during cleanup still leaves it for the next
        // recovery.
        delete(path + ".update.json");
        checkpoint?.Invoke(LauncherUpdateStep.JournalRemoved);
    }

    private static async Task DurableCopy(
        string source,
        string target,
        CancellationToken ct)
    {
        await using var input = File.OpenRead(source);
        var options = new FileStreamOptions
        {
            Access = FileAccess.Write,
            Mode = FileMode.Create,
            Share = FileShare.None,
            BufferSize = 65536,
            Options = FileOptions.Asynchronous,
        };
        await using var output = new FileStream(target, options);
        await input.CopyToAsync(output, ct);
        await output.FlushAsync(ct);
        // After the managed flush, Flush(true) also asks the OS to write its buffers to disk. This
        // matters before a rename relies on the copy.
        output.Flush(true);
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, File.GetUnixFileMode(source));
    }

    private static async Task<bool> Matches(
        string path,
        long size,
        string hash,
        CancellationToken ct)
    {
        if (!File.Exists(path)) return false;
        await using var file = File.OpenRead(path);
        // Checks the length first, so a file of the wrong size is never hashed.
        return file.Length == size
            && await Fetcher.HashAsync(file, ct) == hash;
    }

    private static void CheckPath(string path)
        => LauncherFileSystem.Check(
            Path.GetDirectoryName(Path.GetFullPath(path)),
            path);

    // Old files and restore scratch represent obsolete launcher generations.
    // Exact, case-sensitive names keep unrelated files out of the cleanup set.
    private void Sweep(string path)
    {
        foreach (var suffix in new[] { ".old", ".old.pending", ".restore" })
            // Leaving an interrupted scratch is safer than failing recovery.
            try { delete(path + suffix); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void MoveIntoPlace(
        string source,
        string destination,
        LauncherReplaceStep step)
    {
        try
        {
            move(source, destination, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LauncherReplaceException(step, error);
        }
    }

    // POSIX rename can replace the destination in one filesystem operation.
    private void ReplaceIntoPlace(
        string source,
        string destination,
        LauncherReplaceStep step)
    {
        try
        {
            replace(source, destination);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LauncherReplaceException(step, error);
        }
    }

    // Windows cannot atomically replace a running executable. Preserve the old
    // file before moving the verified candidate; recovery handles a crash gap.
    private void MoveAsideAndInstall(
        string source,
        string path,
        string aside,
        LauncherReplaceStep step)
    {
        try
        {
            move(path, aside, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LauncherReplaceException(LauncherReplaceStep.MoveAside, error);
        }
        // From here until the next move succeeds, the path is empty. Recovery covers this gap
        // through the path-missing branch.
        checkpoint?.Invoke(LauncherUpdateStep.MovedAside);

        try
        {
            move(source, path, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // When putting the original back also fails, that failure travels with the install
            // error so both are reported.
            LauncherReplaceException? rollback = null;
            try
            {
                move(aside, path, false);
            }
            catch (Exception restoreError)
                when (restoreError is IOException or UnauthorizedAccessException)
            {
                rollback = new LauncherReplaceException(
                    LauncherReplaceStep.RestoreOriginal,
                    restoreError);
            }

            throw new LauncherReplaceException(step, error, rollback);
        }
    }

    internal sealed record Replacement(
        long OldSize,
        string OldHash,
        long NewSize,
        string NewHash);
}
