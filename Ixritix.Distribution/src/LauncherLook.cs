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
	/// A problem or error makes the state Failed even when Available is true; otherwise Available
	/// decides between Newer and Same.
	/// </summary>
	public LauncherLookState State { get; init; } =
		Problem is not null || Error is not null ? LauncherLookState.Failed
		: Available ? LauncherLookState.Newer
		: LauncherLookState.Same;

	public Uri? DownloadUrl { get; init; }
}
