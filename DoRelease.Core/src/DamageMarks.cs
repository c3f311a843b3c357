/*
 * Records damaged packs as empty marker files under the installation's Local/Damaged folder, reads
 * them back as a set of pack names, clears them, and appends a JSON summary line to a download
 * log. Marking and clearing skip invalid pack names and resolve the path through SafePaths.Under.
 * Read swallows the listed I/O and access errors and returns whatever names it gathered.
 */
using System.Text.Json;

namespace DoRelease.Core;

// 破损标记：每个已发现损坏的包在 `<安装目录>/Local/Damaged/<包名>` 落一个 0 字节文件，
// 进程终止后标记仍在。
internal static class DamageMarks
{
    // 只接受合法包名；任何失败都返回 false。
    public static bool TryMark(string installation, string pack)
    {
        // An invalid name returns false before any path is built or touched.
        if (!PackName.IsValid(pack)) return false;
        try
        {
            string mark = SafePaths.Under(installation, StorePaths.DamageMark(pack));
            Directory.CreateDirectory(Path.GetDirectoryName(mark)!);
            // FileMode.CreateNew throws if the mark already exists, so marking an already-marked
            // pack returns false even though the mark is present.
            using (new FileStream(mark, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1))
            {
            }

            // Disposing the stream leaves a zero-byte file that persists.
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    // 读出：枚举 Local/Damaged 的常规文件名作包名。removeStray：重解析点或非法包名的文件则删
    // （best-effort）；目录不理会。
    public static HashSet<string> Read(string installation, bool removeStray)
    {
        HashSet<string> result = new(StringComparer.Ordinal);
        try
        {
            DirectoryInfo dir = new(SafePaths.Under(installation, "Local/Damaged"));
            // A missing folder means no marks, so the result is an empty set.
            if (!dir.Exists) return result;
            foreach (FileSystemInfo e in dir.EnumerateFileSystemInfos())
            {
                if (e is FileInfo f)
                {
                    if ((f.Attributes & FileAttributes.ReparsePoint) == 0 && PackName.IsValid(f.Name))
                        result.Add(f.Name);
                    else if (removeStray)
                        TryDelete(f);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or System.Security.SecurityException)
        {
        }

        // If enumeration fails partway, the names added before the failure are still returned.
        return result;
    }

    // 清掉合法包名的破损标记。
    public static void Clear(string installation, IEnumerable<string> packs)
    {
        foreach (string pack in packs)
            if (PackName.IsValid(pack))
                try
                {
                    // A missing mark file is not an error for File.Delete, so clearing an unmarked
                    // pack does nothing.
                    File.Delete(SafePaths.Under(installation, StorePaths.DamageMark(pack)));
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
                {
                }
    }

    private static void TryDelete(FileInfo file)
    {
        try { file.Delete(); }
        catch (IOException) { } // 清扫是 best-effort
        catch (UnauthorizedAccessException) { }
    }

    // 动作日志一行：result、repair、marks/packs/blocks/damaged。
    public static void Log(
        string path, string result, bool repair, int marks, int packs, int blocks, int damaged)
    {
        // Each call writes one object with a UTC timestamp, and its scope field is always
        // "damage".
        DownloadLog.TryAppend(path, w =>
        {
            w.WriteStartObject();
            w.WriteString("scope", "damage");
            w.WriteString("time", DateTimeOffset.UtcNow);
            w.WriteString("result", result);
            w.WriteBoolean("repair", repair);
            w.WriteNumber("marks", marks);
            w.WriteNumber("packs", packs);
            w.WriteNumber("blocks", blocks);
            w.WriteNumber("damaged", damaged);
            w.WriteEndObject();
        });
    }
}
