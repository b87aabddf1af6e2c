using Needle.Live;

namespace Needle.Lock;

/// <summary>
/// What is drawn behind the lock screen's words and under its cover:
/// still art, the moving backdrop with a picture under it, or the album cover.
/// </summary>
public readonly record struct LockBackdrop(LockBackdropKind Kind,
    string? Picture = null, LiveSceneKind Scene = LiveSceneKind.Wall)
{
    /// <summary>The album cover, painted as it is.</summary>
    public static LockBackdrop Cover { get; } = new(LockBackdropKind.Cover);

    /// <summary>A still picture - the wallpaper, or the lock wallpaper.</summary>
    public static LockBackdrop Still(string picture) => new(LockBackdropKind.Picture, picture);

    /// <summary>
    /// A moving backdrop. <paramref name="under"/> is the picture behind it.
    /// </summary>
    public static LockBackdrop Moving(LiveSceneKind scene, string under)
        => new(LockBackdropKind.Live, under, scene);

    /// <summary>For the log.</summary>
    public override string ToString() => Kind switch
    {
        LockBackdropKind.Cover => "the cover",
        LockBackdropKind.Live => $"live {LiveCatalog.Raw(Scene)}",
        _ => Picture is null ? "no picture" : "a picture",
    };
}
