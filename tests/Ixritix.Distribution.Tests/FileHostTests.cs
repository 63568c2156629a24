/*
 * Tests the loopback file host, the chunk fetcher and the publishing store against temporary
 * folders. Each test writes files into a store folder, starts a StaticFileHost over it and talks
 * to it over HTTP or through a Fetcher, then checks status codes, bytes on disk and what the host
 * reports. The host's DropAfterBytes, Sent and Requested hooks let a test cut a response short and
 * see what was asked for and how much went out, which is how resuming and partial sends are shown.
 */
using System.Collections.Concurrent;
using System.Formats.Tar;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace Ixritix.Distribution.Tests;

/// <summary>
/// The tests read and set Unix file modes, so they are marked as unsupported on Windows.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class FileHostTests
{
    [Fact]
    public async Task HostServesWholeFilesRangesAndRefusals()
    {
        using var store = new TempFolder();
        // Ten known bytes keep the range arithmetic easy to follow: bytes 2 to 4 are "234", and
        // the total length is 10.
        File.WriteAllText(Path.Combine(store.Path, "format"), "0123456789");
        File.WriteAllText(Path.Combine(store.Path, "private"), "secret");
        await using var host = new StaticFileHost(store.Path);
        using var http = LocalOnly.CreateHttpClient();
        var url = new Uri(host.Address, "format");
        Assert.Equal("0123456789", await http.GetStringAsync(url));

        // Sends one request with an optional Range header. The request is disposed here, and the
        // caller disposes the response.
        async Task<HttpResponseMessage> Send(HttpMethod method, string path, RangeHeaderValue? range = null)
        {
            using var request = new HttpRequestMessage(method, new Uri(host.Address, path)) { Headers = { Range = range } };
            return await http.SendAsync(request);
        }
        // A range is inclusive at both ends, so 2 to 4 is three bytes, and Content-Range names the
        // full length of 10.
        using var partial = await Send(HttpMethod.Get, "format", new RangeHeaderValue(2, 4));
        Assert.Equal((HttpStatusCode.PartialContent, "bytes 2-4/10", "234"),
            (partial.StatusCode, partial.Content.Headers.ContentRange?.ToString(), await partial.Content.ReadAsStringAsync()));
        Assert.Equal(HttpStatusCode.NotFound, (await Send(HttpMethod.Get, "chunks/ab/missing")).StatusCode);
        // The file exists in the store but is still refused with 400, while a missing chunk path
        // gets 404, so being present on disk is not enough to be served.
        Assert.Equal(HttpStatusCode.BadRequest, (await Send(HttpMethod.Get, "private")).StatusCode);
        // A 10-byte file's last index is 9, so a range that opens at 10 cannot be met and gets
        // 416.
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, (await Send(HttpMethod.Get, "format", new RangeHeaderValue(10, null))).StatusCode);
        // POST is answered with 405 rather than being treated as a read.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await Send(HttpMethod.Post, "format")).StatusCode);

        // A dropped connection: the body stops short and the hook says how much went out.
        int sent = -1;
        // The hook runs for every request from here on, so the next GET is cut after 4 of its 10
        // bytes.
        host.DropAfterBytes = _ => 4;
        host.Sent = (_, bytes) => sent = bytes;
        // The body ends before its announced length, so the client's read fails instead of
        // returning a short string.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync(url));
        Assert.Equal(4, sent);
    }

    [Fact]
    public async Task FetcherResumesAfterADropAndRefusesAWrongHash()
    {
        using var store = new TempFolder();
        using var local = new TempFolder();
        // 1 << 20 is 1,048,576 random bytes, so a cut at 300,000 still leaves most of the chunk to
        // fetch.
        var bytes = RandomNumberGenerator.GetBytes(1 << 20);
        var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The chunk is placed where the store keeps it for this hash, and the URL below mirrors
        // that layout with the first two hex characters as a folder.
        var chunk = new FileHostStore(store.Path).ChunkPath(hash);
        Directory.CreateDirectory(Path.GetDirectoryName(chunk)!);
        File.WriteAllBytes(chunk, bytes);
        await using var host = new StaticFileHost(store.Path);
        var requests = new ConcurrentQueue<StaticFileRequest>();
        int drops = 0;
        host.Requested = requests.Enqueue;
        // Only the first request is cut, at 300,000 bytes. The counter is incremented with
        // Interlocked because requests may arrive on other threads. Returning null lets later
        // requests be sent in full.
        host.DropAfterBytes = _ => Interlocked.Increment(ref drops) == 1 ? 300_000 : null;
        // A zero retry delay makes the retry after the drop happen at once.
        using var fetcher = new Fetcher(initialRetryDelay: TimeSpan.Zero);
        var url = new Uri(host.Address, $"chunks/{hash[..2]}/{hash}");
        var target = Path.Combine(local.Path, "chunk");
        var problems = new List<string?>();

        await fetcher.FetchAsync(url, target, bytes.Length, hash, problem: problems.Add);
        Assert.Equal(bytes, File.ReadAllBytes(target));
        Assert.Contains("Connection lost, retrying", problems);
        // The second request asks only for what the first did not bring.
        var resumed = requests.ToArray()[1];
        Assert.InRange(resumed.Start, 1, 300_000);
        Assert.Equal(bytes.Length - resumed.Start, resumed.Length);

        File.Delete(target);
        // The hash of a single byte cannot match the random megabyte, so the download must be
        // refused.
        var wrong = Convert.ToHexStringLower(SHA256.HashData([1]));
        await Assert.ThrowsAsync<InvalidDataException>(() => fetcher.FetchAsync(url, target, bytes.Length, wrong));
        // The target is expected to exist but be empty after the refusal, so none of the
        // unverified bytes are left behind.
        Assert.Equal(0, new FileInfo(target).Length);
    }

    [Fact]
    public async Task StoreWritesTheDirectoryAndPublishesALauncher()
    {
        using var store = new TempFolder();
        using var local = new TempFolder();
        var files = new FileHostStore(store.Path);
        // A directory with one server plus the files and launcher URLs, used to check what
        // WriteDirectory puts on disk.
        var directory = new LauncherDirectory([new DirectoryServer("Main", "127.0.0.1:24900")], "http://127.0.0.1:1/files/", "http://127.0.0.1:1/");
        files.WriteDirectory(directory);
        // WriteDirectory also writes the format file, which should read "1" once surrounding
        // whitespace is trimmed.
        Assert.Equal("1", File.ReadAllText(Path.Combine(store.Path, "format")).Trim());
        var read = await DistributionJson.ReadLauncherDirectoryAsync(Path.Combine(store.Path, "directory.json"));
        // The server, files URL and launcher URL must survive the JSON round trip, and exactly one
        // server must come back.
        Assert.Equal((directory.Servers[0], directory.Files, directory.Launcher), (Assert.Single(read!.Servers), read.Files, read.Launcher));

        var binary = Path.Combine(local.Path, "launcher");
        File.WriteAllText(binary, "launcher v2");
        var record = files.PublishLauncher(binary, "linux");
        // 11 is the byte length of "launcher v2", and the hash is taken over those same bytes.
        Assert.Equal(new LauncherRecord("launcher/foundersreach-launcher", 11, Convert.ToHexStringLower(SHA256.HashData("launcher v2"u8))), record);
        // The record is also stored as launcher/linux.json and must read back equal to the
        // returned one.
        Assert.Equal(record, DistributionJson.Read<LauncherRecord>(Path.Combine(store.Path, "launcher", "linux.json")));
        var published = Path.Combine(store.Path, record.Path);
        Assert.Equal("launcher v2", File.ReadAllText(published));
        // The published copy has to be executable by its owner so it can be run straight away.
        Assert.True(File.GetUnixFileMode(published).HasFlag(UnixFileMode.UserExecute));
        // A gzipped tar sits beside the binary. Its first entry must carry the fixed name and keep
        // the execute bit, which a plain download would lose.
        using (var tar = new TarReader(new GZipStream(File.OpenRead(published + ".tar.gz"), CompressionMode.Decompress)))
        {
            var entry = tar.GetNextEntry()!;
            Assert.Equal(("foundersreach-launcher", true), (entry.Name, entry.Mode.HasFlag(UnixFileMode.UserExecute)));
        }
        // A platform name the store does not accept, here macos, throws ArgumentException.
        Assert.Throws<ArgumentException>(() => files.PublishLauncher(binary, "macos"));
    }
}
