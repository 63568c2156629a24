using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using Ixritix.Distribution;
using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Work;

/// <summary>
/// The launcher's work. The window talks to it through ILauncherActions;
/// the controller talks to the distribution assembly, which owns every
/// rule about paths, servers and builds.
///
/// One task runs at a time: start, refresh, play, install, add and
/// remove are mutually exclusive, so pressing play twice cannot install a
/// build twice and a refresh cannot write the list under a download.
///
/// Progress from other threads is posted back on the window's thread.
/// </summary>
public sealed partial class LauncherController : ILauncherActions, IDisposable
{
	/// <summary>How long Dispose waits for queued writes before it gives up on them.</summary>
	private static readonly TimeSpan DisposeWait = TimeSpan.FromSeconds(10);

	/// <summary>A game that exits with an error within this time is reported as a crash.</summary>
	private static readonly TimeSpan EarlyExit = TimeSpan.FromSeconds(20);

	private readonly LauncherServices services;
	private readonly LauncherPaths paths;
	private readonly Installer installer;

	private LauncherDataLock? dataLock;
	private LauncherSettings? settings;
	private ServerList? list;

	private readonly Dictionary<ServerRowViewModel, ServerEntry> entries = new();
	private readonly Dictionary<string, ServerStatusResult?> latest = new(StringComparer.OrdinalIgnoreCase);
	private readonly Dictionary<string, long> sizes = new(StringComparer.Ordinal);
	private readonly HashSet<string> sizeFailed = new(StringComparer.Ordinal);

	/// <summary>What the window is saying right now. Progress lines under it are allowed to replace only this text.</summary>
	private string? transferSaid;
	/// <summary>The live download or check. Cancelled by the Cancel button and when the window closes.</summary>
	private CancellationTokenSource? transfer;
	private readonly CancellationTokenSource closing = new();
	private int transferGeneration;
	private int launches;
	private bool refreshingStatus;
	private bool settingsShown;
	/// <summary>The last build each server was seen running; shown while it does not answer.</summary>
	private Dictionary<string, string?> seenBuilds = new(StringComparer.OrdinalIgnoreCase);
	private Dictionary<string, bool> seenUnstable = new(StringComparer.OrdinalIgnoreCase);

	private Task current = Task.CompletedTask;
	private Task downloading = Task.CompletedTask;
	private Task measuring = Task.CompletedTask;
	/// <summary>At most one look for a launcher update at a time.</summary>
	private Task looking = Task.CompletedTask;
	private LauncherDirectory? found;
	private bool updateChecked;
	private long lastLookAt;
	private bool settled;
	/// <summary>The download size of the update being offered, in bytes.</summary>
	private long offeredSize;
	/// <summary>Where the launcher file itself is published; where the download button sends the pilot.</summary>
	private Uri? published;
	private bool updatedSaid;
	/// <summary>Settings writes and log lines, run one at a time in the order they were queued.</summary>
	private readonly object backgroundGate = new();
	private Task background = Task.CompletedTask;
	/// <summary>The started games, watched for an early exit.</summary>
	private Task games = Task.CompletedTask;
	/// <summary>The edit waiting to be saved; null while none waits. Set under <c>backgroundGate</c>.</summary>
	private (string Name, LaunchSwitches Switches, bool StartAfterUpdate)? pendingEdit;

	/// <summary>
	/// Why the server list is missing; named in the status line while the
	/// list has not loaded.
	/// </summary>
	private string? missingReason;

	public LauncherController(LauncherServices services)
	{
		this.services = services;
		paths = services.Paths;
		installer = new Installer(paths, services.Fetcher);

		View = new MainViewModel(this)
		{
			LocalServerAvailable = false,
			SendLogsAvailable = false,
			Status = "Starting…",
			DataFolder = paths.Root,
			WorldFolder = paths.LocalServer,
			LogsFolder = paths.Logs,
			LauncherBuild = services.LauncherBuild,
		};

		View.PropertyChanged += OnViewChanged;
		View.Pilot.PropertyChanged += (_, e) =>
		{
			// Only a name change is saved; other pilot changes are not written.
			if (e.PropertyName == nameof(PilotViewModel.Name))
				SaveEdits();
		};
	}

	/// <summary>The view this controller drives.</summary>
	public MainViewModel View { get; }

	/// <summary>Whether the server list loaded. Play, install and add need it.</summary>
	public bool Ready => list != null;

	/// <summary>
	/// Loads the launcher: reads the settings and the server list, then asks
	/// every server how it stands.
	/// </summary>
	public Task StartAsync() => Run(StartCore);

	/// <summary>Fetches the server list again and asks every server afresh; starts again after a failed start.</summary>
	public Task RefreshAsync() => Run(() => Ready ? RefreshCore() : StartCore());

	/// <summary>
	/// Play installs the newest build once, then launches it. Install
	/// installs and stays, so the pilot can watch the build arrive.
	/// </summary>
	public async Task PlayAsync()
	{
		// The task before the run is kept so a download that this play started can be awaited. A
		// download started by an earlier press is not waited on twice.
		Task before = downloading;
		await Run(PlayCore);
		if (downloading != before)
			await downloading;
	}

	/// <summary>Adds a server, stores it, and shows it in the list.</summary>
	public Task AddServerAsync(string address) => Run(() => AddServerCore(address));

	/// <summary>
	/// Compares the installed build with its manifest; damaged or deleted
	/// files are downloaded again, and that is all.
	/// </summary>
	public Task CheckFilesAsync() => Run(CheckFilesCore);

	/// <summary>Downloads the offered launcher once the running task is done.</summary>
	public async Task UpdateLauncherAsync()
	{
		// Looped because the task awaited may finish just as another one is put in its place; the
		// update runs only once nothing is running.
		while (!current.IsCompleted)
			await current;
		await Run(PressUpdateLauncher);
	}

	/// <summary>
	/// Looks for a newer launcher when the look interval has passed, and asks
	/// every server again unless a task or another refresh is running.
	/// </summary>
	public async Task RefreshStatusAsync()
	{
		if (Stopwatch.GetElapsedTime(lastLookAt) >= services.LookInterval)
			_ = Look(found);

		if (!current.IsCompleted || list == null || refreshingStatus)
			return;

		refreshingStatus = true;
		try
		{
			await RefreshStatuses();
			if (current.IsCompleted)
				SyncRows();
		}
		catch (Exception e) when (e is not OperationCanceledException)
		{
			Log($"status refresh: {e.Message}");
		}
		finally
		{
			refreshingStatus = false;
		}
	}

	/// <summary>Opens the published launcher file in the browser.</summary>
	public async Task DownloadLauncherAsync()
	{
		Uri? link = published;
		if (link == null || !MayOpen(link))
		{
			Log($"download launcher: not opened: {published?.ToString() ?? "no published file"}");
			View.LauncherDownloadOffered = false;
			return;
		}

		Log($"download launcher: opening {link}");
		bool opened;
		try { opened = await services.OpenLink(link); }
		catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException
			or UnauthorizedAccessException or PlatformNotSupportedException)
		{
			Log($"download launcher: {e}");
			opened = false;
		}

