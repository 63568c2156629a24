using System.Globalization;
using System.Net.Sockets;
using System.Text;

namespace Ixritix.Distribution;

/// <summary>
/// Serves a file host store over HTTP/1.1 on loopback: GET of whole files and single byte ranges,
/// one request a connection.
/// </summary>
public sealed partial class StaticFileHost
{
 private async Task Handle(TcpClient socket)
 {
  using(socket)
  try
  {
   await using var stream=socket.GetStream();
   string[] lines=(await ReadHead(stream)).Split("\r\n");
   string[] start=lines[0].Split(' ');
   if(start.Length!=3||!start[2].StartsWith("HTTP/1.",StringComparison.Ordinal)){await Headers(stream,400,0);return;}
   if(start[0]!="GET"){await Headers(stream,405,0,"Allow: GET\r\n");return;}
   string path;
   try{path=Resolve(start[1]);}
   catch(InvalidDataException){await Headers(stream,400,0);return;}
   if(!File.Exists(path)){await Headers(stream,404,0);return;}
   await using var file=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.Read,1,FileOptions.Asynchronous|FileOptions.SequentialScan);
   long size=file.Length,first=0,last=size-1;int status=200;string extra="";
   string? range=lines.Skip(1).Where(l=>l.StartsWith("Range:",StringComparison.OrdinalIgnoreCase)).Select(l=>l["Range:".Length..].Trim()).FirstOrDefault();
   if(range is not null)
   {
    if(!ParseRange(range,size,out first,out last)){await Headers(stream,416,0,$"Content-Range: bytes */{size.ToString(CultureInfo.InvariantCulture)}\r\n");return;}
    status=206;extra=FormattableString.Invariant($"Content-Range: bytes {first}-{last}/{size}\r\n");
   }
   var request=new StaticFileRequest(start[1].Split('?',2)[0],first,last-first+1);
   Requested?.Invoke(request);
   // A test hook may cut the body short, as a dropped connection would.
   long allowed=DropAfterBytes?.Invoke(request) is long drop?Math.Min(drop,request.Length):request.Length;
   await Headers(stream,status,request.Length,extra);
   file.Position=first;
   byte[] buffer=new byte[65536];long sent=0;
   while(sent<allowed)
   {
    int read=await file.ReadAsync(buffer.AsMemory(0,(int)Math.Min(buffer.Length,allowed-sent)),stop.Token);
    if(read==0)break;
    await stream.WriteAsync(buffer.AsMemory(0,read),stop.Token);sent+=read;
   }
   Sent?.Invoke(request,(int)Math.Min(sent,int.MaxValue));
   // A dropped body closes the socket at once, without a graceful end.
   if(sent<request.Length)socket.Client.LingerState=new LingerOption(true,0);
  }
  catch(Exception e) when(e is IOException or SocketException or OperationCanceledException or ObjectDisposedException){}
 }
 /// <summary>Reads up to the blank line that ends the request head; 16 KiB at most.</summary>
 private async Task<string> ReadHead(Stream stream)
 {
  var head=new StringBuilder();var one=new byte[1];
  while(head.Length<16384)
  {
   if(await stream.ReadAsync(one,stop.Token)==0)break;
   head.Append((char)one[0]);
   if(head.Length>=4&&head.ToString(head.Length-4,4)=="\r\n\r\n")return head.ToString(0,head.Length-4);
  }
  throw new IOException("Incomplete HTTP request.");
 }
}
