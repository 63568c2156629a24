/*
 * Checks that DirectoryClient keeps a copy of a directory it fetched in the launcher data folder,
 * and that once the host cannot be reached it answers from that copy and reports why the fetch
 * failed.
 */
using System.Text;
using Ixritix.Distribution;

namespace Ixritix.Distribution.Tests;

public sealed class DirectoryTests
{
    [Fact]
    public async Task FetchSavesTheDirectoryAndFallsBackToTheSavedCopy()
    {
        using var data = new TempFolder();
        using var store = new TempFolder();
        // The server address is the value the fallback check looks for later. The URLs inside the
        // directory point at loopback port 1 and are never fetched in this test.
        var directory = new LauncherDirectory([new DirectoryServer("Testing", "127.0.0.1:24999")], "http://127.0.0.1:1/", "http://127.0.0.1:1/");
        new FileHostStore(store.Path).WriteDirectory(directory);
        var paths = new LauncherPaths(data.Path);
        await using (var host = new StaticFileHost(store.Path))
        using (new Setting("IXRITIX_DIRECTORY_URL", new Uri(host.Address, "directory.json").AbsoluteUri))
        using (var client = new DirectoryClient(paths))
        {
            // The first client finds the running host through the IXRITIX_DIRECTORY_URL setting.
            var fetched = await client.FetchAsync();
            Assert.True(fetched.Fetched);
            Assert.Equal("Testing", Assert.Single(fetched.Directory.Servers).Name);
        }
        // The host is gone: the saved copy answers, with the reason the fetch failed.
        using (new Setting("IXRITIX_DIRECTORY_URL", "http://127.0.0.1:1/directory.json"))
        using (var client = new DirectoryClient(paths))
        {
            // Loopback port 1 has no listener, so this fetch fails. The copy saved by the first
            // client under the same paths answers instead.
            var cached = await client.FetchAsync();
            Assert.False(cached.Fetched);
            Assert.NotEmpty(cached.FetchError);
            Assert.Equal("127.0.0.1:24999", cached.Directory.Servers[0].Address);
        }
    }
}
