using Needle.Desktop;
using Needle.Live;

namespace Needle.Lock;

/// <summary>
/// The lock screen's backdrop: which picture or scene it shows, and the
/// numbers its blurred copy is drawn with.
/// </summary>
public static class LockBackdrops
{
    /// <summary>
    /// The blur radius at full Blur.
    /// </summary>
    public const double Radius = 70;

    /// <summary>
    /// The longest side a blurred picture's source is kept at.
    /// </summary>
    public const int MostPixels = 4096;

    /// <summary>
    /// The shortest side a resized blur source is kept at.
    /// </summary>
    public const int SoftSide = 2048;

    /// <summary>
    /// The blur's radius for the user's Blur setting, from 0 to 1; anything
    /// not finite counts as full.
    /// </summary>
    public static double BlurRadius(double blur) => Radius * Math.Clamp(double.IsFinite(blur) ? blur : 1, 0, 1);

    /// <summary>
    /// The quiet view is darkened less, 0.12 against 0.2.
    /// </summary>
    public static double Darken(bool quiet) => quiet ? 0.12 : 0.2;

    /// <summary>
    /// A cover is washed out when it sits darkened behind the words; a
    /// picture looks like the picture.
    /// </summary>
    public static double Saturation(LockBackdropKind kind, bool quiet) => kind == LockBackdropKind.Cover && !quiet ? 1.25 : 1.0;

    /// <summary>
    /// How much smaller the blurred copy may be drawn for a sigma of
    /// <paramref name="sigmaPixels"/>: the stronger the blur, the fewer
    /// pixels it needs.
    /// </summary>
    public static int Divisor(double sigmaPixels) => sigmaPixels >= 8 ? 4 : sigmaPixels >= 4 ? 2 : 1;

    /// <summary>
    /// The source's long side kept for a blurred copy drawn 1/
    /// <paramref name="divisor"/> of its size: between <see cref="SoftSide"/>
    /// and <see cref="MostPixels"/>.
    /// </summary>
    public static int PictureSide(int divisor, int longSide)
        => Math.Clamp((int)Math.Ceiling((double)Math.Max(1, longSide) / Math.Max(1, divisor)), SoftSide, MostPixels);

    /// <summary>
    /// The moving backdrop the Live desktop style uses when its own settings
    /// and the user allow one; otherwise none.
    /// </summary>
    public static LiveSceneKind? DesktopLive(Settings.NeedleSettings s, bool music, bool allowed, string? licence)
        => DesktopStyles.Parse(s.DesktopStyle) == DesktopStyle.Live && DesktopScenes.Shows(s, music, allowed)
            ? LiveCatalog.Drawn(LiveCatalog.Parse(s.LiveScene), licence) : null;

    /// <summary>The lock screen's own moving backdrop.</summary>
    public static LiveSceneKind LockScene(Settings.NeedleSettings s, string? licence)
        => LiveCatalog.Drawn(LiveCatalog.Parse(s.LockLiveScene), licence);

    /// <summary>
    /// What the app draws itself, from the user's source: a desktop source
    /// that is not moving takes the wallpaper; a lock picture that is missing
    /// falls back to it too; a live source that cannot be drawn takes the
    /// wallpaper; otherwise the cover while music plays.
    /// </summary>
    public static LockBackdrop For(Settings.LockBackgroundKind source, bool music, string wallpaper, string lockPicture, bool lockPictureOk, LiveSceneKind? desktopLive, LiveSceneKind lockScene, bool liveCan) => source switch
    {
        Settings.LockBackgroundKind.Desktop when liveCan && desktopLive is { } scene => LockBackdrop.Moving(scene, wallpaper),
        Settings.LockBackgroundKind.Desktop => LockBackdrop.Still(wallpaper),
        Settings.LockBackgroundKind.Picture => LockBackdrop.Still(PictureOrWallpaper(lockPicture, lockPictureOk, wallpaper)),
        Settings.LockBackgroundKind.Live when liveCan => LockBackdrop.Moving(lockScene, wallpaper),
        Settings.LockBackgroundKind.Live => LockBackdrop.Still(wallpaper),
        _ => music ? LockBackdrop.Cover : LockBackdrop.Still(wallpaper),
    };

    /// <summary>
    /// Whether anything still paints over the backdrop: the word stage, or a
    /// view that is not quiet.
    /// </summary>
    public static bool Covered(bool wordStage, DesktopStyle? view, bool quiet) => wordStage || view is { } v && !quiet;

    /// <summary>
    /// Whether the words can sit on the moving backdrop as it is: the same
    /// live scene is behind them and the blur is too small to notice.
    /// </summary>
    public static bool WordsOnBackground(bool liveBehind, LockBackdrop? main, LiveSceneKind wordsScene, double blur)
        => liveBehind && main is { Kind: LockBackdropKind.Live } m && m.Scene == wordsScene
           && BlurRadius(blur) < 0.5;

    /// <summary>What is drawn for the user's still picture, falling back to the wallpaper.</summary>
    public static string PictureOrWallpaper(string lockPicture, bool lockPictureOk, string wallpaper)
        => !string.IsNullOrWhiteSpace(lockPicture) && lockPictureOk ? lockPicture : wallpaper;

    /// <summary>
    /// The backdrop Windows paints for what the source says: the album cover
    /// when it is wanted, the lock screen's moving backdrop, the lock picture,
    /// or the wallpaper otherwise. Null when nothing is wanted or there is no
    /// picture to paint.
    /// </summary>
    public static LockBackdrop? WindowsPicture(Settings.LockBackgroundKind source, bool coverWanted,
        string wallpaper, string lockPicture, bool lockPictureOk, LiveSceneKind lockScene)
    {
        // Unlike For, a Live source here always gives the moving backdrop, without asking whether
        // live can be drawn.
        LockBackdrop? picture = source switch
        {
            Settings.LockBackgroundKind.Cover => coverWanted ? LockBackdrop.Cover : null,
            Settings.LockBackgroundKind.Live => LockBackdrop.Moving(lockScene, wallpaper),
            Settings.LockBackgroundKind.Picture => LockBackdrop.Still(PictureOrWallpaper(lockPicture, lockPictureOk, wallpaper)),
            _ => LockBackdrop.Still(wallpaper),
        };
        // A still picture with no path is turned into null rather than drawn.
        return picture is { Kind: LockBackdropKind.Picture, Picture: null } ? null : picture;
    }

    /// <summary>
    /// What this picture is for: the cover's own key, or the scene or file
    /// with the blur and size it is drawn at.
    /// </summary>
    public static string Key(LockBackdrop picture, string? coverKey, double blur, int width, int height, long stamp = default) => picture.Kind switch
    {
        LockBackdropKind.Cover => coverKey ?? "",
        LockBackdropKind.Live => $"live:{LiveCatalog.Raw(picture.Scene)}|{Math.Round(blur, 2)}|{width}x{height}",
        _ => $"picture:{picture.Picture}|{stamp}|{Math.Round(blur, 2)}|{width}x{height}",
    };
}
