/*
 * Runs the launcher's background work and starts the game. App owns an Updater for the install
 * directory and runs at most one update job at a time on the thread pool, each with its own
 * cancellation source. It re-raises Changed whenever the shared Progress reports and whenever news
 * or the server card arrives. Play takes the executable and arguments from the manifest once the
 * phase is Ready, and otherwise from the recorded install state. LoadSideInfo fetches news first
 * and the server list second, logging failures instead of throwing unless cancelled.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Dalsatec.Launcher;

public sealed class NewsItem
{
    /// <summary>
    /// Stays null until the download succeeds; LoadSideInfo only fetches images whose address
    /// starts with https.
    /// </summary>
    public byte[]? ImageBytes;
    public nint ImageHandle;
    public string Date = "";
    public string Tag = "";
    public string Title = "";
    public string Text = "";
    public string Url = "";
    public string Image = "";
    public string Kind = "";
}

public sealed class ServerCard
{
    public int MapSize;
    public int MaxPlayers;
    public long StartsAt;
    public long WipeNext;
    public bool Official;
    public string Name = "";
    public string Status = "";
    public string Mode = "";
    public string Region = "";
    public string Map = "";
    public string Wipe = "";
    /// <summary>
    /// -1 means the server list gave no numeric player count.
    /// </summary>
    public int Players = -1;
}

/// <summary>The core: holds the manifest, the update plan and a cancellable background job.
/// UI-agnostic: events (<see cref="Changed"/>) are the only coupling to whatever shows it.</summary>
public sealed partial class App
{
    public readonly Updater Installer;
    public readonly Uri ManifestUri;
    public Manifest? CurrentManifest;
    public UpdatePlan? Plan;

    public readonly Progress P = new();
    public volatile ServerCard? Server;          // loaded in the background, purely cosmetic
    public volatile List<NewsItem> News = new(); // empty until loaded
    public volatile bool NoRelease;              // the server says: no release channel
    public string? RestartWith;
    public string MinBuild = "";                 // min_build the server list declares
    public bool SelfUpdateEnabled = true;
    public long LastStart;                       // tick of the last Start
    public event Action? Changed;

    private CancellationTokenSource _cts = new();
    private Task? _job;

    public App(string installDir, Uri manifestUri)
    {
        Installer = new Updater(installDir);
        ManifestUri = manifestUri;
        // Forwarding progress changes means a view subscribes to one event instead of two.
        P.Changed += () => Changed?.Invoke();
    }

    public bool Busy => _job is { IsCompleted: false };
    /// <summary>
    /// The Offline branch lets an earlier install run when the server cannot be reached, but only
    /// while no NoRelease is set and the installed executable still exists on disk.
    /// </summary>
    public bool CanPlay => !Busy && (P.Phase == Phase.Ready
        || (P.Phase == Phase.Offline && !NoRelease && Installer.HasInstall && File.Exists(Installer.InstalledExe)));

    /// <summary>Starts the update job in the background unless one is already running.</summary>
    public void Start(bool deep = false)
    {
        // A running job keeps its token, so a second Start neither restarts nor cancels it.
        if (Busy)
            return;
        LastStart = Environment.TickCount64;
        // A fresh source is needed because a cancelled one stays cancelled; Cancel always targets
        // the latest job's source.
        _cts = new();
        _job = Task.Run(() => Run(deep, _cts.Token));
    }

    public void Cancel() { try { _cts.Cancel(); } catch { } }
    /// <summary>
    /// Gives a completed task if Start was never called, so callers can always await.
    /// </summary>
    public Task Wait() => _job ?? Task.CompletedTask;

    private static string Short(string s) => s.Length <= 90 ? s : s.Substring(0, 90) + "…";

    /// <summary>Starts the game. Returns null on success, otherwise the message to show.</summary>
    public string? Play()
    {
        // Matches CanPlay: with the phase Ready and a manifest loaded, the manifest's exe and args
        // are used; otherwise the installed executable and its saved args are used.
        var exe = CurrentManifest != null && P.Phase == Phase.Ready ? Installer.ExePath(CurrentManifest) : Installer.InstalledExe;
        var args = CurrentManifest != null && P.Phase == Phase.Ready ? CurrentManifest.Args : Installer.State.Args;
        if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
            return "Игра не установлена";
        try
        {
            var psi = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false };
            // Splits on single spaces with no quote handling, so "-fps  60" gives "-fps" and "60",
            // and a quoted path containing spaces is split apart.
            foreach (var a in SplitArgs(args))
                psi.ArgumentList.Add(a);
            // Appended after the manifest arguments, so the game always receives the launcher
            // version last.
            psi.ArgumentList.Add("-launcher");
            psi.ArgumentList.Add(Program.Version);
            Process.Start(psi);
            Log.Write($"game started: {exe} {args}");
            // Launching is neither Ready nor Offline, so CanPlay turns false until the phase
            // changes again.
            P.Phase = Phase.Launching;
            P.Status = "Запуск игры";
            P.Touch();
            return null;
        }
        catch (Exception ex)
        {
            Log.Write($"start failed: {ex.Message}");
            return $"Не удалось запустить игру: {ex.Message}";
        }
    }

    private static IEnumerable<string> SplitArgs(string? s)
    {
        foreach (var a in (s ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries))
            yield return a;
    }

    /// <summary>News and the server card: cosmetic, so failures are only logged.</summary>
    public async Task LoadSideInfo(CancellationToken ct)
    {
        // The exception filters let cancellation escape to the caller, while any other failure is
        // only logged.
        try
        {
            var text = await Updater.GetText(new Uri("https://game.example/v1/news"), ct, 20);
            using var doc = JsonDocument.Parse(text);
            var list = new List<NewsItem>();
            if (doc.RootElement.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
                foreach (var it in items.EnumerateArray())
                {
                    list.Add(new NewsItem
                    {
                        Date = Manifest.Str(it, "date"),
                        Tag = Manifest.Str(it, "tag"),
                        Title = Manifest.Str(it, "title"),
                        Text = Manifest.Str(it, "text"),
                        Url = Manifest.Str(it, "url"),
                        Image = Manifest.Str(it, "image"),
                        Kind = Manifest.Str(it, "kind"),
                    });
                    // Only the first four items are kept.
                    if (list.Count >= 4)
                        break;
                }
            // The finished list is swapped in with one assignment, so other threads see either the
            // old list or the new one. Raising Changed before the images load lets the text appear
            // first.
            News = list;
            Changed?.Invoke();
            foreach (var n in list)
            {
                // Images without an https address are skipped, and their ImageBytes stay null.
                if (!n.Image.StartsWith("https://"))
                    continue;
                // Each image has its own try, so one failed download does not stop the rest.
                try
                {
                    n.ImageBytes = await Updater.GetBytes(new Uri(n.Image), ct, 20);
                    Changed?.Invoke();
                }
                catch (Exception ex) { Log.Write($"news image: {ex.Message}"); }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested) { Log.Write($"news: {ex.Message}"); }

        // Runs even when the news request failed, because that failure was already caught above.
        try { await LoadServer(ct); }
        catch (Exception ex) when (!ct.IsCancellationRequested) { Log.Write($"servers: {ex.Message}"); }
    }

    /// <summary>The first server not marked unofficial becomes the card.</summary>
    public async Task LoadServer(CancellationToken ct)
    {
        using var doc = JsonDocument.Parse(await Updater.GetText(new Uri("https://game.example/v1/servers"), ct, 20));
        var root = doc.RootElement;
        // Read before the servers check, so MinBuild updates even when the list is missing.
        MinBuild = Manifest.Str(root, "min_build");
        if (!root.TryGetProperty("servers", out var servers) || servers.ValueKind != JsonValueKind.Array)
            return;
        foreach (var s in servers.EnumerateArray())
        {
            // Only an explicit false skips an entry; a missing or non-boolean flag counts as
            // official.
            if (s.TryGetProperty("official", out var off) && off.ValueKind == JsonValueKind.False)
                continue;
            var card = new ServerCard
            {
                Name = Manifest.Str(s, "name"),
                Status = Manifest.Str(s, "status"),
                Mode = Manifest.Str(s, "mode"),
                Region = Manifest.Str(s, "region"),
                Map = Manifest.Str(s, "map"),
                Wipe = Manifest.Str(s, "wipe_schedule"),
                MapSize = (int)Manifest.Num(s, "map_size"),
                StartsAt = Manifest.Num(s, "starts_at"),
                WipeNext = Manifest.Num(s, "wipe_next"),
                Official = true,
            };
            // A missing or non-numeric value gives -1 instead of 0.
            card.Players = s.TryGetProperty("players", out var pl) && pl.ValueKind == JsonValueKind.Number ? pl.GetInt32() : -1;
            card.MaxPlayers = (int)Manifest.Num(s, "max_players");
            // The first qualifying entry wins. When none qualifies, Server keeps its previous
            // value.
            Server = card;
            Changed?.Invoke();
            return;
        }
    }
}
