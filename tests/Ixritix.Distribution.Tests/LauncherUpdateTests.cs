/*
 * Tests the launcher's self-update. LookAsync reports whether the store holds a different
 * launcher, CheckAsync downloads it and swaps it over the running file, and SettleAsync, called on
 * a fresh LauncherUpdate as if after a restart, finishes or cleans up the swap. Running and
 * Publish set up an old running launcher and a new published one, so each test starts from a known
 * pair. A step hook passed to LauncherUpdate can throw at a named step to interrupt the swap
 * partway.
 */
namespace Ixritix.Distribution.Tests;

/// <summary>
/// The tests set and compare Unix file modes, so they are marked as unsupported on Windows.
/// </summary>
[System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
public sealed class LauncherUpdateTests
{
    /// <summary>
    /// The mode given to the running launcher; after the swap, the new file is expected to carry
    /// the same mode.
    /// </summary>
    private const UnixFileMode Executable = (UnixFileMode)0b111_101_101;

    /// <summary>The running launcher, alone in a folder of its own.</summary>
    private static string Running(TempFolder app)
    {
        // The launcher sits alone in bin so a later check can show that the folder holds nothing
        // else once the update settles.
        var path = Path.Combine(app.Path, "bin", "launcher");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "old launcher");
        File.SetUnixFileMode(path, Executable);
        return path;
    }

    private static LauncherRecord Publish(TempFolder store, TempFolder app)
    {
        // The new binary is written outside bin so it never joins the running launcher's folder.
        var binary = Path.Combine(app.Path, "new");
        File.WriteAllText(binary, "new launcher v2");
        return new FileHostStore(store.Path).PublishLauncher(binary, "linux");
    }

    [Fact]
    public async Task LookCheckAndSettleReplaceTheRunningLauncher()
    {
        using var store = new TempFolder();
        using var app = new TempFolder();
        var running = Running(app);
        var record = Publish(store, app);
        await using var host = new StaticFileHost(store.Path);
        using var fetcher = new Fetcher();
        var update = new LauncherUpdate(fetcher);

        var look = await update.LookAsync(host.Address, running);
        // The published record differs from the running file, so Look reports Newer with the
        // record's size and a URL resolved against the host.
        Assert.Equal((LauncherLookState.Newer, record.Size, new Uri(host.Address, record.Path)), (look.State, look.Size, look.DownloadUrl));
        var result = await update.CheckAsync(host.Address, running);
        // The file at the running path was replaced, so a restart is needed and no problem is
        // reported.
        Assert.Equal((true, running, null), (result.RestartNeeded, result.Path, result.Problem));
        // The contents are the new launcher's, and the mode set on the old file is kept.
        Assert.Equal(("new launcher v2", Executable), (File.ReadAllText(running), File.GetUnixFileMode(running)));

        // The restarted launcher knows it is the update, and the journal and old copy go.
        var settled = await new LauncherUpdate(fetcher).SettleAsync(running);
        Assert.Equal((true, false, null), (settled.Updated, settled.RestartNeeded, settled.Problem));
        // Only the launcher remains, so the journal and the leftover copy were both removed.
        Assert.Equal([running], Directory.GetFiles(Path.GetDirectoryName(running)!));
        Assert.Equal(LauncherLookState.Same, (await new LauncherUpdate(fetcher).LookAsync(host.Address, running)).State);
    }

    [Fact]
    public async Task LookSaysNotPublishedOrWhyItFailed()
    {
        using var store = new TempFolder();
        using var app = new TempFolder();
        await using var host = new StaticFileHost(store.Path);
        using var fetcher = new Fetcher();
        var update = new LauncherUpdate(fetcher);
        var running = Running(app);
        var look = await update.LookAsync(host.Address, running);
        // With no launcher record in the store, Look says NotPublished and gives no problem text.
        Assert.Equal((LauncherLookState.NotPublished, null), (look.State, look.Problem));
        Directory.CreateDirectory(Path.Combine(store.Path, "launcher"));
        // A record whose path climbs out of the store must make Look fail with a reason rather
        // than offer a download.
        File.WriteAllText(Path.Combine(store.Path, "launcher", "linux.json"), "{\"path\":\"../x\",\"size\":1,\"sha256\":\"\"}");
        look = await update.LookAsync(host.Address, running);
        Assert.Equal(LauncherLookState.Failed, look.State);
        Assert.NotNull(look.Problem);
    }

    [Fact]
    public async Task SettleFinishesASwapThatWasCutShort()
    {
        using var store = new TempFolder();
        using var app = new TempFolder();
        var running = Running(app);
        Publish(store, app);
        await using var host = new StaticFileHost(store.Path);
        using var fetcher = new Fetcher();
        // The hook throws once the journal is saved, leaving the swap between its download and its
        // final step.
        var cut = new LauncherUpdate(fetcher, step => { if (step == LauncherUpdateStep.JournalSaved) throw new IOException("power cut"); });

        var result = await cut.CheckAsync(host.Address, running);
        // CheckAsync reports the failure as a problem text instead of throwing.
        Assert.Equal((false, "power cut"), (result.RestartNeeded, result.Problem));
        // The old launcher is still in place, with the downloaded copy and its journal beside it.
        Assert.Equal(("old launcher", true, true), (File.ReadAllText(running), File.Exists(running + ".update"), File.Exists(running + ".update.json")));
        var settled = await new LauncherUpdate(fetcher).SettleAsync(running);
        // Settle completes the swap from the journal. It asks for a restart but does not report
        // Updated, because the process that ran it is still the old launcher.
        Assert.Equal((false, true, null), (settled.Updated, settled.RestartNeeded, settled.Problem));
        Assert.Equal("new launcher v2", File.ReadAllText(running));
    }
}
