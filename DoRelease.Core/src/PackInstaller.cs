/*
 * Installs a release into a fresh pack generation in two calls that must run in order.
 * PrepareAsync takes the store writer lock, reads the active generation's index, manifest and
 * damage marks, and sorts each resource block into a copy or a download and each program file into
 * kept or to-assemble. It optionally hashes what it keeps, and checks free space. ExecuteAsync
 * copies and downloads blocks into new packs and writes file blocks into staging files,
 * journalling each step so a later run can skip it. It then verifies the assembled files, writes
 * the generation's index, manifest and signature, moves the files into place and writes the active
 * store. PreparedInstall carries the plan between the two calls and owns the writer and journal.
 */
using System.Security.Cryptography;

namespace DoRelease.Core;

/// <summary>A progress report of an install. Each report is a new object, so readers may hold on to it.</summary>
public sealed class InstallProgress
{
    /// <summary>Whether the game or the launcher is installed.</summary>
    public InstallScope Scope { get; init; }

    /// <summary>The step the install is in.</summary>
    public InstallPhase Phase { get; init; }

    /// <summary>Blocks copied or downloaded so far, of <see cref="Total"/>.</summary>
    public int Completed { get; init; }

    /// <summary>Blocks to copy or download in all.</summary>
    public int Total { get; init; }

    /// <summary>Bytes downloaded so far, of <see cref="DownloadTotalBytes"/>.</summary>
    public long DownloadedBytes { get; init; }

    /// <summary>Bytes to download in all.</summary>
    public long DownloadTotalBytes { get; init; }

    /// <summary>Bytes copied from the installed packs.</summary>
    public long ReusedBytes { get; init; }

    /// <summary>Bytes hashed so far by the scan, of <see cref="ScanTotalBytes"/>.</summary>
    public long ScannedBytes { get; init; }

    /// <summary>Bytes the scan hashes in all.</summary>
    public long ScanTotalBytes { get; init; }
}

/// <summary>How an install runs.</summary>
internal sealed class InstallOptions
{
    /// <summary>Hash every block and file that is kept (repair).</summary>
    public bool VerifyExisting { get; init; }
    public required RangeDownloaderOptions Download { get; init; }
    /// <summary>
    /// When null, RangeDownloader plans ranges with a default RangePlannerOptions.
    /// </summary>
    public RangePlannerOptions? Ranges { get; init; }
    /// <summary>
    /// Receives the byte count of each read of a range download.
    /// </summary>
    public required DownloadMeter Meter { get; init; }
    /// <summary>
    /// When set, gets one Request call for each range attempt.
    /// </summary>
    public DownloadTelemetry? Telemetry { get; init; }

    /// <summary>Free space that must remain after the install.</summary>
    public long ReserveBytes { get; init; }

    /// <summary>Free bytes of the drive holding the root; null asks the drive.</summary>
    public Func<string, long>? FreeSpace { get; init; }
}

/// <summary>What an install ended with.</summary>
public sealed class InstallResult
{
    /// <summary>The version now installed.</summary>
    public long Version { get; init; }

    /// <summary>A new launcher was installed into <see cref="Launcher"/>: start it from there.</summary>
    public bool RestartRequired { get; init; }

    /// <summary>Where the new launcher is; null when none was installed.</summary>
    public LauncherLocation? Launcher { get; init; }
}

/// <summary>A file to assemble from manifest blocks at <see cref="Target"/> (relative to the store root).</summary>
internal sealed record FileWork(string Target, long Length, ContentHash Hash, int[] Blocks)
{
    /// <summary>Positions of <see cref="Blocks"/> already written to the staging file.</summary>
    public HashSet<int> Done { get; } = new();
}

/// <summary>The checked plan of an install; owns the store writer and the journal until disposed.</summary>
internal sealed class PreparedInstall : IDisposable
{
    /// <summary>
    /// Only stores its arguments; Copies, Downloads, Files and the counters are filled in
    /// afterwards by PrepareAsync. The writer and journal become owned by this object and are
    /// released by Dispose.
    /// </summary>
    internal PreparedInstall(string root, VerifiedRelease release, InstallScope scope, string journalPath,
        FileStream writer, UpdateJournal journal, bool repair, IReadOnlyCollection<string> marks)
    {
        Root = root;
        Release = release;
        Scope = scope;
        JournalPath = journalPath;
        Writer = writer;
        Journal = journal;
        Repair = repair;
        Marks = marks;
    }

