/*
 * Serves archive ranges and metadata documents from files under a root directory, with the same
 * failure classes as a network source. Missing files and folders become NotFound, open and read
 * errors become Io, and a size mismatch becomes Protocol, each with Local diagnostics.
 * GetRangeAsync opens the file, checks its length against the expected archive, seeks to the
 * offset and hands the open stream to FileRangeResponse, which limits reads to the range.
 * GetMetadataAsync reads the whole file when it fits within maxBytes and reports progress as it
 * goes.
 */
namespace DoRelease.Core;

/// <summary>Reads from a verification fixture directory with the same range/metadata semantics as the wire transports.</summary>
public sealed class DirectoryContentTransport : IContentTransport, IDisposable
{
    private readonly string _root;

    /// <summary>Serves <paramref name="root"/>, resolving relative paths with <see cref="Path.GetFullPath(string)"/>.</summary>
    public DirectoryContentTransport(string root)
    {
        if (root == null) throw new ArgumentNullException("root");
        _root = Path.GetFullPath(root);
    }

    public string Name { get { return "local"; } }

    public Task<ContentResponse> GetRangeAsync(string path, long offset, long length, long totalLength, CancellationToken cancellationToken)
    {
        var file = Resolve(path);
        // The range must fit inside the archive; comparing against totalLength - length avoids
        // overflow in offset + length. Example: totalLength 100, offset 90, length 20 gives 90 >
        // 80, so it throws.
        if (totalLength <= 0 || offset < 0 || length <= 0 || offset > totalLength - length) throw new ArgumentOutOfRangeException("length");
        cancellationToken.ThrowIfCancellationRequested();
        var stream = Open(file);
        // From here the stream belongs to this method until the response takes it, so any throw
        // disposes it.
        try
        {
            // A file whose length differs from the expected archive is a Protocol failure
            // rather than read.
            if (stream.Length != totalLength) throw new ContentTransferException(TransferFailure.Protocol, "Archive length differs on this source.", null, ResponseDiagnostics.Local);
            stream.Position = offset;
            // The response keeps the token and passes it to every read.
            return Task.FromResult<ContentResponse>(new FileRangeResponse(stream, length, cancellationToken));
        }
        catch { stream.Dispose(); throw; }
    }

    public async Task<ContentMetadata> GetMetadataAsync(string path, int maxBytes, bool fresh, CancellationToken cancellationToken, IProgress<MetadataProgress> progress = null)
    {
        var file = Resolve(path);
        if (maxBytes <= 0) throw new ArgumentOutOfRangeException("maxBytes");
        cancellationToken.ThrowIfCancellationRequested();
        using (var stream = Open(file))
        {
            // The size is checked before allocating, so the array never exceeds maxBytes and the
            // int cast cannot overflow.
            if (stream.Length > maxBytes) throw new ContentTransferException(TransferFailure.Protocol, "Document exceeds its size budget.", null, ResponseDiagnostics.Local);
            var bytes = new byte[(int)stream.Length]; // bounded above by maxBytes by the check above.
            int filled = 0;
            // An empty file reports 0 of 0 and returns an empty array without reading.
            progress?.Report(new MetadataProgress(0, bytes.Length));
            while (filled < bytes.Length)
            {
                int read;
                try { read = await stream.ReadAsync(bytes.AsMemory(filled), cancellationToken).ConfigureAwait(false); }
                catch (IOException e) { throw new ContentTransferException(TransferFailure.Io, "Local document read failed.", e, ResponseDiagnostics.Local); }
                // A zero read before the buffer is full means the file shrank after its length was
                // taken.
                if (read <= 0) throw new ContentTransferException(TransferFailure.Io, "Local document truncated.", null, ResponseDiagnostics.Local);
                filled += read;
                progress?.Report(new MetadataProgress(filled, bytes.Length));
            }
            return new ContentMetadata(bytes, ResponseDiagnostics.Local);
        }
    }

    private string Resolve(string path)
    {
        TransferPaths.Validate(path);
        // Forward slashes in the validated path become the platform separator before the path is
        // joined with the root.
        return Path.Combine(_root, path.Replace('/', Path.DirectorySeparatorChar));
    }

    private static FileStream Open(string file)
    {
        // Buffer size 1 turns off FileStream's own buffer. The NotFound catches come before the
        // IOException catch because both exception types derive from IOException.
        try { return new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read, 1, FileOptions.SequentialScan | FileOptions.Asynchronous); }
        catch (FileNotFoundException e) { throw new ContentTransferException(TransferFailure.NotFound, "Content not found on this source.", e, ResponseDiagnostics.Local); }
        catch (DirectoryNotFoundException e) { throw new ContentTransferException(TransferFailure.NotFound, "Content not found on this source.", e, ResponseDiagnostics.Local); }
        catch (IOException e) { throw new ContentTransferException(TransferFailure.Io, "Local content could not be opened.", e, ResponseDiagnostics.Local); }
        catch (UnauthorizedAccessException e) { throw new ContentTransferException(TransferFailure.Io, "Local content could not be opened.", e, ResponseDiagnostics.Local); }
    }

    /// <summary>
    /// The transport holds no handles; each response owns and disposes its own stream.
    /// </summary>
    public void Dispose() { }

    private sealed class FileRangeResponse : ContentResponse
    {
        private readonly FileStream _stream;
        private readonly CancellationToken _token;
        /// <summary>
        /// Bytes of the range not yet returned; this reaches zero exactly at the range end.
        /// </summary>
        private long _remaining;

        public FileRangeResponse(FileStream stream, long length, CancellationToken token)
            : base(ResponseDiagnostics.Local)
        {
            _stream = stream;
            _remaining = length;
            _token = token;
        }

        public override ValueTask<int> ReadAsync(Memory<byte> buffer)
        {
            // Zero is returned only at the range end or for an empty buffer. The buffer is cut to
            // the remaining bytes, e.g. with 10 left and 4096 requested, at most 10 are read.
            if (_remaining == 0 || buffer.IsEmpty) return new ValueTask<int>(0);
            if (buffer.Length > _remaining) buffer = buffer.Slice(0, (int)_remaining);
            ValueTask<int> pending;
            // This catch covers only a throw when the read starts; a read that completes with a
            // fault goes to ReadSlowAsync, which catches it on await.
            try { pending = _stream.ReadAsync(buffer, _token); }
            catch (IOException e) { throw ReadFailed(e); }
            // A read that has already finished successfully is returned directly, without an async
            // state machine.
            if (!pending.IsCompletedSuccessfully) return ReadSlowAsync(pending);
            return new ValueTask<int>(Advance(pending.Result));
        }

        private async ValueTask<int> ReadSlowAsync(ValueTask<int> pending)
        {
            int read;
            try { read = await pending.ConfigureAwait(false); }
            catch (IOException e) { throw ReadFailed(e); }
            return Advance(read);
        }

        private int Advance(int read)
        {
            // The file ending inside the range is an error, so callers never see 0 before the
            // range is done.
            if (read <= 0) throw new ContentTransferException(TransferFailure.Io, "Local archive ended before the requested range.", null, Diagnostics);
            _remaining -= read;
            return read;
        }

        private ContentTransferException ReadFailed(IOException e)
        {
            return new ContentTransferException(TransferFailure.Io, "Local archive read failed.", e, Diagnostics);
        }

        public override void Dispose() { _stream.Dispose(); }
    }
}
