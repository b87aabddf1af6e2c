using Needle.Storage;

namespace Needle.Keys;

/// <summary>
/// One set of key sounds the settings offer: one made from a <see cref="KeyProfile"/>, or a folder of
/// recorded takes (read by <see cref="KeyBank.Recorded"/>).
/// </summary>
public sealed class KeySet(string id, string name, string? path, string detail, string? credit, bool custom)
{
    public string Id { get; } = id;
    public string Name { get; } = name;
    /// <summary>The folder of a recorded set; null for a made one.</summary>
    public string? Path { get; } = path;
    public string Detail { get; } = detail;
    /// <summary>Who recorded the set (the first line of its credit.txt); null when it says none.</summary>
    public string? Credit { get; } = credit;
    /// <summary>A set the person added themselves, rather than one Needle makes.</summary>
    public bool Custom { get; } = custom;
    /// <summary>The keycap the set's card shows.</summary>
    public KeycapColor Preview => KeycapColor.All[0];

    /// <summary>The sets Needle makes, one per profile; the id is the profile's name in lower case.</summary>
    public static readonly IReadOnlyList<KeySet> MadeSets =
        [.. Enum.GetValues<KeyProfile>().Select(p => new KeySet(p.ToString().ToLowerInvariant(), p.ToString(), null, p.ToString(), null, false))];

    /// <summary>A set for each folder that holds recordings (.caf takes); the id is the folder's name.</summary>
    public static IReadOnlyList<KeySet> Recorded(IEnumerable<string> folders)
        => [.. folders.Where(f => Directory.EnumerateFiles(f, "*.caf").Any()).Select(f =>
            {
                var name = System.IO.Path.GetFileName(System.IO.Path.TrimEndingDirectorySeparator(f));
                var credit = System.IO.Path.Combine(f, "credit.txt");
                return new KeySet(name.ToLowerInvariant(), name, f, f,
                    File.Exists(credit) ? File.ReadLines(credit).FirstOrDefault()?.Trim() : null, true);
            })];

    /// <summary>The made sets, then the recorded ones.</summary>
    public static IReadOnlyList<KeySet> All(IReadOnlyList<KeySet> recorded) => [.. MadeSets, .. recorded];

    /// <summary>The set with this id; null when none has it.</summary>
    public static KeySet? Find(string? id, IReadOnlyList<KeySet> sets) => sets.FirstOrDefault(s => s.Id == id);
}

/// <summary>Where recorded key sets are looked for.</summary>
public static class KeySetFolders
{
    /// <summary>Each folder under KeySounds beside Needle and in its data folder.</summary>
    public static IReadOnlyList<string> All()
        => [.. new[] { AppContext.BaseDirectory, NeedleData.Root }
            .Select(root => System.IO.Path.Combine(root, NeedleData.KeySounds))
            .Where(Directory.Exists)
            .SelectMany(Directory.EnumerateDirectories)];
}
