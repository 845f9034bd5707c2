namespace Dalsatec.Launcher.Tests;

/// <summary>Job 6: the launcher replaces itself with a newer build that the manifest names.</summary>
public class SelfUpdateTests
{
    static async Task<(Stub s, App app, string exe)> Setup(string version)
    {
        var s = await Stub.Start();
        var dir = Path.Combine(s.Data, "release", "launcher", version);
        Directory.CreateDirectory(dir);
        File.WriteAllText(Path.Combine(dir, "DALSATEC Launcher.exe"), "new launcher " + version);
        var exe = Path.Combine(Stub.Temp(), "DALSATEC Launcher.exe");
        File.WriteAllText(exe, "running launcher");
        return (s, new App(s.Root, s.ManifestUri), exe);
    }

    /// <summary>
    /// breakSha swaps that file's real hash for another, so the download fails its check.
    /// </summary>
    static async Task<Manifest> Fetch(Stub s, string? breakSha = null)
    {
        var json = await Updater.GetText(s.ManifestUri, default, 10);
        if (breakSha != null)
            json = json.Replace(Updater.Hash(breakSha), new string('0', 64));
        return Manifest.Parse(json, s.ManifestUri);
    }

    [Fact, System.Runtime.Versioning.UnsupportedOSPlatform("windows")]
    public async Task NewerLauncherReplacesTheExe()
    {
        var (s, app, exe) = await Setup("99.0.0");
        await using var _ = s;
        // The execute bit must survive the swap, and the old build stays as .old.
        var mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        File.SetUnixFileMode(exe, mode);
        Assert.True(await app.SelfUpdate(await Fetch(s), exe, default));
        Assert.Equal("new launcher 99.0.0", File.ReadAllText(exe));
        Assert.Equal(mode, File.GetUnixFileMode(exe));
        Assert.Equal("running launcher", File.ReadAllText(exe + ".old"));
        Assert.Equal(exe, app.RestartWith);
    }

    [Fact]
    public async Task WrongHashLeavesTheExe()
    {
        var (s, app, exe) = await Setup("99.0.0");
        await using var _ = s;
        var m = await Fetch(s, Path.Combine(s.Data, "release", "launcher", "99.0.0", "DALSATEC Launcher.exe"));
        Assert.False(await app.SelfUpdate(m, exe, default));
        Assert.Equal("running launcher", File.ReadAllText(exe));
        Assert.False(File.Exists(exe + ".old"));
        Assert.Null(app.RestartWith);
    }

    [Theory]
    [InlineData(0)]
    [InlineData(-1)]
    public async Task SameOrOlderLauncherDownloadsNothing(int delta)
    {
        // Program.Version must have three numeric parts; delta -1 lowers the major part. Done
        // staying 0 shows nothing was downloaded.
        var v = Program.Version.Split('.').Select(int.Parse).ToArray();
        var (s, app, exe) = await Setup(delta == 0 ? Program.Version : $"{v[0] - 1}.{v[1]}.{v[2]}");
        await using var _ = s;
        Assert.False(await app.SelfUpdate(await Fetch(s), exe, default));
        Assert.Equal(0, app.P.Done);
        Assert.Null(app.RestartWith);
        Assert.Equal("running launcher", File.ReadAllText(exe));
    }
}
