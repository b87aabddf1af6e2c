using Needle.Diagnostics;
using Needle.Lock;
using Needle.Storage;
using Windows.Storage;
using Windows.System.UserProfile;

namespace Needle.App.Lock;

/// <summary>
/// Windows' lock-screen picture: Needle's own set in its place, and the owner's own put back. The
/// owner's picture is copied aside before the first change; what was changed and what Windows
/// refused are kept through the Get/Set pairs, so a restart still puts the picture back.
/// </summary>
internal sealed class LockScreenBackground
{
    private readonly LockPictureRefusal refusal = new LockPictureRefusal();
    private readonly SemaphoreSlim one = new SemaphoreSlim(1, 1);
    private int busy;

    public Func<string?> GetOriginal { get; set; } = () => null;
    public Action<string?> SetOriginal { get; set; } = _ => { };
    public Func<bool> GetChanged { get; set; } = () => false;
    public Action<bool> SetChanged { get; set; } = _ => { };
    public Func<string?> GetRefused { get; set; } = () => null;
    public Action<string?> SetRefused { get; set; } = _ => { };
    public Func<string?> GetTook { get; set; } = () => null;
    public Action<string?> SetTook { get; set; } = _ => { };
    /// <summary>Windows refused the picture often enough that the settings should say so.</summary>
    public Action? Refused { get; set; }

    /// <summary>Whether this Windows takes a picture from Needle: not where it refused on this build and version.</summary>
    public bool Supported => !LockPictureRefusal.Holds(GetRefused()!, LockPictureRefusal.Here);

    /// <summary>A change is under way, or Windows still shows Needle's picture.</summary>
    public bool Pending => Volatile.Read(ref busy) > 0 || GetChanged();

    /// <summary>Hands <paramref name="png"/> to Windows' lock screen, the owner's picture copied aside first.</summary>
    public async Task Show(byte[] png, string key)
    {
        await Under(async () =>
        {
            Directory.CreateDirectory(NeedleData.LockScreenFolder);
            if (!GetChanged() || GetOriginal() is null) await KeepOriginal();
            string path = Path.Combine(NeedleData.LockScreenFolder, "needle.png");
            await File.WriteAllBytesAsync(path, png);
            try
            {
                await LockScreen.SetImageFileAsync(await StorageFile.GetFileFromPathAsync(path));
            }
            catch (Exception e) when (LockPictureRefusal.IsRefusal(e.HResult))
            {
                Log.Warn($"lock screen picture: Windows refused it (0x{e.HResult:X8})");
                if (refusal.SaidNo(LockPictureRefusal.Holds(GetTook()!, LockPictureRefusal.Here)))
                {
                    SetRefused(LockPictureRefusal.Here);
                    Refused?.Invoke();
                }
                return;
            }
            refusal.Took();
            SetTook(LockPictureRefusal.Here);
            SetChanged(true);
            Log.Info($"lock screen picture: Needle's ({key})");
        });
    }

    /// <summary>Puts the owner's own picture back where Needle's is showing.</summary>
    public Task Restore() => Under(PutBack);

    /// <summary>The restore at the session's end or Needle's exit.</summary>
    public Task RestoreForExit() => Under(PutBack);

    private async Task PutBack()
    {
        if (!GetChanged()) return;
        if (GetOriginal() is { } original)
        {
            await LockScreen.SetImageFileAsync(await StorageFile.GetFileFromPathAsync(original));
            Log.Info("lock screen picture: the owner's own again");
        }
        else Log.Warn("lock screen picture: the owner's own wasn't kept — Needle's stays");
        SetChanged(false);
    }

    /// <summary>Copies Windows' picture now, the owner's own, aside.</summary>
    private async Task KeepOriginal()
    {
        using var stream = LockScreen.GetImageStream();
        if (stream is null) return;
        string path = Path.Combine(NeedleData.LockScreenFolder, "original.jpg");
        using (var from = stream.AsStreamForRead())
        using (var to = File.Create(path))
            await from.CopyToAsync(to);
        SetOriginal(path);
    }

    /// <summary>One change at a time, in the order asked.</summary>
    private async Task Under(Func<Task> change)
    {
        Interlocked.Increment(ref busy);
        await one.WaitAsync();
        try { await change(); }
        finally
        {
            one.Release();
            Interlocked.Decrement(ref busy);
        }
    }
}
