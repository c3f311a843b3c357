/*
 * Immutable records that describe a release manifest, listing its archives, blocks, resources and
 * program files, plus an optional app package.
 */
namespace DoRelease.Core;

/// <summary>
/// Blocks holds integer indexes into the manifest's Blocks array.
/// </summary>
public sealed record ProgramFile(string Path, long Length, ContentHash Hash, int[] Blocks);

public sealed record AppPackage(string Id, long VersionCode, long Length, ContentHash Hash, int[] Blocks);

/// <summary>
/// Package defaults to null, so a manifest can be built without an app package.
/// </summary>
public sealed record ReleaseManifest(
    ManifestKind Kind,
    string Channel,
    string Platform,
    long Version,
    DateTimeOffset IssuedUtc,
    DateTimeOffset ExpiresUtc,
    ContentArchive[] Archives,
    ContentBlock[] Blocks,
    ResourceEntry[] Resources,
    ProgramFile[] Files,
    AppPackage? Package = null);
