using System.Text.Json;

namespace Dalsatec.Launcher.Tests;

/// <summary>Jobs 1-5: install, update, verify, resume, offline and play, against the stand-in update server.</summary>
public class UpdateTests
{
    [Fact]
    public async Task FreshInstallThenUpdateDownloadsOnlyWhatChanged()
    {
        await using var s = await Stub.Start();
        var app = await s.Run();
        Assert.Equal(Phase.Ready, app.P.Phase);
        Assert.Equal("BBBBBBBB", File.ReadAllText(s.Game("data/b.pak")));
        Assert.Equal("0.51.0", new App(s.Root, s.ManifestUri).Installer.State.Version);

        s.Put("data/a.pak", "AAAA2");
        File.Delete(Path.Combine(s.Data, "release", "files", "data", "b.pak"));
        app = await s.Run();
        Assert.Equal(Phase.Ready, app.P.Phase);
        Assert.Equal(new[] { "data/a.pak" }, app.Plan!.Download.Select(f => f.Path));
        Assert.Equal(new[] { "data/b.pak" }, app.Plan.Remove);
        Assert.Equal("AAAA2", File.ReadAllText(s.Game("data/a.pak")));
        Assert.False(File.Exists(s.Game("data/b.pak")));
        Assert.True(File.Exists(s.Game("game.sh")));
    }

    [Fact]
    public async Task DeepCheckRepairsWhatTheQuickCheckTrusts()
    {
        await using var s = await Stub.Start();
        await s.Run();
        var f = s.Game("data/b.pak");
        var mtime = File.GetLastWriteTimeUtc(f);
        File.WriteAllText(f, "XXXXXXXX");
        File.SetLastWriteTimeUtc(f, mtime);

        var quick = await s.Run();
        Assert.True(quick.Plan!.UpToDate);
        Assert.Equal("XXXXXXXX", File.ReadAllText(f));

        var deep = await s.Run(deep: true);
        Assert.Equal(Phase.Ready, deep.P.Phase);
        Assert.Single(deep.Plan!.Download);
        Assert.Equal("BBBBBBBB", File.ReadAllText(f));
    }

    [Fact]
    public async Task BrokenRunGoesOnWithoutDownloadingFinishedFilesAgain()
    {
        await using var s = await Stub.Start();
        var cut = await s.Run(abortAfter: 6);
        Assert.Equal(Phase.Offline, cut.P.Phase);
        Assert.False(cut.Installer.HasInstall);
        Assert.Equal(new[] { "data/a.pak" }, new App(s.Root, s.ManifestUri).Installer.State.Files.Keys);

        var next = await s.Run();
        Assert.Equal(Phase.Ready, next.P.Phase);
        Assert.Equal(2, next.Plan!.Download.Count);
        Assert.Equal("AAAA", File.ReadAllText(s.Game("data/a.pak")));
    }

    [Fact]
    public async Task OfflinePlaysTheInstallAndNoReleaseDoesNot()
    {
        await using var s = await Stub.Start();
        var offline = await s.Run(manifest: new Uri("http://127.0.0.1:9/dl/manifest.json"));
        Assert.Equal(Phase.Offline, offline.P.Phase);
        Assert.False(offline.CanPlay);

        await s.Run();
        offline = await s.Run(manifest: new Uri("http://127.0.0.1:9/dl/manifest.json"));
        Assert.Equal(Phase.Offline, offline.P.Phase);
        Assert.True(offline.CanPlay);

        var none = await s.Run(manifest: new Uri(s.Url + "/dl/beta/manifest.json"));
        Assert.Equal(Phase.Offline, none.P.Phase);
        Assert.True(none.NoRelease);
        Assert.False(none.CanPlay);
    }

    [Fact]
    public async Task HashMismatchAndBadManifestEndInErrorLeavingTheOldFile()
    {
        await using var s = await Stub.Start();
        await s.Run();
        s.Put("data/a.pak", "AAAA2");
        var json = await Updater.GetText(s.ManifestUri, default, 10);
        var good = Updater.Hash(Path.Combine(s.Data, "release", "files", "data", "a.pak"));
        File.WriteAllText(Path.Combine(s.Data, "release", "bad.json"), json.Replace(good, new string('0', 64)));

        var app = await s.Run(manifest: new Uri(s.Url + "/dl/release/bad.json"));
        Assert.Equal(Phase.Error, app.P.Phase);
        Assert.Contains("a.pak", app.P.Error);
        Assert.Equal("AAAA", File.ReadAllText(s.Game("data/a.pak")));
        Assert.False(File.Exists(s.Game("data/a.pak.part")));

        File.WriteAllText(Path.Combine(s.Data, "release", "bad.json"), json.Replace("\"DALSATEC\"", "\"OTHER\""));
        app = await s.Run(manifest: new Uri(s.Url + "/dl/release/bad.json"));
        Assert.Equal(Phase.Error, app.P.Phase);
        Assert.NotEqual("", app.P.Error);
    }

