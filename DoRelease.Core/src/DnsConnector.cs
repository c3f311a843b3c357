/*
 * Resolves a host through DnsFallback and opens a TCP socket to one of its addresses. When the
 * connection to the system-resolved addresses of a host name fails, the host is marked suspect,
 * resolved again, and only addresses not yet tried are attempted.
 */
using System.Net;
using System.Net.Sockets;

namespace DoRelease.Core;

/// <summary>Address-rotating connection establishment shared by the direct and shared-handler paths.</summary>
public static class DnsConnector
{
    /// <summary>Resolves <paramref name="host"/> and connects, marking system-resolved addresses of a host name as suspect on connection failure.</summary>
    public static async Task<Socket> ConnectAsync(DnsFallback fallback, string host, int port, CancellationToken cancellationToken)
    {
        return await ConnectAsync(fallback, host, port, TcpConnector.DefaultAttemptTimeout, cancellationToken).ConfigureAwait(false);
    }

    internal static async Task<Socket> ConnectAsync(DnsFallback fallback, string host, int port, TimeSpan attemptTimeout, CancellationToken cancellationToken)
    {
        if (fallback == null) throw new ArgumentNullException("fallback");
        ResolvedAddresses resolved = await fallback.ResolveAsync(host, cancellationToken).ConfigureAwait(false);
        // Passed to the first attempt; the retry skips every address it holds.
        var tried = new HashSet<IPAddress>();
        // The retry is skipped on cancellation, for addresses from other resolver layers, and for
        // literal IPs, including bracketed IPv6.
        try { return await TcpConnector.ConnectAsync(resolved.Addresses, port, attemptTimeout, tried, cancellationToken).ConfigureAwait(false); }
        catch (Exception) when (!cancellationToken.IsCancellationRequested && resolved.Source == DnsSource.System && !IPAddress.TryParse(host.Trim('[', ']'), out _))
        {
            fallback.MarkSuspect(host);
            var retry = (await fallback.ResolveAsync(host, cancellationToken).ConfigureAwait(false)).Addresses.Where(a => !tried.Contains(a)).ToList();
            // With no new address, the original connection failure is rethrown.
            if (retry.Count == 0) throw;
            return await TcpConnector.ConnectAsync(retry, port, attemptTimeout, null, cancellationToken).ConfigureAwait(false);
        }
    }
}
