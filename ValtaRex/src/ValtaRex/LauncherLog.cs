/*
 * Formats an error or message as one timestamped line and appends it to a log under the store
 * root; the exception overload only builds the text, with an optional bracketed code, and passes
 * it on.
 */
using DoRelease.Core;

namespace ValtaRex;

/// <summary>The launcher's error log, <c>Local/Logs/launcher.log</c>. Writing it never fails the caller.</summary>
internal static class LauncherLog
{
    private const string RelativePath = "Local/Logs/launcher.log";
    private static readonly object Gate = new();

    public static void Write(string? root, Exception error, string? code = null) =>
        Write(root, (code == null ? "" : "[" + code + "] ") + error.GetType().FullName + ": " + error.Message);

    public static void Write(string? root, string message)
    {
        if (root == null) return;
        try
        {
            string path = SafePaths.Under(root, RelativePath);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The lock keeps appends from this process apart, and line endings become spaces so
            // each entry stays on one line.
            lock (Gate) File.AppendAllText(path, DateTimeOffset.UtcNow.ToString("O") + " " + message.ReplaceLineEndings(" ") + "\n", FormatText.StrictUtf8);
        }
        catch (Exception) { }
    }
}
