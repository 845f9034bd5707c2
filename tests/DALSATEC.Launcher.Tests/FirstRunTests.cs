using System.Diagnostics;

namespace Dalsatec.Launcher.Tests;

/// <summary>Job 10: a no-flag start copies the launcher to the local-data folder, makes the desktop shortcut
/// (here the text file of the Win32 stand-in's shell link) and starts the copy.</summary>
public class FirstRunTests
{
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public void FirstRunCopiesTheLauncherAndMakesTheShortcut()
    {
        var home = Stub.Temp();
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        // This runs the built launcher with HOME and XDG_DATA_HOME inside a temp folder, so the
        // local-data folder resolves to home/.local/share/DALSATEC.
        var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "DALSATEC Launcher")) { RedirectStandardInput = true };
        psi.Environment["HOME"] = home;
        psi.Environment["XDG_DATA_HOME"] = Path.Combine(home, ".local", "share");
        psi.Environment.Remove("XDG_CONFIG_HOME");
        using var p = Process.Start(psi)!;
        p.StandardInput.Close();
        Assert.True(p.WaitForExit(15000));
        Assert.Equal(0, p.ExitCode);
        var dir = Path.Combine(home, ".local", "share", "DALSATEC");
        var copy = Path.Combine(dir, "DALSATEC Launcher.exe");
        Assert.True(File.Exists(copy));
        Assert.Equal($"target={copy}\ndir={dir}\n", File.ReadAllText(Path.Combine(home, "Desktop", "DALSATEC.lnk")));
        Assert.True(File.Exists(Path.Combine(dir, "launcher", "shortcuts.done")));
        Directory.Delete(home, true);
    }
}
