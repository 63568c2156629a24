/*
 * Keeps a launcher's list of game servers, merged from a fetched directory and user-added
 * addresses, and serves a folder of distribution files over loopback HTTP. ServerList rebuilds its
 * entries whenever the directory or the added addresses change, reusing old entries so their
 * status survives, and persists each change through settings.Save. Refreshing queries the status
 * of every listed server concurrently and records the builds seen. StaticFileHost accepts TCP
 * clients in a background loop, tracks each handler task by a serial number, and on disposal
 * cancels, stops the listener, then waits for the accept loop and all handlers.
 */
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace Ixritix.Distribution;
public sealed class ServerList
{
 private readonly LauncherSettings settings;
 private readonly StatusClient statusClient;
 private LauncherDirectory? directory;
 private List<ServerEntry> servers = [];
 public ServerList(LauncherSettings settings,LauncherDirectory? directory=null,StatusClient? statusClient=null)
 {
  this.settings=settings;this.directory=directory;this.statusClient=statusClient??new StatusClient();Rebuild();
 }
 public IReadOnlyList<ServerEntry> Servers=>servers.AsReadOnly();
 /// <summary>
 /// Falls back to the first entry when LastServer is null or matches nothing, and is null only when
 /// the list is empty.
 /// </summary>
 public ServerEntry? Selected=>servers.FirstOrDefault(s=>s.Address.Equals(settings.LastServer,StringComparison.OrdinalIgnoreCase))??servers.FirstOrDefault();
 public ServerEntry Add(string address)
 {
  // Canonicalizing first makes the duplicate check and the later Single lookup compare the same
  // form.
  address=ServerAddress.Parse(address).Canonical;
  ServerEntry? existing=servers.FirstOrDefault(s=>s.Address.Equals(address,StringComparison.OrdinalIgnoreCase));if(existing is not null)return existing;
  settings.AddedServers.Add(address);Rebuild();settings.Save();return servers.Single(s=>s.Address==address);
 }
 public bool Remove(string address)
 {
  // Stored addresses are canonicalized again before comparing, and only user-added addresses can
  // be removed, so a directory-only server returns false.
  address=ServerAddress.Parse(address).Canonical;if(settings.AddedServers.RemoveAll(s=>ServerAddress.Parse(s).Canonical.Equals(address,StringComparison.OrdinalIgnoreCase))==0)return false;
  // Seen-build state is kept if the directory still lists the same address.
  Rebuild();if(!servers.Any(s=>s.Address.Equals(address,StringComparison.OrdinalIgnoreCase)))settings.State.RemoveServer(address);
  if(settings.LastServer?.Equals(address,StringComparison.OrdinalIgnoreCase)==true)settings.LastServer=null;settings.Save();return true;
 }
 public void RememberPlayed(ServerEntry server)
 {
  if(!servers.Contains(server))throw new ArgumentException("Choose a server from the list.",nameof(server));
  settings.LastServer=server.Address;settings.Save();
 }
 public async Task RefreshAsync(CancellationToken ct=default)
 {
  // The snapshot, together with the Contains check below, skips entries that a Rebuild replaced
  // while the queries were running.
  ServerEntry[] snapshot=servers.ToArray();
  Task<ServerStatusResult>[] queries=snapshot.Select(s=>statusClient.QueryAsync(s.Address,ct)).ToArray();
  try
  {
   // The finally block still applies the queries that succeeded when another fails or is
   // cancelled, and the exception from WhenAll is rethrown afterwards.
   await Task.WhenAll(queries);
  }
  finally
  {
   for(int i=0;i<snapshot.Length;i++)if(queries[i].IsCompletedSuccessfully&&servers.Contains(snapshot[i]))
   {
    ServerStatusResult value=await queries[i];
    snapshot[i].Status=value;
    if(value?.Up==true&&value.Build is not null)settings.State.Seen(snapshot[i].Address,value.Build,value.Unstable);
   }
   settings.Save();
  }
  // Throws on cancellation even when every query finished first.
  ct.ThrowIfCancellationRequested();
 }
 public async Task<DirectoryFetchResult> RefreshAsync(DirectoryClient client,CancellationToken ct=default)
 {
  // The directory is replaced before Rebuild so that the new directory's servers appear.
  DirectoryFetchResult fetched=await client.FetchAsync(ct);directory=fetched.Directory;Rebuild();
  HashSet<string> listed=servers.Select(s=>s.Address).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // The unlisted keys are collected first, then the seen-build state is dropped for servers that
  // no longer appear in the list.
  foreach(string server in settings.LastSeenBuilds.Keys.Where(s=>!listed.Contains(s)).ToArray())settings.State.RemoveServer(server);
  await RefreshAsync(ct);return fetched;
 }
 /// <summary>
 /// Precedence: the live FilesUrl from the last status, then the directory's Files base, then plain
 /// http to the server's host on port 24873.
 /// </summary>
 public Uri FilesBaseFor(ServerEntry server)=>server.Status?.FilesUrl is {} live?StatusClient.ValidateFilesBase(live):directory is not null?StatusClient.ValidateFilesBase(directory.Files):new UriBuilder("http",ServerAddress.Parse(server.Address).Host,24873).Uri;
 public bool IsPlainHttp(ServerEntry server)=>FilesBaseFor(server).Scheme==Uri.UriSchemeHttp;
 private void Rebuild()
 {
  List<ServerEntry> next=[];
  // Directory rows come first, so a server that is both listed and added keeps its directory name
  // and IsDefault true.
  var rows=(directory?.Servers??Array.Empty<DirectoryServer>()).Select(s=>(s.Name,s.Address,true)).Concat(settings.AddedServers.Select(a=>(a,a,false)));
  foreach(var row in rows)
  {
   string address=ServerAddress.Parse(row.Item2).Canonical;
   if(next.Any(s=>s.Address.Equals(address,StringComparison.OrdinalIgnoreCase)))continue;
   // An old entry is reused only when its name and default flag are unchanged; otherwise a new
   // entry takes over its Status.
   ServerEntry? old=servers.FirstOrDefault(s=>s.Address.Equals(address,StringComparison.OrdinalIgnoreCase));next.Add(old is not null&&old.Name==row.Item1&&old.IsDefault==row.Item3?old:new(row.Item1,address,row.Item3,settings.State){Status=old?.Status});
  }
  servers=next;
 }
}
public sealed record StaticFileRequest(string Path,long Start,long Length);
public sealed partial class StaticFileHost:IAsyncDisposable
{
 public Uri Address{get;}
 public Action<StaticFileRequest>? Requested{get;set;}
 public Func<StaticFileRequest,long?>? DropAfterBytes{get;set;}
 public Action<StaticFileRequest,int>? Sent{get;set;}
 private readonly string root;
 private readonly TcpListener listener;
 private readonly CancellationTokenSource stop=new();
 private readonly ConcurrentDictionary<long,Task> clients=new();
 private readonly Task accepting;
 private long serial;
 /// <summary>
 /// Port 0 lets the system choose, and Address reads the bound port back from the listener.
 /// </summary>
 public StaticFileHost(string root,int port=0)
 {
  this.root=Path.GetFullPath(root);if(!Directory.Exists(this.root))throw new DirectoryNotFoundException(this.root);FileHostStore.RejectLink(this.root);
  listener=new(IPAddress.Loopback,port);
  listener.Start(int.MaxValue);
  Address=new UriBuilder(Uri.UriSchemeHttp,IPAddress.Loopback.ToString(),((IPEndPoint)listener.LocalEndpoint).Port).Uri;
  accepting=Accept();
 }
 private async Task Accept()
 {
  try
  {
   while(!stop.IsCancellationRequested)
   {
    TcpClient socket=await listener.AcceptTcpClientAsync(stop.Token);
    // The interlocked increment gives each client a unique key even if the loop is later run
    // concurrently.
    long id=Interlocked.Increment(ref serial);
    Task work=Handle(socket);
    clients[id]=work;
    // The continuation removes the finished handler, so clients holds only running work for
    // DisposeAsync to await.
    _=work.ContinueWith(t=>clients.TryRemove(id,out _),CancellationToken.None,TaskContinuationOptions.ExecuteSynchronously,TaskScheduler.Default);
   }
  }catch(OperationCanceledException) when(stop.IsCancellationRequested){}
   catch(SocketException) when(stop.IsCancellationRequested){}
 }
 private string Resolve(string target)
 {
  // Rejects targets that lack a leading slash, and scheme-relative targets starting with two
  // slashes.
  if(!target.StartsWith('/')||target.StartsWith("//",StringComparison.Ordinal))throw new InvalidDataException("Invalid HTTP target.");
  // The query string is dropped, the leading slash is removed, and the rest is percent-decoded
  // before the path is validated.
  string clean=target.Split('?',2)[0],decoded=Uri.UnescapeDataString(clean[1..]);DistributionJson.ValidateRelativePath(decoded);
  // Only these top-level names are served; for example, "/builds/x" passes and "/secret" is
  // rejected.
  string top=decoded.Split('/')[0];if(top is not("format"or"directory.json"or"names"or"builds"or"chunks"or"launcher"))throw new InvalidDataException("Private host path.");
  string result=root;
  foreach(string component in decoded.Split('/'))
  {
   // Every existing component is checked, so a link anywhere along the path is rejected, not only
   // at the end.
   result=Path.Combine(result,component);
   if(File.Exists(result)||Directory.Exists(result))FileHostStore.RejectLink(result);
  }
  return result;
 }
 private static bool ParseRange(string value,long size,out long start,out long end)
 {
  // Example with size 1000: "bytes=-200" gives 800..999, "bytes=100-" gives 100..999,
  // "bytes=100-5000" is clamped to 100..999, and "bytes=1000-" fails; multiple ranges split into
  // more than two parts and fail.
  start=0;end=size-1;if(!value.StartsWith("bytes=",StringComparison.Ordinal)||size==0)return false;
  string[] parts=value["bytes=".Length..].Split('-');if(parts.Length!=2)return false;
  if(parts[0].Length==0){if(!Number(parts[1],out long length)||length==0)return false;start=Math.Max(0,size-length);return true;}
  if(!Number(parts[0],out start)||start>=size)return false;
  if(parts[1].Length!=0){if(!Number(parts[1],out end)||end<start)return false;end=Math.Min(end,size-1);}
  return true;
 }
 /// <summary>
 /// NumberStyles.None rejects signs, whitespace and separators.
 /// </summary>
 private static bool Number(string value,out long number)=>long.TryParse(value,NumberStyles.None,CultureInfo.InvariantCulture,out number);
 private async Task Headers(Stream stream,int status,long length,string extra="")
 {
  // Status codes not listed get the reason "Error".
  string reason=status switch{200=>"OK",206=>"Partial Content",400=>"Bad Request",404=>"Not Found",405=>"Method Not Allowed",416=>"Range Not Satisfiable",_=>"Error"};
  // Each header in extra must end with its own CRLF, because only the final blank line is appended
  // after it.
  await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 {status} {reason}\r\nContent-Length: {length.ToString(CultureInfo.InvariantCulture)}\r\nConnection: close\r\n{extra}\r\n"),stop.Token);
 }
 public async ValueTask DisposeAsync()
 {
  // The order matters: stopping the listener ends the pending accept, awaiting the accept loop
  // ensures no new handler is added, and only then are the handlers awaited and the token source
  // disposed.
  await stop.CancelAsync();listener.Stop();await accepting;await Task.WhenAll(clients.Values);stop.Dispose();
 }
}
public sealed record ServerStatusResult(bool Up,string? Build=null,int Protocol=0,int Save=0,int Pilots=0,string? FilesUrl=null,TimeSpan Ping=default,string? Error=null,IPEndPoint? Endpoint=null,bool Unstable=false);
