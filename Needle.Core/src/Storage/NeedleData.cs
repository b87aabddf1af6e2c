namespace Needle.Storage;

/// <summary>
/// Where Needle keeps what it writes. It also works out how paths under the old data folder
/// map to the new one.
/// </summary>
public static class NeedleData
{
    /// <summary>The name of the data folder under local application data.</summary>
    public const string FolderName = "Needle.Data";

    /// <summary>The name of the folder that older versions wrote into.</summary>
    public const string OldFolderName = "Needle";

    public const string Logs = "logs";
    public const string Wallpapers = "Wallpapers";
    public const string Cache = "Cache";
    public const string Lyrics = "Lyrics";
    public const string KeySounds = "KeySounds";
    public const string LockScreen = "LockScreen";
    public const string LicenceState = ".state";
    public const string Weather = "weather.json";

    public static string Root => In(LocalAppData);

    /// <summary>The old data folder under local application data.</summary>
    public static string OldRoot => OldIn(LocalAppData);

    /// <summary>The data folder under a given local application data folder.</summary>
    public static string In(string localAppData) => Path.Combine(localAppData, FolderName);

    /// <summary>The folder an older version lived in, under the same local application data folder.</summary>
    public static string OldIn(string localAppData) => Path.Combine(localAppData, OldFolderName);

    /// <summary>The items of the data folder that are brought over from the old one.</summary>
    public static readonly IReadOnlyList<string> Items = ["logs", Wallpapers, Cache, Lyrics, KeySounds, LockScreen, LicenceState, Weather];

    public static string LogsFolder => Path.Combine(Root, Logs);
    public static string LyricsFolder => Path.Combine(Root, Lyrics);
    public static string CoversFolder => Path.Combine(Root, Cache, "covers");
    public static string PreviewsFolder => Path.Combine(Root, Cache, "Previews");
    public static string KeySoundsFolder => Path.Combine(Root, KeySounds);
    public static string LockScreenFolder => Path.Combine(Root, LockScreen);
    public static string LicenceStateFile => Path.Combine(Root, LicenceState);
    public static string WeatherFile => Path.Combine(Root, Weather);

    /// <summary>Where <paramref name="path"/> sits under <paramref name="root"/>, if it is an item
    /// of <paramref name="oldRoot"/> or lies inside one. Any other path is returned unchanged.</summary>
    public static string Follow(string path, string? oldRoot = null, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        // The real folders are used only when none are given. Tests pass their own so they don't
        // touch local application data.
        oldRoot ??= OldRoot;
        root ??= Root;

        foreach (string item in Items)
        {
            string folder = Path.Combine(oldRoot, item);

            // Each item is checked both as itself and as a parent of the path. The first item that
            // matches gives the result.
            if (Same(path, folder))
            {
                return Path.Combine(root, item);
            }

            if (Below(path, folder, out string rest))
            {
                return Path.Combine(root, item, rest);
            }
        }

        return path;
    }

    /// <summary>The item under <paramref name="root"/> that <paramref name="path"/> is or lies in.
    /// Null if there is none.</summary>
    public static string? ItemHolding(string? path, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        root ??= Root;

        foreach (string item in Items)
        {
            string folder = Path.Combine(root, item);

            if (Same(path, folder) || Below(path, folder, out _))
            {
                return item;
            }
        }

        return null;
    }

    /// <summary>Returns <paramref name="path"/> if it exists. Otherwise returns where it maps to
    /// under the new folder, if that exists. If neither exists, returns <paramref name="path"/>.</summary>
    public static string Locate(string path, Func<string, bool> exists, string? oldRoot = null, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(path) || exists(path))
        {
            return path;
        }

        string there = Follow(path, oldRoot, root);

        // The mapped path is used only if it differs and exists. Otherwise the caller keeps the
        // original for its own reporting.
        return there != path && exists(there) ? there : path;
    }

    /// <summary>
    /// Both sides are made full before they are compared, so relative or trailing-separator
    /// spellings of the same place are equal. Case is ignored, as on the Windows file system.
    /// </summary>
    internal static bool Same(string path, string folder) =>
        TryFull(path, out string a) && TryFull(folder, out string b)
        && string.Equals(Path.TrimEndingDirectorySeparator(a), Path.TrimEndingDirectorySeparator(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether <paramref name="path"/> is named something inside <paramref name="folder"/>, with what
    /// that leaves of it spelled the way the path was, so it can be put back on the other end of the rename.</summary>
    internal static bool Below(string path, string folder, out string rest)
    {
        rest = "";

        if (!TryFull(path, out string a) || !TryFull(folder, out string b))
        {
            return false;
        }

        // A separator is added so that a folder named "Cache" does not count as holding "Cache2".
        string inside = Path.TrimEndingDirectorySeparator(b) + Path.DirectorySeparatorChar;

        // The folder itself with a trailing separator gives an empty rest and is not counted as
        // inside.
        if (!a.StartsWith(inside, StringComparison.OrdinalIgnoreCase) || a.Length == inside.Length)
        {
            return false;
        }

        rest = a[inside.Length..];
        return true;
    }

    private static bool TryFull(string path, out string full)
    {
        full = "";

        if (string.IsNullOrWhiteSpace(path))
        {
            return false;
        }

        try
        {
            full = Path.GetFullPath(path.Trim());
            // A path rooted to a drive, such as "\x" or "C:x", is resolved against the current
            // directory. Requiring a fully qualified result keeps it from matching by chance.
            return Path.IsPathFullyQualified(full);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return false;
        }
    }

    private static string LocalAppData => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
}
