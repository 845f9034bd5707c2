/*
 * Adds a shortcut to the given executable in the desktop folder and in the Start-menu programs
 * folder. A marker file in the "launcher" folder next to the executable records that this was
 * done.
 */
using System;
using System.IO;
namespace Dalsatec.Launcher;
/// <summary>
/// Desktop / Start-menu shortcut, created via the Shell's IShellLinkW COM object.
/// Runs once per install.
/// </summary>
public static partial class Shortcut
{
    private static Guid CLSID_ShellLink = new Guid("00021401-0000-0000-C000-000000000046");
    private static Guid IID_IShellLinkW  = new Guid("000214F9-0000-0000-C000-000000000046");
    private static Guid IID_IPersistFile = new Guid("0000010b-0000-0000-C000-000000000046");

    public static void EnsureAll(string exe)
    {
        // The marker sits beside the executable, so each install location tracks its own
        // shortcuts.
        string flag = Path.Combine(Path.GetDirectoryName(exe)!, "launcher", "shortcuts.done");
        if (File.Exists(flag)) return;   // one-time per install

        string desktop  = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string startDir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
        int made = 0;
        foreach (string dir in new[] { desktop, startDir })
        {
            // A folder that cannot be resolved is skipped, and a failure in one folder does not
            // stop the other.
            if (string.IsNullOrEmpty(dir)) continue;
            try { Directory.CreateDirectory(dir); Create(Path.Combine(dir, "DALSATEC.lnk"), exe); made++; }
            catch (Exception ex) { Log.Write($"shortcut in {dir}: {ex.Message}"); }
        }
        Log.Write($"shortcuts made: {made}");
        // The marker is written even when no shortcut was made, so failed folders are not retried.
        // Errors writing the marker are ignored.
        try { Directory.CreateDirectory(Path.GetDirectoryName(flag)!); File.WriteAllText(flag, DateTime.Now.ToString("s")); } catch { }
    }
}
