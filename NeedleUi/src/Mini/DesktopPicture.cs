namespace Needle.Ui.Mini;

using System;
using System.IO;
using Microsoft.Win32;
using Needle.Diagnostics;

/// The user's current wallpaper: the file the shell pointed at, and the cache it loads,
/// with the stamp that says whether the cache is still that file.
static class DesktopPicture
{
    public static (string File, string Stamp)? Now()
    {
        try
        {
            var path = Registry.GetValue(@"HKEY_CURRENT_USER\Control Panel\Desktop", "WallPaper", null) as string;
            // WallpaperSet may replace the registry path; an absent value is handed on as empty.
            if (App.State.WallpaperSet is { } set) path = set.Seen(path ?? "", null, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                // Slideshow and modified slides do not name themselves.
                path = Environment.ExpandEnvironmentVariables(
                    @"%APPDATA%\Microsoft\Windows\Themes\TranscodedWallpaper");
                // Without either file there is no wallpaper to show, and null is returned.
                if (!File.Exists(path)) return null;
            }
            var info = new FileInfo(path);
            // The cache reloads on the first change of either number.
            return (path, $"{path}|{info.Length}|{info.LastWriteTimeUtc.Ticks}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        { Log.Warn($"mini: the wallpaper's file ({e.Message})"); return null; }
    }
}
