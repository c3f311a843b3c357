/*
 * Marks an executable for the high-performance GPU by editing that executable's value in the
 * current user's DirectX GPU preferences registry key. Apply opens or creates the key, passes the
 * stored string through Merge, and writes only when the result differs. It returns whether it
 * wrote. Merge is pure string work, independent of the registry.
 */
using System;
using Microsoft.Win32;

namespace ValtaRex;

// Asks Windows to run the given executable on the high-performance GPU through the
// per-user DirectX GPU preference list.
internal static class GpuPreference
{
    internal const string UserKey = @"Software\Microsoft\DirectX\UserGpuPreferences";
    private const string Name = "GpuPreference";
    private const string HighPerformance = "2";

    public static void PreferHighPerformance(string executable)
    {
        Apply(UserKey, executable);
    }

    // Keep every other entry in the stored value; set ours to high performance once.
    internal static bool Apply(string keyPath, string executable)
    {
        if (!OperatingSystem.IsWindows())
            return false;

        using var key = Registry.CurrentUser.CreateSubKey(keyPath, true);
        // The value name is the executable string itself. A missing or non-string value is read as
        // null, meaning no settings yet.
        string? current = key.GetValue(executable) as string;
        string target = Merge(current);
        // Already set: nothing is written, so repeated calls leave the registry unchanged.
        if (string.Equals(current, target, StringComparison.Ordinal))
            return false;
        key.SetValue(executable, target, RegistryValueKind.String);
        return true;
    }

    internal static string Merge(string? current)
    {
        var sb = new System.Text.StringBuilder(64);
        bool seen = false;
        // Names match without regard to case, later duplicates are dropped, and an entry without
        // '=' is compared whole. For example, "X=1;gpupreference=0;" becomes
        // "X=1;GpuPreference=2;".
        foreach (var part in (current ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int i = part.IndexOf('=');
            string n = i < 0 ? part : part[..i].Trim();
            if (!string.Equals(n, Name, StringComparison.OrdinalIgnoreCase))
            {
                sb.Append(part).Append(';');
                continue;
            }
            if (seen) continue;
            seen = true;
            sb.Append(Name).Append('=').Append(HighPerformance).Append(';');
        }
        if (!seen)
            sb.Append(Name).Append('=').Append(HighPerformance).Append(';');
        return sb.ToString();
    }
}
