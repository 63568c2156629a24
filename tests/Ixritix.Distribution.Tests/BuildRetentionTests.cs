using System.Diagnostics;

namespace Ixritix.Distribution.Tests;

public sealed class BuildRetentionTests
{
    [Fact]
    public void RetentionKeepsNeededAndInUseBuildsAndRemovesTheRest()
    {
        using var data = new TempFolder();
        var paths = new LauncherPaths(data.Path);
        foreach (var id in new[] { Ids.A, Ids.B, Ids.C })
        {
            Directory.CreateDirectory(Path.Combine(paths.Build(id), "client-linux"));
            File.WriteAllBytes(Path.Combine(paths.Build(id), "client-linux", "game"), new byte[1000]);
            File.WriteAllText(Path.Combine(paths.Build(id), "client-linux.json"), "{}");
        }
        var state = new LauncherState();
        state.Seen("localhost", Ids.A);
        var retention = new BuildRetention(paths);
        using var game = BuildUse.Start(paths.Build(Ids.B), new ProcessStartInfo("/bin/sleep", "30"));
        try
        {
            // Another launcher reads the game's start time a few milliseconds apart; the game still counts.
            var marker = Path.Combine(paths.Build(Ids.B), ".in-use", game.Id.ToString());
            File.WriteAllText(marker, (long.Parse(File.ReadAllText(marker)) + 3 * TimeSpan.TicksPerMillisecond).ToString());
            // A listed server whose build is not known yet keeps every build.
            Assert.Equal(new BuildRetentionResult(0, 0), retention.Run(state, ["localhost", "localhost:1"]));
            Assert.Equal(new BuildRetentionResult(1, 1002), retention.Run(state, ["localhost"]));
            Assert.Equal((true, true, false), (Directory.Exists(paths.Build(Ids.A)), Directory.Exists(paths.Build(Ids.B)), Directory.Exists(paths.Build(Ids.C))));
            // Once the game has closed, its build is no longer in use.
            game.Kill();
            game.WaitForExit();
            Assert.Equal(1, retention.Run(state, ["localhost"]).BuildsRemoved);
            Assert.False(Directory.Exists(paths.Build(Ids.B)));
        }
        finally
        {
            game.Kill();
        }
    }
}
