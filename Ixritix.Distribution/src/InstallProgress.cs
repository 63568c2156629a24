/*
 * Turns install events into InstallProgress snapshots. A caller starts each phase with Phase, then
 * reports counts through Advance or Transferred and warnings through Problem. Each of these calls
 * updates shared state under one lock and reports a fresh snapshot to the supplied IProgress.
 */
using System.Diagnostics;

namespace Ixritix.Distribution;

public sealed record InstallProgress(InstallPhase Phase, long BytesDone, long BytesTotal,
									 double BytesPerSecond, TimeSpan? TimeLeft, string? Problem = null);

internal sealed class InstallReporter(IProgress<InstallProgress> progress) {
	private readonly object gate = new();

	private InstallPhase phase;
	private long done;
	private long total;
	private long lastSample = Stopwatch.GetTimestamp();
	private double speed;
	private string? problem;

	internal void Phase(InstallPhase next, long bytesTotal, long bytesDone = 0) {
		lock (gate) {
			phase = next;
			total = bytesTotal;
			done = bytesDone;
			speed = 0;
			lastSample = Stopwatch.GetTimestamp();
			problem = null;
			Report();
		}
	}

	internal void Advance(long bytes) {
		lock (gate) {
			done = Math.Clamp(done + bytes, 0, total);
			Report();
		}
	}

	internal void Transferred(long bytes) {
		lock (gate) {
			done = Math.Clamp(done + bytes, 0, total);
			var now = Stopwatch.GetTimestamp();
			var elapsed = Stopwatch.GetElapsedTime(lastSample, now).TotalSeconds;
			if (elapsed > 0) {
				var decay = Math.Exp(-elapsed / 2);
				// Speed is a decaying average: the old speed fades by exp(-elapsed/2) and half the
				// new bytes are added. For example, speed 1000 with 2 s elapsed gives decay
				// ≈0.368, and 4000 new bytes give ≈368+2000=2368.
				speed = speed * decay + Math.Max(0, bytes) / 2;
			}
			lastSample = now;
			Report();
		}
	}

	internal void Problem(string message) {
		lock (gate) {
			if (problem == message)
				return;
			problem = message;
			Report();
		}
	}

	private void Report() {
		// With no measured speed, time left stays null. The cap keeps TimeSpan.FromSeconds from
		// overflowing. For example, 8000 bytes left at 2000 per second gives 4 s.
		TimeSpan? timeLeft = speed <= 0
			? null
			: TimeSpan.FromSeconds(Math.Min(TimeSpan.MaxValue.TotalSeconds - 1, (total - done) / speed));
		progress.Report(new InstallProgress(phase, done, total, speed, timeLeft, problem));
	}
}
