/*
 * Exercises PackInstaller directly. Each test publishes a release, loads its signed manifest and
 * installs it into a temporary store in two steps: PrepareAsync scans and plans, then ExecuteAsync
 * fetches from a ContentSourcePool and commits. AssertWhole is the shared check that a finished
 * install left every expected file, an active record for the release and no journal. With
 * 4096-byte blocks, the program files make four blocks (9000 bytes in three, 2 in one) and the
 * resources make eight (20000 in five, 9000 in three), 38002 bytes in all.
 */
using DoRelease.Core;
using DoRelease.Tests.Support;
using Xunit;

namespace DoRelease.Tests;

public class StoreTests
{
    private static readonly Dictionary<string, string> Files = new() { ["Game/Player.exe"] = Releases.Unique(9000), ["Game/readme.txt"] = "hi" };
    private static readonly Dictionary<string, string> Resources = new() { ["maps/a.bin"] = Releases.Unique(20000), ["maps/b.bin"] = Releases.Unique(9000) };

    /// <summary>
    /// FreeSpace is a callback, so a test can report any free-space figure without touching the
    /// real disk. VerifyExisting is the repair switch that checks content already present.
    /// </summary>
    private static InstallOptions Options(long freeSpace = long.MaxValue, bool repair = false, DownloadMeter? meter = null) => new()
    {
        VerifyExisting = repair, FreeSpace = _ => freeSpace, Meter = meter ?? new(),
        Download = new RangeDownloaderOptions { Parallel = 1, Attempts = 3 },
        Ranges = new RangePlannerOptions { MaxRangeBytes = 4096 },
    };

    private static async Task<(InstallResult Result, InstallProgress? Last, PreparedInstall Prepared)> Install(string root, VerifiedRelease release,
        ContentSourcePool pool, InstallOptions? options = null, CancellationToken ct = default, Action<InstallProgress>? watch = null)
    {
        InstallProgress? last = null;
        var progress = new Sync<InstallProgress>(p => { last = p; watch?.Invoke(p); });
        // The prepared install is disposed when the method returns, after ExecuteAsync has used
        // it; callers only read its counters.
        using var prepared = await PackInstaller.PrepareAsync(root, release, options ?? Options(), progress, ct);
        return (await PackInstaller.ExecuteAsync(prepared, pool, options ?? Options(), progress, ct), last, prepared);
    }

    private static void AssertWhole(TempDir dir, VerifiedRelease release, Dictionary<string, string> files)
    {
        foreach (var (name, text) in files) Assert.Equal(text, File.ReadAllText(dir.Full("store/" + name)));
        var active = PackStore.ReadActive(dir.Full("store"))!;
        Assert.Equal(release.Id, active.ReleaseId);
        Assert.True(PackInstaller.IsInstalled(dir.Full("store"), release, active));
        // The journal is gone after a committed install; the cancel test checks that it stays
        // after an interrupted one.
        Assert.False(File.Exists(dir.Full("store/" + UpdateJournal.Release)));
    }

    [Fact]
    public async Task Update_copies_unchanged_blocks_downloads_changed_ones_and_drops_the_old_generation()
    {
        using var dir = new TempDir();
        string store = dir.Full("store");
        await Install(store, Releases.Load(dir, Releases.Publish(dir, 1, Files, Resources)), Releases.Pool(dir.Full("site")));
        string old = PackStore.ReadActive(store)!.Generation;
        var files = new Dictionary<string, string>(Files) { ["Game/readme.txt"] = "changed" };
        var resources = new Dictionary<string, string>(Resources) { ["maps/b.bin"] = Releases.Unique(100) };
        var release = Releases.Load(dir, Releases.Publish(dir, 2, files, resources));

        var (result, last, _) = await Install(store, release, Releases.Pool(dir.Full("site")));

        Assert.Equal(2, result.Version);
        // Only a.bin's 20000 bytes count as reused, and only b.bin's 100 new bytes plus the 7 of
        // "changed" are downloaded. The unchanged player appears in neither figure.
        Assert.Equal(20000, last!.ReusedBytes);
        Assert.Equal(100 + "changed".Length, last.DownloadedBytes);
        AssertWhole(dir, release, files);
        // No data file still carries the previous generation's name, so the old generation was
        // removed after the switch.
        Assert.DoesNotContain(Directory.GetFiles(dir.Full("store/Data"), "*", SearchOption.AllDirectories), p => p.Contains(old));
    }

    [Fact]
    public async Task A_cancelled_install_keeps_its_journal_and_resumes_without_fetching_again()
    {
        using var dir = new TempDir();
        string store = dir.Full("store");
        var release = Releases.Load(dir, Releases.Publish(dir, 1, Files, Resources));
        using var cts = new CancellationTokenSource();
        long before = 0;

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => Install(store, release, Releases.Pool(dir.Full("site")), ct: cts.Token,
            watch: p => { before = p.DownloadedBytes; if (p.Completed == 7) cts.Cancel(); }));
        Assert.True(File.Exists(dir.Full("store/" + UpdateJournal.Release)));

        var meter = new DownloadMeter();
        var (_, last, _) = await Install(store, release, Releases.Pool(dir.Full("site")), Options(meter: meter));

