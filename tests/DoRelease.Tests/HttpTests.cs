/*
 * Runs the HTTP content transport against a local https SiteHost and against a hand-written TLS
 * server. The first test checks that a ranged read returns exact bytes. It also checks that a
 * missing file, a size mismatch and a 206 answer for another range each surface as a
 * ContentTransferException of a given kind. The second test checks that the desktop handler
 * reaches a literal address. It also checks that a TLS failure on a named host replays through DoH
 * once and then leaves the name suspect.
 */
using System.Net;
using DoRelease.Core;
using DoRelease.Http;
using DoRelease.Tests.Support;
using ReleaseHost;
using Xunit;

namespace DoRelease.Tests;

public class HttpTests
{
    [Fact]
    public async Task HttpTransport_reads_exact_ranges_and_maps_missing_oversized_and_shifted_content()
    {
        using var dir = new TempDir();
        dir.Write("site/content/a.bin", "0123456789");
        await using var host = await SiteHost.StartAsync(dir.Full("site"), 0, http: false);
        using var transport = new HttpContentTransport(host.Root, Releases.Trusting(host));

        // Offset 3 and count 5 of the 10-byte file select "34567".
        using (var range = await transport.GetRangeAsync("content/a.bin", 3, 5, 10, default))
            Assert.Equal("34567"u8.ToArray(), await TempDir.ReadAll(range));
        var missing = await Assert.ThrowsAsync<ContentTransferException>(() => transport.GetRangeAsync("content/b.bin", 0, 1, 10, default));
        Assert.Equal(TransferFailure.NotFound, missing.Kind);
        // A declared size of 9 against the 10-byte file is a Protocol failure, while the exact
        // size of 10 passes on the next line.
        var oversized = await Assert.ThrowsAsync<ContentTransferException>(() => transport.GetMetadataAsync("content/a.bin", 9, true, default));
        Assert.Equal(TransferFailure.Protocol, oversized.Kind);
        Assert.Equal(10, (await transport.GetMetadataAsync("content/a.bin", 10, true, default)).Bytes.Length);

        // A host that answers 206 for another range than the one asked.
        using var shifting = new TlsServer(_ => TlsServer.Response("HTTP/1.1 206 Partial Content\r\nContent-Range: bytes 0-4/10\r\nContent-Length: 5", "01234"u8.ToArray()));
        using var shifted = shifting.Transport();
        // The fake answers bytes 0-4 although 3-7 were asked, so the transport must check
        // Content-Range and not trust the 206 status alone.
        var wrong = await Assert.ThrowsAsync<ContentTransferException>(() => shifted.GetRangeAsync("content/a.bin", 3, 5, 10, default));
        Assert.Equal(TransferFailure.Protocol, wrong.Kind);
    }

    [Fact]
    public async Task DesktopTransport_reaches_a_literal_address_and_replays_a_failed_tls_host_once_over_doh()
    {
        using var dir = new TempDir();
        dir.Write("site/hello.txt", "hello");
        await using var host = await SiteHost.StartAsync(dir.Full("site"), 0, http: false);
        using (var literal = new HttpClient(DesktopTransport.WithDnsFallback(Releases.Trusting(host))))
            Assert.Equal("hello", await literal.GetStringAsync(new Uri(host.Root, "hello.txt")));

        int system = 0, doh = 0;
        var fallback = new DnsFallback((_, _) => { system++; return Task.FromResult(new[] { IPAddress.Loopback }); },
            (_, query, _) => { doh++; return Task.FromResult(NetworkTests.DnsReply(query, IPAddress.Loopback)); },
            [new DohProvider(IPAddress.Loopback, "doh.test")], a => IPAddress.IsLoopback(a), null, null);
        using var named = new HttpClient(DesktopTransport.WithDnsFallback(new SocketsHttpHandler(), fallback));

        await Assert.ThrowsAsync<HttpRequestException>(() => named.GetStringAsync($"https://game.test:{host.Root.Port}/hello.txt"));
        Assert.True(fallback.IsSuspect("game.test"));
        Assert.Equal(1, system);
        Assert.Equal(2, doh); // A and AAAA of the one replay
    }
}
