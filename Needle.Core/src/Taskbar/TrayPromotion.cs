namespace Needle.Taskbar;

using System.Globalization;
using System.Runtime.CompilerServices;

/// <summary>Picks the taskbar tray entries that belong to this executable, so their icons can
/// be shown in the tray. It also records what each entry was before, so it can be put back.</summary>
public static class TrayPromotion
{
    /// <summary>What is recorded for an entry that had no "IsPromoted" value.</summary>
    public const string Absent = "absent";

    /// <summary>The entries that are ours and not handled yet. Each one comes with what it was
    /// before, or "absent" if it had no value.</summary>
    public static IReadOnlyList<(string Key, string Before)> ToPromote(
        IEnumerable<NotifyIconEntry> entries, string exe,
        IReadOnlySet<string> done, Func<Guid, string> knownFolder) =>
        [.. entries
            .Where(e => !done.Contains(e.Key) && IsNeedle(e.ExecutablePath, exe, knownFolder))
            .Select(e => (e.Key, Before: Remember(e.IsPromoted)))];

    /// <summary>How many tray entries point at this Needle, shown or not.</summary>
    public static int CountNeedle(IEnumerable<NotifyIconEntry> entries, string exe,
        Func<Guid, string> knownFolder) =>
        entries.Count(e => IsNeedle(e.ExecutablePath, exe, knownFolder));

    /// <summary>What an entry was, in the form that gets recorded.</summary>
    public static string Remember(int? isPromoted) =>
        isPromoted?.ToString(CultureInfo.InvariantCulture) ?? Absent;

    /// <summary>What <see cref="Remember"/> made of an entry. Null if it had no value.</summary>
    public static int? Before(string remembered) =>
        int.TryParse(remembered, NumberStyles.Integer, CultureInfo.InvariantCulture, out int what) ? what : null;

    /// <summary>Whether this icon is one of ours. A stored path that starts with a known
    /// folder's id in braces is first expanded through <paramref name="knownFolder"/>. The
    /// comparison ignores case, slash direction and trailing separators.</summary>
    public static bool IsNeedle(string stored, string exe, Func<Guid, string> knownFolder)
    {
        if (string.IsNullOrWhiteSpace(stored) || string.IsNullOrWhiteSpace(exe))
        {
            return false;
        }

        // Surrounding spaces and quotes are dropped, so a quoted stored path still matches the
        // plain executable path.
        string path = stored.Trim().Trim('"');

        // Only a leading brace marks a known folder id. A path with a brace anywhere else is
        // compared as it is.
        if (path.StartsWith('{'))
        {
            int end = path.IndexOf('}');

            // An unclosed brace, an id that does not parse, or a folder the callback does not give
            // means the entry is not ours. It is not compared as a literal path.
            if (end < 0 || !Guid.TryParse(path[..(end + 1)], out Guid id) ||
                knownFolder(id) is not { } folder)
            {
                return false;
            }

            // The folder's trailing separator is dropped because the rest of the stored path
            // begins after the closing brace and usually brings its own separator.
            path = folder.TrimEnd('\\', '/') + path[(end + 1)..];
        }

        // Only the spelling is compared. Relative segments such as ".." are not resolved, so two
        // routes to the same file do not match.
        return string.Equals(Normal(path), Normal(exe), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only trailing backslashes are trimmed, after slashes are turned into backslashes, so "C:/a/"
    /// and "C:\a" both become "C:\a".
    /// </summary>
    private static string Normal(string p) => p.Replace('/', '\\').TrimEnd('\\');
}
