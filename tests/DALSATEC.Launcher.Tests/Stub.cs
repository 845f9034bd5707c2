using Dalsatec.Stub;
using Microsoft.AspNetCore.Builder;

// Log is one per process and Program.Main points it into its root: one test at a time, so no other
// test writes into a root that is being removed.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalsatec.Launcher.Tests;

/// <summary>The stand-in update server of stubs/server on a loopback port, with a data folder of the test's own.</summary>
public sealed class Stub : IAsyncDisposable
{
    /// <summary>
    /// Each instance has its own data and root folders, deleted on dispose.
    /// </summary>
    public readonly string Data = Temp();
    public readonly string Root = Temp();
    WebApplication _web = null!;
    public string Url = "";

    public static string Temp() => Directory.CreateTempSubdirectory("dalsatec").FullName;

    public static async Task<Stub> Start()
    {
        var s = new Stub();
        s.Channel("release", """{ "version": "0.51.0", "exe": "game.sh", "args": "-windowed -nosplash" }""");
        s.Put("game.sh", "#!/bin/sh\necho \"$@\" > \"$(dirname \"$0\")/started.txt\"\n");
        s.Put("data/a.pak", "AAAA");
        s.Put("data/b.pak", "BBBBBBBB");
        // Port 0 lets the system pick a free port; the real URL is known only after StartAsync.
        s._web = StubServer.Build(new[] { s.Data, "--urls", "http://127.0.0.1:0" });
        await s._web.StartAsync();
        s.Url = s._web.Urls.First();
        return s;
    }

    public void Channel(string name, string json)
    {
        Directory.CreateDirectory(Path.Combine(Data, name, "files"));
        File.WriteAllText(Path.Combine(Data, name, "channel.json"), json);
    }

    public void Put(string path, string text)
    {
        // Put always writes into the release channel.
        var f = Path.Combine(Data, "release", "files", path);
        Directory.CreateDirectory(Path.GetDirectoryName(f)!);
        File.WriteAllText(f, text);
    }

    public Uri ManifestUri => new(Url + "/dl/manifest.json");
    public string Game(string path) => Path.Combine(Root, "game", path);

    /// <summary>One update run, as Headless joins it.</summary>
    public async Task<App> Run(bool deep = false, Uri? manifest = null, long abortAfter = 0)
    {
        // Self-update is off, so only the game files are updated, one download at a time.
        var app = new App(Root, manifest ?? ManifestUri) { SelfUpdateEnabled = false };
        app.Installer.AbortAfterBytes = abortAfter;
        app.Installer.Parallel = 1;
        app.Start(deep);
        await app.Wait();
        return app;
    }

    public async ValueTask DisposeAsync()
    {
        // The server stops before its data folder is removed.
        await _web.DisposeAsync();
        Directory.Delete(Data, true);
        Directory.Delete(Root, true);
    }
}
