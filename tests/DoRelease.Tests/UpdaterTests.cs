/*
 * Tests GameUpdater, which fetches a signed catalog, picks a plan and carries it out. Each test
 * gets an updater from Updater with the shared test key, a store in a temporary folder, and a
 * transport factory that by default maps every URI to the published site folder. Plans come from
 * PrepareAsync and run through ExecuteAsync, which Run chains. The tests cover plan kinds,
 * signature and rollback checks against the stored catalog checkpoint, damage marks, offline
 * fallback, failing or silent hosts, Android app staging and error classification.
 */
using System.Net;
using System.Security.Cryptography;
using DoRelease.Core;
using DoRelease.Http;
using DoRelease.Tests.Support;
using Xunit;

namespace DoRelease.Tests;

public class UpdaterTests
{
    private static readonly Dictionary<string, string> Files = new() { ["Game/Player.exe"] = Releases.Unique(6000) };
    private static readonly Dictionary<string, string> Resources = new() { ["maps/a.bin"] = Releases.Unique(10000) };

    /// <summary>A root on 127.0.0.1 where nothing listens: every request fails to connect.</summary>
    private static IContentTransport Refused() => new HttpContentTransport(new Uri("https://127.0.0.1:1/"), new SocketsHttpHandler());

    private static GameUpdater Updater(TempDir dir, Func<Uri, IContentTransport>? factory = null, Action<GameUpdaterOptions>? more = null)
    {
        // The updater gets only the public half of the shared key, so it can check signatures but
        // not make them.
        var key = RSA.Create();
        key.ImportFromPem(Releases.PublicPem);
        var options = new GameUpdaterOptions
        {
            StoreRoot = dir.Full("store"), PublisherKey = key, CatalogRoots = [new Uri("https://127.0.0.1:3/")],
            TransportFactory = factory ?? (_ => new DirectoryContentTransport(dir.Full("site"))), FreeSpace = _ => long.MaxValue,
            Download = new RangeDownloaderOptions { Parallel = 2, Attempts = 3 }, OfflineFallback = true,
        };
        more?.Invoke(options);
        return new GameUpdater(options);
    }

    private static async Task<InstallResult?> Run(GameUpdater updater, bool repair = false)
    {
        // repair asks for a repair plan even when the store is current.
        var plan = await updater.PrepareAsync(repair, null);
        return await updater.ExecuteAsync(plan, null);
    }

    [Fact]
    public async Task Install_through_the_updater_commits_catalog_and_logs_the_download()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using var updater = Updater(dir);

        var plan = await updater.PrepareAsync();
        Assert.Equal(UpdateKind.Install, plan.Kind);
        var result = await updater.ExecuteAsync(plan, null);

