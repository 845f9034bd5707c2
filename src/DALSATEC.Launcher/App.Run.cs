/*
 * Runs one update pass: fetch and parse the manifest, optionally replace the launcher and stop,
 * compare disk files with the manifest, delete stale ones, download missing or changed files in
 * parallel, then record the manifest's version and launch data. Progress goes through the shared P
 * object, and its Done and Total counters change via Interlocked because download workers update
 * them concurrently. Installer.State keeps per-file records so a later quick check can skip
 * hashing. Run catches its exceptions and reports them as an Offline or Error phase, except a
 * requested cancellation, which is only logged.
 */
using System.Net;
using System.Security.Cryptography;

namespace Dalsatec.Launcher;

/// <summary>The update job: manifest, self-update, check, download, record.</summary>
public sealed partial class App
{
    /// <summary>
    /// _runBytes counts a whole run's bytes for the AbortAfterBytes limit; _speedDone and
    /// _speedTick are the Done value and tick time at the last speed sample, changed under lock(P).
    /// </summary>
    private long _runBytes, _speedDone, _speedTick;

    /// <summary>
    /// The default empty detail clears any detail line left by an earlier phase.
    /// </summary>
    private void Set(Phase ph, string status, string detail = "")
    {
        P.Phase = ph;
        P.Status = status;
        P.Detail = detail;
        P.Touch();
    }

    private async Task Run(bool deep, CancellationToken ct)
    {
        var u = Installer;
        P.Error = "";
        P.Speed = 0;
        // Counters reset before the manifest fetch so a previous run's progress does not show.
        Interlocked.Exchange(ref P.Done, 0);
        Interlocked.Exchange(ref P.Total, 0);
        _runBytes = 0;
        try
        {
            Set(Phase.Manifest, "Проверка обновлений");
            string text;
            // A 404 means no release yet: the run ends Offline without touching files, while other
            // HTTP errors reach the Offline handler below.
            try { text = await Updater.GetText(ManifestUri, ct, 30); }
            catch (HttpRequestException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                NoRelease = true;
                Log.Write($"no release at {ManifestUri}");
                Set(Phase.Offline, "Релиз ещё не вышел", "Игра скоро станет доступна");
                return;
            }
            NoRelease = false;
            var m = Manifest.Parse(text, ManifestUri);
            CurrentManifest = m;
            Log.Write($"manifest {m.Version}: {m.Files.Count} files");
            // A null ProcessPath becomes "", which makes SelfUpdate return false; a successful
            // self-update ends the run before any game file is checked.
            if (SelfUpdateEnabled && await SelfUpdate(m, Environment.ProcessPath ?? "", ct))
                return;

            Set(Phase.Checking, deep ? "Проверка целостности файлов" : "Проверка файлов");
            Plan = Check(m, deep, ct);
            // Only paths passing SafePath are deleted, but the record is dropped either way, so
            // such a path is not listed for removal again.
            foreach (var r in Plan.Remove)
            {
                var f = Path.Combine(u.GameDir, r);
                if (Manifest.SafePath(r) && File.Exists(f))
                    File.Delete(f);
                u.State.Files.Remove(r);
                Log.Write("removed " + r);
            }
            if (Plan.Download.Count > 0)
            {
                Set(Phase.Downloading, u.HasInstall ? "Загрузка обновления" : "Установка игры");
                P.FilesDone = 0;
                P.FilesTotal = Plan.Download.Count;
                // Check left Done and Total at the whole manifest size; they restart at zero of
                // DownloadBytes so the bar covers only bytes to fetch.
                Interlocked.Exchange(ref P.Done, 0);
                Interlocked.Exchange(ref P.Total, Plan.DownloadBytes);
                _speedDone = 0;
                _speedTick = Environment.TickCount64;
                // Math.Max keeps a zero Parallel setting away from ParallelOptions, which rejects
                // it.
                await Parallel.ForEachAsync(Plan.Download, new ParallelOptions { MaxDegreeOfParallelism = Math.Max(1, u.Parallel), CancellationToken = ct },
                    async (f, t) =>
                    {
                        var dest = Path.Combine(u.GameDir, f.Path);
                        await Fetch(m.FileUri(f), dest, f.Size, f.Sha256, t);
                        // State is saved after each finished file, so an interrupted run keeps
                        // records for files already in place; the lock serialises Save and
                        // FilesDone across workers.
                        lock (u.State)
                        {
                            u.State.Files[f.Path] = new FileRec { Size = f.Size, MTime = File.GetLastWriteTimeUtc(dest).Ticks, Sha256 = f.Sha256 };
                            u.Save();
                            P.FilesDone++;
                        }
                        P.Detail = $"Файлов {P.FilesDone} из {P.FilesTotal}";
                        P.Touch();
                    });
            }

            // Reached only when every download succeeded; any exception skips this and the old
            // version stays recorded.
            u.State.Version = m.Version;
            u.State.Exe = m.Exe;
            u.State.Args = m.Args;
            u.State.Channel = m.Channel;
            u.Save();
            P.Speed = 0;
            Log.Write($"ready: {m.Version}, downloaded {Plan.Download.Count}, removed {Plan.Remove.Count}");
            Set(Phase.Ready, "Игра готова к запуску", "Версия " + m.Version);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Log.Write("update cancelled");
        }
        catch (Exception e) when (e is HttpRequestException or HttpIOException or SimulatedBreak or OperationCanceledException)
        {
            Log.Write("offline: " + e.Message);
            Set(Phase.Offline, "Нет связи с сервером обновлений",
                Installer.HasInstall ? "Можно играть в установленную версию " + Installer.State.Version : "Повторите попытку позже");
        }
        catch (Exception e)
        {
            Log.Write("update failed: " + e);
            P.Error = Short(e.Message);
            Set(Phase.Error, "Ошибка обновления", P.Error);
        }
    }

