/*
 * Fetches byte ranges and small metadata documents from one https content root, and turns every
 * failure into a ContentTransferException with a kind. Both public reads build their request
 * through Request, which validates the path. They send it through SendAsync, which maps exceptions
 * and non-2xx statuses and records response headers as diagnostics. Bodies are read through
 * ReadBody, which adds a per-read silence timeout on top of the caller's token. A range comes back
 * as a RangeResponse that owns the HTTP response until it is disposed, while metadata is buffered
 * in full and returned as bytes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using DoRelease.Core;

namespace DoRelease.Http;

/// <summary>
/// <see cref="IContentTransport"/> for one https content root over a handed-in handler: byte ranges
/// that must come back exactly as asked, and bounded metadata reads. Every failure is a
/// <see cref="ContentTransferException"/> whose kind tells the pool what to do next.
/// </summary>
public sealed class HttpContentTransport : IContentTransport
{
    private readonly Uri _root;
    private readonly HttpClient _client;
    private readonly TimeSpan _idle;

    /// <summary>
    /// Serves paths under <paramref name="root"/>; the transport owns <paramref name="handler"/>. A body
    /// that sends no byte for <paramref name="idleTimeout"/> (30 s by default) fails as Timeout.
    /// </summary>
    public HttpContentTransport(Uri root, HttpMessageHandler handler, TimeSpan? idleTimeout = null)
    {
        // The idle timeout applies to each read separately, so a slow but steady body never trips
        // it.
        _idle = idleTimeout ?? TimeSpan.FromSeconds(30);
        _root = root ?? throw new ArgumentNullException(nameof(root));
        if (handler == null) throw new ArgumentNullException(nameof(handler));
        // The timeout covers the wait for the response head; bodies are read by the caller.
        _client = new HttpClient(handler, disposeHandler: true) { Timeout = TimeSpan.FromSeconds(30) };
    }

    public string Name => _root.Host;

    public async Task<ContentResponse> GetRangeAsync(string path, long offset, long length, long totalLength, CancellationToken cancellationToken)
    {
        // The last test is written as offset > totalLength - length so that offset + length cannot
        // overflow. With a total of 100 and offset 90, length 10 passes and length 11 throws.
        if (totalLength <= 0 || offset < 0 || length <= 0 || offset > totalLength - length) throw new ArgumentOutOfRangeException(nameof(length));
        using var request = Request(path, fresh: false);
        // Range ends are inclusive, so offset 90 with length 10 asks for bytes=90-99.
        request.Headers.Range = new RangeHeaderValue(offset, offset + length - 1);
        var (response, diagnostics) = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        try
        {
            // Only 206 is accepted, because a 200 would carry the whole file from its start
            // instead of the asked slice.
            if (response.StatusCode != HttpStatusCode.PartialContent)
                throw new ContentTransferException(TransferFailure.Protocol, "Host ignored the byte range.", null, diagnostics);
            var range = response.Content.Headers.ContentRange;
            // The Content-Range must echo the exact slice and the full length expected, so a host
            // holding a file of another size is caught before any byte is used.
            if (range == null || range.From != offset || range.To != offset + length - 1 || range.Length != totalLength)
                throw new ContentTransferException(TransferFailure.Protocol, "Host answered another range or archive length.", null, diagnostics);
            var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            // From here the RangeResponse owns the response and its stream; only failures before
            // this point dispose the response here.
            return new RangeResponse(response, stream, length, _idle, diagnostics, cancellationToken);
        }
        catch
        {
            response.Dispose();
            throw;
        }
    }

    public async Task<ContentMetadata> GetMetadataAsync(string path, int maxBytes, bool fresh, CancellationToken cancellationToken, IProgress<MetadataProgress>? progress = null)
    {
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maxBytes));
        using var request = Request(path, fresh);
        var (response, diagnostics) = await SendAsync(request, cancellationToken).ConfigureAwait(false);
        using (response)
        {
            if (response.StatusCode != HttpStatusCode.OK)
                throw new ContentTransferException(TransferFailure.Protocol, "Host answered HTTP " + (int)response.StatusCode + ".", null, diagnostics);
            long? declared = response.Content.Headers.ContentLength;
            // A missing Content-Length compares as false here, leaving the budget to the loop
            // below.
            if (declared > maxBytes) throw new ContentTransferException(TransferFailure.Protocol, "Document exceeds its size budget.", null, diagnostics);
            // The progress total is the declared length, or the budget when the host declares
            // none.
            long total = declared ?? maxBytes;
            using var body = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[16 * 1024];
            progress?.Report(new MetadataProgress(0, total));
            while (true)
            {
                int read = await ReadBody(body, chunk, _idle, diagnostics, cancellationToken).ConfigureAwait(false);
                if (read == 0) break;
                // The budget is checked before each append, so a body longer than maxBytes stops
                // there whether or not a length was declared.
                if (buffer.Length + read > maxBytes) throw new ContentTransferException(TransferFailure.Protocol, "Document exceeds its size budget.", null, diagnostics);
                buffer.Write(chunk, 0, read);
                progress?.Report(new MetadataProgress(buffer.Length, total));
            }
            // Any mismatch with a declared length is rejected; a body without one is taken as it
            // ends.
            if (declared != null && buffer.Length != declared)
                throw new ContentTransferException(TransferFailure.Protocol, "Document shorter than announced.", null, diagnostics);
            return new ContentMetadata(buffer.ToArray(), diagnostics);
        }
    }

    private HttpRequestMessage Request(string path, bool fresh)
    {
        // Validation rejects empty, '.' and '..' segments, backslashes, colons and control
        // characters before the path is resolved against the root.
        TransferPaths.Validate(path);
        var request = new HttpRequestMessage(HttpMethod.Get, new Uri(_root, path));
        // A fresh read must not be answered from a cache between here and the origin.
        if (fresh) request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        return request;
    }

    /// <summary>Sends and maps the status: 2xx passes, 404/410 are NotFound, the rest Server (with any Retry-After).</summary>
    private async Task<(HttpResponseMessage, ResponseDiagnostics)> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var started = Stopwatch.GetTimestamp();
        // The caller's own cancellation is rethrown unchanged. Any other TaskCanceledException is
        // the client's head timeout and becomes Timeout, and connection errors are classified by
        // Kind.
        HttpResponseMessage response;
        // ResponseHeadersRead returns once the head arrives, so the client's 30 s timeout covers
        // only the head; the body is read later under the idle timeout.
        try { response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false); }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested) { throw; }
        catch (TaskCanceledException e) { throw new ContentTransferException(TransferFailure.Timeout, "Host did not answer in time.", e, ResponseDiagnostics.Local); }
        catch (HttpRequestException e) { throw new ContentTransferException(Kind(e), "Host could not be reached.", e, ResponseDiagnostics.Local); }
        // Diagnostics are built before the status check, so failing answers also carry their
        // status, elapsed time and edge headers.
        var diagnostics = new ResponseDiagnostics((int)response.StatusCode, Stopwatch.GetElapsedTime(started),
            ResponseDiagnostics.ColoFromRay(Header(response, "CF-RAY")), Header(response, "CF-Cache-Status"), Header(response, "Server"));
        int status = (int)response.StatusCode;
        if (status is >= 200 and < 300) return (response, diagnostics);
        // Retry-After is read before the response is disposed, and only the Server kind carries
        // it.
        TimeSpan? retryAfter = RetryAfter(response);
        response.Dispose();
        if (status is 404 or 410) throw new ContentTransferException(TransferFailure.NotFound, "Content not found on this source.", null, diagnostics);
        throw new ContentTransferException(TransferFailure.Server, "Host answered HTTP " + status + ".", null, diagnostics, retryAfter);
    }

    /// <summary>
    /// Walks the exceptions from the outside in: a socket timeout or TimeoutException gives
    /// Timeout, and any other socket error or TLS authentication failure gives Connect. With
    /// neither, an ended or invalid response gives Protocol and anything else gives Connect.
    /// </summary>
    private static TransferFailure Kind(HttpRequestException e)
    {
        for (Exception? cursor = e; cursor != null; cursor = cursor.InnerException)
        {
            if (cursor is SocketException { SocketErrorCode: SocketError.TimedOut } or TimeoutException) return TransferFailure.Timeout;
            if (cursor is SocketException or System.Security.Authentication.AuthenticationException) return TransferFailure.Connect;
        }
        return e.HttpRequestError == HttpRequestError.ResponseEnded || e.HttpRequestError == HttpRequestError.InvalidResponse
            ? TransferFailure.Protocol : TransferFailure.Connect;
    }

    private static TimeSpan? RetryAfter(HttpResponseMessage response)
    {
        var header = response.Headers.RetryAfter;
        if (header?.Delta is TimeSpan delta) return delta;
        // An HTTP-date becomes the span from now, which is negative when the date has already
        // passed.
        if (header?.Date is DateTimeOffset date) return date - DateTimeOffset.UtcNow;
        return null;
    }

    /// <summary>
    /// Only the first value of a repeated header is kept.
    /// </summary>
    private static string? Header(HttpResponseMessage response, string name) =>
        response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() : null;

    /// <summary>One read of a body; a host that stays silent for <paramref name="idle"/> is a Timeout, so the pool can move on.</summary>
    private static async ValueTask<int> ReadBody(Stream body, Memory<byte> buffer, TimeSpan idle, ResponseDiagnostics diagnostics, CancellationToken cancellationToken)
    {
        // A new linked source for each read restarts the silence timer, so idle bounds the gap
        // between reads, not the whole body.
        using var silent = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        silent.CancelAfter(idle);
        // If the silence timer fired while the caller did not cancel, the read becomes Timeout. IO
        // and HTTP errors become Connect, and the caller's cancellation passes through unchanged.
        try { return await body.ReadAsync(buffer, silent.Token).ConfigureAwait(false); }
        catch (Exception e) when (!cancellationToken.IsCancellationRequested && silent.IsCancellationRequested)
        {
            throw new ContentTransferException(TransferFailure.Timeout, "The connection went silent.", e, diagnostics);
        }
        catch (Exception e) when (e is IOException or HttpRequestException && !cancellationToken.IsCancellationRequested)
        {
            throw new ContentTransferException(TransferFailure.Connect, "Connection lost in the body.", e, diagnostics);
        }
    }

    public void Dispose() => _client.Dispose();

    /// <summary>
    /// Wraps a 206 body and hands out exactly the announced length, no more and no less.
    /// </summary>
    private sealed class RangeResponse : ContentResponse
    {
        private readonly HttpResponseMessage _response;
        private readonly Stream _body;
        /// <summary>
        /// This is the token of the GetRangeAsync call, and every later read honours it.
        /// </summary>
        private readonly CancellationToken _token;
        private readonly TimeSpan _idle;
        private long _remaining;

        public RangeResponse(HttpResponseMessage response, Stream body, long length, TimeSpan idle, ResponseDiagnostics diagnostics, CancellationToken token)
            : base(diagnostics)
        {
            _response = response;
            _body = body;
            _remaining = length;
            _idle = idle;
            _token = token;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer)
        {
            if (_remaining == 0 || buffer.IsEmpty) return 0;
            // Reads are capped at what remains, so with 10 bytes left a 16 KiB buffer gets at most
            // 10, and nothing past the range is consumed.
            if (buffer.Length > _remaining) buffer = buffer.Slice(0, (int)_remaining);
            int read = await ReadBody(_body, buffer, _idle, Diagnostics, _token).ConfigureAwait(false);
            // A body that ends inside the range is a host that did not send what it announced.
            if (read == 0) throw new ContentTransferException(TransferFailure.Protocol, "Range body ended early.", null, Diagnostics);
            _remaining -= read;
            return read;
        }

        public override void Dispose()
        {
            // The body stream is disposed before the response that produced it.
            _body.Dispose();
            _response.Dispose();
        }
    }
}
