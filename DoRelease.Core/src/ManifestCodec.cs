/*
 * Names the two release platforms and decodes release manifests strictly. Decode deserializes with
 * options that reject unknown members and missing required values. It then checks the header, that
 * every block lies inside its archive, and that each resource, program file and app package lists
 * in-range blocks whose lengths add up to its declared length. VerifiedRelease pairs a decoded
 * manifest with its exact bytes, its signature and the hash of those bytes as Id. The signature
 * itself is checked by whoever creates it.
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DoRelease.Core;

/// <summary>The platforms a release is published for.</summary>
public static class ReleasePlatform
{
    public const string Desktop = "win-x64";
    public const string Android = "android-arm64";

    /// <summary>
    /// Null and any other string, including a different casing, are not known platforms.
    /// </summary>
    public static bool IsKnown(string? platform) => platform is Desktop or Android;
    public static bool IsDesktop(string? platform) => platform == Desktop;

    /// <summary>Releases of this platform may carry an application package.</summary>
    public static bool CarriesAppPackage(string? platform) => platform == Android;
}

/// <summary>Strict reading of release manifests.</summary>
internal static partial class ManifestCodec
{
    /// <summary>
    /// BootstrapConfig.Parse shares these options. Any member that is unmapped, required but
    /// missing, or null against its annotation raises JsonException, which both callers turn into
    /// InvalidDataException.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        RespectNullableAnnotations = true,
        RespectRequiredConstructorParameters = true,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    public static bool IsChannel(string? channel) => channel != null && Channel().IsMatch(channel);

    /// <summary>Decodes a manifest and checks that every part of it fits together; <see cref="InvalidDataException"/> otherwise.</summary>
    public static ReleaseManifest Decode(byte[] bytes)
    {
        ReleaseManifest? manifest;
        try { manifest = JsonSerializer.Deserialize<ReleaseManifest>(bytes, Json); }
        catch (JsonException e) { throw new InvalidDataException("Manifest is not valid JSON of its format.", e); }
        if (manifest == null) throw new InvalidDataException("Empty manifest.");
        // Null entries are rejected first so that the loops below can read every entry.
        Check(!manifest.Archives.Contains(null) && !manifest.Blocks.Contains(null) && !manifest.Resources.Contains(null)
            && !manifest.Files.Contains(null), "Null manifest entry.");
        Check(manifest.Kind is ManifestKind.Release or ManifestKind.Launcher, "Unknown manifest kind.");
        Check(IsChannel(manifest.Channel) && ReleasePlatform.IsKnown(manifest.Platform) && manifest.Version >= 1, "Invalid manifest header.");
        Check(manifest.ExpiresUtc > manifest.IssuedUtc, "Manifest expires before it is issued.");
        foreach (var archive in manifest.Archives)
            Check(IsPath(archive.Path) && archive.Length > 0, "Invalid archive.");
        foreach (var block in manifest.Blocks)
            Check(block.Archive >= 0 && block.Archive < manifest.Archives.Length && block.Offset >= 0
                && block.Length >= 1 && block.Length <= LocalStore.MaxBlockBytes
                && block.Offset <= manifest.Archives[block.Archive].Length - block.Length, "Block outside its archive.");
        var names = new HashSet<string>(StringComparer.Ordinal);
        foreach (var resource in manifest.Resources)
            Check(IsPath(resource.Name) && names.Add(resource.Name) && Adds(manifest, resource.Blocks, resource.Length), "Invalid resource.");
        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
            Check(IsPath(file.Path) && !file.Path.StartsWith("Data/", StringComparison.OrdinalIgnoreCase)
                && !file.Path.StartsWith("Local/", StringComparison.OrdinalIgnoreCase)
                && paths.Add(file.Path) && Adds(manifest, file.Blocks, file.Length), "Invalid program file.");
        if (manifest.Package is { } app)
            Check(ReleasePlatform.CarriesAppPackage(manifest.Platform) && ReleaseFormat.IsAppPackageId(app.Id)
                && app.VersionCode is >= 1 and <= 2100000000 && Adds(manifest, app.Blocks, app.Length), "Invalid app package.");
        // The && binds tighter than ||, so a launcher manifest passes only with no resources and
        // no package.
        Check(manifest.Kind == ManifestKind.Release || manifest.Resources.Length == 0 && manifest.Package == null, "A launcher manifest carries files only.");
        return manifest;
    }

    /// <summary>The blocks are in range and their lengths add up to <paramref name="length"/>.</summary>
    private static bool Adds(ReleaseManifest manifest, int[] blocks, long length)
    {
        long sum = 0;
        // Block indices may repeat. An empty list sums to 0, so only a zero-length item may list
        // no blocks; for example, lengths 10 and 5 require a total of exactly 15.
        foreach (int index in blocks)
        {
            if (index < 0 || index >= manifest.Blocks.Length) return false;
            sum += manifest.Blocks[index].Length;
        }
        return sum == length;
    }

    private static bool IsPath(string path)
    {
        // TransferPaths.Validate's ArgumentException is turned into false so that Check reports
        // the message for the entry instead.
        try { TransferPaths.Validate(path); return true; }
        catch (ArgumentException) { return false; }
    }

    private static void Check(bool condition, string message)
    {
        if (!condition) throw new InvalidDataException(message);
    }

    /// <summary>
    /// A channel is 1 to 32 characters: a lowercase letter or digit, then lowercase letters, digits
    /// or hyphens.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9-]{0,31}$", RegexOptions.CultureInvariant)]
    private static partial Regex Channel();
}

/// <summary>A decoded release manifest with the exact bytes and signature it came in.</summary>
internal sealed class VerifiedRelease
{
    /// <summary>Decodes <paramref name="manifest"/> strictly; the signature is checked by the caller that makes one.</summary>
    internal VerifiedRelease(byte[] manifest, byte[] signature)
    {
        // Decoding comes first so malformed bytes throw before any property is set. Id hashes the
        // exact bytes received, which callers compare with the catalog hash or the active
        // ReleaseId.
        Manifest = ManifestCodec.Decode(manifest);
        ManifestBytes = manifest;
        Signature = signature;
        Id = ReleaseFormat.Hash(manifest);
    }

    /// <summary>Hash of the manifest bytes.</summary>
    public ContentHash Id { get; }
    public ReleaseManifest Manifest { get; }
    public AppPackage? Package => Manifest.Package;
    public byte[] ManifestBytes { get; }
    public byte[] Signature { get; }
}
