namespace ValtaRex;

/// <summary>What the launcher is doing, as the page shows it; <see cref="Starting"/> is the controller's first phase.</summary>
internal enum LauncherPhase
{
    Starting,
    Checking,
    Scanning,
    Downloading,
    Finalizing,
    Paused,
    Retrying,
    Error,
    Ready,
    VerifyingPlayer,
    Launching,
    Playing,
    Restarting,
    Unsupported,
    ExtractRequired,
    SetupRequired,
}
