/*
 * Runs the Installer end to end against a build made by StandInBuild.Make, published under "live"
 * by FileHostStore and served by a StaticFileHost on loopback. InitializeAsync gives each test
 * instance a fresh store, data folder, host and installer. DisposeAsync stops the host before
 * deleting the folders it serves. Tests steer the host's Requested, DropAfterBytes and Sent hooks
 * to cut, cancel or count chunk transfers, and compare the results against PartBytes, the total
 * size of the distinct chunks in the manifest.
 */
using Ixritix.Distribution;

namespace Ixritix.Distribution.Tests;

/// <summary>The installer against a published stand-in build served on loopback.</summary>
public sealed class InstallerTests : IAsyncLifetime
{
    /// <summary>
    /// A 40-character hex value in commit shape, used both for publishing and for the paths the
    /// installer builds.
    /// </summary>
    private const string Commit = "1111111111111111111111111111111111111111";
    /// <summary>
    /// The store folder is served by the host, and the data folder holds the launcher's own files,
    /// installed builds and staging area.
    /// </summary>
    private readonly TempFolder store = new(), data = new();
    private StaticFileHost host = null!;
    private LauncherPaths paths = null!;
    private Installer installer = null!;
    // One transfer at a time, so a test can stop the install between two chunks.
    private readonly Fetcher fetcher = new(initialRetryDelay: TimeSpan.Zero, transfers: 1);

    public Task InitializeAsync()
    {
        // The build is published before the host starts, so the manifest and chunks are in place
        // for the first request.
        new FileHostStore(store.Path).Publish(StandInBuild.Make(Commit), "live");
        host = new StaticFileHost(store.Path);
        paths = new LauncherPaths(data.Path);
        installer = new Installer(paths, fetcher);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        await host.DisposeAsync();
        fetcher.Dispose();
        store.Dispose();
        data.Dispose();
    }

    /// <summary>
    /// Each chunk hash is counted once, however many files share it, and the sizes are summed as
    /// long so a large part cannot overflow int. The tests treat this as the size of a full
    /// download.
    /// </summary>
    private long PartBytes => new FileHostStore(store.Path).ReadManifest(Commit, "client-linux").Files.SelectMany(f => f.Chunks).DistinctBy(c => c.Hash).Sum(c => (long)c.Size);

    /// <summary>
    /// Chunk requests are recognised by a leading "/chunks/" in their path, compared ordinally.
    /// </summary>
    private static bool IsChunk(StaticFileRequest request) => request.Path.StartsWith("/chunks/", StringComparison.Ordinal);

    /// <summary>
    /// When a list is given, each reported phase is added to it, and the Progress class below
    /// reports synchronously so the order is kept.
    /// </summary>
    private Task Install(CancellationToken ct = default, List<InstallPhase>? phases = null)
        => installer.InstallAsync(host.Address, Commit, "client-linux", new Progress(p => phases?.Add(p.Phase)), ct);

    [Fact]
    public async Task InstallPutsThePartInPlaceAndItsSizeFalls()
    {
        // Before any install, the download size must equal the whole part; after the install, it
        // must fall to 0.
        Assert.Equal(PartBytes, await installer.GetDownloadSizeAsync(host.Address, Commit, "client-linux", default));
        var phases = new List<InstallPhase>();
        await Install(phases: phases);
        Assert.True(installer.IsInstalled(Commit, "client-linux"));
        Assert.Equal([Commit], installer.InstalledBuilds());
        Assert.Equal(0, await installer.GetDownloadSizeAsync(host.Address, Commit, "client-linux", default));
        // Distinct keeps the order in which phases first appear, so this also checks that the four
        // phases come in this order.
        Assert.Equal([InstallPhase.Checking, InstallPhase.Downloading, InstallPhase.Verifying, InstallPhase.Finishing], phases.Distinct());
        var program = Path.Combine(paths.Build(Commit), "client-linux", "foundersreach.x86_64");
        // The program file must keep its owner-execute bit after being assembled from chunks.
        Assert.True((File.GetUnixFileMode(program) & UnixFileMode.UserExecute) != 0);
        // The staging folder for this commit must be gone once the build is in place.
        Assert.False(Directory.Exists(Path.Combine(paths.Staging, Commit)));
        // The retention sees it: a listed server still needs it, so it stays.
        var state = new LauncherState();
        state.Seen("127.0.0.1", Commit);
        // The server was seen running this commit and is in the list passed to Run, so no build
        // may be removed.
        Assert.Equal(0, new BuildRetention(paths).Run(state, ["127.0.0.1"], "client-linux").BuildsRemoved);
    }

