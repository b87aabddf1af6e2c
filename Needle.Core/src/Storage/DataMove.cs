namespace Needle.Storage;

/// <summary>Moves the data folder. It plans the steps against a disk and then carries them out.</summary>
public static class DataMove
{
    /// <summary>Items whose files are never replaced by a copy from the other side. When both
    /// sides hold a file of the same name, the incoming one is moved in under a free name.</summary>
    public static bool KeepsBoth(string item) =>
        item is NeedleData.KeySounds or NeedleData.LockScreen or NeedleData.Logs;

    /// <summary>The steps that bring <paramref name="items"/>, given relative to
    /// <paramref name="oldRoot"/>, under <paramref name="root"/>.
    /// <list type="bullet">
    /// <item>Anything not yet at the target moves there whole.</item>
    /// <item>Folders on both sides are merged child by child, and the old folder is removed once it is empty.</item>
    /// <item>A file on both sides replaces the target if it is newer, and is deleted otherwise.
    /// If its item keeps both, it moves in under a free name instead.</item>
    /// </list></summary>
    public static IReadOnlyList<Step> Plan(string oldRoot, string root,
        IEnumerable<string> items, IDisk disk)
    {
        var steps = new List<Step>();
        // Targets claimed by earlier steps are held here because the plan is made before anything
        // moves. The disk alone would show them as free.
        var taken = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (string item in items)
        {
            Bring(Path.Combine(oldRoot, item), Path.Combine(root, item),
                keepBoth: KeepsBoth(item), disk, steps, taken);
        }

        return steps;
    }

    private static void Bring(string from, string to, bool keepBoth, IDisk disk,
        List<Step> steps, HashSet<string> taken)
    {
        Entry fromIs = disk.Kind(from);

        // An item missing from the old folder gives no step, so a partial old folder plans only
        // what it holds.
        if (fromIs == Entry.None)
        {
            return;
        }

        // A place an earlier step already claimed counts as taken, even though the disk doesn't show it yet.
        Entry toIs = taken.Contains(to) ? Entry.File : disk.Kind(to);

        if (toIs == Entry.None)
        {
            steps.Add(new Step(fromIs == Entry.Folder ? Op.MoveFolder : Op.MoveFile, from, to));
            taken.Add(to);
            return;
        }

        // A merge is only done into a folder that was on the disk before the plan. A folder an
        // earlier step claimed is shown here as a file, so the incoming one goes under a free
        // name.
        if (fromIs == Entry.Folder && toIs == Entry.Folder && !taken.Contains(to))
        {
            // Children are sorted without regard to case so that the plan, and so the free names,
            // come out the same on every run.
            foreach (string child in disk.Children(from).OrderBy(c => c, StringComparer.OrdinalIgnoreCase))
            {
                Bring(child, Path.Combine(to, Path.GetFileName(child)), keepBoth, disk, steps, taken);
            }

            // The removal comes after all of the folder's children. When it runs, it skips the
            // folder if anything is still in it, such as a child whose step failed.
            steps.Add(new Step(Op.RemoveEmptyFolder, from));
            return;
        }

        if (fromIs == Entry.File && toIs == Entry.File && !keepBoth && !taken.Contains(to))
        {
            // A tie in write time counts as not newer, so the copy already at the target is kept
            // and the incoming one is deleted.
            steps.Add(disk.WrittenUtc(from) > disk.WrittenUtc(to)
                ? new Step(Op.ReplaceFile, from, to)
                : new Step(Op.DeleteFile, from, to));
            return;
        }

        // This is reached when the kinds differ, when the item keeps both files, or when the
        // target was already claimed. The incoming entry is never dropped.
        string free = FreeName(to, disk, taken);
        steps.Add(new Step(fromIs == Entry.Folder ? Op.MoveFolder : Op.MoveFile, from, free));
        taken.Add(free);
    }

    private static string FreeName(string to, IDisk disk, HashSet<string> taken)
    {
        string folder = Path.GetDirectoryName(to) ?? "";
        string name = Path.GetFileNameWithoutExtension(to);
        string ext = Path.GetExtension(to);

        // A name like ".state" has no name part, only an extension, so it is treated as the name.
        // It then becomes ".state (2)" and not " (2).state".
        if (name.Length == 0)
        {
            (name, ext) = (ext, "");
        }

        // Numbering starts at 2, as in "a.png" then "a (2).png". The loop ends only when a name is
        // neither claimed nor on the disk.
        for (int n = 2; ; n++)
        {
            string candidate = Path.Combine(folder, $"{name} ({n}){ext}");

            if (!taken.Contains(candidate) && disk.Kind(candidate) == Entry.None)
            {
                return candidate;
            }
        }
    }

