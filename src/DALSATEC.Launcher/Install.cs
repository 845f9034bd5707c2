/*
 * Saves and loads the install record (version, exe, args, channel, and each file's size, mtime and
 * SHA-256) as JSON, and appends timestamped lines to a size-rotated log. Load returns an empty
 * state when the file is missing or unreadable. Save writes a sibling .tmp file and moves it over
 * the target, so the previous state remains if writing fails. Log must be initialised before lines
 * reach disk.
 */
using System.Text.Json;

namespace Dalsatec.Launcher;

public sealed class FileRec { public long Size; public long MTime; public string Sha256 = ""; }

public sealed class LocalState
{
    public string Version = "", Exe = "", Args = "", Channel = "";
    /// <summary>
    /// Keys ignore case, so paths differing only in case share one entry; a duplicate name in the
    /// JSON keeps the last one.
    /// </summary>
    public Dictionary<string, FileRec> Files = new(StringComparer.OrdinalIgnoreCase);

    public static LocalState Load(string f)
    {
        var s = new LocalState();
        try
        {
            if (!File.Exists(f)) return s;
            using var doc = JsonDocument.Parse(File.ReadAllText(f));
            var r = doc.RootElement;
            s.Version = Manifest.Str(r, "version");
            s.Exe = Manifest.Str(r, "exe");
            s.Args = Manifest.Str(r, "args");
            s.Channel = Manifest.Str(r, "channel");
            if (r.TryGetProperty("files", out var fs) && fs.ValueKind == JsonValueKind.Object)
                foreach (var p in fs.EnumerateObject())
                    s.Files[p.Name] = new FileRec { Size = Manifest.Num(p.Value, "size"), MTime = Manifest.Num(p.Value, "mtime"), Sha256 = Manifest.Str(p.Value, "sha256") };
        }
        catch (Exception e)
        {
            // A partly read state is replaced with an empty one, so fields are never half-filled.
            Log.Write("state unreadable, starting clean: " + e.Message);
            s = new LocalState();
        }
        return s;
    }

    public void Save(string f)
    {
        using var ms = new MemoryStream();
        using (var w = new Utf8JsonWriter(ms, new JsonWriterOptions { Indented = true }))
        {
            w.WriteStartObject();
            w.WriteString("version", Version);
            w.WriteString("exe", Exe);
            w.WriteString("args", Args);
            w.WriteString("channel", Channel);
            w.WriteStartObject("files");
            foreach (var kv in Files)
            {
                w.WriteStartObject(kv.Key);
                w.WriteNumber("size", kv.Value.Size);
                w.WriteNumber("mtime", kv.Value.MTime);
                w.WriteString("sha256", kv.Value.Sha256);
                w.WriteEndObject();
            }
            w.WriteEndObject();
            w.WriteEndObject();
        }
        // Writing to .tmp and then moving it over the target keeps the old file intact if the
        // write fails.
        var tmp = f + ".tmp";
        File.WriteAllBytes(tmp, ms.ToArray());
        File.Move(tmp, f, true);
    }
}

public static class Log
{
    static readonly object _lock = new();
    static string? _path;
    public static bool Echo;

    public static void Init(string dir)
    {
        try
        {
            Directory.CreateDirectory(dir);
            _path = Path.Combine(dir, "launcher.log");
            var fi = new FileInfo(_path);
            // Logs above 2,000,000 bytes are moved to launcher.log.1, replacing any earlier copy;
            // any failure here turns off file logging.
            if (fi.Exists && fi.Length > 2_000_000) File.Move(_path, _path + ".1", true);
        }
        catch { _path = null; }
    }

    public static void Write(string s)
    {
        var line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + s;
        // The lock stops concurrent writers from interleaving lines, and file errors are swallowed
        // so logging never throws.
        lock (_lock)
        {
            if (Echo) Console.WriteLine(line);
            try { if (_path != null) File.AppendAllText(_path, line + "\r\n", System.Text.Encoding.UTF8); }
            catch { }
        }
    }
}
