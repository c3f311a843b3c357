/*
 * Runs the launcher window on the UI thread and sends DNS fallback messages to the launcher log.
 * Once the window has closed, it starts the launcher build that a self-update put into a slot, if
 * the controller names a slot and knows its root.
 */
using System.Diagnostics;
using DoRelease.Core;

namespace ValtaRex;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        using var controller = new LauncherController();
        DnsFallback.Log = message => LauncherLog.Write(controller.Root, message);
        using (var form = new LauncherForm(controller)) Application.Run(form);
        if (controller.RestartSlot is { } slot && controller.Root is { } root) Restart(root, slot);
    }

    /// <summary>Starts the launcher that the self-update put into <paramref name="slot"/>.</summary>
    private static void Restart(string root, string slot)
    {
        try
        {
            // The new launcher keeps this process's executable file name, and Under refuses a slot
            // that would lead out of the root.
            string executable = SafePaths.Under(root, "Launcher/" + slot + "/" + Path.GetFileName(Environment.ProcessPath ?? "ValtaRex.exe"));
            Process.Start(new ProcessStartInfo(executable) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(executable)! })?.Dispose();
        }
        catch (Exception error) when (error is IOException or InvalidDataException or System.ComponentModel.Win32Exception) { LauncherLog.Write(root, error); }
    }
}