		if (!opened)
			Say(StatusTone.Warn, $"The browser did not open. The launcher is at {link}.");
	}

	/// <summary>
	/// A link is followed only over https, or over plain http to this machine.
	/// </summary>
	internal static bool MayOpen(Uri link) =>
		link.IsAbsoluteUri && (link.Scheme == Uri.UriSchemeHttps ||
			(link.Scheme == Uri.UriSchemeHttp && link.IsLoopback));

	private Task Run(Func<Task> flow)
	{
		// A second press while a task runs gets the running task back instead of starting another;
		// the caller awaits the first press's work.
		if (!current.IsCompleted)
			return current; // one task at a time; the first press already does the work
		return current = Guard(flow);
	}

	private async Task Guard(Func<Task> flow)
	{
		try
		{
			await flow();
		}
		catch (OperationCanceledException) when (closing.IsCancellationRequested)
		{
		}
		catch (LauncherPathException e)
		{
			if (!Ready)
				View.ServerListMissing = true;
			Say(StatusTone.Fail, e.Message);
		}
		catch (Exception e)
		{
			Log($"unexpected: {e}");
			Say(StatusTone.Fail, $"Something went wrong: {Plain(e)}. Press Refresh to try again, or Open log folder and send the newest files.");
		}
	}

	/// <summary>Fetches the list again, keeps the pilot's rows, and asks every server again.</summary>
	private async Task RefreshCore()
	{
		string? warning = null;
		sizeFailed.Clear();

		Say(StatusTone.Info, "Loading the server list…");

		LauncherDirectory? directory = await FetchDirectory(w => warning = w);
		// A restarting launcher skips the rest; the old process should not write the list.
		if (await LauncherAtStart(directory, w => warning ??= w))
			return; // Restarting into the launcher that was just installed.

		if (directory != null)
		{
			// The list is built on the background queue, after writes already queued.
			list = await Background(() => new ServerList(settings!, directory, services.Status));
			View.ServerListMissing = false;
		}

		SyncRows();

		Say(StatusTone.Info, "Asking the servers…");
		await RefreshStatuses();

		SyncRows();
		SayReady(warning);
	}

	/// <summary>
	/// Replaces the launcher with a newer one where the services ask for that
	/// at start; otherwise only looks for one. Returns true when the launcher
	/// is restarting, so the rest of the start is pointless.
	/// </summary>
	private async Task<bool> LauncherAtStart(LauncherDirectory? directory, Action<string> warn)
	{
		if (services.ReplaceLauncherAtStart)
			return await UpdateLauncher(directory, warn);

		Look(directory ?? found);
		return false;
	}

	/// <summary>
	/// Finishes a launcher replacement an earlier run started, and restarts
	/// into the replaced launcher where that is needed. Returns true when the
	/// launcher is restarting.
	/// </summary>
	private async Task<bool> Settle(Action<string> warn)
	{
		// Marked at once, so a failure inside still counts as settled.
		settled = true;
		Func<CancellationToken, Task<LauncherSettled>>? settle = services.SettleLauncher;
		if (settle == null)
			return false;

		LauncherSettled result;
		try { result = await settle(closing.Token); }
		catch (Exception e) when (!(e is OperationCanceledException && closing.IsCancellationRequested))
		{ result = new LauncherSettled(false, false, e.Message, e); }

		// A restart is asked for only when the running path is known.
		if (result.RestartNeeded && services.RunningPath is { } running)
			return await RestartInto(new LauncherUpdateResult(true, running, null, null));

		if (result.Problem is { } problem)
		{
			Log($"self-update: {problem}{(result.Error == null ? "" : $" {result.Error}")}");
			warn(UpdateWarning(result.Error));
		}

		if (result.Updated)
		{
			Log($"self-update: running the updated launcher {services.LauncherBuild}");
			updatedSaid = true;
			Notice(StatusTone.Good, services.LauncherBuild is { } build ? $"Launcher updated to build {Figures.ShortBuild(build)}." : "Launcher updated.");
		}

		return false;
	}

	/// <summary>
	/// Looks for a newer launcher in the background: the answer comes into the
	/// launcher line when it arrives. Nothing downloads here; pressing the
	/// button does.
	/// </summary>
	private Task Look(LauncherDirectory? directory)
	{
		// A running launcher update says its own outcome, so no look runs beside it.
		if (!looking.IsCompleted || View.LauncherUpdating)
			return looking; // One look at a time.
		lastLookAt = Stopwatch.GetTimestamp();

		Func<LauncherDirectory, CancellationToken, Task<LauncherLook>>? look = services.LookLauncher;
		if (look == null) { CouldNotLook("looking is switched off."); return looking; }
		if (directory is null) { CouldNotLook("the server list did not load."); return looking; }

		// The looking line is not shown over an offered update or an "updated" notice.
		if (!View.LauncherUpdateOffered && !updatedSaid)
			Notice(StatusTone.Info, "Looking for a newer launcher…");
		return looking = LookCore(look, directory);
	}

	private async Task LookCore(Func<LauncherDirectory, CancellationToken, Task<LauncherLook>> look, LauncherDirectory directory)
	{
		LauncherLook response;
		try
		{
			response = await look(directory, closing.Token);
		}
		catch (OperationCanceledException) when (closing.IsCancellationRequested)
		{
			return;
		}
		catch (Exception e)
		{
			Log($"launcher look: {e}");
			if (!View.LauncherUpdating)
				CouldNotLook($"{Plain(e)}.");
			return;
		}

		if (response.Problem is { } fault)
			Log($"launcher look: {fault}{(response.Error == null ? "" : $" {response.Error}")}");

		if (View.LauncherUpdating) // The running update says its own outcome.
			return;

		// Only a new link is stored; a link that may not be opened hides the download button.
		if (response.DownloadUrl is { } link && link != published)
		{
			published = link;
			if (!MayOpen(link))
				View.LauncherDownloadOffered = false;
		}

		// A failure shown beside an offered update is not replaced by a later look, so the pilot
		// still sees why the update failed.
		bool stale = View.LauncherUpdateOffered && View.LauncherNoticeTone == StatusTone.Fail;
		switch (response.State)
		{
			case LauncherLookState.Same:
				if (!stale)
				{
					View.LauncherUpdateOffered = false;
					if (!updatedSaid)
						UpToDate();
				}
				break;

			case LauncherLookState.Newer:
				offeredSize = response.Size;
				updatedSaid = false;
				if (!stale)
					Notice(StatusTone.Info, "A new launcher is available.");
				View.LauncherUpdateOffered = true;
				break;

			case LauncherLookState.NotPublished:
				if (!stale)
				{
					View.LauncherUpdateOffered = false;
					updatedSaid = false;
					Notice(StatusTone.Info, "No launcher is published on this file host.");
				}
				break;

			case LauncherLookState.SwitchedOff:
				CouldNotLook("looking is switched off.");
				break;

			default:
				CouldNotLook(response.Problem ??
					(response.Error is not null ? $"{Plain(response.Error)}." : "the file host is unreachable."));
				break;
		}
	}

	private void UpToDate() =>
		Notice(StatusTone.Good, $"Up to date · {LookedAt()}");

	private void CouldNotLook(string reason)
	{
		// A failed look does not take back an update already offered.
		if (View.LauncherUpdateOffered)
			return; // The new launcher is named; a failed look does not unname it.
		updatedSaid = false;
		if (!reason.EndsWith('.')) reason += ".";
		Notice(StatusTone.Warn, $"Could not look: {reason} · {LookedAt()}");
	}

	private string LookedAt() => services.Clock.GetLocalNow().ToString("HH:mm", CultureInfo.InvariantCulture);

	/// <summary>
	/// Downloads the new launcher and restarts into it, or on failure says
	/// why and offers the published file where the cause is local.
	/// </summary>
	private async Task PressUpdateLauncher()
	{
		if (!View.LauncherUpdateOffered || found is not { } directory || services.SelfUpdate is null)
			return;

		View.LauncherDownloadOffered = false;
		updatedSaid = false;
		View.LauncherUpdating = true;
		long size = offeredSize;
		long downloaded = 0;
		bool reporting = true;
		// An unknown size shows no fraction instead of a fraction of zero.
		View.LauncherUpdateFraction = size > 0 ? 0 : null;
		Notice(StatusTone.Info, size > 0
			? $"Updating the launcher ({Figures.Bytes(0)} of {Figures.Bytes(size)})…"
			: "Updating the launcher…");

		ThrottledProgress progress = new(services.ProgressInterval, report => services.Post(() =>
		{
			// Posted reports stop once the update ends or the window closes.
			if (!reporting || closing.IsCancellationRequested)
				return;
			View.LauncherUpdateFraction = report.BytesTotal > 0 ? (double)report.BytesDone / report.BytesTotal : null;
			Notice(StatusTone.Info, $"Updating the launcher ({Figures.Bytes(report.BytesDone)} of {Figures.Bytes(report.BytesTotal)})…");
		}));

		string? failed = null;
		Exception? error = null;
		bool replaced;
		try
		{
			// Bytes are summed with Interlocked because chunks may arrive on several threads at
			// once.
			replaced = await UpdateLauncher(directory, _ => { }, true, e => { error = e; failed = LauncherFailure(e); },
				bytes => progress.Report(new InstallProgress(InstallPhase.Downloading, Interlocked.Add(ref downloaded, bytes), size, 0, null, null)));
		}
		finally
		{
			reporting = false;
			View.LauncherUpdating = false;
			View.LauncherUpdateFraction = null;
		}

		if (replaced)
		{
			View.LauncherUpdateOffered = false;
			Notice(StatusTone.Info, "");
		}
		else if (failed != null)
		{
			Notice(StatusTone.Fail, failed);
			// The published file is offered only when the cause is on this machine and the link
			// may be opened.
			View.LauncherDownloadOffered = LocalCause(error) != null && published is { } link && MayOpen(link);
		}
		else
		{
			View.LauncherUpdateOffered = false;
			await Look(directory);
		}
	}

	/// <summary>
	/// Why a failed replacement lies with the pilot's own machine and not the
	/// network, or null: a network fault stays with the network.
	/// </summary>
	private static string? LocalCause(Exception? error)
	{
		if (ReplaceFailure(error) is { } replace)
			return replace.Cause switch
			{
				LauncherReplaceCause.FileInUse => "the file is in use",
				LauncherReplaceCause.NoWritePermission => "may not write to its folder",
				LauncherReplaceCause.BlockedBySystem => "the system blocked it",
				_ => replace.Reason,
			};

		for (Exception? e = error; e != null; e = e.InnerException)
			if (e is UnauthorizedAccessException || (e is IOException && e.HResult == unchecked((int)0x80070005)))
				return "may not write to its folder";
		return null;
	}

	/// <summary>The replacement failure anywhere in an error's chain, or null.</summary>
	private static LauncherReplaceException? ReplaceFailure(Exception? error)
	{
		for (Exception? e = error; e != null; e = e.InnerException)
			if (e is LauncherReplaceException replace)
				return replace;
		return null;
	}

	/// <summary>The launcher line's text and tone, set together.</summary>
	private void Notice(StatusTone tone, string text)
	{
		View.LauncherNotice = text;
		View.LauncherNoticeTone = tone;
	}

	/// <summary>
	/// Downloads a newer launcher, once per run unless pressed; true when the
	/// launcher is restarting into it.
	/// </summary>
	private async Task<bool> UpdateLauncher(LauncherDirectory? directory, Action<string> warn, bool pressed = false,
		Action<Exception?>? failed = null, Action<long>? received = null)
	{
		if ((!updateChecked || pressed) && directory != null && services.SelfUpdate is { } selfUpdate)
		{
			if (!pressed)
				Say(StatusTone.Info, "Checking for a launcher update…");

			LauncherUpdateResult result = await selfUpdate(directory, closing.Token, received);
			// A failed check is not counted as checked.
			updateChecked = result.Problem == null;

			if (result.RestartNeeded && services.Restart != null)
				return await RestartInto(result);

			if (result.Problem is { } problem)
			{
				Log($"self-update: {problem}{(result.Error == null ? "" : $" {result.Error}")}");
				warn(UpdateWarning(result.Error));
				failed?.Invoke(result.Error);
			}
		}

		return false;
	}

	/// <summary>
	/// Hands over to the launcher the download installed: lets the data lock
	/// go and asks the wrapper to start it. When the handover fails the lock
	/// is taken back and the pilot told. False where restarting is not
	/// available.
	/// </summary>
	private async Task<bool> RestartInto(LauncherUpdateResult update)
	{
		if (services.Restart is not { } restart)
			return false;

		Say(StatusTone.Info, "Launcher updated. Restarting…");
		Log($"self-update: restarting {update.Path}");

		// Let anything queued in the background finish first.
		await Background(() => { });

		// The lock is freed before the restart so the new launcher can take it; on failure this
		// one tries to take it back.
		dataLock?.Dispose();
		dataLock = null;
		try
		{
			restart(update.Path);
		}
		catch (Exception e)
		{
			Log($"self-update: restart failed: {e}");
			try { dataLock = LauncherDataLock.Acquire(paths); }
			catch (IOException) { }
			Say(StatusTone.Fail, "The launcher updated itself but could not restart. Close it and open it again.");
		}

		// True even after a failed restart, so the start stops and the failure line stays shown.
		return true;
	}

	/// <summary>
	/// Why an automatic launcher update stopped; the pilot keeps playing on the launcher that is open.
	/// </summary>
	internal static string UpdateWarning(Exception? error)
	{
		if (DiskFull(error))
			return "The launcher could not update itself: the disk is full. Free some space, then press Refresh. This version works meanwhile.";
		if (Unreachable(error))
			return "The launcher could not check for its update: the file host is unreachable. This version works meanwhile; press Refresh once the connection is back.";
		// A request with no status code never got an answer; one with a code did reach the host.
		return error is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
			? "A launcher update is listed, but its file is missing on the file host. This version works meanwhile; tell the server's host, or press Refresh later."
			: error is null
				? "The launcher could not update itself. This version works meanwhile; press Refresh to try again."
				: $"The launcher could not update itself ({Plain(error)}). This version works meanwhile; press Refresh to try again.";
	}

	/// <summary>
	/// Why a pressed launcher update stopped, with what to do next.
	/// </summary>
	internal static string LauncherFailure(Exception? error) =>
		ReplaceFailure(error) is { RestoreError: not null }
			? "Launcher update failed: keep it open and press Update launcher."
			: LocalCause(error) is { } local
				? $"Launcher update failed: {local}. Press Update launcher."
			: DiskFull(error)
				? "Launcher update failed: the disk is full. Free some space, then press Update launcher."
			: Unreachable(error)
				? "Launcher update failed: the file host is unreachable. Press Update launcher."
			: error is HttpRequestException { StatusCode: HttpStatusCode.NotFound }
				? "Launcher update failed: its file is missing on the file host. Press Update launcher later."
			: error is null
				? "Launcher update failed. Press Update launcher."
			: $"Launcher update failed: {Plain(error)}. Press Update launcher.";

	/// <summary>Whether any part of an error traces back to a full disk.</summary>
	private static bool DiskFull(Exception? error)
	{
		for (Exception? e = error; e is not null; e = e.InnerException)
			if (e is IOException io && IsDiskFull(io))
				return true;
		return false;
	}

	/// <summary>
	/// Whether a failure came from not reaching the host: a request without
	/// an answer, or an I/O error caused by the network.
	/// </summary>
	private static bool Unreachable(Exception? error) =>
		error is HttpRequestException http
			? http.StatusCode == null
			: error is IOException { InnerException: { } inner } &&
				(inner is HttpRequestException or SocketException or OperationCanceledException or TimeoutException || Unreachable(inner));

	/// <summary>
	/// Fetches the server list; on failure keeps whatever is shown and says so.
	/// </summary>
	private async Task<LauncherDirectory?> FetchDirectory(Action<string> warn)
	{
		try
		{
			DirectoryFetchResult result = await services.FetchDirectory(closing.Token);
			// A fetch without a directory keeps the last one found, so later looks still have a
			// file host.
			found = result.Directory ?? found;
			if (!result.Fetched)
			{
				Log($"directory: showing the saved copy: {result.FetchError}");
				warn("The server list did not refresh, so the saved copy shows. Press Refresh to try again.");
			}
			return result.Directory;
		}
		catch (Exception e) when (!(e is OperationCanceledException && closing.IsCancellationRequested))
		{
			Log($"directory: {e}");
			// A missing list is named as missing; a list already shown stays and a warning is
			// given instead.
			if (list == null || View.ServerListMissing)
			{
				View.ServerListMissing = true;
				missingReason = Plain(e);
			}
			else // a list is on screen; the new copy never arrived
				warn($"The server list did not refresh ({Plain(e)}). Press Refresh to try again.");
			return null;
		}
	}

	private async Task PlayCore()
	{
		if (!Ready)
		{
			await StartCore();
			if (!Ready)
				return;
		}

		if (View.SelectedServer is not { } row || !entries.TryGetValue(row, out ServerEntry? entry))
		{
			Say(StatusTone.Fail, "No server is picked. Pick one in the list, or add one by its address.");
			return;
		}

		// The launch carries the pilot names; checked before anything is asked or written.
		if (NamedPilots() is not { } pilots)
			return;

		bool play = View.Primary == PrimaryAction.Play;
		Say(StatusTone.Info, $"Asking {row.Name}…");

		ServerStatusResult status = await Ask(row, entry, entry.Address);
		if (!status.Up || status.Build is null)
		{
			Say(StatusTone.Fail, $"{row.Name} does not answer{Detail(status)}. Press Refresh, or pick another server.");
			return;
		}

		// The address that answered is kept; a second lookup could send the game elsewhere.
		string? pinned = status.Endpoint?.ToString();

		if (!installer.IsInstalled(status.Build, services.Part))
		{
			// Only one build downloads at a time; a second install would write the build folders
			// under the first.
			if (!downloading.IsCompleted)
			{
				Say(StatusTone.Warn, $"Another build is downloading. Press {View.PrimaryLabel} on {row.Name} once it is done.");
				return;
			}

			// The download runs outside the one-task-at-a-time slot, so the window stays usable
			// while it runs; its own Guard reports its failures.
			downloading = Guard(() => DownloadCore(row, entry, status, pinned, !play));
			return;
		}

		if (!play)
		{
			SayReady();
			await RemoveOldBuilds();
			return;
		}

		await Launch(row, entry, status, pilots, pinned ?? entry.Address);
	}

	/// <summary>
	/// The launch's pilot names: the pilot's own and the shown test pilots,
	/// slot by slot; null, with the pilot told why, when one is refused.
	/// </summary>
	private List<(int Slot, string Name)>? NamedPilots()
	{
		// The pilot's own name takes slot 1; test pilots keep their own slots.
		List<(int, string)> pilots = new() { (1, View.Pilot.Name) };
		pilots.AddRange(View.TestPilots.Select(p => (p.Slot, p.Name)));

		(int, string) bad = pilots.FirstOrDefault(p => GameStart.PilotNameProblem(p.Item2) != null);
		if (bad.Item2 == null)
			return pilots;

		Say(StatusTone.Fail, $"{GameStart.PilotNameProblem(bad.Item2)}. Fix the pilot name, then press {View.PrimaryLabel}.");
		return null;
	}

	/// <summary>
	/// Fetches the chosen build, then either starts the game after it or keeps
	/// it to start later, as the start-after setting says.
	/// </summary>
	private async Task DownloadCore(ServerRowViewModel row, ServerEntry entry, ServerStatusResult status, string? pinned, bool startAfter)
	{
		if (!await Install(row, entry, status))
			return;

		bool start = startAfter && View.StartAfterUpdate;
		// The launch count is read before asking again, so a launch during the ask is seen later.
		int launchesAtCheck = launches;
		ServerStatusResult now = await Ask(row, entry, pinned ?? entry.Address);
		// Starts only if the same row is still picked, the server still runs this build and it is
		// installed.
		if (start && View.SelectedServer == row && now is { Up: true } && now.Build == status.Build &&
			installer.IsInstalled(status.Build!, services.Part))
		{
			await StartAfterDownload(row, entry, status.Build!, pinned, launchesAtCheck);
			return;
		}

		// The ready line and removal wait for no other task to run, so a running task's line and
		// files are left alone.
		if (current.IsCompleted && View.SelectedServer == row)
			SayReady();
		if (current.IsCompleted)
			await RemoveOldBuilds();
	}

	/// <summary>
	/// Installs the build a server runs, showing the transfer; true when it is in place.
	/// </summary>
	private async Task<bool> Install(ServerRowViewModel row, ServerEntry entry, ServerStatusResult status)
	{
		string build = status.Build!;
		bool update = View.InstalledBuild != null;
		string verb = View.PrimaryLabel;
		using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
		transfer = cancel;
		// The generation is raised for every transfer and again when it ends, so a progress report
		// posted late by an old transfer finds a different number and is dropped.
		int generation = ++transferGeneration;
		Transfer? figures = null;

		View.TransferLabel = update ? "Updating" : "Installing";
		View.TransferBuild = build;
		View.TransferServer = row;
		View.Transferring = true;
		Say(StatusTone.Info, $"Reading build {Figures.ShortBuild(build)}…");
		// What this transfer said is kept so progress lines may replace it, but not a warning
		// someone else put up meanwhile.
		transferSaid = View.Status;
		ThrottledProgress progress = new(services.ProgressInterval, report => services.Post(() =>
		{
			// A report from a finished or newer transfer is ignored here, so it cannot overwrite
			// what the window shows now.
			if (generation != transferGeneration)
				return;
			figures = Show(build, report) ?? figures;
			services.Progressed?.Invoke();
		}));

		try
		{
			Uri filesBase = FilesBase(entry, status);
			Log($"install {build} from {filesBase}");
			await Task.Run(() => installer.InstallAsync(filesBase, build, services.Part, progress, cancel.Token), cancel.Token);
			// The stored size is dropped once the build is in place, since nothing remains to
			// download for it.
			sizes.Remove(build);
			Log($"installed {build}");
			return true;
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested)
		{
			// Rethrown when the window closes, so the Guard swallows it quietly instead of writing
			// to a window that is gone.
			if (closing.IsCancellationRequested)
				throw; // The launcher closed; the window is gone.
			// What remains to download is kept, so the row shows the rest of the size; for example
			// 300 MB of 800 MB done leaves 500 MB shown.
			Remember(build, figures);
			Say(StatusTone.Info, $"{(figures is { } kept ? $"Download paused at {Figures.KeptBytes(kept.Done)} of {Figures.KeptBytes(kept.Total)}." : "Download paused.")} Press {verb}.");
			return false;
		}
		catch (LauncherTooOldException e)
		{
			Log($"install {build} failed: {e.Message}");
			Say(StatusTone.Fail, $"This launcher is too old to install build {Figures.ShortBuild(build)}. Press Update launcher.");
			_ = Look(found);
			return false;
		}
		catch (Exception e)
		{
			Log($"install {build} failed: {e}");
			Remember(build, figures);
			Say(StatusTone.Fail, $"{(figures is { } kept ? $"Stopped at {Figures.KeptBytes(kept.Done)} of {Figures.KeptBytes(kept.Total)}: {Plain(e)}" : $"Download did not start: {Plain(e)}")}. Press {verb}.");
			return false;
		}
		finally
		{
			// Raised again so progress still queued on the window's thread from this transfer is
			// dropped.
			transferGeneration++;
			transfer = null;
			View.Transferring = false;
			View.Transfer = null;
			View.TransferBuild = null;
			View.TransferServer = null;
			UpdatePrimary();
		}
	}

	/// <summary>
	/// Starts the game after a build is installed, as a task of its own once
	/// the running one is done.
	/// </summary>
	private async Task StartAfterDownload(ServerRowViewModel row, ServerEntry entry, string build, string? pinned, int launchesAtCheck)
	{
		// Looped because the running task may be replaced by another before this one gets its
		// turn.
		while (!current.IsCompleted)
			await current;
		await Run(() => StartAfterCore(row, entry, build, pinned, launchesAtCheck));
	}

	private async Task StartAfterCore(ServerRowViewModel row, ServerEntry entry, string build, string? pinned, int launchesAtCheck)
	{
		// A game the pilot started meanwhile is not started twice.
		if (launches != launchesAtCheck)
			return;

		if (View.SelectedServer != row)
		{
			SayReady();
			return;
		}

		if (NamedPilots() is not { } pilots)
			return;

		Say(StatusTone.Info, $"Asking {row.Name}…");
		ServerStatusResult status = await Ask(row, entry, pinned ?? entry.Address);
		if (!status.Up || status.Build == null)
		{
			Say(StatusTone.Fail, $"{row.Name} does not answer{Detail(status)}. Press Refresh, or pick another server.");
			return;
		}

		if (status.Build != build || !installer.IsInstalled(build, services.Part))
		{
			SayReady();
			return;
		}

		await RemoveOldBuilds();
		await Launch(row, entry, status, pilots, pinned ?? entry.Address);
	}

	/// <summary>Shows one progress report of an install; returns the transfer figures while downloading.</summary>
	private Transfer? Show(string build, InstallProgress report)
	{
		string shortBuild = Figures.ShortBuild(build);
		switch (report.Phase)
		{
			case InstallPhase.Downloading:
				Transfer figures = new(report.BytesDone, report.BytesTotal, report.Problem == null ? report.BytesPerSecond : 0);
				View.Transfer = figures;
				if (report.Problem is { } problem)
					SayProgress(StatusTone.Warn, $"Downloading build {shortBuild}: {Sentence(problem).TrimEnd('.')}…");
				else
					SayProgress(StatusTone.Info, $"Downloading build {shortBuild}");
				return figures;

			case InstallPhase.Checking:
				View.Transfer = null;
				SayProgress(StatusTone.Info, report.BytesTotal == 0
					? $"Reading build {shortBuild}…"
					: $"Checking what is already here for build {shortBuild}…");
				return null;

			case InstallPhase.Verifying:
				View.Transfer = null;
				SayProgress(StatusTone.Info, $"Checking the download of build {shortBuild}…");
				return null;

			default:
				View.Transfer = null;
				SayProgress(StatusTone.Info, $"Finishing build {shortBuild}…");
				return null;
		}
	}

	/// <summary>Keeps what is still to download of a stopped build for its row.</summary>
	private void Remember(string build, Transfer? figures)
	{
		// A stop with nothing left to fetch, or with no figures at all, leaves no size behind; the
		// next measure fetches it again.
		if (figures is { } kept && kept.Total > kept.Done)
		{
			sizes[build] = kept.Total - kept.Done;
			return;
		}
		sizes.Remove(build);
	}

	/// <summary>
	/// Says why a start was refused: the server moved to another build,
	/// stopped answering, or the game itself did not start.
	/// </summary>
	private async Task Refused(ServerRowViewModel row, ServerEntry entry, string target, string installed, Exception e)
	{
		ServerStatusResult status = await Ask(row, entry, target);
		// A different build now means the server moved; otherwise the cause is the server or the
		// game.
		if (status.Up && status.Build is { } now && now != installed)
		{
			Say(StatusTone.Fail, $"{row.Name} switched to build {Figures.ShortBuild(now)} just before the start. Press {View.PrimaryLabel} to get it.");
			return;
		}

		if (!status.Up)
			Say(StatusTone.Fail, $"{row.Name} stopped answering just before the start{Detail(status)}. Press Refresh, or pick another server.");
		else
			Say(StatusTone.Fail, $"The game did not start: {Plain(e)}. Press Play to try again.");
	}

	/// <summary>Watches the started games, if any.</summary>
	private void Watch(List<(Process Process, string Log)> started, ServerRowViewModel row, ServerEntry entry, string starting)
	{
		if (started.Count == 0)
			return;
		games = WatchAll(started, row, entry, starting);
	}

	/// <summary>
	/// Waits for every started game to close, then asks the server again on
	/// the window's thread.
	/// </summary>
	private async Task WatchAll(List<(Process Process, string Log)> started, ServerRowViewModel row, ServerEntry entry, string starting)
	{
		try
		{
			await Task.WhenAll(started.Select(game => WatchOne(game.Process, game.Log)));
		}
		catch (OperationCanceledException)
		{
			return;
		}

		// WatchAll finishes only after the posted ask has finished, so the task kept in games
		// covers the whole ask.
		TaskCompletionSource closed = new();
		services.Post(() => _ = AskAfterGames());
		await closed.Task;

		async Task AskAfterGames()
		{
			try
			{
				// A task running or the window closing means the server is not asked again; the
				// flag is still set in the finally, so WatchAll never hangs.
				if (!current.IsCompleted || closing.IsCancellationRequested)
					return;
				await Run(AskAgain);
			}
			finally
			{
				closed.TrySetResult();
			}
		}

		async Task AskAgain()
		{
			await Ask(row, entry, entry.Address);
			// The ready line replaces only the starting line; a message said meanwhile stays.
			if (starting != null && View.Status == starting)
				SayReady();
		}
	}

	/// <summary>Waits for one game to close and reports it when it failed right after starting.</summary>
	private async Task WatchOne(Process process, string log)
	{
		using (process)
		{
			long startedAt = Stopwatch.GetTimestamp();
			// The wait ends with an exception when the launcher closes; WatchAll takes that as the
			// end of watching.
			await process.WaitForExitAsync(closing.Token);
			// Only a non-zero exit within EarlyExit counts as a crash; a game closed normally, or
			// after 20 seconds, is not reported.
			if (process.ExitCode == 0 || Stopwatch.GetElapsedTime(startedAt) > EarlyExit)
				return;

			Log($"game exited early with {process.ExitCode}; log {log}");
			// The code is copied before the post; the process is disposed when this block ends, so
			// the posted line cannot read it then.
			int code = process.ExitCode;
			services.Post(() => Say(StatusTone.Fail, $"The game closed right after starting (exit code {code}). Press Open log folder and send {Path.GetFileName(log)}, or press Play to try again."));
		}
	}

	/// <summary>
	/// Adds a server, shows it selected and asks it how it stands.
	/// </summary>
	private async Task AddServerCore(string address)
	{
		if (list is not { } servers)
		{
			Say(StatusTone.Fail, "The launcher has not started yet. Press Retry first.");
			return;
		}

		ServerEntry entry;
		try
		{
			entry = await Background(() => servers.Add(address.Trim()));
		}
		catch (ArgumentException)
		{
			// The address is shown trimmed, as it was tried.
			Say(StatusTone.Fail, $"\"{address.Trim()}\" is not a server address. Type a host name or IP address, with :port when it is not 24872, then press Add server.");
			return;
		}

		SyncRows();
		// The entry is found by reference, which SyncRows just put into entries.
		ServerRowViewModel row = entries.First(p => p.Value == entry).Key;
		View.SelectedServer = row;
		Say(StatusTone.Info, $"Asking {row.Name}…");
		await Ask(row, entry, entry.Address);
		SayReady();
	}

	/// <summary>
	/// Reads the installed build's files and compares them digest by digest;
	/// whatever does not match is downloaded again.
	/// </summary>
	private async Task CheckFilesCore()
	{
		if (View.InstalledBuild is not { } build || View.SelectedServer is not { } row || !entries.TryGetValue(row, out ServerEntry? entry))
		{
			Say(StatusTone.Info, "Nothing is installed to check yet.");
			return;
		}

		// One transfer at a time; a press while a download runs says so.
		if (!downloading.IsCompleted)
		{
			Say(StatusTone.Warn, "A build is downloading. Press Check files once it is done.");
			return;
		}

		using CancellationTokenSource cancel = CancellationTokenSource.CreateLinkedTokenSource(closing.Token);
		transfer = cancel;
		int generation = ++transferGeneration;
		View.TransferLabel = "Checking";
		View.Checking = true;
		View.TransferBuild = build;
		View.TransferServer = row;
		View.Transferring = true;
		Say(StatusTone.Info, $"Checking the files of build {Figures.ShortBuild(build)}…");
		ThrottledProgress progress = new(services.ProgressInterval, report => services.Post(() =>
		{
			if (generation != transferGeneration)
				return;
			View.Transfer = report.BytesTotal > 0 ? new Transfer(report.BytesDone, report.BytesTotal, report.BytesPerSecond) : null;
			services.Progressed?.Invoke();
		}));

		try
		{
			// The last answer's file address is used when there is one, else the list's file host.
			Uri filesBase = FilesBase(entry, latest.GetValueOrDefault(entry.Address));
			int fixedCount = await Task.Run(() => installer.CheckFilesAsync(filesBase, build, services.Part, progress, cancel.Token), cancel.Token);

			Say(StatusTone.Good, fixedCount == 0
				? $"Build {Figures.ShortBuild(build)}: every file is as published."
				: $"Build {Figures.ShortBuild(build)}: {fixedCount} damaged {(fixedCount == 1 ? "file was" : "files were")} downloaded again.");
		}
		catch (OperationCanceledException) when (cancel.IsCancellationRequested && !closing.IsCancellationRequested)
		{
			Say(StatusTone.Info, "File check stopped. Press Check files to run it again.");
		}
		catch (Exception e) when (!(e is OperationCanceledException))
		{
			Log($"check files failed: {e}");
			Say(StatusTone.Fail, $"The file check stopped: {Plain(e)}. Press Check files to try again.");
		}
		finally
		{
			transferGeneration++;
			transfer = null;
			View.Transferring = false;
			View.Transfer = null;
			View.TransferBuild = null;
			View.TransferServer = null;
			View.Checking = false;
		}
	}

	/// <summary>
	/// Asks every server in the list how it stands and keeps the answers.
	/// </summary>
	private async Task RefreshStatuses()
	{
		ServerList servers = list!;
		// Statuses are refreshed on the background queue, behind queued settings writes.
		await Background(() => servers.RefreshAsync(closing.Token));

		foreach (ServerEntry entry in servers.Servers)
		{
			// Servers without an answer keep their earlier result.
			if (entry.Status is not { } result)
				continue;
			latest[entry.Address] = result;
			Seen(entry.Address, result);
		}
	}

	/// <summary>
	/// Keeps the build a server ran when it last answered, for its row while
	/// it does not answer.
	/// </summary>
	private void Seen(string address, ServerStatusResult? result)
	{
		if (result is not { Up: true, Build: { } build })
			return;
		seenBuilds[address] = build;
		seenUnstable[address] = result.Unstable;
	}

	/// <summary>One status answer, shown as the row's own.</summary>
	private async Task<ServerStatusResult> Ask(ServerRowViewModel row, ServerEntry entry, string target)
	{
		ServerStatusResult result = await services.Status.QueryAsync(target, closing.Token);
		latest[entry.Address] = result;
		// Only an answer with a build is stored in the settings and as last seen, so a server that
		// is down keeps its last known build.
		if (result is { Up: true, Build: { } build })
		{
			// The settings are read into a local now, so the queued change applies to the settings
			// object of this moment.
			LauncherSettings saved = settings!;
			Save(() => saved.State.Seen(entry.Address, build, result.Unstable));
			Seen(entry.Address, result);
		}
		Apply(row, entry, result);
		UpdatePrimary();
		return result;
	}

	/// <summary>
	/// Builds the view rows to match the server list; existing rows are kept
	/// and moved into the list's order. The pilot's selection survives; with
	/// <paramref name="fresh" /> the list's own selection wins.
	/// </summary>
	private void SyncRows(bool fresh = false)
	{
		if (list is not { } servers)
			return;
		string? wanted = View.SelectedServer?.Address;
		// Rows are pooled by address so a row kept across a refresh keeps its selection and its
		// place in the window.
		Dictionary<string, ServerRowViewModel> pool = entries.Keys.ToDictionary(r => r.Address, StringComparer.OrdinalIgnoreCase);
		entries.Clear();

		for (int i = 0; i < servers.Servers.Count; i++)
		{
			ServerEntry entry = servers.Servers[i];
			if (!pool.Remove(entry.Address, out ServerRowViewModel? row))
				row = new ServerRowViewModel { Address = entry.Address };

			row.Name = entry.Name;
			row.IsDefault = entry.IsDefault;
			_ = latest.TryGetValue(entry.Address, out ServerStatusResult? result);
			Apply(row, entry, result);
			entries[row] = entry;

			// Each row is inserted or moved to index i, so after the loop the first entries in the
			// window follow the list's order and any surplus sits at the end.
			int index = View.Servers.IndexOf(row);
			if (index < 0)
				View.Servers.Insert(i, row);
			else if (index != i)
				View.Servers.Move(index, i);
		}

		// Rows left after the last list entry belong to servers that are no longer listed.
		while (View.Servers.Count > servers.Servers.Count)
			View.Servers.RemoveAt(View.Servers.Count - 1);

		// With fresh the list's own selection wins, otherwise the pilot's; each falls back to the
		// other, then to the first row.
		string? want = (fresh ? list.Selected?.Address ?? wanted : wanted ?? list.Selected?.Address);
		View.SelectedServer = View.Servers.FirstOrDefault(r => r.Address.Equals(want, StringComparison.OrdinalIgnoreCase)) ?? View.Servers.FirstOrDefault();
		UpdatePrimary();
	}

	private void Apply(ServerRowViewModel row, ServerEntry entry, ServerStatusResult? result)
	{
		// No answer yet shows Unknown, not NoAnswer.
		row.Health = result == null ? ServerHealth.Unknown : result.Up ? ServerHealth.Up : ServerHealth.NoAnswer;
		row.Pilots = result is { Up: true } ? result.Pilots : null;
		// A server that does not answer keeps the build it was last seen running.
		row.Build = result is { Up: true } ? result.Build : (row.Build ?? seenBuilds.GetValueOrDefault(entry.Address));
		row.Unstable = result is { Up: true } ? result.Unstable : seenUnstable.GetValueOrDefault(entry.Address, row.Unstable);

		ShowInstall(row);

		// An address that cannot be read is shown as plain http.
		try { row.PlainHttp = FilesBase(entry, result).Scheme == Uri.UriSchemeHttp; }
		catch (Exception e) when (e is InvalidDataException or ArgumentException or UriFormatException) { row.PlainHttp = true; }
	}

	/// <summary>
	/// Where files come from: the address the server answered with, else the
	/// server list's file host for that server.
	/// </summary>
	private Uri FilesBase(ServerEntry entry, ServerStatusResult? status) =>
		status?.FilesUrl is { } url ? new Uri(url) : list!.FilesBaseFor(entry);

	private void ShowInstall(ServerRowViewModel row)
	{
		row.Installed = row.Build != null && installer.IsInstalled(row.Build, services.Part);
		row.DownloadSize = row.Build is { } build && !row.Installed && sizes.TryGetValue(build, out long bytes) ? bytes : null;
	}

	/// <summary>
	/// Starts measuring the download size of every build that is shown but
	/// not installed, in the background; the window never waits.
	/// </summary>
	private void MeasureSizes()
	{
		// One measuring loop at a time; a loop already running picks up builds that turn up while
		// it runs.
		if (!measuring.IsCompleted || closing.IsCancellationRequested || !NextToMeasure().HasValue)
			return;
		measuring = MeasureAll();
	}

	/// <summary>The next shown, not installed, not yet measured build and where its files sit.</summary>
	private (string Build, Uri FilesBase)? NextToMeasure()
	{
		if (list is not { } servers)
			return null;
		foreach ((ServerRowViewModel row, ServerEntry entry) in entries)
		{
			// The build being transferred is skipped; its size would change while files arrive.
			if (!row.IsUp || row.Installed || row.Build is not { } build || build == View.TransferBuild ||
				sizes.ContainsKey(build) || sizeFailed.Contains(build))
				continue;
			try
			{
				return (build, FilesBase(entry, latest.GetValueOrDefault(entry.Address)));
			}
			catch (Exception e) when (e is InvalidDataException or ArgumentException or UriFormatException)
			{
				// A bad address is not measured here; pressing the button reports it.
				sizeFailed.Add(build);
			}
		}
		return null;
	}

	private async Task MeasureAll()
	{
		// The loop takes one build at a time and asks again after each, so rows that changed while
		// it measured are still counted.
		while (!closing.IsCancellationRequested)
		{
			if (NextToMeasure() is not { } job)
				break;

			try
			{
				long bytes = await Task.Run(() => installer.GetDownloadSizeAsync(job.FilesBase, job.Build, services.Part, closing.Token), closing.Token);
				sizes[job.Build] = bytes;
			}
			catch (OperationCanceledException) when (closing.IsCancellationRequested)
			{
				break;
			}
			catch (Exception e)
			{
				Log($"download size of {job.Build}: {e.Message}");
				sizeFailed.Add(job.Build); // Not retried until the next refresh.
			}

			foreach (ServerRowViewModel row in entries.Keys)
				ShowInstall(row);
		}
	}

	/// <summary>
	/// Install, Update or Play, from what is installed and what the
	/// selected server runs.
	/// </summary>
	private void UpdatePrimary()
	{
		foreach (ServerRowViewModel row in entries.Keys)
			ShowInstall(row);
		MeasureSizes();

		string? wanted = View.SelectedServer?.Build;
		// The selected server's build wins when installed; otherwise the newest installed build
		// decides between Update and Play.
		string? installed = wanted != null && installer.IsInstalled(wanted, services.Part) ? wanted : NewestInstalled();

		View.InstalledBuild = installed;
		View.Installed = installed != null;
		// Nothing installed means Install; an installed build other than the one the server runs
		// means Update; otherwise Play.
		View.Primary = installed == null ? PrimaryAction.Install
			: wanted != null && wanted != installed ? PrimaryAction.Update
			: PrimaryAction.Play;
	}

	/// <summary>
	/// The most recently written installed build of this part, or null; a
	/// folder that cannot be read ranks as never installed.
	/// </summary>
	private string? NewestInstalled()
	{
		try
		{
			// Newest is by last write time of the build folder, not by build name.
			return installer.InstalledBuilds()
				.Where(id => installer.IsInstalled(id, services.Part))
				.OrderByDescending(id => Directory.GetLastWriteTimeUtc(paths.Build(id)))
				.FirstOrDefault();
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
		{
			return null;
		}
	}

	private void OnViewChanged(object? sender, PropertyChangedEventArgs e)
	{
		if (e.PropertyName == nameof(MainViewModel.SelectedServer) && Ready)
			UpdatePrimary();

		if (e.PropertyName is nameof(MainViewModel.Muted) or nameof(MainViewModel.Windowed) or nameof(MainViewModel.LocalOnly) or nameof(MainViewModel.StartAfterUpdate))
			SaveEdits();
	}

	private void Say(StatusTone tone, string text)
	{
		View.Status = text;
		View.StatusTone = tone;
	}

	/// <summary>A progress line; it does not replace a warning or failure that the transfer did not say itself.</summary>
	private void SayProgress(StatusTone tone, string text)
	{
		// A warning or failure stays in place unless this transfer said it itself; its own
		// progress warnings may still be replaced.
		if (View.StatusTone is StatusTone.Warn or StatusTone.Fail && View.Status != transferSaid)
			return;

		Say(tone, text);
		transferSaid = text;
	}

	/// <summary>Says what the pilot can do next with the selected server.</summary>
	private void SayReady(string? warning = null)
	{
		if (View.ServerListMissing && View.Servers.Count == 0)
		{
			Say(StatusTone.Fail, $"The server list did not load ({missingReason ?? "no answer"}). Press Retry.");
			return;
		}

		if (warning != null)
		{
			Say(StatusTone.Warn, warning);
			return;
		}

		ServerRowViewModel? row = View.SelectedServer;
		if (row == null)
		{
			Say(StatusTone.Info, "No servers yet. Add one by its address.");
		}
		else if (!row.IsUp)
		{
			Say(StatusTone.Info, $"{row.Name} does not answer{Detail(latest.GetValueOrDefault(row.Address))}. Press Refresh, or pick another server.");
		}
		else if (!View.Pilot.IsValid)
		{
			Say(StatusTone.Info, $"Type a pilot name, then press {View.PrimaryLabel}.");
		}
		else if (View.Primary == PrimaryAction.Install)
		{
			Say(StatusTone.Info, $"Nothing installed yet. Press Install for build {Figures.ShortBuild(row.Build!)}.");
		}
		else if (View.Primary == PrimaryAction.Update)
		{
			Say(StatusTone.Info, $"{row.Name} moved to build {Figures.ShortBuild(row.Build!)}. Press Update.");
		}
		else
		{
			Say(StatusTone.Good, $"Up to date with build {Figures.ShortBuild(View.InstalledBuild ?? row.Build!)}. Press Play.");
		}
	}

	/// <summary>The parenthetical reason a server does not answer, in a sentence.</summary>
	private static string Detail(ServerStatusResult? status) =>
		status?.Error is { } e and not "No answer" ? $" ({Sentence(e).TrimEnd('.').ToLowerInvariant()})" : "";

	/// <summary>An error in plain words, without a closing full stop.</summary>
	internal static string Plain(Exception error) => error switch
	{
		LauncherPathException => error.Message.TrimEnd('.'),
		HttpRequestException { StatusCode: { } code } => $"the file server answered {(int)code} {code}",
		HttpRequestException => "the file server could not be reached",
		IOException io when IsDiskFull(io) => "the disk is full",
		UnauthorizedAccessException => "the launcher may not write to its folder",
		InvalidDataException => error.Message.TrimEnd('.'),
		_ => Sentence(error.Message).TrimEnd('.'),
	};

	/// <summary>Whether an I/O error means the disk is full.</summary>
	private static bool IsDiskFull(IOException error) =>
		(error.HResult & 0xFFFF) is 28 or 39 or 112;

	/// <summary>The first sentence of a message, starting lower case unless it starts with an acronym.</summary>
	private static string Sentence(string text)
	{
		text = text.Trim();
		// Cut at the first ". " so only the first sentence shows; a message without one is kept
		// whole.
		int end = text.IndexOf(". ", StringComparison.Ordinal);
		if (end > 0)
			text = text.Substring(0, end + 1);
		// A message starting with two capitals, such as an acronym, keeps its case; one character
		// or less is returned as is.
		if (text.Length <= 1 || !char.IsUpper(text[0]) || char.IsUpper(text[1]))
			return text;
		return char.ToLowerInvariant(text[0]) + text.Substring(1);
	}

	/// <summary>
	/// Removes builds no listed server needs any more and says how much
	/// space that freed.
	/// </summary>
	private async Task RemoveOldBuilds()
	{
		// Nothing is removed while a transfer runs or without the list, since a build some listed
		// server needs could look unused.
		if (View.ServerListMissing || list == null || settings == null || View.TransferBuild != null)
			return;

		string[] servers = list.Servers.Select(s => s.Address).ToArray();
		BuildRetentionResult result = await Background(() =>
		{
			// Removal and the settings write run on the background queue, after earlier writes and
			// before later ones.
			BuildRetentionResult removed = new BuildRetention(paths).Run(settings!.State, servers, services.Part, line => WriteLog(line));
			try
			{
				settings.Save();
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				WriteLog($"old builds: settings not saved: {e.Message}");
			}
			return removed;
		});

		UpdatePrimary();
		if (result.BuildsRemoved == 0)
			return;

		// Decimal units: 1_500_000 bytes shows as 1.5 MB, 2_300_000_000 as 2.3 GB.
		string freed = result.BytesFreed < 1_000_000_000
			? (result.BytesFreed / 1e6).ToString("0.0", CultureInfo.InvariantCulture) + " MB"
			: (result.BytesFreed / 1e9).ToString("0.0", CultureInfo.InvariantCulture) + " GB";
		// The removal is added to the line already shown, in its tone, instead of replacing it.
		Say(View.StatusTone, $"{View.Status} Removed {result.BuildsRemoved} old {(result.BuildsRemoved == 1 ? "build" : "builds")}, freed {freed}.");
	}

	// ---------------------------------------------------------- saving

	/// <summary>
	/// Loads the settings; an unreadable file is moved aside and the pilot
	/// is told.
	/// </summary>
	private (LauncherSettings Settings, string? Warning) LoadSettings()
	{
		try
		{
			// A missing file is not caught; only unreadable content is set aside.
			return (new LauncherSettings(paths, null), null);
		}
		catch (Exception e) when (e is InvalidDataException or JsonException or NotSupportedException)
		{
			// The time stamp in the name keeps each unreadable copy apart from earlier ones.
			string moved = paths.Settings + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
			WriteLog($"settings unreadable, moved to {moved}: {e.Message}");
			paths.Check(moved);
			// The file is moved before new settings are made, so the new object starts from an
			// empty file instead of failing again.
			File.Move(paths.Settings, moved, true);
			return (new LauncherSettings(paths, null), "The launcher's settings could not be read and were set aside as " +
				$"{Path.GetFileName(moved)}. Type your pilot name again, and add back any servers you added.");
		}
	}

	/// <summary>
	/// Applies a change to the settings and writes it on the background
	/// queue, so a button press never waits on the disk.
	/// </summary>
	private Task Save(Action change)
	{
		return Background(() =>
		{
			try
			{
				change();
				settings!.Save();
			}
			catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
			{
				WriteLog($"settings not saved: {e.Message}");
			}
		});
	}

	/// <summary>
	/// Background jobs, settings writes and log lines, run one at a time and
	/// in the order they were queued.
	/// </summary>
	private Task<T> Background<T>(Func<T> job)
	{
		// Each job is chained after the previous one, so settings writes and log lines land in
		// queue order; the continuation runs whatever the previous job's outcome, so one failed
		// write never stops the ones queued after it.
		lock (backgroundGate)
			return (Task<T>)(background = background.ContinueWith(_ => job(), CancellationToken.None,
				TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default));
	}

	private Task Background(Action job) => Background(() => { job(); return true; });

	private Task Background(Func<Task> job)
	{
		// The job's own task is unwrapped, so the queue moves on only when the async job has
		// finished, not when it has merely started.
		lock (backgroundGate)
			return background = background.ContinueWith(_ => job(), CancellationToken.None,
				TaskContinuationOptions.DenyChildAttach, TaskScheduler.Default).Unwrap();
	}

	private void Log(string line)
	{
		string stamped = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}";
		_ = Background(() => WriteLog(stamped, true));
	}

	private void WriteLog(string line, bool stamped = false)
	{
		try
		{
			paths.CreateDirectory(paths.Logs);
			string file = Path.Combine(paths.Logs, "launcher.log");
			paths.Check(file);
			File.AppendAllText(file, (stamped ? line : $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}") + "\r\n");
		}
		catch (Exception e) when (e is IOException or UnauthorizedAccessException)
		{
		}
	}

	// ---------------------------------------------------------- the window

	/// <summary>The window's primary button.</summary>
	public void Primary(MainViewModel view) => _ = PlayAsync();

	/// <summary>Stops the running transfer; the window's Cancel button.</summary>
	public void CancelTransfer(MainViewModel view) => transfer?.Cancel();

	public void RefreshServers(MainViewModel view) => _ = RefreshAsync();

	public void AddServer(MainViewModel view, string address) => _ = AddServerAsync(address);

	public void RemoveServer(MainViewModel view, ServerRowViewModel server)
	{
		// No removal while a task runs; the list could change under it.
		if (list is not { } servers || !current.IsCompleted)
			return;

		_ = Run(async () =>
		{
			try
			{
				// Removing an address not in the list is ignored; the row is still synced away.
				await Background(() => servers.Remove(server.Address));
			}
			catch (ArgumentException)
			{
			}

			latest.Remove(server.Address);
			SyncRows();
			SayReady();
		});
	}

	public void StartLocalServer(MainViewModel view)
	{
	}

	public void StopLocalServer(MainViewModel view)
	{
	}

	public void CheckFiles(MainViewModel view) => _ = CheckFilesAsync();

	public void UpdateLauncher(MainViewModel view) => _ = UpdateLauncherAsync();

	public void DownloadLauncher(MainViewModel view) => _ = DownloadLauncherAsync();

	public void SendLogs(MainViewModel view, string details)
	{
	}

	public void OpenLogFolder(MainViewModel view)
	{
		try
		{
			paths.CreateDirectory(paths.Logs);
			services.OpenFolder(paths.Logs);
		}
		catch (Exception e) when (e is Win32Exception or IOException or InvalidOperationException
			or UnauthorizedAccessException)
		{
			Say(StatusTone.Warn, $"The log folder did not open. It is {paths.Logs}.");
		}
	}

	// ---------------------------------------------------------- disposal

	/// <summary>
	/// Cancels any transfer, waits briefly for queued writes, then lets the
	/// data lock go.
	/// </summary>
	public void Dispose()
	{
		// Cancelling first stops transfers, looks and game watches, so the queued writes can
		// finish within the wait.
		closing.Cancel();

		Task toWait;
		lock (backgroundGate)
			toWait = background;
		try
		{
			// The wait is bounded; a write still running after DisposeWait is left, and a failed
			// job's exception is swallowed.
			toWait.Wait(DisposeWait);
		}
		catch (AggregateException)
		{
		}

		// The lock goes only after the writes, so another launcher cannot take the data folder
		// while this one still writes.
		dataLock?.Dispose();
		dataLock = null;
		services.Fetcher.Dispose();
	}
}
