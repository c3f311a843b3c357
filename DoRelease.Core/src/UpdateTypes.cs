using System.Net.Http;

namespace DoRelease.Core;

/// <summary>Order in which the parts of a release are fetched; lower values go first.</summary>
internal static class FetchPriority
{
    /// <summary>
    /// Launcher is fetched first, then program files, then data; these values only order the work,
    /// so gaps or ties change order, not correctness.
    /// </summary>
    public const int Launcher = 0;
    public const int Program = 1;
    public const int Data = 2;
}

/// <summary>A handler that exposes the handlers it wraps.</summary>
internal interface IWrappedHandlers
{
    /// <summary>
    /// Lets a caller walk through a handler chain to reach inner handlers that a wrapper would
    /// otherwise hide.
    /// </summary>
    IEnumerable<HttpMessageHandler> Wrapped { get; }
}

/// <summary>The phase an install is in.</summary>
public enum InstallPhase : byte
{
    Scanning = 0,
    Downloading = 1,
    Finalizing = 2,
}

/// <summary>What an install covers.</summary>
public enum InstallScope : byte
{
    Game = 0,
    Launcher = 1,
    App = 2,
}

/// <summary>The kind of content a manifest describes.</summary>
public enum ManifestKind : byte
{
    /// <summary>
    /// Starts at 1, so a zero value is never a valid kind and an unset field is distinguishable.
    /// </summary>
    Release = 1,
    Launcher = 2,
}

/// <summary>Why an update did not complete.</summary>
public enum UpdateFailure : byte
{
    /// <summary>
    /// Values start at 1 so that zero means no failure; 8 is not assigned, and the numbers are kept
    /// as they are because stored or reported values depend on them.
    /// </summary>
    Offline = 1,
    Network = 2,
    Server = 3,
    NoSpace = 4,
    Write = 5,
    Corrupt = 6,
    Rejected = 7,
    Outdated = 9,
}

/// <summary>What an update has to do.</summary>
public enum UpdateKind : byte
{
    /// <summary>
    /// Zero is UpToDate, so a default value means no work to do.
    /// </summary>
    UpToDate = 0,
    Install = 1,
    Update = 2,
    Repair = 3,
}

/// <summary>The step an update is at.</summary>
public enum UpdateStep : byte
{
    /// <summary>
    /// None is zero; the remaining steps are numbered in the order an update passes through them,
    /// ending with the app step.
    /// </summary>
    None = 0,
    Catalog = 1,
    Manifest = 2,
    Prepare = 3,
    Download = 4,
    App = 5,
}
