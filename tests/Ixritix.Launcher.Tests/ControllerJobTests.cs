using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using Ixritix.Core.Net;
using Ixritix.Distribution;
using Ixritix.Distribution.Tests;
using Ixritix.Launcher.ViewModels;
using Ixritix.Launcher.Work;

namespace Ixritix.Launcher.Tests;

/// <summary>
/// The controller's jobs as the live launcher runs them: the real services, a stand-in build published
/// and served on loopback, and the server stand-in of that build answering for it.
/// </summary>
public sealed class ControllerJobTests : IAsyncLifetime
{
    /// <summary>
    /// Forty-character commit ids; the expected status lines show only their first seven
    /// characters, as in "build 1111111".
    /// </summary>
    private const string One = "1111111111111111111111111111111111111111", Two = "2222222222222222222222222222222222222222";
    private readonly TempFolder store = new(), data = new();
    /// <summary>
    /// The port is chosen once, so a later Serve restarts the server on the same address that the
    /// directory already lists.
    /// </summary>
    private readonly string address = $"127.0.0.1:{FreeUdpPort()}";
    /// <summary>
    /// Assigned in InitializeAsync; Publish and Start read its Address.
    /// </summary>
    private StaticFileHost host = null!;
    private Process? server;

    /// <summary>
    /// A new LauncherPaths over the data folder on each read; the tests use it to look up build,
    /// log and settings locations.
    /// </summary>
    private LauncherPaths Paths => new(data.Path);

    public Task InitializeAsync()
    {
        // Serves the store folder that Publish writes into.
        host = new StaticFileHost(store.Path);
        return Task.CompletedTask;
    }

    public async Task DisposeAsync()
    {
        // The server process is stopped before the host it was given, and both go before the
        // folders they use are deleted.
        StopServer();
        await host.DisposeAsync();
        store.Dispose();
        data.Dispose();
    }

    [Fact]
    public async Task Install_then_Play_starts_a_game_per_pilot_on_the_pinned_address_with_the_ticked_switches()
    {
        await Serve(One);
        using (LauncherController launcher = await Start())
        {
            ServerRowViewModel row = Assert.Single(launcher.View.Servers);
            // Before any install, the single listed row is expected to be up on build One, with
            // Install as the primary action.
            Assert.Equal(("Local", ServerHealth.Up, One, PrimaryAction.Install), (row.Name, row.Health, row.Build, launcher.View.Primary));
            Assert.Equal("Type a pilot name, then press Install.", launcher.View.Status);

            launcher.View.Pilot.Name = "Kestrel";
            launcher.View.Muted = true;
            launcher.View.Windowed = true;
            launcher.View.AddTestPilotCommand.Execute(null);
            launcher.View.TestPilots[0].Name = "Wren";
            // The first press only installs: no game log may exist afterwards.
            await launcher.PlayAsync();
            Assert.Equal((PrimaryAction.Play, One), (launcher.View.Primary, launcher.View.InstalledBuild));
            Assert.Equal("Up to date with build 1111111. Press Play.", launcher.View.Status);
            Assert.False(Directory.Exists(Paths.Logs) && Directory.GetFiles(Paths.Logs, "game-*").Length > 0);

            // The second press starts one game for the main pilot and one for the test pilot.
            await launcher.PlayAsync();
            string[][] games = await GameLogs(2);
            string program = Path.Combine(Paths.Build(One), "client-windows", "FoundersReach.exe");
            string[] join = ["--", "--join", address];
            // Index 2 is the log path that follows --log-file. The main pilot gets no --pilot-slot
            // argument, and the test pilot gets slot 2.
            Assert.Equal([program, "--log-file", games[0][2], .. join, "--pilot", "Kestrel", "--server-name", "Local", "--server-address", address, "--mute", "--windowed"], games[0]);
            Assert.Equal([program, "--log-file", games[1][2], .. join, "--pilot", "Wren", "--server-name", "Local", "--server-address", address, "--pilot-slot", "2", "--mute", "--windowed"], games[1]);
        }
        // The server played on is remembered.
        Assert.Equal(address, new LauncherSettings(Paths, null).LastServer);
    }