    internal string Root { get; }
    internal VerifiedRelease Release { get; }
    internal InstallScope Scope { get; }
    internal string JournalPath { get; }
    internal FileStream Writer { get; }
    internal UpdateJournal Journal { get; }

    /// <summary>Resource blocks to copy from the active generation's packs.</summary>
    internal Dictionary<ContentHash, BlockLocation> Copies { get; } = new();

    /// <summary>Resource blocks to download, by hash, with a manifest block of that hash.</summary>
    internal Dictionary<ContentHash, int> Downloads { get; } = new();
    /// <summary>
    /// Files that must be assembled in staging; their Done sets already hold positions finished by
    /// an earlier run.
    /// </summary>
    internal List<FileWork> Files { get; } = new();

    public bool Repair { get; }
    /// <summary>
    /// Reads only Downloads and Files.
    /// </summary>
    public bool HasWork => Downloads.Count > 0 || Files.Count > 0;

    /// <summary>The damage marks this prepare read.</summary>
    public IReadOnlyCollection<string> Marks { get; }
    /// <summary>
    /// Distinct packs among Copies that carry a damage mark.
    /// </summary>
    public int SuspectPacks { get; internal set; }
    /// <summary>
    /// Counts each scanned copy block once, and every block of each scanned kept file.
    /// </summary>
    public int ScannedBlocks { get; internal set; }
    /// <summary>
    /// Counts copy blocks that failed their hash, plus every block of a kept file found damaged.
    /// </summary>
    public int DamagedBlocks { get; internal set; }

    public void Dispose()
    {
        // The journal is released before the writer.
        Journal.Dispose();
        Writer.Dispose();
    }
}

/// <summary>
/// Installs a release into a new generation of the pack store: blocks that the active generation
/// holds are copied, the rest downloaded, program files assembled in staging and moved into place;
/// <c>Data/active.json</c> is the commit point. The journal lets a cancelled or failed run resume.
/// </summary>
internal static class PackInstaller
{
    /// <summary>
    /// Used as the HResult of the IOException thrown when the store writer cannot be taken.
    /// </summary>
    private const int SharingViolation = unchecked((int)0x80070020);

    /// <summary>
    /// The game path: the release journal, with one FileWork per manifest file.
    /// </summary>
    public static Task<PreparedInstall> PrepareAsync(string root, VerifiedRelease release, InstallOptions options,
        IProgress<InstallProgress>? progress, CancellationToken cancellationToken, FileStream? writer = null)
    {
        var manifest = release.Manifest;
        return PrepareAsync(root, release, InstallScope.Game, UpdateJournal.Release,
            manifest.Files.Select(f => new FileWork(f.Path, f.Length, f.Hash, f.Blocks)).ToList(),
            options, progress, cancellationToken, writer);
    }

