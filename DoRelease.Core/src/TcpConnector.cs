using System.Net;
using System.Net.Sockets;

namespace DoRelease.Core;

/// <summary>
/// Connects a TCP socket to the first endpoint that accepts within an attempt timeout.
///
/// A short per-attempt budget of its own is used because an unroutable host (a firewall black-holing
/// SYNs rather than refusing them) holds the SDK's plain <c>TcpClient</c> for the full 21s connect timeout
/// per address, exhausting the outer retry budget before a second address is ever tried. A firewall is the
/// common reason a DoH provider is unreachable while plain DNS still worked, so that failure has to cost
/// seconds rather than minutes.
/// </summary>
internal static class TcpConnector
{
    /// <summary>
    /// Long enough for a real server to answer a SYN across an ocean, short enough that failover stays quick.
    /// </summary>
    public static readonly TimeSpan DefaultAttemptTimeout = TimeSpan.FromSeconds(5);

    /// <summary>Returns the first connected socket, or throws the last attempt's fault (or OperationCanceledException).</summary>
    /// <param name="tried">Receives each address as it is dialled, including one whose IPv6 route has no egress and so connects to nothing.</param>
    public static async Task<Socket> ConnectAsync(
        IEnumerable<IPAddress> addresses, int port, TimeSpan attemptTimeout, ISet<IPAddress>? tried, CancellationToken cancellationToken)
    {
        // Holds the most recent failure so that, once every address has been tried, the caller
        // sees why the last one failed rather than the first.
        Exception? last = null;

        foreach (var address in addresses)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Recorded before dialling, so an address that hangs or fails still appears in the
            // set.
            tried?.Add(address);
            Socket? socket = null;

            try
            {
                socket = new Socket(address.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };

                // A connect that streams data can legitimately outlive the attempt budget; this attempt's
                // budget must not tear the socket down afterwards.
                using var attempt = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
                attempt.CancelAfter(attemptTimeout);
                // The registration disposes the socket when the attempt budget or the caller's
                // token fires, which aborts the pending connect with ObjectDisposedException;
                // leaving the using block unregisters it, so a connected socket outlives the
                // budget.
                using (attempt.Token.Register(static state => DisposeQuietly((Socket)state!), socket))
                    await socket.ConnectAsync(new IPEndPoint(address, port)).ConfigureAwait(false);

                return socket;
            }
            catch (Exception ex)
            {
                socket?.Dispose();
                // Caller cancellation wins over any per-address fault and stops the loop, since
                // the remaining addresses would be abandoned anyway.
                if (cancellationToken.IsCancellationRequested) throw new OperationCanceledException(cancellationToken);

                // Our own deadline firing is the same kind of failure a refused connection is, and the
                // caller reads SocketError to choose the next strategy; report it as such.
                last = ex is ObjectDisposedException ? new SocketException((int)SocketError.TimedOut) : ex;
            }

            socket = null;
        }

        // An empty address list never enters the loop, so it is reported as HostNotFound rather
        // than a null throw.
        throw last ?? new SocketException((int)SocketError.HostNotFound);
    }

    internal static void DisposeQuietly(Socket socket)
    {
        // Used from a cancellation callback, where an exception would surface on the thread that
        // cancelled the token.
        try { socket.Dispose(); } catch (Exception) { }
    }
}