    /// <summary>Where <paramref name="path"/> ends up after <paramref name="steps"/>. A path that
    /// no step touched is followed the way <see cref="NeedleData.Follow"/> does it.</summary>
    public static string Follow(IReadOnlyList<Step> steps, string path, string? oldRoot = null, string? root = null)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return path;
        }

        foreach (Step step in steps)
        {
            // A removed folder has no new place, so such a step cannot tell where a path went.
            if (step.Op == Op.RemoveEmptyFolder)
            {
                continue;
            }

            // The first matching step wins. Steps are listed parents first, so a path under a
            // merged folder is met by its own step or by its folder's move.
            if (NeedleData.Same(path, step.From))
            {
                return step.To;
            }

            if (step.Op == Op.MoveFolder && NeedleData.Below(path, step.From, out string rest))
            {
                return Path.Combine(step.To, rest);
            }
        }

        // A path that no step covers still falls back to the plain mapping from the old folder to
        // the new one.
        return NeedleData.Follow(path, oldRoot, root);
    }

    /// <summary>Each picture, by key, whose path now leads to an existing file somewhere else,
    /// together with where that file is now.</summary>
    public static IReadOnlyList<(string Original, string Copy)> PicturesToFollow(
        IReadOnlyDictionary<string, string> pictures, Func<string, string> follow, Func<string, bool> exists) =>
        [.. pictures
            .OrderBy(p => p.Key, StringComparer.Ordinal)
            .Where(p => !string.IsNullOrWhiteSpace(p.Value))
            .Select(p => (p.Key, p.Value, Copy: follow(p.Value)))
            .Where(p => !string.IsNullOrEmpty(p.Copy) && !NeedleData.Same(p.Copy, p.Value) && exists(p.Copy))
            .Select(p => (p.Key, p.Copy))];

    /// <summary>The slideshow items, each at its new place if it moved, or null if none moved.</summary>
    public static IReadOnlyList<string>? SlideshowToFollow(
        IReadOnlyList<string> items, Func<string, string> follow, Func<string, bool> exists)
    {
        bool moved = false;

        var written = new List<string>(items.Count);

        foreach (string item in items)
        {
            // A blank item is kept as it is, so its position in the list does not change.
            string there = string.IsNullOrWhiteSpace(item) ? item : follow(item);

            if (!string.IsNullOrEmpty(there) && !NeedleData.Same(there, item) && exists(there))
            {
                written.Add(there);
                moved = true;
            }
            else
            {
                written.Add(item);
            }
        }

        // Null tells the caller that nothing needs to be written back.
        return moved ? written : null;
    }

    /// <summary>Whether the kind is 1 and nothing is recorded for it.</summary>
    public static bool SolidColour(int? kind, string? recorded) =>
        kind == 1 && string.IsNullOrEmpty(recorded);

    /// <summary>Plans the move on the real disk and carries it out. Whatever fails is reported
    /// and left where it is.</summary>
    public static Result Run(string oldRoot, string root, IEnumerable<string> items)
    {
        var done = new List<Step>();
        var failed = new List<(Step Step, string Error)>();

        IReadOnlyList<Step> steps;

        try
        {
            // Planning reads the disk. An input or output error or a denied access here stops the
            // move before anything is changed.
            steps = Plan(oldRoot, root, items, RealDisk.Instance);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Could not be looked at at all, so the whole folder is what's left.
            failed.Add((new Step(Op.MoveFolder, oldRoot, root), ex.Message));
            return new Result(done, failed);
        }

        Apply(steps, done, failed);
        return new Result(done, failed);
    }

    private static void Apply(IReadOnlyList<Step> steps, List<Step> done,
        List<(Step Step, string Error)> failed)
    {
        foreach (Step step in steps)
        {
            try
            {
                switch (step.Op)
                {
                    case Op.MoveFolder:
                        // The parent of the target may not exist yet when the first step into a
                        // new folder is run.
                        Directory.CreateDirectory(Path.GetDirectoryName(step.To)!);

                        try
                        {
                            // The filter re-checks the disk, so the fallback runs only if the
                            // source is still whole and the target is still free. A folder half
                            // moved is reported as failed instead.
                            Directory.Move(step.From, step.To);
                        }
                        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                            && Directory.Exists(step.From) && !Directory.Exists(step.To))
                        {
                            // The folder could not be moved whole, so its entries are brought over one by one.
                            Directory.CreateDirectory(step.To);

                            var nested = new List<Step>();

                            foreach (string child in Directory.EnumerateFileSystemEntries(step.From))
                            {
                                // Each child gets a fresh claimed set and keeps both copies, since
                                // the plan for this folder no longer holds.
                                Bring(child, Path.Combine(step.To, Path.GetFileName(child)), keepBoth: true,
                                    RealDisk.Instance, nested, new HashSet<string>(StringComparer.OrdinalIgnoreCase));
                            }

                            nested.Add(new Step(Op.RemoveEmptyFolder, step.From));
                            // Steps done or failed inside the fallback are recorded directly. The
                            // outer move step itself is not added to done.
                            Apply(nested, done, failed);
                            continue;
                        }

                        break;

                    case Op.MoveFile:
                        Directory.CreateDirectory(Path.GetDirectoryName(step.To)!);
                        File.Move(step.From, step.To);
                        break;

                    case Op.ReplaceFile:
                        File.Move(step.From, step.To, overwrite: true);
                        break;

                    case Op.DeleteFile:
                        File.Delete(step.From);
                        break;

                    case Op.RemoveEmptyFolder:
                        // A folder that still holds entries is skipped silently. It is neither
                        // done nor failed.
                        if (Directory.EnumerateFileSystemEntries(step.From).Any())
                        {
                            continue;
                        }

                        Directory.Delete(step.From);
                        break;
                }

                done.Add(step);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed.Add((step, ex.Message));
            }
        }
    }

    /// <summary>One step of a move. Paths are kept as computed, so a plan can be tested without
    /// touching a disk.</summary>
    public sealed record Step(Op Op, string From, string To = "");

    public enum Op
    {
        /// <summary>A folder moves whole to a place nothing yet holds.</summary>
        MoveFolder,
        /// <summary>A file moves whole to a place nothing yet holds.</summary>
        MoveFile,
        /// <summary>A newer file replaces the one at the target.</summary>
        ReplaceFile,
        /// <summary>The target already holds a copy at least as new, so the incoming file is deleted.</summary>
        DeleteFile,
        /// <summary>A folder that was left behind is removed if it is empty.</summary>
        RemoveEmptyFolder,
    }

    public enum Entry
    {
        None,
        File,
        Folder,
    }

    /// <summary>What the plan reads from a disk, so that tests can stand in for the real one.</summary>
    public interface IDisk
    {
        Entry Kind(string path);
        IEnumerable<string> Children(string folder);
        DateTime WrittenUtc(string path);
    }

    public sealed class RealDisk : IDisk
    {
        public static readonly RealDisk Instance = new();
        public Entry Kind(string path) => Directory.Exists(path) ? Entry.Folder : File.Exists(path) ? Entry.File : Entry.None;
        public IEnumerable<string> Children(string folder) => Directory.EnumerateFileSystemEntries(folder);
        public DateTime WrittenUtc(string path) => File.GetLastWriteTimeUtc(path);
    }

    /// <summary>The steps a move did, and the ones that failed.</summary>
    public sealed record Result(IReadOnlyList<Step> Done, IReadOnlyList<(Step Step, string Error)> Failed)
    {
        /// <summary>Whether any step other than removing an empty folder was done.</summary>
        public bool Moved => Done.Any(s => s.Op is Op.MoveFolder or Op.MoveFile or Op.ReplaceFile or Op.DeleteFile);

        /// <summary>
        /// Only the first three failures are named, to keep the message short. Folder removals are
        /// not counted as steps done.
        /// </summary>
        public override string ToString() => Done.Count == 0 && Failed.Count == 0
            ? "nothing to bring over"
            : $"{Done.Count(s => s.Op != Op.RemoveEmptyFolder)} step(s) done"
              + (Failed.Count == 0 ? "" : $", {Failed.Count} left for the next start ("
                  + string.Join("; ", Failed.Take(3).Select(f => Path.GetFileName(f.Step.From) + ": " + f.Error)) + ")");
    }
}
