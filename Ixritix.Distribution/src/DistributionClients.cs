/*
 * Downloads a launcher directory and individual files over HTTP. The directory download falls back
 * to a locally cached copy when the network fails. Fetcher caps how many transfers run at once
 * with a semaphore and resumes partial files with Range requests. It checks every declared size
 * and byte range, and verifies SHA-256 before returning. The time of the last received data is
 * shared across all active transfers, so data arriving on any transfer keeps every transfer's
 * outage budget alive. Each transfer retries connection failures with exponential backoff until
 * that shared budget runs out.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;

namespace Ixritix.Distribution;

public sealed class DirectoryClient : IDisposable
{
    private readonly LauncherPaths paths;
    private readonly HttpClient client;
    private readonly bool ownsClient;
    public DirectoryClient(LauncherPaths paths, HttpClient? client = null)
    {
        this.paths = paths;
        this.client = client ?? LocalOnly.CreateHttpClient();
        ownsClient = client == null;
    }
    /// <summary>
    /// The text is parsed before it is cached, so a body that fails to parse never replaces the
    /// cache. On any failure except cancellation, the cached copy is returned with false and the
    /// error message; if there is no cache, the original exception is rethrown.
    /// </summary>
    public async Task<DirectoryFetchResult> FetchAsync(CancellationToken cancellationToken = default)
    {
        string? remote = null; string message = "";
        try
        {
            using var response = await client.GetAsync(LauncherPaths.DirectoryUrl, cancellationToken);
            response.EnsureSuccessStatusCode();
            remote = await response.Content.ReadAsStringAsync(cancellationToken);
            var directory = await DistributionJson.ParseLauncherDirectoryAsync(remote, cancellationToken);
            paths.AtomicText(paths.DirectoryCache, remote);
            return new DirectoryFetchResult(directory, true, "");
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            message = exception.Message;
            var cached = await DistributionJson.ReadLauncherDirectoryAsync(paths.DirectoryCache, cancellationToken);
            if (cached != null) return new DirectoryFetchResult(cached, false, message);
            throw;
        }
    }
    public void Dispose()
    {
        // A caller-supplied HttpClient is left open for the caller to dispose.
        if (ownsClient) client.Dispose();
    }
}

public sealed class Fetcher : IDisposable
{
    public const int DefaultTransfers = 128;
    /// <summary>
    /// Read once per process; a missing, non-numeric or non-positive value yields DefaultTransfers.
    /// </summary>
    public static readonly int Transfers = ParseTransfers(Environment.GetEnvironmentVariable("IXRITIX_DOWNLOAD_TRANSFERS"));
    public static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(10);
    private readonly HttpClient client;
    private readonly bool ownsClient;
    private readonly SemaphoreSlim connections;
    private readonly object activityGate = new();
    /// <summary>
    /// Counts transfers currently holding a connection slot; guarded by activityGate.
    /// </summary>
    private int activeTransfers;
    /// <summary>
    /// Timestamp from time.GetTimestamp of the most recent data received by any transfer; Remaining
    /// measures the outage from it.
    /// </summary>
    private long lastData;
    private readonly TimeSpan stallTimeout, outageTimeout, initialRetryDelay; private readonly TimeProvider time; public int TransferCount { get; }
    public Fetcher(HttpClient? client = null, TimeSpan? outageTimeout = null, TimeSpan? initialRetryDelay = null, TimeSpan? stallTimeout = null, int? transfers = null, TimeProvider? time = null) {
        this.time = time ?? TimeProvider.System;
        TransferCount = transfers ?? Transfers;
        if (TransferCount <= 0) throw new ArgumentOutOfRangeException(nameof(transfers));
        connections = new SemaphoreSlim(TransferCount, TransferCount);
        this.client = client ?? LocalOnly.CreateHttpClient(); ownsClient=client==null;
        this.outageTimeout = outageTimeout ?? TimeSpan.FromSeconds(30);
        this.stallTimeout = stallTimeout ?? StallTimeout;
        this.initialRetryDelay = initialRetryDelay ?? TimeSpan.FromMilliseconds(250);
        // 4294967294 ms is the largest finite delay CancellationTokenSource and Task.Delay accept.
        if(this.outageTimeout <= TimeSpan.Zero || this.outageTimeout.TotalMilliseconds > 4294967294 || this.stallTimeout <= TimeSpan.Zero || this.stallTimeout.TotalMilliseconds > 4294967294 || this.initialRetryDelay < TimeSpan.Zero || this.initialRetryDelay.TotalMilliseconds > 4294967294) throw new ArgumentOutOfRangeException(nameof(outageTimeout));
        // Stalls and outages are enforced by the idle timers below, so the client's own timeout
        // would only cut off long healthy downloads.
        if (ownsClient) this.client.Timeout = Timeout.InfiniteTimeSpan;
    }
    public async Task FetchAsync(Uri address, string destination, long size, string sha256, Action<long>? received=null, Action<string?>? problem=null, CancellationToken ct=default, Action<long>? existing=null, bool durable = true)
    {
        LocalOnly.CheckHttp(address);
        DistributionJson.ValidateHash(sha256);
        // The slot is taken before the try, so the finally releases only slots that were actually
        // acquired.
        if (size < 0) throw new InvalidDataException("Negative download size."); await connections.WaitAsync(ct);
        BeginActivity();
        try {
        await using var file = new FileStream(destination, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // A file longer than the expected size cannot be a valid prefix, so it is discarded.
        if (file.Length > size) file.SetLength(0);
        // A file that already has the full length and matching hash counts as done and reports all
        // its bytes as existing; with a wrong hash it is emptied and downloaded again.
        if (file.Length == size) { file.Position = 0; if (await HashAsync(file, ct)==sha256) {existing?.Invoke(size);return;} file.SetLength(0); }
        long position = file.Length; existing?.Invoke(position); var delay = initialRetryDelay;
        Exception? lastFailure = null; var buffer = new byte[65536];
        while (true) { ct.ThrowIfCancellationRequested(); using var idleTimer=new CancellationTokenSource(IdleTimeout(),time); using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct,idleTimer.Token);
        try {
        using var request = CreateRequest(address);
        // Resuming from a partial file asks only for the missing tail.
        if (position > 0) request.Headers.Range=new RangeHeaderValue(position,null);
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
        CheckStatus(response);
        // For size 1000 resumed at 400, only "bytes 400-999/1000" is accepted. A 200 reply to a
        // range request restarts at zero and reports -position to retract the earlier existing
        // bytes.
        if (response.StatusCode == HttpStatusCode.PartialContent) { var range=response.Content.Headers.ContentRange; if(range is not{Unit:"bytes",From:{}from,To:{}to,Length:{}declared}||from!=position||to!=size-1||declared!=size)throw new InvalidDataException("File host returned an incorrect byte range."); }
        else if (position > 0) { existing?.Invoke(-position); position = 0; file.SetLength(0); }
        // Content-Length, when present, must equal the bytes still missing.
        if(response.Content.Headers.ContentLength is long declaredCount && declaredCount!=size-position) throw new InvalidDataException("File host returned an incorrect download size.");
        await using var input = await response.Content.ReadAsStreamAsync(idle.Token); file.Position = position;
        while (position < size) {
            int read = await ReadNetwork(input, buffer.AsMemory(0, (int)Math.Min(buffer.Length, size - position)), idle.Token);
            if (read == 0) throw new HttpRequestException("Connection closed before the download finished.");
            // The idle timer is paused during the disk write, so a slow disk is not mistaken for a
            // network stall.
            MarkData(); idleTimer.CancelAfter(Timeout.InfiniteTimeSpan);
            await file.WriteAsync(buffer.AsMemory(0, read), ct); position += read;
            // Progress resets the backoff; problem(null) clears any earlier retry message.
            delay=initialRetryDelay; ArmIdle(idleTimer); received?.Invoke(read);problem?.Invoke(null);
        }
        // Reads one more byte to prove the host has nothing beyond the declared size.
        if (await ReadNetwork(input, buffer.AsMemory(0, 1), idle.Token) != 0) throw new InvalidDataException("File host returned bytes beyond the declared file size.");
        await file.FlushAsync(ct);
        if(durable) file.Flush(true);
        file.Position = 0;
        // HashAsync returns lowercase hex and the comparison is exact. A mismatch empties the file
        // and throws InvalidDataException, which is not retried.
        if (await HashAsync(file, ct) != sha256) { file.SetLength(0); await file.FlushAsync(ct); if(durable) file.Flush(true); throw new InvalidDataException("SHA-256 verification failed. Retry the download."); }
        return;
        } catch (Exception exception) when (!ct.IsCancellationRequested && IsConnectionFailure(exception)) {
            if(exception is not OperationCanceledException) lastFailure=exception;
            // Flushing keeps the bytes already received, so the next attempt resumes from
            // position.
            await file.FlushAsync(ct); if(durable) file.Flush(true);problem?.Invoke("Connection lost, retrying");
            var remaining=Remaining();
            if(remaining<=TimeSpan.Zero)throw new IOException("The file host has not sent data for a while. Check the connection and retry; downloaded progress is kept.",lastFailure??exception);
            await Task.Delay(delay<remaining?delay:remaining,time,ct);
            // Backoff doubles up to 5000 ms: 250, 500, 1000, 2000, 4000, 5000. A zero initial
            // delay becomes 1 ms, then 2, 4 and so on.
            delay=TimeSpan.FromMilliseconds(Math.Min(5000,Math.Max(1,delay.TotalMilliseconds*2)));
        }
        }
        } finally {EndActivity();connections.Release();}
    }
    /// <summary>
    /// Same slot, idle and retry rules as FetchAsync, but the whole body is buffered in memory and
    /// decoded as UTF-8, without size or hash checks.
    /// </summary>
    internal async Task<string> GetTextAsync(Uri address, Action<string?>? problem, CancellationToken ct) {
        LocalOnly.CheckHttp(address); await connections.WaitAsync(ct); BeginActivity();
        try {
        var delay = initialRetryDelay; Exception? lastFailure = null;
        while (true) {
            ct.ThrowIfCancellationRequested(); using var idleTimer=new CancellationTokenSource(IdleTimeout(),time); using var idle=CancellationTokenSource.CreateLinkedTokenSource(ct,idleTimer.Token);
            try {
                using var request = CreateRequest(address);
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, idle.Token);
                CheckStatus(response);
                await using var input = await response.Content.ReadAsStreamAsync(idle.Token); using var output = new MemoryStream(); var buffer = new byte[65536];
                while (true) { int read = await ReadNetwork(input, buffer, idle.Token); if (read == 0) break; output.Write(buffer,0,read); MarkData();ArmIdle(idleTimer);}
                // GetBuffer may be longer than the data, so only output.Length bytes are decoded.
                problem?.Invoke(null); return Encoding.UTF8.GetString(output.GetBuffer(), 0, checked((int)output.Length));
            } catch (Exception e) when (!ct.IsCancellationRequested && IsConnectionFailure(e)) {
                if(e is not OperationCanceledException) lastFailure=e;
                problem?.Invoke("Connection lost, retrying");
                var remaining=Remaining();
                if(remaining<=TimeSpan.Zero)throw new IOException("The file host is unreachable. Check the connection and retry; downloaded progress is kept.",lastFailure??e);
                await Task.Delay(delay<remaining?delay:remaining,time,ct);
                delay=TimeSpan.FromMilliseconds(Math.Min(5000,Math.Max(1,delay.TotalMilliseconds*2)));
            }
        }
        } finally {EndActivity();connections.Release();}
    }
    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign, whitespace or separators.
    /// </summary>
    internal static int ParseTransfers(string? value) => int.TryParse(value,System.Globalization.NumberStyles.None,System.Globalization.CultureInfo.InvariantCulture,out int transfers)&&transfers>0?transfers:DefaultTransfers;
    private static HttpRequestMessage CreateRequest(Uri address) => new(HttpMethod.Get,address){Version=HttpVersion.Version11,VersionPolicy=HttpVersionPolicy.RequestVersionExact};
    /// <summary>
    /// The first transfer to start resets the clock, so idle time before any work began does not
    /// count as an outage.
    /// </summary>
    private void BeginActivity() { lock(activityGate) if(activeTransfers++==0) MarkData(); }
    private void EndActivity() { lock(activityGate) activeTransfers--; }
    private void MarkData() { lock(activityGate) Interlocked.Exchange(ref lastData,time.GetTimestamp()); }
    /// <summary>
    /// Never waits past the outage budget: with a 10 s stall, a 30 s outage and 25 s of silence,
    /// this returns 5 s. A zero result cancels at once, and the catch then throws the IOException.
    /// </summary>
    private TimeSpan IdleTimeout() { var remaining=Remaining();return remaining<stallTimeout?remaining:stallTimeout; }
    private void ArmIdle(CancellationTokenSource idle) { idle.CancelAfter(IdleTimeout()); }
    private TimeSpan Remaining() {
        var silence=time.GetElapsedTime(Interlocked.Read(ref lastData));
        var remaining=outageTimeout-silence;
        return remaining>TimeSpan.Zero ? remaining : TimeSpan.Zero;
    }
    /// <summary>
    /// Network errors (HttpRequestException with no status code), 408 and 5xx are retried; other
    /// HTTP errors and InvalidDataException propagate.
    /// </summary>
    private static bool IsConnectionFailure(Exception e) => e is OperationCanceledException || e is HttpRequestException {StatusCode:null} || e is HttpRequestException {StatusCode:HttpStatusCode.RequestTimeout} || e is HttpRequestException {StatusCode:{} status} && (int)status>=500;
    /// <summary>
    /// Only 200 and 206 are accepted. Content encodings are rejected because the size and range
    /// checks apply to raw body bytes.
    /// </summary>
    private static void CheckStatus(HttpResponseMessage response) { response.EnsureSuccessStatusCode(); if (response.StatusCode!=HttpStatusCode.OK && response.StatusCode!=HttpStatusCode.PartialContent) throw new InvalidDataException("Unexpected response from the file host."); if(response.Content.Headers.ContentEncoding.Count!=0) throw new InvalidDataException("Encoded downloads are unsupported by this file-host format."); }
    /// <summary>
    /// Turns stream IOExceptions into HttpRequestException with no status code, so
    /// IsConnectionFailure retries them.
    /// </summary>
    private static async ValueTask<int> ReadNetwork(Stream input, Memory<byte> buffer, CancellationToken ct) { try { return await input.ReadAsync(buffer, ct); } catch(IOException exception) { throw new HttpRequestException("Connection lost while receiving files.", exception); } }
    internal static async Task<string> HashAsync(Stream stream, CancellationToken ct) => Convert.ToHexString(await SHA256.HashDataAsync(stream, ct)).ToLowerInvariant();
    internal static Uri Resolve(Uri baseUri, string path) {
        LocalOnly.CheckHttp(baseUri); DistributionJson.ValidateRelativePath(path); if (baseUri.Query.Length != 0 || baseUri.Fragment.Length != 0) throw new ArgumentException("File host must be a base URL without query or fragment.");
        // Each segment is escaped on its own, so '/' stays a separator while characters such as
        // '?', '#' and '%' become part of the name.
        string escaped=string.Join('/',path.Split('/').Select(Uri.EscapeDataString));
        // Without a trailing slash, relative resolution would replace the base's last segment: a
        // base path ending in "/files" would resolve "x" to "/x" instead of "/files/x".
        return new(baseUri.AbsoluteUri.EndsWith('/')?baseUri:new Uri(baseUri.AbsoluteUri+"/"),escaped);
    }
    public void Dispose()
    {
        // The semaphore is always disposed, while the HttpClient is disposed only if this instance
        // created it.
        if (ownsClient) client.Dispose(); connections.Dispose();
    }
}
