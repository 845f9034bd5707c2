/*
 * Turns the update server's JSON into a Manifest holding the version, executable, per-file sizes
 * and hashes, and optional launcher and zip data. It throws FormatException on a wrong product, an
 * unknown format, a missing version or exe, or any unsafe path. SafePath checks each file entry
 * and the exe, while FileUri and Resolve build download addresses relative to the manifest's own
 * source URI. Str and Num read JSON leniently and default to empty or zero, and CompareVersions
 * orders dotted numeric versions.
 */
using System.Text.Json;

namespace Dalsatec.Launcher;

public sealed class ManifestFile
{
    public string Path = "";
    public long Size;
    /// <summary>
    /// Lowercased while parsing and always 64 characters long.
    /// </summary>
    public string Sha256 = "";
}

public sealed class LauncherInfo
{
    public string Version = "";
    public string Url = "";
    public long Size;
    public string Sha256 = "";
}

/// <summary>What the update server says the right game installation looks like. Parsed once and
/// never mutated, so every consumer agrees on one snapshot.</summary>
public sealed class Manifest
{
    public int Format;
    public string Channel = "";
    public string Version = "";
    public string Published = "";
    public string Exe = "";
    public string Args = "";
    public string Base = "";
    public long TotalSize;
    public LauncherInfo? Launcher;
    public string ZipUrl = "";
    public long ZipSize;
    public List<ManifestFile> Files = new();
    /// <summary>
    /// The address the manifest came from. FileUri and Resolve need it to be set.
    /// </summary>
    public Uri? Source;

    public static Manifest Parse(string json, Uri source)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // Rejected before anything else is read if the root is not an object or the product string
        // does not match.
        if (root.ValueKind != JsonValueKind.Object || Str(root, "product") != "DALSATEC")
            throw new FormatException("not a DALSATEC manifest");
        var m = new Manifest
        {
            Source = source,
            Format = (int)Num(root, "format"),
            Channel = Str(root, "channel"),
            Version = Str(root, "version"),
            Published = Str(root, "published"),
            Exe = Str(root, "exe"),
            Args = Str(root, "args"),
            Base = Str(root, "base"),
            TotalSize = Num(root, "total_size"),
        };
        // Only format 1 is accepted; a missing format reads as 0 and is rejected.
        if (m.Format != 1)
            throw new FormatException($"manifest format {m.Format} needs a newer launcher");
        if (string.IsNullOrEmpty(m.Version) || string.IsNullOrEmpty(m.Exe))
            throw new FormatException("manifest without version/exe");

        if (root.TryGetProperty("files", out var files) && files.ValueKind == JsonValueKind.Array)
            foreach (var f in files.EnumerateArray())
            {
                var e = new ManifestFile
                {
                    Path = Str(f, "path"),
                    Size = Num(f, "size"),
                    Sha256 = Str(f, "sha256").ToLowerInvariant(),
                };
                // One bad entry rejects the whole manifest. The hash is checked for length only,
                // and a missing size reads as 0 and passes.
                if (!SafePath(e.Path) || e.Sha256.Length != 64 || e.Size < 0)
                    throw new FormatException($"bad file entry: {e.Path}");
                m.Files.Add(e);
            }

        // Optional. Its url and hash are not validated here.
        if (root.TryGetProperty("launcher", out var l) && l.ValueKind == JsonValueKind.Object)
            m.Launcher = new LauncherInfo
            {
                Version = Str(l, "version"),
                Url = Str(l, "url"),
                Size = Num(l, "size"),
                Sha256 = Str(l, "sha256").ToLowerInvariant(),
            };

        if (root.TryGetProperty("zip", out var z) && z.ValueKind == JsonValueKind.Object)
        { m.ZipUrl = Str(z, "url"); m.ZipSize = Num(z, "size"); }

        if (!SafePath(m.Exe))
            throw new FormatException("bad exe path");
        return m;
    }

    /// <summary>Only relative, forward slashed paths that cannot climb out of the install
    /// directory. Backslashes are banned outright: their handling differs per platform.</summary>
    public static bool SafePath(string p)
    {
        // A whitespace-only path, or one longer than 240 characters, is refused.
        if (string.IsNullOrWhiteSpace(p) || p.Length > 240)
            return false;
        // Any colon is refused, which also excludes drive letters.
        if (p.StartsWith("/") || p.StartsWith("\\") || p.Contains(':') || p.Contains('\\'))
            return false;
        foreach (var seg in p.Split('/'))
            if (seg.Length == 0 || seg == "." || seg == ".." || seg.Trim() != seg || seg.EndsWith("."))
                return false;
        return true;
    }

    public Uri FileUri(ManifestFile f)
    {
        // Each segment is escaped separately so the slashes stay separators: "my file.pak" becomes
        // "my%20file.pak".
        var segs = f.Path.Split('/');
        for (var i = 0; i < segs.Length; i++)
            segs[i] = Uri.EscapeDataString(segs[i]);
        // Without a trailing slash, resolving would replace Base's last segment. With a source of
        // ".../v1/manifest.json" and Base "files", a path "a" gives ".../v1/files/a" rather than
        // ".../v1/a".
        var b = Base.Length == 0 || Base.EndsWith("/") ? Base : Base + "/";
        return new Uri(new Uri(Source!, b), string.Join("/", segs));
    }

    /// <summary>
    /// Resolves against Source directly and ignores Base.
    /// </summary>
    public Uri Resolve(string path) => new(Source!, path);

    internal static string Str(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    internal static long Num(JsonElement e, string n)
        => e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var r)
            ? r : 0;

    /// <summary>Dotted numeric version: 0.51.0 > 0.5.1.</summary>
    public static int CompareVersions(string a, string b)
    {
        // Every run of digits becomes one component and any other character separates them:
        // "v0.51.0-rc2" gives 0, 51, 0, 2.
        static List<long> Nums(string s)
        {
            var r = new List<long>();
            long cur = 0;
            bool any = false;
            foreach (var ch in s ?? "")
                if (ch >= '0' && ch <= '9') { cur = cur * 10 + (ch - '0'); any = true; }
                else if (any) { r.Add(cur); cur = 0; any = false; }
            if (any) r.Add(cur);
            return r;
        }
        var x = Nums(a);
        var y = Nums(b);
        // Missing components count as zero, so "1.2" equals "1.2.0". Components compare as
        // numbers, so 51 beats 5.
        for (var i = 0; i < Math.Max(x.Count, y.Count); i++)
        {
            var xv = i < x.Count ? x[i] : 0;
            var yv = i < y.Count ? y[i] : 0;
            if (xv != yv)
                return xv < yv ? -1 : 1;
        }
        return 0;
    }
}
