using System.Diagnostics;

namespace DoRelease.Core;

/// <summary>How ranges are downloaded: parallel requests, and attempts per range before giving up.</summary>
public sealed class RangeDownloaderOptions
{
    /// <summary>Ranges downloaded at once.</summary>
    public int Parallel { get; set; } = 4;

    /// <summary>Failed attempts of one range or document before the download fails.</summary>
    public int Attempts { get; set; } = 8;

    /// <summary>The desktop's settings: four ranges at once.</summary>
    public static RangeDownloaderOptions Desktop() => new() { Parallel = 4, Attempts = 8 };

    /// <summary>A phone's settings: two ranges at once.</summary>
    public static RangeDownloaderOptions Mobile() => new() { Parallel = 2, Attempts = 8 };
}

/// <summary>How blocks are merged into ranges: the largest gap read through, and the largest range.</summary>
public sealed class RangePlannerOptions
{
    public int MaxGapBytes { get; set; } = 64 * 1024;
    public int MaxRangeBytes { get; set; } = 8 * 1024 * 1024;
}

/// <summary>A block to fetch and how urgent it is (<see cref="FetchPriority"/>).</summary>
internal readonly record struct BlockNeed(int Block, int Priority);

/// <summary>Downloads manifest blocks by byte ranges from a <see cref="ContentSourcePool"/>, verifying each block's hash.</summary>
internal static class RangeDownloader
{
    private sealed record Range(int Archive, long Offset, long Length, (int Block, long At)[] Blocks);

    /// <summary>
    /// Fetches <paramref name="needs"/> (in priority order, then by archive offset) and hands each
    /// verified block to <paramref name="onBlock"/>, one call at a time.
    /// </summary>
    public static async Task FetchAsync(ContentSourcePool pool, ReleaseManifest manifest, IEnumerable<BlockNeed> needs,
        RangeDownloaderOptions download, RangePlannerOptions? planner, DownloadMeter meter, DownloadTelemetry? telemetry,
        Action<int, ReadOnlyMemory<byte>> onBlock, CancellationToken cancellationToken)
    {
        var queue = new Queue<Range>(Plan(manifest, needs, planner ?? new RangePlannerOptions()));
        var gate = new object();
        using var failed = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        async Task Worker()
        {
            while (true)
            {
                Range? range;
                lock (gate) range = queue.Count > 0 ? queue.Dequeue() : null;
                if (range == null) return;
                await FetchRangeAsync(pool, manifest, range, download, meter, telemetry,
                    (block, bytes) => { lock (gate) onBlock(block, bytes); }, failed.Token).ConfigureAwait(false);
            }
        }
        var workers = Enumerable.Range(0, Math.Max(1, download.Parallel)).Select(_ => Task.Run(async () =>
        {
            try { await Worker().ConfigureAwait(false); }
            catch { failed.Cancel(); throw; }
        })).ToArray();
        try { await Task.WhenAll(workers).ConfigureAwait(false); }
        catch
        {
            // The first real failure wins over the cancellations it caused in the other workers.
            var errors = workers.Where(w => w.IsFaulted).Select(w => w.Exception!.InnerException!).ToList();
            var first = errors.FirstOrDefault(e => e is not OperationCanceledException) ?? errors.FirstOrDefault();
            if (first != null && !cancellationToken.IsCancellationRequested) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(first);
            cancellationToken.ThrowIfCancellationRequested();
            throw;
        }
    }

    private static IEnumerable<Range> Plan(ReleaseManifest manifest, IEnumerable<BlockNeed> needs, RangePlannerOptions options)
    {
        var seen = new HashSet<int>();
        var ordered = needs.Where(n => seen.Add(n.Block)).OrderBy(n => n.Priority)
            .ThenBy(n => manifest.Blocks[n.Block].Archive).ThenBy(n => manifest.Blocks[n.Block].Offset).ToList();
        var current = new List<(int Block, long At)>();
        int priority = -1, archive = -1;
        long start = 0, end = 0;
        foreach (var need in ordered)
        {
            var block = manifest.Blocks[need.Block];
            bool joins = current.Count > 0 && need.Priority == priority && block.Archive == archive && block.Offset >= end
                && block.Offset - end <= options.MaxGapBytes && block.Offset + block.Length - start <= options.MaxRangeBytes;
            if (!joins && current.Count > 0)
            {
                yield return new Range(archive, start, end - start, current.ToArray());
                current.Clear();
            }
            if (current.Count == 0) { priority = need.Priority; archive = block.Archive; start = block.Offset; end = block.Offset; }
            current.Add((need.Block, block.Offset - start));
            end = Math.Max(end, block.Offset + block.Length);
        }
        if (current.Count > 0) yield return new Range(archive, start, end - start, current.ToArray());
    }

