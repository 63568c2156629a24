/*
 * Checks the validation rules directly, without a host: relative store paths and hashes, manifest
 * consistency, the launcher directory, server address spelling, status reply framing, the
 * data-folder lock and settings parsing. Each test pairs accepted values with a list of rejects,
 * each expected to raise one exception type: InvalidDataException for stored data,
 * ArgumentException for typed addresses, and IOException for the lock.
 */
using Ixritix.Core.Net;

namespace Ixritix.Distribution.Tests;

/// <summary>The rules the jobs rest on: what the store, the directory, addresses and the data folder accept.</summary>
public sealed class RulesTests
{
    /// <summary>
    /// 64 lowercase hex characters, the form ValidateHash accepts below; it is used wherever a
    /// valid hash is all that is needed.
    /// </summary>
    private static readonly string Hash = new('0', 64);

    [Fact]
    public void StorePathsAndHashesStayInsideTheirRules()
    {
        DistributionJson.ValidateRelativePath("data/FoundersReach.dll");
        // Rejects, in order: empty, absolute, a parent step, an empty segment, a dot segment, a
        // trailing slash, a backslash, a drive prefix and a line break.
        foreach (var path in new[] { "", "/etc/passwd", "a/../b", "a//b", "./a", "a/", "a\\b", "C:a", "a\nb" })
            Assert.Throws<InvalidDataException>(() => DistributionJson.ValidateRelativePath(path));
        DistributionJson.ValidateHash(Hash);
        // Uppercase, one character short, a non-hex letter and null are each refused.
        foreach (var hash in new[] { new string('A', 64), new string('0', 63), new string('g', 64), null! })
            Assert.Throws<InvalidDataException>(() => DistributionJson.ValidateHash(hash));
    }

    [Fact]
    public void ManifestFilesMustAddUpToTheirChunks()
    {
        // Builds a file entry with one chunk per given size, so the file size and the chunk total
        // can be set to agree or disagree.
        static ManifestFile File(string path, long size, params int[] chunks) => new(path, size, Hash, false, [.. chunks.Select(c => new Chunk(Hash, c))]);
        // The 5-byte file is 2 + 3 bytes of chunks, and an empty file with no chunks is allowed.
        var good = new Manifest(Ids.A, "client-linux", [File("a.bin", 5, 2, 3), File("data/empty", 0)]);
        DistributionJson.Validate(good);
        // Each reject breaks one rule: the build value, the part name, null files, size 6 against
        // chunks totalling 5, a zero-size chunk, a path leaving the folder, and two names
        // differing only in case.
        foreach (var bad in new[] {
            good with { Build = "HEAD" }, good with { Part = "client-mac" }, good with { Files = null! },
            good with { Files = [File("a.bin", 6, 2, 3)] }, good with { Files = [File("a.bin", 0, 0)] },
            good with { Files = [File("../a.bin", 1, 1)] }, good with { Files = [File("a.bin", 1, 1), File("A.BIN", 1, 1)] } })
            Assert.Throws<InvalidDataException>(() => DistributionJson.Validate(bad));
    }

    [Fact]
    public async Task DirectoryNeedsNamedServersAndFolderAddresses()
    {
        var good = new LauncherDirectory([new DirectoryServer("Main", "localhost:24900")], "https://127.0.0.1/files/", "http://127.0.0.1/");
        // A valid directory is returned as the same instance, not as a copy.
        Assert.Same(good, LauncherDirectory.Validate(good));
        // Refused: null, a null server list, a blank name, an address with a space, a files URL
        // without a trailing slash, a file: scheme and a URL with user credentials.
        foreach (var bad in new[] {
            null, good with { Servers = null! }, good with { Servers = [new(" ", "localhost")] }, good with { Servers = [new("Main", "local host")] },
            good with { Files = "https://127.0.0.1/files" }, good with { Launcher = "file:///tmp/" }, good with { Files = "http://user:pw@127.0.0.1/" } })
            Assert.Throws<InvalidDataException>(() => LauncherDirectory.Validate(bad));
        // Truncated JSON and an empty server list are both refused as InvalidDataException.
        await Assert.ThrowsAsync<InvalidDataException>(() => DistributionJson.ParseLauncherDirectoryAsync("{\"servers\":"));
        await Assert.ThrowsAsync<InvalidDataException>(() => DistributionJson.ParseLauncherDirectoryAsync("{\"servers\":[]}"));
    }

