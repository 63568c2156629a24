/*
 * Builds a MainViewModel in a named display state, entirely from fixed values, with no network
 * access. Create first lays down one shared base (two default servers that answer, Testing
 * selected, its build installed, Play ready, launcher up to date), then a switch on the name
 * adjusts only what that state differs in. The small private helpers set the same groups of fields
 * each time, such as marking a row as needing a download, marking it unanswering, or selecting it
 * with a status. Names lists every name the switch handles, and an unknown name throws an error
 * that quotes that list.
 */
using System;
using System.Collections.Generic;

using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Samples;

/// <summary>
/// The launcher's states, drawn without talking to the internet.
///
/// One name draws one state. Each starts from the same base:
/// two servers answering, the build installed, ready to play.
/// </summary>
public static class SampleStates
{
    /// <summary>
    /// Builds the launcher in the state of the given name.
    /// </summary>
    public static MainViewModel Create(string name, ILauncherActions? ops = null)
    {
        // The actions object is passed straight through and may be null, since these states are
        // only drawn and nothing needs to run.
        var launcher = new MainViewModel(ops);

        var testing = new ServerRowViewModel
        {
            Name = "Testing",
            Address = "play.example.org",
            Health = ServerHealth.Up,
            Pilots = 3,
            Build = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d",
            Installed = true,
            IsDefault = true,
        };
        // Dev is a default row like Testing but is also flagged Unstable; its build differs from
        // the installed one only in states that call NeedsDownload on it.
        var dev = new ServerRowViewModel
        {
            Name = "Dev",
            Address = "dev.example.org",
            Health = ServerHealth.Up,
            Pilots = 1,
            Build = "9c41e07b5a3d2f1e8c6b4a0d9e7f5c3b1a2d4e6f",
            Installed = true,
            IsDefault = true,
            Unstable = true,
        };
        launcher.Servers.Add(testing);
        launcher.Servers.Add(dev);
        launcher.SelectedServer = testing;

        launcher.Pilot.Name = "Kestrel";
        // This matches Testing's build, which is why the base state can offer Play with a good
        // status.
        launcher.InstalledBuild = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d";
        launcher.Installed = true;
        launcher.Primary = PrimaryAction.Play;
        launcher.Status = "Up to date with build 3fbb135. Press Play.";
        launcher.StatusTone = StatusTone.Good;

        launcher.LauncherBuild = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d";
        launcher.LauncherNotice = "Up to date · 22:41";
        launcher.LauncherNoticeTone = StatusTone.Good;

        // Each case starts from the base above and changes only what its state needs; anything it
        // leaves alone stays as the base set it.
        switch (name)
        {
            case "download":
                NeedsDownload(dev, 412_000_000);
                Pick(launcher, dev, PrimaryAction.Update);
                break;

            // Both rows need the full download and nothing is installed, so Install replaces Play
            // as the primary action.
            case "install":
                NeedsDownload(testing, 2_130_000_000);
                NeedsDownload(dev, 2_130_000_000);
                launcher.InstalledBuild = null;
                launcher.Installed = false;
                launcher.Primary = PrimaryAction.Install;
                launcher.Status = "Nothing installed yet. Press Install for build "
                                  + Figures.ShortBuild("3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d") + ".";
                launcher.StatusTone = StatusTone.Info;
                break;

            case "downloading":
                NeedsDownload(dev, 412_000_000);
                Pick(launcher, dev, PrimaryAction.Update);
                launcher.Transferring = true;
                launcher.TransferLabel = "Updating";
                launcher.TransferBuild = dev.Build;
                launcher.TransferServer = dev;
                // The second figure equals the 412 000 000 bytes set on Dev just above, so the bar
                // and the row describe the same download.
                launcher.Transfer = new Transfer(239_000_000, 412_000_000, 20_000_000);
                // Dev's Build was set in its initializer, so the null-forgiving operator is sound
                // here.
                launcher.Status = "Downloading build " + Figures.ShortBuild(dev.Build!);
                launcher.StatusTone = StatusTone.Info;
                break;

            case "offline":
                // Only the row changes; the selection stays on Testing, so the status is still the
                // base one.
                Offline(dev);
                break;

            case "offline-picked":
                Offline(dev);
                launcher.SelectedServer = dev;
                launcher.Status = "Dev does not answer.";
                launcher.StatusTone = StatusTone.Info;
                break;

            case "own-server":
                // Build must come before DownloadSize in this initializer: the Build setter clears
                // DownloadSize when the value changes, so the reverse order would lose the 38 MB
                // figure. Installed is left false, so the row's Place is Download.
                var own = new ServerRowViewModel
                {
                    Name = "Mika's base",
                    Address = "mika.example.net",
                    Health = ServerHealth.Up,
                    Pilots = 2,
                    Build = "2bfde1218d6c4a0b9e3f7d1c5a2b8e4f6c0d9a1b",
                    DownloadSize = 38_000_000,
                };
                launcher.Servers.Add(own);
                launcher.Servers.Add(new ServerRowViewModel
                {
                    Name = "Brask's long-running frontier server",
                    Address = "192.0.2.40",
                    Health = ServerHealth.Up,
                    Pilots = 4,
                    Build = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d",
                    Installed = true,
                    PlainHttp = true,
                });
                // With no Build, this row's Place is Unknown, and since it does not answer, its
                // pilot text is empty.
                launcher.Servers.Add(new ServerRowViewModel
                {
                    Name = "Lantern Reach",
                    Address = "lantern.example.org",
                    Health = ServerHealth.NoAnswer,
                });
                Pick(launcher, own, PrimaryAction.Update);
                break;

            case "local-running":
            // The two names share all setup and differ only in the selection made below.
            case "local-picked":
                RunLocal(launcher);
                TwoTestPilots(launcher);
                if (name == "local-picked")
                {
                    launcher.SelectedServer = launcher.HostServers[0];
                }
                break;

            case "test-pilot-unnamed":
                launcher.TestPilots.Add(new PilotViewModel(2, "Test pilot 2"));
                // This pilot uses the constructor's default empty name, so it is IsEmpty, and
                // ShowsRefusal stays false even if the empty name is refused.
                launcher.TestPilots.Add(new PilotViewModel(3));
                break;

            case "host-stopped":
                launcher.Tab = LauncherTab.Host;
                break;

            case "host-running":
                launcher.Tab = LauncherTab.Host;
                RunLocal(launcher);
                TwoTestPilots(launcher);
                break;

            case "host-unavailable":
                launcher.Tab = LauncherTab.Host;
                launcher.LocalServerAvailable = false;
                break;

            case "first-start":
                NeedsDownload(testing, 2_130_000_000);
                NeedsDownload(dev, 2_130_000_000);
                // An empty pilot name is why this status asks the player to type one as well as
                // press Install.
                launcher.Pilot.Name = "";
                launcher.InstalledBuild = null;
                launcher.Installed = false;
                launcher.Primary = PrimaryAction.Install;
                launcher.Status = "Nothing installed yet. Type a pilot name and press Install.";
                launcher.StatusTone = StatusTone.Info;
                break;

            case "failure":
                // Testing gets a smaller remaining size than Dev, while the status reports 1 240
                // 000 000 of 2 130 000 000 bytes kept before the connection dropped.
                NeedsDownload(testing, 890_000_000);
                NeedsDownload(dev, 2_130_000_000);
                launcher.InstalledBuild = null;
                launcher.Installed = false;
                launcher.Primary = PrimaryAction.Install;
                launcher.Status = "Stopped at " + Figures.KeptBytes(1_240_000_000)
                    + " of " + Figures.KeptBytes(2_130_000_000)
                    + ": the connection dropped. Press Install.";
                launcher.StatusTone = StatusTone.Fail;
                break;

            case "no-server-list":
                // Clear removes the two base rows as well, so ServerListMissing is shown against
                // an empty list.
                launcher.Servers.Clear();
                launcher.ServerListMissing = true;
                launcher.Pilot.Name = "";
                launcher.InstalledBuild = null;
                launcher.Installed = false;
                launcher.Primary = PrimaryAction.Install;
                launcher.Status = "The server list did not load (no answer). Press Retry.";
                launcher.StatusTone = StatusTone.Fail;
                break;

            case "launcher-update-available":
                launcher.LauncherNotice = "A new launcher is available.";
                launcher.LauncherNoticeTone = StatusTone.Info;
                launcher.LauncherUpdateOffered = true;
                break;

            case "launcher-updating":
                launcher.LauncherNotice = $"Updating the launcher ({Figures.Bytes(12_000_000)}"
                                          + $" of {Figures.Bytes(64_200_000)})…";
                launcher.LauncherNoticeTone = StatusTone.Info;
                launcher.LauncherUpdateOffered = true;
                launcher.LauncherUpdating = true;
                // 12 000 000 / 64 200 000 ≈ 0.187, the same two figures the notice text quotes, so
                // the bar and the words agree.
                launcher.LauncherUpdateFraction = 12_000_000.0 / 64_200_000.0;
                break;

            case "launcher-update-failed":
                launcher.LauncherNotice =
                    "Launcher update failed: the file host is unreachable. Press Update launcher.";
                launcher.LauncherNoticeTone = StatusTone.Fail;
                launcher.LauncherUpdateOffered = true;
                break;

            case "launcher-updated":
                launcher.LauncherNotice = "Launcher updated to build "
                    + Figures.ShortBuild("3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d") + ".";
                launcher.LauncherNoticeTone = StatusTone.Good;
                break;

            case "launcher-could-not-look":
                launcher.LauncherNotice = "Could not look: the file host is unreachable. · 22:41";
                launcher.LauncherNoticeTone = StatusTone.Warn;
                break;

            case "launcher-replace-failed":
                launcher.LauncherNotice =
                    "Launcher update failed: may not write to its folder. Press Update launcher.";
                launcher.LauncherNoticeTone = StatusTone.Fail;
                launcher.LauncherUpdateOffered = true;
                // Both the in-place update and a separate download are offered, because replacing
                // the running launcher could not write to its folder.
                launcher.LauncherDownloadOffered = true;
                break;

            case "both-ready":
            // These two names draw the base state unchanged.
            case "launcher-up-to-date":
                break;

            default:
                // Every case name appears in Names, so the message lists exactly the accepted
                // values.
                throw new ArgumentException(
                    $"No sample state '{name}'. Known: {string.Join(", ", Names)}.", nameof(name));
        }

        return launcher;
    }

