namespace Needle.Ipc;

/// Asking the core to prerender one appearance, and what comes back.
public static class Previews
{
    public const string Name = "preview";

    /// The kinds of appearance this can ask about.
    public const string Lock = "lock", Desktop = "desktop", WallpaperFx = "wallpaperFx";

    public const string Background = "background";

    /// The parts the clock and the player draw.
    public const string Clock = "clock", Player = "player";

    /// The largest side any answer is rendered at.
    public const int MostPixels = 960;

    /// The smallest side any answer is rendered at.
    public const int LeastPixels = 48;

    /// How long a size has to stay wanted before the core is asked for it. A drag changes the size every
    /// frame, and without this the core keeps prerendering pictures that are already out of date.
    public const int QuietMs = 150;

    /// Whether a kind and part together name an appearance this can draw.
    public static bool Known(string kind, string? part) => kind switch
    {
        Lock => part is null or Background or Clock or Player,
        Desktop => part is null or Clock or Player,
        WallpaperFx => part is null,
        _ => false,
    };

    /// <summary>
    /// Whether the kind and part drawn include the clock; Player and WallpaperFx never do.
    /// </summary>
    public static bool ShowsClock(string kind, string? part = null) => kind switch
    {
        Lock => part is null or Background or Clock,
        Desktop => part is null or Clock,
        _ => false,
    };

    /// The ask to send, as a "command" message. The size is clamped the way the core clamps it anyway.
    public static UiMessage Ask(long number, string kind, string? part, int width, int height)
    {
        var (w, h) = Size(width, height);
        return new UiMessage
        {
            Type = "command", Name = Name,
            Preview = new PreviewMessage { Number = number, Kind = kind, Part = part, Width = w, Height = h },
        };
    }

    /// What the core reads from an ask, or null when this is no ask or names no known appearance.
    public static PreviewMessage? Asked(UiMessage m)
    {
        // Numbers of 0 or below are refused, since an asker keeps 0 to mean nothing in flight.
        if (m.Type != "command" || m.Name != Name || m.Preview is not { } asked
            || asked.Number <= 0 || !Known(asked.Kind, asked.Part)) return null;

        // Sizes are clamped again here, since the asker may not have done it.
        var (width, height) = Size(asked.Width, asked.Height);
        return new PreviewMessage { Number = asked.Number, Kind = asked.Kind, Part = asked.Part, Width = width, Height = height };
    }

    /// An answer. Type is the message's own name, as for the other answers.
    public static UiMessage Answer(PreviewMessage asked, string path, int width, int height) => new()
    {
        Type = Name,
        Preview = new PreviewMessage { Number = asked.Number, Kind = asked.Kind, Part = asked.Part, Width = width, Height = height, Path = path },
    };

    public static UiMessage Failed(PreviewMessage asked, string problem) => new()
    {
        Type = Name,
        Preview = new PreviewMessage { Number = asked.Number, Kind = asked.Kind, Part = asked.Part, Width = asked.Width, Height = asked.Height, Problem = problem },
    };

    /// <summary>
    /// Problem answers pass too; the caller tells them apart by Path or Problem.
    /// </summary>
    public static PreviewMessage? Answered(UiMessage m) =>
        m.Type == Name && m.Preview is { Number: > 0 } p && Known(p.Kind, p.Part) ? p : null;

    /// What an asking size is rendered at: scaled down so its longer side is at most MostPixels, keeping
    /// the ratio, with each side kept between LeastPixels and MostPixels.
    public static (int Width, int Height) Size(int width, int height)
    {
        // The floor comes first, so 10×2000 becomes 48×2000, then scales by 0.48 to 23×960, and
        // the clamp lifts that to 48×960. The ratio is then not kept.
        var w = Math.Max(LeastPixels, (double)width);
        var h = Math.Max(LeastPixels, (double)height);
        var scale = Math.Min(1, Math.Min(MostPixels / w, MostPixels / h));
        return (Clamp((int)Math.Round(w * scale)), Clamp((int)Math.Round(h * scale)));

        static int Clamp(int px) => Math.Clamp(px, LeastPixels, MostPixels);
    }

    /// The name for one kind and part together.
    public static string Slot(string kind, string? part) => part is null ? kind : $"{kind}-{part}";

    /// A file name unique to one asking.
    public static string FileName(PreviewMessage asked) => $"{Slot(asked.Kind, asked.Part)}-{asked.Number}.png";
}
