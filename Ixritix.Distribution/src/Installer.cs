using System.Security.Cryptography;

namespace Ixritix.Distribution;

/// <summary>
/// Installs one part of a build from a file host. Chunks download into staging/&lt;id&gt;/&lt;part&gt;/
/// and stay there until the part is in place, so a cancel, a dropped connection or a closed
/// launcher resumes on the next press. The part moves to builds/&lt;id&gt;/&lt;part&gt;/ and its
/// manifest is written last, so a half-installed build never counts as installed.
/// </summary>
public sealed class Installer
{
    private readonly LauncherPaths paths;
    private readonly Fetcher fetcher;

    public Installer(LauncherPaths paths, Fetcher fetcher)
    {
        this.paths = paths;
        this.fetcher = fetcher;
    }

    public bool IsInstalled(string build, string part)
    {
        var root = Path.Combine(paths.Build(build), part);
        return Directory.Exists(root) && File.Exists(root + ".json");
    }

    /// <summary>Every build folder, whichever of its parts are installed.</summary>
    public IReadOnlyList<string> InstalledBuilds()
    {
        if (!Directory.Exists(paths.Builds)) return [];
        return Directory.EnumerateDirectories(paths.Builds).Select(Path.GetFileName).OfType<string>()
            .Where(BuildRetention.IsBuildId).ToArray();
    }

    /// <summary>The bytes still to fetch for a build that is not installed; it falls as chunks arrive.</summary>
    public async Task<long> GetDownloadSizeAsync(Uri filesBase, string build, string part, CancellationToken ct)
    {
        if (IsInstalled(build, part)) return 0;
        var manifest = await ReadManifestAsync(filesBase, build, part, null, ct);
        var chunks = Path.Combine(Staging(build, part), "chunks");
        return Chunks(manifest.Files).Sum(chunk =>
        {
            var file = new FileInfo(Path.Combine(chunks, chunk.Hash));
            return file.Exists && file.Length <= chunk.Size ? chunk.Size - file.Length : chunk.Size;
        });
    }

    public async Task InstallAsync(Uri filesBase, string build, string part, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        var reporter = new InstallReporter(progress);
        reporter.Phase(InstallPhase.Checking, 0);
        var manifest = await ReadManifestAsync(filesBase, build, part, reporter, ct);
        // Staging holds chunks/, named by hash, and files/, where the part is put together before
        // it moves into place.
        var staging = Staging(build, part);
        var files = Path.Combine(staging, "files");
        var bytes = manifest.Files.Sum(f => f.Size);
        await FetchChunksAsync(filesBase, staging, Chunks(manifest.Files), reporter, bytes, ct);

        // Files are joined again on every press, so one half written by an earlier run never counts.
        reporter.Phase(InstallPhase.Verifying, bytes);
        if (Directory.Exists(files)) Directory.Delete(files, true);
        foreach (var file in manifest.Files)
            await AssembleAsync(file, staging, Path.Combine(files, file.Path), reporter, bytes, ct);

        reporter.Phase(InstallPhase.Finishing, 0);
        var root = Path.Combine(paths.Build(build), part);
        paths.CreateDirectory(paths.Build(build));
        // A folder left without its manifest is a part that never finished; it is replaced.
        paths.Check(root);
        if (Directory.Exists(root)) Directory.Delete(root, true);
        Directory.Move(files, root);
        paths.SyncDirectory(paths.Build(build));
        // The manifest is written last: it is what marks the part as installed.
        paths.AtomicText(root + ".json", DistributionJson.Serialize(manifest));
        Directory.Delete(staging, true);
        if (!Directory.EnumerateFileSystemEntries(Path.GetDirectoryName(staging)!).Any()) Directory.Delete(Path.GetDirectoryName(staging)!);
    }

    /// <summary>
    /// Hashes every installed file of the part against its manifest and fetches a damaged or
    /// missing file again; returns how many were fetched.
    /// </summary>
    public async Task<int> CheckFilesAsync(Uri filesBase, string build, string part, IProgress<InstallProgress> progress, CancellationToken ct)
    {
        if (!IsInstalled(build, part)) throw new InvalidOperationException("Build " + build + " is not installed.");
        var root = Path.Combine(paths.Build(build), part);
        var manifest = FileHostStore.ValidateManifest(DistributionJson.Read<Manifest>(root + ".json"), build, part);
        var reporter = new InstallReporter(progress);
        reporter.Phase(InstallPhase.Verifying, manifest.Files.Sum(f => f.Size));
        var damaged = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            var path = Path.Combine(root, file.Path);
            paths.Check(path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size) damaged.Add(file);
            else
            {
                await using var stream = File.OpenRead(path);
                if (await Fetcher.HashAsync(stream, ct) != file.Sha256) damaged.Add(file);
            }
            reporter.Advance(file.Size);
        }
        if (damaged.Count == 0) return 0;

