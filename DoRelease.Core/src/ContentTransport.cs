namespace DoRelease.Core;

/// <summary>Progress sample of the bounded metadata download (length is known up front, unlike archive ranges).</summary>
public readonly struct MetadataProgress
{
    public MetadataProgress(long received, long total)
    {
        Received = received;
        Total = total;
    }

    public long Received { get; }
    public long Total { get; }
}

/// <summary>Byte stream of one response — either a single validated range or a limited metadata body.</summary>
public abstract class ContentResponse : IDisposable
{
    public abstract ValueTask<int> ReadAsync(Memory<byte> buffer);
    public abstract void Dispose();

    /// <summary>Per-response breakdown of time-to-headers; doubles as the error context for non-OK outcomes.</summary>
    public ResponseDiagnostics Diagnostics { get; }

    protected ContentResponse(ResponseDiagnostics diagnostics)
    {
        Diagnostics = diagnostics ?? throw new ArgumentNullException("diagnostics");
    }
}

/// <summary>Bounded metadata bytes together with the headers they arrived under.</summary>
public sealed class ContentMetadata
{
    public ContentMetadata(byte[] bytes, ResponseDiagnostics diagnostics)
    {
        Bytes = bytes ?? throw new ArgumentNullException("bytes");
        Diagnostics = diagnostics ?? throw new ArgumentNullException("diagnostics");
    }

    public byte[] Bytes { get; }
    public ResponseDiagnostics Diagnostics { get; }
}

/// <summary>Response headers the balancer may measure, trimmed and length-bounded.</summary>
public sealed class ResponseDiagnostics
{
    /// <summary>Longest retained header value.</summary>
    public const int MaxValueLength = 64;

    public ResponseDiagnostics(int status, TimeSpan timeToHeaders, string colo, string cacheStatus, string server)
    {
        Status = status;
        // A negative duration is clamped to zero.
        TimeToHeaders = timeToHeaders < TimeSpan.Zero ? TimeSpan.Zero : timeToHeaders;
        Colo = Clean(colo);
        CacheStatus = Clean(cacheStatus);
        Server = Clean(server);
    }

    public int Status { get; }
    public TimeSpan TimeToHeaders { get; }
    public string Colo { get; }
    public string CacheStatus { get; }
    public string Server { get; }

    /// <summary>The measurement context of a response that produced none.</summary>
    public static readonly ResponseDiagnostics Local = new ResponseDiagnostics(0, TimeSpan.Zero, null, null, null);

    /// <summary>Cloudflare colo of a `CF-RAY` value (suffix of its final dash segment), or null when the value has none.</summary>
    public static string ColoFromRay(string cfRay)
    {
        if (cfRay == null) return null;
        int dash = cfRay.LastIndexOf('-');
        if (dash <= 0 || dash == cfRay.Length - 1) return null;
        // At most eight characters, uppercase letters or digits only; otherwise null.
        if (cfRay.Length - dash - 1 > 8) return null; // airport codes; reject generic suffixes.
        for (int i = dash + 1; i < cfRay.Length; i++) { char c = cfRay[i]; if ((c < 'A' || c > 'Z') && (c < '0' || c > '9')) return null; }
        return cfRay.Substring(dash + 1);
    }

    private static string Clean(string value)
    {
        if (value == null) return null;
        value = value.Trim();
        if (value.Length == 0) return null;
        // Truncated before sanitizing; control and non-ASCII characters become '?' so values are
        // safe to log.
        if (value.Length > MaxValueLength) value = value.Substring(0, MaxValueLength);
        char[] chars = null;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c < 0x20 || c > 0x7E) { if (chars == null) chars = value.ToCharArray(); chars[i] = '?'; }
        }
        return chars == null ? value : new string(chars);
    }
}
