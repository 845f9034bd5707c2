namespace Dalsatec.Launcher.Tests;

/// <summary>Jobs 1-5: install, update, verify, resume, offline and play, against the stand-in update server.</summary>
public class UpdateTests
{
    /// <summary>
    /// The second run exercises the diff: a changed file is downloaded, a file gone from the
    /// release is removed, and an untouched one stays.
    /// </summary>
    [Fact]
    public async Task FreshInstallThenUpdateDownloadsOnlyWhatChanged()
    {
        await using var s = await Stub.Start();
        var app = await s.Run();
        Assert.Equal(Phase.Ready, app.P.Phase);
        Assert.Equal("BBBBBBBB", File.ReadAllText(s.Game("data/b.pak")));
        Assert.Equal("0.51.0", new App(s.Root, s.ManifestUri).Installer.State.Version);

        s.Put("data/a.pak", "AAAA2");
        // Dropping b.pak from the served release should put it in the plan's removal list.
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
        // Same 8-byte length and the old write time restored, so only a content hash reveals the
        // change.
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
        // The cut run must leave no usable install, while the state keeps the file that finished.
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
        // With the manifest out of reach, whether play is allowed depends only on whether an
        // install exists.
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
        // A wrong hash for the new a.pak must fail verification, leaving the old file and no .part
        // file behind.
        File.WriteAllText(Path.Combine(s.Data, "release", "bad.json"), json.Replace(good, new string('0', 64)));

        var app = await s.Run(manifest: new Uri(s.Url + "/dl/release/bad.json"));
        Assert.Equal(Phase.Error, app.P.Phase);
        Assert.Contains("a.pak", app.P.Error);
        Assert.Equal("AAAA", File.ReadAllText(s.Game("data/a.pak")));
        Assert.False(File.Exists(s.Game("data/a.pak.part")));

        // Changing this name makes the manifest itself unacceptable.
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
        // game.sh needs the execute bit outside Windows before it can start.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(s.Game("game.sh"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Assert.True(app.CanPlay);
        Assert.Null(app.Play());
        Assert.Equal(Phase.Launching, app.P.Phase);
        var started = s.Game("started.txt");
        // The game starts asynchronously, so poll up to 50 × 100 ms = 5 s for its marker file.
        for (int i = 0; i < 50 && !File.Exists(started); i++)
            await Task.Delay(100);
        Assert.Equal("-windowed -nosplash -launcher " + Program.Version, File.ReadAllText(started).Trim());
    }
}
