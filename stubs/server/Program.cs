// Stand-in for the game server, not the game server: it only answers the launcher's status query
// on a loopback UDP port, reporting the build id of its own informational version.
// Usage: foundersreach-server PORT FILES_URL PILOTS
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Ixritix.Core.Net;
using Ixritix.Distribution;

if (args.Length != 3 || !int.TryParse(args[0], out var port) || !args[1].EndsWith('/') || !int.TryParse(args[2], out var pilots))
{
    Console.Error.WriteLine("usage: foundersreach-server PORT FILES_URL/ PILOTS");
    return 2;
}
var build = BuildId.FromInformationalVersion(typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()!.InformationalVersion);
var status = new ServerStatus(build, 1, 1, pilots, args[1]);
using var socket = new UdpClient(new IPEndPoint(IPAddress.Loopback, port));
Console.WriteLine($"stand-in server {build} answering status on udp {socket.Client.LocalEndPoint}, files {args[1]}");
while (true)
{
    var packet = await socket.ReceiveAsync();
    // The launcher's packets lead with byte 9, and so does the reply.
    if (packet.Buffer.Length == 0 || packet.Buffer[0] != 9 || !ServerStatus.TryDecodeQuery(packet.Buffer.AsSpan(1), out var nonce)) continue;
    byte[] reply = [9, .. status.EncodeReply(nonce)];
    await socket.SendAsync(reply, reply.Length, packet.RemoteEndPoint);
}
