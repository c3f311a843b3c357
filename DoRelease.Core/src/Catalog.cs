/*
 * Fetches, checks and keeps the signed catalog that names each platform's release and launcher
 * manifests. CatalogFetch asks every metadata source at once for a channel's catalog and its
 * signature. VerifiedCatalog.Verify checks signature, shape, expiry and a version floor taken from
 * the stored checkpoint, and the newest catalog that passes wins. CatalogStore writes those bytes
 * and a checkpoint naming them, and the checkpoint's version becomes the floor for the next fetch.
 * A verified catalog later vouches for a manifest through VerifyRelease, which ties the manifest's
 * hash, kind, platform, channel and version to one catalog entry.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace DoRelease.Core;

/// <summary>The paths a content host serves.</summary>
internal static class ReleasePaths
{
    public static string Catalog(string channel) => "catalog/" + channel + ".json";
    public static string CatalogSignature(string channel) => "catalog/" + channel + ".sig";
    /// <summary>
    /// Version 12 gives releases/&lt;platform&gt;/12/manifest.json; the launcher paths have the
    /// same shape under launcher/.
    /// </summary>
    public static string Manifest(string platform, long version) => "releases/" + platform + "/" + version + "/manifest.json";
    public static string Signature(string platform, long version) => "releases/" + platform + "/" + version + "/manifest.sig";
    public static string LauncherManifest(string platform, long version) => "launcher/" + platform + "/" + version + "/manifest.json";
    public static string LauncherSignature(string platform, long version) => "launcher/" + platform + "/" + version + "/manifest.sig";
}

/// <summary>One catalog entry: the release (or launcher) of a platform and where its content lies.</summary>
internal sealed record CatalogRelease(string Platform, long Version, ContentHash ManifestHash, IReadOnlyList<string> ContentUris);

internal sealed record CatalogDocument(int Format, string Channel, long Version, DateTimeOffset IssuedUtc, DateTimeOffset ExpiresUtc,
    CatalogRelease[] Releases, CatalogRelease[] Launchers);

/// <summary>A catalog whose signature, format, version floor and expiry were checked.</summary>
internal sealed class VerifiedCatalog
{
    private readonly CatalogDocument _document;

    private VerifiedCatalog(CatalogDocument document, string id)
    {
        _document = document;
        Id = id;
    }

    /// <summary>Hex hash of the catalog bytes.</summary>
    public string Id { get; }
    public long Version => _document.Version;
    private string Channel => _document.Channel;

    /// <summary>Signature first (<see cref="CryptographicException"/>), then a strict parse and the floor and expiry (<see cref="InvalidDataException"/>).</summary>
    public static VerifiedCatalog Verify(byte[] json, byte[] signature, RSA key, string channel, long minimumVersion, DateTimeOffset now)
    {
        // The signature is checked over the raw bytes before any parsing, so bytes the publisher
        // key did not sign never reach the JSON decoder.
        if (!key.VerifyData(json, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Catalog signature does not verify.");
        CatalogDocument? document;
        try { document = JsonSerializer.Deserialize<CatalogDocument>(json, ManifestCodec.Json); }
        catch (JsonException e) { throw new InvalidDataException("Catalog is not valid JSON of its format.", e); }
        // The channel must be the one asked for, so a catalog signed for another channel cannot be
        // served in its place.
        if (document == null || document.Format != 1 || document.Channel != channel || document.Version < 1
            || !Entries(document.Releases) || !Entries(document.Launchers))
            throw new InvalidDataException("Malformed catalog.");
        // The floor is the version of the last committed catalog. An equal version passes, so
        // fetching the same catalog again works, while 4 after a stored 5 is refused.
        if (document.Version < minimumVersion) throw new InvalidDataException("Catalog is older than the one already seen.");
        if (now > document.ExpiresUtc) throw new InvalidDataException("Catalog has expired.");
        // The Id is the hash of the exact signed bytes, and CatalogStore uses it as the file name.
        return new VerifiedCatalog(document, ReleaseFormat.Hash(json).ToString());
    }

    /// <summary>
    /// An entry passes only if it is non-null and names a known platform at most once (the set's
    /// Add returns false on a repeat). It also needs version 1 or more, a non-default manifest hash
    /// and 1 to 32 content URIs, none of them null. An empty array passes.
    /// </summary>
    private static bool Entries(CatalogRelease[] entries)
    {
        var platforms = new HashSet<string>(StringComparer.Ordinal);
        return entries.All(e => e != null && ReleasePlatform.IsKnown(e.Platform) && platforms.Add(e.Platform) && e.Version >= 1
            && e.ManifestHash != default && e.ContentUris.Count is >= 1 and <= 32 && e.ContentUris.All(u => u != null));
    }

    /// <summary>The release entry of <paramref name="platform"/>.</summary>
    public CatalogRelease Target(string platform) =>
        _document.Releases.FirstOrDefault(e => e.Platform == platform) ?? throw new InvalidDataException("Catalog lists no release for " + platform + ".");

    /// <summary>The launcher entry of <paramref name="platform"/>, or null.</summary>
    public CatalogRelease? Launcher(string platform) => _document.Launchers.FirstOrDefault(e => e.Platform == platform);

    /// <summary>
    /// Signature, then the bytes' hash against the catalog entry of the manifest's kind, then a strict
    /// decode; platform, channel and version must match; a version below <paramref name="installed"/> is a rollback.
    /// </summary>
    public VerifiedRelease VerifyRelease(string platform, byte[] manifest, byte[] signature, RSA key, long installed, DateTimeOffset now)
    {
        if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pss))
            throw new CryptographicException("Manifest signature does not verify.");
        var hash = ReleaseFormat.Hash(manifest);
        CatalogRelease? release = _document.Releases.FirstOrDefault(e => e.Platform == platform);
        CatalogRelease? launcher = Launcher(platform);
        // The manifest's hash picks the entry, trying the release entry before the launcher entry;
        // a hash matching neither means the catalog does not vouch for these bytes.
        CatalogRelease entry = release?.ManifestHash == hash ? release : launcher?.ManifestHash == hash ? launcher
            : throw new CryptographicException("Manifest does not match the catalog.");
        var verified = new VerifiedRelease(manifest, signature);
        var m = verified.Manifest;
        // ReferenceEquals ties the manifest kind to the entry that matched, so a launcher manifest
        // cannot stand in for the release or the other way round. The version must equal the
        // entry's exactly.
        if ((m.Kind == ManifestKind.Launcher) != ReferenceEquals(entry, launcher) || m.Platform != platform || m.Channel != Channel || m.Version != entry.Version)
            throw new InvalidDataException("Manifest does not describe its catalog entry.");
        // A version equal to the installed one passes; installed 7 with a manifest of 6 throws.
        if (m.Version < installed) throw new CryptographicException("Manifest would roll back the installed release.");
        if (now > m.ExpiresUtc) throw new InvalidDataException("Manifest has expired.");
        return verified;
    }
}

/// <summary>
/// Stored as JSON in Data/Catalogs/checkpoint.json: Id names the committed catalog files, and
/// Version is the floor for the next fetch.
/// </summary>
internal sealed record CatalogCheckpoint(string Id, long Version);

internal sealed record FetchedCatalog(VerifiedCatalog Catalog, byte[] Json, byte[] Signature);

/// <summary>Asks every catalog root and keeps the newest catalog that verifies.</summary>
internal static class CatalogFetch
{
    public static async Task<FetchedCatalog> FetchNewestAsync(IReadOnlyList<IMetadataSource> sources, RSA key, string channel,
        CatalogCheckpoint? checkpoint, Func<Exception, bool> isTransient, CancellationToken cancellationToken)
    {
        // The sources are asked concurrently, each fetching the catalog and then its signature. A
        // failed check becomes HostDataException, while transport failures pass through unchanged.
        var attempts = sources.Select(async source =>
        {
            byte[] json = await source.FetchMetadataAsync(ReleasePaths.Catalog(channel), cancellationToken).ConfigureAwait(false);
            byte[] signature = await source.FetchMetadataAsync(ReleasePaths.CatalogSignature(channel), cancellationToken).ConfigureAwait(false);
            try { return new FetchedCatalog(VerifiedCatalog.Verify(json, signature, key, channel, checkpoint?.Version ?? 0, DateTimeOffset.UtcNow), json, signature); }
            catch (Exception e) when (e is CryptographicException or InvalidDataException)
            {
                throw new HostDataException("Catalog failed verification.", e);
            }
        }).ToList();
        // The individual failures are read from the tasks below; only the caller's cancellation
        // ends the method here.
        try { await Task.WhenAll(attempts).ConfigureAwait(false); }
        catch (Exception) { cancellationToken.ThrowIfCancellationRequested(); }
        // Among the sources that verified, the highest catalog version wins: hosts answering 8 and
        // 9 give 9.
        var newest = attempts.Where(t => t.IsCompletedSuccessfully).Select(t => t.Result).MaxBy(f => f.Catalog.Version);
        if (newest != null) return newest;
        // A host that answered wrongly says more than one that could not be reached.
        var errors = attempts.Select(t => t.Exception!.InnerException!).ToList();
        // When none verified, the first error that isTransient rejects is rethrown with its
        // original stack; otherwise the first error in source order is rethrown.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(errors.FirstOrDefault(e => !isTransient(e)) ?? errors[0]);
        // This line is not reached, because the line above always throws; it gives the method an
        // ending statement.
        throw new InvalidOperationException();
    }
}

/// <summary>The committed catalog: <c>Data/Catalogs/&lt;id&gt;.json</c>, its signature, and the checkpoint naming it.</summary>
internal static class CatalogStore
{
    private const string Checkpoint = "Data/Catalogs/checkpoint.json";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static CatalogCheckpoint? ReadCheckpoint(string root)
    {
        byte[] bytes;
        // The read is capped at 4096 bytes. A missing file or folder means no catalog has been
        // committed yet, which gives null.
        try { bytes = SafePaths.ReadBounded(root, Checkpoint, 4096); }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { return null; }
        try
        {
            var checkpoint = JsonSerializer.Deserialize<CatalogCheckpoint>(bytes, Json);
            // A checkpoint that does not name a valid hash with version 1 or more is an error
            // rather than a silent fresh start.
            if (checkpoint == null || !ReleaseFormat.IsHash(checkpoint.Id) || checkpoint.Version < 1) throw new InvalidDataException("Malformed catalog checkpoint.");
            return checkpoint;
        }
        catch (JsonException e) { throw new InvalidDataException("Malformed catalog checkpoint.", e); }
    }

    /// <summary>Writes the catalog and its signature, then the checkpoint, then drops the previous catalog's files.</summary>
    public static void Commit(string root, VerifiedCatalog catalog, byte[] json, byte[] signature, CatalogCheckpoint? previous)
    {
        // The catalog and its signature are written before the checkpoint that names them.
        SafePaths.AtomicWrite(SafePaths.Under(root, "Data/Catalogs/" + catalog.Id + ".json"), json);
        SafePaths.AtomicWrite(SafePaths.Under(root, "Data/Catalogs/" + catalog.Id + ".sig"), signature);
        SafePaths.AtomicWrite(SafePaths.Under(root, Checkpoint), JsonSerializer.SerializeToUtf8Bytes(new CatalogCheckpoint(catalog.Id, catalog.Version), Json));
        // Deleting is skipped when the id is unchanged, since the previous files are then the ones
        // just written.
        if (previous == null || previous.Id == catalog.Id) return;
        File.Delete(SafePaths.Under(root, "Data/Catalogs/" + previous.Id + ".json"));
        File.Delete(SafePaths.Under(root, "Data/Catalogs/" + previous.Id + ".sig"));
    }
}

/// <summary><see cref="IMetadataSource"/> over a transport: always a fresh read.</summary>
internal sealed class TransportMetadataSource(IContentTransport transport) : IMetadataSource
{
    /// <summary>
    /// Metadata reads are capped at 32 MiB and sent fresh, so a cache between here and the host
    /// does not answer them.
    /// </summary>
    public async Task<byte[]> FetchMetadataAsync(string name, CancellationToken ct) =>
        (await transport.GetMetadataAsync(name, 32 * 1024 * 1024, true, ct).ConfigureAwait(false)).Bytes;
}
