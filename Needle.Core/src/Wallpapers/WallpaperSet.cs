using Needle.Ipc;

namespace Needle.Wallpapers;

public sealed record WallpaperSetDone(WallpaperTarget Target, string Path, OwnWallpaperSet Desktop);

/// <summary>
/// What routing a request decided, so both listeners give an identical reply. When the desktop is a
/// target, <paramref name="Own"/> is the set carried by the request.
/// </summary>
public readonly record struct WallpaperSetRoute(WallpaperTarget Target, bool DesktopChanged, OwnWallpaperSet? Own);

/// <summary>
/// Where a set wallpaper goes: the desktop, the lock screen, or both.
/// </summary>
public static class WallpaperTargets {
  public static bool HasDesktop(this WallpaperTarget t) => (t & WallpaperTarget.Desktop) != 0;
  public static bool HasLock(this WallpaperTarget t) => (t & WallpaperTarget.Lock) != 0;

  /// <summary>
  /// Any unknown or null key falls back to Desktop, so a bad key never leaves both targets unset.
  /// </summary>
  public static WallpaperTarget Parse(string? key) => key switch {
    "lock" => WallpaperTarget.Lock,
    "both" => WallpaperTarget.Both,
    _ => WallpaperTarget.Desktop,
  };

  public static string Key(WallpaperTarget target) => target switch {
    WallpaperTarget.Lock => "lock",
    WallpaperTarget.Both => "both",
    _ => "desktop",
  };

  /// <summary>Target AND route, once, so both listeners take the SAME route: desktop change or not,
  /// and which set.</summary>
  public static WallpaperSetRoute Route(UiMessage m) {
    var target = Parse(m.WallpaperTarget);
    var desktop = target.HasDesktop();
    // Own is taken only when the target includes the desktop; a lock-only request carries no set
    // even if the message has one.
    return new(target, desktop, desktop ? m.WallpaperSet : null);
  }

  /// <summary>The file the lock may show right now — or none.</summary>
  public static string? LockPicture(Needle.Settings.NeedleSettings? s) {
    // Null unless the lock background is a picture and a non-blank file is set.
    if (s == null || Needle.Settings.Looks.Background(s) != Needle.Settings.LockBackgroundKind.Picture ||
        string.IsNullOrWhiteSpace(s.LockWallpaper)) return null;
    return s.LockWallpaper;
  }

  /// <summary>Onto the lock: the file, then the key.</summary>
  public static void PutOnLock(Needle.Settings.NeedleSettings s, string path) {
    // The full path is stored so a relative path does not depend on the working directory at read
    // time.
    s.LockWallpaper = Path.GetFullPath(path);
    s.LockBackground = Needle.Settings.Looks.Key(Needle.Settings.LockBackgroundKind.Picture);
  }
}
