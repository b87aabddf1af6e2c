using Needle.Desktop;
using Needle.Lock;

namespace Needle.App.Lock;

/// <summary>The views a tap on the lock steps through: the clock, the cover, the lyrics, and the desktop's scene.</summary>
internal static class LockViews
{
    /// <summary>
    /// The next view after <paramref name="now"/> that has something to show, or null when
    /// there is none other. The Words scene needs the lyrics' word stage.
    /// </summary>
    public static LockView? Next(LockView now, DesktopStyle desktop, bool hasCover, bool hasWords, bool wordStage)
    {
        LockView[] order = [new(LockMode.Normal), new(LockMode.Enlarged), new(LockMode.Lyrics), new(LockMode.Normal, desktop)];
        int at = now.Scene is not null ? order.Length - 1 : Array.FindIndex(order, v => v.Scene is null && v.Mode == now.Mode);
        for (int step = 1; step < order.Length; step++)
        {
            LockView next = order[(at + step + order.Length) % order.Length];
            bool has = next.Scene is { } style
                ? style != DesktopStyle.Words || wordStage
                : next.Mode switch { LockMode.Enlarged => hasCover, LockMode.Lyrics => hasWords, _ => true };
            if (has) return next;
        }
        return null;
    }
}
