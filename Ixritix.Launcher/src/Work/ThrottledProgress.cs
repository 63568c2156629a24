using System;
using System.Diagnostics;
using Ixritix.Distribution;

namespace Ixritix.Launcher.Work;

/// <summary>
/// Forwards install progress to a sink, dropping a report that repeats the previous phase and
/// problem within the given resolution.
/// </summary>
internal sealed class ThrottledProgress : IProgress<InstallProgress> {
	private readonly TimeSpan _resolution;
	private readonly Action<InstallProgress> _sink;
	private readonly object _gate = new();
	private InstallProgress? _last;
	private long _lastAt;

	public ThrottledProgress(TimeSpan resolution, Action<InstallProgress> sink) {
		_resolution = resolution;
		_sink = sink;
	}

	public void Report(InstallProgress value) {
		lock (_gate) {
			long now = Stopwatch.GetTimestamp();
			InstallProgress? last = _last;
			// A change of phase or problem always passes, even within the resolution window.
			if (last is not null && last.Phase == value.Phase && last.Problem == value.Problem &&
				Stopwatch.GetElapsedTime(_lastAt, now) < _resolution) {
				return;
			}

			_last = value;
			// The window restarts only on a forwarded report, so a run of duplicates still lets
			// one through every resolution.
			_lastAt = now;
		}

		// The sink runs outside the lock, so a slow sink never blocks other reporters, but two
		// threads can deliver their reports out of order.
		_sink(value);
	}
}
