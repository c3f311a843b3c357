using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace DoRelease.Core;

/// <summary>A SHA-256 digest; its text form is 64 lowercase hex digits, in JSON too.</summary>
[JsonConverter(typeof(ContentHashJsonConverter))]
public readonly struct ContentHash : IEquatable<ContentHash>
{
    // The hex form is the value: equality and hashing follow it.
    private readonly string? _hex;

    private ContentHash(string hex) => _hex = hex;

    /// <summary>Accepts exactly the 64-digit lowercase hex form.</summary>
    public static bool TryParse(string? text, out ContentHash hash)
    {
        hash = ReleaseFormat.IsHash(text) ? new ContentHash(text!) : default;
        return hash._hex != null;
    }

    internal static ContentHash FromDigest(byte[] digest) => new(Convert.ToHexStringLower(digest));

    public bool Equals(ContentHash other) => string.Equals(_hex, other._hex, StringComparison.Ordinal);
    public override bool Equals(object? obj) => obj is ContentHash other && Equals(other);
    public override int GetHashCode() => _hex == null ? 0 : StringComparer.Ordinal.GetHashCode(_hex);
    public override string ToString() => _hex ?? "";
    public static bool operator ==(ContentHash left, ContentHash right) => left.Equals(right);
    public static bool operator !=(ContentHash left, ContentHash right) => !left.Equals(right);
}

internal sealed class ContentHashJsonConverter : JsonConverter<ContentHash>
{
    public override ContentHash Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType != JsonTokenType.String || !ContentHash.TryParse(reader.GetString(), out ContentHash hash))
            throw new JsonException("Invalid content hash.");
        return hash;
    }

    public override void Write(Utf8JsonWriter writer, ContentHash value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value.ToString());
}

/// <summary>Shared rules of the release formats.</summary>
public static partial class ReleaseFormat
{
    public static ContentHash Hash(ReadOnlySpan<byte> bytes) => ContentHash.FromDigest(SHA256.HashData(bytes));

    public static bool IsHash(string? text) => text != null && HashText().IsMatch(text);

    /// <summary>An Android application id, such as <c>com.example.game</c>.</summary>
    public static bool IsAppPackageId(string? id) => id != null && id.Length <= 255 && AppId().IsMatch(id);

    [GeneratedRegex("^[0-9a-f]{64}$", RegexOptions.CultureInvariant)]
    private static partial Regex HashText();

    [GeneratedRegex(@"^[a-zA-Z][a-zA-Z0-9_]*(\.[a-zA-Z][a-zA-Z0-9_]*)+$", RegexOptions.CultureInvariant)]
    private static partial Regex AppId();
}

/// <summary>One archive of a release: blocks are read from it by byte range.</summary>
public sealed record ContentArchive(string Path, long Length);

/// <summary>A range of an archive with the hash of its bytes.</summary>
public sealed record ContentBlock(int Archive, long Offset, int Length, ContentHash Hash);

/// <summary>A data resource, stored in the packs; Blocks index the manifest's blocks.</summary>
public sealed record ResourceEntry(string Name, long Length, ContentHash Hash, int[] Blocks);
