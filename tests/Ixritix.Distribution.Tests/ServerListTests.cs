/*
 * Tests ServerList over saved LauncherSettings: adding and removing the player's own servers under
 * canonical addresses, and refreshing from a directory served by a StaticFileHost while a
 * StatusResponder answers status queries. Each result is checked by reloading LauncherSettings
 * from the data folder, so the tests show what was saved and not only what the list holds in
 * memory.
 */
using Ixritix.Core.Net;

namespace Ixritix.Distribution.Tests;

public sealed class ServerListTests
{
    [Fact]
    public void AddAndRemoveKeepThePlayersServers()
    {
        using var data = new TempFolder();
        var paths = new LauncherPaths(data.Path);
        var list = new ServerList(new LauncherSettings(paths));
        Assert.Throws<ArgumentException>(() => list.Add("local host"));
        // The typed spelling is stored in canonical form, so "LocalHost:24872" becomes
        // "localhost". It is the player's own server, not a default one.
        var added = list.Add("LocalHost:24872");
        Assert.Equal(("localhost", false), (added.Address, added.IsDefault));
        // Adding another spelling of the same address returns the existing row rather than a
        // duplicate.
        Assert.Same(added, list.Add("localhost"));
        list.RememberPlayed(added);
        var saved = new LauncherSettings(paths);
        Assert.Equal(("localhost", "localhost"), (Assert.Single(saved.AddedServers), saved.LastServer));

        // Removing works under any spelling that has the same canonical form. A second removal
        // finds nothing and returns false.
        Assert.True(list.Remove("localhost:24872"));
        Assert.False(list.Remove("localhost"));
        Assert.Empty(list.Servers);
        saved = new LauncherSettings(paths);
        // Removing the server also clears it as the last one played.
        Assert.Equal((0, null), (saved.AddedServers.Count, saved.LastServer));
    }

    [Fact]
    public async Task RefreshReadsTheDirectoryAndAsksEveryServer()
    {
        using var data = new TempFolder();
        using var store = new TempFolder();
        using var server = new StatusResponder(new ServerStatus(Ids.A, 1, 1, 3, "http://127.0.0.1:1/"));
        new FileHostStore(store.Path).WriteDirectory(new LauncherDirectory([new DirectoryServer("Main", server.Address)], "http://127.0.0.1:1/", "http://127.0.0.1:1/"));
        var paths = new LauncherPaths(data.Path);
        var settings = new LauncherSettings(paths);
        // A server the directory no longer lists: its build stops counting.
        settings.State.Seen("localhost:1", Ids.B);
        var list = new ServerList(settings, null, new StatusClient(TimeSpan.FromSeconds(5)));
        await using var host = new StaticFileHost(store.Path);
        // The directory URL is supplied through this Setting for as long as the test runs.
        using var url = new Setting("IXRITIX_DIRECTORY_URL", new Uri(host.Address, "directory.json").AbsoluteUri);
        using var client = new DirectoryClient(paths);

        Assert.True((await list.RefreshAsync(client)).Fetched);
        var row = Assert.Single(list.Servers);
        // The only row comes from the directory, so it is a default server, and its status comes
        // from the responder.
        Assert.Equal(("Main", true, true, 3), (row.Name, row.IsDefault, row.Status?.Up, row.Status?.Pilots));
        var seen = Assert.Single(new LauncherSettings(paths).LastSeenBuilds);
        Assert.Equal((server.Address, Ids.A), (seen.Key, seen.Value));
    }
}
