using System;
using Needle.Displays;
using Needle.Settings;

namespace Needle.Desktop;

/// <summary>Hook the shell fills in to supply the desktop words.</summary>
public static class DesktopWords
{
    /// <summary>Builds the wallpaper-side words.</summary>
    public static Func<object, IDesktopWords>? Factory { get; set; }
}
