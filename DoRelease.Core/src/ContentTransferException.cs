namespace DoRelease.Core;

/// <summary>A transfer from one content source failed; <see cref="Kind"/> says how, so the pool can decide what to do next.</summary>
public sealed class ContentTransferException : IOException
{
    public ContentTransferException(TransferFailure kind, string message, Exception? inner,
        ResponseDiagnostics diagnostics, TimeSpan? retryAfter = null)
        : base(message, inner)
    {
        Kind = kind;
        Diagnostics = diagnostics ?? ResponseDiagnostics.Local;
        RetryAfter = retryAfter;
    }

    public TransferFailure Kind { get; }

    /// <summary>The headers of the response that failed; <see cref="ResponseDiagnostics.Local"/> when none arrived.</summary>
    public ResponseDiagnostics Diagnostics { get; }

    /// <summary>The wait the server asked for (Retry-After), when it asked for one.</summary>
    public TimeSpan? RetryAfter { get; }
}

/// <summary>One item of a download; <see cref="IDownloadConsumer"/> names it.</summary>
public sealed class DownloadItem
{
}

/// <summary>The relative paths a content host serves.</summary>
internal static class TransferPaths
{
    /// <summary>A relative path of '/'-separated segments: none empty, '.' or '..', no backslash, colon or control character.</summary>
    public static void Validate(string path)
    {
        if (string.IsNullOrEmpty(path)) throw new ArgumentException("Empty content path.", nameof(path));
        foreach (char c in path)
            if (c < 0x20 || c == 0x7F || c == '\\' || c == ':') throw new ArgumentException("Invalid character in content path.", nameof(path));
        foreach (string segment in path.Split('/'))
            if (segment.Length == 0 || segment == "." || segment == "..") throw new ArgumentException("Invalid content path segment.", nameof(path));
    }
}
