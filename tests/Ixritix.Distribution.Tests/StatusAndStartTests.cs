/*
 * Tests the status query and the game start. StatusClient is run against a StatusResponder that
 * sends chosen replies, and GameStart is checked as it turns a pinned endpoint, pilot and switches
 * into the game's command line. The last test ties the two together: after one query, BuildAsync
 * is expected to ask the server again and refuse when the build has changed or the server no
 * longer answers.
 */
using Ixritix.Core.Net;

namespace Ixritix.Distribution.Tests;

public sealed class StatusAndStartTests
{
    [Fact]
    public async Task QueryReadsTheServersAnswerPastForeignAndStaleOnes()
    {
        var status = new ServerStatus(Ids.A, 3, 4, 2, "http://127.0.0.1:1/files/");
        // Each query gets four replies. The first carries nonce + 1 and another build, and one
        // carries "HEAD" as its build. The result must still match status, so the foreign and
        // malformed replies are skipped.
        using var server = new StatusResponder(nonce => [
            StatusResponder.Reply(status with { Build = Ids.B }, nonce + 1),
            status.EncodeReply(nonce),
            StatusResponder.Reply(status with { Build = "HEAD" }, nonce),
            StatusResponder.Reply(status, nonce)]);
        var result = await new StatusClient(TimeSpan.FromSeconds(5)).QueryAsync(server.Address);
        // The client's error text is shown if the server is reported as down.
        Assert.True(result.Up, result.Error);
        Assert.Equal((Ids.A, 3, 4, 2, status.Files, server.Endpoint),
            (result.Build, result.Protocol, result.Save, result.Pilots, result.FilesUrl, result.Endpoint));
    }

    [Fact]
    public void BuildPassesThePilotAndTheLaunchersOptions()
    {
        var build = Path.Combine(Path.GetTempPath(), Ids.A);
        // Slot 2, all three switches and a server name are given. The name has a control character
        // and trailing space, and must come out as "Main Hall".
        var info = GameStart.Build(build, "client-linux", "127.0.0.1:24900", "Ace", 2, new LaunchSwitches(true, true, true), "a.log", "Main\u0007 Hall ", "-rf");
        Assert.Equal(Path.Combine(build, "client-linux", "foundersreach.x86_64"), info.FileName);
        // The log file goes before "--" and the game's own options after it. The switches add
        // --mute, --windowed and --local-only.
        Assert.Equal(["--log-file", "a.log", "--", "--join", "127.0.0.1:24900", "--pilot", "Ace", "--server-name", "Main Hall",
            "--pilot-slot", "2", "--mute", "--windowed", "--local-only"], info.ArgumentList);
        // With slot 1, default switches and no server name, only the join address and pilot follow
        // "--".
        Assert.Equal(["--log-file", "a.log", "--", "--join", "[::1]:24900", "--pilot", "Ace"],
            GameStart.Build(build, "client-linux", "[::1]:24900", "Ace", 1, new LaunchSwitches(), "a.log").ArgumentList);
        // A host name would be looked up again by the game: only the pinned endpoint goes.
        Assert.Throws<ArgumentException>(() => GameStart.Build(build, "client-linux", "localhost:24900", "Ace", 1, new(), "a.log"));
        // Pilot slot 0 is out of range, and a part other than the client is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => GameStart.Build(build, "client-linux", "127.0.0.1", "Ace", 0, new(), "a.log"));
        Assert.Throws<ArgumentException>(() => GameStart.Build(build, "server-linux", "127.0.0.1", "Ace", 1, new(), "a.log"));
    }

    [Fact]
    public void PilotNameProblemsSayWhatToChange()
    {
        // Twenty characters outside the basic plane, forty UTF-16 units, are accepted, while 21
        // ASCII characters are not, so the limit counts characters. Each failure message tells the
        // player what to change.
        foreach (var (name, problem) in new (string, string?)[] {
            ("Ace", null), (string.Concat(Enumerable.Repeat("\U0001F680", 20)), null), ("", "Enter a pilot name"), ("  ", "Enter a pilot name"),
            ("Ace\u0001", "Remove control characters"), (" Ace", "Remove spaces at the start or end"), (new string('x', 21), "Use at most 20 characters") })
            Assert.Equal(problem, GameStart.PilotNameProblem(name));
    }

    [Fact]
    public async Task BuildAsyncAsksThePinnedServerAgain()
    {
        var build = Path.Combine(Path.GetTempPath(), Ids.A);
        var status = new ServerStatus(Ids.A, 1, 1, 0, "http://127.0.0.1:1/");
        using var server = new StatusResponder(nonce => [StatusResponder.Reply(status, nonce)]);
        var client = new StatusClient(TimeSpan.FromSeconds(5));
        var observed = await client.QueryAsync(server.Address);
        // Each call rebuilds the start from the same observed status, so only the server's current
        // answer changes between calls.
        Task<System.Diagnostics.ProcessStartInfo> Start() => GameStart.BuildAsync(build, "client-linux", observed, "Ace", 1, new(), "a.log", client);

        Assert.Contains(server.Address, (await Start()).ArgumentList);
        // A build folder named for an id other than the observed build is refused before any game
        // is started.
        await Assert.ThrowsAsync<InvalidOperationException>(() => GameStart.BuildAsync(Path.Combine(Path.GetTempPath(), Ids.B), "client-linux", observed, "Ace", 1, new(), "a.log", client));
        // The responder now reports another build, so asking again must fail with "changed build".
        status = status with { Build = Ids.B };
        Assert.Contains("changed build", (await Assert.ThrowsAsync<IOException>(Start)).Message);
        // With the responder gone, the repeated query gets no answer, and the start fails with a
        // message beginning "No answer".
        server.Dispose();
        Assert.StartsWith("No answer", (await Assert.ThrowsAsync<IOException>(Start)).Message);
    }
}
