/*
 * Covers a start in which the directory fetch always fails, a second launcher on the same data
 * folder, and settings edited in one launcher that come back in the next.
 */
using Ixritix.Distribution;
using Ixritix.Distribution.Tests;
using Ixritix.Launcher.Work;

namespace Ixritix.Launcher.Tests;

public class ControllerStartTests
{
    [Fact]
    public async Task Start_without_a_list_offers_Retry_a_second_launcher_is_refused_and_edits_come_back()
    {
        using TempFolder folder = new();
        // Each controller gets fresh services over the same folder; the fetch always throws, so
        // every start lacks the server list.
        LauncherServices Services() => new()
        {
            Paths = new LauncherPaths(folder.Path),
            FetchDirectory = _ => Task.FromException<DirectoryFetchResult>(new HttpRequestException("refused")),
        };

        using (LauncherController first = new(Services()))
        {
            await first.StartAsync();
            Assert.Equal("The server list did not load (the file server could not be reached). Press Retry.", first.View.Status);
            Assert.Equal("Retry", first.View.RecheckLabel);

            // Opened while the first still holds the data folder.
            using (LauncherController second = new(Services()))
            {
                await second.StartAsync();
                Assert.Equal("Another launcher is already using this data folder. Close it and try again.", second.View.Status);
            }

            // The name is changed twice, and the restart must show the last value; Muted is never
            // set, so it stays false.
            first.View.Pilot.Name = "Kes";
            first.View.Windowed = true;
            first.View.StartAfterUpdate = true;
            first.View.Pilot.Name = "Kestrel";
        }

        using LauncherController again = new(Services());
        await again.StartAsync();
        Assert.Equal(("Kestrel", false, true, true), (again.View.Pilot.Name, again.View.Muted, again.View.Windowed, again.View.StartAfterUpdate));
    }
}
