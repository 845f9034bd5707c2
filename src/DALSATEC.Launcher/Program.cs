/*
 * Parses the command line into a key/value map, picks a data root (beside the executable when
 * portable.txt exists, `--root`, or a folder under local app data), starts logging, and begins
 * deleting a leftover ".old" launcher copy in the background. It then builds the manifest URI from
 * `--manifest` or `--channel`. Headless mode runs the update pipeline on the console and turns the
 * final phase into an exit code. Otherwise the launcher may copy itself into the root, add
 * shortcuts and relaunch from there, or else run the window or screenshot mode. After a
 * self-update sets RestartWith, the new executable is started with the same arguments.
 */
using System.Diagnostics;
using System.Globalization;

namespace Dalsatec.Launcher;

public static class Program
{
    public static readonly string Version = VersionOf();
    public static Dictionary<string, string> Args = new();
    public static List<string> RawArgs = new();

    static string VersionOf()
    {
        var v = typeof(Program).Assembly.GetName().Version;
        // An unset build number reads as -1, so it is clamped to 0; a 1.2 assembly version becomes
        // "1.2.0".
        return v == null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";
    }

    static string? Arg(string k) => Args.TryGetValue(k, out var v) ? v : null;
    static bool Flag(string k) => Args.ContainsKey(k);

    [STAThread]
    public static int Main(string[] argv)
    {
        RawArgs = argv.ToList();
        for (int i = 0; i < argv.Length; i++)
        {
            if (argv[i].StartsWith("--"))
            {
                var k = argv[i][2..];
                // A value is taken only when the next token does not start with "--"; otherwise
                // the key maps to "" so Flag still sees it. For "--root D:\x --headless", root is
                // "D:\x" and headless is "". Tokens not following a key are skipped, and a
                // repeated key keeps its last value.
                if (i + 1 < argv.Length && !argv[i + 1].StartsWith("--")) Args[k] = argv[++i];
                else Args[k] = "";
            }
        }

        var exeDir = AppContext.BaseDirectory.TrimEnd('\\', '/');
        bool portable = File.Exists(Path.Combine(exeDir, "portable.txt"));
        // An explicit `--root` wins over portable mode.
        var root = Arg("root") ?? (portable ? exeDir : Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "DALSATEC"));
        root = Path.GetFullPath(root);
        Directory.CreateDirectory(root);
        Log.Init(Path.Combine(root, "launcher"));
        Log.Echo = Flag("headless");
        Log.Write($"launcher {Version} start: {Environment.ProcessPath} root={root} args={string.Join(" ", argv)}");
        // Kept in a field so Headless can wait for the deletion before returning.
        _cleanup = CleanupOld();

        var channel = Arg("channel") ?? "release";
        var manifestUri = new Uri(Arg("manifest") ?? (channel == "release"
            ? "https://updates.example/dl/manifest.json"
            : $"https://updates.example/dl/{channel}/manifest.json"));

        if (Flag("headless")) return Headless(root, manifestUri);

