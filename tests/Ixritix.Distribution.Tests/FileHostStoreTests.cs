/*
 * Exercises FileHostStore publishing on build folders made per commit. Each part is stored as
 * chunks found by hash, and a name points at the build. The tests cover republishing a commit, the
 * previous-build slot that rollback swaps, logical and exclusive byte counts, pruning, reading
 * build ids, and refusing builds that lack a part, mix commits or contain symlinks.
 */
using Ixritix.Distribution;

namespace Ixritix.Distribution.Tests;

public sealed class FileHostStoreTests
{
    /// <summary>
    /// Build ids are 40-character commit strings, and each letter gives a different commit.
    /// </summary>
    private static readonly string A = new('a', 40), B = new('b', 40), C = new('c', 40);
    /// <summary>
    /// Maps each part to the folder it is read from inside a build folder. server-windows is left
    /// out because the made builds do not carry it.
    /// </summary>
    private static readonly Dictionary<string, string> PartFolders = new() { ["client-linux"] = "linux", ["client-windows"] = "windows", ["server-linux"] = "core/server" };
    private const string LinuxData = "linux/data_FoundersReach_linuxbsd_x86_64";

    [Fact]
    public void PublishStoresEveryPartAsChunksAndPointsTheNameAtIt()
    {
        using var temp = new TempFolder();
        var build = StandInBuild.Make(A);
        var store = new FileHostStore(Path.Combine(temp.Path, "store"));
        var messages = new List<string>();

        // Publish returns the id of the build it stored and reports each skipped part through the
        // callback.
        Assert.Equal(A, store.Publish(build, "live", messages.Add));

        // server-windows is the only part skipped, and the stored parts are exactly the three in
        // PartFolders, compared sorted so their order does not matter.
        Assert.Equal("Skipping missing server-windows part.", Assert.Single(messages));
        Assert.Equal(PartFolders.Keys.Order(), store.ReadBuild(A).Parts.Keys.Order());
        foreach (var (part, folder) in PartFolders)
            foreach (var file in store.ReadManifest(A, part).Files)
            {
                // Each file is its chunks, read back from the store in order.
                var stored = file.Chunks.SelectMany(chunk => File.ReadAllBytes(store.ChunkPath(chunk.Hash))).ToArray();
                Assert.Equal(File.ReadAllBytes(Path.Combine(build, folder, file.Path)), stored);
            }
        var linux = store.ReadManifest(A, "client-linux").Files;
        // The executable flag is kept per file: the client program is marked, the pack file is
        // not.
        Assert.True(linux.Single(file => file.Path == "foundersreach.x86_64").Executable);
        Assert.False(linux.Single(file => file.Path == "foundersreach.pck").Executable);
        Assert.Contains(linux, file => file.Path == "data_FoundersReach_linuxbsd_x86_64/FoundersReach.Core.dll");
        Assert.True(Assert.Single(store.ReadManifest(A, "server-linux").Files).Executable);
        // A first publish under a name leaves no previous build.
        Assert.Equal(new NameRecord(A, null), store.ReadName("live"));
    }

    [Fact]
    public void ACommitIsPublishedAgainOnlyWithTheSameFiles()
    {
        using var temp = new TempFolder();
        var store = new FileHostStore(temp.Path);
        store.Publish(StandInBuild.Make(A), "live");

        // Publishing identical files for a stored commit succeeds and leaves the name as it was,
        // so previous stays null instead of pointing at the same build.
        Assert.Equal(A, store.Publish(StandInBuild.Make(A), "live"));
        Assert.Equal(new NameRecord(A, null), store.ReadName("live"));

        var changed = StandInBuild.Make(A);
        File.AppendAllText(Path.Combine(changed, "linux", "foundersreach.pck"), "changed");
        // The same commit with any changed byte is refused with InvalidDataException.
        var refused = Assert.Throws<InvalidDataException>(() => store.Publish(changed, "live"));
        Assert.Contains("already exists with different files", refused.Message);
    }

    [Fact]
    public void ANewBuildKeepsThePreviousOneAndRollbackSwapsThem()
    {
        using var temp = new TempFolder();
        var store = new FileHostStore(temp.Path);
        store.Publish(StandInBuild.Make(A), "live");
        // With no previous build there is nothing to roll back to, so this throws
        // InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => store.Rollback("live"));

        store.Publish(StandInBuild.Make(B), "live");
        // Publishing B under the same name moves A into the previous slot.
        Assert.Equal(new NameRecord(B, A), store.ReadName("live"));

        // Each rollback swaps current and previous, so two rollbacks return the name to B with A
        // previous.
        store.Rollback("live");
        Assert.Equal(new NameRecord(A, B), store.ReadName("live"));
        store.Rollback("live");
        Assert.Equal(new NameRecord(B, A), store.ReadName("live"));
    }

