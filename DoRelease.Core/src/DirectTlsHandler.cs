/*
 * Sends a single body-less HTTPS GET over its own HTTP/1.1 connection to addresses from the
 * resolver, and returns a response that reads its body from that connection. SendAsync checks the
 * request, builds the raw request head, resolves the IDN host, connects with the optional
 * certificate callback, writes the head and reads the response head. Build then wraps the body
 * stream and copies the headers. Cancellation passes through as OperationCanceledException, while
 * resolution, connection and header-read failures become HttpRequestException. Every request ends
 * with Connection: close, so no connection is reused.
 */
using System.Net;
using System.Security.Authentication;

namespace DoRelease.Core;

/// <summary>
/// HTTP/1.1-over-TLS <see cref="HttpMessageHandler"/> reaching the literal <see cref="DnsFallback"/> addresses.
/// Each send opens its own connection so responses never queue behind each other.
/// </summary>
public sealed class DirectTlsHandler : HttpMessageHandler
{
    /// <summary>
    /// Header names that Build puts on response.Content.Headers; every other response header goes
    /// to response.Headers.
    /// </summary>
    private static readonly HashSet<string> ContentHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Allow", "Content-Disposition", "Content-Encoding", "Content-Language", "Content-Location",
        "Content-MD5", "Content-Range", "Content-Type", "Expires", "Last-Modified",
    };

    /// <summary>
    /// Request headers never copied from the caller: BuildRequest writes Host and Connection
    /// itself, and the framing and upgrade headers are left out.
    /// </summary>
    private static readonly HashSet<string> OwnHeaders = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "Host", "Connection", "Content-Length", "Transfer-Encoding", "Proxy-Connection",
        "Upgrade", "Expect", "TE", "Trailer",
    };

    private readonly DnsFallback _resolver;
    private readonly System.Net.Security.RemoteCertificateValidationCallback _validation;

    /// <summary>Captures <paramref name="resolver"/>, which supplies the literal peer addresses.</summary>
    public DirectTlsHandler(DnsFallback resolver)
        : this(resolver, null)
    { }

    /// <summary>Internal test seam: a production TLS handshake cannot verify a self-signed local server.</summary>
    internal DirectTlsHandler(DnsFallback resolver, System.Net.Security.RemoteCertificateValidationCallback validation)
    {
        _resolver = resolver ?? throw new ArgumentNullException("resolver");
        _validation = validation;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        if (request == null) throw new ArgumentNullException("request");
        if (request.Method != HttpMethod.Get || request.Content != null) throw new NotSupportedException("DirectTlsHandler sends GET requests without a body only.");
        var uri = request.RequestUri;
        if (uri == null || !uri.IsAbsoluteUri || uri.Scheme != Uri.UriSchemeHttps) throw new NotSupportedException("DirectTlsHandler needs an absolute https URI.");
        cancellationToken.ThrowIfCancellationRequested();

        var requestHead = BuildRequest(request, uri);
        // IdnHost is the ASCII form of the host name; the same string goes to the resolver and to
        // ConnectAsync.
        var host = uri.IdnHost;
        ResolvedAddresses resolved;
        try { resolved = await _resolver.ResolveAsync(host, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (Exception e) { throw new HttpRequestException("Name resolution failed.", e); }

        Http1Connection connection;
        try { connection = await Http1Connection.ConnectAsync(resolved.Addresses, uri.Port, host, _validation, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) { throw; }
        catch (AuthenticationException e) { throw new HttpRequestException("TLS handshake failed.", e); }
        catch (Exception e) { throw new HttpRequestException("Connection failed.", e); }

        // Stays false until Build succeeds, so the finally disposes the connection on every
        // failure; once the response exists, the connection is left open for its body.
        bool handedOff = false;
        try
        {
            Http1Head responseHead;
            using (connection.Register(cancellationToken))
            {
                // The cancellation filter is tested first, so any failure that arrives after the
                // token fired is reported as cancellation rather than as a lost connection.
                try
                {
                    await connection.WriteAsync(requestHead, cancellationToken).ConfigureAwait(false);
                    responseHead = await connection.ReadHeadAsync(cancellationToken).ConfigureAwait(false);
                }
                catch (Exception e) when (cancellationToken.IsCancellationRequested)
                {
                    throw new OperationCanceledException("Request cancelled.", e, cancellationToken);
                }
                catch (Exception e) when (e is IOException || e is System.Net.Sockets.SocketException || e is ObjectDisposedException)
                {
                    // A non-IO exception is wrapped in an IOException, so the inner exception is
                    // always an IOException.
                    throw new HttpRequestException("Connection lost before the response headers.", (e as IOException) ?? new IOException(e.Message, e));
                }
            }
            // An IOException from Build leaves through the outer catch as an "Invalid response"
            // HttpRequestException.
            var response = Build(request, responseHead, connection);
            handedOff = true;
            return response;
        }
        catch (IOException e) { throw new HttpRequestException("Invalid response.", e); }
        finally { if (!handedOff) connection.Dispose(); }
    }

    private static byte[] BuildRequest(HttpRequestMessage request, Uri uri)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("GET ").Append(uri.PathAndQuery).Append(" HTTP/1.1\r\n");
        builder.Append("Host: ").Append(uri.Authority).Append("\r\n");
        foreach (var pair in request.Headers)
        {
            if (OwnHeaders.Contains(pair.Key)) continue;
            var value = string.Join(", ", pair.Value);
            // A CR or LF in a value, or a colon, space or line break in a name, would break the
            // line structure of the raw head, so such headers are refused.
            if (pair.Key.IndexOfAny(new[] { '\r', '\n', ':', ' ' }) >= 0 || value.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0)
                throw new ArgumentException("Request header contains forbidden characters.");
            builder.Append(pair.Key).Append(": ").Append(value).Append("\r\n");
        }
        // Connection: close asks the server to end the connection after one response, which fits
        // one connection per send.
        builder.Append("Connection: close\r\n\r\n");
        // Encoding.ASCII turns any non-ASCII character into '?'.
        return System.Text.Encoding.ASCII.GetBytes(builder.ToString());
    }

    private static HttpResponseMessage Build(HttpRequestMessage request, Http1Head head, Http1Connection connection)
    {
        var body = connection.OpenBody(head, forHead: false);
        // Content-Length is only used when there is no Transfer-Encoding and the status is not 204
        // or 304, since those carry no body.
        long? length = head.First("Transfer-Encoding") == null && head.Status != 204 && head.Status != 304
            ? Http1Connection.ParseContentLength(head) : null;

        var response = new HttpResponseMessage((HttpStatusCode)head.Status)
        {
            Version = System.Net.HttpVersion.Version11,
            RequestMessage = request,
            Content = new StreamContent(body),
        };
        // If copying the headers throws, the response and its body content are disposed before the
        // exception is rethrown.
        try
        {
            // A reason phrase that is empty or has non-printable characters is not set.
            if (head.Reason.Length > 0 && IsPrintable(head.Reason)) response.ReasonPhrase = head.Reason;
            foreach (var pair in head.Headers)
            {
                // Both framing headers are dropped; the body length comes only from the parsed
                // length set below.
                if (string.Equals(pair.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
                if (string.Equals(pair.Key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)) continue;
                if (ContentHeaders.Contains(pair.Key)) response.Content.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
                else response.Headers.TryAddWithoutValidation(pair.Key, pair.Value);
            }
            if (length != null) response.Content.Headers.ContentLength = length.Value;
            return response;
        }
        catch { response.Dispose(); throw; }
    }

    private static bool IsPrintable(string text)
    {
        foreach (char c in text)
        {
            if (c < 0x20 || c > 0x7E) return false;
        }
        return true;
    }
}
