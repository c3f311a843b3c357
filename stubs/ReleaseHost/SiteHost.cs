// Stand-in for the publisher's content host: serves a published site on 127.0.0.1 with byte ranges,
// over https with a self-signed certificate made at start, or over plain http.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;

namespace ReleaseHost;

/// <summary>A running site; disposal stops it.</summary>
public sealed class SiteHost : IAsyncDisposable
{
    private readonly WebApplication _app;

    private SiteHost(WebApplication app, X509Certificate2? certificate)
    {
        _app = app;
        Certificate = certificate;
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Root = new Uri(address.Replace("[::]", "127.0.0.1") + "/");
    }

    /// <summary>The site's root, e.g. https://127.0.0.1:8443/.</summary>
    public Uri Root { get; }

    /// <summary>The https certificate; null over plain http.</summary>
    public X509Certificate2? Certificate { get; }

    /// <summary>Starts serving <paramref name="site"/> on 127.0.0.1 (<paramref name="port"/> 0 takes a free one).</summary>
    public static async Task<SiteHost> StartAsync(string site, int port, bool http)
    {
        site = Path.GetFullPath(site);
        X509Certificate2? certificate = http ? null : Certificate127(site);
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen =>
        {
            if (certificate != null) listen.UseHttps(certificate);
        }));
        var app = builder.Build();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(site), ServeUnknownFileTypes = true });
        await app.StartAsync();
        return new SiteHost(app, certificate);
    }

    /// <summary>A self-signed certificate for 127.0.0.1, written as <c>host-cert.pem</c> so clients can trust it (SSL_CERT_FILE).</summary>
    private static X509Certificate2 Certificate127(string site)
    {
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        File.WriteAllText(Path.Combine(site, "host-cert.pem"), created.ExportCertificatePem());
        return X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
