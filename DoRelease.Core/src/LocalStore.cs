/*
 * Defines how the local store names and finds things: pack file names, block locations, relative
 * paths under the store root, the active-release record and the block index of each generation.
 * PackName builds and parses pack names, and LocalStore.ValidateLocation uses it to reject any
 * location that names something else. PackStore reads and writes Data/active.json, which
 * WriteActive replaces atomically as the commit point of an install. It also reads and writes the
 * text index of a generation, one "hash pack offset length" line per block. Reads are capped in
 * size, and malformed content becomes InvalidDataException.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DoRelease.Core;

/// <summary>Where a block's bytes lie in the store: a pack, an offset and a length.</summary>
internal readonly record struct BlockLocation(string Pack, long Offset, int Length);

/// <summary>One journal line: a verified block in a pack (<see cref="Pack"/> set), or a finished block of a file.</summary>
internal readonly record struct JournalEntry(ContentHash Hash, BlockLocation? Pack, int FileBlock)
{
    /// <summary>
    /// FileBlock is set to 0 here; a pack entry is told apart from a file entry by its non-null
    /// Pack.
    /// </summary>
    public static JournalEntry ForPack(ContentHash hash, BlockLocation location) => new(hash, location, 0);

    /// <summary><paramref name="hash"/> is the file's; <paramref name="block"/> the position in its block list.</summary>
    public static JournalEntry ForFile(ContentHash hash, int block) => new(hash, null, block);
}

/// <summary>Pack file names: <c>data-&lt;generation&gt;-&lt;nnnn&gt;.pak</c>.</summary>
internal static partial class PackName
{
    /// <summary>
    /// The sequence is zero-padded to four digits in the invariant culture, so generation g with
    /// sequence 7 gives "data-g-0007.pak". Such a name parses back through TryParse only for
    /// sequences 0 to 9999, because the pattern takes exactly four digits.
    /// </summary>
    public static string Format(string generation, int sequence) =>
        "data-" + generation + "-" + sequence.ToString("D4", CultureInfo.InvariantCulture) + ".pak";

    public static bool IsValid(string? name) => TryParse(name, out _, out _, out _);

    public static bool TryParse(string? name, out string prefix, out string generation, out int sequence)
    {
        // A null name uses Match.Empty, which is never successful. A null or non-matching name
        // therefore leaves prefix and generation empty and sequence 0, and the method returns
        // false.
        Match match = name == null ? Match.Empty : Pattern().Match(name);
        prefix = match.Success ? match.Groups[1].Value : "";
        generation = match.Success ? match.Groups[2].Value : "";
        // The group holds exactly four decimal digits, so int.Parse cannot fail or overflow here.
        sequence = match.Success ? int.Parse(match.Groups[3].Value, CultureInfo.InvariantCulture) : 0;
        return match.Success;
    }

    /// <summary>
    /// The pattern is anchored and accepts only lowercase hex in the generation. A name with any
    /// directory part is rejected.
    /// </summary>
    [GeneratedRegex("^(data)-([0-9a-f]{32})-([0-9]{4})\\.pak$", RegexOptions.CultureInvariant)]
    private static partial Regex Pattern();
}

/// <summary>Rules of the local store's names and locations.</summary>
internal static partial class LocalStore
{
    /// <summary>
    /// This is 16 MiB (16,777,216 bytes). It is the upper bound on a block's length both in store
    /// locations and in manifest decoding.
    /// </summary>
    public const int MaxBlockBytes = 16 * 1024 * 1024;

    /// <summary>A generation is a Guid in "N" form: 32 lowercase hex digits.</summary>
    public static bool IsGeneration(string? text) => text != null && Generation().IsMatch(text);

    public static void ValidateLocation(BlockLocation location)
    {
        // The last test is written as a subtraction so that it cannot overflow itself. For
        // example, Offset long.MaxValue - 10 with Length 11 is rejected.
        if (!PackName.IsValid(location.Pack) || location.Offset < 0 || location.Length < 1 || location.Length > MaxBlockBytes
            || location.Offset > long.MaxValue - location.Length)
            throw new InvalidDataException("Invalid block location.");
    }

    [GeneratedRegex("^[0-9a-f]{32}$", RegexOptions.CultureInvariant)]
    private static partial Regex Generation();
}

/// <summary>Relative paths of the store's files.</summary>
internal static class StorePaths
{
    /// <summary>
    /// All these paths are relative and use forward slashes; callers pass them to SafePaths
    /// together with the store root.
    /// </summary>
    public const string Active = "Data/active.json";
    public const string Staging = "Local/Updates/Staging/";
    public static string Pack(string name) => "Data/Packs/" + name;
    /// <summary>
    /// A generation's manifest, signature and block index share the generation as base name and
    /// differ only by extension.
    /// </summary>
    public static string Manifest(string generation) => "Data/Releases/" + generation + ".json";
    public static string Signature(string generation) => "Data/Releases/" + generation + ".sig";
    public static string Blocks(string generation) => "Data/Releases/" + generation + ".blocks";
    public static string DamageMark(string pack) => "Local/Damaged/" + pack;
}

/// <summary>The committed release of a store.</summary>
internal sealed record ActiveStore(long Version, ContentHash ReleaseId, string Generation);

internal static class PackStore
{
    /// <summary>The active release; null when none is committed, <see cref="InvalidDataException"/> when the record is malformed.</summary>
    public static ActiveStore? ReadActive(string root)
    {
        byte[] bytes;
        // The read is capped at 4096 bytes. A missing file or a missing folder both mean that no
        // release is committed, so the method returns null instead of throwing.
        try { bytes = SafePaths.ReadBounded(root, StorePaths.Active, 4096); }
        catch (FileNotFoundException) { return null; }
        catch (DirectoryNotFoundException) { return null; }
        try
        {
            var active = JsonSerializer.Deserialize<ActiveStore>(bytes, Json);
            // Generation must have the 32-hex form because it is later used to build paths under
            // Data/Releases.
            if (active == null || active.Version < 1 || active.ReleaseId == default || !LocalStore.IsGeneration(active.Generation))
                throw new InvalidDataException("Malformed active store record.");
            return active;
        }
        catch (JsonException e) { throw new InvalidDataException("Malformed active store record.", e); }
    }

    /// <summary>The commit point of an install.</summary>
    public static void WriteActive(string root, ActiveStore active) =>
        SafePaths.AtomicWrite(SafePaths.Under(root, StorePaths.Active), JsonSerializer.SerializeToUtf8Bytes(active, Json));

    /// <summary>The block index of a generation: hash to location.</summary>
    public static Dictionary<ContentHash, BlockLocation> ReadIndex(string root, string generation)
    {
        var index = new Dictionary<ContentHash, BlockLocation>();
        // The index is decoded as strict UTF-8 and read up to 64 MiB.
        string text = FormatText.StrictUtf8.GetString(SafePaths.ReadBounded(root, StorePaths.Blocks(generation), 64 * 1024 * 1024));
        // Empty lines are dropped, so the trailing newline that WriteIndex writes produces no
        // entry.
        foreach (string line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] f = line.Split(' ');
            // Each line needs exactly four space-separated fields. NumberStyles.None rejects signs
            // and whitespace, so "-1" or "+5" as an offset makes the whole index malformed.
            if (f.Length != 4 || !ContentHash.TryParse(f[0], out var hash)
                || !long.TryParse(f[2], NumberStyles.None, CultureInfo.InvariantCulture, out long offset)
                || !int.TryParse(f[3], NumberStyles.None, CultureInfo.InvariantCulture, out int length))
                throw new InvalidDataException("Malformed block index.");
            var location = new BlockLocation(f[1], offset, length);
            LocalStore.ValidateLocation(location);
            // If a hash appears twice, the later line replaces the earlier one without any error.
            index[hash] = location;
        }
        return index;
    }

    public static void WriteIndex(string root, string generation, IEnumerable<KeyValuePair<ContentHash, BlockLocation>> blocks)
    {
        var text = new System.Text.StringBuilder();
        // This writes the same four-field format that ReadIndex parses, in the order the blocks
        // are enumerated. The locations are not validated here.
        foreach (var (hash, at) in blocks)
            text.Append(hash).Append(' ').Append(at.Pack).Append(' ').Append(at.Offset.ToString(CultureInfo.InvariantCulture))
                .Append(' ').Append(at.Length.ToString(CultureInfo.InvariantCulture)).Append('\n');
        SafePaths.AtomicWrite(SafePaths.Under(root, StorePaths.Blocks(generation)), FormatText.StrictUtf8.GetBytes(text.ToString()));
    }

    /// <summary>
    /// Web defaults use camelCase names and match property names without regard to case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
