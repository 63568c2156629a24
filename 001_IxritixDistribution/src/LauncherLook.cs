using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Ixritix.Distribution;

public sealed record LauncherLook(
	bool Available,
	long Size = 0,
	string? Problem = null,
	Exception? Error = null)
{
	/// <summary>
	/// A problem or error makes the state Unknown even when Available is true; otherwise Available
	/// decides between Available and Current.
	/// </summary>
	public LauncherLookState State { get; init; } =
		Problem is not null || Error is not null ? LauncherLookState.Unknown
		: Available ? LauncherLookState.Available
		: LauncherLookState.Current;

	public Uri? DownloadUrl { get; init; }
}