    /// <summary>The quick check trusts a file whose record (size, mtime, sha256) matches the disk;
    /// deep hashes every file.</summary>
    private UpdatePlan Check(Manifest m, bool deep, CancellationToken ct)
    {
        var u = Installer;
        var plan = new UpdatePlan();
        P.FilesTotal = m.Files.Count;
        P.FilesDone = 0;
        Interlocked.Exchange(ref P.Total, m.Files.Sum(f => f.Size));
        foreach (var f in m.Files)
        {
            ct.ThrowIfCancellationRequested();
            var fi = new FileInfo(Path.Combine(u.GameDir, f.Path));
            bool ok = false;
            if (fi.Exists && fi.Length == f.Size)
            {
                long mtime = fi.LastWriteTimeUtc.Ticks;
                FileRec? rec = null;
                // A record is trusted only when its size and mtime match the disk, and then its
                // stored hash is compared instead of rehashing; if only the mtime changed, the
                // file is hashed.
                bool known = !deep && u.State.Files.TryGetValue(f.Path, out rec) && rec.Size == fi.Length && rec.MTime == mtime;
                ok = known ? rec!.Sha256 == f.Sha256 : Updater.Hash(fi.FullName) == f.Sha256;
                // Refreshing the record after a successful hash lets the next quick check skip
                // this file.
                if (ok)
                    u.State.Files[f.Path] = new FileRec { Size = fi.Length, MTime = mtime, Sha256 = f.Sha256 };
            }
            if (!ok)
            {
                plan.Download.Add(f);
                plan.DownloadBytes += f.Size;
            }
            // Every file adds its full size whether it passed or not, so Done reaches Total at the
            // end.
            Interlocked.Add(ref P.Done, f.Size);
            P.FilesDone++;
            P.Touch();
        }
        // Removal covers recorded paths missing from the manifest, compared case-insensitively;
        // unrecorded files on disk are left alone.
        var wanted = new HashSet<string>(m.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        plan.Remove.AddRange(u.State.Files.Keys.Where(k => !wanted.Contains(k)));
        return plan;
    }

    /// <summary>Streams <paramref name="uri"/> into <paramref name="dest"/>.part, checks its size and sha256
    /// and only then puts it at <paramref name="dest"/>; a mismatch deletes it and throws.</summary>
    private async Task Fetch(Uri uri, string dest, long size, string sha256, CancellationToken ct)
    {
        var part = dest + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(part)!);
        string got;
        long len;
        // ResponseHeadersRead lets the body stream to disk instead of being buffered whole.
        using (var r = await Updater.Http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
        {
            r.EnsureSuccessStatusCode();
            await using var src = await r.Content.ReadAsStreamAsync(ct);
            await using var dst = File.Create(part);
            using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buf = new byte[81920];
            int n;
            // Each chunk is written, hashed and counted in one pass, so the data is never reread.
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                sha.AppendData(buf, 0, n);
                Counted(n);
            }
            got = Convert.ToHexStringLower(sha.GetHashAndReset());
            len = dst.Length;
        }
        // The check runs after the using block has closed the part file, so it can be deleted or
        // moved.
        if (len != size || got != sha256)
        {
            File.Delete(part);
            throw new InvalidDataException($"Файл повреждён при загрузке: {Path.GetFileName(dest)}");
        }
        // Overwriting replaces an existing dest only after the new copy passed both checks.
        File.Move(part, dest, true);
    }

