using System.Net;
using System.Net.Sockets;

namespace Ixritix.Distribution;

/// <summary>A host could not be reached on any resolved address.</summary>
public sealed class HostUnreachableException : IOException
{
	public HostUnreachableException(string message) : base(message) { }
}

/// <summary>
/// Connects to an HTTP host but lets only one resolved address move a network stream forward. A
/// usable address wins even when another address cannot connect.
/// </summary>
internal sealed class HostConnect(Func<string, CancellationToken, Task<IPAddress[]>> resolve,
	Func<Socket, IPEndPoint, CancellationToken, ValueTask> connect, TimeSpan? answerTimeout = null)
{
	internal static readonly TimeSpan AnswerTimeout = TimeSpan.FromSeconds(5);

	internal static HostConnect Default { get; } = new(Dns.GetHostAddressesAsync,
		(socket, endpoint, token) => socket.ConnectAsync(endpoint, token));

	internal async ValueTask<Stream> ConnectAsync(DnsEndPoint endpoint, CancellationToken token)
	{
		token.ThrowIfCancellationRequested();
		if (LocalOnly.Enabled && !LocalOnly.IsLoopback(endpoint.Host))
			throw new InvalidOperationException("Local-only mode refuses this HTTP connection.");
		// "localhost" always maps to IPv4 loopback without asking the resolver, so the resolver
		// cannot return an outside address for it.
		var addresses = endpoint.Host.Equals("localhost", StringComparison.OrdinalIgnoreCase)
			? [IPAddress.Loopback]
			: await resolve(endpoint.Host, token).ConfigureAwait(false);
		// Every resolved address is checked before any socket is opened, so in local-only mode a
		// single outside address refuses the whole connection.
		foreach (var address in addresses) CheckAddress(address);
		// Remaining attempts stop once a winner is acquired; every non-winning socket is disposed
		// before this method returns or throws.
		using var race = CancellationTokenSource.CreateLinkedTokenSource(token);
		var first = new TaskCompletionSource<Socket>(TaskCreationOptions.RunContinuationsAsynchronously);
		var attempts = addresses
			.Select(ip => Attempt(new IPEndPoint(ip, endpoint.Port), first, race.Token)).ToArray();
		var all = Task.WhenAll(attempts);
		Socket? winner = null;
		Stream? result = null;
		object? deferredFailure = null;
		try
		{
			await Task.WhenAny(first.Task, all).ConfigureAwait(false);
			token.ThrowIfCancellationRequested();
			if (first.Task.IsCompletedSuccessfully)
			{
				var socket = await first.Task.ConfigureAwait(false);
				result = new NetworkStream(socket, ownsSocket: true);
				winner = socket;
			}
			else
			{
				token.ThrowIfCancellationRequested();
				throw new HostUnreachableException(
					$"HTTP host {endpoint.Host} is unreachable: "
					+ (attempts.Length == 0 ? "no addresses resolved."
						: string.Join("; ", attempts.Select(t => $"{t.Result.Endpoint}: {t.Result.Error!.Message}"))));
			}
		}
		catch (Exception failure)
		{
			// A failed or cancelled connection must not abandon sockets that have already connected.
			deferredFailure = failure;
		}
		finally
		{
			// Cancelling the race stops attempts that are still connecting once a winner exists or
			// the caller has given up.
			race.Cancel();
			// Waiting for every attempt to finish means no socket can connect after its result has
			// been read and so escape disposal.
			foreach (var finished in await all.ConfigureAwait(false))
				if (!ReferenceEquals(finished.Socket, winner)) finished.Socket?.Dispose();
		}
		// Rethrowing only after cleanup keeps the original stack trace while making sure no losing
		// socket stays open.
		if (deferredFailure is Exception exception) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(exception).Throw();
		return result!;
	}

	private async Task<AttemptResult> Attempt(IPEndPoint endpoint, TaskCompletionSource<Socket> first,
		CancellationToken token)
	{
		CheckAddress(endpoint.Address);
		using var answer = CancellationTokenSource.CreateLinkedTokenSource(token);
		var limit = answerTimeout ?? AnswerTimeout;
		answer.CancelAfter(limit);
		Socket? socket = null;
		var connected = false;
		try
		{
			// Once the answer deadline has expired its socket must not cause a connected claim.
			token.ThrowIfCancellationRequested();
			socket = new Socket(endpoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
			// WaitAsync puts the deadline on the wait itself, so the timeout holds even if the
			// connect delegate ignores its token.
			await connect(socket, endpoint, answer.Token).AsTask().WaitAsync(answer.Token)
				.ConfigureAwait(false);
			answer.Token.ThrowIfCancellationRequested();
			connected = true;
			// Only the first connected socket becomes the winner; later sockets still return in
			// their results so the caller can dispose them.
			first.TrySetResult(socket);
			return new AttemptResult(endpoint, socket, null);
		}
		catch (Exception failure)
		{
			// A closed connect must say which limit fired rather than leaking "operation canceled".
			return new AttemptResult(endpoint, null,
				failure is OperationCanceledException && !token.IsCancellationRequested
					? new TimeoutException(FormattableString.Invariant($"no answer after {limit.TotalSeconds:g} seconds"), failure) : failure);
		}
		finally
		{
			if (!connected) socket?.Dispose();
		}
	}

	private static void CheckAddress(IPAddress ip)
	{
		if (LocalOnly.Enabled && !IPAddress.IsLoopback(ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip))
			throw new InvalidOperationException("Local-only mode refuses this HTTP endpoint.");
	}

	private sealed record AttemptResult(IPEndPoint Endpoint, Socket? Socket, Exception? Error);
}

/// <summary>A newer file-host format than this launcher reads.</summary>
public sealed class LauncherTooOldException : IOException
{
	public LauncherTooOldException()
		: base("This launcher is too old to read the file-host format. Press Update launcher.") { }
}
