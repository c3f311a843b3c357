using System.Text.Json;

namespace DoRelease.Core;

/// <summary>Live byte count of the downloads, and the optional rate limit they keep to.</summary>
public sealed class DownloadMeter
{
    // A limited download may run ahead of its schedule by this much, so short stalls are made up.
    private static readonly TimeSpan Burst = TimeSpan.FromMilliseconds(250);
    private readonly TransferClock _clock;
    private readonly object _gate = new();
    private long _received;
    private long _limit;
    private TimeSpan _next;

    public DownloadMeter() : this(TransferClock.Monotonic) { }

    public DownloadMeter(TransferClock clock) => _clock = clock ?? throw new ArgumentNullException(nameof(clock));

    /// <summary>Every byte received since the meter was made.</summary>
    public long ReceivedBytes => Interlocked.Read(ref _received);

    /// <summary>Bytes per second the downloads stay under; 0 means no limit.</summary>
    public long BytesPerSecondLimit
    {
        get => Interlocked.Read(ref _limit);
        set => Interlocked.Exchange(ref _limit, Math.Max(0, value));
    }

    /// <summary>Counts received bytes and, under a limit, waits until they fit the rate.</summary>
    internal async ValueTask ReceivedAsync(int bytes, CancellationToken cancellationToken)
    {
        Interlocked.Add(ref _received, bytes);
        long limit = BytesPerSecondLimit;
        if (limit <= 0) return;
        TimeSpan wait;
        lock (_gate)
        {
            TimeSpan now = _clock.Now;
            if (_next < now - Burst) _next = now - Burst;
            _next += TimeSpan.FromSeconds((double)bytes / limit);
            wait = _next - now;
        }
        if (wait > TimeSpan.Zero) await Task.Delay(wait, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>What one download attempt did; logged as a line of <see cref="GameUpdater.LogPath"/>.</summary>
public sealed class DownloadTelemetry
{
    private readonly TransferClock _clock;
    private readonly TimeSpan _started;
    private int _requests, _failures;
    private long _bytes;

    public DownloadTelemetry(TransferClock clock)
    {
        _clock = clock ?? throw new ArgumentNullException(nameof(clock));
        _started = clock.Now;
    }

    /// <summary>What was downloaded: game, launcher or app.</summary>
    public string Scope { get; init; } = "game";

    public int Requests => Volatile.Read(ref _requests);
    public int Failures => Volatile.Read(ref _failures);
    public long Bytes => Interlocked.Read(ref _bytes);
    public TimeSpan Elapsed => _clock.Now - _started;

    internal void Request(long bytes, bool failed)
    {
        Interlocked.Increment(ref _requests);
        Interlocked.Add(ref _bytes, bytes);
        if (failed) Interlocked.Increment(ref _failures);
    }
}

/// <summary>The download log: one JSON object a line.</summary>
internal static class DownloadLog
{
    public static bool TryAppend(string path, DownloadTelemetry telemetry) => TryAppend(path, w =>
    {
        w.WriteStartObject();
        w.WriteString("scope", telemetry.Scope);
        w.WriteString("time", DateTimeOffset.UtcNow);
        w.WriteNumber("requests", telemetry.Requests);
        w.WriteNumber("bytes", telemetry.Bytes);
        w.WriteNumber("failures", telemetry.Failures);
        w.WriteNumber("seconds", Math.Round(telemetry.Elapsed.TotalSeconds, 3));
        w.WriteEndObject();
    });

    /// <summary>Appends what <paramref name="write"/> writes as one line; a log that cannot be written is skipped.</summary>
    public static bool TryAppend(string path, Action<Utf8JsonWriter> write)
    {
        try
        {
            var buffer = new MemoryStream();
            using (var writer = new Utf8JsonWriter(buffer)) write(writer);
            buffer.WriteByte((byte)'\n');
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var file = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            buffer.WriteTo(file);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