        // The remote manifest must be the one installed: a build folder never changes its files.
        if (DistributionJson.Serialize(await ReadManifestAsync(filesBase, build, part, reporter, ct)) != DistributionJson.Serialize(manifest))
            throw new InvalidDataException("The file host holds other files for build " + build + ".");
        var staging = Staging(build, part);
        var bytes = damaged.Sum(f => f.Size);
        await FetchChunksAsync(filesBase, staging, Chunks(damaged), reporter, bytes, ct);
        reporter.Phase(InstallPhase.Verifying, bytes);
        foreach (var file in damaged)
        {
            var repaired = Path.Combine(staging, "files", file.Path);
            await AssembleAsync(file, staging, repaired, reporter, bytes, ct);
            var path = Path.Combine(root, file.Path);
            paths.CreateDirectory(Path.GetDirectoryName(path)!);
            File.Move(repaired, path, true);
        }
        Directory.Delete(staging, true);
        return damaged.Count;
    }

    private string Staging(string build, string part)
    {
        BuildId.Validate(build);
        Parts.Validate(part);
        return Path.Combine(paths.Staging, build, part);
    }

    private static IEnumerable<Chunk> Chunks(IEnumerable<ManifestFile> files) => files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash);

    /// <summary>The part's manifest, read and validated as FileHostStore reads it; a newer store format is refused.</summary>
    private async Task<Manifest> ReadManifestAsync(Uri filesBase, string build, string part, InstallReporter? reporter, CancellationToken ct)
    {
        Action<string?>? problem = reporter == null ? null : p => reporter.Problem(p!);
        if ((await fetcher.GetTextAsync(Fetcher.Resolve(filesBase, "format"), problem, ct)).Trim() != "1") throw new LauncherTooOldException();
        var record = FileHostStore.ValidateBuild(DistributionJson.Deserialize<BuildRecord>(await fetcher.GetTextAsync(Fetcher.Resolve(filesBase, $"builds/{build}/build.json"), problem, ct)), build);
        if (!record.Parts.TryGetValue(part, out var manifestPath)) throw new InvalidDataException("Build has no " + part + " part.");
        return FileHostStore.ValidateManifest(DistributionJson.Deserialize<Manifest>(await fetcher.GetTextAsync(Fetcher.Resolve(filesBase, $"builds/{build}/{manifestPath}"), problem, ct)), build, part);
    }

    /// <summary>Downloads the chunks that are not complete in staging; a full disk says how much to free.</summary>
    private async Task FetchChunksAsync(Uri filesBase, string staging, IEnumerable<Chunk> chunks, InstallReporter reporter, long assembled, CancellationToken ct)
    {
        var list = chunks.ToArray();
        long total = list.Sum(c => (long)c.Size), done = 0;
        var folder = Path.Combine(staging, "chunks");
        paths.CreateDirectory(folder);
        reporter.Phase(InstallPhase.Downloading, total);
        try
        {
            await Parallel.ForEachAsync(list, new ParallelOptions { MaxDegreeOfParallelism = fetcher.TransferCount, CancellationToken = ct }, async (chunk, token) =>
            {
                var path = Path.Combine(folder, chunk.Hash);
                paths.Check(path);
                // A kept chunk is resumed from its length, and one already whole is only hashed;
                // both count as advanced, not as downloaded.
                await fetcher.FetchAsync(Fetcher.Resolve(filesBase, $"chunks/{chunk.Hash[..2]}/{chunk.Hash}"), path, chunk.Size, chunk.Hash,
                    bytes => { Interlocked.Add(ref done, bytes); reporter.Transferred(bytes); }, p => reporter.Problem(p!), token,
                    bytes => { Interlocked.Add(ref done, bytes); reporter.Advance(bytes); });
            });
        }
        catch (IOException e) when (LauncherFileSystem.IsDiskFull(e))
        {
            throw new InstallDiskFullException(total - Interlocked.Read(ref done) + assembled, e);
        }
    }

    /// <summary>Joins a file from its chunks in staging, checks its SHA-256 and gives it its mode.</summary>
    private async Task AssembleAsync(ManifestFile file, string staging, string target, InstallReporter reporter, long assembled, CancellationToken ct)
    {
        paths.CreateDirectory(Path.GetDirectoryName(target)!);
        try
        {
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var output = paths.CreatePayloadFile(target))
            {
                foreach (var chunk in file.Chunks)
                {
                    var bytes = await File.ReadAllBytesAsync(Path.Combine(staging, "chunks", chunk.Hash), ct);
                    hash.AppendData(bytes);
                    await output.WriteAsync(bytes, ct);
                }
                await output.FlushAsync(ct);
                output.Flush(true);
            }
            // Each chunk was checked as it arrived; the whole file is checked against the manifest too.
            if (Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant() != file.Sha256) throw new InvalidDataException("SHA-256 verification failed for " + file.Path + ". Retry the download.");
        }
        catch (IOException e) when (LauncherFileSystem.IsDiskFull(e))
        {
            throw new InstallDiskFullException(assembled, e);
        }
        // Windows has no execute bit; elsewhere the manifest's flag adds it for everyone.
        if (file.Executable && !OperatingSystem.IsWindows())
            File.SetUnixFileMode(target, File.GetUnixFileMode(target) | UnixFileMode.UserExecute | UnixFileMode.GroupExecute | UnixFileMode.OtherExecute);
        reporter.Advance(file.Size);
    }
}