        Assert.Equal(1, result!.Version);
        Assert.Equal(1, updater.InstalledVersion);
        // The committed checkpoint carries the id of the catalog the plan was built from.
        Assert.Equal(plan.CatalogId, CatalogStore.ReadCheckpoint(dir.Full("store"))!.Id);
        Assert.Contains("\"scope\":\"game\"", File.ReadAllText(dir.Full("store/" + GameUpdater.LogPath)));
        Assert.True(updater.LastTelemetry!.Requests > 0);
        Assert.Equal(Files["Game/Player.exe"], File.ReadAllText(dir.Full("store/Game/Player.exe")));
    }

    [Fact]
    public async Task Plans_are_up_to_date_update_or_repair()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using var updater = Updater(dir);
        await Run(updater);

        Assert.Equal(UpdateKind.UpToDate, (await updater.PrepareAsync()).Kind);
        // A current store gets no work unless repair is asked for; publishing version 2 turns the
        // next plan into an update from 1 to 2.
        Assert.Equal(UpdateKind.Repair, (await updater.PrepareAsync(true, null)).Kind);
        Releases.Publish(dir, 2, new() { ["Game/Player.exe"] = "v2" }, Resources);
        var update = await updater.PrepareAsync();
        Assert.Equal(UpdateKind.Update, update.Kind);
        Assert.Equal((1, 2), (update.InstalledVersion, update.TargetVersion));
    }

    [Fact]
    public async Task Trust_refuses_bad_signatures_old_catalogs_rollbacks_identity_changes_and_minimums()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        // The signed version-1 catalog is kept so it can be replayed after version 2 is installed.
        byte[] oldJson = File.ReadAllBytes(dir.Full("site/catalog/live.json")), oldSig = File.ReadAllBytes(dir.Full("site/catalog/live.sig"));
        string manifest = Releases.Publish(dir, 2, Files, Resources);
        using var updater = Updater(dir);

        // Flipping the last byte twice restores the file. A broken manifest signature and a broken
        // catalog signature each make prepare throw.
        void Flip(string path) { var b = File.ReadAllBytes(dir.Full(path)); b[^1] ^= 1; File.WriteAllBytes(dir.Full(path), b); }
        Flip("site/" + manifest[..^4] + "sig");
        await Assert.ThrowsAsync<HostDataException>(() => updater.PrepareAsync());
        Flip("site/" + manifest[..^4] + "sig");
        Flip("site/catalog/live.sig");
        await Assert.ThrowsAsync<HostDataException>(() => updater.PrepareAsync());
        Flip("site/catalog/live.sig");
        await Run(updater);
        // The checkpoint after installing version 2 is the reference for the rollback checks
        // below.
        var checkpoint = CatalogStore.ReadCheckpoint(dir.Full("store"));

        File.WriteAllBytes(dir.Full("site/catalog/live.json"), oldJson);
        File.WriteAllBytes(dir.Full("site/catalog/live.sig"), oldSig);
        await Assert.ThrowsAsync<HostDataException>(() => updater.PrepareAsync());   // older than the checkpoint
        Releases.Publish(dir, 1, Files, Resources);
        await Assert.ThrowsAsync<HostDataException>(() => updater.PrepareAsync());   // rolls back version 2
        // The refused catalogs leave the stored checkpoint unchanged.
        Assert.Equal(checkpoint, CatalogStore.ReadCheckpoint(dir.Full("store")));
        Releases.Publish(dir, 2, new() { ["Game/Player.exe"] = "other" }, Resources);
        await Assert.ThrowsAsync<HostDataException>(() => updater.PrepareAsync());   // version 2 names other content

        using var other = new TempDir();
        Releases.Publish(other, 1, Files, Resources);
        // A minimum catalog version of 100 refuses the version-1 catalog. A minimum release
        // version of 2 ends in ReleaseBelowMinimumException, with Offline false because the
        // catalog was reached.
        using var strict = Updater(other, more: o => o.MinimumCatalogVersion = 100);
        await Assert.ThrowsAsync<HostDataException>(() => strict.PrepareAsync());
        using var newer = Updater(other, more: o => o.MinimumReleaseVersion = 2);
        var below = await Assert.ThrowsAsync<ReleaseBelowMinimumException>(() => newer.PrepareAsync());
        Assert.False(below.Offline);
    }

    [Fact]
    public async Task A_damage_mark_on_an_installed_pack_refetches_its_broken_block_and_is_cleared()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using var updater = Updater(dir);
        await Run(updater);
        string pack = Directory.GetFiles(dir.Full("store/Data/Packs"))[0];
        Assert.True(DamageMarks.TryMark(dir.Full("store"), Path.GetFileName(pack)));
        // Zeroing byte 10 breaks one block of the marked pack.
        using (var stream = new FileStream(pack, FileMode.Open)) { stream.Position = 10; stream.WriteByte(0); }

        var plan = await updater.PrepareAsync();
        Assert.Equal(UpdateKind.Repair, plan.Kind);
        await updater.ExecuteAsync(plan, null);

        // Telemetry shows between 1 and 4096 bytes, at most one block, and the mark is cleared
        // once the repair is done.
        Assert.InRange(updater.LastTelemetry!.Bytes, 1, 4096); // the one broken block
        Assert.Empty(DamageMarks.Read(dir.Full("store"), false));
    }

    [Fact]
    public async Task Offline_fallback_serves_an_installed_store_and_refuses_an_empty_one()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources);
        using (var online = Updater(dir)) await Run(online);

        // Every transport now fails to connect; with offline fallback, the installed store still
        // yields an up-to-date plan marked offline.
        using var offline = Updater(dir, _ => Refused());
        var plan = await offline.PrepareAsync();
        Assert.True(plan.Offline);
        Assert.Equal(UpdateKind.UpToDate, plan.Kind);

        using var empty = new TempDir();
        using var none = Updater(empty, _ => Refused());
        // With nothing installed there is nothing to fall back on, so prepare fails with
        // CatalogUnreachableException.
        await Assert.ThrowsAsync<CatalogUnreachableException>(() => none.PrepareAsync());
    }

    [Fact]
    public async Task Content_roots_that_lack_the_content_or_fail_are_passed_over()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources, contentRoot: "https://127.0.0.1:1/,https://127.0.0.1:2/,https://127.0.0.1:3/");
        // Content roots are on ports 1, 2 and 3. The first has no files, the second refuses
        // connections, and only the third serves the site. The default catalog root, also on port
        // 3, reads the site as well.
        using var updater = Updater(dir, uri => uri.Port switch
        {
            1 => new DirectoryContentTransport(dir.Full("empty")),
            2 => Refused(),
            _ => new DirectoryContentTransport(dir.Full("site")),
        });

        Assert.Equal(1, (await Run(updater))!.Version);
    }

    [Fact]
    public async Task A_host_that_goes_silent_mid_body_gives_way_to_another_for_catalog_and_content()
    {
        using var dir = new TempDir();
        Releases.Publish(dir, 1, Files, Resources, contentRoot: "https://127.0.0.1:1/,https://127.0.0.1:2/");
        // Answers every request with the real file's head, then sends four bytes and stays silent.
        using var silent = new TlsServer(head =>
        {
            // The request target, the second word of the head, is joined to the site folder to
            // find the real file. A Range header picks the slice; otherwise the whole file is
            // declared.
            byte[] file = File.ReadAllBytes(dir.Full("site" + head.Split(' ')[1]));
            var range = System.Text.RegularExpressions.Regex.Match(head, @"bytes=(\d+)-(\d+)");
            int from = range.Success ? int.Parse(range.Groups[1].Value) : 0, to = range.Success ? int.Parse(range.Groups[2].Value) : file.Length - 1;
            string status = range.Success ? $"206 Partial Content\r\nContent-Range: bytes {from}-{to}/{file.Length}" : "200 OK";
            // Content-Length promises the whole range but only four bytes follow, and hold keeps
            // the connection open, so the client gets neither more data nor an end of stream.
            return TlsServer.Response($"HTTP/1.1 {status}\r\nContent-Length: {to - from + 1}", file[from..(from + 4)]);
        }, hold: true);
        // Catalog root 4 and content root 1 reach the silent server with a 300 ms idle limit.
        // Ports 3 and 2 read the site, so each fetch must give up on the silent host and move on.
        using var updater = Updater(dir, uri => uri.Port is 1 or 4
            ? silent.Transport(TimeSpan.FromMilliseconds(300))
            : new DirectoryContentTransport(dir.Full("site")),
            o => o.CatalogRoots = [new Uri("https://127.0.0.1:4/"), new Uri("https://127.0.0.1:3/")]);

        // The 30-second bound fails the test, rather than hanging it, if the updater keeps waiting
        // on the silent host.
        Assert.Equal(1, (await Run(updater).WaitAsync(TimeSpan.FromSeconds(30)))!.Version);
    }

    [Fact]
    public async Task Android_app_packages_are_planned_staged_and_checked_for_their_id()
    {
        using var dir = new TempDir();
        dir.Write("app.apk", Releases.Unique(7000));
        // The release carries an app package with version code 5 while the updater reports 4, and
        // the plan then carries the app.
        Releases.Publish(dir, 1, Files, Resources, platform: ReleasePlatform.Android, more: r => r with { App = dir.Full("app.apk"), AppId = "com.example.game", AppVersionCode = 5 });
        Action<GameUpdaterOptions> android = o => { o.Platform = ReleasePlatform.Android; o.AppPackageId = "com.example.game"; o.AppVersionCode = 4; };
        using var updater = Updater(dir, more: android);

        var plan = await updater.PrepareAsync();
        Assert.NotNull(plan.App);
        // ExecuteAsync refuses an app plan; StageAppAsync stages the package, and the staged file
        // matches the published one byte for byte.
        await Assert.ThrowsAsync<InvalidOperationException>(() => updater.ExecuteAsync(plan, null));
        string staged = await updater.StageAppAsync(plan, null);
        Assert.Equal(File.ReadAllBytes(dir.Full("app.apk")), File.ReadAllBytes(staged));

        using var foreign = Updater(dir, more: o => { android(o); o.AppPackageId = "com.other.game"; });
        // An updater expecting a different package id refuses the same release.
        await Assert.ThrowsAsync<HostDataException>(() => foreign.PrepareAsync());
    }

    [Fact]
    public void Errors_are_classified_and_coded()
    {
        // 10054 in hex is 2746, which becomes the last four digits of the code; the letter and the
        // failure number passed in form the prefix.
        var transient = new ContentTransferException(TransferFailure.Connect, "x", new System.Net.Sockets.SocketException(10054), ResponseDiagnostics.Local);
        var missing = new HostDataException("x", new ContentMissingException("content/a.bin"));
        // The low 16 bits of this HResult are 0x0070, which give the last four digits of the code
        // below.
        var full = new IOException("x", unchecked((int)0x80070070));
        var forged = new HostDataException("x", new CryptographicException("x"));

        Assert.True(UpdateErrors.IsTransient(transient));
        // A connection failure counts as transient; missing content does not. Wrapped in
        // HostDataException, missing content is classed as a server failure.
        Assert.False(UpdateErrors.IsTransient(missing.InnerException!));
        // A CryptographicException is classed as Corrupt on its own but as Rejected when wrapped
        // in HostDataException.
        Assert.Equal([UpdateFailure.Network, UpdateFailure.Server, UpdateFailure.NoSpace, UpdateFailure.Rejected, UpdateFailure.Corrupt],
            new Exception[] { transient, missing, full, forged, forged.InnerException! }.Select(UpdateErrors.Classify));
        Assert.Equal("D2-2746", UpdateErrors.FailureCode('D', (int)UpdateErrors.Classify(transient), transient));
        Assert.Equal("D4-0070", UpdateErrors.FailureCode('D', (int)UpdateErrors.Classify(full), full));
        Assert.Equal("C0-0000", UpdateErrors.FailureCode('C', 0, null));
    }
}
