using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using Ixritix.Core.Net;

namespace Ixritix.Distribution;

/// <summary>
/// Finds out what a server is running before a player spends minutes downloading it. The
/// question is sent over UDP to the game server's own port.
/// </summary>
public class StatusClient
{
    private readonly TimeSpan timeout;

    /// <param name="timeout">How long to wait for an answer. Defaults to 2 seconds.</param>
    public StatusClient(TimeSpan? timeout = null)
    {
        this.timeout = timeout ?? TimeSpan.FromSeconds(2);
        if (this.timeout <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(timeout));
        }
    }

    /// <summary>
    /// Reads a server's roster without joining it. Every resolved address is asked at once and
    /// the first valid answer ends the wait; a truncated, foreign or stale reply, or one whose
    /// build or file address is invalid, never ends it. A malformed address or a query that
    /// fails is reported, not thrown.
    /// </summary>
    /// <param name="address">A host name or IP address, and an optional port.</param>
    /// <param name="ct">Cancels the wait early.</param>
    public virtual async Task<ServerStatusResult> QueryAsync(string address, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        ServerAddress target;
        try
        {
            target = ServerAddress.Parse(address);
        }
        catch (ArgumentException)
        {
            return new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero,
                "Enter a host name or IP address, with an optional port");
        }
        if (LocalOnly.Enabled && !LocalOnly.IsLoopback(target.Host))
        {
            return new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero,
                "Local only allows servers on this computer");
        }

        LocalOnly.CheckUdp(target.Host);
        using CancellationTokenSource deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(timeout);

        List<Task<ServerStatusResult>> attempts = [];
        Exception? fault = null;
        ServerStatusResult result = new(false, null, 0, 0, 0, null, TimeSpan.Zero, "No answer");
        try
        {
            // Ask the addresses the name stands for at the same time: an address that does not
            // answer must not hide one that does. The first valid answer ends the wait.
            IPAddress[] resolved = IPAddress.TryParse(target.Host, out IPAddress? literal)
                ? [literal]
                : await ResolveAsync(target.Host, deadline.Token).ConfigureAwait(false);

            IPAddress[] addresses = resolved
                .Where(ip => ip.AddressFamily is AddressFamily.InterNetwork or AddressFamily.InterNetworkV6)
                .Distinct()
                .ToArray();
            if (addresses.Length == 0)
            {
                return new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "Name not found");
            }
            if (LocalOnly.Enabled && addresses.Any(ip => !LocalOnly.IsLoopback(ip.ToString())))
            {
                return new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "Local only allows servers on this computer");
            }

            ulong nonce = BitConverter.ToUInt64(RandomNumberGenerator.GetBytes(sizeof(ulong)));
            byte[] query = [9, .. ServerStatus.EncodeQuery(nonce)];
            attempts.AddRange(addresses.Select(ip =>
                AskEndpoint(new IPEndPoint(ip, target.Port), query, nonce, deadline.Token)));
            List<Task<ServerStatusResult>> pending = attempts.ToList();
            while (pending.Count > 0)
            {
                Task<ServerStatusResult> done = await Task.WhenAny(pending).ConfigureAwait(false);
                pending.Remove(done);
                ServerStatusResult answer = await done.ConfigureAwait(false);
                if (answer.Up)
                {
                    result = answer;
                    break;
                }
            }
            if (!result.Up)
            {
                result = new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "No answer");
            }
        }
        catch (SocketException ex) when (
            ex.SocketErrorCode is SocketError.HostNotFound or SocketError.TryAgain or SocketError.NoData)
        {
            result = new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "Name not found");
        }
        catch (SocketException)
        {
            result = new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "Cannot reach server");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            result = new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "No answer");
        }
        catch (Exception ex)
        {
            fault = ex;
        }
        finally
        {
            deadline.Cancel();
        }
        await Task.WhenAll(attempts).ConfigureAwait(false);
        ct.ThrowIfCancellationRequested();
        if (fault is not null)
        {
            ExceptionDispatchInfo.Capture(fault).Throw();
        }
        return result;
    }

    /// <summary>The name lookup; overridable. Results keep the order resolution gave them.</summary>
    protected virtual Task<IPAddress[]> ResolveAsync(string host, CancellationToken ct) =>
        Dns.GetHostAddressesAsync(host, ct);

    private static async Task<ServerStatusResult> AskEndpoint(
        IPEndPoint endpoint, byte[] query, ulong nonce, CancellationToken ct)
    {
        try
        {
            using UdpClient socket = new(endpoint.AddressFamily);
            socket.Connect(endpoint);
            while (true)
            {
                long sent = Stopwatch.GetTimestamp();
                await socket.SendAsync(query, ct).ConfigureAwait(false);
                using CancellationTokenSource retry = CancellationTokenSource.CreateLinkedTokenSource(ct);
                retry.CancelAfter(TimeSpan.FromMilliseconds(250));
                try
                {
                    while (true)
                    {
                        byte[] packet = (await socket.ReceiveAsync(retry.Token).ConfigureAwait(false)).Buffer;
                        if (packet.Length == 0 || packet[0] != 9
                            || !ServerStatus.TryDecodeReply(packet.AsSpan(1), nonce, out ServerStatus reply))
                        {
                            // Malformed or stale bytes from another sender never end this wait:
                            // a reachable address must never hide the address that answers.
                            continue;
                        }
                        try
                        {
                            // An invalid published build is as untrustworthy as a foreign
                            // packet: it never ends the wait, and never reaches a download.
                            BuildId.Validate(reply.Build);
                            if (reply.Files is not null)
                            {
                                ValidateFilesBase(reply.Files);
                            }
                        }
                        catch (Exception ex) when (ex is ArgumentException or InvalidDataException)
                        {
                            continue;
                        }
                        return new ServerStatusResult(true, reply.Build, reply.Protocol, reply.Save, reply.Pilots,
                            reply.Files, Stopwatch.GetElapsedTime(sent), null, endpoint, reply.Unstable);
                    }
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    continue;
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException or PlatformNotSupportedException)
        {
            return new ServerStatusResult(false, null, 0, 0, 0, null, TimeSpan.Zero, "No answer");
        }
    }

    /// <summary>
    /// A published files address is HTTP(S) to a folder. Anything else — file URLs, embedded
    /// credentials, a query or fragment, or an address that does not end in '/' — is invalid.
    /// </summary>
    internal static Uri ValidateFilesBase(string value)
    {
        if (!Uri.TryCreate(value, UriKind.Absolute, out Uri? address)
            || address.Scheme is not ("http" or "https")
            || address.UserInfo.Length != 0 || address.Query.Length != 0 || address.Fragment.Length != 0
            || !address.AbsolutePath.EndsWith('/'))
        {
            throw new InvalidDataException("Expected an HTTP or HTTPS file address ending in '/'.");
        }
        return address;
    }
}

/// <summary>
/// A server address: a host name or IP address, and an optional port.
/// </summary>
internal readonly record struct ServerAddress(string Host, int Port)
{
    public const int DefaultPort = 24872;

    /// <summary>
    /// How this server is named in a roster: the host an endpoint will dial, not a lookalike.
    /// Literals collapse to their <see cref="IPAddress"/> text, so the same server typed as
    /// <c>::1</c>, <c>[::1]</c> and <c>[::1]:24872</c> is one identity however it is reached.
    /// A name is not resolved: it is whatever the user asked for, and could be several hosts.
    /// </summary>
    public string Canonical => $"{(Host.Contains(':') ? $"[{Host}]" : Host.ToLowerInvariant())}" +
        $"{(Port == DefaultPort ? "" : $":{Port.ToString(System.Globalization.CultureInfo.InvariantCulture)}")}";

    /// <summary>
    /// Splits what a person typed into a host and an optional port. A bare IPv6 literal is
    /// taken whole; IPv6 with a port must be written in brackets.
    /// </summary>
    public static ServerAddress Parse(string address)
    {
        if (string.IsNullOrWhiteSpace(address) || address != address.Trim() || address.Any(char.IsWhiteSpace))
        {
            throw Invalid();
        }
        string host = address;
        int port = DefaultPort;
        if (address.StartsWith('['))
        {
            int close = address.IndexOf(']');
            if (close < 0 || !IPAddress.TryParse(address[1..close], out IPAddress? literal)
                || literal.AddressFamily != AddressFamily.InterNetworkV6)
            {
                throw Invalid();
            }
            host = literal.ToString();
            if (close + 1 < address.Length)
            {
                if (address[close + 1] != ':')
                {
                    throw Invalid();
                }
                port = ParsePort(address[(close + 2)..]);
            }
        }
        else if (IPAddress.TryParse(address, out IPAddress? literal))
        {
            host = literal.ToString();
        }
        else
        {
            int separator = address.IndexOf(':');
            if (separator >= 0)
            {
                host = address[..separator];
                port = ParsePort(address[(separator + 1)..]);
            }
            if (Uri.CheckHostName(host) is not (UriHostNameType.Dns or UriHostNameType.IPv4))
            {
                throw Invalid();
            }
            // An IPv4 literal is kept in its canonical spelling.
            if (IPAddress.TryParse(host, out literal))
            {
                host = literal.ToString();
            }
        }
        return new ServerAddress(host, port);
    }

    /// <summary>A port is its decimal text, nothing else: every spelling of port 25 would otherwise be its own server.</summary>
    private static int ParsePort(string text) =>
        int.TryParse(text, System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int port) && port is >= 1 and <= 65535
            ? port
            : throw Invalid();

    private static ArgumentException Invalid() => new(
        "Enter a host name or IP address, with an optional port. Use [IPv6]:port for IPv6 with a port.",
        "address");
}
public enum LauncherReplaceStep
{
    /// <summary>The running copy is moved aside from its original name.</summary>
    MoveAside,
    /// <summary>The downloaded build took the name.</summary>
    MoveUpdate,
    /// <summary>The update did not stay, and the original copy took its name back.</summary>
    RestoreOriginal,
}

/// <summary>
/// Why the copy could not be put aside.
/// </summary>
public enum LauncherReplaceCause
{
    /// <summary>A program still has it open.</summary>
    FileInUse,
    /// <summary>The folder will not be written to.</summary>
    NoWritePermission,
    /// <summary>The device or filesystem refuses the operation itself: read-only media and the like.</summary>
    BlockedBySystem,
}

/// <summary>How a check for the launcher's own update resolved.</summary>
public enum LauncherLookState
{
    /// <summary>The published build is the one running.</summary>
    Same,
    /// <summary>A published build differs from the one running.</summary>
    Newer,
    /// <summary>The channel answered and holds no launcher build for this platform yet.</summary>
    NotPublished,
    /// <summary>Not checked: launcher updates are switched off.</summary>
    SwitchedOff,
    /// <summary>No answer, a corrupt one, or a build that could not be named.</summary>
    Failed,
}

/// <summary>
/// What an install is doing, named in one place so every screen says the same thing about
/// the same phase.
/// </summary>
public enum InstallPhase
{
    Checking,
    Downloading,
    Verifying,
    Finishing,
}

/// <summary>
/// How far the launcher's own replacement had got.
/// </summary>
internal enum LauncherUpdateStep
{
    Downloaded,
    JournalSaved,
    BackupWritten,
    BackupSaved,
    MovedAside,
    Replaced,
    OldRemoved,
    UpdateRemoved,
    JournalRemoved,
    Restored,
}
