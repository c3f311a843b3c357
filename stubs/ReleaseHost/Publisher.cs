// Stand-in for the publisher's signing pipeline: cuts files into blocks, writes one archive of the
// unique blocks, signs the release manifest and the channel catalog (RSA-PSS, SHA-256).
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using DoRelease.Core;

namespace ReleaseHost;

/// <summary>What one publish puts on a site; <see cref="ContentRoot"/> may list several roots, separated by commas.</summary>
public sealed record PublishRequest(string Site, string PrivateKeyPem, string Channel, string Platform, long Version, string ContentRoot)
{
    public bool Launcher { get; init; }
    public string? Files { get; init; }
    public string? Resources { get; init; }
    public int BlockSize { get; init; } = 1024 * 1024;
    public string? App { get; init; }
    public string? AppId { get; init; }
    public long AppVersionCode { get; init; }
}

public static class Publisher
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>An RSA-3072 key pair: publisher.pem (public, SPKI) and publisher.key (private, PKCS#8).</summary>
    public static void Keygen(string dir)
    {
        Directory.CreateDirectory(dir);
        using var rsa = RSA.Create(3072);
        File.WriteAllText(Path.Combine(dir, "publisher.pem"), rsa.ExportSubjectPublicKeyInfoPem());
        File.WriteAllText(Path.Combine(dir, "publisher.key"), rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>Writes the archive, the signed manifest and the re-signed catalog; returns the manifest's path.</summary>
    public static string Publish(PublishRequest request)
    {
        using var key = RSA.Create();
        key.ImportFromPem(request.PrivateKeyPem);
        var archive = new MemoryStream();
        var blocks = new List<ContentBlock>();
        var index = new Dictionary<ContentHash, int>();

        int[] Cut(byte[] bytes)
        {
            var used = new List<int>();
            for (int offset = 0; offset < bytes.Length; offset += request.BlockSize)
            {
                var span = bytes.AsSpan(offset, Math.Min(request.BlockSize, bytes.Length - offset));
                var hash = ReleaseFormat.Hash(span);
                if (!index.TryGetValue(hash, out int at))
                {
                    index[hash] = at = blocks.Count;
                    blocks.Add(new ContentBlock(0, archive.Length, span.Length, hash));
                    archive.Write(span);
                }
                used.Add(at);
            }
            return used.ToArray();
        }

        var files = Inputs(request.Files).Select(f => { var b = File.ReadAllBytes(f.Full); return new ProgramFile(f.Name, b.Length, ReleaseFormat.Hash(b), Cut(b)); }).ToArray();
        var resources = Inputs(request.Resources).Select(f => { var b = File.ReadAllBytes(f.Full); return new ResourceEntry(f.Name, b.Length, ReleaseFormat.Hash(b), Cut(b)); }).ToArray();
        AppPackage? package = null;
        if (request.App != null)
        {
            var b = File.ReadAllBytes(request.App);
            package = new AppPackage(request.AppId!, request.AppVersionCode, b.Length, ReleaseFormat.Hash(b), Cut(b));
        }

        string archivePath = "content/" + ReleaseFormat.Hash(archive.ToArray()) + ".bin";
        Write(request.Site, archivePath, archive.ToArray());
        var now = DateTimeOffset.UtcNow;
        var manifest = new ReleaseManifest(request.Launcher ? ManifestKind.Launcher : ManifestKind.Release, request.Channel,
            request.Platform, request.Version, now, now.AddDays(180), [new ContentArchive(archivePath, archive.Length)],
            blocks.ToArray(), resources, files, package);
        byte[] manifestBytes = JsonSerializer.SerializeToUtf8Bytes(manifest, Json);
        string folder = (request.Launcher ? "launcher/" : "releases/") + request.Platform + "/" + request.Version + "/";
        Write(request.Site, folder + "manifest.json", manifestBytes);
        Write(request.Site, folder + "manifest.sig", Sign(key, manifestBytes));
        UpdateCatalog(request, key, ReleaseFormat.Hash(manifestBytes), now);
        return folder + "manifest.json";
    }

    /// <summary>Adds or replaces the platform's entry, raises the catalog version and signs it again.</summary>
    private static void UpdateCatalog(PublishRequest request, RSA key, ContentHash manifestHash, DateTimeOffset now)
    {
        string path = Path.Combine(request.Site, "catalog", request.Channel + ".json");
        var catalog = File.Exists(path) ? JsonNode.Parse(File.ReadAllBytes(path))!.AsObject()
            : new JsonObject { ["format"] = 1, ["channel"] = request.Channel, ["version"] = 0L, ["releases"] = new JsonArray(), ["launchers"] = new JsonArray() };
        catalog["version"] = catalog["version"]!.GetValue<long>() + 1;
        catalog["issuedUtc"] = now;
        catalog["expiresUtc"] = now.AddDays(180);
        var list = catalog[request.Launcher ? "launchers" : "releases"]!.AsArray();
        foreach (var old in list.Where(e => e!["platform"]!.GetValue<string>() == request.Platform).ToList()) list.Remove(old);
        list.Add(new JsonObject
        {
            ["platform"] = request.Platform,
            ["version"] = request.Version,
            ["manifestHash"] = manifestHash.ToString(),
            ["contentUris"] = new JsonArray(request.ContentRoot.Split(',').Select(r => JsonValue.Create(r)).ToArray()),
        });
        byte[] bytes = JsonSerializer.SerializeToUtf8Bytes(catalog, Json);
        Write(request.Site, "catalog/" + request.Channel + ".json", bytes);
        Write(request.Site, "catalog/" + request.Channel + ".sig", Sign(key, bytes));
    }

    public static byte[] Sign(RSA key, byte[] bytes) => key.SignData(bytes, HashAlgorithmName.SHA256, RSASignaturePadding.Pss);

    private static IEnumerable<(string Name, string Full)> Inputs(string? dir) => dir == null ? []
        : Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories)
            .Select(f => (Path.GetRelativePath(dir, f).Replace('\\', '/'), f))
            .OrderBy(f => f.Item1, StringComparer.Ordinal);

    private static void Write(string site, string relative, byte[] bytes)
    {
        string full = Path.Combine(site, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
    }
}