    [Fact]
    public async Task ADroppedConnectionResumesWhereItStopped()
    {
        long sent = 0;
        int drops = 0;
        // Only the first chunk request longer than 2 bytes is cut, halfway through. For example, a
        // 1,000-byte request stops after 500. Exchange sets the flag so that every later request
        // runs in full.
        host.DropAfterBytes = r => IsChunk(r) && r.Length > 2 && Interlocked.Exchange(ref drops, 1) == 0 ? r.Length / 2 : null;
        // Interlocked.Add is used because several transfers may report at once.
        host.Sent = (r, bytes) => { if (IsChunk(r)) Interlocked.Add(ref sent, bytes); };
        await Install();
        Assert.True(installer.IsInstalled(Commit, "client-linux"));
        // Nothing was fetched twice: the dropped chunk went on from its last byte.
        Assert.Equal(PartBytes, sent);
    }

    [Fact]
    public async Task ACancelledInstallKeepsItsChunksForTheNextPress()
    {
        using var cancel = new CancellationTokenSource();
        long second = 0;
        int chunks = 0;
        // The second chunk's request stops the install, so the first one is kept.
        host.Requested = r => { if (IsChunk(r) && ++chunks == 2) cancel.Cancel(); };
        // ThrowsAny also accepts TaskCanceledException or any other subclass the cancellation
        // surfaces as.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(cancel.Token));
        Assert.False(installer.IsInstalled(Commit, "client-linux"));
        var left = await installer.GetDownloadSizeAsync(host.Address, Commit, "client-linux", default);
        // Some bytes must still be missing, but fewer than the whole part, since the first chunk
        // was kept.
        Assert.InRange(left, 1, PartBytes - 1);
        // The hook is cleared so the second install is not cancelled again.
        host.Requested = null;
        host.Sent = (r, bytes) => { if (IsChunk(r)) Interlocked.Add(ref second, bytes); };
        await Install();
        Assert.True(installer.IsInstalled(Commit, "client-linux"));
        // The resumed install fetched less than a full download, because the kept chunk was
        // reused.
        Assert.True(second < PartBytes);
    }

    [Fact]
    public async Task CheckFilesFetchesADamagedAndADeletedFileAgain()
    {
        await Install();
        var root = Path.Combine(paths.Build(Commit), "client-linux");
        // Sorting the paths makes the choice fixed: the first file is damaged and the last is
        // deleted.
        var files = Directory.GetFiles(root, "*", SearchOption.AllDirectories).Order().ToArray();
        var damaged = File.ReadAllBytes(files[0]);
        File.WriteAllText(files[0], "damaged");
        File.Delete(files[^1]);
        // The return value counts the files fetched again, one damaged plus one deleted.
        Assert.Equal(2, await installer.CheckFilesAsync(host.Address, Commit, "client-linux", new Progress(_ => { }), default));
        Assert.Equal(damaged, File.ReadAllBytes(files[0]));
        Assert.True(File.Exists(files[^1]));
        // A second check finds nothing wrong, so it fetches nothing.
        Assert.Equal(0, await installer.CheckFilesAsync(host.Address, Commit, "client-linux", new Progress(_ => { }), default));
    }

    [Fact]
    public async Task ANewerStoreFormatOrAChunkThatIsNotItsHashIsRefused()
    {
        // A store format above the one the launcher reads is refused before anything is
        // downloaded.
        File.WriteAllText(Path.Combine(store.Path, "format"), "2\n");
        await Assert.ThrowsAsync<LauncherTooOldException>(() => Install());
        File.WriteAllText(Path.Combine(store.Path, "format"), "1\n");
        var chunk = new FileHostStore(store.Path).ReadManifest(Commit, "client-linux").Files[0].Chunks[0];
        var stored = new FileHostStore(store.Path).ChunkPath(chunk.Hash);
        // The stored chunk keeps its size but loses its content, so only the hash check can catch
        // it.
        File.WriteAllBytes(stored, new byte[chunk.Size]);
        await Assert.ThrowsAsync<InvalidDataException>(() => Install());
        Assert.False(installer.IsInstalled(Commit, "client-linux"));
    }

    /// <summary>Reports on the calling thread, so the order of phases is kept.</summary>
    private sealed class Progress(Action<InstallProgress> report) : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) => report(value);
    }
}
