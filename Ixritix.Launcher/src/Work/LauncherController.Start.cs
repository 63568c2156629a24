using System.Diagnostics;
using System.Globalization;
using Ixritix.Distribution;
using Ixritix.Launcher.ViewModels;

namespace Ixritix.Launcher.Work;

public sealed partial class LauncherController
{
	/// <summary>
	/// Takes the data folder, shows the saved pilot, finishes an earlier self-update, loads the
	/// server list with the last played server picked, and asks every server how it stands.
	/// </summary>
	private async Task StartCore()
	{
		string? warning = null;
		sizeFailed.Clear();

		try
		{
			dataLock ??= LauncherDataLock.Acquire(paths);
		}
		catch (IOException e)
		{
			// A second launcher on the same folder would write its builds and settings under this one.
			Log($"data lock: {e.Message}");
			View.ServerListMissing = true;
			Say(StatusTone.Fail, e.Message);
			return;
		}

		if (settings == null)
		{
			(LauncherSettings loaded, string? unreadable) = await Background(LoadSettings);
			settings = loaded;
			warning = unreadable;
			// Rows of servers that do not answer show the builds they last ran.
			seenBuilds = new(loaded.State.LastSeenBuilds!, StringComparer.OrdinalIgnoreCase);
			seenUnstable = new(loaded.State.LastSeenUnstable, StringComparer.OrdinalIgnoreCase);
		}

		// Shown once; a later start after a failed one keeps what the pilot typed meanwhile.
		if (!settingsShown)
		{
			View.Pilot.Name = settings.PilotName;
			View.Muted = settings.Switches.Muted;
			View.Windowed = settings.Switches.Windowed;
			View.LocalOnly = settings.Switches.LocalOnly;
			View.StartAfterUpdate = settings.StartAfterUpdate;
			settingsShown = true;
		}

		if (!settled && await Settle(w => warning ??= w))
			return; // Restarting into the launcher an earlier run put in place.

		Say(StatusTone.Info, "Loading the server list…");

		LauncherDirectory? directory = await FetchDirectory(w => warning ??= w);
		if (await LauncherAtStart(directory, w => warning ??= w))
			return; // Restarting into the launcher that was just installed.

		if (directory == null)
		{
			SayReady(warning);
			return;
		}

		LauncherSettings saved = settings;
		list = await Background(() => new ServerList(saved, directory, services.Status));
		View.ServerListMissing = false;
		// The list's own selection is the server played last.
		SyncRows(fresh: true);

		Say(StatusTone.Info, "Asking the servers…");
		await RefreshStatuses();

		SyncRows();
		SayReady(warning);
	}

	/// <summary>
	/// Saves the pilot name, the switches and the start-after choice on the background queue. An
	/// edit made while an earlier one waits replaces it, so the newest edit is what lands.
	/// </summary>
	private void SaveEdits()
	{
		// Until the saved values are shown, the view holds nothing of the pilot's to save.
		if (!settingsShown || settings is not { } saved)
			return;

		lock (backgroundGate)
		{
			bool waiting = pendingEdit != null;
			pendingEdit = (View.Pilot.Name, new LaunchSwitches(View.Muted, View.Windowed, View.LocalOnly), View.StartAfterUpdate);
			if (waiting)
				return; // The save already queued takes this edit.
		}

		_ = Save(() =>
		{
			(string Name, LaunchSwitches Switches, bool StartAfterUpdate) edit;
			lock (backgroundGate)
			{
				edit = pendingEdit!.Value;
				pendingEdit = null;
			}

			saved.PilotName = edit.Name;
			saved.Switches = edit.Switches;
			saved.StartAfterUpdate = edit.StartAfterUpdate;
		});
	}

	/// <summary>
	/// Starts one game per pilot slot on the installed build, each writing its own log file, then
	/// remembers the server as last played and watches the games. A start that fails says why.
	/// </summary>
	private async Task Launch(ServerRowViewModel row, ServerEntry entry, ServerStatusResult status, List<(int Slot, string Name)> pilots, string target)
	{
		string build = status.Build!;
		LaunchSwitches switches = new(View.Muted, View.Windowed, View.LocalOnly);
		string stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
		string starting = pilots.Count == 1 ? $"Starting the game on {row.Name}." : $"Starting {pilots.Count} games on {row.Name}.";
		List<(Process Process, string Log)> started = new();
		launches++;
		Say(StatusTone.Info, starting);

		try
		{
			paths.CreateDirectory(paths.Logs);
			foreach ((int slot, string name) in pilots)
			{
				string log = Path.Combine(paths.Logs, $"game-{stamp}-pilot{slot}.log");
				paths.Check(log);
				GameLaunch game = new(paths.Build(build), services.Part, status, name, slot, switches, log,
					services.Status, row.Name, entry.Address);
				started.Add((await services.StartGame(game, closing.Token), log));
			}
		}
		catch (Exception e) when (!(e is OperationCanceledException && closing.IsCancellationRequested))
		{
			Log($"start on {target} failed: {e}");
			// Games that did start are still watched.
			Watch(started, row, entry, starting);
			await Refused(row, entry, target, build, e);
			return;
		}

		Log($"started {started.Count} {(started.Count == 1 ? "game" : "games")} of build {build} on {target}");
		ServerList servers = list!;
		_ = Background(() =>
		{
			try
			{
				servers.RememberPlayed(entry);
			}
			catch (Exception e) when (e is ArgumentException or IOException or UnauthorizedAccessException or InvalidDataException)
			{
				WriteLog($"last played server not saved: {e.Message}");
			}
		});
		Watch(started, row, entry, starting);
	}
}
