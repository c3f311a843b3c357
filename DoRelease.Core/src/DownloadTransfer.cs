namespace DoRelease.Core;

/// <summary>
/// One full transfer from one content source — an origin server or a content endpoint.
///
/// Two shapes, interchangeable at the call site (that is what lets the transfer fail over between them, resuming — never restarting — where the previous one stopped):
///
/// • ORIGIN: the manifest file, its blocks, and connected peers, on one machine. The original arrangement, and still the engine's only mode with no content endpoint configured.
///
/// • CONTENT ENDPOINT: manifests and blocks both, as files under its virtual root, and NOTHING else — a content endpoint holds no download tree and answers no origin request. When the catalogue is such an endpoint, the engine's OWN origin connection carries no traffic at all; everything else is connected peers, and a transfer that finds the whole mesh unavailable says so rather than touching the origin, which during an update only means anything if no genuine outage happens to hide behind it.
///
/// Both always addressed: an object written for a different machine should fail here, self-contained and reusable.
/// </summary>
public interface IContentTransport : IDisposable
{
    /// <summary>What the caller names this transport for in its log lines, independent of the instance type so wrapped forms keep
    /// reporting under their own name.</summary>
    string Name { get; }
    /// <summary>
    /// The total length is passed with every range so a response that disagrees about the file size
    /// can be recognised as not conforming.
    /// </summary>
    Task<ContentResponse> GetRangeAsync(string path, long offset, long length, long totalLength, CancellationToken cancellationToken);

    /// <param name="fresh">A manifest read may serve from a local copy fetched within the last 12 hours. Metadata gating must not — and needs none, because a block can only be WRITTEN through a manifest matching this fetch.</param>
    Task<ContentMetadata> GetMetadataAsync(string path, int maxBytes, bool fresh, CancellationToken cancellationToken, IProgress<MetadataProgress>? progress = null);
}

/// <summary>Why a manifest, or the metadata beside it, could not be obtained.</summary>
public enum TransferFailure : byte
{
    /// <summary>Succeeded, or not yet attempted.</summary>
    None = 0,

    /// <summary>The content server, or every transport to it, could not be reached.</summary>
    Connect,

    /// <summary>The connection went silent.</summary>
    Timeout,

    /// <summary>The content is not published. Definitive; retrying cannot help.</summary>
    NotFound,

    /// <summary>The server answered with an error.</summary>
    Server,

    /// <summary>The server answered, but what it sent does not conform (truncated body, ignored range, mismatched payload).</summary>
    Protocol,

    /// <summary>The content received is not the published content (authenticator or digest mismatch).</summary>
    Corrupt,

    /// <summary>A local file could not be written, moved, or verified.</summary>
    Io,

    /// <summary>Stopped by the user.</summary>
    Cancelled,
}

/// <summary>
/// Receives the bytes of each item as soon as they are verified, in item order.
///
/// A summary — see <see cref="DownloadItem.Content"/> — also reaches the consumer, ahead of that item's bytes regardless of which block arrives first. Items the consumer has already received are not repeated once the catalogue is known.
/// </summary>
public interface IDownloadConsumer
{
    /// <param name="bytes">The item's verified bytes — or, for a summary, its <b>encoded manifest metadata</b>: exactly the bytes <see cref="IMetadataSource.FetchMetadataAsync"/> of that branch would have returned, obtained through the identical length-verified, digest-verified transfer an ordinary item gets (including the dual-server direct lane and the origin-direct fallback). The memory is borrowed for the duration of the call only — a consumer that keeps the content copies it.</param>
    ValueTask OnItemAsync(DownloadItem item, ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken);
}

/// <summary>Supplies a manifest file's encoded metadata over the identical authenticated transfer. The engine's own seed metadata is such an object, which is what <see cref="ManifestCatalog"/> is built on — and why one reference resolves on whichever server a reader asked, the engine's block lanes included.</summary>
public interface IMetadataSource
{
    /// <summary>
    /// Returns the same encoded metadata bytes a consumer receives for a summary item, so either
    /// path can feed the catalogue.
    /// </summary>
    Task<byte[]> FetchMetadataAsync(string name, CancellationToken ct);
}

/// <summary>How a download item ended.</summary>
public enum DownloadResult : byte { Unfinished, Succeeded, Failed, ContentMissing, Cancelled }