    /// <summary>Prepares <paramref name="files"/> (and, for the game, the release's resources) under the store writer.</summary>
    internal static Task<PreparedInstall> PrepareAsync(string root, VerifiedRelease release, InstallScope scope, string journalPath,
        IReadOnlyList<FileWork> files, InstallOptions options, IProgress<InstallProgress>? progress,
        CancellationToken cancellationToken, FileStream? writer)
    {
        // A writer handed in by the caller is used as is; otherwise a null from TryAcquireWriter
        // means another process holds the store.
        writer ??= SafePaths.TryAcquireWriter(root) ?? throw new IOException("Another update holds the store.", SharingViolation);
        PreparedInstall? prepared = null;
        try
        {
            bool game = scope == InstallScope.Game;
            // Only the game reads damage marks; a launcher install works with an empty set.
            var marks = game ? DamageMarks.Read(root, removeStray: true) : new HashSet<string>();
            ActiveStore? active = game ? PackStore.ReadActive(root) : null;
            // The active generation, when there is one, is passed to the journal.
            var journal = UpdateJournal.OpenOrCreate(root, journalPath, active == null ? [] : [active.Generation]);
            prepared = new PreparedInstall(root, release, scope, journalPath, writer, journal, options.VerifyExisting, marks);
            var manifest = release.Manifest;
            // A missing or unreadable index leaves this empty, so every resource block is
            // downloaded.
            var oldIndex = active == null ? new() : Try(() => PackStore.ReadIndex(root, active.Generation)) ?? new();
            // A missing or malformed old manifest leaves this empty, so no game file counts as
            // already installed.
            var oldFiles = (active == null ? null : Try(() => ManifestCodec.Decode(SafePaths.ReadBounded(root, StorePaths.Manifest(active.Generation), PoolMetadata.MaxBytes))))
                ?.Files.ToDictionary(f => f.Path, StringComparer.Ordinal) ?? new();

            // The launcher scope loops over an empty list and plans no pack blocks.
            foreach (var resource in game ? manifest.Resources : [])
                foreach (int block in resource.Blocks)
                {
                    var hash = manifest.Blocks[block].Hash;
                    // Skips hashes an earlier run already stored, and hashes used more than once
                    // across resources, so each hash is planned once.
                    if (journal.Blocks.ContainsKey(hash) || prepared.Copies.ContainsKey(hash) || prepared.Downloads.ContainsKey(hash)) continue;
                    // A copy needs the pack to reach the block's end: a block at Offset 100 with
                    // Length 50 needs a pack of at least 150 bytes. A missing pack has length -1
                    // and fails.
                    if (oldIndex.TryGetValue(hash, out var at) && PackLength(root, at.Pack) >= at.Offset + at.Length) prepared.Copies[hash] = at;
                    else prepared.Downloads[hash] = block;
                }
            // Files left untouched; repair may hash them below.
            var kept = new List<FileWork>();
            foreach (var file in files)
            {
                // A launcher slot has no stored manifest: a file there is kept when its bytes are the release's.
                bool installed = game ? oldFiles.TryGetValue(file.Target, out var old) && old.Hash == file.Hash
                    : Try(() => HashFile(SafePaths.Under(root, file.Target))) == file.Hash;
                // The exact length is also required; FileLength returns -1 for a missing file, so
                // a missing file is never kept.
                if (installed && FileLength(root, file.Target) == file.Length) { kept.Add(file); continue; }
                // An installed file whose length is off is damage the scan would have found.
                if (installed) prepared.DamagedBlocks += file.Blocks.Length;
                // Picks up any progress the journal holds for this file before queueing it.
                AddFile(prepared, file);
            }

            // Repair hashes all it keeps; a damage mark makes the blocks of that pack suspect.
            var scanBlocks = prepared.Copies.Where(c => options.VerifyExisting || marks.Contains(c.Value.Pack)).ToList();
            // Without repair, kept files are not hashed.
            var scanFiles = options.VerifyExisting ? kept : [];
            prepared.SuspectPacks = prepared.Copies.Values.Select(c => c.Pack).Distinct().Count(marks.Contains);
            // Bytes, not blocks: two suspect blocks of 4 and 6 MiB plus a kept 10 MiB file give a
            // scanTotal of 20 MiB.
            long scanTotal = scanBlocks.Sum(c => (long)c.Value.Length) + scanFiles.Sum(f => f.Length), scanned = 0;
            void Report() => progress?.Report(new InstallProgress { Scope = scope, Phase = InstallPhase.Scanning, ScannedBytes = scanned, ScanTotalBytes = scanTotal });
            Report();
            foreach (var (hash, at) in scanBlocks)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // An unreadable block comes back null and is handled like a hash mismatch.
                byte[]? bytes = Try(() => ReadBlock(root, at));
                prepared.ScannedBlocks++;
                if (bytes == null || ReleaseFormat.Hash(bytes) != hash)
                {
                    prepared.Copies.Remove(hash);
                    // Copies can be changed here because scanBlocks is a separate list. The
                    // download uses the first manifest block carrying this hash.
                    prepared.Downloads[hash] = Array.FindIndex(manifest.Blocks, b => b.Hash == hash);
                    prepared.DamagedBlocks++;
                }
                scanned += at.Length;
                Report();
            }
            foreach (var file in scanFiles)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A scanned file counts all its blocks, matching how DamagedBlocks counts it.
                prepared.ScannedBlocks += file.Blocks.Length;
                // An unreadable file hashes to null and is rebuilt like a changed one.
                if (Try(() => HashFile(SafePaths.Under(root, file.Target))) != file.Hash)
                {
                    AddFile(prepared, file);
                    prepared.DamagedBlocks += file.Blocks.Length;
                }
                scanned += file.Length;
                Report();
            }

