/*
 * Tests DNS fallback, the DoH client, the socket connector and the direct TLS handler. The fakes
 * are a system-resolver delegate, a DoH delegate that answers through DnsReply, and a local
 * TlsServer. Most tests build their DnsFallback through the Fallback helper. That helper counts
 * system lookups and makes every DoH answer carry one chosen address.
 */
using System.Net;
using System.Net.Sockets;
using DoRelease.Core;
using DoRelease.Tests.Support;
using Xunit;

namespace DoRelease.Tests;

public class NetworkTests
{
    private static readonly DohProvider[] LocalProvider = [new(IPAddress.Loopback, "doh.test")];

    /// <summary>A DNS response that answers an A query with one record and an AAAA query with none.</summary>
    internal static byte[] DnsReply(byte[] query, IPAddress address)
    {
        // A DNS question ends with QTYPE and QCLASS, two bytes each, so index ^3 is the low byte
        // of QTYPE.
        bool typeA = query[^3] == DnsMessage.TypeA;
        // The appended answer follows RFC 1035. It starts with pointer 0xC0 12 to the name just
        // after the 12-byte header, then gives type A, class IN, a 120-second TTL and a 4-byte
        // length. The address must therefore be IPv4. For other types the query is echoed with no
        // answer.
        byte[] reply = typeA ? [.. query, 0xC0, 12, 0, 1, 0, 1, 0, 0, 0, 120, 0, 4, .. address.GetAddressBytes()] : [.. query];
        // 0x81 sets QR and keeps RD, and 0x80 sets RA with response code 0.
        reply[2] = 0x81; reply[3] = 0x80; // a response, recursion available
        // Byte 7 is the low byte of ANCOUNT: 1 answer for A, none otherwise.
        reply[7] = (byte)(typeA ? 1 : 0);
        return reply;
    }

    /// <summary>
    /// The usable predicate is passed through unchanged, so null leaves DnsFallback's own default
    /// in force.
    /// </summary>
    private static DnsFallback Fallback(Func<string, IPAddress[]> system, IPAddress doh, Action? onSystem = null, Func<IPAddress, bool>? usable = null) =>
        new((host, _) => { onSystem?.Invoke(); return Task.FromResult(system(host)); },
            (_, query, _) => Task.FromResult(DnsReply(query, doh)), LocalProvider, usable, null, null);

    [Fact]
    public async Task Resolve_caches_system_answers_and_screens_private_ones_through_doh()
    {
        int calls = 0;
        var publicAddress = IPAddress.Parse("192.0.2.10");
        var dohAddress = IPAddress.Parse("192.0.2.20");
        var fallback = Fallback(host => host == "vpn.test" ? [IPAddress.Parse("10.0.0.1")] : [publicAddress], dohAddress, () => calls++);

        var first = await fallback.ResolveAsync("game.test", default);
        var second = await fallback.ResolveAsync("GAME.test.", default);
        Assert.Equal(DnsSource.System, first.Source);
        Assert.Equal([publicAddress], second.Addresses);
        // The second name differs in case and has a trailing dot, yet the system resolver was
        // asked only once, so names are normalised before caching.
        Assert.Equal(1, calls);

        var screened = await fallback.ResolveAsync("vpn.test", default);
        Assert.Equal(DnsSource.DoH, screened.Source);
        Assert.Equal([dohAddress], screened.Addresses);

        fallback.MarkSuspect("game.test");
        var suspect = await fallback.ResolveAsync("game.test", default);
        Assert.Equal(DnsSource.DoH, suspect.Source);
        // The count went from 1 to 2 through the vpn.test lookup, so the suspect lookup did not
        // ask the system resolver at all.
        Assert.Equal(2, calls);
    }

    [Fact]
    public async Task DohClient_sends_an_rfc8484_get_and_parses_the_answer()
    {
        string? requestLine = null;
        var address = IPAddress.Parse("192.0.2.30");
        using var server = new TlsServer(head =>
        {
            requestLine = head.Split("\r\n")[0];
            string dns = requestLine.Split("dns=")[1].Split(' ')[0];
            // The dns parameter is unpadded base64url, so it is mapped back to the standard
            // alphabet and padded to a multiple of 4, e.g. a length of 46 pads to 48.
            byte[] query = Convert.FromBase64String(dns.Replace('-', '+').Replace('_', '/').PadRight((dns.Length + 3) / 4 * 4, '='));
            byte[] body = DnsReply(query, address);
            return TlsServer.Response($"HTTP/1.1 200 OK\r\nContent-Type: application/dns-message\r\nContent-Length: {body.Length}", body);
        });
        byte[] question = DnsMessage.BuildQuery("game.test", DnsMessage.TypeA, out ushort id);

        byte[] answer = await DohClient.QueryAsync(new DohProvider(IPAddress.Loopback, "doh.test", server.Port), question, default, TlsServer.TrustAll);

        Assert.StartsWith("GET /dns-query?dns=", requestLine);
        // DnsReply copies the query, so the reply carries the id from BuildQuery, which
        // ParseResponse checks against.
        Assert.Equal([address], DnsMessage.ParseResponse(answer, id, "game.test", DnsMessage.TypeA).Addresses);
    }

    [Fact]
    public async Task Connector_marks_a_refused_system_address_suspect_and_dials_the_doh_one()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        var fallback = Fallback(_ => [IPAddress.Parse("127.0.0.2")], IPAddress.Loopback,
            usable: a => a.ToString().StartsWith("127.0.0.", StringComparison.Ordinal));
        try
        {
            using Socket socket = await DnsConnector.ConnectAsync(fallback, "game.test", port, default);
            Assert.Equal(IPAddress.Loopback, ((IPEndPoint)socket.RemoteEndPoint!).Address);
            Assert.True(fallback.IsSuspect("game.test"));
        }
        finally { listener.Stop(); }
    }

    [Theory]
    [InlineData("Content-Length: 5", "hello")]
    [InlineData("Transfer-Encoding: chunked", "2\r\nhe\r\n3\r\nllo\r\n0\r\n\r\n")]
    public async Task DirectTlsHandler_reads_a_body_with_either_framing(string framing, string body)
    {
        // In the chunked case, chunks of 2 and 3 bytes spell "hello", and the zero-length chunk
        // ends the body.
        using var server = new TlsServer(_ => TlsServer.Response("HTTP/1.1 200 OK\r\nX-Test: yes\r\n" + framing, System.Text.Encoding.ASCII.GetBytes(body)));
        var fallback = Fallback(_ => [], IPAddress.Loopback);
        using var client = new HttpClient(new DirectTlsHandler(fallback, TlsServer.TrustAll));

        using var response = await client.GetAsync($"https://127.0.0.1:{server.Port}/file");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("yes", response.Headers.GetValues("X-Test").Single());
        Assert.Equal("hello", await response.Content.ReadAsStringAsync());
    }
}
