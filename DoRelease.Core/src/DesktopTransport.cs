namespace DoRelease.Core;

/// <summary>The desktop's HTTP stack: connections through <see cref="DnsFallback"/>, and one replay of a request whose TLS authentication failed.</summary>
public static class DesktopTransport
{
    /// <summary>Connects <paramref name="handler"/> through <see cref="DnsFallback.Shared"/>; the returned handler owns it.</summary>
    public static HttpMessageHandler WithDnsFallback(SocketsHttpHandler handler) => WithDnsFallback(handler, DnsFallback.Shared);

    internal static HttpMessageHandler WithDnsFallback(SocketsHttpHandler handler, DnsFallback fallback)
    {
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        handler.ConnectCallback = async (context, ct) =>
            new System.Net.Sockets.NetworkStream(
                await DnsConnector.ConnectAsync(fallback, context.DnsEndPoint.Host, context.DnsEndPoint.Port, ct).ConfigureAwait(false),
                ownsSocket: true);
        return new ReplayHandler(handler, fallback);
    }

    /// <summary>
    /// A certificate that fails for a system-resolved address may come from a captive portal or a
    /// VPN placeholder: the host is marked suspect and the request goes once more over DoH's answer.
    /// </summary>
    private sealed class ReplayHandler(HttpMessageHandler inner, DnsFallback fallback) : DelegatingHandler(inner)
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            try { return await base.SendAsync(request, cancellationToken).ConfigureAwait(false); }
            catch (HttpRequestException e) when (!cancellationToken.IsCancellationRequested && DnsReplay.HasAuthenticationFailure(e)
                && DnsReplay.ReplayHost(request) is string host)
            {
                fallback.MarkSuspect(host);
                return await base.SendAsync(DnsReplay.Clone(request), cancellationToken).ConfigureAwait(false);
            }
        }
    }
}
