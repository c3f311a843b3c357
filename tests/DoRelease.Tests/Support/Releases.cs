using System.Security.Cryptography;
using DoRelease.Core;
using ReleaseHost;

namespace DoRelease.Tests.Support;

/// <summary>Releases published with the stand-in host into a test's folder, signed by one shared key.</summary>
internal static class Releases
{
    public static readonly RSA Key = RSA.Create(3072);
    public static readonly string PrivatePem = Key.ExportPkcs8PrivateKeyPem();
    public static readonly string PublicPem = Key.ExportSubjectPublicKeyInfoPem();

    /// <summary>Writes the inputs under <c>in/v&lt;version&gt;</c> and publishes them to <c>site</c>.</summary>
    public static string Publish(TempDir dir, long version, Dictionary<string, string>? files = null,
        Dictionary<string, string>? resources = null, string contentRoot = "https://127.0.0.1:1/", string platform = "win-x64",
        bool launcher = false, Func<PublishRequest, PublishRequest>? more = null)
    {
        string input = $"in/{(launcher ? "l" : "v")}{version}";
        foreach (var (name, text) in files ?? []) dir.Write($"{input}/files/{name}", text);
        foreach (var (name, text) in resources ?? []) dir.Write($"{input}/resources/{name}", text);
        var request = new PublishRequest(dir.Full("site"), PrivatePem, "live", platform, version, contentRoot)
        {
            Launcher = launcher,
            Files = files == null ? null : dir.Full(input + "/files"),
            Resources = resources == null ? null : dir.Full(input + "/resources"),
            BlockSize = 4096,
        };
        return Publisher.Publish(more?.Invoke(request) ?? request);
    }

    /// <summary>A handler that trusts exactly the stand-in host's certificate.</summary>
    public static SocketsHttpHandler Trusting(SiteHost host) => new()
    {
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert != null && cert.GetCertHashString() == host.Certificate!.GetCertHashString() },
    };

    /// <summary>Text that no other call repeats, so its blocks are unique.</summary>
    public static string Unique(int length) => string.Concat(Enumerable.Range(0, length / 32 + 1).Select(_ => Guid.NewGuid().ToString("N")))[..length];

    /// <summary>The published manifest, decoded as the store takes it.</summary>
    public static VerifiedRelease Load(TempDir dir, string manifestPath) =>
        new(File.ReadAllBytes(dir.Full("site/" + manifestPath)), File.ReadAllBytes(dir.Full("site/" + manifestPath[..^4] + "sig")));

    public static ContentSourcePool Pool(params string[] roots) => new([.. roots.Select(r => (IContentTransport)new DirectoryContentTransport(r))]);
}

/// <summary>Reports on the caller's thread, so a test sees each report before the install goes on.</summary>
internal sealed class Sync<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}
