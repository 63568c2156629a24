using System.Net.Http.Headers;
using System.Text.Json;

namespace Ixritix.Distribution;

// Replaces a running executable. On Windows it may be renamed while in use.
public sealed partial class LauncherUpdate
{
    /// <summary>
    /// All file operations go through these delegates, so the replacement steps and checkpoints can
    /// be driven without touching real executables.
    /// </summary>
    private readonly Fetcher fetcher;
    private readonly Action<LauncherUpdateStep>? checkpoint;
    private readonly Action<string, string> replace;
    private readonly bool windows;
    private readonly Action<string, string, bool> move;
    private readonly Action<string> delete;

    public LauncherUpdate(Fetcher fetcher) : this(fetcher, null)
    {
    }

    /// <summary>
    /// Keyed by full launcher path; the comparer follows the host file system, so on Windows two
    /// spellings that differ only in case share one entry.
    /// </summary>
    private readonly Dictionary<string, (long Size, string Hash)>
        runningFiles = new(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

    // Only one caller may use the running file cache at a time.
    private readonly SemaphoreSlim runningFileGate = new(1, 1);

    /// <summary>
    /// Null arguments fall back to the real platform and File APIs; the default replace is an
    /// overwriting move, which is a single rename on POSIX.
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
        // The lambda reads this.move, so a substituted move also drives the default replace.
        this.replace = replace
            ?? ((source, destination) => this.move(source, destination, true));
    }

