using System.Net;

namespace DoRelease.Core;

/// <summary>For public HTTPS resolvers: connection address plus the TLS name confirmed against its certificate.</summary>
internal sealed class DohProvider
{
    public DohProvider(IPAddress address, string tlsName, int port = 443)
    {
        // No null checks here; the caller must supply the address and TLS name.
        Address = address;
        TlsName = tlsName;
        Port = port;
    }

    /// <summary>Literal IP the bootstrap step connects to.</summary>
    public IPAddress Address { get; }

    /// <summary>Host name verified against the provider certificate during the TLS handshake.</summary>
    public string TlsName { get; }
    public int Port { get; }

    public override string ToString() { return TlsName + " (" + Address + ")"; }
}
