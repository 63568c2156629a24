using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Ixritix.Distribution;

/// <summary>The self-update's outcome if it did not throw.</summary>
public sealed record LauncherSettled(bool Updated, bool RestartNeeded, string? Problem = null, Exception? Error = null);
