/*
 * Keeps a durable, append-only record of update progress so that an interrupted update can pick up
 * again from its own generation of pack files. OpenOrCreate first tries TryLoad, which replays the
 * trusted prefix of entries, deletes or trims this generation's packs to match, and rewrites the
 * journal in compact form. If TryLoad gives nothing back, OpenOrCreate starts a fresh file under a
 * new random generation. The caller reads the Blocks, Packs and FileBlocks maps, adds progress
 * through Append, and closes the handle with Dispose. Delete removes a journal file, and
 * PeekGeneration inspects only its header.
 */
using System.Text;

namespace DoRelease.Core;

// Disk form: "DORESUME3 <generation>" then "P <hash> <pack> <offset> <length>"
// for a verified file block and "F <hash> <index>" for a finished file block.
// Entries embed the pack name: resume keeps only those whose pack matches this
// generation and whose bytes are physically present.  Packs of this generation
// that no kept entry points into are removed; the rest are cut back to the end
// of their last kept entry.
sealed class UpdateJournal : IDisposable
{
    const string Header = "DORESUME3";
    /// <summary>
    /// Installation-relative journal paths; callers pass one of these as `relative`.
    /// </summary>
    internal const string Release = "Local/Updates/release.journal";
    internal const string Launcher = "Local/Updates/launcher.journal";
    internal const string App = "Local/Updates/app.journal";

    /// <summary>
    /// Held open for writing with FileShare.None until Dispose, so no other handle can open the
    /// journal meanwhile.
    /// </summary>
    readonly FileStream _stream;

    /// <summary>
    /// Private: instances come only from OpenOrCreate or TryLoad.
    /// </summary>
    UpdateJournal(FileStream stream, string generation,
        Dictionary<ContentHash, BlockLocation> blocks,
        Dictionary<string, long> packs, Dictionary<ContentHash, HashSet<int>> fileBlocks)
    {
        _stream = stream;
        Generation = generation;
        Blocks = blocks;
        Packs = packs;
        FileBlocks = fileBlocks;
    }

    public string Generation { get; }
    /// <summary>
    /// Blocks maps a content hash to its verified pack location. Packs maps a pack name to the
    /// length it is valid up to. FileBlocks maps a file hash to its finished block indexes. Append
    /// writes to disk only and never updates these maps.
    /// </summary>
    public Dictionary<ContentHash, BlockLocation> Blocks { get; }
    public Dictionary<string, long> Packs { get; }
    public Dictionary<ContentHash, HashSet<int>> FileBlocks { get; }

    // The generation a journal at `relative` declares, without resuming it; null
    // when absent or unreadable.  Reads only the first line.
    internal static string PeekGeneration(string installation, string relative)
    {
        try
        {
            string path = SafePaths.Under(installation, relative);
            if (!File.Exists(path))
                return null;
            using StreamReader reader = new(path, Encoding.ASCII);
            // An empty file reads as "", which splits into one field and so fails the length
            // check.
            string[] header = (reader.ReadLine() ?? "").Split(' ');
            return header.Length == 2 && header[0] == Header
                && LocalStore.IsGeneration(header[1]) ? header[1] : null;
        }
        catch (IOException)
        {
            // Only IOException is caught here; other exceptions, such as access errors, still
            // propagate.
            return null;          // vanished mid-read: treat as absent
        }
    }

    public static UpdateJournal OpenOrCreate(string installation, string relative,
        ICollection<string> committedGenerations)
    {
        string path = SafePaths.Under(installation, relative);
        // TryLoad returns null when the file is missing, oversized, or has an unacceptable header;
        // each of these falls through to a fresh journal.
        UpdateJournal journal = TryLoad(installation, path, committedGenerations);
        if (journal is not null)
            return journal;

        // Format "N" gives 32 hex digits with no hyphens.
        string generation = Guid.NewGuid().ToString("N");
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // FileMode.Create truncates whatever file is already at this path.
        FileStream stream = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        try
        {
            byte[] header = Encoding.ASCII.GetBytes($"{Header} {generation}\n");
            stream.Write(header, 0, header.Length);
            // Flushed before the journal is returned, so the header is on disk ahead of any
            // appended entry.
            stream.Flush(flushToDisk: true);
        }
        catch
        {
            // Closes the handle before rethrowing, so a failed header write leaks no stream.
            stream.Dispose();
            throw;
        }
        return new(stream, generation,
            new Dictionary<ContentHash, BlockLocation>(),
            new Dictionary<string, long>(StringComparer.Ordinal),
            new Dictionary<ContentHash, HashSet<int>>());
    }

