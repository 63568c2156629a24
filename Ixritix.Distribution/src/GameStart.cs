using System.Diagnostics;
using System.Globalization;
using System.Net;

using Ixritix.Core.Identity;

namespace Ixritix.Distribution;

/// <summary>Starts the installed client against the pinned endpoint. No new code is acquired.</summary>
public static class GameStart
{
	/// <summary>A pilot name that would not travel over the network, or null when it can.</summary>
	public static string? PilotNameProblem(string name)
	{
		if (PilotName.IsValid(name)) return null;
		if (string.IsNullOrWhiteSpace(name)) return "Enter a pilot name";
		if (name.Any(char.IsControl)) return "Remove control characters";
		if (name != name.Trim()) return "Remove spaces at the start or end";
		// Reached for any other rejection by PilotName.IsValid, which this message assumes is a
		// length over 20.
		return $"Use at most {PilotName.MaxCharacters} characters";
	}

	/// <summary>
	/// Start information without starting anything: the installed program, its pinned address and the
	/// launcher's own options. Nothing supplied here is executed.
	/// </summary>
	public static ProcessStartInfo Build(string buildPath, string part, string address, string pilotName,
		int slot, LaunchSwitches switches, string? logFile, string? serverName = null,
		string? serverAddress = null)
	{
		if (PilotNameProblem(pilotName) is { } pilotProblem)
			throw new ArgumentException(pilotProblem, nameof(pilotName));
		_ = PinnedEndpoint(address);
		if (slot < 1) throw new ArgumentOutOfRangeException(nameof(slot), "Pilot slots start at 1.");

		(var client, var clientFallback) = part switch
		{
			"client-linux" => ("foundersreach.x86_64", "ixritix.x86_64"),
			"client-windows" => ("FoundersReach.exe", "Ixritix.exe"),
			_ => throw new ArgumentException("Choose client-linux or client-windows.", nameof(part)),
		};
		ArgumentException.ThrowIfNullOrWhiteSpace(logFile);
		var install = Path.Combine(Path.GetFullPath(buildPath), part);
		// Prefer the current program name, but accept a build that only has the old one.
		if (!File.Exists(Path.Combine(install, client)) && File.Exists(Path.Combine(install, clientFallback)))
			client = clientFallback;
		var info = new ProcessStartInfo(Path.Combine(install, client))
		{
			WorkingDirectory = install,
			UseShellExecute = false,
		};
		// Everything after "--" is game input, so the log file option goes before it and the join
		// address and pilot name after it.
		foreach (var argument in new[] { "--log-file", logFile, "--", "--join", address, "--pilot", pilotName })
			info.ArgumentList.Add(argument);
		AddDisplayArgument(info, "--server-name", serverName);
		AddDisplayArgument(info, "--server-address", serverAddress);
		// Slot 1 is the default and adds no option, so "--pilot-slot" only appears from slot 2
		// upwards.
		if (slot > 1) { info.ArgumentList.Add("--pilot-slot"); info.ArgumentList.Add(slot.ToString(CultureInfo.InvariantCulture)); }
		if (switches.Muted) info.ArgumentList.Add("--mute");
		if (switches.Windowed) info.ArgumentList.Add("--windowed");
		if (switches.LocalOnly) info.ArgumentList.Add("--local-only");
		return info;
	}