        if (!portable && Arg("root") == null && !Flag("no-install") && !Flag("shot"))
        {
            var dest = Path.Combine(root, "DALSATEC Launcher.exe");
            var self = Environment.ProcessPath ?? "";
            // The paths are compared case-insensitively, so a launcher already running from the
            // installed copy does not relaunch itself again.
            if (self.Length > 0 && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // An existing copy in the root is never overwritten.
                    if (!File.Exists(dest)) { File.Copy(self, dest); Log.Write("installed launcher to " + dest); }
                    Shortcut.EnsureAll(dest);
                    var psi = new ProcessStartInfo(dest) { UseShellExecute = false, WorkingDirectory = root };
                    foreach (var a in argv) psi.ArgumentList.Add(a);
                    Process.Start(psi);
                    // This process exits once the installed copy is started; any failure above
                    // falls through to running in place.
                    return 0;
                }
                catch (Exception e) { Log.Write("install to root failed, running in place: " + e.Message); }
            }
        }

        var app = new App(root, manifestUri)
        {
            SelfUpdateEnabled = !Flag("no-self-update"),
        };

        if (Flag("shot"))
        {
            // Invariant culture makes "2.5" parse the same in every locale; the defaults are 8
            // seconds and scale 1.
            double afterShot = double.TryParse(Arg("shot-after"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sa) ? sa : 8.0;
            float scale = float.TryParse(Arg("scale"), NumberStyles.Float, CultureInfo.InvariantCulture, out var sc) ? sc : 1f;
            return WindowHost.Shot(app, Arg("shot"), afterShot, scale);
        }

        int code = WindowHost.Run(app);
        if (app.RestartWith != null)
        {
            try
            {
                var psi = new ProcessStartInfo(app.RestartWith) { UseShellExecute = false, WorkingDirectory = root };
                foreach (var a in argv) psi.ArgumentList.Add(a);
                // The new process gets the original arguments plus `--updated`.
                psi.ArgumentList.Add("--updated");
                Process.Start(psi);
            }
            catch (Exception e) { Log.Write("restart after self-update failed: " + e.Message); }
        }
        return code;
    }

    static Task? _cleanup;

    static Task? CleanupOld()
    {
        var old = Environment.ProcessPath + ".old";
        // A length of 4 or less means ProcessPath was null and only ".old" is left.
        if (old.Length <= 4 || !File.Exists(old)) return null;
        return Task.Run(async () =>
        {
            // Retries up to 30 times, one second apart, while the file stays locked; after that it
            // stops without logging.
            for (int i = 0; i < 30; i++) { try { File.Delete(old); break; } catch { await Task.Delay(1000); } }
        });
    }

    static int Headless(string root, Uri manifest)
    {
        // Unlike window mode, self-update here is off unless `--self-update` is given.
        var app = new App(root, manifest) { SelfUpdateEnabled = Flag("self-update") };
        if (long.TryParse(Arg("abort-after"), out var ab)) app.Installer.AbortAfterBytes = ab;
        if (int.TryParse(Arg("parallel"), out var par)) app.Installer.Parallel = par;
        Log.Write($"headless: manifest {manifest} root {root}");
        long lastShown = -1;
        app.Changed += () =>
        {
            // Shifting by 20 converts bytes to MiB. A line prints only when the count enters a new
            // 10 MB bucket; lastShown starts at -1, and -1/10 is 0, so the first line appears at
            // 10 MB.
            var mb = Interlocked.Read(ref app.P.Done) >> 20;
            if (app.P.Phase == Phase.Downloading && (mb / 10) != (lastShown / 10))
            {
                lastShown = mb;
                Console.WriteLine($"  {app.P.Status}: {mb} / {app.P.Total >> 20} MB {app.P.Detail}");
            }
        };
        app.Start(Flag("verify"));
        app.Wait().Wait();
        Log.Write($"result: phase={app.P.Phase} status={app.P.Status} detail={app.P.Detail} installed={app.Installer.State.Version}");
        if (app.RestartWith != null)
        {
            Log.Write("self-updated, restarting: " + app.RestartWith);
            var psi = new ProcessStartInfo(app.RestartWith) { UseShellExecute = false };
            foreach (var a in RawArgs) psi.ArgumentList.Add(a);
            Process.Start(psi);
            // Exit code 4 tells the caller that a relaunch happened instead of a result.
            return 4;
        }
        if (app.P.Phase == Phase.Ready && Flag("play"))
        {
            var err = app.Play();
            Log.Write(err ?? "played");
            return err == null ? 0 : 2;
        }
        // Exit codes: 0 ready, 3 offline, 2 for any other phase.
        int rc = app.P.Phase == Phase.Ready ? 0 : app.P.Phase == Phase.Offline ? 3 : 2;
        // Waits at most 15 seconds for the ".old" deletion.
        _cleanup?.Wait(15000);
        return rc;
    }
}
