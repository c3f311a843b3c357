/*
 * Minimal HTTPS server for transport tests. It listens on a free loopback port and accepts
 * connections in a background loop. For each connection it completes a TLS handshake with a fresh
 * self-signed certificate, reads one request head and writes back whatever the handler returns for
 * it. Clients reach it through Transport, which accepts any certificate.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace DoRelease.Tests.Support;

/// <summary>A TLS server on 127.0.0.1 answering each request head with the bytes the handler builds.</summary>
internal sealed class TlsServer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system pick a free port, which is read back through Port.
    /// </summary>
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly X509Certificate2 _certificate = SelfSigned();
    private readonly Func<string, byte[]> _handler;
    private readonly bool _hold;

    /// <summary>With <paramref name="hold"/>, each connection stays open after the answer until the client closes it.</summary>
    public TlsServer(Func<string, byte[]> handler, bool hold = false)
    {
        _handler = handler;
        _hold = hold;
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public static readonly RemoteCertificateValidationCallback TrustAll = (_, _, _, _) => true;

    /// <summary>An HTTP content transport rooted at this server.</summary>
    public DoRelease.Http.HttpContentTransport Transport(TimeSpan? idle = null) => new(new Uri($"https://127.0.0.1:{Port}/"),
        new SocketsHttpHandler { SslOptions = { RemoteCertificateValidationCallback = TrustAll } }, idle);

    public static byte[] Response(string head, byte[] body) => [.. Encoding.ASCII.GetBytes(head + "\r\n\r\n"), .. body];

    private static X509Certificate2 SelfSigned()
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day before to a day after creation, so clock differences don't fail the
        // handshake.
        using var cert = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Re-importing the exported PKCS#12 bytes gives a certificate that carries its private key
        // for the server handshake.
        return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pkcs12), null);
    }

    private async Task AcceptAsync()
    {
        while (true)
        {
            Socket socket;
            try { socket = await _listener.AcceptSocketAsync(); }
            catch (Exception) { return; }
            _ = ServeAsync(socket);
        }
    }

    private async Task ServeAsync(Socket socket)
    {
        try
        {
            using var ssl = new SslStream(new NetworkStream(socket, true));
            await ssl.AuthenticateAsServerAsync(_certificate);
            var head = new StringBuilder();
            var one = new byte[1];
            while (!head.ToString().EndsWith("\r\n\r\n") && await ssl.ReadAsync(one) == 1) head.Append((char)one[0]);
            await ssl.WriteAsync(_handler(head.ToString()));
            // With hold, the connection stays open until the client closes it, which lets a test
            // leave a client waiting on a body that never finishes.
            if (_hold) while (await ssl.ReadAsync(one) > 0) { }
        }
        catch (Exception) { }
    }

    /// <summary>
    /// Stopping the listener makes the pending accept throw, which ends the accept loop.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
