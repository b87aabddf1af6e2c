namespace Needle.Ipc;

/// Remembers when the launcher started the UI early and that head start went unused, so it holds off
/// starting early again for a while. Only how the start is decided lives here; the process that starts
/// is up to the launcher.
public sealed class UiPrestart
{
    /// <summary>
    /// Two minutes.
    /// </summary>
    public const long QuietMs = 2 * 60 * 1000;

    private long quietUntil = long.MinValue;
    private bool ahead, used;

    /// <summary>
    /// long.MinValue to start with, so the first start is always allowed.
    /// </summary>
    public bool MayStart(long nowMs) => nowMs >= quietUntil;

    public void Started() { ahead = true; used = false; }

    public void Used() => used = true;

    public void Ended(long nowMs)
    {
        // Held off only when the early start went unused; a start that got used leaves the next
        // one free.
        if (ahead && !used) quietUntil = nowMs + QuietMs;
        ahead = used = false;
    }

    public void Failed(long nowMs)
    {
        // A failed early start holds off whether or not it was used.
        if (ahead) quietUntil = nowMs + QuietMs;
        ahead = used = false;
    }
}
