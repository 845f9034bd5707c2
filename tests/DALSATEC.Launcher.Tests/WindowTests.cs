using System.Diagnostics;

namespace Dalsatec.Launcher.Tests;

/// <summary>Job 9: the window, started as the program starts it, on the Win32 stand-in of stubs/windows
/// with a typed script on its standard input.</summary>
public class WindowTests
{
    /// <summary>
    /// Unix-only, since it sets Unix file modes on game.sh.
    /// </summary>
    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task PlayStartsTheGameAndTheWindowClosesItself()
    {
        await using var s = await Stub.Start();
        var exe = Path.Combine(AppContext.BaseDirectory, "DALSATEC Launcher");
        using var p = Process.Start(new ProcessStartInfo(exe, ["--root", s.Root, "--manifest", s.ManifestUri.ToString()]) { RedirectStandardInput = true })!;
        var state = Path.Combine(s.Root, "launcher", "state.json");
        // Poll up to 200 × 100 ms = 20 s for the first install to record its version before
        // game.sh is touched.
        for (int i = 0; i < 200 && LocalState.Load(state).Version == ""; i++)
            await Task.Delay(100);
        File.SetUnixFileMode(s.Game("game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        p.StandardInput.Write("wait 500\nclick 816 567\nwait 5000\n");
        Assert.True(p.WaitForExit(15000));   // before the end of the script: the window closed itself
        Assert.Equal(0, p.ExitCode);
        var started = s.Game("started.txt");
        for (int i = 0; i < 50 && !File.Exists(started); i++)
            await Task.Delay(100);
        Assert.Equal("-windowed -nosplash -launcher " + Program.Version, File.ReadAllText(started).Trim());
    }
}