        Assert.InRange(before, 9002 + 1, 38001); // all four program-file blocks and some data blocks
        // The resumed run's meter plus what the first run had fetched add up to the release's
        // 38002 bytes, so nothing was fetched twice.
        Assert.Equal(9000 + 2 + 20000 + 9000, meter.ReceivedBytes + before);
        // The resumed run's download total covers only what was still missing.
        Assert.Equal(last!.DownloadTotalBytes, meter.ReceivedBytes);
        AssertWhole(dir, release, Files);
    }

    /// <summary>Version 1 installed in <c>store</c>, with the path of its pack.</summary>
    private static async Task<(string Store, VerifiedRelease Release, string Pack)> Installed(TempDir dir)
    {
        var release = Releases.Load(dir, Releases.Publish(dir, 1, Files, Resources));
        await Install(dir.Full("store"), release, Releases.Pool(dir.Full("site")));
        return (dir.Full("store"), release, Directory.GetFiles(dir.Full("store/Data/Packs"))[0]);
    }

    [Fact]
    public async Task Repair_finds_a_flipped_pack_byte_and_a_truncated_file_and_restores_them()
    {
        using var dir = new TempDir();
        var (store, release, pack) = await Installed(dir);
        byte[] bytes = File.ReadAllBytes(pack);
        // Byte 5000 lies in the pack's second 4096-byte block (bytes 4096 to 8191); the 4096
        // downloaded bytes asserted below show that this block is full size.
        bytes[5000] ^= 0xFF;
        File.WriteAllBytes(pack, bytes);
        // Five characters replace the 9000-byte player, so all three of its blocks are counted as
        // damaged and all 9000 bytes are fetched again.
        File.WriteAllText(dir.Full("store/Game/Player.exe"), "short");

        var (_, last, prepared) = await Install(store, release, Releases.Pool(dir.Full("site")), Options(repair: true));

        Assert.Equal(1 + 3, prepared.DamagedBlocks); // a pack block and the file's three
        Assert.Equal(4096 + 9000, last!.DownloadedBytes);
        AssertWhole(dir, release, Files);
    }

    [Fact]
    public async Task A_damage_mark_makes_its_pack_examined_and_only_real_damage_makes_work()
    {
        using var dir = new TempDir();
        var (store, release, pack) = await Installed(dir);
        // A mark on the pack makes prepare examine all eight of its blocks even outside repair
        // mode; while the pack is intact, no work results.
        Assert.True(DamageMarks.TryMark(store, Path.GetFileName(pack)));

        using (var sound = await PackInstaller.PrepareAsync(store, release, Options(), null, default))
        {
            Assert.Equal(1, sound.SuspectPacks);
            Assert.Equal(8, sound.ScannedBlocks);
            Assert.False(sound.HasWork);
        }
        using var stream = new FileStream(pack, FileMode.Open);
        // Zeroing byte 10 damages the pack's first block, so the same marked pack now yields one
        // damaged block.
        stream.Position = 10;
        stream.WriteByte(0);
        stream.Dispose();
        using var damaged = await PackInstaller.PrepareAsync(store, release, Options(), null, default);
        Assert.True(damaged.HasWork);
        Assert.Equal(1, damaged.DamagedBlocks);
    }

    [Fact]
    public async Task Install_errors_space_busy_store_corrupt_source_and_missing_content()
    {
        using var dir = new TempDir();
        string store = dir.Full("store");
        var release = Releases.Load(dir, Releases.Publish(dir, 1, Files, Resources));

        var space = await Assert.ThrowsAsync<InsufficientDiskSpaceException>(() => PackInstaller.PrepareAsync(store, release, Options(freeSpace: 1000), null, default));
        // With only 1000 bytes free, the reported need is the release's full 38002 bytes.
        Assert.Equal(9002 + 29000, space.RequiredBytes);
        // While the writer lock is held, a second prepare on the same store fails with an
        // IOException.
        using (SafePaths.TryAcquireWriter(store))
        {
            var busy = await Assert.ThrowsAsync<IOException>(() => PackInstaller.PrepareAsync(store, release, Options(), null, default));
            Assert.Equal(32, busy.HResult & 0xFFFF);
        }

        // The first source serves a flipped byte; its block is fetched from the second.
        string archive = release.Manifest.Archives[0].Path;
        byte[] bad = File.ReadAllBytes(dir.Full("site/" + archive));
        bad[100] ^= 1;
        // Writing an empty file first creates the bad folder tree; the next line fills the file
        // with the altered archive.
        dir.Write("bad/" + archive, "");
        File.WriteAllBytes(dir.Full("bad/" + archive), bad);
        await Install(store, release, Releases.Pool(dir.Full("bad"), dir.Full("site")));
        AssertWhole(dir, release, Files);

        using var other = new TempDir();
        // A pool rooted at an empty folder has no copy of the content, and the install ends in
        // ContentMissingException.
        await Assert.ThrowsAsync<ContentMissingException>(() => Install(other.Full("store"), release, Releases.Pool(other.Path)));
    }

    [Fact]
    public async Task A_speed_limit_holds_the_download_rate_and_the_meter_counts_every_byte()
    {
        using var dir = new TempDir();
        var release = Releases.Load(dir, Releases.Publish(dir, 1, resources: new() { ["big.bin"] = Releases.Unique(200_000) }));
        var meter = new DownloadMeter { BytesPerSecondLimit = 400_000 };
        var watch = System.Diagnostics.Stopwatch.StartNew();

        await Install(dir.Full("store"), release, Releases.Pool(dir.Full("site")), Options(meter: meter));

        // The meter counts every one of the 200000 bytes received.
        Assert.Equal(200_000, meter.ReceivedBytes);
        // 200 kB at 400 kB/s is 0.5 s, less the 0.25 s burst the meter allows.
        Assert.True(watch.Elapsed >= TimeSpan.FromSeconds(0.24), watch.Elapsed.ToString());
    }
}
