using System.Text.Json;

namespace Needle.Wallpapers;

/// <summary>
/// Keeps the desktop's picture spanned across monitors while asked, and puts Windows' own position
/// back after. The position before the first span and the pictures it covered live in the memory,
/// so a later run (or the uninstaller) can put them back. Two refusals in a row stop it until Reset.
/// </summary>
public sealed class WallpaperSpanKeeper(IDesktop desktop, IWallpaperPosition position, ISpanMemory memory)
{
    private const int Refusals = 2;
    private int refused;

    /// <summary>Runs just before the position is changed.</summary>
    public Action? Changing { get; set; }

    /// <summary>Why the last apply gave up ("set" or "changed"), or null.</summary>
    public string? Problem { get; private set; }

    public SpanOutcome Apply(bool want, bool byHand)
    {
        if (!want)
            return PutBack() == SpanRestore.Restored ? SpanOutcome.Restored : SpanOutcome.Nothing;
        if (memory.Before is not null && position.Position != WallpaperPosition.Span && !byHand)
        {
            Problem = "changed";
            return SpanOutcome.ChangedOutside;
        }
        if (position.Position == WallpaperPosition.Span && memory.Before is not null) return SpanOutcome.Nothing;
        if (!position.PlainPicture) return SpanOutcome.NotYet;
        if (refused >= Refusals) return SpanOutcome.Tripped;
        var before = position.Position;
        try
        {
            Changing?.Invoke();
            position.Position = WallpaperPosition.Span;
        }
        catch (InvalidOperationException) { }
        if (position.Position != WallpaperPosition.Span)
        {
            Problem = "set";
            return ++refused >= Refusals ? SpanOutcome.Tripped : SpanOutcome.NotYet;
        }
        refused = 0;
        Problem = null;
        memory.Before ??= before;
        memory.Pictures = Showing();
        return SpanOutcome.Spanned;
    }

    /// <summary>Puts the kept position back, unless the pictures or the position were changed since.</summary>
    public SpanRestore PutBack()
    {
        if (memory.Before is not { } before) return SpanRestore.NothingKept;
        var kept = memory.Pictures;
        var now = Showing();
        var same = position.Position == WallpaperPosition.Span
            && kept.Count == now.Count && kept.All(p => now.TryGetValue(p.Key, out var n) && n == p.Value);
        var result = SpanRestore.LeftAsIs;
        if (same)
        {
            try
            {
                Changing?.Invoke();
                position.Position = before;
                result = SpanRestore.Restored;
            }
            catch (InvalidOperationException) { return SpanRestore.Failed; }
        }
        memory.Before = null;
        memory.Pictures = [];
        return result;
    }

    /// <summary>Forgets the refusals, as after a deliberate turn-on.</summary>
    public void Reset()
    {
        refused = 0;
        Problem = null;
    }

    private SpanPictures Showing()
    {
        var pictures = new SpanPictures();
        foreach (var monitor in desktop.Monitors) pictures[monitor] = desktop.Wallpaper(monitor);
        return pictures;
    }

    public static WallpaperPosition? Kept(Dictionary<string, JsonElement>? other) =>
        other != null && other.TryGetValue("wallpaperSpanBefore", out var e) && e.ValueKind == JsonValueKind.Number
            ? (WallpaperPosition)e.Deserialize(SpanJson.Default.Int32)
            : null;

    public static SpanPictures KeptPictures(Dictionary<string, JsonElement>? other)
    {
        if (other == null || !other.TryGetValue("wallpaperSpanPictures", out var e) || e.ValueKind != JsonValueKind.Object) return [];
        return e.Deserialize(SpanJson.Default.SpanPictures) ?? [];
    }

    public static JsonElement ToJson(WallpaperPosition value) => JsonSerializer.SerializeToElement((int)value, SpanJson.Default.Int32);

    public static JsonElement ToJson(SpanPictures value) => JsonSerializer.SerializeToElement(value, SpanJson.Default.SpanPictures);
}