    [Fact]
    public void ListCountsEveryFileAndTheChunksNoOtherBuildShares()
    {
        using var temp = new TempFolder();
        var store = new FileHostStore(temp.Path);
        var a = StandInBuild.Make(A);
        long Size(string path) => new FileInfo(Path.Combine(a, path)).Length;
        // Linux and Windows carry the same bytes, so each chunk counts once towards a build's own bytes.
        long program = Size("linux/foundersreach.x86_64"), pck = Size("linux/foundersreach.pck"), server = Size("core/server/foundersreach-server");
        long assemblies = Size(LinuxData + "/FoundersReach.Core.dll") + Size(LinuxData + "/FoundersReach.dll");
        // Logical bytes count every file of every part: the client files twice, once for linux and
        // once for windows, plus the server once. Exclusive bytes for A alone hold one copy of
        // each, because both clients share the same chunks.
        long logical = 2 * (program + pck + assemblies) + server;

        store.Publish(a, "live");
        Assert.Equal(new BuildUsage(A, logical, program + pck + assemblies + server), Assert.Single(store.List().Builds));

        // Build B shares the program files and the .pck with A; only the stamped assemblies and server differ.
        store.Publish(StandInBuild.Make(B), "next");
        var listing = store.List();
        Assert.Equal(["live", "next"], listing.Names.Keys);
        // With B stored, the program and pck chunks are shared, so each build's exclusive bytes
        // drop to assemblies plus server, while logical bytes stay the same.
        Assert.Equal([new BuildUsage(A, logical, assemblies + server), new BuildUsage(B, logical, assemblies + server)], listing.Builds);
    }

    [Fact]
    public void PruneRemovesBuildsNoNameNeedsAndTheirOwnChunks()
    {
        using var temp = new TempFolder();
        var store = new FileHostStore(temp.Path);
        // Three publishes under one name leave C current and B previous, so no name needs A.
        foreach (var commit in new[] { A, B, C }) store.Publish(StandInBuild.Make(commit), "live");
        string ServerChunk(string id) => store.ChunkPath(store.ReadManifest(id, "server-linux").Files[0].Chunks[0].Hash);
        var gone = ServerChunk(A);
        // The pck chunk is the same in all three builds, so removing A must keep it.
        var shared = store.ChunkPath(store.ReadManifest(A, "client-linux").Files.Single(file => file.Path == "foundersreach.pck").Chunks[0].Hash);

        store.Prune();

        Assert.False(Directory.Exists(Path.Combine(temp.Path, "builds", A)));
        Assert.False(File.Exists(gone));
        Assert.True(File.Exists(shared));
        Assert.True(File.Exists(ServerChunk(B)));
        // Only B and C remain after the prune.
        Assert.Equal([B, C], store.List().Builds.Select(build => build.Build));
    }

    [Fact]
    public void BuildIdIsReadFromTheClientAssembliesAndTheServerBundle()
    {
        var build = StandInBuild.Make(A);
        Assert.Equal(A, BuildId.FromAssembly(Path.Combine(build, LinuxData, "FoundersReach.dll")));
        Assert.Equal(A, BuildId.FromServer(Path.Combine(build, "core", "server", "foundersreach-server")));
        // Reading a server build id from a client assembly is refused rather than returning some
        // id.
        Assert.Throws<InvalidDataException>(() => BuildId.FromServer(Path.Combine(build, LinuxData, "FoundersReach.dll")));
    }

    [Theory]
    [InlineData("linux/foundersreach.pck", "Missing linux client program")]
    [InlineData("windows/data_FoundersReach_windows_x86_64", "Missing windows client program")]
    [InlineData(LinuxData + "/FoundersReach.Core.dll", "Invalid linux client assembly folder")]
    [InlineData("core/server/foundersreach-server", "Missing server-linux part")]
    public void ABuildMissingAPartIsRefused(string missing, string message)
    {
        using var temp = new TempFolder();
        var build = StandInBuild.Make(A);
        var path = Path.Combine(build, missing);
        // The removed path can be a folder or a file, so each is deleted its own way.
        if (Directory.Exists(path)) Directory.Delete(path, true); else File.Delete(path);
        AssertRefused(build, Path.Combine(temp.Path, "store"), message);
    }

    [Theory]
    [InlineData(LinuxData + "/FoundersReach.dll", "Mixed commits in client-linux")]
    [InlineData("core/server/foundersreach-server", "Build parts carry different commits")]
    public void ABuildMixingCommitsIsRefused(string fromOtherCommit, string message)
    {
        using var temp = new TempFolder();
        var build = StandInBuild.Make(A);
        // Overwriting one file with B's copy gives a build carrying two commits, either inside the
        // linux client or between the client and the server.
        File.Copy(Path.Combine(StandInBuild.Make(B), fromOtherCommit), Path.Combine(build, fromOtherCommit), true);
        AssertRefused(build, Path.Combine(temp.Path, "store"), message);
    }

    [Theory]
    [InlineData(LinuxData + "/linked.dll")]
    [InlineData("core")]
    public void ALinkInsideTheBuildIsRefused(string link)
    {
        using var temp = new TempFolder();
        var build = StandInBuild.Make(A);
        var path = Path.Combine(build, link);
        if (Directory.Exists(path)) Directory.Move(path, path + "-real");
        // A folder is first moved aside and the link points at the moved folder; a file path gets
        // a link to the pck, so a link is refused whatever it points at.
        File.CreateSymbolicLink(path, Directory.Exists(path + "-real") ? path + "-real" : Path.Combine(build, "linux", "foundersreach.pck"));
        AssertRefused(build, Path.Combine(temp.Path, "store"), "Symlinks are not part of the distribution format");
    }

    // A refused build writes nothing: the store is not even created.
    private static void AssertRefused(string build, string root, string message)
    {
        // The message is checked by containment, so it can carry more detail around the expected
        // text.
        Assert.Contains(message, Assert.Throws<InvalidDataException>(() => new FileHostStore(root).Publish(build, "live")).Message);
        Assert.False(Directory.Exists(root));
    }
}
