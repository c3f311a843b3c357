namespace DoRelease.Core;

/// <summary>Where a resolved address came from.</summary>
public enum DnsSource
{
    /// <summary>Operational answer from the system/proxy DNS resolver (exception fallback).</summary>
    System,

    /// <summary>Independent DNS-over-HTTPS answer.</summary>
    DoH,
}