    [Fact]
    public async Task Check_files_fetches_a_damaged_file_again()
    {
        await Serve(One);
        using LauncherController launcher = await Start();
        // Run before anything is installed, so the check has nothing to compare.
        await launcher.CheckFilesAsync();
        Assert.Equal("Nothing is installed to check yet.", launcher.View.Status);

        launcher.View.Pilot.Name = "Kestrel";
        await launcher.PlayAsync();
        string pck = Path.Combine(Paths.Build(One), "client-windows", "FoundersReach.pck");
        // Overwriting the data file with other content makes the check find exactly one damaged
        // file and fetch the served copy again.
        File.WriteAllText(pck, "damaged");
        await launcher.CheckFilesAsync();
        Assert.Equal("Build 1111111: 1 damaged file was downloaded again.", launcher.View.Status);
        Assert.Equal("stand-in game data\n", File.ReadAllText(pck));
    }

    [Fact]
    public async Task Add_refuses_a_bad_address_asks_and_picks_a_good_one_which_stays_until_removed()
    {
        await Serve(One);
        // A free port on which nothing listens, so queries to it get no answer.
        string silent = $"127.0.0.1:{FreeUdpPort()}";
        using (LauncherController launcher = await Start())
        {
            // The surrounding spaces are trimmed in the message, but the inner space still makes
            // this an invalid address.
            await launcher.AddServerAsync(" play test ");
            Assert.Equal("\"play test\" is not a server address. Type a host name or IP address, with :port when it is not 24872, then press Add server.", launcher.View.Status);
            Assert.Single(launcher.View.Servers);

            // The padding is trimmed, and the unanswered address is still added and selected.
            await launcher.AddServerAsync($" {silent} ");
            Assert.Equal(2, launcher.View.Servers.Count);
            Assert.Equal((silent, ServerHealth.NoAnswer), (launcher.View.SelectedServer!.Address, launcher.View.SelectedServer.Health));
            Assert.Equal($"{silent} does not answer. Press Refresh, or pick another server.", launcher.View.Status);
        }

        using LauncherController again = await Start();
        ServerRowViewModel added = Assert.Single(again.View.Servers, r => r.Address == silent);
        again.View.SelectedServer = added;
        await again.RefreshAsync();
        Assert.Contains(silent, again.View.Status);
        // RemoveServer is not awaited, so the check below polls for the list and status to settle.
        again.RemoveServer(again.View, added);
        // The status line no longer names the removed server.
        await Until(() => again.View.Servers.Count == 1 && !again.View.Status.Contains(silent));
        Assert.Equal(address, again.View.Servers[0].Address);
        Assert.Empty(new LauncherSettings(Paths, null).AddedServers);
    }

    [Fact]
    public async Task An_install_refused_by_a_newer_store_or_cancelled_says_so_and_the_next_press_installs()
    {
        await Serve(One);
        using LauncherController launcher = await Start();
        launcher.View.Pilot.Name = "Kestrel";
        // A format file with a higher number in the store root makes the launcher refuse to
        // install.
        File.WriteAllText(Path.Combine(store.Path, "format"), "2\n");
        await launcher.PlayAsync();
        Assert.Equal("This launcher is too old to install build 1111111. Press Update launcher.", launcher.View.Status);

        File.WriteAllText(Path.Combine(store.Path, "format"), "1\n");
        // Cancels the transfer as soon as the first chunk is requested; the status may or may not
        // include progress, which the regex allows.
        host.Requested = r => { if (r.Path.StartsWith("/chunks/", StringComparison.Ordinal)) launcher.CancelTransfer(launcher.View); };
        await launcher.PlayAsync();
        Assert.Matches(@"^Download paused( at .+ of .+)?\. Press Install\.$", launcher.View.Status);
        Assert.Equal(PrimaryAction.Install, launcher.View.Primary);

        // With the hook cleared, the same press runs to the end.
        host.Requested = null;
        await launcher.PlayAsync();
        Assert.Equal((PrimaryAction.Play, One), (launcher.View.Primary, launcher.View.InstalledBuild));
    }

    [Fact]
    public async Task A_refused_pilot_name_stops_Play_before_anything_is_installed()
    {
        await Serve(One);
        using LauncherController launcher = await Start();
        // A leading space makes the name invalid, and Play stops before installing.
        launcher.View.Pilot.Name = " Kestrel";
        await launcher.PlayAsync();
        Assert.Equal("Remove spaces at the start or end. Fix the pilot name, then press Install.", launcher.View.Status);

        // A test pilot is held to the same rule.
        launcher.View.Pilot.Name = "Kestrel";
        // The added test pilot keeps an empty name, which is refused in the same way.
        launcher.View.AddTestPilotCommand.Execute(null);
        await launcher.PlayAsync();
        Assert.Equal("Enter a pilot name. Fix the pilot name, then press Install.", launcher.View.Status);
        Assert.False(Directory.Exists(Paths.Build(One)));
    }