    /// <summary>
    /// Journals whose generation appears in `committed` are deleted instead of being resumed.
    /// </summary>
    static UpdateJournal TryLoad(string installation, string path,
        ICollection<string> committed)
    {
        if (!File.Exists(path))
            return null;
        // Anything above 64 MiB is not ours: this bounds the read and the
        // dictionaries themselves.
        if (new FileInfo(path).Length > 64L * 1024 * 1024)
        {
            File.Delete(path);     // an oversized journal is not resumed
            return null;
        }

        // Splitting on '\n' always yields at least one element. A file ending in a newline gets an
        // empty last element: "H\nP …\n" becomes ["H", "P …", ""], and the loop below reads only
        // index 1.
        string[] lines = File.ReadAllText(path, Encoding.ASCII).Split('\n');
        string[] header = lines[0].Split(' ');
        if (header.Length != 2 || header[0] != Header || !LocalStore.IsGeneration(header[1])
            || committed.Contains(header[1]))
        {
            File.Delete(path);    // an alien, torn or already committed header is not ours to resume
            return null;
        }
        string generation = header[1];
        string packDir = SafePaths.Under(installation, "Data/Packs");
        Dictionary<string, long> candidatePacks =
            new(StringComparer.Ordinal);
        if (Directory.Exists(packDir))
        {
            // Records each pack of this generation together with its current length on disk, which
            // becomes the upper bound for entries.
            foreach (FileInfo pak in new DirectoryInfo(packDir).EnumerateFiles("*.pak"))
            {
                if (PackName.TryParse(pak.Name, out string _, out string packGeneration, out _)
                    && packGeneration == generation)
                    candidatePacks[pak.Name] = pak.Length;
            }
        }

        Dictionary<ContentHash, BlockLocation> blocks = new();
        Dictionary<ContentHash, HashSet<int>> fileBlocks = new();
        Dictionary<string, long> packEnds =
            new(StringComparer.Ordinal);
        // Caps the block index accepted in F entries.
        const int maxBlocks = 32768;
        // The last line is either empty or torn, so it is never read.
        for (int index = 1; index < lines.Length - 1; index++)
        {
            string[] fields = lines[index].Split(' ');
            // F entries are kept without any pack check.
            if (fields.Length == 3 && fields[0] == "F")
            {
                if (!ContentHash.TryParse(fields[1], out ContentHash fileHash)
                    || !int.TryParse(fields[2], System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture, out int block)
                    || block > maxBlocks)
                    break;
                if (!fileBlocks.TryGetValue(fileHash, out HashSet<int> finished))
                    fileBlocks.Add(fileHash, finished = new());
                finished.Add(block);
                continue;
            }
            if (fields.Length != 5 || fields[0] != "P"
                || !ContentHash.TryParse(fields[1], out ContentHash hash)
                || !PackName.TryParse(fields[2], out string _, out string entryGeneration, out _)
                || entryGeneration != generation
                || !long.TryParse(fields[3],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out long offset)
                || !int.TryParse(fields[4],
                        System.Globalization.NumberStyles.None,
                        System.Globalization.CultureInfo.InvariantCulture,
                        out int length))
                break;
            BlockLocation location = new(fields[2], offset, length);
            // A location that fails validation also ends the trusted prefix.
            try { LocalStore.ValidateLocation(location); }
            catch (InvalidDataException) { break; }
            // An entry that goes back within its pack ends the trusted prefix.
            if (packEnds.TryGetValue(location.Pack, out long expectedOffset)
                && location.Offset < expectedOffset)
                break;
            // An entry whose pack is missing, whose bytes reach past the pack's length, or whose
            // hash is already kept is skipped without ending the prefix, and it leaves packEnds
            // unchanged.
            if (candidatePacks.TryGetValue(location.Pack, out long end)
                && location.Offset + location.Length <= end
                && blocks.TryAdd(hash, location))
            {
                packEnds[location.Pack] = location.Offset + location.Length;
            }
        }
        Dictionary<string, long> packs = new(StringComparer.Ordinal);
        // Pack lengths here are those measured before any entry was read.
        foreach ((string name, long length) in candidatePacks)
        {
            string fullPath = SafePaths.Under(installation, StorePaths.Pack(name));
            // A pack no kept entry points into is dead weight, not a resume base.
            if (!packEnds.TryGetValue(name, out long end))
                File.Delete(fullPath);
            else
            {
                // A 500-byte pack whose last kept entry ends at 300 is cut back to 300 and
                // flushed.
                if (length > end)
                {
                    using FileStream shrink = new(fullPath, FileMode.Open,
                        FileAccess.Write, FileShare.None);
                    shrink.SetLength(end);
                    shrink.Flush(flushToDisk: true);
                }
                // Packs records the trimmed end as the pack's valid length.
                packs[name] = end;
            }
        }
        // Replaces the journal with the header, then every kept P entry, then every F entry; the
        // dropped tail is gone from disk after this write.
        FileStream rewrite = new(path, FileMode.Create, FileAccess.Write, FileShare.None);
        try
        {
            // The capacity is only a sizing estimate of 120 characters per entry.
            StringBuilder compact = new($"{Header} {generation}\n", 64 + blocks.Count * 120);
            foreach (KeyValuePair<ContentHash, BlockLocation> pair in blocks)
                AppendLine(compact, JournalEntry.ForPack(pair.Key, pair.Value));
            foreach (KeyValuePair<ContentHash, HashSet<int>> pair in fileBlocks)
            {
                foreach (int block in pair.Value)
                    AppendLine(compact, JournalEntry.ForFile(pair.Key, block));
            }
            byte[] bytes = Encoding.ASCII.GetBytes(compact.ToString());
            rewrite.Write(bytes, 0, bytes.Length);
            rewrite.Flush(flushToDisk: true);
        }
        catch
        {
            // The file was already truncated when opened. An empty journal left behind is later
            // rejected by the header check.
            rewrite.Dispose();
            throw;
        }
        // The rewrite stream, positioned after the compacted content, becomes the append stream.
        return new(rewrite, generation, blocks, packs, fileBlocks);
    }

