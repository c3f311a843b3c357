/*
 * Carries out one HTTP/1.1 request and response over TLS on a socket of its own, without
 * HttpClient. ConnectAsync dials the addresses and authenticates the server. The caller then
 * writes the request bytes with WriteAsync, reads the head with ReadHeadAsync and reads the body
 * from the stream that OpenBody returns. The head reader and the body share one 16 KiB buffer
 * whose unread window runs from _start to _end, so bytes that arrived with the head become the
 * body's first bytes. The body stream owns the connection, and Register lets a cancellation
 * dispose it to end a blocked read or write.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace DoRelease.Core;

/// <summary>The status line and headers of an HTTP/1.1 response.</summary>
internal sealed class Http1Head
{
    public Http1Head(int status, string reason, IReadOnlyList<KeyValuePair<string, string>> headers)
    {
        Status = status;
        Reason = reason;
        Headers = headers;
    }

    public int Status { get; }
    public string Reason { get; }

    /// <summary>Headers in the order received.</summary>
    public IReadOnlyList<KeyValuePair<string, string>> Headers { get; }

    /// <summary>The first value of a header, or null.</summary>
    public string? First(string name)
    {
        // Names match case-insensitively, and the first header in received order wins.
        foreach (var pair in Headers)
            if (string.Equals(pair.Key, name, StringComparison.OrdinalIgnoreCase)) return pair.Value;
        return null;
    }
}

/// <summary>One HTTP/1.1 exchange over TLS on a socket of its own (Connection: close).</summary>
internal sealed class Http1Connection : IDisposable
{
    private readonly SslStream _ssl;
    /// <summary>
    /// Holds bytes read from TLS but not yet consumed; the head parser, the chunk-line reader and
    /// the body all take from the window _start.._end.
    /// </summary>
    private readonly byte[] _buffer = new byte[16 * 1024];
    private int _start, _end;

    private Http1Connection(SslStream ssl) => _ssl = ssl;

    /// <summary>Dials the first address that accepts, then authenticates the server as <paramref name="host"/>.</summary>
    public static async Task<Http1Connection> ConnectAsync(IEnumerable<IPAddress> addresses, int port, string host,
        RemoteCertificateValidationCallback? validation, CancellationToken cancellationToken)
    {
        Socket socket = await TcpConnector.ConnectAsync(addresses, port, TcpConnector.DefaultAttemptTimeout, null, cancellationToken).ConfigureAwait(false);
        // The SslStream owns the NetworkStream, which owns the socket, so disposing ssl closes the
        // socket; a failed authentication does this below before rethrowing.
        var ssl = new SslStream(new NetworkStream(socket, ownsSocket: true), false);
        try
        {
            // TargetHost is the name sent for SNI and checked against the certificate; a null
            // callback keeps the default validation.
            var options = new SslClientAuthenticationOptions { TargetHost = host, RemoteCertificateValidationCallback = validation };
            await ssl.AuthenticateAsClientAsync(options, cancellationToken).ConfigureAwait(false);
            return new Http1Connection(ssl);
        }
        catch
        {
            ssl.Dispose();
            throw;
        }
    }

    /// <summary>Cancellation disposes the connection, which ends any blocked read or write.</summary>
    public CancellationTokenRegistration Register(CancellationToken cancellationToken) =>
        cancellationToken.Register(static state => ((Http1Connection)state!).Dispose(), this);

    public Task WriteAsync(byte[] bytes, CancellationToken cancellationToken) =>
        _ssl.WriteAsync(bytes, cancellationToken).AsTask();

    /// <summary>Reads up to the blank line that ends the head; what follows stays buffered for the body.</summary>
    public async Task<Http1Head> ReadHeadAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            // Searches only the unread window. On a match, the head text ends before the blank
            // line and _start moves past its four bytes, leaving any body bytes buffered.
            int end = _buffer.AsSpan(_start, _end - _start).IndexOf("\r\n\r\n"u8);
            if (end >= 0)
            {
                string text = Encoding.Latin1.GetString(_buffer, _start, end);
                _start += end + 4;
                return Parse(text);
            }
            // The head must fit the buffer.
            if (_end - _start == _buffer.Length) throw new IOException("Response head too large.");
            // A FillAsync result of 0 means the peer closed the stream.
            if (await FillAsync(cancellationToken).ConfigureAwait(false) == 0)
                throw new IOException("Connection closed before the response head ended.");
        }
    }

    private static Http1Head Parse(string text)
    {
        string[] lines = text.Split("\r\n");
        // Splitting into at most three parts keeps a reason with spaces whole: "HTTP/1.1 206
        // Partial Content" gives HTTP/1.1, 206 and Partial Content.
        string[] status = lines[0].Split(' ', 3);
        // The code must be exactly three digits, and NumberStyles.None rejects signs and spaces.
        if (status.Length < 2 || !status[0].StartsWith("HTTP/1.", StringComparison.Ordinal) || status[1].Length != 3
            || !int.TryParse(status[1], System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int code))
            throw new IOException("Invalid HTTP status line.");
        var headers = new List<KeyValuePair<string, string>>(lines.Length - 1);
        for (int i = 1; i < lines.Length; i++)
        {
            // The line is split at its first colon, so a value may itself hold colons; a line that
            // starts with a colon or has none is rejected.
            int colon = lines[i].IndexOf(':');
            if (colon <= 0) throw new IOException("Invalid HTTP header line.");
            headers.Add(new(lines[i].Substring(0, colon).Trim(), lines[i].Substring(colon + 1).Trim()));
        }
        return new Http1Head(code, status.Length > 2 ? status[2] : "", headers);
    }

    /// <summary>The body of <paramref name="head"/>: chunked, Content-Length, or up to the end of the connection. The stream owns the connection.</summary>
    public Stream OpenBody(Http1Head head, bool forHead)
    {
        // HEAD, 1xx, 204 and 304 responses get an empty stream that still owns the connection.
        if (forHead || head.Status is 204 or 304 || head.Status < 200) return new Body(this, 0, false);
        string? encoding = head.First("Transfer-Encoding");
        if (encoding != null)
        {
            // Transfer-Encoding takes precedence over Content-Length, and any value other than
            // plain chunked, such as "gzip, chunked", is refused.
            if (!string.Equals(encoding, "chunked", StringComparison.OrdinalIgnoreCase)) throw new IOException("Unsupported transfer encoding.");
            return new Body(this, 0, true);
        }
        // With no Content-Length, -1 makes the body run until the connection closes.
        return new Body(this, ParseContentLength(head) ?? -1, false);
    }

    /// <summary>The Content-Length value; null when absent; an invalid or conflicting value is an <see cref="IOException"/>.</summary>
    public static long? ParseContentLength(Http1Head head)
    {
        long? length = null;
        foreach (var pair in head.Headers)
        {
            if (!string.Equals(pair.Key, "Content-Length", StringComparison.OrdinalIgnoreCase)) continue;
            // Repeated values are accepted only when they are equal: 10 and 10 give 10, while 10
            // and 11 throw.
            if (!long.TryParse(pair.Value, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out long value)
                || length != null && length != value)
                throw new IOException("Invalid Content-Length.");
            length = value;
        }
        return length;
    }

    private async ValueTask<int> FillAsync(CancellationToken cancellationToken)
    {
        // Compacting moves the unread bytes to the front, so all free space is at the end.
        if (_start > 0)
        {
            Buffer.BlockCopy(_buffer, _start, _buffer, 0, _end - _start);
            _end -= _start;
            _start = 0;
        }
        // A full buffer returns its byte count without reading, so callers never mistake it for
        // the end of the stream.
        if (_end == _buffer.Length) return _end;
        int read = await _ssl.ReadAsync(_buffer.AsMemory(_end), cancellationToken).ConfigureAwait(false);
        _end += read;
        return read;
    }

    private async ValueTask<int> ReadRawAsync(Memory<byte> destination, CancellationToken cancellationToken)
    {
        // Buffered bytes are served first, and the socket is read only when the window is empty; 0
        // means the peer closed.
        if (_start == _end && await FillAsync(cancellationToken).ConfigureAwait(false) == 0) return 0;
        int count = Math.Min(destination.Length, _end - _start);
        _buffer.AsMemory(_start, count).CopyTo(destination);
        _start += count;
        return count;
    }

    private async Task<string> ReadLineAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            int end = _buffer.AsSpan(_start, _end - _start).IndexOf("\r\n"u8);
            if (end >= 0)
            {
                string line = Encoding.ASCII.GetString(_buffer, _start, end);
                _start += end + 2;
                return line;
            }
            // A chunk-size or trailer line must end within 4096 bytes.
            if (_end - _start >= 4096) throw new IOException("Chunk line too long.");
            if (await FillAsync(cancellationToken).ConfigureAwait(false) == 0) throw new IOException("Connection closed inside a chunked body.");
        }
    }

    public void Dispose() => _ssl.Dispose();

    private sealed class Body : Stream
    {
        private readonly Http1Connection _connection;
        private readonly bool _chunked;
        // Bytes left in the body or current chunk; -1 reads to the end of the connection.
        private long _remaining;
        private bool _done;

        public Body(Http1Connection connection, long remaining, bool chunked)
        {
            _connection = connection;
            _remaining = remaining;
            _chunked = chunked;
            // A plain body of length zero starts done. A chunked body starts at 0, so its first
            // read fetches a chunk header.
            _done = remaining == 0 && !chunked;
        }

        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            if (_done || buffer.IsEmpty) return 0;
            // A drained chunk means the next size line comes next; a size of 0 marks the last
            // chunk and ends the body.
            if (_chunked && _remaining == 0)
            {
                _remaining = await NextChunkAsync(cancellationToken).ConfigureAwait(false);
                if (_remaining == 0) { _done = true; return 0; }
            }
            // A known count caps the read, while -1 lets any buffer size through.
            if (_remaining > 0 && buffer.Length > _remaining) buffer = buffer.Slice(0, (int)_remaining);
            int read = await _connection.ReadRawAsync(buffer, cancellationToken).ConfigureAwait(false);
            if (read == 0)
            {
                // The connection ending before the counted bytes arrive is an error; with -1 it is
                // the normal end of the body.
                if (_remaining > 0) throw new IOException("Connection closed before the body ended.");
                _done = true;
                return 0;
            }
            if (_remaining > 0)
            {
                _remaining -= read;
                // Each chunk's data is followed by CRLF, which is read here as an empty line once
                // the chunk is drained.
                if (_remaining == 0 && _chunked && await _connection.ReadLineAsync(cancellationToken).ConfigureAwait(false) != "")
                    throw new IOException("Chunk not followed by CRLF.");
                if (_remaining == 0 && !_chunked) _done = true;
            }
            return read;
        }

        private async Task<long> NextChunkAsync(CancellationToken cancellationToken)
        {
            // Chunk extensions after ';' are dropped and the size is read as hex, so "1a;x=y"
            // gives 26.
            string line = (await _connection.ReadLineAsync(cancellationToken).ConfigureAwait(false)).Split(';')[0].Trim();
            if (!long.TryParse(line, System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out long size) || size < 0)
                throw new IOException("Invalid chunk size.");
            // After the last chunk, trailer lines are skipped up to the blank line that ends the
            // body.
            if (size == 0)
                while (await _connection.ReadLineAsync(cancellationToken).ConfigureAwait(false) != "") { } // trailers
            return size;
        }

        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) =>
            ReadAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();

        public override int Read(byte[] buffer, int offset, int count) =>
            ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        protected override void Dispose(bool disposing)
        {
            // Disposing the body closes the connection, since each connection carries a single
            // exchange.
            if (disposing) _connection.Dispose();
            base.Dispose(disposing);
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
