/*
 * Covers the transport layer on its own: how the directory transport reads files and maps
 * failures, and how ContentSourcePool spreads, cools down and gives up on sources under a
 * hand-moved clock. It also checks that PoolMetadata falls back to a slower source when faster
 * ones serve a copy the validator refuses, and how TransportKeys stores and checks a pinned public
 * key.
 */
using System.Security.Cryptography;
using System.Text;
using DoRelease.Core;
using DoRelease.Tests.Support;
using Xunit;

namespace DoRelease.Tests;

public class TransportTests
{
    [Fact]
    public async Task DirectoryTransport_reads_ranges_and_metadata_and_maps_failures()
    {
        using var dir = new TempDir();
        dir.Write("content/a.bin", "0123456789");
        var transport = new DirectoryContentTransport(dir.Path);

        // Offset 2 and length 4 give "2345". The last argument must match the file's 10 bytes; 11
        // is reported below as a protocol failure.
        using (var range = await transport.GetRangeAsync("content/a.bin", 2, 4, 10, default))
            Assert.Equal("2345", Encoding.ASCII.GetString(await TempDir.ReadAll(range)));
        Assert.Equal("0123456789", Encoding.ASCII.GetString((await transport.GetMetadataAsync("content/a.bin", 100, true, default)).Bytes));

        var missing = await Assert.ThrowsAsync<ContentTransferException>(() => transport.GetRangeAsync("content/b.bin", 0, 1, 10, default));
        Assert.Equal(TransferFailure.NotFound, missing.Kind);
        var length = await Assert.ThrowsAsync<ContentTransferException>(() => transport.GetRangeAsync("content/a.bin", 0, 1, 11, default));
        Assert.Equal(TransferFailure.Protocol, length.Kind);
    }

    [Fact]
    public void Pool_spreads_cools_down_honours_server_waits_and_exhausts_on_not_found()
    {
        var clock = new ManualClock();
        var options = new SourcePoolOptions { Clock = clock };
        var pool = new ContentSourcePool([new DirectoryContentTransport("a"), new DirectoryContentTransport("b")], options);

        var first = pool.TryAcquire("x").Source!;
        var second = pool.TryAcquire("x").Source!;
        Assert.NotSame(first, second);

        for (int i = 0; i < 3; i++)
        {
            // Three timeouts in a row. After each of the first two, first is still handed out when
            // second is passed to the call; only after the third is first put on cooldown.
            pool.Release(first, "x", 0, TimeSpan.Zero, TransferFailure.Timeout);
            if (i < 2) Assert.Same(first, pool.TryAcquire("x", second).Source);
        }
        Assert.True(first.CooldownRemaining > TimeSpan.Zero);

        var single = new ContentSourcePool([new DirectoryContentTransport("c")], options);
        var only = single.TryAcquire("x").Source!;
        // A server failure carrying a 20-second wait leaves the only source unavailable, and the
        // pool returns that wait as RetryIn instead of a source.
        single.Release(only, "x", 0, TimeSpan.Zero, TransferFailure.Server, TimeSpan.FromSeconds(20));
        var wait = single.TryAcquire("x");
        Assert.Null(wait.Source);
        Assert.Equal(TimeSpan.FromSeconds(20), wait.RetryIn);

        pool.Release(second, "x", 0, TimeSpan.Zero, TransferFailure.NotFound);
        // Ten minutes on the manual clock lets the cooled-down source be acquired again. Once it
        // too reports NotFound, no source is left and the pool reports exhaustion with that
        // reason.
        clock.Advance(TimeSpan.FromMinutes(10));
        var again = pool.TryAcquire("x").Source!;
        pool.Release(again, "x", 0, TimeSpan.Zero, TransferFailure.NotFound);
        var exhausted = pool.TryAcquire("x");
        Assert.True(exhausted.Exhausted);
        Assert.Equal(TransferFailure.NotFound, exhausted.ExhaustedReason);
    }

    [Fact]
    public async Task Metadata_refused_by_the_fast_sources_is_still_asked_of_the_slow_one_that_has_a_good_copy()
    {
        using var dir = new TempDir();
        foreach (var (name, copy) in new[] { ("a", "bad"), ("b", "bad"), ("c", "good") }) dir.Write(name + "/m", copy);
        var pool = Releases.Pool(dir.Full("a"), dir.Full("b"), dir.Full("c"));
        // Earlier downloads measured a as the fastest and c as the slowest.
        foreach (var speed in new[] { 3000, 2000, 1000 })
            pool.Release(pool.TryAcquire("x").Source, "x", speed, TimeSpan.FromSeconds(1), TransferFailure.None);

        // The validator refuses "bad" by throwing; with three attempts, the fetch still reaches c
        // after a and b fail.
        string text = await PoolMetadata.FetchAsync(pool, "m", b => Encoding.ASCII.GetString(b) is "good" and var t ? t : throw new InvalidDataException("refused"),
            new RangeDownloaderOptions { Attempts = 3 }, default, null);

        Assert.Equal("good", text);
    }

    [Fact]
    public void TransportKeys_stage_the_canonical_key_and_validate_refuses_other_forms()
    {
        using var dir = new TempDir();
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string pem = key.ExportSubjectPublicKeyInfoPem();
        string canonical = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());

        // Stage stores the key as the base64 of its SubjectPublicKeyInfo and returns the pin that
        // RelativePath turns into the stored location.
        string pin = TransportKeys.Stage(dir.Path, pem);

        string relative = TransportKeys.RelativePath(pin);
        byte[] stored = File.ReadAllBytes(System.IO.Path.Combine(dir.Path, relative));
        Assert.Equal(canonical, Encoding.ASCII.GetString(stored));
        TransportKeys.Validate(relative, stored);
        // Validate rejects the same key in PEM form, and the right bytes under the path of a pin
        // that isn't this key's.
        Assert.Throws<InvalidDataException>(() => TransportKeys.Validate(relative, Encoding.ASCII.GetBytes(pem)));
        Assert.Throws<InvalidDataException>(() => TransportKeys.Validate(TransportKeys.RelativePath(new string('0', 64)), stored));
    }
}
