using System.Security.Cryptography;
using System.Text;

namespace Dalsatec.Launcher;

/// <summary>The game folder and what is recorded about it, plus the one HTTP client that the
/// update job and the side info share.</summary>
public sealed class Updater
{
    /// <summary>
    /// There is no client-wide timeout; GetBytes sets its own per call.
    /// </summary>
    internal static readonly HttpClient Http = new() { Timeout = Timeout.InfiniteTimeSpan };

    public readonly string GameDir, StateFile;
    public readonly LocalState State;
    public int Parallel = 4;          // downloads at once (--parallel)
    public long AbortAfterBytes;      // --abort-after: break the run after that many bytes, 0 = off

    public Updater(string root)
    {
        GameDir = Path.Combine(root, "game");
        StateFile = Path.Combine(root, "launcher", "state.json");
        State = LocalState.Load(StateFile);
    }

    /// <summary>
    /// An empty version means nothing is installed.
    /// </summary>
    public bool HasInstall => State.Version != "";
    public string InstalledExe => State.Exe == "" ? "" : Path.Combine(GameDir, State.Exe);
    public string ExePath(Manifest m) => Path.Combine(GameDir, m.Exe);

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StateFile)!);
        State.Save(StateFile);
    }

    public static string Hash(string path)
    {
        using var f = File.OpenRead(path);
        // The hash is lowercase hex, the form Manifest.Parse gives sha256 values.
        return Convert.ToHexStringLower(SHA256.HashData(f));
    }

    public static async Task<string> GetText(Uri u, CancellationToken ct, int seconds)
        => Encoding.UTF8.GetString(await GetBytes(u, ct, seconds));

    /// <summary>The whole body; a status other than success throws HttpRequestException with its code.</summary>
    public static async Task<byte[]> GetBytes(Uri u, CancellationToken ct, int seconds)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The deadline covers headers and body alike, and the caller's token can still cancel
        // earlier.
        cts.CancelAfter(TimeSpan.FromSeconds(seconds));
        using var r = await Http.GetAsync(u, cts.Token);
        r.EnsureSuccessStatusCode();
        return await r.Content.ReadAsByteArrayAsync(cts.Token);
    }
}
