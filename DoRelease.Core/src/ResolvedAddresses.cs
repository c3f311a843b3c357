using System.Net;

namespace DoRelease.Core;

/// <summary>Addresses together with the resolver layer that produced them.</summary>
public sealed class ResolvedAddresses
{
    public ResolvedAddresses(IReadOnlyList<IPAddress> addresses, DnsSource source, string provider)
    {
        Addresses = addresses ?? throw new ArgumentNullException("addresses");
        Source = source;
        Provider = provider;
    }

    public IReadOnlyList<IPAddress> Addresses { get; }
    public DnsSource Source { get; }

    /// <summary>Responding provider for the DoH layer; null for the other layers.</summary>
    public string Provider { get; }
}