    [Fact]
    public async Task With_the_file_host_and_the_server_gone_the_saved_list_shows_and_Play_says_the_server_does_not_answer()
    {
        await Serve(One);
        using LauncherController launcher = await Start();
        launcher.View.Pilot.Name = "Kestrel";
        // With the directory gone the refresh fails, and with the server stopped the status query
        // gets no answer.
        File.Delete(Path.Combine(store.Path, "directory.json"));
        StopServer();

        await launcher.RefreshAsync();
        Assert.Equal("The server list did not refresh, so the saved copy shows. Press Refresh to try again.", launcher.View.Status);
        ServerRowViewModel row = Assert.Single(launcher.View.Servers);
        // The row keeps the build it was last seen running.
        Assert.Equal((ServerHealth.NoAnswer, One), (row.Health, row.Build));

        await launcher.PlayAsync();
        Assert.Equal("Local does not answer. Press Refresh, or pick another server.", launcher.View.Status);
        // Nothing was installed, because Play stopped at the unanswered server.
        Assert.False(Directory.Exists(Paths.Build(One)));

        // Where no file manager opens, the status line names the folder.
        launcher.OpenLogFolder(launcher.View);
        Assert.Equal($"The log folder did not open. It is {Paths.Logs}.", launcher.View.Status);

        // A new start still shows the build the server was last seen running.
        launcher.Dispose();
        using LauncherController restarted = await Start();
        ServerRowViewModel seen = Assert.Single(restarted.View.Servers);
        Assert.Equal((ServerHealth.NoAnswer, One), (seen.Health, seen.Build));
    }

    [Fact]
    public async Task A_server_on_a_new_build_offers_Update_which_starts_the_game_after_and_removes_the_old_build()
    {
        await Serve(One);
        using LauncherController launcher = await Start();
        launcher.View.Pilot.Name = "Kestrel";
        await launcher.PlayAsync();
        Assert.True(Directory.Exists(Paths.Build(One)));

        // Restarts the server on the same port, now running build Two.
        await Serve(Two);
        await launcher.RefreshAsync();
        Assert.Equal((PrimaryAction.Update, One), (launcher.View.Primary, launcher.View.InstalledBuild));
        Assert.Equal("Local moved to build 2222222. Press Update.", launcher.View.Status);

        launcher.View.StartAfterUpdate = true;
        // With StartAfterUpdate set, this one press installs Two, removes One and starts a game
        // from Two.
        await launcher.PlayAsync();
        Assert.Equal((PrimaryAction.Play, Two), (launcher.View.Primary, launcher.View.InstalledBuild));
        Assert.False(Directory.Exists(Paths.Build(One)));
        Assert.Equal(Path.Combine(Paths.Build(Two), "client-windows", "FoundersReach.exe"), (await GameLogs(1))[0][0]);
    }

    [Fact]
    public async Task Play_is_refused_with_its_reason_when_the_server_switches_build_just_before_the_start()
    {
        // Once switching, the first query asked is answered with build One and every later one with Two.
        bool switching = false;
        // Because && short-circuits, first stays null until switching is set, so nonces from
        // earlier presses are never captured.
        ulong? first = null;
        using StatusResponder responder = new(nonce => [StatusResponder.Reply(
            new ServerStatus(switching && nonce != (first ??= nonce) ? Two : One, 1, 1, 0, host.Address.AbsoluteUri), nonce)]);
        // Only the responder answers queries here; no server process is started.
        Publish(One, responder.Address);
        using LauncherController launcher = await Start();
        launcher.View.Pilot.Name = "Kestrel";
        // Installs build One while every query still reports One.
        await launcher.PlayAsync();
        Assert.Equal(PrimaryAction.Play, launcher.View.Primary);

        switching = true;
        // The first query of this press sees One so Play goes ahead; the later query just before
        // the start sees Two, and no game may start.
        await launcher.PlayAsync();
        Assert.Equal("Local switched to build 2222222 just before the start. Press Update to get it.", launcher.View.Status);
        Assert.Empty(Directory.GetFiles(Paths.Logs, "game-*"));
    }

