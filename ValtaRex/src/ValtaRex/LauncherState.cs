/*
 * Holds one immutable snapshot of the launcher's phase, versions, download and scan progress,
 * status text and which actions are allowed.
 */
namespace ValtaRex;

/// <summary>
/// As a positional record it compares by value, and its nullable fields can leave a figure unset.
/// </summary>
internal sealed record LauncherState(
    LauncherPhase Phase,
    string Mode,
    string InstalledVersion,
    string TargetVersion,
    double? Percent,
    long DownloadedBytes,
    long TotalBytes,
    long ReusedBytes,
    long ScanBytes,
    long ScanTotalBytes,
    double? SpeedBps,
    double? EtaSeconds,
    int? RetryInSeconds,
    string Message,
    string Code,
    bool CanPlay,
    bool CanPause,
    bool CanResume,
    bool CanRetry,
    bool CanRepair);