    static void AppendLine(StringBuilder text, JournalEntry entry)
    {
        // The P form is written when the entry carries a pack location, and the F form otherwise.
        // Invariant digits keep the numbers parseable by TryLoad's NumberStyles.None.
        if (entry.Pack is { } location)
            text.Append("P ").Append(entry.Hash).Append(' ').Append(location.Pack).Append(' ')
                .Append(location.Offset.ToString(System.Globalization.CultureInfo.InvariantCulture))
                .Append(' ')
                .Append(location.Length.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        else
            text.Append("F ").Append(entry.Hash).Append(' ')
                .Append(entry.FileBlock.ToString(
                    System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
    }

    public void Append(IReadOnlyList<JournalEntry> entries)
    {
        // An empty batch writes nothing and skips the disk flush.
        if (entries.Count == 0)
            return;
        // One buffer and one write for the whole batch.
        StringBuilder text = new(entries.Count * 120);
        for (int index = 0; index < entries.Count; index++)
            AppendLine(text, entries[index]);
        byte[] bytes = Encoding.ASCII.GetBytes(text.ToString());
        // Once the flush returns, the batch is durable; a line torn by a crash mid-write is the
        // one TryLoad never reads.
        _stream.Write(bytes, 0, bytes.Length);
        _stream.Flush(flushToDisk: true);
    }

    /// <summary>
    /// Removes only the journal file and leaves every pack in place; a missing file is a no-op.
    /// </summary>
    public static void Delete(string installation, string relative)
    {
        string path = SafePaths.Under(installation, relative);
        if (File.Exists(path))
            File.Delete(path);
    }

    public void Dispose()
    {
        // Closing the handle keeps the file on disk, so a later OpenOrCreate can resume it.
        _stream.Dispose();
    }
}