            // Counts every byte written to new packs and staging plus the reserve, with nothing
            // subtracted for the old generation deleted afterwards.
            long required = prepared.Copies.Values.Sum(c => (long)c.Length)
                + prepared.Downloads.Values.Sum(b => (long)manifest.Blocks[b].Length)
                + prepared.Files.Sum(f => f.Length) + options.ReserveBytes;
            // The FreeSpace hook, when given, replaces the query of the drive holding the root.
            long available = options.FreeSpace?.Invoke(root) ?? new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace;
            if (required > available) throw new InsufficientDiskSpaceException(required, available);
            return Task.FromResult(prepared);
        }
        catch
        {
            // Once prepared exists, its Dispose releases both journal and writer. Before that only
            // the writer is open, including one passed in by the caller.
            if (prepared != null) prepared.Dispose();
            else writer.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Journal positions at or past the file's block count are dropped, so a stale entry cannot
    /// mark a missing position as done.
    /// </summary>
    private static void AddFile(PreparedInstall prepared, FileWork file)
    {
        // Finished blocks of the journal count only while their staging file is there, whole.
        if (prepared.Journal.FileBlocks.TryGetValue(file.Hash, out var done) && FileLength(prepared.Root, Staging(prepared, file)) == file.Length)
            file.Done.UnionWith(done.Where(i => i < file.Blocks.Length));
        prepared.Files.Add(file);
    }

    public static async Task<InstallResult> ExecuteAsync(PreparedInstall prepared, ContentSourcePool pool, InstallOptions options,
        IProgress<InstallProgress>? progress, CancellationToken cancellationToken)
    {
        string root = prepared.Root;
        var manifest = prepared.Release.Manifest;
        var journal = prepared.Journal;
        // Starts with what an earlier run stored, so the final index covers blocks skipped by
        // PrepareAsync.
        var stored = new Dictionary<ContentHash, BlockLocation>(journal.Blocks);
        var staging = new Dictionary<FileWork, FileStream>();
        // Maps each manifest block index to the file positions still missing it; one downloaded
        // block can feed several files or positions.
        var fileUses = prepared.Files.SelectMany(f => Enumerable.Range(0, f.Blocks.Length).Where(i => !f.Done.Contains(i)).Select(i => (File: f, Position: i)))
            .ToLookup(u => u.File.Blocks[u.Position]);
        // Distinct by block index, so a block both stored in a pack and used by a file is counted
        // once.
        long downloadTotal = prepared.Downloads.Values.Concat(fileUses.Select(g => g.Key)).Distinct().Sum(b => (long)manifest.Blocks[b].Length);
        int total = prepared.Copies.Count + prepared.Downloads.Count + fileUses.Count, completed = 0;
        long downloaded = 0, reused = 0;
        void Report(InstallPhase phase) => progress?.Report(new InstallProgress
        {
            Scope = prepared.Scope, Phase = phase, Completed = completed, Total = total, DownloadedBytes = downloaded,
            DownloadTotalBytes = downloadTotal, ReusedBytes = reused,
        });

        // Continues the pack numbering of packs the journal already lists for this generation.
        using (var packs = new PackWriter(root, journal.Generation, journal.Packs))
        {
            try
            {
                Report(InstallPhase.Downloading);
                foreach (var (hash, at) in prepared.Copies)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    byte[]? bytes = Try(() => ReadBlock(root, at));
                    // A block that changed since prepare is downloaded instead.
                    if (bytes == null || ReleaseFormat.Hash(bytes) != hash)
                    {
                        // The changed block falls back to a download; its bytes join the download
                        // total.
                        prepared.Downloads[hash] = Array.FindIndex(manifest.Blocks, b => b.Hash == hash);
                        downloadTotal += at.Length;
                        continue;
                    }
                    stored[hash] = packs.Append(bytes);
                    // Flushed to disk before the journal records it, so a resumed run never trusts
                    // a location whose bytes were lost.
                    packs.Flush();
                    journal.Append([JournalEntry.ForPack(hash, stored[hash])]);
                    reused += bytes.Length;
                    completed++;
                    Report(InstallPhase.Downloading);
                }

                // Launcher files take the launcher priority, game program files the program
                // priority; resource blocks use the data priority.
                int filePriority = prepared.Scope == InstallScope.Launcher ? FetchPriority.Launcher : FetchPriority.Program;
                // File needs come first, and the planner keeps the first need of a block, so a
                // block wanted by both a file and the packs gets the file's priority.
                var needs = fileUses.Select(g => new BlockNeed(g.Key, filePriority))
                    .Concat(prepared.Downloads.Values.Select(b => new BlockNeed(b, FetchPriority.Data)));
                await RangeDownloader.FetchAsync(pool, manifest, needs, options.Download, options.Ranges, options.Meter, options.Telemetry,
                    (block, bytes) =>
                    {
                        // RangeDownloader runs this callback under one lock, so stored, staging
                        // and the journal are never touched at once.
                        var hash = manifest.Blocks[block].Hash;
                        var entries = new List<JournalEntry>();
                        // The stored check skips a hash already written by the journal, a copy or
                        // an earlier block of the same hash.
                        if (prepared.Downloads.ContainsKey(hash) && !stored.ContainsKey(hash))
                        {
                            stored[hash] = packs.Append(bytes.Span);
                            packs.Flush();
                            entries.Add(JournalEntry.ForPack(hash, stored[hash]));
                        }
                        // Yields nothing for blocks only the packs need.
                        foreach (var (file, position) in fileUses[block])
                        {
                            if (!staging.TryGetValue(file, out var stream)) staging[file] = stream = OpenStaging(prepared, file);
                            // The offset is the sum of the preceding blocks' lengths: with lengths
                            // 4, 6 and 5, position 2 starts at byte 10.
                            stream.Position = file.Blocks.Take(position).Sum(b => (long)manifest.Blocks[b].Length);
                            stream.Write(bytes.Span);
                            stream.Flush(flushToDisk: true);
                            entries.Add(JournalEntry.ForFile(file.Hash, position));
                        }
                        // One journal batch per block, covering its pack entry and every file
                        // position it filled.
                        journal.Append(entries);
                        downloaded += bytes.Length;
                        completed++;
                        Report(InstallPhase.Downloading);
                    }, cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // Closed on success, failure and cancel alike; the staging files stay on disk for
                // a resumed run.
                foreach (var stream in staging.Values) stream.Dispose();
            }
        }

        Report(InstallPhase.Finalizing);
        foreach (var file in prepared.Files)
        {
            string path = SafePaths.Under(root, Staging(prepared, file));
            if (!File.Exists(path)) using (OpenStaging(prepared, file)) { } // an empty file has no blocks to write
            // Deleting the bad staging file also voids its journal positions, since AddFile counts
            // them only when the file is there at full length.
            if (HashFile(path) != file.Hash)
            {
                File.Delete(path);
                // Thrown before the index, manifest or active store are written, so the active
                // generation is untouched.
                throw new InvalidDataException("Assembled file does not match its hash: " + file.Target);
            }
        }
        string generation = journal.Generation;
        if (prepared.Scope == InstallScope.Game)
        {
            var resources = manifest.Resources.SelectMany(r => r.Blocks).Select(b => manifest.Blocks[b].Hash).Distinct();
            // stored holds every resource hash by now, from the journal, copies or downloads; the
            // dictionary indexer throws if one is missing.
            PackStore.WriteIndex(root, generation, resources.Select(h => new KeyValuePair<ContentHash, BlockLocation>(h, stored[h])));
            // Manifest and signature are written atomically beside the new generation's index.
            SafePaths.AtomicWrite(SafePaths.Under(root, StorePaths.Manifest(generation)), prepared.Release.ManifestBytes);
            SafePaths.AtomicWrite(SafePaths.Under(root, StorePaths.Signature(generation)), prepared.Release.Signature);
        }
        // Files move before the active store is written. A failed Apply throws and leaves the old
        // generation active.
        var applied = Apply(prepared);
        // Writing the active store is the commit point; the launcher scope has no such step.
        if (prepared.Scope == InstallScope.Game)
            PackStore.WriteActive(root, new ActiveStore(manifest.Version, prepared.Release.Id, generation));

        // Committed: what follows only tidies up.
        foreach (var op in applied.Where(o => o.HadOriginal)) TryDelete(op.Target + Aside);
        // The journal is closed before its file is deleted.
        journal.Dispose();
        UpdateJournal.Delete(root, prepared.JournalPath);
        TryDeleteDirectory(SafePaths.Under(root, StorePaths.Staging + generation));
        // Only the game replaces pack generations.
        if (prepared.Scope == InstallScope.Game) RemoveOtherGenerations(root, generation, prepared.Marks);
        // RestartRequired and Launcher stay at their defaults here.
        return new InstallResult { Version = manifest.Version };
    }

    /// <summary>Every block the resources use is indexed in packs long enough, and every program file is there with its length. No hashing.</summary>
    public static bool IsInstalled(string root, VerifiedRelease release, ActiveStore active)
    {
        var manifest = release.Manifest;
        // A missing or malformed index means not installed.
        var index = Try(() => PackStore.ReadIndex(root, active.Generation));
        if (index == null) return false;
        var ends = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (int block in manifest.Resources.SelectMany(r => r.Blocks))
        {
            if (!index.TryGetValue(manifest.Blocks[block].Hash, out var at)) return false;
            // Keeps the furthest end per pack: blocks at 0+100 and 500+50 in one pack need at
            // least 550 bytes.
            ends[at.Pack] = Math.Max(ends.GetValueOrDefault(at.Pack), at.Offset + at.Length);
        }
        // A release with no resource blocks leaves ends empty, which passes the first check.
        return ends.All(e => PackLength(root, e.Key) >= e.Value) && manifest.Files.All(f => FileLength(root, f.Path) == f.Length);
    }

    /// <summary>
    /// Suffix of an original file set aside while the new one moves in; removed only after the
    /// commit.
    /// </summary>
    private const string Aside = ".old";

    /// <summary>Moves the assembled files into place; originals are set aside and put back if a later move fails.</summary>
    private static List<ApplyOp> Apply(PreparedInstall prepared)
    {
        // Records each file before its final move, so a failing move is still rolled back.
        var applied = new List<ApplyOp>();
        try
        {
            foreach (var file in prepared.Files)
            {
                string source = SafePaths.Under(prepared.Root, Staging(prepared, file));
                string target = SafePaths.Under(prepared.Root, file.Target);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                bool had = File.Exists(target);
                // Overwrite drops any leftover aside copy from an earlier run.
                if (had) File.Move(target, target + Aside, overwrite: true);
                applied.Add(new ApplyOp(source, target, true, had));
                // The target has just been moved aside, so this move does not need overwrite.
                File.Move(source, target);
            }
            return applied;
        }
        catch
        {
            // Undoes in reverse order: each new file goes back to staging and its original is
            // restored.
            for (int i = applied.Count - 1; i >= 0; i--)
            {
                var op = applied[i];
                // Moves the new file back to staging so a later run finds it again.
                if (File.Exists(op.Target)) File.Move(op.Target, op.Source, overwrite: true);
                // Puts the original back from its aside copy.
                if (op.HadOriginal) File.Move(op.Target + Aside, op.Target, overwrite: true);
            }
            throw;
        }
    }

    /// <summary>
    /// Deletes every file in the packs and releases folders whose name lacks the generation string,
    /// matched by ordinal Contains.
    /// </summary>
    private static void RemoveOtherGenerations(string root, string generation, IReadOnlyCollection<string> marks)
    {
        foreach (string dir in new[] { "Data/Packs", "Data/Releases" })
        {
            var folder = new DirectoryInfo(SafePaths.Under(root, dir));
            if (!folder.Exists) continue;
            foreach (var file in folder.EnumerateFiles())
                if (!file.Name.Contains(generation, StringComparison.Ordinal)) TryDelete(file.FullName);
        }
        // Clears only the marks whose pack file is now gone.
        DamageMarks.Clear(root, marks.Where(m => !File.Exists(SafePaths.Under(root, StorePaths.Pack(m)))));
    }

    /// <summary>
    /// A path relative to the root: the staging folder, the journal's generation, then the target
    /// path.
    /// </summary>
    private static string Staging(PreparedInstall prepared, FileWork file) => StorePaths.Staging + prepared.Journal.Generation + "/" + file.Target;

    private static FileStream OpenStaging(PreparedInstall prepared, FileWork file)
    {
        string path = SafePaths.Under(prepared.Root, Staging(prepared, file));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // OpenOrCreate keeps earlier bytes for a resumed run, and FileShare.None keeps others out
        // while blocks are written.
        var stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        // Sized to the final length at once, so blocks can land in any order and AddFile's length
        // check sees a whole file.
        stream.SetLength(file.Length);
        return stream;
    }

    /// <summary>
    /// A pack too short for the block makes ReadExactly throw EndOfStreamException, an IOException,
    /// which the Try wrappers turn into null.
    /// </summary>
    private static byte[] ReadBlock(string root, BlockLocation at)
    {
        using var stream = new FileStream(SafePaths.Under(root, StorePaths.Pack(at.Pack)), FileMode.Open, FileAccess.Read, FileShare.Read);
        var bytes = new byte[at.Length];
        stream.Position = at.Offset;
        stream.ReadExactly(bytes);
        return bytes;
    }

    internal static ContentHash HashFile(string path)
    {
        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // SHA-256 of the whole file.
        return ContentHash.FromDigest(SHA256.HashData(stream));
    }

    private static long PackLength(string root, string pack) => FileLength(root, StorePaths.Pack(pack));

    private static long FileLength(string root, string relative)
    {
        var info = new FileInfo(SafePaths.Under(root, relative));
        // Returns -1 for a missing file, so it never equals a real length, zero included.
        return info.Exists ? info.Length : -1;
    }

    /// <summary>The value, or null when the local files are missing, unreadable or malformed.</summary>
    private static T? Try<T>(Func<T> read) where T : class
    {
        // Any other exception type still propagates.
        try { return read(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return null; }
    }

    /// <summary>
    /// The hash variant does not catch InvalidDataException.
    /// </summary>
    private static ContentHash? Try(Func<ContentHash> read)
    {
        try { return read(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    private static void TryDelete(string path)
    {
        // Cleanup only: a failed delete is ignored.
        try { File.Delete(path); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    private static void TryDeleteDirectory(string path)
    {
        // Cleanup only: a failed recursive delete is ignored.
        try { if (Directory.Exists(path)) Directory.Delete(path, true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Appends blocks to the generation's packs, starting a new pack past 1 GiB.</summary>
    private sealed class PackWriter : IDisposable
    {
        /// <summary>
        /// 1 GiB.
        /// </summary>
        private const long MaxPackBytes = 1L << 30;
        private readonly string _root, _generation;
        /// <summary>
        /// Starts at the highest sequence found among the existing packs, so the first append
        /// reopens the last pack.
        /// </summary>
        private int _sequence;
        private FileStream? _stream;

        public PackWriter(string root, string generation, Dictionary<string, long> existing)
        {
            _root = root;
            _generation = generation;
            foreach (string name in existing.Keys)
                if (PackName.TryParse(name, out _, out _, out int sequence)) _sequence = Math.Max(_sequence, sequence);
        }

        public BlockLocation Append(ReadOnlySpan<byte> bytes)
        {
            // A new pack starts when none is open, or when a non-empty one would pass the limit:
            // at 1 GiB minus 10 bytes, a 20-byte block starts a new pack. A block larger than the
            // limit still goes into an empty pack.
            if (_stream == null || _stream.Length > 0 && _stream.Length + bytes.Length > MaxPackBytes)
            {
                // The closing pack is flushed to disk before the next sequence number is used.
                if (_stream != null) { _stream.Flush(true); _stream.Dispose(); _sequence++; }
                string path = SafePaths.Under(_root, StorePaths.Pack(PackName.Format(_generation, _sequence)));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Opening at the end appends after any bytes the pack already holds.
                _stream = new FileStream(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                _stream.Seek(0, SeekOrigin.End);
            }
            // The offset is the pack length before the write.
            var location = new BlockLocation(PackName.Format(_generation, _sequence), _stream.Length, bytes.Length);
            _stream.Write(bytes);
            return location;
        }

        /// <summary>
        /// Flushes through to disk, not just the stream buffer.
        /// </summary>
        public void Flush() => _stream?.Flush(flushToDisk: true);

        public void Dispose()
        {
            // Flushes to disk before closing.
            Flush();
            _stream?.Dispose();
        }
    }
}