    /// <summary>
    /// The cases show the canonical form: the host name is lowercased, port 24872 is dropped from
    /// the spelling, a leading zero is removed from the port, short IPv4 is expanded, and IPv6 is
    /// bracketed and compressed.
    /// </summary>
    [Theory]
    [InlineData("LocalHost", "localhost")]
    [InlineData("localhost:24872", "localhost")]
    [InlineData("localhost:080", "localhost:80")]
    [InlineData("127.1", "127.0.0.1")]
    [InlineData("::1", "[::1]")]
    [InlineData("[0:0::1]:24900", "[::1]:24900")]
    public void AddressesHaveOneCanonicalSpelling(string typed, string canonical)
        => Assert.Equal(canonical, ServerAddress.Parse(typed).Canonical);

    [Fact]
    public void MalformedAddressesAreRefused()
    {
        // Refused: empty, surrounding space, a space inside, port 0, a port above 65535, a signed
        // port, an unclosed bracket, text after the bracket and IPv4 inside brackets.
        foreach (var address in new[] { "", " localhost", "local host", "localhost:0", "localhost:65536", "localhost:+1", "[::1", "[::1]x", "[127.0.0.1]:5" })
            Assert.Throws<ArgumentException>(() => ServerAddress.Parse(address));
    }

    [Fact]
    public void StatusRepliesAreReadOnlyWhenWhole()
    {
        var status = new ServerStatus(Ids.A, 1, 2, 3, "http://127.0.0.1/");
        // The reply carries nonce 7, and it decodes only when 7 is expected.
        var reply = status.EncodeReply(7);
        Assert.True(ServerStatus.TryDecodeReply(reply, 7, out var read));
        Assert.Equal(status, read);
        // A reply cut at 12 bytes, one byte short, a header followed by an empty JSON object, and
        // a query in place of a reply are all refused. A reply read as a query is refused too.
        Assert.False(ServerStatus.TryDecodeReply(reply.AsSpan(0, 12), 7, out _));
        Assert.False(ServerStatus.TryDecodeReply(reply.AsSpan(0, reply.Length - 1), 7, out _));
        Assert.False(ServerStatus.TryDecodeReply([.. reply.AsSpan(0, ServerStatus.HeaderSize), .. "{}"u8], 7, out _));
        Assert.False(ServerStatus.TryDecodeReply(ServerStatus.EncodeQuery(7), 7, out _));
        Assert.False(ServerStatus.TryDecodeQuery(reply, out _));
    }

    [Fact]
    public void DataLockRefusesASecondLauncher()
    {
        using var data = new TempFolder();
        var paths = new LauncherPaths(data.Path);
        // While the first lock is held, a second Acquire throws an IOException whose message
        // begins "Another launcher". Once it is released, Acquire works again.
        using (LauncherDataLock.Acquire(paths))
            Assert.StartsWith("Another launcher", Assert.Throws<IOException>(() => LauncherDataLock.Acquire(paths)).Message);
        LauncherDataLock.Acquire(paths).Dispose();
    }

    /// <summary>
    /// Broken JSON, format 2, an added server with a bad address and a null pilot name each make
    /// the settings unreadable.
    /// </summary>
    [Theory]
    [InlineData("{")]
    [InlineData("{\"format\":2}")]
    [InlineData("{\"run\":{\"addedServers\":[\"local host\"],\"pilotName\":\"\",\"switches\":{}}}")]
    [InlineData("{\"run\":{\"addedServers\":[],\"pilotName\":null,\"switches\":{}}}")]
    public void UnreadableSettingsAreRefused(string text)
    {
        using var data = new TempFolder();
        var paths = new LauncherPaths(data.Path);
        File.WriteAllText(paths.Settings, text);
        Assert.Throws<InvalidDataException>(() => new LauncherSettings(paths));
    }
}
