/*
 * Keeps the process's HTTP and UDP traffic on loopback addresses when the IXRITIX_LOCAL_ONLY
 * environment variable equals exactly "1". Hosts are checked by name or IP literal; only
 * "localhost" and loopback addresses pass. HTTP clients built here also always reject non-HTTP(S)
 * schemes and URLs with embedded credentials. They check every outgoing request, follow no
 * redirects and use no proxy.
 */
using System.Net;

namespace Ixritix.Distribution;

/// <summary>Process-wide guard that keeps network traffic on the local machine.</summary>
public static class LocalOnly
{
    private const string Switch = "IXRITIX_LOCAL_ONLY";

    /// <summary>
    /// Reads the variable on every call, so a change takes effect at once. Any value other than "1"
    /// disables the guard.
    /// </summary>
    public static bool Enabled => Environment.GetEnvironmentVariable(Switch) == "1";

    public static bool IsLoopback(string host)
    {
        if (host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return true;
        // The brackets are removed so that IPv6 literals taken from a URI host, such as "[::1]",
        // parse.
        if (!IPAddress.TryParse(host.Trim('[', ']'), out var address)) return false;
        if (address.IsIPv4MappedToIPv6) address = address.MapToIPv4();
        return IPAddress.IsLoopback(address);
    }

    public static void CheckUdp(string host)
    {
        if (Enabled && !IsLoopback(host))
            throw new InvalidOperationException($"Local-only mode refuses UDP target {host}.");
    }

    public static void CheckHttp(Uri target)
    {
        // The scheme and credential checks apply even when local-only mode is off.
        if (!target.IsAbsoluteUri || target.Scheme is not ("http" or "https")
            || !string.IsNullOrEmpty(target.UserInfo))
            throw new ArgumentException("Expected an HTTP or HTTPS address without credentials.", nameof(target));
        if (Enabled && !IsLoopback(target.Host))
            throw new InvalidOperationException($"Local-only mode refuses HTTP target {target.Host}.");
    }

    // SOCKS proxies may resolve the host themselves. Fail closed instead of
    // relying on a race-prone connected-address checker.
    public static HttpClient CreateHttpClient()
        => CreateHttpClient(HostConnect.Default);

    internal static HttpClient CreateHttpClient(HostConnect connector)
    {
        // Automatic redirects happen inside the inner handler, where TargetGuard never sees the
        // new URL. They are therefore turned off.
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            UseProxy = false,
            MaxConnectionsPerServer = int.MaxValue,
            ConnectCallback = (context, ct) => connector.ConnectAsync(context.DnsEndPoint, ct),
        };
        return new HttpClient(new TargetGuard(handler))
        {
            DefaultRequestVersion = HttpVersion.Version11,
            DefaultVersionPolicy = HttpVersionPolicy.RequestVersionExact,
        };
    }

    private sealed class TargetGuard : DelegatingHandler
    {
        public TargetGuard(HttpMessageHandler inner) : base(inner)
        {
        }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Guards each request here rather than only at client creation, so requests built with
            // any absolute URL are checked.
            CheckHttp(request.RequestUri ?? throw new ArgumentException("Missing HTTP target."));
            return base.SendAsync(request, cancellationToken);
        }
    }
}
