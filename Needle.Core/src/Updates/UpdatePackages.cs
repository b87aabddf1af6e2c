namespace Needle.Updates;

/// <summary>
/// Which files of the packages folder go when it is cleaned: all but the package to keep; while
/// that package is not there yet, its part file and the full package it builds on stay too.
/// </summary>
public static class UpdatePackages
{
    public static IEnumerable<string> ToDelete(IReadOnlyList<string> present, string keep, bool had)
    {
        var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { keep };
        if (!had)
        {
            // Velopack downloads to "<package>.partial", and UpdateDownloader's part file is that name + ".resume".
            kept.Add(keep + ".partial.resume");
            if (Base(present, keep) is { } base_) kept.Add(base_);
        }
        return present.Where(name => !kept.Contains(name)).ToList();
    }

    /// <summary>The newest full package present other than the one to keep, or null.</summary>
    public static string? Base(IReadOnlyList<string> present, string keep) =>
        present.Where(n => n.EndsWith("-full.nupkg", StringComparison.OrdinalIgnoreCase) && !string.Equals(n, keep, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(n => n, Comparer<string>.Create((a, b) => NeedleRelease.Compare(VersionOf(a), VersionOf(b))))
            .FirstOrDefault();

    /// <summary>"Needle-1.0.17-full.nupkg" gives "1.0.17".</summary>
    private static string VersionOf(string name)
    {
        var stem = name[..^"-full.nupkg".Length];
        var dash = stem.IndexOf('-');
        return dash < 0 ? stem : stem[(dash + 1)..];
    }
}
