namespace DoRelease.Core;

/// <summary>What an update host sent failed verification (signature, hash, format, rollback).</summary>
public sealed class HostDataException : Exception
{
    public HostDataException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>A download ran out of sources or attempts.</summary>
public class DownloadFailedException : Exception
{
    public DownloadFailedException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>Every source answered NotFound for an archive or file.</summary>
public sealed class ContentMissingException : DownloadFailedException
{
    public ContentMissingException(string archivePath) : base("Content missing on every source: " + archivePath) => ArchivePath = archivePath;

    public string ArchivePath { get; }
}

/// <summary>No catalog host answered and no committed state can stand in for it.</summary>
public sealed class CatalogUnreachableException : DownloadFailedException
{
    public CatalogUnreachableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>The drive has less free space than the install needs.</summary>
public sealed class InsufficientDiskSpaceException : IOException
{
    public InsufficientDiskSpaceException(long requiredBytes, long availableBytes)
        : base("Not enough free disk space: " + requiredBytes + " bytes needed, " + availableBytes + " available.")
    {
        RequiredBytes = requiredBytes;
        AvailableBytes = availableBytes;
    }

    public long RequiredBytes { get; }
    public long AvailableBytes { get; }
}