    /// <summary>One range, failing over between sources; a failed attempt goes on from the byte where it stopped.</summary>
    private static async Task FetchRangeAsync(ContentSourcePool pool, ReleaseManifest manifest, Range range,
        RangeDownloaderOptions options, DownloadMeter meter, DownloadTelemetry? telemetry,
        Action<int, ReadOnlyMemory<byte>> onBlock, CancellationToken cancellationToken)
    {
        var archive = manifest.Archives[range.Archive];
        var buffer = new byte[range.Length];
        long filled = 0;
        int next = 0, attempts = 0;
        ContentSource? avoid = null;
        while (next < range.Blocks.Length)
        {
            var pick = await pool.AcquireAsync(archive.Path, avoid, cancellationToken).ConfigureAwait(false);
            if (pick.Exhausted)
                throw pick.ExhaustedReason == TransferFailure.NotFound
                    ? new ContentMissingException(archive.Path)
                    : new DownloadFailedException("No content source left for " + archive.Path + " (" + pick.ExhaustedReason + ").");
            var source = pick.Source;
            var started = Stopwatch.GetTimestamp();
            long received = 0;
            var failure = TransferFailure.Cancelled;
            ContentTransferException? error = null;
            try
            {
                using (var response = await source.Transport.GetRangeAsync(archive.Path, range.Offset + filled,
                           range.Length - filled, archive.Length, cancellationToken).ConfigureAwait(false))
                {
                    while (filled < range.Length)
                    {
                        int read = await response.ReadAsync(buffer.AsMemory((int)filled, (int)Math.Min(64 * 1024, range.Length - filled))).ConfigureAwait(false);
                        if (read <= 0) throw new ContentTransferException(TransferFailure.Protocol, "Range ended early.", null, response.Diagnostics);
                        filled += read;
                        received += read;
                        await meter.ReceivedAsync(read, cancellationToken).ConfigureAwait(false);
                        // Each block is checked as soon as its last byte is in.
                        while (next < range.Blocks.Length && range.Blocks[next].At + manifest.Blocks[range.Blocks[next].Block].Length <= filled)
                        {
                            var (index, at) = range.Blocks[next];
                            var bytes = buffer.AsMemory((int)at, manifest.Blocks[index].Length);
                            if (ReleaseFormat.Hash(bytes.Span) != manifest.Blocks[index].Hash)
                            {
                                filled = at; // the bad block is fetched again, from its first byte
                                throw new ContentTransferException(TransferFailure.Corrupt, "Block does not match its hash.", null, response.Diagnostics);
                            }
                            onBlock(index, bytes);
                            next++;
                        }
                    }
                }
                failure = TransferFailure.None;
            }
            catch (ContentTransferException e) when (!cancellationToken.IsCancellationRequested)
            {
                failure = e.Kind;
                error = e;
            }
            finally
            {
                pool.Release(source, archive.Path, received, Stopwatch.GetElapsedTime(started), failure, error?.RetryAfter);
                telemetry?.Request(received, failure != TransferFailure.None);
            }
            if (error == null) continue;
            avoid = source;
            // A NotFound marks the source as lacking the archive; the pool says when none is left.
            if (error.Kind != TransferFailure.NotFound && ++attempts >= options.Attempts)
                throw new DownloadFailedException("Range of " + archive.Path + " failed " + attempts + " times.", error);
        }
    }
}

/// <summary>Whole small files (manifests, signatures) from a pool.</summary>
internal static class PoolMetadata
{
    public const int MaxBytes = 64 * 1024 * 1024;

    /// <summary>Fetches <paramref name="path"/>; a source that fails, or whose bytes <paramref name="accept"/> refuses, gives way to the next.</summary>
    public static async Task<T> FetchAsync<T>(ContentSourcePool pool, string path, Func<byte[], T> accept,
        RangeDownloaderOptions options, CancellationToken cancellationToken, IProgress<MetadataProgress>? progress)
    {
        ContentSource? avoid = null;
        Exception? refused = null;
        var refusedBy = new HashSet<ContentSource>();
        int attempts = 0;
        while (true)
        {
            var pick = await pool.AcquireAsync(path, avoid, refusedBy, cancellationToken).ConfigureAwait(false);
            if (pick.Exhausted)
            {
                if (refused != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(refused);
                throw pick.ExhaustedReason == TransferFailure.NotFound ? new ContentMissingException(path)
                    : new DownloadFailedException("No content source left for " + path + ".");
            }
            var source = pick.Source;
            var started = Stopwatch.GetTimestamp();
            var failure = TransferFailure.Cancelled;
            long bytes = 0;
            Exception? error = null;
            TimeSpan? retryAfter = null;
            try
            {
                var metadata = await source.Transport.GetMetadataAsync(path, MaxBytes, true, cancellationToken, progress).ConfigureAwait(false);
                bytes = metadata.Bytes.Length;
                failure = TransferFailure.Corrupt;
                T accepted = accept(metadata.Bytes);
                failure = TransferFailure.None;
                return accepted;
            }
            catch (ContentTransferException e) when (!cancellationToken.IsCancellationRequested)
            {
                failure = e.Kind;
                retryAfter = e.RetryAfter;
                error = e;
            }
            catch (Exception e) when (failure == TransferFailure.Corrupt && e is not OperationCanceledException)
            {
                refused = error = e;
                refusedBy.Add(source);
            }
            finally
            {
                pool.Release(source, path, bytes, Stopwatch.GetElapsedTime(started), failure, retryAfter);
            }
            avoid = source;
            // Refused bytes are the same on every try of a source: each source gets one, and those that have not refused go first.
            if (refusedBy.Count >= pool.Sources.Count) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(refused!);
            if (failure != TransferFailure.NotFound && ++attempts >= options.Attempts)
                throw new DownloadFailedException(path + " failed " + attempts + " times.", error);
        }
    }
}