    /// <summary>
    /// Hashes a running launcher at most once per instance; later calls return the first result
    /// even if the file has since changed on disk.
    /// </summary>
    private async Task<(long Size, string Hash)> RunningFile(
        string path,
        CancellationToken ct)
    {
        await runningFileGate.WaitAsync(ct);
        try
        {
            // Checked under the gate, so two concurrent callers never both hash and then both Add,
            // which would throw on the duplicate key.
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

    public async Task<LauncherLook> LookAsync(
        Uri launcherBase,
        string runningPath,
        IEnumerable<string>? arguments = null,
        CancellationToken ct = default)
    {
        var key = await fetcher.launchers.KeyAsync(ct);
        var record = await fetcher.GetJsonAsync(
            new Uri(launcherBase, $"launcher/{runningPath}.json"),
            LauncherJsonContext.Default.LauncherRecord,
            ct);
        // Validation happens before any local hashing, so a record that fails its signature or
        // path check never reaches the running file.
        record.Validate(key, runningPath);
        return new LauncherLook(
            record,
            await RunningFile(LauncherFetch.Child(runningPath), ct),
            arguments);
    }

    /// <summary>
    /// Returns a rollback when a journal exists and recovery reports false; otherwise reports the
    /// launcher size, flagged true only when this instance already hashed it.
    /// </summary>
    public async Task<LauncherSettled> SettleAsync(
        string runningPath,
        CancellationToken ct = default)
    {
        var original = LauncherFetch.Child(runningPath);
        var journal = LauncherFetch.Child(runningPath + ".update.json");
        var extension = windows ? ".exe" : "";
        var update = LauncherFetch.Child(runningPath + ".update" + extension);
        // Recovery may already have finished and left no journal. Check the
        // cache only after confirming that no replacement is in flight.
        if (File.Exists(journal))
        {
            var recovered = await RecoverAsync(original, ct);
            if (!recovered)
            {
                // Dropping both cache entries forces the next look to hash whatever file now sits
                // at each path.
                runningFiles.Remove(original);
                runningFiles.Remove(update);
                return new LauncherRolledBack(update);
            }
        }

        if (runningFiles.TryGetValue(original, out var cached)) return new LauncherSettled(cached.Size, true);

        return new LauncherSettled(new FileInfo(original).Length, false);
    }

    public async Task<LauncherUpdateResult> CheckAsync(
        Uri launcherBase,
        string runningPath,
        IEnumerable<string>? arguments = null,
        CancellationToken ct = default,
        Action<long>? received = null)
    {
        // Any half finished swap is resolved before the record is fetched, so the running file
        // hashed below is the settled one.
        await RecoverAsync(LauncherFetch.Child(runningPath), ct);

        var look = await LookAsync(launcherBase, runningPath, arguments, ct);
        if (!look.Compatible) return new LauncherUpdateUnsupported(
            look.LauncherVersion,
            look.WorldsVersion,
            look.Arguments);
        if (look.Current) return new LauncherCurrent();

        var record = look.Record!;
        var running = record.Platforms[look.Arguments!.Platform];
        var path = LauncherFetch.Child(running.Path);
        var journal = path + ".update.json";
        var update = path + ".update" + record.Extension;
        // The tag pairs version and platform, so a partial download from another version or
        // platform is not resumed as this one.
        var tag = new EntityTagHeaderValue(
            $"\"{record.LauncherVersion}-{look.Arguments!.Platform}\"");
        // Progress counts bytes sent, not launcher versions, so resuming never
        // regresses the value shown to the user.
        var progress = fetcher.CountProgress(received);

        foreach (var step in LauncherCleanup.Steps)
            CheckPath(path + step);
        // A leftover candidate is discarded before any journal is read, so the fetch below always
        // starts from a path it owns.
        if (File.Exists(update)) await DiscardPartialAsync(update, ct);

        // Resume moves only its descriptor, never `update`. That keeps the
        // obsolete-artifact fallback above free to remove the path safely. Give
        // a live partial file to the fetcher only after this file is gone.
        if (File.Exists(journal))
        {
            // This journal is only validated here; a missing, null or malformed one stops the
            // check before anything is downloaded.
            var state = JsonSerializer.Deserialize(
                await File.ReadAllTextAsync(journal, ct),
                DistributionJsonContext.Default.Replacement)
                ?? throw new InvalidDataException("Empty launcher replacement journal.");
            DistributionJson.ValidateHash(state.OldHash);
            DistributionJson.ValidateHash(state.NewHash);
            if (state.OldSize <= 0 || state.NewSize <= 0)
                throw new InvalidDataException("Invalid launcher replacement sizes.");
        }

        string? verified = null;
        var plan = await LauncherFetch.ReplaceAsync(
            path,
            running.Size,
            running.Sha256,
            record.Launcher.Platforms[look.Arguments!.Platform].Size,
            async ct =>
            {
                verified = await fetcher.FetchFileAsync(
                    new Uri(launcherBase, running.Url),
                    update,
                    record.Launcher.Platforms[look.Arguments!.Platform].Size,
                    ct,
                    tag,
                    progress,
                    true,
                    // Running code is limited to the maximum launcher size. A
                    // crafted manifest size must not become a local memory DoS.
                    maxSize: LauncherFetch.MaxFileSize);
                // A download whose hash differs from the signed record is removed at once, so it
                // can never be picked up later as a verified candidate.
                if (verified != record.Launcher.Platforms[look.Arguments!.Platform].Sha256)
                {
                    await DiscardPartialAsync(update, ct);
                    throw new InvalidDataException("Launcher hash mismatch.");
                }
            },
            () => runningFiles.TryGetValue(path, out var cached) ? cached : null,
            LauncherCleanup.Obsolete,
            launcher => NotRunning(launcher, assumeCurrent: false),
            new LauncherArtifactHooks(ct =>
                ValueTask.FromResult((RemoteFiles.Present(path), verified))),
            ct,
            LauncherFetch.YieldFreeze);

        // A rolled back plan still leaves its artifact on disk; it is removed before reporting the
        // launcher as current.
        if (plan is ReplacementRollback rollback) await DiscardPartialAsync(rollback.Artifact, ct);
        if (plan is not ReplacementInstall install) return new LauncherCurrent();

        // A stale verified download can still be redirected onto a newly
        // running executable before a crash. Validate the journal-derived pair too.
        var original = runningFiles.TryGetValue(path, out var observed)
            ? observed
            : (await new FileInfo(path).OpenReadAsync(ct, FileShare.ReadWrite | FileShare.Delete))
                .Using(f => Fetcher.HashAsync(f, ct));
        // TryAdd keeps any entry another caller added meanwhile, so the cache never throws on a
        // duplicate here.
        runningFiles.TryAdd(path, original);
        var observedUpdate = await new FileInfo(update).OpenReadAsync(ct)
            .Using(f => Fetcher.HashAsync(f, ct));
        // Both the running file and the candidate must match the plan exactly; any other pair
        // stops before the journal is written.
        if (original != (install.Original.Size, install.Original.Hash)
            || observedUpdate != (install.Candidate.Size, install.Candidate.Hash))
            throw new InvalidDataException("Launcher replacement files failed verification.");
        return await InstallAsync(
            journal,
            path,
            update,
            record.Launcher.Platforms[look.Arguments!.Platform].Size,
            verified!,
            ct);
    }

    // Recovery and interrupted installation use the same journal checks.
    internal async Task<bool> RecoverAsync(string path, CancellationToken ct = default)
    {
        // Cancellation is honoured only before the first file is touched; once a move starts it
        // runs to completion.
        ct.ThrowIfCancellationRequested();

        var journal = path + ".update.json";
        var update = path + ".update";
        string[] scratch = { path + ".old", path + ".old.pending", path + ".restore"};
        // Validate path shape before trusting a journal left by another writer.
        foreach (var candidate in new[] { path, journal, update }.Concat(scratch))
            CheckPath(candidate);

        // With no journal there is nothing to finish, but leftover scratch from an earlier run is
        // still swept.
        if (!File.Exists(journal))
        {
            Sweep(path);
            return false;
        }
        var state = JsonSerializer.Deserialize(
            await File.ReadAllTextAsync(journal, ct),
            DistributionJsonContext.Default.Replacement)
            ?? throw new InvalidDataException("Empty launcher replacement journal.");
        DistributionJson.ValidateHash(state.OldHash);
        DistributionJson.ValidateHash(state.NewHash);
        if (state.OldSize <= 0 || state.NewSize <= 0)
            throw new InvalidDataException("Invalid launcher replacement sizes.");

        // Order matters: the new hash is checked first, so a launcher that is already installed is
        // never mistaken for one needing restore.
        if (await Matches(path, state.NewSize, state.NewHash, ct))
        {
            // The Unix rename is the install commit point. Later work only
            // removes the exact candidate and recovery scratch files it names.
            Cleanup(path);
            return false;
        }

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

        // A missing launcher means a crash between the two Windows moves; the candidate is
        // preferred over the backup.
        if (!File.Exists(path))
        {
            if (await Matches(update, state.NewSize, state.NewHash, ct))
            {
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

            // Neither file verifies, so both are kept rather than deleted and the recovery can be
            // finished by hand.
            throw new IOException("The launcher replacement needs recovery, but no verified launcher is available. Keep its .old and .update files.");
        }

        // With no verified backup the present launcher is kept; the candidate survives only if it
        // still verifies.
        if (!await Matches(path + ".old", state.OldSize, state.OldHash, ct))
        {
            Cleanup(path, await Matches(update, state.NewSize, state.NewHash, ct));
            return false;
        }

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
            // Copying instead of renaming keeps .old intact until the restored file is safely in
            // place.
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
        // Re-verifies both files just before moving them, so a candidate changed since the check
        // is never installed.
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

        // An existing verified backup is reused, so a repeated run does not replace it with a
        // partial copy.
        if (!await Matches(path + ".old", state.OldSize, state.OldHash, ct))
        {
            await DurableCopy(path, path + ".old.pending", ct);
            checkpoint?.Invoke(LauncherUpdateStep.BackupWritten);
            // The copy goes to .old.pending first and is renamed afterwards, so .old is only ever
            // a complete, flushed file.
            move(path + ".old.pending", path + ".old", true);
            checkpoint?.Invoke(LauncherUpdateStep.BackupSaved);
        }

        ct.ThrowIfCancellationRequested();
        ReplaceIntoPlace(path + ".update", path, LauncherReplaceStep.MoveUpdate);
        checkpoint?.Invoke(LauncherUpdateStep.Replaced);
    }

    /// <summary>
    /// Order: scratch, then candidate, then journal last, so an interruption still leaves a journal
    /// for the next recovery.
    /// </summary>
    private void Cleanup(string path, bool preserveUpdate = false)
    {
        Sweep(path);
        checkpoint?.Invoke(LauncherUpdateStep.OldRemoved);
        if (!preserveUpdate)
        {
            delete(path + ".update");
            checkpoint?.Invoke(LauncherUpdateStep.UpdateRemoved);
        }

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
        // Flush(true) forces the bytes to disk before any rename depends on them; FlushAsync alone
        // only empties the stream buffer.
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
        // The size is compared first, so a file of the wrong length is never hashed.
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
        foreach (var exact in new[] { ".old", ".old.pending", ".restore" })
            // Leaving an interrupted scratch is safer than failing recovery.
            try { delete(path + exact); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private void MoveIntoPlace(
        string source,
        string destination,
        LauncherReplaceStep step)
    {
        try
        {
            // No overwrite: an existing destination fails the move instead of being destroyed.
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
            // Step one: the running file is renamed aside first, so it is never overwritten in
            // place.
            move(path, aside, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            throw new LauncherReplaceException(LauncherReplaceStep.MoveAside, error);
        }
        checkpoint?.Invoke(LauncherUpdateStep.MovedAside);

        try
        {
            move(source, path, false);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            LauncherReplaceException? rollback = null;
            try
            {
                // Puts the original back when the candidate could not be moved in; if this also
                // fails, both errors are reported together.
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