    [Fact]
    public async Task PlayStartsTheGameWithItsArgsAndTheLauncherVersion()
    {
        await using var s = await Stub.Start();
        var app = await s.Run();
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(s.Game("game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(app.CanPlay);
        Assert.Null(app.Play());
        Assert.Equal(Phase.Launching, app.P.Phase);
        var started = s.Game("started.txt");
        for (int i = 0; i < 50 && !File.Exists(started); i++)
            await Task.Delay(100);
        Assert.Equal("-windowed -nosplash -launcher " + Program.Version, File.ReadAllText(started).Trim());
    }
}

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

    static async Task<Manifest> Fetch(Stub s, string? breakSha = null)
    {
        var json = await Updater.GetText(s.ManifestUri, default, 10);
        if (breakSha != null)
            json = json.Replace(Updater.Hash(breakSha), new string('0', 64));
        return Manifest.Parse(json, s.ManifestUri);
    }

    [Fact]
    public async Task NewerLauncherReplacesTheExe()
    {
        var (s, app, exe) = await Setup("99.0.0");
        await using var _ = s;
        Assert.True(await app.SelfUpdate(await Fetch(s), exe, default));
        Assert.Equal("new launcher 99.0.0", File.ReadAllText(exe));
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
        var v = Program.Version.Split('.').Select(int.Parse).ToArray();
        var (s, app, exe) = await Setup(delta == 0 ? Program.Version : $"{v[0] - 1}.{v[1]}.{v[2]}");
        await using var _ = s;
        Assert.False(await app.SelfUpdate(await Fetch(s), exe, default));
        Assert.Equal(0, app.P.Done);
        Assert.Null(app.RestartWith);
        Assert.Equal("running launcher", File.ReadAllText(exe));
    }
}

/// <summary>The rules the jobs rest on.</summary>
public class RuleTests
{
    const string Ok = """{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [] }""";
    const string Sha = "0000000000000000000000000000000000000000000000000000000000000000";

    [Theory]
    [InlineData("[]")]
    [InlineData("""{ "format": 1, "product": "OTHER", "version": "1.0", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 2, "product": "DALSATEC", "version": "1.0", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "exe": "g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "../g.exe" }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "a", "size": 1, "sha256": "ab" } ] }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "../a", "size": 1, "sha256": "SHA" } ] }""")]
    [InlineData("""{ "format": 1, "product": "DALSATEC", "version": "1.0", "exe": "g.exe", "files": [ { "path": "a", "size": -1, "sha256": "SHA" } ] }""")]
    public void ManifestParseRefuses(string json)
        => Assert.Throws<FormatException>(() => Manifest.Parse(json.Replace("SHA", Sha), new Uri("https://updates.example/dl/manifest.json")));

    [Fact]
    public void ManifestParseReadsFilesAndResolvesUris()
    {
        var m = Manifest.Parse(Ok.Replace("[]", $$"""[ { "path": "data/a b.pak", "size": 3, "sha256": "{{Sha.ToUpperInvariant()}}" } ], "base": "/dl/release/files" """),
            new Uri("https://updates.example/dl/manifest.json"));
        Assert.Equal(Sha, m.Files[0].Sha256);
        Assert.Equal("https://updates.example/dl/release/files/data/a%20b.pak", m.FileUri(m.Files[0]).AbsoluteUri);
    }

    [Theory]
    [InlineData("game/data.pak", true)]
    [InlineData("a.exe", true)]
    [InlineData("", false)]
    [InlineData("/etc/passwd", false)]
    [InlineData("a/../../b", false)]
    [InlineData("a\\b", false)]
    [InlineData("C:x", false)]
    [InlineData("a//b", false)]
    [InlineData("a/./b", false)]
    [InlineData("a /b", false)]
    [InlineData("a./b", false)]
    public void SafePathKeepsFilesInside(string p, bool ok) => Assert.Equal(ok, Manifest.SafePath(p));

    [Theory]
    [InlineData("0.51.0", "0.5.1", 1)]
    [InlineData("1.0", "1.0.0", 0)]
    [InlineData("1.2.3", "1.10", -1)]
    [InlineData("v2", "1.9.9", 1)]
    public void CompareVersionsIsNumeric(string a, string b, int r) => Assert.Equal(r, Manifest.CompareVersions(a, b));

    [Fact]
    public void LocalStateRoundTripsAndACorruptFileStartsClean()
    {
        var f = Path.Combine(Stub.Temp(), "state.json");
        var st = new LocalState { Version = "0.51.0", Exe = "g.exe", Args = "-x", Channel = "beta" };
        st.Files["Data/A.pak"] = new FileRec { Size = 3, MTime = 42, Sha256 = Sha };
        st.Save(f);
        var back = LocalState.Load(f);
        Assert.Equal(("0.51.0", "g.exe", "-x", "beta"), (back.Version, back.Exe, back.Args, back.Channel));
        Assert.Equal((3L, 42L, Sha), (back.Files["data/a.pak"].Size, back.Files["data/a.pak"].MTime, back.Files["data/a.pak"].Sha256));

        File.WriteAllText(f, "{ \"version\": ");
        Assert.Equal("", LocalState.Load(f).Version);
    }
}
