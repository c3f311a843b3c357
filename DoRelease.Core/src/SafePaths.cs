namespace DoRelease.Core;

/// <summary>File access under a store root that cannot leave it.</summary>
public static class SafePaths
{
    internal const string WriterLock = "Local/Updates/store.lock";

    /// <summary>The full path of <paramref name="relative"/>, which must lie inside <paramref name="root"/>.</summary>
    public static string Under(string root, string relative)
    {
        if (string.IsNullOrEmpty(root) || string.IsNullOrEmpty(relative)) throw new InvalidDataException("Empty path.");
        string full = Path.GetFullPath(Path.Combine(root, relative));
        string top = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(top, StringComparison.Ordinal) || full.Length == top.Length)
            throw new InvalidDataException("Path leaves the store root.");
        return full;
    }

    /// <summary>Writes a temporary file beside <paramref name="path"/>, flushes it and puts it in place, so readers see the old or the new bytes.</summary>
    public static void AtomicWrite(string path, ReadOnlySpan<byte> bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(bytes);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temp, path, overwrite: true);
        }
        catch
        {
            try { File.Delete(temp); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    /// <summary>Reads a whole file under the root; one longer than <paramref name="maxBytes"/> is refused.</summary>
    public static byte[] ReadBounded(string root, string relative, int maxBytes)
    {
        using var stream = new FileStream(Under(root, relative), FileMode.Open, FileAccess.Read, FileShare.Read);
        if (stream.Length > maxBytes) throw new InvalidDataException("File exceeds its size bound.");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }

    /// <summary>Takes the store's writer lock; null when another writer holds it.</summary>
    public static FileStream? TryAcquireWriter(string root)
    {
        string path = Under(root, WriterLock);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { return null; }
    }
}