	/// <summary>
	/// Verify that the observed server still presents the same pinned endpoint and installed build before
	/// handing the exact pinned address to the installed client. The caller's observation is not trusted
	/// as a substitute for this final check.
	/// </summary>
	public static async Task<ProcessStartInfo> BuildAsync(string buildPath, string part,
		ServerStatusResult observed, string pilotName, int slot, LaunchSwitches switches,
		string? logFile, StatusClient? statusClient = null, CancellationToken ct = default,
		string? serverName = null, string? serverAddress = null)
	{
		if (!observed.Up || observed.Endpoint is null || observed.Build is null)
			throw new InvalidOperationException("Refresh the server before pressing Play.");
		// The build is the last folder name of the install path, so a trailing separator must be
		// trimmed first or the name would come back empty.
		var installed = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(buildPath)));
		if (installed != observed.Build)
			throw new InvalidOperationException("The installed build does not match this server. Refresh and install its build.");
		var endpoint = new IPEndPoint(observed.Endpoint.Address, observed.Endpoint.Port);
		var address = endpoint.ToString();
		// Any refused request happens before the server is asked again.
		var info = Build(buildPath, part, address, pilotName, slot, switches, logFile, serverName, serverAddress);
		// The server is asked again only after Build has accepted every argument, so a bad name or
		// slot never costs a network round trip.
		var current = await (statusClient ?? new StatusClient()).QueryAsync(address, ct).ConfigureAwait(false);
		if (!current.Up) throw new IOException((current.Error ?? "No answer") + ". Refresh the server and try Play again.");
		// The endpoint is rebuilt from the pinned address and port, so a reply that names another
		// address or port fails here even when the server is up.
		if (!Equals(current.Endpoint, endpoint))
			throw new IOException("The server endpoint could not be confirmed. Refresh the server and try Play again.");
		if (current.Build != installed)
			throw new IOException("The server changed build. Refresh and install its new build before pressing Play.");
		// Cancellation that arrives while the answer is checked still stops the launch, even
		// though every check passed.
		ct.ThrowIfCancellationRequested();
		return info;
	}

	/// <summary>Starts exactly the information returned by <see cref="BuildAsync"/> after a fresh endpoint check.</summary>
	public static async Task<Process> StartAsync(string buildPath, string part,
		ServerStatusResult observed, string pilotName, int slot, LaunchSwitches switches,
		string? logFile, StatusClient? statusClient = null, CancellationToken ct = default,
		string? serverName = null, string? serverAddress = null)
	{
		var info = await BuildAsync(buildPath, part, observed, pilotName, slot,
			switches with { LocalOnly = switches.LocalOnly || LocalOnly.Enabled }, logFile, statusClient,
			ct, serverName, serverAddress).ConfigureAwait(false);
		ct.ThrowIfCancellationRequested();
		return BuildUse.Start(buildPath, info);
	}

	/// <summary>Starts the installed client for a pinned address, with the same check as <see cref="StartAsync"/>.</summary>
	public static Process Start(string buildPath, string part, string address, string pilotName,
		int slot, LaunchSwitches switches, string? logFile, string? serverName = null,
		string? serverAddress = null)
	{
		var endpoint = PinnedEndpoint(address);
		var build = Path.GetFileName(Path.TrimEndingDirectorySeparator(Path.GetFullPath(buildPath)));
		// The pinned address stands in for both the observed and the current endpoint, so this
		// path relies on the fresh query in BuildAsync for its whole check.
		return StartAsync(buildPath, part, new ServerStatusResult(true, build, 0, 0, 0, null,
			default, null, endpoint, false), pilotName, slot, switches, logFile, null, default,
			serverName, serverAddress).GetAwaiter().GetResult();
	}

	// Display names travel as separate arguments, never through a shell. A value that looks like a
	// switch could change how the installed game reads the command line, so an unsafe name is
	// skipped rather than forwarded.
	private static void AddDisplayArgument(ProcessStartInfo info, string flag, string? value)
	{
		if (value is null) return;
		var name = new string(value.Where(c => !char.IsControl(c)).ToArray()).Trim();
		// After control characters are removed and ends trimmed, an empty name or one starting
		// with '-' is dropped without an error.
		if (name.Length == 0 || name.StartsWith('-')) return;
		info.ArgumentList.Add(flag);
		info.ArgumentList.Add(name);
	}

	private static IPEndPoint PinnedEndpoint(string address)
	{
		var parsed = ServerAddress.Parse(address);
		// Only a literal IP is accepted, so the client connects to the exact address that status
		// reported and never resolves a host name again.
		if (!IPAddress.TryParse(parsed.Host, out var ip))
			throw new ArgumentException("Use the endpoint returned by server status, not its host name.",
				nameof(address));
		return new IPEndPoint(ip, parsed.Port);
	}
}
