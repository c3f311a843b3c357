/*
 * Keeps the launcher's English strings in one table and formats messages, byte sizes and version
 * numbers with the culture named by that table's own "Locale" entry. Get is the only lookup: it
 * returns the key itself for a missing entry instead of throwing. Format fills the {0}-style
 * placeholders of a looked-up string, and Bytes and Version turn numbers into display text with
 * the same culture.
 */
using System.Globalization;

namespace ValtaRex;

/// <summary>The launcher's strings (English) and the formats of its numbers.</summary>
internal static class Texts
{
    /// <summary>
    /// Keys compare ordinally, so case matters: "complete" would not find "Complete" and would show
    /// as the literal key.
    /// </summary>
    private static readonly Dictionary<string, string> Strings = new(StringComparer.Ordinal)
    {
        ["Locale"] = "en-US",
        ["Title"] = "Launcher",
        ["FallbackHint"] = "Keep this window open while the game is updated.",
        ["Starting"] = "Starting…",
        ["Checking"] = "Checking for updates…",
        ["Scanning"] = "Checking installed files…",
        ["Downloading"] = "Downloading update…",
        ["Repairing"] = "Repairing files…",
        ["Finalizing"] = "Finishing the update…",
        ["UpdatingLauncher"] = "Updating the launcher…",
        ["Paused"] = "Paused.",
        ["Retrying"] = "Connection problem. Trying again soon.",
        ["Complete"] = "Ready to play. Version {0} is installed.",
        ["RepairComplete"] = "Repair complete. Version {0} is installed.",
        ["VerifyingPlayer"] = "Checking the game…",
        ["Launching"] = "Starting the game…",
        ["Playing"] = "The game is running.",
        ["Restarting"] = "The launcher was updated and restarts now.",
        ["LauncherUpdated"] = "The launcher has been updated.",
        ["Unsupported"] = "This game needs 64-bit Windows 10 or later.",
        ["UnsupportedArm"] = "This game needs Windows 11 on ARM devices.",
        ["ExtractRequired"] = "Extract the launcher from the archive before you start it.",
        ["SetupRequired"] = "This launcher build is not set up: its publisher key and bootstrap are missing.",
        ["NativeStartError"] = "The launcher must run from its installation folder.",
        ["Error"] = "The update failed.",
        ["ErrorBusy"] = "Another update or the game is using the files. Close it and try again.",
        ["ErrorDisk"] = "Not enough disk space. Free {0} and try again.",
        ["ErrorPlayer"] = "The game files are damaged. Use Repair.",
        ["ErrorServerData"] = "The update is not available on the server yet. Try again later.",
        ["ErrorServerInvalid"] = "The update server sent data that failed verification.",
        ["ErrorCode"] = "Code {0}",
        ["RetryIn"] = "Retry in {0} s",
        ["EtaSeconds"] = "{0} s left",
        ["EtaMinutes"] = "{0} min left",
        ["EtaHours"] = "{0} h {1} min left",
        ["VersionLine"] = "Version {0}",
        ["VersionUpgrade"] = "Version {0} → {1}",
        ["VersionNone"] = "Not installed",
        ["Repair"] = "Repair",
        ["Pause"] = "Pause",
        ["Resume"] = "Resume",
        ["BtnPlay"] = "Play",
        ["BtnResume"] = "Resume",
        ["BtnRetry"] = "Retry",
        ["BtnUpdating"] = "Updating…",
        ["BtnRepairing"] = "Repairing…",
        ["BtnStarting"] = "Starting…",
        ["BtnChecking"] = "Checking…",
        ["BtnLaunching"] = "Launching…",
        ["BtnPlaying"] = "Playing",
        ["BtnRestarting"] = "Restarting…",
        ["BtnUnavailable"] = "Unavailable",
        ["News"] = "News",
        ["Screenshots"] = "Screenshots",
        ["Logs"] = "Logs",
        ["SpeedLimit"] = "Download limit in MB/s (0 = no limit)",
        ["AutoPlay"] = "Start the game when it is ready",
    };

    /// <summary>
    /// Static initializers run in textual order, so Strings already exists here; placing this field
    /// above Strings would fail at type initialization.
    /// </summary>
    private static readonly CultureInfo Culture = CultureInfo.GetCultureInfo(Strings["Locale"]);

    /// <summary>The string of <paramref name="key"/>; an unknown key shows as itself.</summary>
    public static string Get(string key) => Strings.TryGetValue(key, out var text) ? text : key;

    /// <summary>
    /// An unknown key becomes the format string itself. Too few arguments for the placeholders
    /// makes string.Format throw. Example: Format("ErrorDisk", "1.5 GB") gives "Not enough disk
    /// space. Free 1.5 GB and try again."
    /// </summary>
    public static string Format(string key, params object[] args) => string.Format(Culture, Get(key), args);

    /// <summary>B, KB, MB or GB (by 1024) with one decimal.</summary>
    public static string Bytes(long bytes)
    {
        // Values under 1024 print as whole bytes with no decimal, e.g. 512 gives "512 B"; negative
        // values also end here.
        if (bytes < 1024) return bytes.ToString(Culture) + " B";
        string[] units = ["KB", "MB", "GB"];
        double value = bytes;
        // Starting at -1 makes the first division land on index 0 (KB). The loop runs at least
        // once because bytes is at least 1024 here.
        int unit = -1;
        // Division stops at GB. For example, 1536 divides once to 1.5 and gives "1.5 KB". Five
        // binary terabytes divide three times to 5120 and give "5120.0 GB".
        while (value >= 1024 && unit < units.Length - 1) { value /= 1024; unit++; }
        return value.ToString("0.0", Culture) + " " + units[unit];
    }

    /// <summary>
    /// Uses the general format, so no group separators are added: 1234 gives "1234".
    /// </summary>
    public static string Version(long version) => version.ToString(Culture);
}
