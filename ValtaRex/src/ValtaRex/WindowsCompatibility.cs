using System.Runtime.InteropServices;

namespace ValtaRex;

/// <summary>Which Windows machines can run the x64 player.</summary>
internal static class WindowsCompatibility
{
    private const int Windows11Build = 22000;

    /// <summary>x64 itself, or Arm64 on Windows 11, which emulates x64.</summary>
    public static bool RunsX64(Architecture architecture, Version version) =>
        architecture == Architecture.X64 || architecture == Architecture.Arm64 && version.Build >= Windows11Build;

    /// <summary>Windows 10 or later, able to run x64.</summary>
    public static bool CanRunPlayer(bool isWindows, bool x64, Version version) => isWindows && x64 && version.Major >= 10;
}

/// <summary>A launcher started from inside an archive runs from the temp folder.</summary>
internal static class TemporaryLocation
{
    public static bool IsTemporary(string root)
    {
        string temp = Path.TrimEndingDirectorySeparator(Path.GetFullPath(Path.GetTempPath())) + Path.DirectorySeparatorChar;
        string full = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return full.StartsWith(temp, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
}
