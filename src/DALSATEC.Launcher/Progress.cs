namespace Dalsatec.Launcher;

public sealed class Progress
{
    public event Action? Changed;
    public void Touch() => Changed?.Invoke();
    public volatile Phase Phase;
    /// <summary>
    /// Gives 0 when Total is not positive and is clamped to 0..1; Done is read with Interlocked so
    /// the 64-bit value is never seen half-written.
    /// </summary>
    public double Fraction => Total <= 0 ? 0 : Math.Clamp((double)Interlocked.Read(ref Done) / Total, 0, 1);
    public long Done, Total;
    public volatile string Status = "";
    public volatile string Detail = "";
    public volatile string Error = "";
    public volatile int FilesDone, FilesTotal;
    public double Speed;  // bytes per second over the last second, for the status line
}

/// <summary>The diff between what is installed and what the server wants. Deliberately a plan, not
/// an action: the UI can show its size before anything is downloaded.</summary>
public sealed class UpdatePlan
{
    public List<ManifestFile> Download = new();
    public List<string> Remove = new();
    public long DownloadBytes;
    public bool UpToDate => Download.Count == 0 && Remove.Count == 0;
}

/// <summary>
/// Derives from IOException, so handlers for IOException treat it like a real connection failure.
/// </summary>
public sealed class SimulatedBreak : System.IO.IOException
{
    public SimulatedBreak() : base("simulated connection break") { }
}
