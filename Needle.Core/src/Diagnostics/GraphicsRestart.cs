/*
 * Records when the program last restarted itself after a graphics failure, as invariant
 * Unix-millisecond text, and decides whether another restart may happen. Read returns null for
 * missing, unparsable or out-of-range text, which May treats as no earlier restart.
 */
namespace Needle.Diagnostics;

/// <summary>図式が死んで自ら再び始める日録</summary>
public static class GraphicsRestart
{
    public const string File = "graphics-restart.txt";

    public static readonly TimeSpan Fuse = TimeSpan.FromHours(6);

    public static readonly TimeSpan AskAgainAfter = TimeSpan.FromSeconds(20);

    public static bool May(DateTimeOffset now, DateTimeOffset? last)
    {
        if (last is { } lastRestart)
        {
            // 時計が戻って前回が先の時刻にあるときだけは許す
            if (now - lastRestart < Fuse) return lastRestart > now + TimeSpan.FromMinutes(5);
        }

        return true;
    }

    public static string Write(DateTimeOffset at) => at.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);

    public static DateTimeOffset? Read(string? text)
    {
        if (!long.TryParse(text?.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var ms)) return null;

        try
        {
            return DateTimeOffset.FromUnixTimeMilliseconds(ms);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
