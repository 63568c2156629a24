/*
 * Holds an update outcome: whether a restart is needed, an optional path, and optional problem
 * text or exception.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace Ixritix.Distribution;

public sealed record LauncherUpdateResult(bool RestartNeeded, string? Path, string? Problem = null, Exception? Error = null);
