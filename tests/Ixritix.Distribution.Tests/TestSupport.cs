using System.Net;
using System.Net.Sockets;
using Ixritix.Core.Net;

namespace Ixritix.Distribution.Tests;

/// <summary>Build ids for tests.</summary>
public static class Ids
{
    public static readonly string A = new('a', 40), B = new('b', 40), C = new('c', 40);
}

/// <summary>A folder of its own for one test, removed afterwards.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("ixritix-test-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>An environment setting for the length of a test; tests that use one run one at a time.</summary>
public sealed class Setting : IDisposable
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string name;
    private readonly string? before;

    public Setting(string name, string? value)
    {
        Gate.Wait();
        this.name = name;
        before = Environment.GetEnvironmentVariable(name);
        Environment.SetEnvironmentVariable(name, value);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(name, before);
        Gate.Release();
    }
}

/// <summary>A game server's status port on loopback: every query gets the datagrams <c>answer</c> gives for its nonce.</summary>
public sealed class StatusResponder : IDisposable
{
    private readonly UdpClient socket = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly Task loop;

    public StatusResponder(ServerStatus status) : this(nonce => [Reply(status, nonce)]) { }

    public StatusResponder(Func<ulong, IEnumerable<byte[]>> answer)
    {
        Endpoint = (IPEndPoint)socket.Client.LocalEndPoint!;
        loop = Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    var packet = await socket.ReceiveAsync();
                    if (packet.Buffer is [9, ..] && ServerStatus.TryDecodeQuery(packet.Buffer.AsSpan(1), out var nonce))
                        foreach (var reply in answer(nonce)) await socket.SendAsync(reply, packet.RemoteEndPoint);
                }
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
        });
    }

    public IPEndPoint Endpoint { get; }
    public string Address => Endpoint.ToString();

    /// <summary>A reply as the server sends it: the leading byte 9, then the encoded status.</summary>
    public static byte[] Reply(ServerStatus status, ulong nonce) => [9, .. status.EncodeReply(nonce)];

    public void Dispose()
    {
        socket.Dispose();
        loop.Wait();
    }
}
