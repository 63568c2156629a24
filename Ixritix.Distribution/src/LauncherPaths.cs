/*
 * Keeps all launcher data under one root folder and does every write there through checked paths.
 * LauncherPaths names the folders and files. Before each operation it picks the narrowest allowed
 * boundary for a path, either one build folder, one staging part or the whole root.
 * LauncherFileSystem then rejects paths that leave that boundary, either by spelling or through
 * symbolic links, before creating, syncing or atomically writing files. LauncherState and
 * LauncherSettings load and save launcher.json through these checks. LauncherDataLock holds an
 * exclusive lock file so only one launcher uses a data folder at a time.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ixritix.Distribution;

public sealed class LauncherPaths {
	public LauncherPaths(string? root = null) {
		// An explicit root wins, then the environment variable, then the platform default. Blank
		// values fall through.
		root ??= Environment.GetEnvironmentVariable("IXRITIX_LAUNCHER_DATA");
		if (string.IsNullOrWhiteSpace(root))
			root = DefaultRoot();
		// Root is stored with symbolic links already resolved, so later boundary checks compare
		// against the real folder.
		Root = LauncherFileSystem.ResolvePath(root);
	}

	public static string DefaultRoot() {
		if (!OperatingSystem.IsWindows())
			return Path.Combine(
				Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
				".local", "share", "FoundersReachLauncher");
		return Path.Combine(
			Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
			"FoundersReachLauncher");
	}

	public string Root { get; }

	/// <summary>Where the server directory is fetched from; the setting IXRITIX_DIRECTORY_URL overrides it.</summary>
	public static Uri DirectoryUrl => new(
		Environment.GetEnvironmentVariable("IXRITIX_DIRECTORY_URL") is { Length: > 0 } url
			? url
			: "https://files.foundersreach.example/directory.json");
	public string Builds => Path.Combine(Root, "builds");
	public string Staging => Path.Combine(Root, "staging");
	public string Logs => Path.Combine(Root, "logs");
	public string Reports => Path.Combine(Root, "reports");
	public string LocalServer => Path.Combine(Root, "local-server");
	public string DirectoryCache => Path.Combine(Root, "directory-cache.json");
	public string Settings => Path.Combine(Root, "launcher.json");
	public string Build(string id) {
		BuildId.Validate(id);
		return Path.Combine(Builds, id);
	}

	/// <summary>
	/// Chooses the tightest folder a path may stay inside. For example, a path under
	/// builds/&lt;40-hex id&gt;/ is bound to that build folder. A path under
	/// staging/&lt;id&gt;/&lt;known part&gt;/ is bound to that part folder. Anything else is bound
	/// to Root.
	/// </summary>
	private string Boundary(string path) {
		path = Path.TrimEndingDirectorySeparator(Path.IsPathFullyQualified(path)
			? path
			: Path.GetFullPath(path));
		var comparison = OperatingSystem.IsWindows()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		if (path.Equals(Builds, comparison))
			return Builds;
		if (path.StartsWith(Builds + Path.DirectorySeparatorChar, comparison)) {
			// The id is the first path segment after the builds folder.
			var id = path[(Builds.Length + 1)..].Split(Path.DirectorySeparatorChar)[0];
			// The segment must be exactly 40 lowercase hex characters. Build then validates it
			// again before combining.
			if (id.Length == 40 && id.All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c)))
				return Build(id);
		}

		if (path.StartsWith(Staging + Path.DirectorySeparatorChar, comparison)) {
			var parts = path[(Staging.Length + 1)..].Split(Path.DirectorySeparatorChar);
			// A staging boundary needs both a valid id and a second segment listed in
			// Defaults.Parts. Otherwise the checks fall back to Root.
			if (parts.Length >= 2 && parts[0].Length == 40
				&& parts[0].All(c => char.IsAsciiHexDigit(c) && !char.IsUpper(c))
				&& Defaults.Parts.Contains(parts[1]))
				return Path.Combine(Staging, parts[0], parts[1]);
		}

		return Root;
	}

	public void Check(string path) => LauncherFileSystem.Check(Boundary(path), path);
	public void CreateDirectory(string path) => LauncherFileSystem.CreateDirectory(Boundary(path), path);
	internal void SyncDirectory(string path) => LauncherFileSystem.SyncDirectory(Boundary(path), path);
	internal void AtomicText(string path, string text)
		=> LauncherFileSystem.AtomicText(Boundary(path), path, text);
	internal FileStream CreatePayloadFile(string path)
		=> LauncherFileSystem.CreatePayloadFile(Boundary(path), path);
}

public sealed class LauncherReplaceException : IOException {
	public LauncherReplaceStep Step { get; }
	public LauncherReplaceCause Cause { get; }
	public string Reason { get; }
	public LauncherReplaceException? RestoreError { get; }

	/// <summary>
	/// The cause is classified from the wrapped error, and both the message and Reason are derived
	/// from it. A failed restore can be attached as restoreError.
	/// </summary>
	internal LauncherReplaceException(LauncherReplaceStep step, Exception error,
		LauncherReplaceException? restoreError = null)
		: base(MessageFor(step, Classify(error), restoreError), error) {
		Step = step;
		Cause = Classify(error);
		Reason = ReasonFor(Cause);
		RestoreError = restoreError;
	}

	private static LauncherReplaceCause Classify(Exception error) {
		const int accessDenied = 5;
		// Only the low 16 bits of HResult are compared, which is where the Windows error code or
		// OS errno sits.
		var hResult = error.HResult & 0xffff;
		// Code 5 or 13 counts as a permission problem only when the error is one of these two
		// exception types. Codes 32 and 33 map to file in use.
		if (hResult is accessDenied or 13 && error is UnauthorizedAccessException or IOException)
			return LauncherReplaceCause.NoWritePermission;
		if (hResult is 32 or 33)
			return LauncherReplaceCause.FileInUse;
		// Any other UnauthorizedAccessException still counts as a permission problem. Everything
		// else is reported as blocked by the system.
		return error is UnauthorizedAccessException
			? LauncherReplaceCause.NoWritePermission
			: LauncherReplaceCause.BlockedBySystem;
	}

	private static string ReasonFor(LauncherReplaceCause cause) => cause switch {
		LauncherReplaceCause.FileInUse => "the file is in use",
		LauncherReplaceCause.NoWritePermission
			=> "the launcher has no write permission in its folder",
		_ => "the system blocked the file move",
	};

	private static string MessageFor(LauncherReplaceStep step, LauncherReplaceCause cause,
		LauncherReplaceException? restoreError) {
		var action = step switch {
			LauncherReplaceStep.MoveAside => "Could not move the running launcher aside",
			LauncherReplaceStep.MoveUpdate => "Could not put the new launcher in place",
			_ => "Could not restore the original launcher name",
		};
		// When a restore also failed, its message is appended along with a note that the update
		// files are kept.
		return $"{action}: {ReasonFor(cause)}." + (restoreError == null
			? ""
			: $" {restoreError.Message} The launcher is still running. Its update files are "
				+ "kept for the next press or start.");
	}
}

public sealed class LauncherSettings {
	private readonly LauncherPaths paths;
	private readonly PlayerSettings player;

	/// <summary>
	/// Player settings live under the "run" key of the state's extra JSON properties. A missing key
	/// yields defaults.
	/// </summary>
	public LauncherSettings(LauncherPaths paths, LauncherState? state = null) {
		this.paths = paths;
		State = state ?? LauncherState.Load(paths);
		try {
			player = State.Settings.TryGetValue("run", out var element)
				? JsonSerializer.Deserialize(element, DistributionJsonContext.Default.PlayerSettings)
					?? throw new InvalidDataException("Empty player settings.")
				: new PlayerSettings();
			// JSON null can clear properties that have defaults, so these are checked after
			// deserializing.
			if (player.AddedServers == null || player.PilotName == null || player.Switches == null)
				throw new InvalidDataException("Incomplete player settings.");
			// Parsing each stored address rejects unusable entries at load time. Only
			// JsonException and ArgumentException are rewrapped as InvalidDataException, and other
			// exceptions pass through unchanged.
			foreach (var address in player.AddedServers)
				ServerAddress.Parse(address);
			if (player.LastServer != null)
				ServerAddress.Parse(player.LastServer);
		} catch (Exception e) when (e is JsonException or ArgumentException) {
			throw new InvalidDataException("Cannot read launcher player settings.", e);
		}
	}

	public LauncherState State { get; }
	public List<string> AddedServers => player.AddedServers;

	public string PilotName {
		get => player.PilotName;
		set => player.PilotName = value;
	}

	public LaunchSwitches Switches {
		get => player.Switches;
		set => player.Switches = value;
	}

	public string? LastServer {
		get => player.LastServer;
		set => player.LastServer = value;
	}

	/// <summary>Whether the game starts by itself once a build the pilot asked for is in place.</summary>
	public bool StartAfterUpdate {
		get => player.StartAfterUpdate;
		set => player.StartAfterUpdate = value;
	}

	public Dictionary<string, string> LastSeenBuilds => State.LastSeenBuilds;

	/// <summary>
	/// The player object is serialized back under "run" before the whole state is validated and
	/// written atomically.
	/// </summary>
	public void Save() {
		State.Settings["run"] = JsonSerializer.SerializeToElement(player,
			DistributionJsonContext.Default.PlayerSettings);
		State.Save(paths);
	}

	/// <summary>
	/// Defaults are used for a new launcher and for properties absent from the JSON.
	/// </summary>
	internal sealed class PlayerSettings {
		public List<string> AddedServers { get; set; } = [];
		public string PilotName { get; set; } = "";
		public LaunchSwitches Switches { get; set; } = new(false, false, false);
		public string? LastServer { get; set; }
		public bool StartAfterUpdate { get; set; }
	}
}

public sealed class LauncherState {
	/// <summary>
	/// A missing settings file is not an error and gives a fresh state at format 1. The path is
	/// still checked against the data folder first.
	/// </summary>
	public static LauncherState Load(LauncherPaths paths) {
		paths.Check(paths.Settings);
		if (!File.Exists(paths.Settings))
			return new LauncherState();
		var state = DistributionJson.Read<LauncherState>(paths.Settings);
		state.Validate();
		// The dictionaries are rebuilt with case-insensitive comparers, so server lookups ignore
		// case whatever comparer the deserialized ones carry.
		state.LastSeenBuilds = new(state.LastSeenBuilds, StringComparer.OrdinalIgnoreCase);
		state.LastSeenUnstable = new(state.LastSeenUnstable, StringComparer.OrdinalIgnoreCase);
		return state;
	}

	public void Save(LauncherPaths paths) {
		Validate();
		paths.AtomicText(paths.Settings, DistributionJson.Serialize(this));
	}

	/// <summary>
	/// Passing null for unstable leaves the stored flag for that server unchanged. An invalid build
	/// id throws before anything is recorded.
	/// </summary>
	public void Seen(string server, string buildId, bool? unstable = null) {
		if (string.IsNullOrWhiteSpace(server))
			throw new ArgumentException("Missing server address.", nameof(server));
		BuildId.Validate(buildId);
		LastSeenBuilds[server] = buildId;
		if (unstable.HasValue)
			LastSeenUnstable[server] = unstable.Value;
	}

	public void RemoveServer(string server) {
		LastSeenBuilds.Remove(server);
		LastSeenUnstable.Remove(server);
	}

	internal void Validate() {
		// Only format 1 is accepted. Null dictionaries from explicit JSON nulls are rejected here.
		if (Format != 1 || LastSeenBuilds == null || LastSeenUnstable == null)
			throw new InvalidDataException("Unsupported launcher state format.");
		foreach (var server in LastSeenUnstable.Keys) {
			if (string.IsNullOrWhiteSpace(server))
				throw new InvalidDataException("Missing server address in launcher state.");
		}

		foreach (var (server, buildId) in LastSeenBuilds) {
			if (string.IsNullOrWhiteSpace(server))
				throw new InvalidDataException("Missing server address in launcher state.");
			BuildId.Validate(buildId);
		}
	}

	public int Format { get; set; } = 1;
	public Dictionary<string, bool> LastSeenUnstable { get; set; } = new(StringComparer.OrdinalIgnoreCase);
	public Dictionary<string, string> LastSeenBuilds { get; set; } = new(StringComparer.OrdinalIgnoreCase);
	/// <summary>
	/// Unknown top-level JSON properties, including "run", are kept here and written back on Save.
	/// </summary>
	[JsonExtensionData] public Dictionary<string, JsonElement> Settings { get; set; } = new();
}

/// <summary>
/// While an instance is alive, it holds the lock file open with FileShare.None, so a second
/// launcher on the same folder fails to open it. Dispose releases the lock.
/// </summary>
public sealed class LauncherDataLock : IDisposable {
	private readonly FileStream lease;

	private LauncherDataLock(FileStream lease) => this.lease = lease;

	public static LauncherDataLock Acquire(LauncherPaths paths)
		=> Acquire(paths, path => new FileStream(
			path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None));

	/// <summary>
	/// The open delegate lets a caller replace how the lock file is opened.
	/// </summary>
	internal static LauncherDataLock Acquire(LauncherPaths paths, Func<string, FileStream> open) {
		var path = Path.Combine(paths.Root, ".launcher.lock");
		try {
			paths.CreateDirectory(paths.Root);
			paths.Check(path);
			return new LauncherDataLock(open(path));
		} catch (LauncherPathException) {
			throw;
		} catch (IOException e) when (IsContention(e)) {
			throw new IOException(
				"Another launcher is already using this data folder. Close it and try again.", e);
		} catch (IOException e) when (LauncherFileSystem.IsDiskFull(e)) {
			throw new IOException(
				"Cannot open the launcher data folder. Free space on its disk and try again.",
				e);
		} catch (Exception e) when (e is IOException or UnauthorizedAccessException) {
			throw new IOException(
				"Cannot open the launcher data folder. Check the folder and storage, then try again.", e);
		}
	}

	/// <summary>
	/// Codes 32 and 33 are Windows sharing and locking violations. Code 11 is also treated as the
	/// file being held by another process.
	/// </summary>
	internal static bool IsContention(IOException e) {
		const int shareViolation = 32;
		const int lockViolation = 33;
		var hResult = e.HResult & 0xffff;
		return hResult is 11 or shareViolation or lockViolation;
	}

	public void Dispose() => lease.Dispose();
}

public sealed class LauncherPathException(string path, string root)
	: IOException(
		$"The launcher cannot use {path}: a symbolic link inside {root} "
		+ $"points outside that folder.");

internal static class LauncherFileSystem {
	[DllImport("libc", EntryPoint = "open", SetLastError = true)]
	private static extern int OpenDirectory([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags);

	// libc declares mode_t as unsigned int on x64 Linux and musl/arm64.
	[DllImport("libc", EntryPoint = "open", SetLastError = true)]
	private static extern int OpenPayload([MarshalAs(UnmanagedType.LPUTF8Str)] string path, int flags, uint mode);

	[DllImport("libc", EntryPoint = "fsync", SetLastError = true)]
	private static extern int Fsync(int handle);

	[DllImport("libc", EntryPoint = "close")]
	private static extern int Close(int handle);

	private static bool ArmFlags => RuntimeInformation.ProcessArchitecture is Architecture.Arm64 or Architecture.Arm;

	internal static bool IsDiskFull(IOException e) {
		var hResult = e.HResult & 0xffff;
		return hResult is 28 // ENOSPC
			or 39 // ERROR_HANDLE_DISK_FULL
			or 112 // ERROR_DISK_FULL
			or 122 // EDQUOT
			|| (e.InnerException is IOException inner && IsDiskFull(inner));
	}

	internal static void Check(string root, string path) => CheckedPath(root, path);

	/// <summary>
	/// Checks the path twice. First the spelled-out full path must equal the root or start with
	/// root plus a separator, so a root of /data rejects /data2/x. Then both paths are resolved
	/// through symbolic links and compared again. A link inside root that points elsewhere raises
	/// LauncherPathException. The resolved path is returned.
	/// </summary>
	private static string CheckedPath(string root, string path) {
		root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root));
		path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		var comparison = OperatingSystem.IsWindows()
			? StringComparison.OrdinalIgnoreCase
			: StringComparison.Ordinal;
		var prefix = Path.EndsInDirectorySeparator(root)
			? root
			: root + Path.DirectorySeparatorChar;
		if (!path.Equals(root, comparison) && !path.StartsWith(prefix, comparison)) {
			throw new InvalidDataException(
				$"The launcher cannot use {path}: it is outside its data folder {root}.");
		}

		var resolvedRoot = ResolvePath(root);
		var resolvedPath = ResolvePath(path);
		prefix = Path.EndsInDirectorySeparator(resolvedRoot)
			? resolvedRoot
			: resolvedRoot + Path.DirectorySeparatorChar;
		if (!resolvedPath.Equals(resolvedRoot, comparison)
			&& !resolvedPath.StartsWith(prefix, comparison)) {
			throw new LauncherPathException(path, root);
		}

		return resolvedPath;
	}

	/// <summary>
	/// Outside Linux this opens the checked path normally. On Linux it opens with no-follow, so a
	/// link placed at the final name after checking makes the open fail instead of writing
	/// elsewhere.
	/// </summary>
	internal static FileStream CreatePayloadFile(string root, string path) {
		var checkedPath = CheckedPath(root, path);
		if (!OperatingSystem.IsLinux())
			return new FileStream(checkedPath, FileMode.Create, FileAccess.Write, FileShare.Read);
		const int writeOnly = 1;
		const int create = 1 << 6;
		const int truncate = 1 << 9;
		// Arm Linux numbers O_DIRECTORY and O_NOFOLLOW two bits lower than x86 does.
		var nofollow = ArmFlags ? 1 << 15 : 1 << 17;
		const int closeOnExec = 1 << 19;
		var handle = OpenPayload(checkedPath, writeOnly | create | truncate | nofollow | closeOnExec, 0b110110110);
		if (handle < 0) {
			var error = Marshal.GetLastPInvokeError();
			if (error == 40) // ELOOP: a path link appeared after validation.
				throw new LauncherPathException(path, root);
			throw new IOException($"The launcher cannot write {path}: "
				+ new System.ComponentModel.Win32Exception(error).Message, error);
		}

		// The handle is owned by the SafeFileHandle. If the FileStream cannot be built, disposing
		// it closes the descriptor.
		var safe = new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, true);
		try {
			return new FileStream(safe, FileAccess.Write, 65536);
		} catch {
			safe.Dispose();
			throw;
		}
	}

	internal static bool IsLink(string path)
		=> new FileInfo(path).LinkTarget != null;

	/// <summary>
	/// Resolves every ancestor first, then the final name. A link's target is resolved again, so
	/// chains and links in the target's own parents are followed. For example, if /a is a link to
	/// /b, then /a/c becomes /b/c. The recursion ends at a path with no parent.
	/// </summary>
	internal static string ResolvePath(string path) {
		path = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
		var parent = Path.GetDirectoryName(path);
		if (parent == null)
			return path;
		path = Path.Combine(ResolvePath(parent), Path.GetFileName(path));
		return IsLink(path)
			? ResolvePath(File.ResolveLinkTarget(path, true)!.FullName)
			: path;
	}

	internal static void CreateDirectory(string root, string path) {
		Check(root, path);
		Directory.CreateDirectory(path);
	}

	/// <summary>
	/// Makes a directory's entries durable, for example after a file was moved into it. This is a
	/// no-op on Windows and throws on platforms other than Linux.
	/// </summary>
	internal static void SyncDirectory(string root, string path) {
		Check(root, path);
		// Windows has no directory fsync.
		if (OperatingSystem.IsWindows())
			return;
		if (!OperatingSystem.IsLinux()) {
			throw new PlatformNotSupportedException(
				"Directory durability requires Linux or Windows.");
		}

		var directory = ArmFlags ? 1 << 14 : 1 << 16;
		const int closeOnExec = 1 << 19;
		var handle = OpenDirectory(path, directory | closeOnExec);
		if (handle < 0)
			throw DirectorySyncError(path);
		try {
			if (Fsync(handle) != 0)
				throw DirectorySyncError(path);
		} finally {
			// The descriptor is closed whether or not fsync succeeded. Errors are read from the
			// last P/Invoke error before closing.
			Close(handle);
		}
	}

	private static IOException DirectorySyncError(string path) {
		var error = Marshal.GetLastPInvokeError();
		return new IOException($"Could not persist directory {path}. "
			+ new System.ComponentModel.Win32Exception(error).Message, error);
	}

	/// <summary>
	/// Replaces a file's contents all at once. The text goes to a uniquely named temp file beside
	/// the target, is flushed to disk, and is then moved over the target. Readers see either the
	/// old or the new contents.
	/// </summary>
	internal static void AtomicText(string root, string path, string text) {
		Check(root, path);
		CreateDirectory(root, Path.GetDirectoryName(path)!);
		// Write through a symbolic link instead of replacing it.
		if (IsLink(path))
			path = File.ResolveLinkTarget(path, true)!.FullName;
		var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
		try {
			using (var stream = new FileStream(
				temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
			using (var writer = new StreamWriter(stream, leaveOpen: true)) {
				writer.Write(text);
				writer.Flush();
				stream.Flush(flushToDisk: true);
			}

			File.Move(temp, path, overwrite: true);
		} finally {
			if (File.Exists(temp))
				File.Delete(temp);
		}
	}
}