    private void Counted(int n)
    {
        var done = Interlocked.Add(ref P.Done, n);
        // With a positive AbortAfterBytes, the run throws SimulatedBreak once its byte total
        // passes that limit, and Run reports it as Offline.
        if (Installer.AbortAfterBytes > 0 && Interlocked.Add(ref _runBytes, n) > Installer.AbortAfterBytes)
            throw new SimulatedBreak();
        lock (P)
        {
            var now = Environment.TickCount64;
            // Speed is sampled at most once a second, and Touch is skipped between samples.
            if (now - _speedTick < 1000)
                return;
            // Example: Done rising from 2,000,000 to 3,500,000 over 1,500 ms gives 1,500,000 ×
            // 1000 / 1500 = 1,000,000 bytes per second.
            P.Speed = (done - _speedDone) * 1000.0 / (now - _speedTick);
            _speedDone = done;
            _speedTick = now;
        }
        P.Touch();
    }

    /// <summary>Replaces <paramref name="exe"/> with the newer launcher that the manifest names. True when
    /// it did and the job ends for a restart; a failure is logged and the game update goes on.</summary>
    public async Task<bool> SelfUpdate(Manifest m, string exe, CancellationToken ct)
    {
        var l = m.Launcher;
        // Only a strictly newer version per CompareVersions proceeds.
        if (l == null || exe == "" || Manifest.CompareVersions(l.Version, Program.Version) <= 0)
            return false;
        Set(Phase.Manifest, "Обновление лаунчера до версии " + l.Version);
        var fresh = exe + ".new";
        try
        {
            await Fetch(m.Resolve(l.Url), fresh, l.Size, l.Sha256, ct);
            // The current exe moves to .old, replacing any earlier one; if the new file cannot
            // take its name, the old one is moved back and the error rethrown.
            File.Move(exe, exe + ".old", true);
            try { File.Move(fresh, exe); }
            catch { File.Move(exe + ".old", exe); throw; }
            // Copying the old file's Unix mode keeps the new launcher executable.
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(exe + ".old"));
            Log.Write($"launcher updated to {l.Version}");
            RestartWith = exe;
            Changed?.Invoke();
            return true;
        }
        catch (Exception e) when (!ct.IsCancellationRequested)
        {
            Log.Write("self-update failed: " + e.Message);
            return false;
        }
    }
}