    /// <summary>
    /// Every name that <see cref="Create"/> knows.
    /// </summary>
    public static readonly IReadOnlyList<string> Names =
    [
        "both-ready", "download", "install", "downloading", "offline", "offline-picked",
        "own-server", "local-running", "local-picked", "test-pilot-unnamed",
        "host-stopped", "host-running", "host-unavailable", "first-start", "failure",
        "no-server-list", "launcher-update-available", "launcher-updating",
        "launcher-update-failed", "launcher-updated", "launcher-up-to-date",
        "launcher-could-not-look", "launcher-replace-failed",
    ];

    /// <summary>
    /// Setting Installed to false with a known size gives the row the Download place, shown as that
    /// size when the server is up.
    /// </summary>
    private static void NeedsDownload(ServerRowViewModel server, long size)
    {
        server.Installed = false;
        // This runs after the row's Build is already set; setting Build afterwards would clear
        // this size again.
        server.DownloadSize = size;
    }

    /// <summary>
    /// Clearing Pilots makes the row show a dash and no pilot text rather than a count of zero.
    /// </summary>
    private static void Offline(ServerRowViewModel server)
    {
        server.Health = ServerHealth.NoAnswer;
        server.Pilots = null;
    }

    /// <summary>
    /// Primary is set before the status is built, so the button label quoted in the status is read
    /// after the new action is in place.
    /// </summary>
    private static void Pick(MainViewModel launcher, ServerRowViewModel server, PrimaryAction action)
    {
        launcher.SelectedServer = server;
        launcher.Primary = action;
        // Callers only pass rows whose Build was set in their initializer, which is why the
        // null-forgiving operator is used.
        launcher.Status = server.Name + " runs build " + Figures.ShortBuild(server.Build!)
                          + ". Press " + launcher.PrimaryLabel + " to download it.";
        launcher.StatusTone = StatusTone.Info;
    }

    private static void RunLocal(MainViewModel launcher)
    {
        launcher.LocalBuild = "3fbb1352c0a4e8d19b7f6e2a5c3d4b1e0f9a8c7d";
        // The local server starts with zero pilots; the test pilots added by TwoTestPilots are
        // separate launcher entries, not this count.
        launcher.LocalPilots = 0;
        launcher.LocalServerRunning = true;
    }

    private static void TwoTestPilots(MainViewModel launcher)
    {
        // Slots 2 and 3 are used with matching names, leaving slot 1 to the main pilot.
        launcher.TestPilots.Add(new PilotViewModel(2, "Test pilot 2"));
        launcher.TestPilots.Add(new PilotViewModel(3, "Test pilot 3"));
    }
}