    [Fact]
    public async Task Unreadable_settings_are_set_aside_and_said()
    {
        // Published without starting a server; only the settings file is under test.
        Publish(One, address);
        // Malformed JSON, written before the controller starts and reads it.
        File.WriteAllText(Paths.Settings, "{ not settings");
        using LauncherController launcher = await Start();
        Assert.StartsWith("The launcher's settings could not be read and were set aside as launcher.json.unreadable-", launcher.View.Status);
        Assert.Single(Directory.GetFiles(data.Path, "launcher.json.unreadable-*"));
        // The directory still loads, so the single listed server shows.
        Assert.Single(launcher.View.Servers);
    }

    /// <summary>A launcher on the test's data folder, its directory fetched from the served store.</summary>
    private async Task<LauncherController> Start()
    {
        // Setting holds the directory URL only for the duration of each fetch, and its shared gate
        // keeps fetches from other tests from overlapping.
        LauncherController launcher = new(new LauncherServices
        {
            Paths = Paths,
            FetchDirectory = async ct =>
            {
                using Setting url = new("IXRITIX_DIRECTORY_URL", new Uri(host.Address, "directory.json").AbsoluteUri);
                using DirectoryClient client = new(Paths);
                return await client.FetchAsync(ct);
            },
        });
        // The controller is returned only after its start has completed.
        await launcher.StartAsync();
        return launcher;
    }

    /// <summary>Publishes the stand-in build of a commit as live, with the directory listing one server; gives the build folder.</summary>
    private string Publish(string commit, string listed)
    {
        string build = StandInBuild.Make(commit);
        FileHostStore files = new(store.Path);
        // Published under the name "live".
        files.Publish(build, "live");
        // The directory lists one server, "Local", at the given address, with the host address
        // passed for both remaining arguments.
        files.WriteDirectory(new LauncherDirectory([new DirectoryServer("Local", listed)], host.Address.AbsoluteUri, host.Address.AbsoluteUri));
        return build;
    }

    /// <summary>Publishes a commit and (re)starts the server stand-in of that build on the test's port.</summary>
    private async Task Serve(string commit)
    {
        string build = Publish(commit, address);
        StopServer();
        // Standard output is redirected so the ready line can be read below.
        ProcessStartInfo start = new(Path.Combine(build, "core", "server", "foundersreach-server")) { RedirectStandardOutput = true };
        // The port part of the test address, the host URI and "0".
        foreach (string argument in new[] { address.Split(':')[1], host.Address.AbsoluteUri, "0" })
            start.ArgumentList.Add(argument);
        server = Process.Start(start)!;
        // Its first line comes once it answers on the port.
        Assert.NotNull(await server.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(60)));
    }

    private void StopServer()
    {
        // Each call is null-conditional, so this does nothing when no server runs. The wait for
        // exit comes before the next Serve starts a process on the same port.
        server?.Kill();
        server?.WaitForExit();
        server?.Dispose();
        server = null;
    }

    /// <summary>The command lines the started games wrote to their logs, in slot order, once all have written.</summary>
    private async Task<string[][]> GameLogs(int count)
    {
        string[] logs = [];
        // Logs are sorted by file name. Polling continues until exactly count logs exist and each
        // ends in a newline, meaning its game has finished writing.
        await Until(() => (logs = Directory.Exists(Paths.Logs) ? Directory.GetFiles(Paths.Logs, "game-*").Order().ToArray() : []).Length == count
            && logs.All(log => File.ReadAllText(log).EndsWith('\n')));
        // Each line of a log is one command-line argument, which is how the tests compare them
        // with the expected arrays.
        return logs.Select(File.ReadAllLines).ToArray();
    }

    private static async Task Until(Func<bool> done)
    {
        // Checks every 50 ms and fails the test after 60 s.
        Stopwatch waited = Stopwatch.StartNew();
        while (!done())
        {
            Assert.True(waited.Elapsed < TimeSpan.FromSeconds(60), "Timed out.");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Binding port 0 makes the OS pick a free port. The socket is released on return, so the port
    /// is free but not reserved.
    /// </summary>
    private static string FreeUdpPort()
    {
        using UdpClient probe = new(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)probe.Client.LocalEndPoint!).Port.ToString(CultureInfo.InvariantCulture);
    }
}
