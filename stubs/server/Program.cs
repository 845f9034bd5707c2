// Stand-in for the two servers the launcher talks to and that cannot be reached here: the DALSATEC
// update server (https://updates.example/dl/...) and the game's API (https://game.example/v1/...).
// Usage: Server [DATA] [--urls URLS] (plus any ASP.NET Core setting, e.g. the Kestrel certificate).
// DATA (default: the data/ folder beside this file, copied to the output) holds one folder per channel
// ("release" answers /dl/manifest.json, any other NAME /dl/NAME/manifest.json): its game files under
// files/, the version, exe and args in channel.json, and optionally a launcher build as
// launcher/<version>/<file>. The manifest is built from those files on every request. api/ holds
// news.json and servers.json (/v1/news, /v1/servers) and the images under api/img (/v1/img/NAME).
using System.Security.Cryptography;
using System.Text.Json;

namespace Dalsatec.Stub;

public static class StubServer
{
    public static void Main(string[] args) => Build(args).Run();

    public static WebApplication Build(string[] args)
    {
        bool given = args.Length > 0 && !args[0].StartsWith("--");
        var data = Path.GetFullPath(given ? args[0] : Path.Combine(AppContext.BaseDirectory, "data"));
        var b = WebApplication.CreateBuilder(given ? args[1..] : args);
        b.Logging.ClearProviders();
        var app = b.Build();

        app.MapGet("/dl/manifest.json", () => ManifestOf(data, "release"));
        app.MapGet("/dl/{channel}/manifest.json", (string channel) => ManifestOf(data, channel));
        app.MapGet("/dl/{**path}", (string path) => FileOf(data, path));
        app.MapGet("/v1/img/{name}", (string name) => FileOf(Path.Combine(data, "api", "img"), name));
        app.MapGet("/v1/{name}", (string name) => FileOf(Path.Combine(data, "api"), name + ".json"));
        return app;
    }

    static IResult FileOf(string root, string path)
    {
        var full = Path.GetFullPath(Path.Combine(root, path));
        return full.StartsWith(root + Path.DirectorySeparatorChar) && File.Exists(full)
            ? Results.File(full, path.EndsWith(".json") ? "application/json" : "application/octet-stream")
            : Results.NotFound();
    }

    static IResult ManifestOf(string data, string channel)
    {
        var dir = Path.Combine(data, channel);
        if (channel.Contains("..") || !File.Exists(Path.Combine(dir, "channel.json")))
            return Results.NotFound();
        using var meta = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "channel.json")));
        var files = Path.Combine(dir, "files");
        var list = Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select(f => (path: Path.GetRelativePath(files, f).Replace('\\', '/'), size: new FileInfo(f).Length, sha256: Sha(f))).ToList();

        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteNumber("format", 1);
            w.WriteString("product", "DALSATEC");
            w.WriteString("channel", channel);
            foreach (var p in meta.RootElement.EnumerateObject())
                p.WriteTo(w);
            w.WriteString("base", $"/dl/{channel}/files/");
            w.WriteNumber("total_size", list.Sum(f => f.size));
            w.WriteStartArray("files");
            foreach (var f in list)
            {
                w.WriteStartObject();
                w.WriteString("path", f.path);
                w.WriteNumber("size", f.size);
                w.WriteString("sha256", f.sha256);
                w.WriteEndObject();
            }
            w.WriteEndArray();
            var launcher = Directory.Exists(Path.Combine(dir, "launcher"))
                ? Directory.EnumerateFiles(Path.Combine(dir, "launcher"), "*", SearchOption.AllDirectories).FirstOrDefault() : null;
            if (launcher != null)
            {
                w.WriteStartObject("launcher");
                w.WriteString("version", Path.GetFileName(Path.GetDirectoryName(launcher)));
                w.WriteString("url", "/dl/" + channel + "/" + Path.GetRelativePath(dir, launcher).Replace('\\', '/'));
                w.WriteNumber("size", new FileInfo(launcher).Length);
                w.WriteString("sha256", Sha(launcher));
                w.WriteEndObject();
            }
            w.WriteEndObject();
        }
        return Results.Bytes(ms.ToArray(), "application/json");
    }

    static string Sha(string f)
    {
        using var s = File.OpenRead(f);
        return Convert.ToHexStringLower(SHA256.HashData(s));
    }
}
